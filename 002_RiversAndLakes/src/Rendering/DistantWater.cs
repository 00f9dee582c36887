using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    // Plan water beyond the loaded zones, shown as far as the distant terrain reaches. A plan zone is
    // drawn when its whole cell lies inside the distant terrain's square and within the configured range.
    internal static class DistantWater
    {
        // Also used as the plan zone cell size in Shows.
        public const float Hysteresis = 64f;

        private const float FindSeconds = 5f;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Range;

        private static TerrainLod s_lod;
        private static float s_nextFind;
        private static FieldInfo s_lastPoint;
        private static FieldInfo s_terrainSize;
        private static bool s_fieldsResolved;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(
                "Water",
                "DistantWater",
                true,
                "Rivers, lakes and waterfalls past the loaded zones show as far as the distant terrain does "
                    + "(render-only, this client; their carved beds show in the distant terrain either way). "
                    + "Off: plan water ends where the loaded terrain does.");
            Range = config.Bind(
                "Water",
                "DistantWaterRange",
                1500f,
                new ConfigDescription(
                    "How far from the camera distant plan water is drawn (metres; never past the distant terrain itself).",
                    new AcceptableValueRange<float>(0f, 5000f)));
        }

        // Everything that can decline the feature, for the diagnosis line.
        public static bool Active
        {
            get
            {
                return Enabled != null && Enabled.Value
                    && Range != null && Range.Value > 0f
                    && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            }
        }

        // The square the distant terrain covers: TerrainLod's last centre point, with its configured size
        // as the side.
        public static bool TryGetCoverage(out float minX, out float minZ, out float maxX, out float maxZ)
        {
            minX = 0f;
            minZ = 0f;
            maxX = 0f;
            maxZ = 0f;

            TerrainLod lod = FindLod();
            if (lod == null || !lod.isActiveAndEnabled || !ResolveFields())
            {
                return false;
            }

            var point = (Vector3)s_lastPoint.GetValue(lod);
            float size = (float)s_terrainSize.GetValue(lod);
            // The negated test also rejects a NaN size; a far-off centre point counts as no usable
            // square.
            if (!(size > 0f) || Mathf.Abs(point.x) > 50000f || Mathf.Abs(point.z) > 50000f)
            {
                // No terrain loaded or an unusable square.
                return false;
            }

            float half = 0.5f * size;
            minX = point.x - half;
            maxX = point.x + half;
            minZ = point.z - half;
            maxZ = point.z + half;
            return true;
        }

        // A plan zone shows when its whole cell is inside the coverage and its nearest point to the eye is
        // within reach.
        public static bool Shows(
            PlanChunks.ZoneKey key, Vector3 eye, float reach,
            float minX, float minZ, float maxX, float maxZ)
        {
            // Zone cells are 64 m: zone X = 3 covers x from 192 to 256.
            float cx0 = key.X * Hysteresis;
            float cz0 = key.Z * Hysteresis;
            float cx1 = cx0 + Hysteresis;
            float cz1 = cz0 + Hysteresis;
            // Partly covered cells are rejected, so water never shows over a gap in the distant
            // terrain.
            if (cx0 < minX || cz0 < minZ || cx1 > maxX || cz1 > maxZ)
            {
                return false;
            }

            // Distance from the eye to the nearest point of the cell, zero when the eye is inside
            // it.
            float dx = Mathf.Max(0f, Mathf.Max(cx0 - eye.x, eye.x - cx1));
            float dz = Mathf.Max(0f, Mathf.Max(cz0 - eye.z, eye.z - cz1));
            // Squared distances avoid a square root; reach must be non-negative for this to mean
            // range.
            return dx * dx + dz * dz <= reach * reach;
        }

        internal static TerrainLod FindLod()
        {
            if (s_lod != null)
            {
                return s_lod;
            }

            // A failed search is retried at most every 5 s of unscaled time, so it still retries
            // while the game is paused.
            if (Time.unscaledTime < s_nextFind)
            {
                return null;
            }

            s_nextFind = Time.unscaledTime + FindSeconds;
            // The found TerrainLod is cached until it is destroyed, when the Unity null check lets
            // a new search run.
            s_lod = UnityEngine.Object.FindAnyObjectByType<TerrainLod>();
            return s_lod;
        }

        // TerrainLod's private fields, resolved once.
        private static bool ResolveFields()
        {
            if (!s_fieldsResolved)
            {
                // Resolution is attempted only once; the warning is logged once and the feature
                // stays off for the session.
                s_fieldsResolved = true;
                s_lastPoint = AccessTools.Field(typeof(TerrainLod), "m_lastPoint");
                s_terrainSize = AccessTools.Field(typeof(TerrainLod), "m_terrainSize");
                if (s_lastPoint == null || s_terrainSize == null)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] distant water off: TerrainLod's fields changed");
                }
            }

            return s_lastPoint != null && s_terrainSize != null;
        }
    }
}
