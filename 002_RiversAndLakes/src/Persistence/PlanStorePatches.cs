/*
 * Each nested class patches one game method. They keep no state of their own and act only through
 * PlanStore's static calls, plus the world-gen runner and the public API once the server world has
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using RiversAndLakes.Api;
using RiversAndLakes.WorldGen;

namespace RiversAndLakes.Persistence
{
    /// <summary>
    /// The plan store's Harmony patches:
    /// <list type="bullet">
    /// <item>save prepares a batch before ZDOMan.PrepareSave and injects it afterwards;</item>
    /// <item>stored plans are imported after a world loads through either load path;</item>
    /// <item>startup completes on ZNet.ServerLoadWorld's postfix;</item>
    /// <item>a plan-store fault during ZNet.SaveWorld aborts the save before its worker thread.</item>
    /// </list>
    /// </summary>
    [HarmonyPatch]
    internal static class PlanStorePatches
    {
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
        internal static class PlanStorePrepareSavePatches
        {
            /// <summary>
            /// Harmony hands the __state set by this prefix to the postfix of the same PrepareSave
            /// call, so the batch prepared before the save is the one injected after it.
            /// </summary>
            [HarmonyPrefix]
            private static void PrepareBatch(out PlanStore.SaveBatch __state) { __state = PlanStore.PrepareSaveBatch(); }

            [HarmonyPostfix]
            private static void InjectBatch(ZDOMan __instance, PlanStore.SaveBatch __state) { PlanStore.InjectSaveBatch(__instance, __state); }
        }

        [HarmonyPatch]
        internal static class PlanStoreWorldLoadPatches
        {
            // Targets both the classic single-reader Load and the chunked LoadChunks path.
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var classic = AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.Load),
                    new[] { typeof(BinaryReader), typeof(Version.World) });
                // AccessTools.Method gives null when no method matches, and only found methods are
                // yielded, so a missing overload is skipped; a missing classic Load is silent,
                // while a missing LoadChunks is logged.
                if (classic != null) yield return classic;
                var chunked = AccessTools.Method(typeof(ZDOMan), "LoadChunks",
                    new[] { typeof(string), typeof(FileHelpers.FileSource), typeof(Version.World) });
                if (chunked != null) yield return chunked;
                else Plugin.Log.LogError("[RiversAndLakes] ZDOMan.LoadChunks signature changed; chunked worlds will not import their stored plans");
            }
            [HarmonyPostfix]
            private static void ImportAndScrub()
            {
                // Exceptions are caught and logged so a failed import does not escape the world
                // load.
                try { PlanStore.ImportAndScrub(); }
                catch (Exception e) { Plugin.Log.LogError("[RiversAndLakes] plan-store import threw unexpectedly: " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
        internal static class PlanStoreWorldReadyPatches
        {
            [HarmonyPostfix]
            private static void CompleteStartup()
            {
                // The plan store finishes starting up before the generator runner and the API are
                // told the world has loaded.
                PlanStore.CompleteStartup();
                WorldGenRunner.OnServerWorldLoaded();
                RiversAndLakesApi.OnServerWorldLoaded();
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld), new[] { typeof(bool) })]
        internal static class PlanStoreSaveFailurePatches
        {
            [HarmonyFinalizer]
            private static Exception PreventSaveThreadAfterInjectionFailure(Exception __exception)
            {
                // Only PlanStoreException is handled here; any other exception is returned
                // unchanged.
                if (__exception is PlanStoreException fault)
                {
                    Plugin.Log.LogError("[RiversAndLakes] world save aborted before its worker thread: " + __exception);
                    // The loading screen is popped and the store told about the abort; a throw
                    // from either call is only logged.
                    try { SystemResourceManager.PopIsInLoadingScreen(); PlanStore.OnSaveAborted(fault); }
                    catch (Exception e) { Plugin.Log.LogError("[RiversAndLakes] aborted-save follow-up threw: " + e); }
                    // Returning null from a Harmony finalizer suppresses the exception, so
                    // SaveWorld returns normally to its caller.
                    return null;
                }
                // OnSaveStarted runs only when SaveWorld ended without any exception.
                if (__exception == null) PlanStore.OnSaveStarted();
                return __exception;
            }
        }
    }
}
