/*
 * Makes the game's water queries and pushed liquid levels follow the exact surfaces of plan lakes
 * and rivers. Postfixes on Floating's static water and liquid queries raise the vanilla answer to
 * the plan surface from LocalLiquid when that surface is higher. A prefix and finalizer pair on
 * GameCamera.GetCameraPosition raises Rendering.Underwater.InCameraClamp for the duration of that
 * call, and ExactGetLiquidLevel leaves the vanilla answer alone while it is set. Prefixes on the
 * SetLiquidLevel methods of Character, Floating and Fish all route through ExactPushedLevel, which
 * rewrites any level pushed by a plan volume.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    [HarmonyPatch]
    internal static class SlopedLiquidPatches
    {
        /// <summary>
        /// Level written for a receiver with no plan surface under it; it lies below the -9999
        /// cutoff that ExactPushedLevel reads as a push with no level.
        /// </summary>
        internal const float NoLiquid = -10000f;

        // ==== exact surface query ============================================
        // where a plan lake or river covers the query point, its exact surface
        // height wins over a lower vanilla answer.

        [HarmonyPatch(typeof(Floating), nameof(Floating.GetWaterLevel))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactGetWaterLevel(Vector3 p, ref float __result)
        {
            // The level only ever rises: with a vanilla 30.2 and a plan surface of 31.5 the result
            // is 31.5, while a plan surface of 29 leaves 30.2.
            RaiseToPlanSurface(p, ref __result);
        }

        /// <summary>
        /// Unlike TryGetExactSurface, this query passes the caller's waveFactor through instead of
        /// a fixed 1.
        /// </summary>
        [HarmonyPatch(typeof(Floating), nameof(Floating.GetLiquidLevel))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactGetLiquidLevel(Vector3 p, float waveFactor, LiquidType type,
            ref float __result)
        {
            // tar queries and the camera clamp keep the vanilla answer
            if (type == LiquidType.Tar || Rendering.Underwater.InCameraClamp) return;
            if (LocalLiquid.TryGetWaterSurface(p, waveFactor, out float level, out _) &&
                level > __result)
                __result = level;
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.IsUnderWater))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void ExactIsUnderWater(Vector3 p, ref bool __result)
        {
            // The OR means the postfix can only add underwater points below a plan surface; it
            // never turns a vanilla true into false.
            if (TryGetExactSurface(p, out float level))
                __result = __result || p.y < level;
        }

        private static void RaiseToPlanSurface(Vector3 p, ref float level)
        {
            if (TryGetExactSurface(p, out float exact) && exact > level) level = exact;
        }

        private static bool TryGetExactSurface(Vector3 p, out float level)
        {
            // The wave factor is fixed at 1, so every caller of this helper gets the same surface
            // height regardless of its own wave settings.
            return LocalLiquid.TryGetWaterSurface(p, 1f, out level, out _);
        }

        // ---- camera clamp ----------------------------------------------------
        // while the camera positions itself under an active underwater effect,
        // the liquid level query keeps its vanilla answer
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        [HarmonyPrefix]
        private static void CameraClampBegin()
        {
            // The flag copies Active instead of being set to true, so the clamp only takes effect
            // while the underwater effect is running.
            Rendering.Underwater.InCameraClamp = Rendering.Underwater.Active;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        [HarmonyFinalizer]
        private static Exception CameraClampEnd(Exception __exception)
        {
            // A finalizer also runs when GetCameraPosition throws, so the flag cannot stay raised;
            // returning __exception passes any exception on unchanged.
            Rendering.Underwater.InCameraClamp = false;
            return __exception;
        }

        // ---- pushed-output rewrite -------------------------------------------
        // a level pushed by a plan volume is replaced by the exact surface at the
        // receiver's position; other volumes push normally.

        [HarmonyPatch(typeof(Character), nameof(Character.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactCharacterSetLiquidLevel(Character __instance,
            ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactFloatingSetLiquidLevel(Floating __instance,
            ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.SetLiquidLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ExactFishSetLiquidLevel(Fish __instance,
            ref float level, LiquidType type, Component liquidObj)
        {
            ExactPushedLevel(__instance, ref level, liquidObj);
        }

        private static void ExactPushedLevel(Component receiver, ref float level,
            Component liquidObj)
        {
            // any volume push cancels the dry fallback's hold for that receiver
            if (receiver != null && liquidObj != null) LiquidFallback.OnVolumePush(receiver);
            // A level below -9999, such as NoLiquid, or a missing receiver or source counts as
            // contact ending. Only an ending plan WaterVolume swaps in LavaItems.FloatLevel, and
            // only when that call reports a level.
            if (level < -9999f || receiver == null || liquidObj == null)
            {
                if (receiver != null && liquidObj is WaterVolume ended &&
                    PlanVolumeManager.IsPlanVolume(ended) &&
                    LavaItems.FloatLevel(receiver, out float flameLevel))
                    level = flameLevel;
                return;
            }
            WaterVolume wv = liquidObj as WaterVolume;
            // Non-plan volumes and liquids that are not WaterVolumes keep the level they pushed.
            if (wv == null || !PlanVolumeManager.IsPlanVolume(wv)) return;
            // The height is sampled at the receiver's own position, so two receivers in one sloped
            // river get different levels. With no surface there, NoLiquid marks the push as having
            // no level.
            level = TryGetExactSurface(receiver.transform.position, out float s)
                ? s : NoLiquid;
        }
    }
}
