using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// A second full reflection of the world for the one water surface nearest the camera,
    /// so calm lakes in view show terrain, trees, buildings and the player at full quality.
    /// </summary>
    /// <remarks>
    /// The reflection texture comes from <see cref="PlanarMirror"/>. Nothing is drawn while
    /// <see cref="BenchSkip"/> is on.
    /// </remarks>
    internal static class LakeMirror
    {
        // Metres by which another lake must be closer before the mirror switches to it.
        private const float Hysteresis = 10f;

        internal static ConfigEntry<float> Range;

        /// <summary>When set, the mirror is chosen but not drawn.</summary>
        internal static bool BenchSkip;

        // The lake is seen from above, however shallow the camera gets to it.
        private const float MinEyeHeight = 0.1f;

        // Seconds between scans for the renderers hidden from the reflection.
        private const float HideScanSeconds = 0.5f;

        // Layers left out of the reflection.
        private static readonly string[] ExcludedLayers =
        {
            // The HUD and in-world labels.
            "UI",

            "effect",
            "smoke",
            "InstanceRenderer",
            "Water",
            "WaterVolume",

            // Colliders.
            "hitbox",
            "character_trigger",
            "viewblock",

            "ghost",
            "Hidden",
        };

        private static PlanarMirror s_mirror;
        private static Material s_shadeMaterial;

        /// <summary>Divisor of the reflection's resolution, clamped to 1..8 when drawn.</summary>
        internal static int Downscale = 2;

        /// <summary>LOD bias scale handed to the mirror's camera.</summary>
        internal static float LodScale = 0.6f;

        /// <summary>Shadow mode handed to the mirror.</summary>
        internal static PlanarMirror.MirrorShadows Shadows = PlanarMirror.MirrorShadows.Cascades;

        /// <summary>Whether PlanarMirror.PushOff has been sent since the mirror last ran.</summary>
        private static bool s_pushedOff = true;

        private static string s_status = "not started";
        private static bool s_hooked;
        private static bool s_failed;
        private static bool s_on;
        private static System.Guid s_lake;
        private static float s_level;
        private static float s_distance;
        private static int s_mask;
        private static bool s_maskMade;
        private static int s_renderedFrame = -1;

        public static void BindConfig(ConfigFile config)
        {
            Range = config.Bind("Water", "LakeMirrorRange", 150f, new ConfigDescription(
                "Lake mirror: the nearest lake in view whose shore lies within this many metres " +
                "is mirrored by a full reflection of the world (terrain, trees, buildings, creatures). " +
                "0 = off (also off by Settings > Graphics > Reflections other than " +
                "'Screen + lake mirror').",
                new AcceptableValueRange<float>(0f, 1000f)));
        }

        /// <summary>
        /// Called every frame. <paramref name="visible"/> is whether the surface it describes is in use at all.
        /// </summary>
        public static void LateTick(bool visible)
        {
            // After a failure the mirror stays off. Render checks the same flag, so the warning is
            // logged only once. Only Release clears it.
            if (s_failed)
            {
                return;
            }

            try
            {
                Tick(visible);
            }
            catch (System.Exception error)
            {
                Fail(error);
            }
        }

        public static void Release()
        {
            PushOff();
            // Cleared after the teardown, so the next LateTick may build the mirror again from
            // scratch.
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            // Before BindConfig has run, Range is null and the range counts as 0, which turns the
            // mirror off.
            float range = Range != null ? Range.Value : 0f;
            GameCamera gameCamera = GameCamera.instance;
            Camera camera = gameCamera != null ? gameCamera.m_camera : null;

            // Only the first matching reason is reported. The cheap checks come first, and a
            // missing camera is checked last.
            string reason = !visible ? "off (debug surface style)"
                : WaterQuality.LakeMirror ? null
                : "off (config Graphics.WaterReflections is not ScreenAndMirror)";
            reason ??= range <= 0f ? "off (config Water.LakeMirrorRange = 0)"
                : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                : camera == null ? "off (no camera)" : null;
            if (reason != null)
            {
                s_status = reason;
                PushOff();
                return;
            }

            // The mirror and its material are created on the first frame that passes every check.
            // If the shader is missing, the mirror gets a null material.
            if (s_mirror == null)
            {
                Shader shader = WaterShaderBundle.MirrorShadeShader;
                s_shadeMaterial = shader != null ? new Material(shader) { hideFlags = HideFlags.HideAndDontSave } : null;
                s_mirror = new PlanarMirror("RiversAndLakes: lake mirror", s_shadeMaterial);
            }

            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                s_hooked = true;
            }

            // Marks the mirror as having run, so the next PushOff sends PlanarMirror.PushOff.
            s_pushedOff = false;

            Choose(camera, range);

            if (!s_on)
            {
                s_status = string.Format(CultureInfo.InvariantCulture, "on, idle (no water lake in view within {0:0} m)", range);
                return;
            }

            // Normally GameCamera's own LateUpdate draws the mirror; while it is disabled, draw it here.
            if (!gameCamera.isActiveAndEnabled)
            {
                // Render skips a frame it has already drawn, so this call never draws the mirror
                // twice in one frame.
                Render();
            }

            RenderTexture texture = s_mirror.Texture;
            s_status = string.Format(CultureInfo.InvariantCulture, "on, lake {0:N} at {1:0.##} m, {2:0} m away; {3}",
                s_lake, s_level, s_distance,
                texture != null ? string.Format("{0}x{1} {2}, {3} mips",
                    texture.width, texture.height, texture.format, texture.mipmapCount) : "not drawn yet");
        }

        // Picks the nearest water lake in view within range.
        private static void Choose(Camera camera, float range)
        {
            PlanSurfaces plan = PlanSurfaces.Instance;
            if (s_levelsRegistry != plan.RegistryVersion)
            {
                // A new registry means the levels were rebuilt, so every cached level is stale.
                s_levels.Clear();
                s_levelsRegistry = plan.RegistryVersion;
            }

            // Level lookups share a per-frame time budget.
            s_levelLooked = false;
            // Reset zeroes and stops the clock. It only runs inside the lookups, so the budget
            // counts lookup time alone.
            s_levelClock.Reset();

            GeometryUtility.CalculateFrustumPlanes(camera, s_planes);
            Vector3 eyePosition = camera.transform.position;

            bool found = false;
            System.Guid best = System.Guid.Empty;
            float bestDistance = float.MaxValue;
            float bestLevel = 0f;

            bool current = false;
            float currentDistance = 0f;
            float currentLevel = 0f;
            bool incomplete = false;

            foreach (PlanSurfaces.Entry entry in plan.Entries)
            {
                // Only water volumes with a usable outline.
                if (entry.Kind != PlanKind.Lake || entry.Liquid != Liquid.Water || entry.Polygon == null || entry.Polygon.Count < 3)
                {
                    continue;
                }

                // Distance from the eye to the lake's bounding rectangle on each axis, or 0 inside
                // it. For example, MinX 10, MaxX 20 and eye x 25 give dx 5.
                float dx = Mathf.Max(0f, Mathf.Max(entry.MinX - eyePosition.x, eyePosition.x - entry.MaxX));
                float dz = Mathf.Max(0f, Mathf.Max(entry.MinZ - eyePosition.z, eyePosition.z - entry.MaxZ));
                // A cheap rejection by squared distance before any level lookup or polygon walk.
                if (dx * dx + dz * dz > range * range)
                {
                    continue;
                }

                // A lake skipped for lack of budget means this frame's choice would be made from a
                // partial set.
                if (!TryLevelOf(entry, out float level))
                {
                    incomplete = true;
                    continue;
                }

                float height = eyePosition.y - level;
                // A NaN level means the lake has neither a designed level nor a probed surface.
                // Lakes at or above the eye, including when the camera is underwater, are also
                // dropped.
                if (float.IsNaN(level) || height < MinEyeHeight)
                {
                    continue;
                }

                float shore = ShoreDistance(entry.Polygon, eyePosition.x, eyePosition.z);
                // Shore distance and height combined. A shore 30 m away with the eye 40 m above
                // the water gives 50 m.
                float distance = Mathf.Sqrt(shore * shore + height * height);
                if (distance > range)
                {
                    continue;
                }

                // A thin box around the surface, tested against the view frustum.
                Bounds bounds = default;
                bounds.SetMinMax(new Vector3(entry.MinX, level - 1f, entry.MinZ), new Vector3(entry.MaxX, level + 1f, entry.MaxZ));
                if (!GeometryUtility.TestPlanesAABB(s_planes, bounds))
                {
                    continue;
                }

                // The lake already mirrored is remembered even when it is not the nearest, for the
                // hysteresis test below.
                if (s_on && entry.PlanId == s_lake)
                {
                    current = true;
                    currentDistance = distance;
                    currentLevel = level;
                }

                // A strict comparison, so on a tie the earlier entry wins.
                if (distance < bestDistance)
                {
                    found = true;
                    best = entry.PlanId;
                    bestDistance = distance;
                    bestLevel = level;
                }
            }

            // Switch to a new lake only once it is closer by the hysteresis margin, otherwise the subject
            // changes identity along a boundary between two lakes in view and the picture flickers.
            if (current && currentDistance <= bestDistance + Hysteresis)
            {
                s_level = currentLevel;
                s_distance = currentDistance;
                return;
            }

            // If the current lake was not seen this frame, s_on, s_lake and s_level are all left
            // as they were.
            if (incomplete)
            {
                // The candidate walk ran out of budget before it could decide. Hold the subject already
                // chosen rather than losing the lake the picture is on.
                if (current)
                {
                    s_level = currentLevel;
                    s_distance = currentDistance;
                }

                return;
            }

            // When nothing was found, the mirror goes idle and s_lake becomes Guid.Empty.
            s_on = found;
            s_lake = best;
            s_level = bestLevel;
            s_distance = bestDistance;
        }

        /// <summary>
        /// The lake's level, cached per lake and derivation. Returns false when the frame's lookup
        /// budget is spent, except for the lake currently mirrored.
        /// </summary>
        private static bool TryLevelOf(PlanSurfaces.Entry entry, out float level)
        {
            // A cached level is reused only for the same derivation object. A new derivation
            // forces a fresh lookup.
            if (s_levels.TryGetValue(entry.PlanId, out LakeLevel cached) && cached.IsFor(entry.Derivation))
            {
                level = cached.Level;
                return true;
            }

            // Over budget: the remaining lakes wait for a later frame, but the current subject is always looked up.
            if (s_levelLooked &&
                s_levelClock.Elapsed.TotalMilliseconds >= LevelLookupBudgetMs &&
                (!s_on || entry.PlanId != s_lake))
            {
                level = float.NaN;
                return false;
            }

            long stamp = HitchMonitor.Stamp();
            s_levelLooked = true;
            s_levelClock.Start();
            level = LevelOf(entry);
            s_levelClock.Stop();

            // NaN results are cached too. A lake with no level is not probed again until its
            // derivation or the registry changes.
            s_levels[entry.PlanId] = new LakeLevel
            {
                Level = level,

                // Held weakly: the cached level is valid only while this derivation is the entry's own.
                Of = entry.Derivation != null ? new System.WeakReference<Derivation>(entry.Derivation) : null,
            };
            HitchMonitor.Checkpoint("mirror: lake level lookups", stamp);
            return true;
        }

        /// <summary>
        /// The designed level of the lake, or the surface found at the first of a 5x5 grid of points
        /// inside the polygon that reports this lake.
        /// </summary>
        private static float LevelOf(PlanSurfaces.Entry entry)
        {
            float designed = entry.Levels != null && entry.Levels.Count > 0 ? entry.Levels[0] : float.NaN;

            // Without a designed level the scan starts from 0.
            float level = designed;
            // The probe starts 50 m above the designed level, or 50 m above 0, so the surface
            // query looks down onto the water.
            float start = (float.IsNaN(designed) ? 0f : designed) + 50f;
            // The scan goes on until some probe reports a surface other than the designed value.
            // Rows step in z and columns in x, at cell centres (i + 0.5) / 5 of the bounds. For
            // example, x from 0 to 100 gives 10, 30, 50, 70 and 90.
            for (int radius = 0; radius < 5 && (level == designed || float.IsNaN(level)); radius++)
            {
                for (int ring = 0; ring < 5; ring++)
                {
                    float x = Mathf.Lerp(entry.MinX, entry.MaxX, (ring + 0.5f) / 5f);
                    float z = Mathf.Lerp(entry.MinZ, entry.MaxZ, (radius + 0.5f) / 5f);
                    // Cells of the bounding box can lie outside a non-rectangular outline.
                    if (!LakePolygon.Contains(new Float2(x, z), entry.Polygon))
                    {
                        continue;
                    }

                    // The surface must belong to this lake, not to another lake or plan
                    // overlapping at that point.
                    if (PlanSurfaces.Instance.TryGetSurface(new Float3(x, start, z), out System.Guid what, out float surface) &&
                        what == entry.PlanId && !float.IsNaN(surface) && !float.IsInfinity(surface))
                    {
                        level = surface;
                        break;
                    }
                }
            }

            // This is the designed level when no probe hit, and NaN when there was neither.
            return level;
        }

        /// <summary>0 inside, otherwise the distance to the nearest point of the polygon.</summary>
        private static float ShoreDistance(List<Float2> polygon, float x, float z)
        {
            if (LakePolygon.Contains(new Float2(x, z), polygon))
            {
                return 0f;
            }

            float best = float.MaxValue;
            for (int i = 0, count = polygon.Count; i < count; i++)
            {
                Float2 a = polygon[i];
                // The modulo wraps the last vertex back to the first, which closes the outline.
                Float2 b = polygon[(i + 1) % count];
                float edgeX = b.X - a.X;
                float edgeZ = b.Y - a.Y;
                float lengthSquared = edgeX * edgeX + edgeZ * edgeZ;
                // The projection onto the edge is clamped to the segment. Degenerate edges fall
                // back to endpoint a. For example, a (0,0), b (10,0) and point (4,3) give t 0.4
                // and a distance of 3.
                float t = lengthSquared > 1e-8f ? Mathf.Clamp01(((x - a.X) * edgeX + (z - a.Y) * edgeZ) / lengthSquared) : 0f;
                float dx = a.X + t * edgeX - x;
                float dz = a.Y + t * edgeZ - z;
                // Squared distances are compared, with one square root at the end.
                best = Mathf.Min(best, dx * dx + dz * dz);
            }

            return Mathf.Sqrt(best);
        }

        /// <summary>Draws the mirror once this frame. Called at the end of GameCamera.LateUpdate.</summary>
        private static void Render()
        {
            // Draws at most once per frame, whether called from the Harmony postfix or from Tick.
            if (!s_on || s_mirror == null || s_failed || BenchSkip || s_renderedFrame == Time.frameCount)
            {
                return;
            }

            GameCamera gameCamera = GameCamera.instance;
            Camera camera = gameCamera != null ? gameCamera.m_camera : null;

            // Also guards against being underwater.
            if (camera == null || !camera.isActiveAndEnabled || camera.transform.position.y < s_level + MinEyeHeight)
            {
                return;
            }

            try
            {
                GatherHidden();

                // Hide the plugin's own water and spray renderers while the reflection is drawn.
                s_hidden.Clear();
                foreach (Renderer renderer in s_hide)
                {
                    // Only renderers this code turns off are recorded, so the finally block never
                    // re-enables one that was already off.
                    if (renderer != null && !renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        s_hidden.Add(renderer);
                    }
                }

                // The hidden renderers are restored even when drawing throws. The outer catch then
                // turns the mirror off.
                try
                {
                    ReflectionBench.MirrorSample(true);
                    Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                    // The game camera's own culling mask is narrowed further by the excluded
                    // layers.
                    s_mirror.Render(camera, gameCamera.m_skyCamera, s_level, camera.cullingMask & Mask(),
                        Mathf.Clamp(Downscale, 1, 8), LodScale, sun, Shadows);
                    ReflectionBench.MirrorSample(false);

                    // Set only after a successful draw. OnPreCull binds the texture only for this
                    // frame.
                    s_renderedFrame = Time.frameCount;
                }
                finally
                {
                    foreach (Renderer renderer in s_hidden)
                    {
                        if (renderer != null)
                        {
                            renderer.forceRenderingOff = false;
                        }
                    }

                    s_hidden.Clear();
                }
            }
            catch (System.Exception error)
            {
                Fail(error);
            }
        }

        // Rescans the renderers to hide at most every HideScanSeconds.
        private static void GatherHidden()
        {
            float now = Time.unscaledTime;
            // A negative scan time, set on start and by PushOff, forces an immediate rescan.
            if (now - s_hideScanTime < HideScanSeconds && s_hideScanTime >= 0f)
            {
                return;
            }

            s_hideScanTime = now;
            s_hide.Clear();
            Collect(PlanVolumeManager.Root);
            Collect(LocalWaves.SprayRoot);
        }

        private static void Collect(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // The true argument includes inactive children, so renderers enabled later are hidden
            // as well.
            root.GetComponentsInChildren(true, s_scratch);
            s_hide.AddRange(s_scratch);
            s_scratch.Clear();
        }

        private static readonly List<Renderer> s_hide = new();
        private static readonly List<Renderer> s_scratch = new();
        private static readonly List<Renderer> s_hidden = new();
        private static float s_hideScanTime = -1f;
        private static readonly Dictionary<System.Guid, LakeLevel> s_levels = new();

        // The registry version the level cache was filled for.
        private static int s_levelsRegistry = -1;

        // The per-frame budget for the choice loop's level lookups.
        private const double LevelLookupBudgetMs = 1.0;
        private static bool s_levelLooked;
        private static readonly Stopwatch s_levelClock = new();

        // A cached level and the derivation it was computed for.
        private struct LakeLevel
        {
            public float Level;
            public System.WeakReference<Derivation> Of;
            /// <summary>
            /// A collected derivation never matches. A level cached without a derivation matches
            /// only an entry that has none.
            /// </summary>
            public bool IsFor(Derivation derivation) => Of != null
                ? Of.TryGetTarget(out Derivation held) && held == derivation
                : derivation == null;
        }

        // Allocated once for per-frame use.
        private static readonly Plane[] s_planes = new Plane[6];

        /// <summary>Draws the mirror after GameCamera's own LateUpdate.</summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class GameCameraLateUpdatePatch
        {
            private static void Postfix() => Render();
        }

        // All layers minus the excluded ones; layers that do not exist are skipped. Computed once.
        private static int Mask()
        {
            if (!s_maskMade)
            {
                // Starts with every bit set. A layer at index 5, for example, clears bit 5.
                s_mask = -1;
                foreach (string name in ExcludedLayers)
                {
                    int layer = LayerMask.NameToLayer(name);
                    if (layer >= 0)
                    {
                        s_mask &= ~(1 << layer);
                    }
                }

                // Layer names are resolved on the first draw and never again.
                s_maskMade = true;
            }

            return s_mask;
        }

        // Runs for every camera; for the game camera, binds the mirror if it was drawn this frame and unbinds it otherwise.
        private static void OnPreCull(Camera camera)
        {
            // Runs for every camera before the mirror check, even when no mirror exists.
            PlanarMirror.ResetFlag();
            if (s_mirror == null)
            {
                return;
            }

            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera != null && camera == gameCamera.m_camera)
            {
                // A texture left from an earlier frame is unbound instead of shown.
                if (s_on && s_renderedFrame == Time.frameCount)
                {
                    s_mirror.Attach(camera);
                }
                else
                {
                    s_mirror.Detach();
                }
            }
        }

        // Tears the mirror down; PlanarMirror.PushOff is sent once per shutdown.
        private static void PushOff()
        {
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                s_hooked = false;
            }

            // The mirror is released before the material it was given is destroyed.
            s_mirror?.Release();
            s_mirror = null;
            if (s_shadeMaterial != null)
            {
                Object.Destroy(s_shadeMaterial);
                s_shadeMaterial = null;
            }

            // With s_on false, Render and OnPreCull do nothing until Choose finds a lake again.
            s_on = false;
            s_hide.Clear();
            s_hideScanTime = -1f;
            // Starts true, so shutting down before the mirror has ever run sends nothing.
            if (!s_pushedOff)
            {
                PlanarMirror.PushOff();
                s_pushedOff = true;
            }
        }

        private static void Fail(System.Exception error)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] lake mirror failed, turned off until the game restarts (logged once): {error}");
            PushOff();
            s_failed = true;
            s_status = "failed: " + error.Message;
        }

        /// <summary>Whether a reflection is being drawn right now. Diagnostics only.</summary>
        internal static bool Active => s_on && s_mirror != null;

        /// <summary>
        /// One diagnostic line: the status, then the current downscale, LOD scale and shadow mode.
        /// </summary>
        public static string Describe() =>
            "lake mirror: " + s_status +
            string.Format(CultureInfo.InvariantCulture,
                " (scale 1/{0}, LOD bias x{1:0.##}, shadows {2})",
                 Downscale, LodScale, Shadows.ToString().ToLowerInvariant());
    }
}
