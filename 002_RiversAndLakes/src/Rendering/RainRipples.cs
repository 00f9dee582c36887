/*
 * Fades a rain amount up and down from the weather (or from Override), and publishes it with the
 * config strength in _WwRain. While rain is above zero it keeps a height map of the highest cover
 * around the camera. UpdateOcclusion schedules one batched raycast job of 96 x 96 downward rays,
 * and on the next tick completes it. Upload then min-filters the hits into an RFloat texture and
 * publishes it with its world rectangle. Any exception releases the resources and latches s_failed
 * until Release is called again.
 */
using System;
using System.Globalization;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;

namespace RiversAndLakes.Rendering
{
    /// <summary>Ripples where rain lands on plan water - off in caves and under roofs.</summary>
    /// <remarks>
    /// A downward ray per cell over a 96x96 map around the camera finds the highest cover, stored as a
    /// min-filtered height texture the shader compares against. Strength comes from the weather: light rain 0.4,
    /// rain 0.7, thunder and storms 1.0.
    /// </remarks>
    internal static class RainRipples
    {
        // Test hook, -1 = off
        internal static float Override = -1f;

        /// <summary>
        /// With 1 m cells the map covers a 96 m square.
        /// </summary>
        public const int MapSize = 96;
        public const float MapCell = 1f;
        private static readonly int RainId = Shader.PropertyToID("_WwRain");
        private static readonly int OccTexId = Shader.PropertyToID("_WwRainOccTex");
        private static readonly int OccRectId = Shader.PropertyToID("_WwRainOccRect");
        /// <summary>
        /// Rays start 600 above the eye and run 1200, reaching 600 below it.
        /// </summary>
        private const float RayHeight = 600f; // above the eye
        private const float RayLength = 1200f;
        /// <summary>
        /// Height written for cells whose ray hit nothing.
        /// </summary>
        private const float MissHeight = -10000f;
        /// <summary>
        /// The map is rebuilt when the eye is more than 8 m sideways from its centre, or when it is
        /// older than 2 s.
        /// </summary>
        private const float RecentreDistance = 8f;
        private const float RefreshSeconds = 2f;
        /// <summary>
        /// The ramp changes s_rain by 1/8 per second upward and 1/3 per second downward; 0 to 0.7
        /// takes 5.6 s.
        /// </summary>
        public const float RampUpSeconds = 8f;
        public const float RampDownSeconds = 3f;
        public const float LightRain = 0.4f;
        public const float Rain = 0.7f;
        public const float HeavyRain = 1.0f;
        private const float Roughness = 0.6f;

        // The slider's ceiling.
        public const float MaxStrength = 2f;

        internal static BepInEx.Configuration.ConfigEntry<float> Strength;

        /// <summary>Binds the rain ripple strength entry; a missing or zero value means off.</summary>
        public static void BindConfig(BepInEx.Configuration.ConfigFile config)
        {
            Strength = config.Bind("Water", "RainRipples", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Rain ripples: the small rings rain drops make where they land on plan water (not under roofs or in caves). "
                    + "Strength of the effect; 0 = off, 1 = the default, 2 = bold. How much it rains comes from the weather.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, MaxStrength),
                    System.Array.Empty<object>()));
        }

        private static string s_status = "not started";
        private static float s_rain;
        private static string s_env;
        private static bool s_failed;
        /// <summary>
        /// Persistent native arrays, allocated on first schedule, reused, and disposed only in
        /// Release.
        /// </summary>
        private static NativeArray<RaycastCommand> s_commands;
        private static NativeArray<RaycastHit> s_hits;
        private static JobHandle s_job;
        private static bool s_jobPending;
        /// <summary>
        /// Becomes s_mapOrigin only when its hits are uploaded, so the published texture and
        /// rectangle always match.
        /// </summary>
        private static Vector2 s_pendingOrigin;
        private static Texture2D s_texture;
        private static float[] s_heights;
        private static float[] s_eroded;
        private static bool s_mapValid;
        private static Vector2 s_mapOrigin;
        private static float s_mapTime;
        /// <summary>
        /// Built once when the class initialises.
        /// </summary>
        private static readonly int RayMask = BuildRayMask();

        public static void LateTick(bool visible)
        {
            if (s_failed)
            {
                return;
            }
            try
            {
                Tick(visible);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] rain ripples failed, turned off until the game restarts (logged once): {error}");
                Release();
                s_failed = true;
                s_status = "failed: " + error.Message;
            }
        }

        public static void Release()
        {
            PushOff();
            // The job is completed before the arrays it writes are disposed.
            s_job.Complete();
            s_jobPending = false;
            if (s_commands.IsCreated)
            {
                s_commands.Dispose();
            }
            if (s_hits.IsCreated)
            {
                s_hits.Dispose();
            }
            if (s_texture != null)
            {
                UnityEngine.Object.Destroy(s_texture);
                s_texture = null;
            }
            s_mapValid = false;
            s_rain = 0f;
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            float strength = Strength != null ? Mathf.Clamp(Strength.Value, 0f, MaxStrength) : 0f;
            // Reasons are checked in this order and the first applies; any reason forces the rain
            // to 0 at once instead of ramping.
            string off = !visible ? "off (debug surface style)"
                : strength <= 0f ? "off (config Water.RainRipples = 0)"
                : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                : null;
            float weather = WeatherRain(out s_env);
            float target = Override >= 0f ? Mathf.Clamp01(Override) : weather;
            // Example: s_rain 0.2, target 0.7, deltaTime 0.016 moves it up by 0.002 this frame.
            s_rain = off != null ? 0f : Mathf.MoveTowards(s_rain, target, Time.deltaTime / (target > s_rain ? RampUpSeconds : RampDownSeconds));
            // Dry or off: globals are zeroed, any pending job is finished and dropped, and the map
            // is invalidated so the next rain schedules a fresh one.
            if (s_rain <= 0f)
            {
                s_status = off ?? "dry";
                PushOff();
                s_job.Complete();
                s_jobPending = false;
                s_mapValid = false;
                return;
            }

            UpdateOcclusion(Camera.main);
            // z is Roughness times strength capped at 1: strength 0.5 gives 0.3, strength 2 gives
            // 0.6.
            Shader.SetGlobalVector(RainId, new Vector4(s_rain, strength,
                Roughness * Mathf.Min(strength, 1f), 0f));
            s_status = $"rain {s_rain.ToString("0.##", CultureInfo.InvariantCulture)}"
                + (s_mapValid ? ", occlusion map on" : ", no occlusion map yet");
        }

        /// <summary>
        /// Matches on the environment name; "Light" is tested first, so a name with both "Light"
        /// and "Storm" gives 0.4.
        /// </summary>
        private static float WeatherRain(out string env)
        {
            env = null;
            EnvMan environment = EnvMan.instance;
            if (environment == null)
            {
                return 0f;
            }
            env = environment.GetCurrentEnvironment()?.m_name;
            if (!EnvMan.IsWet())
            {
                return 0f;
            }
            // A wet environment with no name gets the plain Rain value.
            string which = env ?? string.Empty;
            if (which.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return LightRain;
            }
            if (which.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0
                || which.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return HeavyRain;
            }
            return Rain;
        }

        private static void UpdateOcclusion(Camera camera)
        {
            // Hits from the job scheduled on an earlier tick are read here, so the map lags the
            // camera by at least one tick.
            if (s_jobPending)
            {
                s_job.Complete();
                s_jobPending = false;
                Upload();
            }
            if (camera == null)
            {
                return;
            }
            Vector3 eye = camera.transform.position;
            // s_mapOrigin is the map's lower corner, so the centre lies half the map's width from
            // it.
            Vector2 centre = s_mapOrigin + Vector2.one * (MapSize * MapCell * 0.5f);
            bool refresh = !s_mapValid || (new Vector2(eye.x, eye.z) - centre).sqrMagnitude > RecentreDistance * RecentreDistance
                || Time.unscaledTime - s_mapTime > RefreshSeconds;
            if (refresh)
            {
                Schedule(eye);
            }
        }

        private static void Schedule(Vector3 eye)
        {
            if (!s_commands.IsCreated)
            {
                s_commands = new NativeArray<RaycastCommand>(MapSize * MapSize, Allocator.Persistent);
                s_hits = new NativeArray<RaycastHit>(MapSize * MapSize, Allocator.Persistent);
            }
            float half = MapSize * MapCell * 0.5f;
            // Snapped down to whole cells; eye.x 100.3 with half 48 gives origin x 52.
            s_pendingOrigin = new Vector2(Mathf.Floor((eye.x - half) / MapCell) * MapCell,
                Mathf.Floor((eye.z - half) / MapCell) * MapCell);
            // Triggers, backfaces and multiple faces per ray are all left out.
            QueryParameters query = new QueryParameters(RayMask, false, QueryTriggerInteraction.Ignore, false);
            float rayTop = eye.y + RayHeight;
            for (int row = 0; row < MapSize; row++)
            {
                for (int column = 0; column < MapSize; column++)
                {
                    // Each ray starts at its cell's centre, row-major with x along the columns.
                    Vector3 origin = new Vector3(s_pendingOrigin.x + (column + 0.5f) * MapCell, rayTop,
                        s_pendingOrigin.y + (row + 0.5f) * MapCell);
                    s_commands[row * MapSize + column] = new RaycastCommand(origin, Vector3.down, query, RayLength);
                }
            }
            // 64 commands per job batch; ScheduleBatchedJobs starts the workers without waiting
            // for a later flush.
            s_job = RaycastCommand.ScheduleBatch(s_commands, s_hits, 64);
            JobHandle.ScheduleBatchedJobs();
            s_jobPending = true;
            s_mapTime = Time.unscaledTime;
        }

        private static void Upload()
        {
            if (s_heights == null)
            {
                s_heights = new float[MapSize * MapSize];
                s_eroded = new float[MapSize * MapSize];
            }
            for (int i = 0; i < MapSize * MapSize; i++)
            {
                // A zero collider instance ID marks a miss.
                RaycastHit hit = s_hits[i];
                // A miss has no collider
                s_heights[i] = hit.colliderInstanceID != 0 ? hit.point.y : MissHeight;
            }
            // 3x3 minimum filter over the hit heights.
            for (int row = 0; row < MapSize; row++)
            {
                // Each cell takes the lowest height of its 3x3 neighbourhood, clamped at the
                // edges. A roof cell at 20 beside a miss becomes MissHeight, so covered areas
                // shrink by one cell at their edges.
                for (int column = 0; column < MapSize; column++)
                {
                    float lowest = float.MaxValue;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int rr = Mathf.Clamp(row + dy, 0, MapSize - 1);
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int cc = Mathf.Clamp(column + dx, 0, MapSize - 1);
                            lowest = Mathf.Min(lowest, s_heights[rr * MapSize + cc]);
                        }
                    }
                    s_eroded[row * MapSize + column] = lowest;
                }
            }
            if (s_texture == null)
            {
                // Linear RFloat, one float per cell, with point filtering and clamping so cells
                // are not blended or wrapped.
                s_texture = new Texture2D(MapSize, MapSize, TextureFormat.RFloat, false, true)
                {
                    name = "riversandlakes_rain_occlusion",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
            }
            s_texture.SetPixelData(s_eroded, 0);
            s_texture.Apply(false, false);
            s_mapOrigin = s_pendingOrigin;
            s_mapValid = true;
            Shader.SetGlobalTexture(OccTexId, s_texture);
            // x and y hold the world origin, z the cell size, and w the cell count.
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
            // Layers that do not exist are skipped.
            string[] layers = { "terrain", "Default", "static_solid", "Default_small", "piece" };
            foreach (string layerName in layers)
            {
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        public static string Describe()
        {
            // UI/status text only - off the per-frame path.
            float strength = Strength != null ? Strength.Value : 0f;
            // Calls EnvMan.IsWet, which this class only does while EnvMan exists, since s_env is
            // null otherwise.
            string env = s_env == null ? "no weather" : $"weather '{s_env}' ({(EnvMan.IsWet() ? "wet" : "dry")})";
            return $"rain ripples: strength {strength.ToString("0.##", CultureInfo.InvariantCulture)}, {s_status}, {env}"
                + (Override >= 0f ? $", forced rain {Override.ToString("0.##", CultureInfo.InvariantCulture)}" : string.Empty);
        }
    }
}
