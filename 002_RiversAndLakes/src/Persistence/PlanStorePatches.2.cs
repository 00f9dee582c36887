using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RiversAndLakes.Persistence;

/// Host-only save/load glue for the world-resident plan store.
[HarmonyPatch]
internal static class PlanStorePatches
{
    /// Prepares the plan batch before the save and hands it to the postfix through Harmony's
    /// state parameter.
    [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
    internal static class PlanStorePrepareSavePatches
    {
        /// <summary>
        /// Runs before ZDOMan.PrepareSave so the batch is built before the save snapshot, and is
        /// passed to the postfix in __state rather than a shared field.
        /// </summary>
        [HarmonyPrefix]
        private static void PrepareBatch(out byte[]? __state)
        {
            __state = PlanStore.PrepareSaveBatch();
        }

        /// <summary>
        /// __state may be null; PlanStore.InjectSaveBatch receives it unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static void InjectBatch(ZDOMan __instance, byte[]? __state)
        {
            PlanStore.InjectSaveBatch(__instance, __state);
        }
    }

    /// Imports stored plans after both the single-file and the chunked world load.
    [HarmonyPatch]
    internal static class PlanStoreWorldLoadPatches
    {
        /// <summary>
        /// Either target may be absent; a missing one is skipped so the other is still patched, and
        /// only a missing LoadChunks is logged.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase? binary = AccessTools.Method(typeof(ZDOMan), "Load",
                new[] { typeof(System.IO.BinaryReader), typeof(Version.World) });
            if (binary is not null) yield return binary;
            MethodBase? chunks = AccessTools.Method(typeof(ZDOMan), "LoadChunks",
                new[] { typeof(string), typeof(FileHelpers.FileSource), typeof(Version.World) });
            if (chunks is not null) yield return chunks;
            else Plugin.Log.LogError("[RiversAndLakes] ZDOMan.LoadChunks signature changed; chunked worlds will not import their stored plans");
        }

        [HarmonyPostfix]
        private static void ImportAndScrub()
        {
            // An exception here would escape a world-load postfix, so it is logged instead of
            // thrown.
            try
            {
                PlanStore.ImportAndScrub();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("[RiversAndLakes] plan-store import threw unexpectedly: " + ex);
            }
        }
    }

    /// Completes plan-store startup once the server has loaded the world.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
    internal static class PlanStoreWorldReadyPatches
    {
        [HarmonyPostfix]
        private static void CompleteStartup() => PlanStore.CompleteStartup();
    }

    /// Convert preparation failure into a normal abort and pop the loading-screen state that
    /// the interrupted save would otherwise leave behind.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld), typeof(bool))]
    internal static class PlanStoreSaveFailurePatches
    {
        /// <summary>
        /// Only a PlanStoreException is swallowed, turning it into a normal return so the save's
        /// worker thread never starts; any other exception is rethrown unchanged.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception? PreventSaveThreadAfterInjectionFailure(System.Exception? __exception)
        {
            if (__exception is PlanStoreException saveFailure)
            {
                Plugin.Log.LogError("[RiversAndLakes] world save aborted before its worker thread: " + __exception);
                try
                {
                    // The interrupted save leaves the loading-screen state pushed, so it is popped
                    // here before the store is told.
                    SystemResourceManager.PopIsInLoadingScreen();
                    PlanStore.OnSaveAborted(saveFailure);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("[RiversAndLakes] aborted-save follow-up threw: " + ex);
                }
                return null;
            }
            // OnSaveStarted runs only when SaveWorld returned without any exception.
            if (__exception is null) PlanStore.OnSaveStarted();
            return __exception;
        }
    }
}
