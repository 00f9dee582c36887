using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>Heat haze over plan lava: the view behind hot lava — lake, rivers, carpets,
    /// falls and the landing pools — wavers as the hot air rises, and a faint glow rides
    /// above the surface.</summary>
    /// <remarks>The shader renders its offsets into a half-resolution temporary buffer
    /// attached to the game camera, then draws the glow onto the camera target; the
    /// result is gated by the <c>_WwHazeOn</c> flag.</remarks>
    internal static class LavaHaze
    {
        private static readonly int HazeTexId = Shader.PropertyToID("_WwHazeTex");
        private static readonly int HazeOnId = Shader.PropertyToID("_WwHazeOn");
        private static readonly int StrengthId = Shader.PropertyToID("_LavaHazeStrength");
        private static readonly int FarId = Shader.PropertyToID("_LavaHazeFar");
        private static readonly int WindId = Shader.PropertyToID("_LavaHazeWind");
        private static readonly int FlowNoiseId = Shader.PropertyToID("_FlowNoiseTex");

        /// <summary>How often, in seconds, the nearest lava sites are re-elected.</summary>
        public const float SelectInterval = 0.25f;

        /// <summary>How long after the lava changes the sites are regathered.</summary>
        public const float RebuildDelay = 1f;

        /// <summary>Lava sites are bucketed per 32 m; tiles beyond the reach are never
        /// walked.</summary>
        public const int TileSize = 32;

        /// <summary>How far from the eye a lava site may be to get a haze card.</summary>
        public const float MaxDistance = 72f;

        /// <summary>The far end of the alpha fade when every candidate fits the budget.</summary>
        public const float FarFade = 70f;

        /// <summary>The distance over which the haze fades out before its far end.</summary>
        public const float FarFadeSpan = 25f;

        /// <summary>The most haze cards offered.</summary>
        public const int MaxCards = 64;

        /// <summary>rlConfig's <b>Lava.HeatHaze</b>: switches the effect on at all.</summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>rlConfig's <b>Lava.HeatHazeStrength</b>: 1 is the default strength, 0 is
        /// none, 2 doubles the bend.</summary>
        internal static ConfigEntry<float> Strength;

        /// <summary>Valheim's <b>Reduce flashing lights</b> accessibility switch — while
        /// it is on the haze scales back by this factor.</summary>
        public const float ReducedStrength = 0.3f;

        /// <summary>Render queue of the drawn haze material.</summary>
        public const int Queue = 3080;

        private const string AccumPassName = "WWHAZEACCUM";
        private const string GlowPassName = "WWHAZEGLOW";
        private const string AccumLightMode = "WwHazeAccum";
        private const string GlowLightMode = "WwHazeGlow";

        private static void Apply(Material material, float strength, Vector4 far, Vector3 wind)
        {
            material.SetFloat(StrengthId, strength);
            material.SetVector(FarId, far);
            material.SetVector(WindId, wind);
        }
        /// <summary>Sets a haze property value on both materials (the rendered one and its
        /// buffer twin); returns how many had it (<c>-1</c> if none has such a
        /// property). Debugging only.</summary>
        public static int SetFloat(string property, float value)
        {
            int written = 0;
            foreach (Material material in new[] { s_material, s_bufferMaterial })
                if (material != null && material.HasProperty(property))
                {
                    material.SetFloat(property, value);
                    ++written;
                }
            // Returns -1 rather than 0 so a mistyped property name stands out.
            return written > 0 ? written : -1;
        }

        private struct Ranked
        {
            public float Distance;
            public int Site;
        }
        private sealed class ByDistance : IComparer<Ranked>
        {
            public static readonly ByDistance Instance = new ByDistance();

            public int Compare(Ranked a, Ranked b)
            {
                int by = a.Distance.CompareTo(b.Distance);
                // Ties in distance fall back to the site index so the order is stable between
                // selections and the same-set check below does not flip on equal distances.
                return by != 0 ? by : a.Site.CompareTo(b.Site);
            }
        }

        private static readonly List<LavaHazeSite> s_sites = new List<LavaHazeSite>();
        private static readonly Dictionary<long, List<int>> s_tiles = new Dictionary<long, List<int>>();
        private static readonly List<Ranked> s_ranked = new List<Ranked>();
        private static readonly int[] s_chosen = new int[MaxCards];
        private static int s_chosenCount;
        private static float s_far = FarFade;
        private static int s_lavaVersion = int.MinValue;
        private static WaterBodySet s_snapshot;
        private static float s_rebuildAt = -1f;
        private static float s_nextSelect;
        private static string s_state = "off";

        private static Shader s_shader;
        private static GameObject s_root;
        private static Mesh s_mesh;
        private static MeshRenderer s_renderer;
        private static Material s_material;
        private static Material s_bufferMaterial;
        private static CommandBuffer s_before;
        private static CommandBuffer s_after;
        private static Camera s_attached;
        private static bool s_failed;
        private static readonly Vector3[] s_vertices = new Vector3[MaxCards * 4];
        private static readonly Vector4[] s_uv0 = new Vector4[MaxCards * 4];
        private static readonly Vector4[] s_uv1 = new Vector4[MaxCards * 4];

        /// <summary>Binds the settings (called by <see cref="Plugin"/> at config bind).</summary>
        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Lava", "HeatHaze", true,
                "Heat shimmer over plan lava near the camera: the view behind hot lava, "
                + "its falls and their landings wavers as the hot air rises "
                + "(screen-space refraction, with a faint glow at the base). Weaker with "
                + "Valheim's \"Reduce flashing lights\".");
            Strength = config.Bind("Lava", "HeatHazeStrength", 1f,
                new ConfigDescription("How strongly the heat haze bends the view "
                    + "(1 = the default; 0 = none).", new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>Once per frame (<see cref="Plugin"/>'s <c>Update</c>): reaps a
        /// regathered snapshot, re-elects the visible haze, keeps the command buffers on
        /// the ordinary camera — or releases everything when there is nothing hot near.</summary>
        public static void Tick()
        {
            Shader shader = PlanLava.Any && Enabled?.Value != false
                ? WaterShaderBundle.LavaHazeShader : null;
            float strength = Strength != null ? Mathf.Clamp(Strength.Value, 0f, 2f) : 1f;
            if (shader == null || strength <= 0f)
            {
                // Only clears when something is held, so an idle effect does no work each frame.
                if (s_sites.Count > 0 || s_root != null || s_attached != null) Clear();
                s_state = !PlanLava.Any ? "off (no lava)"
                    : Enabled != null && !Enabled.Value ? "off (config Lava.HeatHaze = false)"
                    : strength <= 0f ? "off (strength 0)" : "off (no usable 'RiversAndLakes/LavaHaze' in the shader bundle)";
                return;
            }
            if (shader != s_shader)
            {
                Clear();
                s_shader = shader;
            }

            float now = Time.time;
            // A new lava version or a new flow snapshot restarts the delay, so edits keep pushing
            // the rebuild back until they stop.
            if (s_lavaVersion != PlanLava.Version || s_snapshot != BodyFlows.Snapshot)
            {
                s_lavaVersion = PlanLava.Version;
                s_snapshot = BodyFlows.Snapshot;
                // The first gather after a clear happens at once; later changes wait RebuildDelay
                // so a run of lava edits regathers only once, after they settle.
                s_rebuildAt = now + (s_sites.Count == 0 ? 0f : RebuildDelay);
            }
            if (s_rebuildAt >= 0f && now >= s_rebuildAt)
            {
                s_rebuildAt = -1f;
                Rebuild();
                s_nextSelect = 0f;
            }

            Camera camera = GameCamera.instance != null ? GameCamera.instance.m_camera : null;
            if (camera == null || s_sites.Count == 0 || s_failed)
            {
                // After a failed Create the effect stays hidden until a shader change clears
                // s_failed.
                Hide(s_failed ? "off (failed; 'riversandlakes_watershader reload' retries)" : "on, no lava near");
                return;
            }
            if (PlanVolumeManager.DebugSurfacesActive || Underwater.EyeInWater)
            {
                Hide(PlanVolumeManager.DebugSurfacesActive ? "hidden (debug surface style)"
                    : "hidden (eye in the water)");
                return;
            }
            if (s_root == null)
            {
                // Clears half-built leftovers before rebuilding, keeping the lava data.
                ReleaseResources();
                if (!Create()) return;
            }

            if (now >= s_nextSelect)
            {
                s_nextSelect = now + LavaHaze.SelectInterval;
                Select(camera.transform.position);
            }
            if (s_chosenCount == 0)
            {
                Hide("on, no lava near");
                return;
            }

            // Valheim's own switch for flashing warmth tints: the haze, the widest of the
            // warmth effects, eases off rather than waving as hard.
            if (Settings.ReduceFlashingLights)
                strength *= ReducedStrength;
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero;
            // The fade starts FarFadeSpan before its end, never below 0 m, and the end is held at
            // 1 m or more; with s_far = 70 the shader gets (45, 70).
            Vector4 far = new Vector4(Mathf.Max(0f, s_far - FarFadeSpan), Mathf.Max(1f, s_far), 0f, 0f);
            Apply(s_material, strength, far, wind);
            Apply(s_bufferMaterial, strength, far, wind);
            Show(camera);
            s_state = Settings.ReduceFlashingLights ? "on (reduced: Reduce flashing lights)" : "on";
        }

        /// <summary>The share of <see cref="MaxCards"/> the current setting may draw, from
        /// the LOD bias the game sets from its quality level: below 1.25 a half, below
        /// 1.75 three quarters, otherwise all.</summary>
        private static float Quality()
        {
            float bias = QualitySettings.lodBias;
            return bias < 1.25f ? 0.5f : bias < 1.75f ? 0.75f : 1f;
        }

        /// <summary>Rebuilds the per-tile lava store from the lattices' plans.</summary>
        private static void Rebuild()
        {
            s_sites.Clear();
            s_tiles.Clear();
            s_chosenCount = 0;
            List<LavaLightSample> lights = new List<LavaLightSample>();
            List<Float3> starts = new List<Float3>();
            List<LavaHazeFall> falls = new List<LavaHazeFall>();
            foreach (SurfaceLattice lattice in PlanLava.Lattices)
            {
                lights.Clear();
                starts.Clear();
                falls.Clear();
                try
                {
                    LavaLights.Collect(lattice, lights, starts);
                    CollectFalls(lattice, falls);
                    // A lava body that throws is logged and skipped; the others still get their
                    // sites.
                    s_sites.AddRange(LavaHazeSites.Build(lights, falls));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] lava heat haze failed for a lava body: " + e.Message);
                }
            }
            for (int i = 0; i < s_sites.Count; i++)
            {
                Float3 at = s_sites[i].Base;
                long key = TileKey(Mathf.FloorToInt(at.X / TileSize), Mathf.FloorToInt(at.Z / TileSize));
                if (!s_tiles.TryGetValue(key, out List<int> list))
                    s_tiles[key] = list = new List<int>();
                list.Add(i);
            }
        }

        /// <summary>Every fall of the lattice's plans that drops at least 1.5 m,
        /// de-duplicated by foot position across the plans.</summary>
        private static void CollectFalls(SurfaceLattice lattice, List<LavaHazeFall> falls)
        {
            foreach (PlanDocument plan in lattice.Plans)
            {
                PlanVolumes.Derivation derivation = PlanSurfaces.Instance.EntryOf(plan.PlanId)?.Derivation;
                if (derivation == null) continue;
                foreach (PlanVolumes.FallEmitter fall in derivation.Falls)
                    if (fall.Drop >= 1.5f && !falls.Exists(f =>
                            Mathf.Abs(f.Foot.X - fall.Foot.X) < 0.5f && Mathf.Abs(f.Foot.Z - fall.Foot.Z) < 0.5f))
                        falls.Add(LavaHazeFall.Of(fall));
            }
        }

        /// <summary>Keeps the nearest sites: the reach ring of lava tiles around the
        /// camera, ranked, then capped by the graphics budget.</summary>
        private static void Select(Vector3 eye)
        {
            s_ranked.Clear();
            // The tile range covers the square of half-width MaxDistance around the eye; the exact
            // distance test below then trims it to the sphere.
            int x0 = Mathf.FloorToInt((eye.x - MaxDistance) / TileSize);
            int x1 = Mathf.FloorToInt((eye.x + MaxDistance) / TileSize);
            int z0 = Mathf.FloorToInt((eye.z - MaxDistance) / TileSize);
            int z1 = Mathf.FloorToInt((eye.z + MaxDistance) / TileSize);
            for (int z = z0; z <= z1; ++z)
                for (int x = x0; x <= x1; ++x)
                    if (s_tiles.TryGetValue(TileKey(x, z), out List<int> list))
                        foreach (int site in list)
                        {
                            Float3 at = s_sites[site].Base;
                            float distance = Vector3.Distance(eye, new Vector3(at.X, at.Y, at.Z));
                            if (distance < MaxDistance)
                                s_ranked.Add(new Ranked { Distance = distance, Site = site });
                        }
            s_ranked.Sort(ByDistance.Instance);
            // At least one card always survives the budget; with MaxCards 64 a factor of 0.5 gives
            // 32, 0.75 gives 48.
            int budget = Mathf.Clamp(Mathf.RoundToInt(MaxCards * Quality()), 1, MaxCards);
            int count = Mathf.Min(budget, s_ranked.Count);
            // The far end of the alpha: with every candidate inside the budget the haze
            // reaches the full fade distance; over the cap it fades out before the first
            // site left out.
            s_far = count < s_ranked.Count ? Mathf.Min(FarFade, s_ranked[count].Distance) : FarFade;
            // When the ranked list still names the same sites in the same order, the mesh is left
            // as it is; distances alone changing does not rewrite vertices.
            bool same = count == s_chosenCount;
            for (int i = 0; same && i < count; ++i) same = s_chosen[i] == s_ranked[i].Site;
            if (same) return;
            s_chosenCount = count;

            Vector3 lower = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 upper = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // All MaxCards quads are rewritten each time, so cards dropped from the set are reset
            // to dormant rather than left from the last choice.
            for (int i = 0; i < MaxCards; ++i)
            {
                bool drawn = i < count;
                // Dormant cards sit at the origin with zero strength.
                LavaHazeSite site = drawn ? s_sites[s_ranked[i].Site] : default;
                s_chosen[i] = drawn ? s_ranked[i].Site : -1;
                Vector3 center = new Vector3(site.Base.X, site.Base.Y, site.Base.Z);
                for (int corner = 0; corner < 4; ++corner)
                {
                    int v = i * 4 + corner;
                    s_vertices[v] = center;
                    // x spans -1..1 across the card and y 0..1 up it; the fourth component is the
                    // strength, zero for dormant cards so they draw nothing.
                    s_uv0[v] = new Vector4((corner & 1) == 0 ? -1f : 1f, corner < 2 ? 0f : 1f, site.Seed, drawn ? site.Strength : 0f);
                    s_uv1[v] = new Vector4(site.HalfWidth, site.Height, site.Pull, 0f);
                }
                if (drawn)
                {
                    // Bounds grow by the card's full reach plus a metre on every axis so culling
                    // never clips a card's shimmer or pull.
                    float reach = site.HalfWidth + site.Height + site.Pull + 1f;
                    lower = Vector3.Min(lower, center - new Vector3(reach, reach, reach));
                    upper = Vector3.Max(upper, center + new Vector3(reach, reach, reach));
                }
            }
            s_mesh.vertices = s_vertices;
            s_mesh.SetUVs(0, s_uv0);
            s_mesh.SetUVs(1, s_uv1);
            // With no drawn card the previous bounds stay; the renderer is hidden in that case
            // anyway.
            if (count > 0) s_mesh.bounds = new Bounds((lower + upper) * 0.5f, upper - lower);
        }

        /// <param name="state">The status line to show while hidden.</param>
        private static void Hide(string state)
        {
            s_state = state;
            Detach();
            if (s_renderer != null && s_renderer.enabled) s_renderer.enabled = false;
        }

        /// <summary>Builds the mesh, the two materials and the command buffers; false on
        /// failure (the haze then stays off until the game restarts or the shader bundle
        /// is reloaded).</summary>
        private static bool Create()
        {
            try
            {
                s_material = new Material(s_shader)
                {
                    name = "RiversAndLakesLavaHaze (runtime)",
                    renderQueue = LavaHaze.Queue
                };
                // The rendered material keeps the accumulation and glow passes off; those run only
                // from the command buffer, with the buffer material.
                s_material.SetShaderPassEnabled(AccumLightMode, false);
                s_material.SetShaderPassEnabled(GlowLightMode, false);
                s_bufferMaterial = new Material(s_shader) { name = "RiversAndLakesLavaHaze buffer (runtime)" };
                Texture2D noise = WaterShaderBundle.FlowNoise;
                if (noise != null)
                {
                    s_material.SetTexture(FlowNoiseId, noise);
                    s_bufferMaterial.SetTexture(FlowNoiseId, noise);
                }
                // Both passes must exist before anything else is built; the throw lands in the
                // catch, which marks the haze failed.
                int accumPass = s_bufferMaterial.FindPass(AccumPassName);
                int glowPass = s_bufferMaterial.FindPass(GlowPassName);
                if (accumPass < 0 || glowPass < 0)
                    throw new InvalidOperationException("the haze shader has no accumulation / glow pass");

                s_mesh = new Mesh { name = "RiversAndLakes_LavaHaze" };
                s_mesh.MarkDynamic();
                int[] triangles = new int[MaxCards * 6];
                for (int i = 0; i < MaxCards; ++i)
                {
                    int v = i * 4, t = i * 6;
                    triangles[t] = v; triangles[t + 1] = v + 2; triangles[t + 2] = v + 1;
                    triangles[t + 3] = v + 1; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
                }
                // Dormant until Select names the nearest: zero-strength.
                for (int i = 0; i < s_uv0.Length; ++i) s_uv0[i] = Vector4.zero;
                s_mesh.vertices = s_vertices;
                s_mesh.SetUVs(0, s_uv0);
                s_mesh.SetUVs(1, s_uv1);
                s_mesh.triangles = triangles;
                s_chosenCount = 0;
                for (int i = 0; i < MaxCards; ++i) s_chosen[i] = -1;

                s_root = new GameObject("RiversAndLakes_LavaHaze");
                int layer = LayerMask.NameToLayer("effect");
                s_root.layer = layer >= 0 ? layer : 0;
                s_root.AddComponent<MeshFilter>().sharedMesh = s_mesh;
                s_renderer = s_root.AddComponent<MeshRenderer>();
                s_renderer.sharedMaterial = s_material;
                s_renderer.shadowCastingMode = ShadowCastingMode.Off;
                s_renderer.receiveShadows = false;
                s_renderer.lightProbeUsage = LightProbeUsage.Off;
                s_renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                s_renderer.allowOcclusionWhenDynamic = false;
                s_renderer.enabled = false;

                // Before the forward alpha queue: the offsets go into a half-resolution
                // temporary buffer, the glow onto the camera target, and the flag is set.
                s_before = new CommandBuffer { name = "RiversAndLakes heat haze: offsets + glow" };
                // The -2 sizes ask for half the camera resolution; the buffer lives only between
                // the two camera events.
                s_before.GetTemporaryRT(HazeTexId, -2, -2, 0, FilterMode.Bilinear,
                    RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                s_before.SetRenderTarget(HazeTexId);
                // Only colour is cleared, to zero offset, so cards without lava leave the view
                // unbent.
                s_before.ClearRenderTarget(false, true, Color.clear);
                s_before.DrawMesh(s_mesh, Matrix4x4.identity, s_bufferMaterial, 0, accumPass);
                s_before.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                s_before.DrawMesh(s_mesh, Matrix4x4.identity, s_bufferMaterial, 0, glowPass);
                s_before.SetGlobalFloat(HazeOnId, 1f);
                s_after = new CommandBuffer { name = "RiversAndLakes heat haze: release" };
                s_after.SetGlobalFloat(HazeOnId, 0f);
                s_after.ReleaseTemporaryRT(HazeTexId);
                // The gate starts off so nothing reads the buffer before the camera event sets it.
                Shader.SetGlobalFloat(HazeOnId, 0f);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] lava heat haze failed to start (off until the game restarts): " + e.Message);
                // The shader is kept across Clear so the next tick does not see a new shader and
                // clear the failed flag straight away.
                Shader shader = s_shader;
                Clear();
                s_shader = shader;
                s_failed = true;
                return false;
            }
        }

        /// <summary>The haze's passes ride on the ordinary camera as a BeforeForwardAlpha
        /// command buffer; the AfterForwardAlpha one clears the gate and releases the
        /// buffer.</summary>
        private static void Show(Camera camera)
        {
            // Buffers are moved only when the camera changes, so they are never added twice to one
            // camera.
            if (s_attached != camera)
            {
                Detach();
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, s_before);
                camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, s_after);
                s_attached = camera;
            }
            if (!s_renderer.enabled) s_renderer.enabled = true;
        }

        /// <summary>Detaches the haze's two passes from the camera they were attached to.</summary>
        private static void Detach()
        {
            if (s_attached != null)
            {
                s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, s_before);
                s_attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, s_after);
            }
            s_attached = null;
            // The global gate is dropped even with no camera attached, so shaders never read a
            // released buffer.
            Shader.SetGlobalFloat(HazeOnId, 0f);
        }

        /// <summary>Releases everything and forgets the lava data; everything regathers
        /// on the next tick.</summary>
        private static void Clear()
        {
            ReleaseResources();
            s_shader = null;
            s_sites.Clear();
            s_tiles.Clear();
            s_ranked.Clear();
            s_chosenCount = 0;
            s_lavaVersion = int.MinValue;
            s_snapshot = null;
            s_rebuildAt = -1f;
            s_failed = false;
        }

        /// <summary>Releases the runtime objects; unlike <see cref="Clear"/> it keeps the
        /// lava data and does not reset the shader.</summary>
        private static void ReleaseResources()
        {
            Detach();
            s_before?.Release(); s_before = null;
            s_after?.Release(); s_after = null;
            if (s_root != null) UnityEngine.Object.Destroy(s_root);
            // Unity objects are destroyed, not left to the garbage collector; the fields are
            // nulled so the next Create starts fresh.
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { s_mesh, s_material, s_bufferMaterial })
                if (o != null) UnityEngine.Object.Destroy(o);
            s_root = null; s_renderer = null; s_mesh = null; s_material = null; s_bufferMaterial = null;
        }

        /// <summary>
        /// The x tile index fills the upper 32 bits (the shift count is TileSize, 32) and z, cast
        /// to uint so a negative index does not sign-extend over x, fills the lower 32; so tile (1,
        /// -1) keys to 0x00000001FFFFFFFF and every pair of int indices gets its own key.
        /// </summary>
        private static long TileKey(int x, int z) => ((long)x << TileSize) ^ (uint)z;

        /// <summary>Status-command line.</summary>
        public static string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "lava heat haze: {0}, {1} cards, {2} drawn (budget {3}), fade to {4:0} m, strength {5:0.00}",
                s_state, s_sites.Count, s_chosenCount, Mathf.RoundToInt(MaxCards * Quality()), s_far,
                Strength != null ? Strength.Value : 1f);
        }
    }
}
