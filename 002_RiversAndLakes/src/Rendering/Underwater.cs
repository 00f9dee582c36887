/*
 * Two static classes draw plan water for the game camera. Underwater is gated once per frame by
 * LateTick, which builds its material and subscribes to Camera.onPreCull while every condition
 * holds. It unhooks as soon as one fails. For the game camera only, OnPreCull samples the surface
 * over the eye and pushes the medium's shader globals. It then re-records two command buffers and
 * attaches them around the forward alpha pass, switching _WwCull on the custom water materials to
 * off. Detach reverses all of this. WaterfallEffects builds mist and spray particle systems under
 * a root per fall or per impact list, and keeps the live roots in a set so SetVisible can toggle
 * them together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The view from inside the plan water (rivers, lakes; never the sea). While the eye is
    /// under such a surface, RiversAndLakes draws from the eye: the medium the water is made
    /// of (its colour and its murk) and the underside of the surface.
    /// </summary>
    /// <remarks>
    /// Two camera command buffers bracket the forward alpha pass: one snapshots the scene and
    /// sets the plane, the other clears the plane and releases the snapshot. Between them the
    /// view is drawn as a covering triangle.
    /// </remarks>
    internal static class Underwater
    {
        /// <summary>
        /// How far above the surface the eye is still counted as in the water.
        /// </summary>
        public const float EnterMargin = 1f;

        /// <summary>How far the height samples sit from the eye, how steep the surface may tilt, and the _WwCull values.</summary>
        private const float SlopeStep = 0.5f;
        /// <summary>
        /// Samples sit SlopeStep either side of the eye, so Slope divides by 1 m. Tilts are capped
        /// at MaxSlope (0.5 m per metre).
        /// </summary>
        private const float MaxSlope = 0.5f;
        /// <summary>
        /// 0 and 2 match the Off and Back members of UnityEngine.Rendering.CullMode, which _WwCull
        /// is given.
        /// </summary>
        private const float CullOff = 0f;
        private const float CullBack = 2f;

        /// <summary>
        /// Property ids are resolved once. The _WwUw* names are the globals and material vectors
        /// the underwater shader reads.
        /// </summary>
        private static readonly int PlaneId = Shader.PropertyToID("_WwUwPlane");
        private static readonly int SigmaId = Shader.PropertyToID("_WwUwSigma");
        private static readonly int AmbientId = Shader.PropertyToID("_WwUwAmbient");
        private static readonly int SunId = Shader.PropertyToID("_WwUwSun");
        private static readonly int ShareId = Shader.PropertyToID("_WwUwShare");
        private static readonly int SunDirId = Shader.PropertyToID("_WwUwSunDir");
        private static readonly int SceneId = Shader.PropertyToID("_WwUwScene");
        private static readonly int SourceId = Shader.PropertyToID("_WwUwSource");
        private static readonly int RightId = Shader.PropertyToID("_WwUwRight");
        private static readonly int UpId = Shader.PropertyToID("_WwUwUp");
        private static readonly int ForwardId = Shader.PropertyToID("_WwUwForward");
        private static readonly int SizeId = Shader.PropertyToID("_WwUwSize");
        private static readonly int CullId = Shader.PropertyToID("_WwCull");
        /// <summary>
        /// Colour slots read from the active custom water material by BodyColor.
        /// </summary>
        private static readonly int ColorBottomId = Shader.PropertyToID("_ColorBottom");
        private static readonly int ColorBottomShallowId = Shader.PropertyToID("_ColorBottomShallow");
        private static readonly int AshlandsColorBottomId = Shader.PropertyToID("_AshlandsColorBottom");
        private static readonly int AshlandsColorBottomShallowId = Shader.PropertyToID("_AshlandsColorBottomShallow");

        /// <summary>The takeover itself; binding it registers the config entry.</summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Set while the GameCamera clamp call runs.
        /// </summary>
        internal static bool InCameraClamp;

        // ── detail ─────────────────────────────────────────────────────────────
        private static bool s_active;
        /// <summary>
        /// Guards the onPreCull subscription so it is added at most once and removed only when
        /// present.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Set by an exception in OnPreCull. LateTick then reports the failure and stays off until
        /// Release clears it.
        /// </summary>
        private static bool s_failed;
        private static Material s_material;
        /// <summary>
        /// The shader s_material was built from. LateTick compares it by reference to spot a new
        /// bundle shader.
        /// </summary>
        private static Shader s_shader;
        private static CommandBuffer s_before;
        private static CommandBuffer s_after;
        /// <summary>
        /// The camera currently carrying both buffers. Non-null exactly while the eye is in the
        /// water, which EyeInWater reports.
        /// </summary>
        private static Camera s_attached;
        /// <summary>
        /// Records that SetCull(CullOff) was applied, so Detach restores CullBack only after a real
        /// change.
        /// </summary>
        private static bool s_cullOff;
        /// <summary>
        /// Last eye sample, kept only for Describe.
        /// </summary>
        private static bool s_eyeIn;
        private static float s_eyeDepth;
        private static Vector4 s_eyePlane;
        private static Guid s_eyePlan;
        private static string s_status = "not started";

        /// <summary>
        /// The underwater-view section of the configuration file.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            // Enabled stays null until this runs, and LateTick treats a null entry as switched
            // off.
            Enabled = config.Bind(
                "Water",
                "Underwater",
                true,
                new ConfigDescription(
                    "Lets the camera follow your view under plan water (rivers, lakes) and draws the " +
                    "view from inside: the water's colour and murk ([Water] Visibility), the surface from below " +
                    "with the world above seen through it. Off = the game's own behaviour: the camera " +
                    "stays above the water. The sea is unaffected."));
        }

        /// <summary>True while the view is taken over; owned by LateTick.</summary>
        public static bool Active => s_active;

        /// <summary>True while the buffers are attached to the game camera.</summary>
        public static bool EyeInWater => s_attached != null;

        /// <summary>
        /// The per-frame gate: the takeover needs us to be drawing the real water, a usable
        /// shader and the switch, and its hooks are removed the moment any of those stops.
        /// </summary>
        public static void LateTick(bool visible)
        {
            // The checks run in order and the first that applies becomes the status text. A
            // failure outranks every other reason.
            Shader shader = WaterShaderBundle.UnderwaterShader;
            string reason = s_failed ? "off (failed; 'riversandlakes_watershader reload' retries)"
                          : !visible ? "off (debug surface style)"
                          : Enabled == null || !Enabled.Value ? "off (config Water.Underwater = false)"
                          : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                          : shader == null ? "off (no usable 'RiversAndLakes/Underwater' in the shader bundle)"
                          : null;
            s_active = reason == null;
            if (!s_active)
            {
                s_status = reason;
                // Unhook also detaches, so turning off mid-dive removes the buffers and restores
                // culling. The material is kept for the next activation.
                Unhook();
                return;
            }
            // A different shader instance, for example after a bundle reload, releases the old
            // material and buffers. The code below then rebuilds them in this same call. On the
            // first call s_shader is null, so Release runs with nothing to free.
            if (!ReferenceEquals(shader, s_shader))
            {
                Release();
            }
            if (s_material == null)
            {
                s_shader = shader;
                // HideAndDontSave keeps the material out of the hierarchy and out of scene saves,
                // so it lives until Release destroys it.
                s_material = new Material(shader) { name = "riversandlakes_underwater", hideFlags = HideFlags.HideAndDontSave };
            }
            if (!s_hooked)
            {
                // Camera.onPreCull fires for every camera before culling. OnPreCull filters for
                // the game camera itself.
                Camera.onPreCull += OnPreCull;
                s_hooked = true;
            }
            // Reflects the attach state left by the previous OnPreCull, since attaching happens
            // during rendering.
            s_status = s_attached != null ? "on, eye in the water" : "on, eye above the water";
        }

        /// <summary>
        /// Restores the camera and releases the buffers and material.
        /// </summary>
        public static void Release()
        {
            // Unhooking first removes the buffers from the camera before they are released.
            Unhook();
            s_before?.Release();
            s_before = null;
            s_after?.Release();
            s_after = null;
            if (s_material != null)
            {
                UnityEngine.Object.Destroy(s_material);
                s_material = null;
            }
            s_shader = null;
            // Clearing the failure flag lets the next LateTick try again.
            s_failed = false;
        }

        /// <summary>One line for the console diagnostics.</summary>
        public static string Describe()
        {
            // The eye details appear only while the buffers are attached. The plan id is cut to
            // the first 8 of its 36 Guid characters.
            return "underwater: " + s_status
                + (s_eyeIn && s_attached != null
                    ? string.Format(CultureInfo.InvariantCulture,
                        " (eye {0:0.##} m under the surface of {1}, slope ({2:0.###}, {3:0.###}))",
                        s_eyeDepth, s_eyePlan.ToString().Substring(0, 8), s_eyePlane.y, s_eyePlane.z)
                    : "");
        }

        private static void Unhook()
        {
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                s_hooked = false;
            }
            // Detach runs even when not hooked, so a stale attachment or culling change is still
            // undone.
            Detach();
        }

        /// <summary>
        /// Runs for every camera; acts only on the game camera. Under a plan surface the
        /// buffers are recorded and attached; anywhere else they are removed.
        /// </summary>
        private static void OnPreCull(Camera camera)
        {
            GameCamera game = GameCamera.instance;
            // Other cameras return here untouched. The material check covers a frame where Release
            // has already destroyed it.
            if (game == null || !ReferenceEquals(camera, game.m_camera) || s_material == null)
            {
                return;
            }
            try
            {
                Vector3 head = camera.transform.position;
                // Leaving the water detaches within the same frame, before this camera culls.
                if (!TryEyePlane(head, out Vector4 plane, out float level, out Guid plan))
                {
                    Detach();
                    s_eyeIn = false;
                    return;
                }
                // Globals are pushed, the buffers re-recorded with this frame's plane and camera
                // basis, and only then attached.
                PushMedium(head, level, plan);
                Record(camera, plane);
                Attach(camera);
                s_eyeIn = true;
                // Positive when the eye is below the level. It can be down to -EnterMargin while
                // the eye is just above.
                s_eyeDepth = level - head.y;
                s_eyePlane = plane;
                s_eyePlan = plan;
            }
            catch (Exception ex)
            {
                // Any exception turns the view off, and s_failed keeps it off until Release.
                Plugin.Log.LogWarning("[RiversAndLakes] underwater view failed, turned off until the game restarts (logged once): " + ex);
                s_failed = true;
                s_active = false;
                Unhook();
            }
        }

        /// <summary>
        /// The surface over the eye as (level, slope x, slope z, 1). False while the eye is
        /// above the surface by more than the margin, outside any surface, or in the sea.
        /// </summary>
        private static bool TryEyePlane(Vector3 eye, out Vector4 plane, out float level, out Guid plan)
        {
            plane = Vector4.zero;

            // Rejects the eye when no dynamic surface is found, when it is more than EnterMargin
            // above the level, or when the plan is sea. With level 10, an eye at 10.8 counts as in
            // the water and one at 11.2 does not.
            if (!LocalLiquid.TryGetDynamicSurface(eye, EnterMargin, out level, out plan) ||
                eye.y > level + EnterMargin
                || PlanSurfaces.Instance.LiquidOf(plan) == Liquid.Sea)
            {
                return false;
            }

            // Central differences along world x and z, sampled at the surface height beside the
            // eye.
            float slopeX = Slope(new Vector3(eye.x + SlopeStep, level, eye.z), new Vector3(eye.x - SlopeStep, level, eye.z));
            float slopeZ = Slope(new Vector3(eye.x, level, eye.z + SlopeStep), new Vector3(eye.x, level, eye.z - SlopeStep));
            // Packed as (level, slope x, slope z, 1). The off state in s_after and Detach is the
            // all-zero vector.
            plane = new Vector4(level, slopeX, slopeZ, 1f);
            return true;
        }

        /// <summary>d(surface height)/d(axis) between two points, clamped so the shader's ray never folds.</summary>
        private static float Slope(Vector3 ahead, Vector3 behind)
        {
            // When either side has no surface, such as past a bank, the slope falls back to 0 and
            // the plane stays level.
            if (!LocalLiquid.TryGetDynamicSurface(ahead, EnterMargin, out float a, out Guid id) ||
                !LocalLiquid.TryGetDynamicSurface(behind, EnterMargin, out float b, out id))
            {
                return 0f;
            }
            // With SlopeStep 0.5 the divisor is 1 m. Heights 10.3 ahead and 10.0 behind give 0.3,
            // while 11.0 and 10.0 give 1, clamped to 0.5.
            return Mathf.Clamp((a - b) / (2f * SlopeStep), -MaxSlope, MaxSlope);
        }

        /// <summary>
        /// The globals the overlay draws with: the water's extinction and body colour (the
        /// plan's own look unless it follows the defaults), blended by the depth to the ground
        /// under the eye, and lit by the game's directional light and ambient.
        /// </summary>
        private static void PushMedium(Vector3 eye, float level, Guid planId)
        {
            // Decides whether colours and light are converted to linear before blending.
            bool linear = WaveBake.LinearColorSpace;
            Material water = PlanVolumeManager.CustomWaterMaterial;
            // Blueness is clamped to 0..1, or 0 when the optics config is absent.
            float blueness = WaterOptics.DefaultBlueness != null ? Mathf.Clamp01(WaterOptics.DefaultBlueness.Value) : 0f;
            float ashlands = AshlandsTint.OfPlan(planId);
            Color bodyColorIn = BodyColor(water, ColorBottomId, AshlandsColorBottomId, WaterOptics.BlueDeep, blueness, ashlands, linear);
            Color bodyShallowIn = BodyColor(water, ColorBottomShallowId, AshlandsColorBottomShallowId, WaterOptics.BlueShallow, blueness, ashlands, linear);
            // Visibility is clamped to 0.25..40, or fixed at 15 when the optics are off. It
            // becomes metres = 3 / visibility: 15 gives 0.2, 0.25 gives 12 and 40 gives 0.075.
            float visibility = WaterOptics.Enabled ? Mathf.Clamp(WaterOptics.Visibility.Value, 0.25f, 40f) : 15f;

            Float3 body = ToFloat3(bodyColorIn);
            Float3 bodyShallow = ToFloat3(bodyShallowIn);
            float metres = 3f / visibility;
            // A plan whose look is not automatic replaces both colours and the extinction input
            // with its own resolved look.
            PlanDocument document = PlanNetwork.Registry.Find(planId);
            if (document != null)
            {
                if (!document.Look.IsAuto)
                {
                    ResolvedLook look = WaterLookRaster.Resolve(document.Look, linear);
                    body = look.Deep;
                    bodyShallow = look.Shallow;
                    metres = look.Extinction;
                }
            }

            // Ground height under the eye. Without a ZoneSystem it is set 8 m down, which makes
            // depth 1.
            float seabed = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(eye) : level - 8f;
            // Water column scaled to 0..1 over 8 m. Level 10 over ground 6 gives 0.5, and ground
            // above the level gives 0.
            float depth = Mathf.Clamp01((level - seabed) / 8f);
            float depthTint = WaterOptics.DepthTint != null ? Mathf.Clamp(WaterOptics.DepthTint.Value, 0f, 2f) : 1f;
            Float3 sigma = UnderwaterOptics.Extinction(metres, body, depthTint);
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Float3 light = Float3.Zero;
            Float3 direction = Float3.UnitY;
            if (sun != null && sun.isActiveAndEnabled)
            {
                // Brings the sun into the working colour space. Gamma uses colour times intensity.
                // Linear with linear intensity converts only the colour. Otherwise the whole
                // product is converted.
                light = ToFloat3(!linear ? sun.color * sun.intensity
                    : GraphicsSettings.lightsUseLinearIntensity ? sun.color.linear * sun.intensity
                    : (sun.color * sun.intensity).linear);
                // The light shines along its forward axis, so the direction toward the sun is its
                // negation. With no active sun the light is zero and the direction points straight
                // up.
                Vector3 toSun = -sun.transform.forward;
                direction = new Float3(toSun.x, toSun.y, toSun.z);
            }
            Color ambient = RenderSettings.ambientLight;
            UnderwaterMedium medium = UnderwaterOptics.Medium(
                UnderwaterOptics.Albedo(bodyShallow, body, depth),
                sigma, ToFloat3(linear ? ambient.linear : ambient), light, direction);
            // ToVector writes 0 into w of each global.
            Shader.SetGlobalVector(SigmaId, ToVector(medium.Sigma));
            Shader.SetGlobalVector(AmbientId, ToVector(medium.Ambient));
            Shader.SetGlobalVector(SunId, ToVector(medium.Sun));
            Shader.SetGlobalVector(ShareId, ToVector(medium.SunShare));
            Shader.SetGlobalVector(SunDirId, ToVector(medium.SunDirection));
        }

        /// <summary>The active water material's colour, or the fixed piece the water opens with.</summary>
        private static Color BodyColor(Material water, int id, int ashlandsId, Color blue, float blueness, float ashlands, bool linear)
        {
            // A material without the slot falls back to the fixed blue. A missing ashlands slot
            // falls back to the ordinary colour, so the ashlands weight then changes nothing.
            Color colour = water != null && water.HasProperty(id) ? water.GetColor(id) : blue;
            Color hot = water != null && water.HasProperty(ashlandsId) ? water.GetColor(ashlandsId) : colour;
            // All three colours are converted before blending, so the lerps run in the working
            // space.
            if (linear)
            {
                colour = colour.linear;
                hot = hot.linear;
                blue = blue.linear;
            }
            // Blueness pulls the colour toward the fixed blue, then the ashlands weight pulls that
            // toward the hot colour. Blueness 0.5 and ashlands 0 give the midpoint of colour and
            // blue.
            return Color.Lerp(Color.Lerp(colour, blue, blueness), hot, ashlands);
        }

        /// <summary>
        /// (Re)records the buffers for this camera: the first sets the plane, snapshots the
        /// scene and draws the view; the second clears the plane and releases the snapshot.
        /// </summary>
        private static void Record(Camera camera, Vector4 plane)
        {
            // Both buffers are created once. s_after's contents never change, so it is recorded
            // only here, while s_before is cleared and re-recorded every frame.
            if (s_before == null)
            {
                s_before = new CommandBuffer { name = "RiversAndLakes underwater: medium" };
                s_after = new CommandBuffer { name = "RiversAndLakes underwater: off" };
                s_after.SetGlobalVector(PlaneId, Vector4.zero);
                s_after.ReleaseTemporaryRT(SceneId);
            }
            Transform eye = camera.transform;
            // Scaling right by tan(half fov) times aspect and up by tan(half fov) lets forward +
            // u·right + v·up, for u and v in -1..1, reach the screen edges. A 60° field of view
            // gives tan 30° ≈ 0.577.
            float halfFov = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float tan = Mathf.Tan(halfFov);
            // Clamped to 1 so the reciprocals in _WwUwSize cannot divide by zero.
            int width = Math.Max(camera.pixelWidth, 1);
            int height = Math.Max(camera.pixelHeight, 1);
            // These vectors are set on the material directly, not recorded into the buffer, so
            // they hold whatever was last set when the buffer executes.
            s_material.SetVector(RightId, eye.right * (tan * camera.aspect));
            s_material.SetVector(UpId, eye.up * tan);
            s_material.SetVector(ForwardId, (Vector4)eye.forward);
            s_material.SetVector(SizeId, new Vector4(width, height, 1f / width, 1f / height));

            s_before.Clear();
            s_before.SetGlobalVector(PlaneId, plane);
            // Width and height of -1 make the temporary target camera-sized, with no depth, point
            // filtering, and HDR only when the camera allows it.
            s_before.GetTemporaryRT(SceneId, -1, -1, 0, FilterMode.Point,
                camera.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            // Pass 0 draws with the camera target bound as the source into the snapshot. Pass 1
            // then draws onto the camera target, three procedural vertices at a time.
            s_before.SetGlobalTexture(SourceId, BuiltinRenderTextureType.CameraTarget);
            s_before.SetRenderTarget(SceneId);
            s_before.DrawProcedural(Matrix4x4.identity, s_material, 0, MeshTopology.Triangles, 3);
            s_before.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            s_before.DrawProcedural(Matrix4x4.identity, s_material, 1, MeshTopology.Triangles, 3);
        }

        /// <summary>Hooks the buffers to the camera around the forward alpha pass.</summary>
        private static void Attach(Camera camera)
        {
            // The same buffer objects are re-recorded in place, so they are added only when the
            // camera changes, otherwise they would pile up on the camera every frame.
            if (!ReferenceEquals(s_attached, camera))
            {
                Detach();
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, s_before);
                camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, s_after);
                s_attached = camera;
            }
            // Culling is switched off every frame in the water, so the water materials also draw
            // faces seen from below.
            SetCull(CullOff);
            s_cullOff = true;
        }

        /// <summary>Removes the buffers and puts the plane and culling back.</summary>
        private static void Detach()
        {
            if (s_attached != null)
            {
                // s_after will not run again once removed, so the plane global is zeroed here
                // instead.
                s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, s_before);
                s_attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, s_after);
                Shader.SetGlobalVector(PlaneId, Vector4.zero);
            }
            s_attached = null;
            if (s_cullOff)
            {
                SetCull(CullBack);
                s_cullOff = false;
            }
        }

        /// <summary>_WwCull on the custom water materials.</summary>
        private static void SetCull(float value)
        {
            // Either material may be missing, and each is set independently.
            Material sheet = PlanVolumeManager.CustomWaterMaterial;
            Material tess = PlanVolumeManager.CustomTessMaterial;
            if (sheet != null)
            {
                sheet.SetFloat(CullId, value);
            }
            if (tess != null)
            {
                tess.SetFloat(CullId, value);
            }
        }

        private static Float3 ToFloat3(Color c) => new Float3(c.r, c.g, c.b);
        private static Vector4 ToVector(Float3 v) => new Vector4(v.X, v.Y, v.Z, 0f);
    }

    /// <summary>
    /// The particle effects for the waterfalls: a mist plume and a spray fan at the landing
    /// line of each fall, or at each impact point, scaled to the drop, the width and a
    /// per-fall mist amount. Lava falls get none.
    /// </summary>
    internal static class WaterfallEffects
    {
        /// <summary>
        /// Roots of every spawned effect. Destroyed ones compare equal to null through Unity's
        /// overload and are pruned before each use.
        /// </summary>
        private static readonly HashSet<GameObject> s_live = new HashSet<GameObject>();
        internal static readonly int WaterLevelProperty = Shader.PropertyToID("_WaterLevel");
        /// <summary>
        /// Remembered so roots spawned later start with the current visibility.
        /// </summary>
        private static bool s_visible = true;

        /// <summary>Builds the spray/mist for one fall under the given parent; null when it is too small or the shaders are unavailable.</summary>
        public static GameObject Spawn(Transform parent, FallEmitter fall, float mist = 1f)
        {
            // Uses the fall's own foot and half width as the landing.
            return Spawn(parent, fall, fall.Foot, fall.HalfWidth, mist);
        }

        /// <summary>
        /// As Spawn, placed at the given landing point and half width.
        /// </summary>
        public static GameObject Spawn(Transform parent, FallEmitter fall, Float3 landing, float landingHalfWidth, float mist = 1f)
        {
            // Falls under 1.5 m of drop and lava falls get nothing. The !(mist > 0) form also
            // rejects a NaN mist.
            if (fall.Drop < 1.5f || !(mist > 0f) || IsLavaFall(fall))
            {
                return null;
            }
            Material material = WaterShaderBundle.AcquireMistMaterial();
            if (material == null)
            {
                return null;
            }
            // Only the horizontal direction is kept. A near-vertical direction falls back to world
            // forward. LookRotation makes local z point downstream, which the emitters' offsets
            // and velocities rely on.
            Vector3 forward = new Vector3(fall.Direction.X, 0f, fall.Direction.Z);
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            GameObject root = new GameObject("waterfall_fx");
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(
                new Vector3(landing.X, landing.Y, landing.Z),
                Quaternion.LookRotation(forward, Vector3.up));

            // Width is at least 1 m, so a half width of 0.3 still gives 1.
            float width = Mathf.Max(1f, landingHalfWidth * 2f);
            float drop = Mathf.Max(0f, fall.Drop);
            // One property block, carrying the pool level, is shared by every renderer under this
            // root.
            var block = new MaterialPropertyBlock();
            block.SetFloat(WaterLevelProperty, fall.PoolLevel);
            AddMist(root.transform, material, block, width, drop, mist);
            AddSpray(root.transform, material, block, width, drop, mist);
            s_live.RemoveWhere(go => go == null);
            s_live.Add(root);
            root.SetActive(s_visible);
            return root;
        }

        /// <summary>
        /// Splash at each impact point (x, y, z, speed): a spray fan, and mist where the
        /// drop implied by the speed is high enough.
        /// </summary>
        public static GameObject SpawnImpacts(Transform parent, FallEmitter fall, List<Float4> impacts, float mist = 1f)
        {
            // Gated like Spawn, plus an empty or null impact list.
            if (impacts == null || impacts.Count == 0 || !(mist > 0f) || fall.Drop < 1.5f || IsLavaFall(fall))
            {
                return null;
            }
            Material material = WaterShaderBundle.AcquireMistMaterial();
            if (material == null)
            {
                return null;
            }
            var root = new GameObject("waterfall_impacts");
            root.transform.SetParent(parent, false);
            var block = new MaterialPropertyBlock();
            block.SetFloat(WaterLevelProperty, fall.PoolLevel);
            foreach (Float4 impact in impacts)
            {
                var at = new GameObject("impact");
                at.transform.SetParent(root.transform, false);
                at.transform.SetPositionAndRotation(new Vector3(impact.X, impact.Y, impact.Z), Quaternion.identity);
                // Drop recovered from speed as v²/(2·9.81). A speed of 10 gives 100 / 19.62 ≈ 5.1
                // m.
                float drop = impact.W * impact.W / 19.62f;
                // Each impact gets a 1 m wide spray at half the mist.
                AddSpray(at.transform, material, block, 1f, drop, mist * 0.5f);
                // MistAmount exceeds 0.2 above 2.8 m of drop, that is above about 7.4 m/s of
                // impact speed.
                if (MistAmount(drop) > 0.2f)
                {
                    AddMist(at.transform, material, block, 1.2f, drop, mist * 0.35f);
                }
            }
            s_live.RemoveWhere(go => go == null);
            s_live.Add(root);
            root.SetActive(s_visible);
            return root;
        }

        /// <summary>
        /// True when the lip sits on a lava surface.
        /// </summary>
        internal static bool IsLavaFall(FallEmitter fall)
        {
            // PlanLava.Any is checked first so falls skip the surface query when no lava exists.
            return PlanLava.Any && PlanLava.OnSurface(new Vector3(fall.Lip.X, fall.Lip.Y, fall.Lip.Z), 1f);
        }

        public static void SetVisible(bool visible)
        {
            // Stored first so later spawns match, then applied to every live root.
            s_visible = visible;
            s_live.RemoveWhere(go => go == null);
            foreach (GameObject go in s_live)
            {
                go.SetActive(visible);
            }
        }

        /// <summary>
        /// A drop of 5.5 m gives 0.5.
        /// </summary>
        private static float MistAmount(float drop)
        {
            // No plume below 1 m of drop; a full one from 10 m up.
            return Mathf.Clamp01((drop - 1f) / 9f);
        }

        private static void AddMist(Transform parent, Material material, MaterialPropertyBlock block,
            float width, float drop, float mist)
        {
            ParticleSystem ps = CreateSystem(parent, "mist", new Vector3(0f, 0.25f, 0.4f));
            // Ranges from 0.9 (drops up to about 1.25 m) to 1.6 (10 m and up), and scales the
            // start size.
            float speed = Mathf.Clamp(0.8f + drop * 0.08f, 0.9f, 1.6f);
            float amount = MistAmount(drop);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 5f;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f * speed, 1.6f * speed);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(1f, 1f, 1f, 1f);
            main.gravityModifier = -0.03f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // 90 particles at mist up to 1, growing with mist above that.
            main.maxParticles = Mathf.CeilToInt(90f * Mathf.Max(1f, mist));

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            // Width 4 m and amount 0.5 give 4 × 1.35 = 5.4 per second before clamping to 3..30 and
            // scaling by mist.
            emission.rateOverTime = Mathf.Clamp(width * Mathf.Lerp(0.5f, 2.2f, amount), 3f, 30f) * mist;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box spans 90 % of the width across local x, the fall's cross direction.
            shape.scale = new Vector3(width * 0.9f, 0.3f, 0.8f);

            // Local velocities carry the mist up and downstream along the root's z.
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);

            // Soft air drag.
            ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            drag.drag = 0.8f;
            drag.multiplyDragByParticleSize = false;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each puff grows from half to 1.6 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 1.6f));

            // Gentle billboard spin so the round puffs stop reading as cards.
            ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);

            // Alpha in, slow dissipate, peaking at 0.12 for the biggest drops.
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            // Peak alpha runs from 0.07 to 0.12 with the mist amount, and is held at 60 % of the
            // peak.
            float peak = Mathf.Lerp(0.07f, 0.12f, amount);
            color.color = new ParticleSystem.MinMaxGradient(Fade(peak, peak * 0.6f));

            // Billboards with no velocity stretching.
            ConfigureRenderer(ps, material, block, ParticleSystemRenderMode.Billboard, 0f);
            ps.Play();
        }

        private static void AddSpray(Transform parent, Material material, MaterialPropertyBlock block,
            float width, float drop, float mist)
        {
            ParticleSystem ps = CreateSystem(parent, "spray", new Vector3(0f, 0.05f, 0.2f));
            // Force is the square root of drop/4, clamped to 0.6..1.8. A drop of 4 gives 1, a drop
            // of 16 gives 2 clamped to 1.8, and a drop of 1.5 gives about 0.61.
            float force = Mathf.Clamp(Mathf.Sqrt(drop / 4f), 0.6f, 1.8f);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 2f;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f * force, 4.5f * force);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.2f);
            main.startColor = new Color(1f, 1f, 1f, 1f);
            // Full gravity makes the droplets arc back down.
            main.gravityModifier = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = Mathf.CeilToInt(120f * Mathf.Max(1f, mist));

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            // Width 2 and force 1 give 8 per second, clamped to 6..60 and then scaled by mist.
            emission.rateOverTime = Mathf.Clamp(width * 4f * force, 6f, 60f) * mist;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 28f;
            shape.radius = width * 0.5f;
            shape.radiusThickness = 1f;
            // A cone emits along its local z. Turning it -90° about x points it up, so the fan
            // rises around the landing.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.4f));

            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(Fade(0.45f, 0.3f));

            // Stretched along motion by 0.06 of the velocity.
            ConfigureRenderer(ps, material, block, ParticleSystemRenderMode.Stretch, 0.06f);
            ps.Play();
        }

        internal static ParticleSystem CreateSystem(Transform parent, string name, Vector3 localPosition)
        {
            // Each system lives on its own child at a local offset from the root or impact.
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = localPosition;
            host.transform.localRotation = Quaternion.identity;
            var ps = host.AddComponent<ParticleSystem>();
            // Stop before the look is configured, so the default emission does not play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }

        internal static void ConfigureRenderer(ParticleSystem system, Material material,
            MaterialPropertyBlock block, ParticleSystemRenderMode mode, float velocityScale)
        {
            // Every system here is configured with the same material and property block, differing
            // only in mode and stretch.
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.SetPropertyBlock(block);
            renderer.renderMode = mode;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = 1f;
            // Caps each particle at a quarter of the viewport.
            renderer.maxParticleSize = 0.25f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.alignment = ParticleSystemRenderSpace.View;
            // The renderer feeds exactly these four streams to the material.
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.StableRandomX,
            });
        }

        /// <summary>
        /// White throughout. Alpha rises from 0 to the peak by 15 % of the life, eases to the hold
        /// value by 60 %, and fades to 0 at the end.
        /// </summary>
        internal static Gradient Fade(float peak, float hold)
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(peak, 0.15f),
                    new GradientAlphaKey(hold, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            return gradient;
        }
    }
}
