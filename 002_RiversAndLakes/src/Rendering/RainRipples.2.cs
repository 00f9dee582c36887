using System;
using System.Globalization;
using BepInEx.Configuration;
using RiversAndLakes.Gameplay;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Rain ripples: small expanding rings on the plan water where rain lands, drawn by the
    /// custom water material from a few shader globals. Drops are kept out of sheltered spots
    /// by an occlusion map: a downward raycast grid around the camera (floored 3x3, so roof
    /// edges do not cut into open water), cast on the job system and re-cast every couple of
    /// seconds or when the camera moves away from the map's centre, and read by the shader
    /// through a world rect. The intensity comes from the game's weather: wet weather whose
    /// name holds "Light" is light rain, "Thunder" or "Storm" heavy rain, any other wet
    /// weather ordinary rain. The effect ramps up and down and is off at strength 0.
    /// </summary>
    internal static class RainRipples
    {
        // --- the occlusion map ---
        public const int MapSize = 96;
        /// <summary>
        /// With 96 cells of 1 m the map covers 96 x 96 m centred near the camera; the shader
        /// receives origin, cell and size through _WwRainOccRect.
        /// </summary>
        public const float MapCell = 1f;
        private const float RayHeight = 600f; // above the highest piece anyone is likely to sit under
        private const float RayLength = 1200f;
        /// <summary>
        /// A miss is stored this far down so open sky always counts as unsheltered, and the 3x3
        /// minimum spreads it to neighbouring cells.
        /// </summary>
        private const float MissHeight = -10000f;
        private const float RecentreDistance = 8f; // metres the camera may walk before the map is recast early
        private const float RefreshSeconds = 2f;   // else re-cast this often, catching pieces placed and removed

        // --- strength ramp, at a constant rate each way ---
        public const float RampUpSeconds = 8f;
        /// <summary>
        /// The ramp uses a fixed rate: going from 0 to 1 takes 8 s, and from 1 back to 0 takes 3 s,
        /// whatever the start value.
        /// </summary>
        public const float RampDownSeconds = 3f;
        public const float LightRain = 0.4f;
        public const float Rain = 0.7f;
        public const float HeavyRain = 1f;        // thunder and storms
        private const float Roughness = 0.6f;
        public const float MaxStrength = 2f;

        internal static ConfigEntry<float> Strength;

        private static float s_rain;
        private static string s_env;
        private static bool s_failed;

        // async
        private static NativeArray<RaycastCommand> s_commands;
        private static NativeArray<RaycastHit> s_hits;
        private static JobHandle s_job;
        private static bool s_jobPending;
        private static Vector2 s_pendingOrigin;

        // published
        private static Texture2D s_texture;
        private static float[] s_heights;
        private static float[] s_eroded;
        private static bool s_mapValid;
        private static Vector2 s_mapOrigin;
        private static float s_mapTime;

        private static readonly int RainId = Shader.PropertyToID("_WwRain");
        private static readonly int OccTexId = Shader.PropertyToID("_WwRainOccTex");
        private static readonly int OccRectId = Shader.PropertyToID("_WwRainOccRect");
        private static readonly int RayMask = BuildRayMask(); // "terrain" | "Default" | "static_solid" | "Default_small" | "piece"

        internal static float Override = -1f; // <0 = weather-driven
        private static string s_status = "not started";

        public static void BindConfig(ConfigFile config)
        {
            Strength = config.Bind(
                "Water", "RainRipples", 1f,
                new ConfigDescription("Rain ripples: the small rings rain drops make where they land on plan water (not under roofs or in caves). Strength of the effect; 0 = off, 1 = the default, 2 = bold. How much it rains comes from the weather.",
                    new AcceptableValueRange<float>(0f, MaxStrength)));
        }

        // ------------------------------------------------------------------

        public static void LateTick(bool visible)
        {
            if (s_failed) return;
            try { Tick(visible); }
            catch (Exception e)
            {
                // Release clears s_failed, so it has to run before the flag is set; in the other
                // order the effect would retry every frame.
                Plugin.Log.LogWarning($"[RiversAndLakes] rain ripples failed, turned off until the game restarts (logged once): {e}");
                Release(); s_failed = true;
                s_status = "failed: " + e.Message;
            }
        }

        public static void Release()
        {
            PushOff();
            // The pending raycast job must be finished before its NativeArrays are disposed;
            // disposing arrays a job still writes to throws.
            s_job.Complete();
            s_jobPending = false;
            if (s_commands.IsCreated) s_commands.Dispose();
            if (s_hits.IsCreated) s_hits.Dispose();
            if (s_texture != null) { UnityEngine.Object.Destroy(s_texture); s_texture = null; }
            s_mapValid = false;
            s_rain = 0f;
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            float scale = Strength != null ? Mathf.Clamp(Strength.Value, 0f, MaxStrength) : 0f;
            string offReason = !visible ? "off (debug surface style)"
                : scale <= 0f ? "off (config Water.RainRipples = 0)"
                  : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                    : null;

            // --- strength ---
            float target = WeatherRain(out s_env);
            if (Override >= 0f) target = Mathf.Clamp01(Override);
            bool rising = target > s_rain;
            // Any off reason drops straight to 0 with no ramp down; only weather changes ramp.
            s_rain = offReason != null ? 0f
                : Mathf.MoveTowards(s_rain, target, Time.deltaTime / (rising ? RampUpSeconds : RampDownSeconds));

            // Any pending job is completed and the map dropped, so after a dry spell the map is
            // rebuilt around wherever the camera is then.
            if (s_rain <= 0f)
            {
                s_status = offReason ?? "dry";
                PushOff();
                s_job.Complete();
                s_jobPending = false;
                s_mapValid = false;
                return;
            }

            UpdateOcclusion(Camera.main);

            // x is the ramped rain, y the config scale, z the roughness, which stops growing once
            // the scale passes 1 (0.6 at scale 1 and at scale 2 alike).
            Shader.SetGlobalVector(RainId, new Vector4(s_rain, scale, Roughness * Mathf.Min(scale, 1f), 0f));
            s_status = $"rain {s_rain.ToString("0.##", CultureInfo.InvariantCulture)}"
                       + (s_mapValid ? ", occlusion map on" : ", no occlusion map yet");
        }
        /// <summary>
        /// Precipitation from the game's own weather: none unless EnvMan.IsWet(); then
        /// "Light"-named weather -> light rain, "Thunder" or "Storm" -> heavy, any other wet
        /// weather -> rain.
        /// </summary>
        private static float WeatherRain(out string env)
        {
            env = null;
            EnvMan em = EnvMan.instance;
            if (em == null) return 0f;
            env = em.GetCurrentEnvironment()?.m_name;
            // env is captured before the wet check, so Describe still shows the weather name while
            // it is dry.
            if (!EnvMan.IsWet()) return 0f;
            string name = env ?? string.Empty;
            // Light is checked first, so a name holding both "Light" and "Storm" counts as light
            // rain.
            if (name.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0) return LightRain;
            if (name.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0) return HeavyRain;
            return Rain;
        }

        // --- the map job ------------------------------------------------

        private static void UpdateOcclusion(Camera camera)
        {
            // The job scheduled last frame is completed and uploaded here, giving it a full frame
            // of worker time before the main thread waits on it.
            if (s_jobPending)
            {
                s_job.Complete();
                s_jobPending = false;
                Upload();
            }

            if (camera == null) return;
            Vector3 eye = camera.transform.position;
            Vector2 center = s_mapOrigin + Vector2.one * (MapSize * MapCell * 0.5f);
            // The map is recast when it is older than 2 s or when the camera is more than 8 m
            // (squared distance under 64) from its centre.
            if (s_mapValid && (new Vector2(eye.x, eye.z) - center).sqrMagnitude <= RecentreDistance * RecentreDistance
                && Time.unscaledTime - s_mapTime <= RefreshSeconds)
                return;

            Schedule(eye);
        }

        private static void Schedule(Vector3 eye)
        {
            if (!s_commands.IsCreated)
            {
                s_commands = new NativeArray<RaycastCommand>(MapSize * MapSize, Allocator.Persistent);
                s_hits = new NativeArray<RaycastHit>(MapSize * MapSize, Allocator.Persistent);
            }
            float half = MapSize * MapCell * 0.5f;
            // The origin is snapped to whole cells; for example eye.x = 100.3 gives floor(52.3) =
            // 52, so a steady camera keeps texel edges in fixed world positions.
            s_pendingOrigin = new Vector2(
                Mathf.Floor((eye.x - half) / MapCell) * MapCell,
                Mathf.Floor((eye.z - half) / MapCell) * MapCell);

            var query = new QueryParameters(RayMask, false, QueryTriggerInteraction.Ignore, false);
            // Rays start 600 m above the eye and reach 1200 m, so they hit ground down to 600 m
            // below the eye.
            float rayY = eye.y + RayHeight;
            for (int row = 0; row < MapSize; row++)
            {
                for (int col = 0; col < MapSize; col++)
                {
                    var origin = new Vector3(
                        s_pendingOrigin.x + (col + 0.5f) * MapCell,
                        rayY,
                        s_pendingOrigin.y + (row + 0.5f) * MapCell);
                    s_commands[row * MapSize + col] = new RaycastCommand(origin, Vector3.down, query, RayLength);
                }
            }
            // 64 commands per job batch; ScheduleBatchedJobs starts the workers now rather than at
            // the next sync point.
            s_job = RaycastCommand.ScheduleBatch(s_commands, s_hits, 64);
            JobHandle.ScheduleBatchedJobs();
            s_jobPending = true;
            // The map's age is counted from scheduling; the shader only gets the new map one frame
            // later, in Upload.
            s_mapTime = Time.unscaledTime;
        }

        /// <summary>Hits become heights (misses far below), erode by the 3x3 floor, upload.</summary>
        private static void Upload()
        {
            if (s_heights == null) { s_heights = new float[MapSize * MapSize]; s_eroded = new float[MapSize * MapSize]; }
            for (int i = 0; i < MapSize * MapSize; i++)
            {
                var h = s_hits[i];
                // A zero collider instance ID marks a miss in RaycastHit results.
                s_heights[i] = h.colliderInstanceID != 0 ? h.point.y : MissHeight;
            }
            for (int row = 0; row < MapSize; row++)
            {
                for (int col = 0; col < MapSize; col++)
                {
                    float floored = float.MaxValue;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        // Edge rows and columns are clamped, so border cells take their minimum
                        // only over cells inside the map.
                        int r = Mathf.Clamp(row + dy, 0, MapSize - 1);
                        for (int dx = -1; dx <= 1; dx++)
                            floored = Mathf.Min(floored, s_heights[r * MapSize + Mathf.Clamp(col + dx, 0, MapSize - 1)]);
                    }
                    // Taking the minimum over 3x3 cells shrinks a roof by one cell on every side,
                    // so a roof edge only shelters cells fully under it.
                    s_eroded[row * MapSize + col] = floored; // scalar height field: the 3x3 minimum is the floor
                }
            }

            if (s_texture == null)
            {
                // RFloat, linear, point filtered and clamped so the shader reads exact heights per
                // cell without blending across roof edges.
                s_texture = new Texture2D(MapSize, MapSize, TextureFormat.RFloat, false, true)
                {
                    name = "riversandlakes_rain_occlusion",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave,
                };
            }
            s_texture.SetPixelData(s_eroded, 0);
            s_texture.Apply(false, false);

            // The origin is published together with the texture it belongs to, never at Schedule
            // time, so rect and texture always agree.
            s_mapOrigin = s_pendingOrigin;
            s_mapValid = true;
            Shader.SetGlobalTexture(OccTexId, s_texture);
            Shader.SetGlobalVector(OccRectId, new Vector4(s_mapOrigin.x, s_mapOrigin.y, MapCell, MapSize));
        }

        private static void PushOff()
        {
            Shader.SetGlobalVector(RainId, Vector4.zero);
            Shader.SetGlobalVector(OccRectId, Vector4.zero);
        }

        private static int BuildRayMask()
        {
            int mask = 0;
            foreach (string name in new[] { "terrain", "Default", "static_solid", "Default_small", "piece" })
            {
                int layer = LayerMask.NameToLayer(name);
                // Layers missing from the project are skipped; with none found the mask is 0 and
                // every ray misses.
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static string Describe()
        {
            float scale = Strength != null ? Strength.Value : 0f;
            string we = s_env != null ? "weather '" + s_env + "' (" + (EnvMan.IsWet() ? "wet" : "dry") + ")" : "no weather";
            return $"rain ripples: strength {scale.ToString("0.##", CultureInfo.InvariantCulture)}, {s_status}, {we}"
                   + (Override >= 0f ? $", forced rain {Override.ToString("0.##", CultureInfo.InvariantCulture)}" : string.Empty);
        }
    }
}
