using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Rendering;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Root-owned orchestration for the vertex waves. Owns the run clock and smooth-wind model, the
    /// published uniforms, the per-frame shader globals and the mirrored <see cref="WaveSurfaceIndex"/>.
    /// Everything derives from one <see cref="WaveFrame"/> and the same <see cref="WaveParams"/>, so
    /// the renderer and the gameplay queries cannot disagree.
    ///
    /// Two separate time models: the per-frame tick runs on the stable clock, while
    /// <see cref="QueryFrame"/> samples the clock at live wall time for gameplay queries.
    /// </summary>
    internal static class WaveSurfaces
    {
        public static void BindConfig()
        {
            // Toggling waves or changing the detail level alters which surfaces exist, so the
            // surfaces are rebuilt, not only the parameters.
            Plugin.WavesEnabled.SettingChanged += delegate { OnStructureChanged(); };
            // River scale only feeds the effective parameter set, so marking it dirty is enough.
            Plugin.WavesRiverScale.SettingChanged += delegate { MarkParamsDirty(); };
            WaterQuality.WaveDetail.SettingChanged += delegate { OnStructureChanged(); };
        }

        private static int[] s_uniformIds;

        // ---- Shared global config: one effective parameter set, one uniform publication --------

        // Fixed wind smoothing time constant (seconds).
        private const double WindTimeConstant = 2.0;

        private static WaveParams s_base = WaveParams.CreateDefault();
        private static WaveParams s_params;
        private static WaveUniforms s_uniforms;
        private static bool s_paramsDirty = true;
        private static int s_paramsVersion;
        private static bool s_needUniformPush = true;
        private static bool s_globalsLive;

        // The smooth wind value W in [0,1] (time-aware filter on the climate wind).
        private static float s_wind;
        /// <summary>
        /// NaN marks that no wind sample has been taken yet; the first update snaps straight to the
        /// target.
        /// </summary>
        private static double s_lastWindLocal = double.NaN;

        // Per-frame results of the stable clock.
        private static WaveFrame s_frame = WaveFrame.Zero;
        private static double s_waveTime;

        /// <summary>True only when waves are enabled by config.</summary>
        public static bool Enabled => Plugin.WavesEnabled != null && Plugin.WavesEnabled.Value;

        /// <summary>True when the waves draw at all: enabled and the custom water shader is usable.</summary>
        public static bool RefineEnabled => Enabled && WaterShaderBundle.Available;

        /// <summary>
        /// The render-time tessellation edge requested for refined surfaces. 0 unless refinement is
        /// enabled, the configured edge is positive and the bundle offers tessellation.
        /// </summary>
        public static float TessellationRequest
        {
            get
            {
                // Tessellation is requested only when the waves draw at all.
                if (!RefineEnabled) return 0f;
                float edge = WaterQuality.TessellationEdge;
                if (edge <= 0f || !WaterShaderBundle.TessAvailable) return 0f;
                // The edge is clamped to 0.1..2 m, so a config value of 5 requests a 2 m edge.
                return Mathf.Clamp(edge, 0.1f, 2f);
            }
        }

        /// <summary>
        /// Global tessellation uniforms: edge length, near and far distance, and maximum factor.
        /// Config is live: the next tick re-publishes.
        /// </summary>
        internal static Vector4 TessGlobal()
        {
            // A non-positive edge falls back to 0.35 so the published vector never carries a zero
            // or negative edge.
            float edge = WaterQuality.TessellationEdge > 0f ? WaterQuality.TessellationEdge : 0.35f;
            float near = Plugin.WavesTessellationNear != null ? Plugin.WavesTessellationNear.Value : 12f;
            float far = Plugin.WavesTessellationFar != null ? Plugin.WavesTessellationFar.Value : 120f;
            float maxFactor = WaterQuality.TessellationMaxFactor;
            // Far is forced at least 1 m past near, e.g. near 50 and far 20 publishes far 51, so
            // the fade band is never empty or inverted.
            near = Mathf.Max(0f, near);
            return new Vector4(
                Mathf.Clamp(edge, 0.1f, 2f),
                near,
                Mathf.Max(far, near + 1f),
                Mathf.Clamp(maxFactor, 1f, 64f));
        }

        /// <summary>
        /// True only while the gameplay coupling can answer: coupling available, a surface mirrored,
        /// waves and gameplay effect on, the custom material in use and no debug surfaces drawing.
        /// </summary>
        public static bool GameplayActive =>
            s_couplingAvailable && s_index.Count > 0 && Enabled
            && Plugin.WavesAffectGameplay != null && Plugin.WavesAffectGameplay.Value
            && PlanVolumeManager.CustomWaterMaterialActive
            && !PlanVolumeManager.DebugSurfacesActive;

        // Coupling availability; a broken hook disables the coupling only.
        private static bool s_couplingAvailable = true;
        private static string s_couplingNote = "ok";

        public static void DisableCoupling(string reason)
        {
            // Only the coupling is switched off; the render path keeps ticking and the waves still
            // draw.
            s_couplingAvailable = false;
            s_couplingNote = reason;
        }

        public static WaveParams Params
        {
            get { EnsureParams(); return s_params; }
        }

        public static WaveUniforms Uniforms
        {
            get { EnsureParams(); return s_uniforms; }
        }

        public static WaveParams BaseParams => s_base;

        /// <summary>The current time of the stable wave clock.</summary>
        public static double WaveTime => s_waveTime;

        public static void MarkParamsDirty()
        {
            s_paramsDirty = true;
        }

        /// <summary>Resets every live parameter to the default set.</summary>
        public static void ResetParams()
        {
            s_base = WaveParams.CreateDefault();
            MarkParamsDirty();
        }

        private static void OnStructureChanged()
        {
            MarkParamsDirty();
            PlanVolumeManager.RefreshSurfaces();
        }

        /// <summary>
        /// Recomputes the effective values when a config setting or a tuned value changed. Folds the
        /// live river scale into the base before the single sanitize pass, so out-of-range values
        /// can never reach the published set.
        /// </summary>
        private static void EnsureParams()
        {
            // Cached until marked dirty; the null check also forces the first build.
            if (!s_paramsDirty && s_params != null)
                return;

            // Works on a clone so the tuned base is never overwritten by the folded config value.
            WaveParams fresh = s_base.Clone();
            // A negative river scale is raised to 0; with no config entry the scale is 1.
            fresh.RiverScale = Plugin.WavesRiverScale != null
                ? Mathf.Max(0f, Plugin.WavesRiverScale.Value) : 1f;
            fresh.Sanitize();

            s_params = fresh;
            s_uniforms = fresh.ToShaderVectors();

            s_paramsDirty = false;
            // The version bump invalidates the cached query frame, which is keyed by it.
            s_paramsVersion++;
            // New values must reach the shader on the next tick even when the globals are already
            // live.
            s_needUniformPush = true;
        }

        // ---- Per-frame tick ----------------------------------------------------------------------

        /// <summary>
        /// Advances the wave clock and publishes the shader globals. A failure warns once and leaves
        /// the calm levels.
        /// </summary>
        public static void LateTick()
        {
            try { Tick(); }
            catch (Exception e)
            {
                // The flag stops a per-frame failure from flooding the log; later failures are
                // swallowed silently.
                if (!s_warnedTick) { s_warnedTick = true; Plugin.Log.LogWarning($"[RiversAndLakes] wave tick failed (logged once): {e}"); }
            }
        }

        private static readonly int PhaseId = Shader.PropertyToID("_WwPhase");
        private static readonly int Phase2Id = Shader.PropertyToID("_WwPhase2");
        private static readonly int JumpId = Shader.PropertyToID("_WwJump");
        private static readonly int TessId = Shader.PropertyToID("_WwTess");
        private static bool s_warnedTick;
        private static bool s_warnedQuery;

        /// <summary>
        /// When waves are off or the custom material is not in use, the globals are zeroed once;
        /// otherwise the clock advances and the globals are published.
        /// </summary>
        private static void Tick()
        {
            if (!Enabled || !PlanVolumeManager.CustomWaterMaterialActive)
            {
                // Zeroing only when globals are live makes the off state cost one push, not one
                // per frame.
                if (s_globalsLive) PushZero();
                return;
            }

            EnsureParams();

            // Stable timeline, kept in step with the replicated clock.
            double local = Time.timeAsDouble;
            ZNet net = ZNet.instance;
            // Without a network instance the replicated time falls back to local time, so the
            // clock still advances.
            double networkTime = net != null ? net.GetTimeSeconds() : local;
            s_waveTime = s_clock.Advance(local, networkTime);

            UpdateWind(local);
            s_frame = WaveFrame.At(s_waveTime, EffectiveWind, s_uniforms);

            // The uniform block is pushed only on first activation or after a parameter change;
            // the phase vectors below change every frame and are always pushed.
            if (!s_globalsLive || s_needUniformPush)
            {
                PushUniforms(s_uniforms);
                s_needUniformPush = false;
                s_globalsLive = true;
            }

            Shader.SetGlobalVector(PhaseId, ToVector4(s_frame.Phase));
            Shader.SetGlobalVector(Phase2Id, ToVector4(s_frame.Phase2));
            Shader.SetGlobalVector(JumpId, ToVector4(s_frame.Jump));
            Shader.SetGlobalVector(TessId, TessGlobal());
        }

        /// <summary>
        /// The smooth wind value W in [0,1], approached by a time-aware exponential filter on the
        /// climate wind (<c>EnvMan.GetWindIntensity</c>) with a fixed 2.0 s constant, so weather
        /// changes remap the waves over a bounded time.
        /// </summary>
        public static float EffectiveWind => Mathf.Clamp01(s_wind);

        private static void UpdateWind(double local)
        {
            float target = 0f;
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                target = Mathf.Clamp01(env.GetWindIntensity());
            }

            // A clock that moved backwards resets the filter instead of producing a negative dt.
            if (double.IsNaN(s_lastWindLocal) || local < s_lastWindLocal)
            {
                s_wind = target;
            }
            else
            {
                double dt = local - s_lastWindLocal;
                // alpha = 1 - e^(-dt/2): at 60 fps (dt about 0.0167 s) about 0.8% of the gap
                // closes per frame; after 2 s about 63%.
                float alpha = (float)(1.0 - Math.Exp(-dt / WindTimeConstant));
                s_wind += (target - s_wind) * alpha;
            }

            s_lastWindLocal = local;
        }

        private static void PushUniforms(WaveUniforms u)
        {
            EnsureUniformIds();
            for (int i = 0; i < s_uniformIds.Length; i++)
            {
                Shader.SetGlobalVector(s_uniformIds[i], ToVector4(u.Get(i)));
            }
        }

        private static void PushZero()
        {
            EnsureUniformIds();
            for (int i = 0; i < s_uniformIds.Length; i++)
            {
                Shader.SetGlobalVector(s_uniformIds[i], Vector4.zero);
            }
            Shader.SetGlobalVector(PhaseId, Vector4.zero);
            Shader.SetGlobalVector(Phase2Id, Vector4.zero);
            Shader.SetGlobalVector(JumpId, Vector4.zero);
            Shader.SetGlobalVector(TessId, Vector4.zero);
            s_globalsLive = false;
            // Zeroing overwrote the uniform block, so the full set must be pushed again on
            // re-enable.
            s_needUniformPush = true;   // re-enable pushes the full set again
        }

        private static void EnsureUniformIds()
        {
            // IDs are resolved once; the name list is assumed fixed for the run.
            if (s_uniformIds != null)
                return;

            var names = WaveUniforms.Names;
            s_uniformIds = new int[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                s_uniformIds[i] = Shader.PropertyToID(names[i]);
            }
        }

        public static Vector4 ToVector4(Float4 v) => new Vector4(v.X, v.Y, v.Z, v.W);

        // ---- Gameplay query frame (live wall time) -----------------------------------------------

        /// <summary>
        /// The query frame for a gameplay callback: evaluates the same global parameter set against
        /// live wall time and the same smooth wind value.
        /// </summary>
        public static WaveFrame QueryFrame()
        {
            EnsureParams();
            double local = Time.timeAsDouble;
            // Many queries in one instant share the frame; it is rebuilt only when the time or
            // parameter version changes.
            if (local != s_queryLocal || s_queryVersion != s_paramsVersion)
            {
                // Samples the clock at live time without advancing it, so gameplay queries never
                // disturb the render timeline.
                s_queryFrame = WaveFrame.At(s_clock.Sample(local), EffectiveWind, s_uniforms);
                s_queryLocal = local;
                s_queryVersion = s_paramsVersion;
            }
            return s_queryFrame;
        }

        // Many water queries happen in one instant: cache the frame per timestamp and parameter
        // version instead of re-evaluating it per query.
        private static double s_queryLocal = double.NaN;
        private static int s_queryVersion = -1;
        private static WaveFrame s_queryFrame = WaveFrame.Zero;

        // ---- Mirrored surfaces -------------------------------------------------------------------

        public static int SurfaceCount => s_index.Count;

        /// <summary>
        /// Mirrors a plan volume's waved mesh with the channel arrays the shader packs.
        /// </summary>
        public static void Register(GameObject group, Guid planId, IReadOnlyList<Float3> vertices,
            IReadOnlyList<int> triangles, WaveVertex[] channels, FlowTexture raster = null,
            float tessEdge = 0f)
        {
            // Partial input is ignored outright, so nothing half-built is mirrored.
            if (group == null || vertices == null || triangles == null || channels == null) return;

            int groupId = group.GetInstanceID();
            int handle = s_index.Add(planId, vertices, triangles, channels, raster,
                raster != null ? tessEdge : 0f);
            List<int> handles;
            // One group can own several surfaces; their handles are grouped under the instance ID
            // so Unregister can drop them all.
            if (!s_handles.TryGetValue(groupId, out handles))
            {
                handles = new List<int>();
                s_handles.Add(groupId, handles);
            }
            handles.Add(handle);
        }

        /// <summary>
        /// Moves every surface of a group onto the new flow raster after an in-place chunk swap.
        /// Returns the number of surfaces updated (0 when the group is not mirrored).
        /// </summary>
        public static int UpdateRaster(GameObject group, FlowTexture raster)
        {
            List<int> handles;
            // An unknown group, or a null group or raster, reports 0 updated surfaces instead of
            // failing.
            if (group == null || raster == null || !s_handles.TryGetValue(group.GetInstanceID(), out handles)) return 0;
            int updated = 0;
            foreach (int handle in handles)
                if (s_index.SetRaster(handle, raster)) updated++;
            return updated;
        }

        public static void Unregister(int groupId)
        {
            List<int> handles;
            if (!s_handles.TryGetValue(groupId, out handles)) return;
            foreach (int h in handles) s_index.Remove(h);
            s_handles.Remove(groupId);
        }

        public static void ClearSurfaces()
        {
            s_index.Clear();
            s_handles.Clear();
        }

        private static readonly WaveClock s_clock = new WaveClock();
        private static readonly WaveSurfaceIndex s_index = new WaveSurfaceIndex();
        private static readonly Dictionary<int, List<int>> s_handles = new Dictionary<int, List<int>>();

        // ---- Water-level queries -----------------------------------------------------------------

        /// <summary>
        /// The wave offset for a point on a plan volume: the calm wave plus the dynamic displacement
        /// scaled by the wave factor. 0 while the gameplay coupling is inactive; a failure warns once
        /// and answers 0.
        /// </summary>
        public static float DynamicOffset(Guid planId, Vector3 point, float waveFactor)
        {
            if (!GameplayActive) return 0f;
            try
            {
                float offset = CalmWave(planId, point);
                if (TryGetWaveDisplacement(planId, point, out float dy))
                    offset += dy * Mathf.Max(0f, waveFactor);
                return offset;
            }
            catch (Exception e)
            {
                // Any query failure answers 0, leaving the calm plan level, and is logged only
                // once.
                if (!s_warnedQuery) { s_warnedQuery = true; Plugin.Log.LogWarning($"[RiversAndLakes] wave gameplay query failed (logged once): {e}"); }
                return 0f;
            }
        }

        /// <summary>
        /// The dynamic wave's vertical contribution at a point on one plan volume's surface, or
        /// false when no surface is mirrored or none covers the point.
        /// </summary>
        public static bool TryGetWaveDisplacement(Guid planId, Vector3 point, out float dy)
        {
            dy = 0f;
            if (s_index.Count == 0) return false;
            WaveFrame frame = QueryFrame();   // live wall time
            return s_index.TryGetDisplacement(planId, point.x, point.y, point.z, ref frame, s_uniforms, out dy);
        }

        /// <summary>
        /// The calm spectrum's contribution at the point, as computed by
        /// <see cref="WaterVolume.CalcWave"/>, faded by <c>WorldGenerator.DeepNorthWaveFade</c> and
        /// scaled by the surface's rest gate. Zero when no plan volume exists or the gate is closed.
        /// </summary>
        public static float CalmWave(Guid planId, Vector3 point)
        {
            WaterVolume water = PlanVolumeManager.AnyPlanVolume();
            if (water == null) return 0f;
            // The negated comparison also rejects a NaN gate, not just zero or negative.
            if (!s_index.TryGetRestGate(planId, point.x, point.y, point.z, out float restGate) || !(restGate > 0f)) return 0f;
            // DeepNorthWaveFade is subtracted from 1, so a fade of 0 keeps the full calm wave.
            float fade = 1f - (float)WorldGenerator.DeepNorthWaveFade(point.x, point.z);
            return water.CalcWave(point, 0.05f, WaterVolume.s_waterTime, 1f, fade) * restGate;
        }

        public static string Describe()
        {
            EnsureParams();
            StringBuilder sb = new StringBuilder();
            sb.Append("[riversandlakes] waves: ").Append(Enabled ? "enabled" : "DISABLED (config Waves.Enabled)");
            sb.Append(", custom shader ").Append(WaterShaderBundle.Available ? "available" : "unavailable");
            sb.Append(", custom material ").Append(PlanVolumeManager.CustomWaterMaterialActive ? "in use" : "not in use");
            sb.Append(PlanVolumeManager.DebugSurfacesActive ? " (debug/plan-mode plain material)" : string.Empty);
            sb.Append("\n[riversandlakes] surfaces mirrored=").Append(s_index.Count)
                .Append(", gameplay coupling ").Append(GameplayActive ? "ACTIVE" : "inactive")
                .Append(" (AffectsGameplay=").Append(Plugin.WavesAffectGameplay != null && Plugin.WavesAffectGameplay.Value)
                .Append(", hook: ").Append(s_couplingNote).Append(')');
            sb.Append("\n[riversandlakes] t=").Append(s_waveTime.ToString("0.000", CultureInfo.InvariantCulture))
                .Append(" s (clock offset ").Append(s_clock.Offset.ToString("0.000", CultureInfo.InvariantCulture))
                .Append(" s), wind=").Append(s_wind.ToString("0.00", CultureInfo.InvariantCulture))
                .Append(" -> W=").Append(EffectiveWind.ToString("0.00", CultureInfo.InvariantCulture));
            sb.Append("\n[riversandlakes] LakeScale=").Append(s_params.LakeScale.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(", RiverScale=").Append(s_params.RiverScale.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(", LipK=").Append(s_params.LipK.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(", debug view=").Append(s_params.DebugView.ToString("0", CultureInfo.InvariantCulture))
                .Append(", max |dy| < ").Append(WaveParams.MaxDisplacement.ToString("0.00", CultureInfo.InvariantCulture)).Append(" m");
            float tessReq = TessellationRequest;
            Vector4 tg = TessGlobal();
            sb.Append('\n').Append(WaterQuality.Describe());
            sb.Append("\n[riversandlakes] tessellation ")
                .Append(tessReq > 0f
                    ? $"ON for river surfaces (edge {tg.x.ToString("0.##", CultureInfo.InvariantCulture)} m, "
                      + $"near {tg.y.ToString("0.#", CultureInfo.InvariantCulture)} m, far {tg.z.ToString("0.#", CultureInfo.InvariantCulture)} m, "
                      + $"max factor {tg.w.ToString("0", CultureInfo.InvariantCulture)})"
                    : $"off ({(WaterQuality.TessellationEdge <= 0f ? "config Graphics.WaterWaveDetail Off" : (!RefineEnabled ? "no refined surfaces" : WaterShaderBundle.TessStatus))})");
            sb.Append("\n[riversandlakes] lake shoreline waves are off (lakes carry the waves of their current, like rivers) (LakeScale / LipK and the wind have no effect)");
            return sb.ToString();
        }
    }
}
