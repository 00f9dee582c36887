/*
 * Looks up plan liquid surfaces for gameplay: the plain plan level, that level plus the wave
 * offset while wave gameplay is active, and water-only forms that reject lava plans. Each returns
 * the hit plan's id along with the level.
 */
using System;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    internal static class LocalLiquid
    {
        public static bool TryGetLocalSurface(Vector3 point, out float level, out Guid planId) =>
            PlanSurfaces.Instance.TryGetSurface(new Core.Float3(point.x, point.y, point.z), out planId, out level);

        public static bool TryGetDynamicSurface(Vector3 point, float waveFactor, out float level, out Guid planId)
        {
            if (!TryGetLocalSurface(point, out level, out planId)) return false;
            // The wave offset is sampled at the static surface height and added to it; planId
            // stays the plan from the static lookup.
            if (WaveSurfaces.GameplayActive) level += WaveSurfaces.DynamicOffset(planId, new Vector3(point.x, level, point.z), waveFactor);
            return true;
        }

        // Water only: a lava plan yields no surface here.
        public static bool TryGetWaterSurface(Vector3 point, float waveFactor, out float level, out Guid planId) =>
            TryGetDynamicSurface(point, waveFactor, out level, out planId) && !IsLava(planId);

        public static bool TryGetLocalWaterSurface(Vector3 point, out float level, out Guid planId) =>
            TryGetLocalSurface(point, out level, out planId) && !IsLava(planId);

        static bool IsLava(Guid planId) => PlanSurfaces.Instance.LiquidOf(planId) == Core.Liquid.Lava;
    }
}
