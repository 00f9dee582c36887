using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// The only wave patch on <c>WaterVolume</c>: a postfix on <c>GetWaterSurface</c>. For plan
    /// volumes it answers with the local liquid surface at the queried point. If the hook cannot be
    /// installed, a warning is logged and the gameplay coupling is switched off.
    /// </summary>
    internal static class WaveGameplayPatches
    {
        public static bool Applied { get; private set; }

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(WaterVolume), "GetWaterSurface",
                    new[] { typeof(Vector3), typeof(float) });
                // Both the parameter list and the float return are checked so a changed game
                // signature fails softly here instead of patching a method whose result the
                // postfix would misread.
                if (target == null || target.ReturnType != typeof(float))
                {
                    Fail("WaterVolume.GetWaterSurface(Vector3, float) : float not found");
                    return;
                }

                MethodInfo postfix = AccessTools.Method(typeof(WaveGameplayPatches), "GetWaterSurfacePostfix");
                // Priority.First runs this postfix before other postfixes, so later patches see
                // the plan-volume surface rather than the calm level.
                harmony.Patch(target,
                    prefix: null,
                    postfix: new HarmonyMethod(postfix) { priority = Priority.First },
                    transpiler: null, finalizer: null);
                Applied = true;
            }
            catch (Exception e)
            {
                // Any exception while patching, including one thrown by Harmony, takes the same
                // path as a missing method: coupling off, rendering unaffected.
                Fail(e.Message);
            }
        }

        private static void Fail(string reason)
        {
            Applied = false;
            WaveSurfaces.DisableCoupling("GetWaterSurface hook missing: " + reason);
            Plugin.Log.LogWarning("[RiversAndLakes] waves: could not hook WaterVolume.GetWaterSurface ("
                + reason + ") — gameplay keeps the calm plan level; the waves still render");
        }

        /// <summary>
        /// Leaves non-plan volumes untouched. For a plan volume the result becomes the local liquid
        /// surface at the point, or -10000 when no liquid is found there.
        /// </summary>
        private static void GetWaterSurfacePostfix(WaterVolume __instance, Vector3 point, float waveFactor,
            ref float __result)
        {
            // Non-plan volumes keep whatever the game computed; only volumes this mod placed are
            // rewritten.
            if (!PlanVolumeManager.IsPlanVolume(__instance)) return;
            // -10000 stands for no water here, so a point outside every local liquid reads as far
            // below any surface.
            __result = LocalLiquid.TryGetWaterSurface(point, waveFactor, out float level, out _)
                ? level : -10000f;
        }
    }
}
