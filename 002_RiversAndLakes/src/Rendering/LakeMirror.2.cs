/*
 * Mirrors the nearest water lake in view with a planar reflection render. Each frame, LateTick
 * runs Tick, which checks the preconditions, creates the PlanarMirror, hooks Camera.onPreCull and
 * lets Choose pick a lake and its level. Render runs in a Harmony postfix after
 * GameCamera.LateUpdate, or directly from Tick while that component is inactive. It draws at most
 * once per frame and hides the mod's own water and spray while it does. OnPreCull attaches the
 * mirror to the game camera only in a frame that rendered it. A failing check goes through
 * PushOff, and an exception goes through Fail, which keeps the mirror off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiversAndLakes.Rendering
{
    // The nearest water lake in view whose shore lies within range is mirrored by a planar
    // reflection render of the world. The mirror is rendered once per game frame after
    // GameCamera.LateUpdate and attached to the game camera only in the frame it was drawn.
    internal static class LakeMirror
    {
        // The kept lake stays until another one is nearer by more than this.
        private const float Hysteresis = 10f;
        // The eye must be at least this far over the lake's level.
        private const float MinEyeHeight = 0.1f;
        // Renderers hidden during the mirror render are re-gathered at this rate.
        private const float HideScanSeconds = 0.5f;

        /// <summary>
        /// Metres, from 0 to 1000. Tick switches the mirror off at 0 or less; otherwise the value
        /// bounds both the rectangle cull and the slant distance in Choose.
        /// </summary>
        internal static ConfigEntry<float> Range;
        /// <summary>
        /// While set, Render returns without drawing, so s_renderedFrame stays behind and OnPreCull
        /// detaches the mirror.
        /// </summary>
        internal static bool BenchSkip;
        /// <summary>
        /// Passed to PlanarMirror.Render clamped to 1..8, and shown by Describe as 1/n.
        /// </summary>
        internal static int Downscale = 2;
        internal static float LodScale = 0.6f;
        internal static PlanarMirror.MirrorShadows Shadows = PlanarMirror.MirrorShadows.Cascades;

        // Layers the mirror camera does not render.
        private static readonly string[] ExcludedLayers =
        {
            "UI", "effect", "smoke", "InstanceRenderer", "Water", "WaterVolume", "hitbox",
            "character_trigger", "viewblock", "ghost", "Hidden"
        };

        private static PlanarMirror s_mirror;
        private static Material s_shadeMaterial;
        private static bool s_hooked;
        private static bool s_failed;
        private static bool s_on;
        /// <summary>
        /// Starts true, so PushOff calls PlanarMirror.PushOff only after Tick has once passed its
        /// checks. Tick clears it every time it does.
        /// </summary>
        private static bool s_pushedOff = true;
        private static string s_status = "not started";
        /// <summary>
        /// The chosen lake's plan id, surface level and slant distance from the eye, as set by
        /// Choose.
        /// </summary>
        private static Guid s_lake;
        private static float s_level;
        private static float s_distance;
        /// <summary>
        /// Culling mask built lazily by Mask, with s_maskMade marking it as done.
        /// </summary>
        private static int s_mask;
        private static bool s_maskMade;
        /// <summary>
        /// Frame of the last successful mirror render. It blocks a second render in the same frame
        /// and is the condition for attaching in OnPreCull.
        /// </summary>
        private static int s_renderedFrame = -1;

        // Renderers forced off around the mirror render: the mod's own water and spray.
        private static readonly List<Renderer> s_hide = new List<Renderer>();
        private static readonly List<Renderer> s_scratch = new List<Renderer>();
        /// <summary>
        /// Only the renderers Render itself switched off, so the restore leaves renderers that were
        /// already off untouched.
        /// </summary>
        private static readonly List<Renderer> s_hidden = new List<Renderer>();
        /// <summary>
        /// -1 means no scan has run yet, which forces GatherHidden to scan.
        /// </summary>
        private static float s_hideScanTime = -1f;
        // Per-lake surface levels by plan id, cleared when the plan surfaces change.
        private static readonly Dictionary<Guid, float> s_levels = new Dictionary<Guid, float>();
        /// <summary>
        /// The PlanSurfaces.Version the level cache belongs to.
        /// </summary>
        private static int s_levelsVersion = -1;
        /// <summary>
        /// Reused by CalculateFrustumPlanes on every Choose.
        /// </summary>
        private static readonly Plane[] s_planes = new Plane[6];

        /// <summary>
        /// True while a lake is chosen and the mirror object exists.
        /// </summary>
        internal static bool Active => s_on && s_mirror != null;

        public static void BindConfig(ConfigFile config)
        {
            Range = config.Bind("Water", "LakeMirrorRange", 150f, new ConfigDescription(
                "Lake mirror: the nearest lake in view whose shore lies within this many metres is mirrored" +
                " by a full reflection of the world (terrain, trees, buildings, creatures). 0 = off" +
                " (also off by Settings > Graphics > Reflections other than 'Screen + lake mirror').",
                new AcceptableValueRange<float>(0f, 1000f)));
        }

        public static void LateTick(bool visible)
        {
            if (s_failed) return;
            try { Tick(visible); }
            catch (Exception error) { Fail(error); }
        }

        public static void Release()
        {
            PushOff();
            // PushOff tears everything down, and clearing s_failed lets a later LateTick start
            // again.
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            var range = Range != null ? Range.Value : 0f;
            var game = GameCamera.instance;
            var camera = game != null ? game.m_camera : null;
            // The checks run in order and the first failing one names the status. Any of them
            // switches everything off through PushOff.
            string state = !visible ? "off (debug surface style)"
                         : !WaterQuality.LakeMirror ? "off (config Graphics.WaterReflections is not ScreenAndMirror)"
                         : range <= 0f ? "off (config Water.LakeMirrorRange = 0)"
                         : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                         : camera == null ? "off (no camera)"
                         : null;
            if (state != null)
            {
                s_status = state;
                PushOff();
                return;
            }

            if (s_mirror == null)
            {
                var shader = WaterShaderBundle.MirrorShadeShader;
                // With no mirror shade shader in the bundle, PlanarMirror is handed a null
                // material.
                s_shadeMaterial = shader != null ? new Material(shader) { hideFlags = HideFlags.HideAndDontSave } : null;
                s_mirror = new PlanarMirror("RiversAndLakes: lake mirror", s_shadeMaterial);
            }
            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                s_hooked = true;
            }
            s_pushedOff = false;

            Choose(camera, range);
            // When no lake qualifies, the mirror object and the hook stay. Render then returns
            // early and OnPreCull detaches.
            if (!s_on)
            {
                s_status = string.Format(CultureInfo.InvariantCulture,
                    "on, idle (no water lake in view within {0:0} m)", range);
                return;
            }

            // Without an active GameCamera its LateUpdate, and the render hooked onto it, does not run.
            if (!game.isActiveAndEnabled)
                Render();

            // Reports the mirror texture once one exists; before the first render it reports "not
            // drawn yet".
            var texture = s_mirror.Texture;
            s_status = string.Format(CultureInfo.InvariantCulture,
                "on, lake {0:N} at {1:0.##} m, {2:0} m away; {3}",
                s_lake, s_level, s_distance,
                texture != null
                    ? string.Format("{0}x{1} {2}, {3} mips", texture.width, texture.height, texture.format, texture.mipmapCount)
                    : "not drawn yet");
        }

        private static void Choose(Camera camera, float range)
        {
            var surfaces = PlanSurfaces.Instance;
            // Any change of plan surfaces invalidates every cached lake level.
            if (s_levelsVersion != surfaces.Version)
            {
                s_levels.Clear();
                s_levelsVersion = surfaces.Version;
            }
            GeometryUtility.CalculateFrustumPlanes(camera, s_planes);
            var eye = camera.transform.position;

            var found = false;
            var lake = Guid.Empty;
            float distance = float.MaxValue, level = 0f;
            var hasOwn = false; var ownDistance = 0f; var ownLevel = 0f;
            // A lake must pass each test in this order, cheapest first: it is a water lake with at
            // least 3 polygon points, its bounds rectangle is within range, its level is known
            // with the eye at least 0.1 m above it, its slant distance is within range, and a 2 m
            // tall box around its level lies in the view frustum.
            foreach (var entry in surfaces.Entries)
            {
                if (entry.Kind != PlanKind.Lake || entry.Liquid != Liquid.Water ||
                    entry.Polygon == null || entry.Polygon.Count < 3) continue;
                // Cheap cull before any level work: a lake whose bounds lie outside the range
                // cannot have its shore within it.
                var nx = Mathf.Max(0f, Mathf.Max(entry.MinX - eye.x, eye.x - entry.MaxX));
                var nz = Mathf.Max(0f, Mathf.Max(entry.MinZ - eye.z, eye.z - entry.MaxZ));
                // nx and nz are the eye's distances outside the bounds rectangle on each axis, and
                // 0 inside it. An eye at x 0 against MinX 30 and MaxX 80 gives nx = max(0, 30,
                // -80) = 30; with the eye inside the z span, nz = 0, so the lake passes any range
                // of 30 m or more.
                if (nx * nx + nz * nz > range * range) continue;
                var planLevel = LevelOf(entry);
                var height = eye.y - planLevel;
                // A NaN level, which LevelOf caches like any other, keeps the lake out. So does an
                // eye below the surface or less than 0.1 m above it.
                if (float.IsNaN(planLevel) || height < MinEyeHeight) continue;
                var shoreDistance = ShoreDistance(entry.Polygon, eye.x, eye.z);
                // Slant distance to the nearest shore point at water level. A shore 40 m away with
                // the eye 30 m up gives 50 m; over the water the shore distance is 0 and only the
                // height counts.
                var entryDistance = Mathf.Sqrt(shoreDistance * shoreDistance + height * height);
                if (entryDistance > range) continue;
                var bounds = default(Bounds);
                bounds.SetMinMax(new Vector3(entry.MinX, planLevel - 1f, entry.MinZ),
                    new Vector3(entry.MaxX, planLevel + 1f, entry.MaxZ));
                if (!GeometryUtility.TestPlanesAABB(s_planes, bounds)) continue;
                // The lake kept from the last Choose is noted separately so the hysteresis test
                // can weigh it against the nearest one.
                if (s_on && entry.PlanId == s_lake)
                {
                    hasOwn = true;
                    ownDistance = entryDistance;
                    ownLevel = planLevel;
                }
                if (entryDistance < distance)
                {
                    found = true;
                    lake = entry.PlanId;
                    distance = entryDistance;
                    level = planLevel;
                }
            }

            // The kept lake stays while it is within 10 m of the nearest. At 55 m it holds against
            // 48 m (55 ≤ 58) but gives way to 44 m (55 > 54). Keeping it refreshes only its level
            // and distance.
            if (hasOwn && ownDistance <= distance + Hysteresis)
            {
                s_level = ownLevel;
                s_distance = ownDistance;
                return;
            }
            // When found is false, s_on goes off, so the next Choose has no kept lake to prefer.
            s_on = found;
            s_lake = lake;
            s_level = level;
            s_distance = distance;
        }

        // The lake's surface level: its plan level, or the first surface found by probing a
        // 5x5 grid over its bounds from 50 m above.
        private static float LevelOf(PlanSurfaces.Entry entry)
        {
            // NaN results are cached too, so such a lake stays out until PlanSurfaces.Version
            // changes.
            if (s_levels.TryGetValue(entry.PlanId, out var cached)) return cached;
            var planned = entry.Levels != null && entry.Levels.Count > 0 ? entry.Levels[0] : float.NaN;
            var level = planned;
            // Probes start 50 m over the planned level, or at 50 m when no level is planned.
            var probeY = (float.IsNaN(planned) ? 0f : planned) + 50f;
            // Rows continue only while no surface differing from the planned level has been found,
            // and the first hit ends its row. Cell centres fall at 0.1, 0.3, 0.5, 0.7 and 0.9 of
            // each span, so bounds from 0 to 100 probe x = 10, 30, 50, 70, 90.
            for (int row = 0; row < 5 && (level == planned || float.IsNaN(level)); row++)
            {
                for (int column = 0; column < 5; column++)
                {
                    var x = Mathf.Lerp(entry.MinX, entry.MaxX, (column + 0.5f) / 5f);
                    var z = Mathf.Lerp(entry.MinZ, entry.MaxZ, (row + 0.5f) / 5f);
                    // A probe counts only inside the polygon, and only when the surface it finds
                    // belongs to this same plan and is finite.
                    if (LakePolygon.Contains(new Float2(x, z), entry.Polygon) &&
                        PlanSurfaces.Instance.TryGetSurface(new Float3(x, probeY, z), out var planId, out var surface) &&
                        planId == entry.PlanId && !float.IsNaN(surface) && !float.IsInfinity(surface))
                    {
                        level = surface;
                        break;
                    }
                }
            }
            s_levels[entry.PlanId] = level;
            return level;
        }

        private static float ShoreDistance(List<Float2> polygon, float x, float z)
        {
            // An eye over the water is 0 from the shore.
            if (LakePolygon.Contains(new Float2(x, z), polygon)) return 0f;
            var best = float.MaxValue;
            for (int i = 0, count = polygon.Count; i < count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % count];
                var dx = b.X - a.X;
                var dz = b.Y - a.Y;
                var lengthSq = dx * dx + dz * dz;
                // t is the eye's projection onto edge a-b, clamped to the segment; Float2.Y holds
                // z. Edge (0,0)-(10,0) and point (5,3) give t = 0.5 and distance 3, while point
                // (-4,3) clamps to t = 0 and gives 5. An edge of near-zero length uses endpoint a.
                var t = lengthSq > 1e-08f ? Mathf.Clamp01(((x - a.X) * dx + (z - a.Y) * dz) / lengthSq) : 0f;
                var px = a.X + t * dx - x;
                var pz = a.Y + t * dz - z;
                // Squared distances are compared, and the root is taken once at the end.
                best = Mathf.Min(best, px * px + pz * pz);
            }
            return Mathf.Sqrt(best);
        }

        private static void Render()
        {
            if (!s_on || s_mirror == null || s_failed || BenchSkip || s_renderedFrame == Time.frameCount) return;
            var game = GameCamera.instance;
            var camera = game != null ? game.m_camera : null;
            // An eye less than 0.1 m over the mirror plane skips the render, so OnPreCull detaches
            // for that frame.
            if (camera == null || !camera.isActiveAndEnabled || camera.transform.position.y < s_level + MinEyeHeight) return;
            try
            {
                GatherHidden();
                s_hidden.Clear();
                foreach (var renderer in s_hide)
                {
                    // Only renderers that are not already off are switched off and recorded.
                    if (renderer != null && !renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        s_hidden.Add(renderer);
                    }
                }
                try
                {
                    // Brackets the mirror render for ReflectionBench.
                    ReflectionBench.MirrorSample(true);
                    var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                    // The mirror camera culls with the game camera's mask minus the layers in
                    // ExcludedLayers.
                    s_mirror.Render(camera, game.m_skyCamera, s_level, camera.cullingMask & Mask(),
                        Mathf.Clamp(Downscale, 1, 8), LodScale, sun, Shadows);
                    ReflectionBench.MirrorSample(false);
                    // Set only after a render that did not throw.
                    s_renderedFrame = Time.frameCount;
                }
                finally
                {
                    // Runs even when the render throws, so the renderers come back on before the
                    // outer catch hands the error to Fail.
                    foreach (var renderer in s_hidden)
                        if (renderer != null) renderer.forceRenderingOff = false;
                    s_hidden.Clear();
                }
            }
            catch (Exception error) { Fail(error); }
        }

        private static void GatherHidden()
        {
            var now = Time.unscaledTime;
            // Rescans at most every 0.5 s of unscaled time; a scan time of -1 forces one.
            if (now - s_hideScanTime < HideScanSeconds && s_hideScanTime >= 0f) return;
            s_hideScanTime = now;
            s_hide.Clear();
            Collect(PlanVolumeManager.Root);
            Collect(LocalWaves.SprayRoot);
        }

        private static void Collect(GameObject root)
        {
            if (root == null) return;
            // Passing true includes renderers under inactive objects.
            root.GetComponentsInChildren<Renderer>(true, s_scratch);
            s_hide.AddRange(s_scratch);
            s_scratch.Clear();
        }

        private static int Mask()
        {
            if (!s_maskMade)
            {
                // -1 sets every bit. Names that NameToLayer does not know return -1 and are
                // skipped.
                s_mask = -1;
                foreach (var name in ExcludedLayers)
                {
                    var layer = LayerMask.NameToLayer(name);
                    if (layer >= 0) s_mask &= ~(1 << layer);
                }
                s_maskMade = true;
            }
            return s_mask;
        }

        private static void OnPreCull(Camera camera)
        {
            // Runs on every camera's pre-cull, not only the game camera's.
            PlanarMirror.ResetFlag();
            if (s_mirror == null) return;
            var game = GameCamera.instance;
            if (game != null && camera == game.m_camera)
            {
                // The mirror is attached only in a frame that rendered it; in any other frame the
                // game camera gets it detached.
                if (s_on && s_renderedFrame == Time.frameCount)
                {
                    s_mirror.Attach(camera);
                    return;
                }
                s_mirror.Detach();
            }
        }

        private static void PushOff()
        {
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                s_hooked = false;
            }
            // Also destroys the shade material, empties the hide list and resets the scan time, so
            // a restart builds everything anew.
            s_mirror?.Release();
            s_mirror = null;
            if (s_shadeMaterial != null)
            {
                Object.Destroy(s_shadeMaterial);
                s_shadeMaterial = null;
            }
            s_on = false;
            s_hide.Clear();
            s_hideScanTime = -1f;
            // PlanarMirror.PushOff runs once per period in which Tick was on, not on every call.
            if (!s_pushedOff)
            {
                PlanarMirror.PushOff();
                s_pushedOff = true;
            }
        }

        private static void Fail(Exception error)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] lake mirror failed, turned off until the game restarts (logged once): {error}");
            // PushOff runs before s_failed is set, and LateTick then skips all work until Release.
            PushOff();
            s_failed = true;
            s_status = "failed: " + error.Message;
        }

        public static string Describe()
        {
            return "lake mirror: " + s_status + string.Format(CultureInfo.InvariantCulture,
                " (scale 1/{0}, LOD bias x{1:0.##}, shadows {2})",
                Downscale, LodScale, Shadows.ToString().ToLowerInvariant());
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class GameCameraLateUpdatePatch
        {
            /// <summary>
            /// Runs after each GameCamera.LateUpdate, so the mirror renders from the camera as that
            /// update left it. Render's own guards decide whether anything is drawn.
            /// </summary>
            private static void Postfix()
            {
                LakeMirror.Render();
            }
        }
    }
}
