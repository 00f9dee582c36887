using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Publishes the global _WwTerrainLift vector each LateUpdate so plan
    /// water, waterfalls and lava follow the terrain shader's lift: the
    /// water level (the bed material's _WaterLevel when there is one) and
    /// the distant terrain's hide distance.
    /// </summary>
    internal static class TerrainLift
    {
        /// <summary>
        /// Null until BindConfig runs; LateTick treats null as enabled.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        private const float HideReadSeconds = 1;

        /// <summary>
        /// The distant terrain's _LodHideDistance plus its modifier, re-read
        /// once per second.
        /// </summary>
        private static float s_hide;
        private static float s_nextHideRead;
        private static float s_level = float.NaN;
        private static float s_loggedHide = -1;
        private static MaterialPropertyBlock s_block;
        private static MethodInfo s_gameHide;
        private static bool s_gameHideResolved;

        private static readonly int LiftId = Shader.PropertyToID("_WwTerrainLift");
        private static readonly int WaterLevelId = Shader.PropertyToID("_WaterLevel");
        private static readonly int LodHideDistanceId = Shader.PropertyToID("_LodHideDistance");
        private static readonly int LodHideModifierId = Shader.PropertyToID("_LodHideModifier");

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Water", "FollowTerrainLift", true,
                "Plan water, waterfalls and lava rise and sink with the ground the way the game's terrain shader moves it from 100 m out (up to 2 m), " +
                "and distant waterfalls stay in front of the coarse distant terrain, so far rocks never cover them. Turn off only with a terrain " +
                "shader mod that does not move the ground (then distant water would float above its banks).");
        }

        public static void LateTick()
        {
            // Disabled: a zero vector means no lift, and all the reads below are skipped.
            if (Enabled != null && !Enabled.Value)
            {
                Shader.SetGlobalVector(LiftId, Vector4.zero);
                return;
            }

            // NaN means no bed material has reported _WaterLevel yet, so heightmaps are scanned
            // each frame until one does; after that the value is kept for the session.
            if (float.IsNaN(s_level))
            {
                foreach (var map in Heightmap.GetAllHeightmaps())
                {
                    var mat = map != null ? map.m_material : null;
                    if (mat != null && mat.HasProperty(WaterLevelId))
                    {
                        s_level = mat.GetFloat(WaterLevelId);
                        break;
                    }
                }
            }

            // Unscaled time keeps the re-read going while the game is paused or slowed, at most
            // once per HideReadSeconds.
            if (Time.unscaledTime >= s_nextHideRead)
            {
                s_nextHideRead = Time.unscaledTime + HideReadSeconds;
                s_hide = ReadHideDistance();
            }

            // Falls back to the zone system's water level, then to 30, until a bed material is
            // found.
            float level = !float.IsNaN(s_level)
                ? s_level
                : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Layout is (water level, 1, hide distance, 0); shaders read these components by
            // position.
            Shader.SetGlobalVector(LiftId, new Vector4(level, 1, s_hide, 0));
        }

        /// <summary>
        /// The hide distance the distant terrain uses right now: the value in
        /// its renderer's property block, else the game's own computation,
        /// plus the material's modifier; 0 when neither is available.
        /// Logged whenever it changes.
        /// </summary>
        private static float ReadHideDistance()
        {
            var lod = DistantWater.FindLod();
            var renderer = lod != null ? lod.GetComponentInChildren<MeshRenderer>() : null;
            if (renderer == null)
            {
                // No distant terrain renderer, so a hide distance of 0 is published.
                return 0;
            }
            float hide = float.NaN;
            string source = "renderer";
            // The property block holds the per-renderer value the terrain actually uses; it is
            // preferred over the game's computation.
            if (renderer.HasPropertyBlock())
            {
                // One block is reused across reads to avoid allocating once per second.
                s_block = s_block ?? new MaterialPropertyBlock();
                renderer.GetPropertyBlock(s_block);
                if (s_block.HasFloat(LodHideDistanceId))
                {
                    hide = s_block.GetFloat(LodHideDistanceId);
                }
            }
            if (float.IsNaN(hide))
            {
                source = "game";
                hide = GameHideDistance();
            }
            var mat = renderer.sharedMaterial;
            float modifier = mat != null && mat.HasProperty(LodHideModifierId) ? mat.GetFloat(LodHideModifierId) : 0;
            // A hide of NaN means neither source answered, so 0 is used; otherwise a negative sum
            // is clamped to 0. Example: hide 90 and modifier -100 give 0.
            float value = float.IsNaN(hide) ? 0 : Mathf.Max(hide + modifier, 0);
            // Logs only on a change over 0.5 m. The -1 start value makes the first read always
            // log, since every value is at least 0.
            if (Mathf.Abs(value - s_loggedHide) > 0.5f)
            {
                s_loggedHide = value;
                Plugin.Log.LogInfo($"[RiversAndLakes] distant terrain hide distance {value:0.#} m ({source} {hide:0.#} + modifier {modifier:0.#})");
            }
            return value;
        }

        /// <summary>
        /// The game's own hide distance via Heightmap.GetLodHideDistance,
        /// looked up once by reflection; NaN when the method is missing, the
        /// world is not loaded, or the call fails.
        /// </summary>
        private static float GameHideDistance()
        {
            // Resolved once, even when the method is absent, so reflection is not repeated every
            // second.
            if (!s_gameHideResolved)
            {
                s_gameHideResolved = true;
                s_gameHide = AccessTools.Method(typeof(Heightmap), "GetLodHideDistance");
            }
            // The game's computation needs a running world; without one, NaN sends the caller to
            // 0.
            if (s_gameHide == null || ZNet.instance == null || ZoneSystem.instance == null)
            {
                return float.NaN;
            }
            try
            {
                // Invoked as a static method with no arguments; a failure inside it is reported as
                // NaN rather than thrown.
                return (float)s_gameHide.Invoke(null, null);
            }
            catch (Exception)
            {
                return float.NaN;
            }
        }
    }
}
