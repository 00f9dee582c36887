using System;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Rendering;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Makes valheim's liquid queries follow a plan's own surface.
    ///
    /// A plan's water volume is a flat box. Its level is not the surface of a sloped
    /// river or lake, so the reads below take the exact surface instead:
    ///
    ///   - Floating.GetWaterLevel is raised to the exact surface where that lies above it.
    ///   - Floating.GetLiquidLevel is raised the same way for water. Tar is left alone,
    ///     and so is the camera's clamp while it is underwater.
    ///   - Floating.IsUnderWater also holds below the exact surface.
    ///   - The levels a plan volume pushes into Character, Floating and Fish become the
    ///     exact surface, or the level of any other water volume at that spot.
    /// </summary>
    [HarmonyPatch]
    internal static class SlopedLiquidPatches
    {
        // same marker valheim uses: below anything, so max() keeps the other volumes' answers
        internal const float NoLiquid = -10000f;
        /// <summary>
        /// Zero means the mask has not been looked up yet, so a zero result from GetMask is looked
        /// up again on the next call.
        /// </summary>
        private static int s_waterVolumeMask;
        /// <summary>
        /// Shared by every call. OverlapSphereNonAlloc fills at most these 16 slots, so volumes
        /// past the 16th at one point are not seen.
        /// </summary>
        private static readonly Collider[] s_otherVolumes = new Collider[16];

        /// <summary>
        /// Returns the highest surface among the non-plan water volumes containing p, or NoLiquid
        /// when there are none. A radius of zero makes the sphere a point test.
        /// </summary>
        internal static float OtherWaterLevel(Vector3 p, float waveFactor)
        {
            if (s_waterVolumeMask == 0) s_waterVolumeMask = LayerMask.GetMask("WaterVolume");
            float best = NoLiquid;
            int n = Physics.OverlapSphereNonAlloc(p, 0f, s_otherVolumes, s_waterVolumeMask);
            for (int i = 0; i < n; i++)
            {
                var other = s_otherVolumes[i].GetComponent<WaterVolume>();
                // Plan volumes are skipped because their flat level is the value being replaced.
                // Tar and other non-water volumes are skipped too.
                if (other != null && other.GetLiquidType() == LiquidType.Water && !PlanVolumeManager.IsPlanVolume(other))
                    best = Mathf.Max(best, other.GetWaterSurface(p, waveFactor));
            }
            return best;
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.GetWaterLevel))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactGetWaterLevel(Vector3 p, ref float __result)
        {
            // Exit sits in finally so the timing is closed even when the work throws.
            var entered = HitchMonitor.Enter();
            try { ExactGetWaterLevelWork(p, ref __result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactGetWaterLevelWork(Vector3 p, ref float __result)
        {
            RaiseToPlanSurface(p, ref __result);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.GetLiquidLevel))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactGetLiquidLevel(Vector3 p, float waveFactor, LiquidType type, ref float __result)
        {
            var entered = HitchMonitor.Enter();
            try { ExactGetLiquidLevelWork(p, waveFactor, type, ref __result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactGetLiquidLevelWork(Vector3 p, float waveFactor, LiquidType type, ref float __result)
        {
            // For tar, and while the camera clamp runs, valheim's own result is returned
            // unchanged.
            if (type == LiquidType.Tar || Underwater.InCameraClamp) return;

            float level;
            Guid lakeId;
            // This only ever raises the level. If the volume says 30.0 and the exact surface is
            // 31.2, the result is 31.2; if the exact surface is 29.5, it stays 30.0.
            if (LocalLiquid.TryGetWaterSurface(p, waveFactor, out level, out lakeId) && level > __result)
                __result = level;
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.IsUnderWater))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactIsUnderWater(Vector3 p, ref bool __result)
        {
            var entered = HitchMonitor.Enter();
            try { ExactIsUnderWaterWork(p, ref __result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactIsUnderWaterWork(Vector3 p, ref bool __result)
        {
            float level;
            // This can only turn false into true. An underwater answer from valheim is never
            // cleared.
            if (TryGetExactSurface(p, out level)) __result = __result || p.y < level;
        }

        private static void RaiseToPlanSurface(Vector3 p, ref float level)
        {
            float exact;
            if (TryGetExactSurface(p, out exact) && exact > level) level = exact;
        }

        private static bool TryGetExactSurface(Vector3 p, out float level)
        {
            Guid lakeId;
            // Queries that take no wave factor use a fixed wave factor of 1.
            return LocalLiquid.TryGetWaterSurface(p, 1f, out level, out lakeId);
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        [HarmonyPrefix]
        private static void CameraClampBegin()
        {
            // The flag is set only for the duration of GetCameraPosition. The finalizer below
            // clears it.
            Underwater.InCameraClamp = Underwater.Active;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        [HarmonyFinalizer]
        private static Exception CameraClampEnd(Exception __exception)
        {
            // This runs even when GetCameraPosition throws, so the flag cannot stay set. The
            // exception is returned unchanged and still propagates.
            Underwater.InCameraClamp = false;
            return __exception;
        }

        // A plan volume pushes its flat level into these types' liquid level; it is replaced
        // by the exact surface at the receiver. The -10000 'no liquid' marker is left as it
        // is, except that lava items in a plan volume take their own float level.
        [HarmonyPatch(typeof(Character), nameof(Character.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactCharacterSetLiquidLevel(Character __instance, ref float level, LiquidType type, Component liquidObj)
        {
            var entered = HitchMonitor.Enter();
            try { ExactCharacterSetLiquidLevelWork(__instance, ref level, type, liquidObj); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactCharacterSetLiquidLevelWork(Character __instance, ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactFloatingSetLiquidLevel(Floating __instance, ref float level, LiquidType type, Component liquidObj)
        {
            var entered = HitchMonitor.Enter();
            try { ExactFloatingSetLiquidLevelWork(__instance, ref level, type, liquidObj); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactFloatingSetLiquidLevelWork(Floating __instance, ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactFishSetLiquidLevel(Fish __instance, ref float level, LiquidType type, Component liquidObj)
        {
            var entered = HitchMonitor.Enter();
            try { ExactFishSetLiquidLevelWork(__instance, ref level, type, liquidObj); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Liquid, entered); }
        }

        private static void ExactFishSetLiquidLevelWork(Fish __instance, ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        private static void ExactPushedLevel(Component receiver, ref float level, Component liquidObj)
        {
            // This runs before any early return, so every push that has both a receiver and a
            // source is reported, including the no-liquid marker.
            if (receiver != null && liquidObj != null) LiquidFallback.OnVolumePush(receiver);

            var wv = liquidObj as WaterVolume;
            // -9999 catches the -10000 no-liquid marker with room for float error.
            if (level < -9999f || receiver == null || liquidObj == null)
            {
                if (receiver != null && (object)wv != null && PlanVolumeManager.IsPlanVolume(wv)
                    && LavaItems.FloatLevel(receiver, out var lava))
                    level = lava;
                return;
            }
            // Pushes from non-plan volumes pass through unchanged.
            if (wv == null || !PlanVolumeManager.IsPlanVolume(wv)) return;

            Vector3 p = receiver.transform.position;
            float ex;
            // Where no exact surface exists, the receiver takes any other water volume's level, or
            // NoLiquid, which reads as being out of liquid.
            level = TryGetExactSurface(p, out ex) ? ex : OtherWaterLevel(p, 1f);
        }
    }
}
