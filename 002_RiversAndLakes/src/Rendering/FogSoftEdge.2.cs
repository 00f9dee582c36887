/*
 * Gives the weather's fog particles a soft fade in front of plan water by handing them a depth
 * texture of their own. LateTick runs Tick each frame. Tick checks the preconditions, builds the
 * copy material, collects the fog renderers and hooks Camera.onPreCull. If any check fails, Off
 * tears everything down. In the game camera's pre-cull, Prepare sizes the depth texture and Record
 * refills a command buffer that copies scene depth and draws the visible water surfaces' depth
 * passes into it. Bind points each fog renderer's property block at that texture with a widened
 * fade, and any exception goes to Fail, which releases everything and keeps the feature off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RiversAndLakes.Rendering
{
    // The weather's fog particles fade against a depth texture of their own: a fullscreen copy
    // of the scene depth, with the plan water surfaces (rivers, lakes) drawn into it through
    // each surface shader's depth pass, so the fog thins out in front of the water instead of
    // ending on it in a hard line.
    internal static class FogSoftEdge
    {
        /// <summary>
        /// Fade depth in metres, from 0 to 30. Tick switches the feature off at 0 or less, and
        /// Prepare reads it again when it binds a new depth texture.
        /// </summary>
        internal static ConfigEntry<float> Softness;

        private static readonly int CameraDepthId = Shader.PropertyToID("_CameraDepthTexture");
        private static readonly int InvFadeId = Shader.PropertyToID("_InvFade");
        private static readonly int ZFadeDistanceId = Shader.PropertyToID("_ZFadeDistance");
        private static readonly int SkyMaskId = Shader.PropertyToID("_SkyMask");

        private const string DepthPassName = "WWDEPTH";
        /// <summary>
        /// Index of the pass Record draws with the copy material for the scene depth copy into
        /// s_depth.
        /// </summary>
        private const int CopyPass = 2;
        private const string LuxShaderPrefix = "Lux Lit Particles";
        private const string LitShaderName = "Custom/LitParticles";

        private static bool s_hooked;
        /// <summary>
        /// Set only by Fail, and LateTick does no work while it is set. Release clears it.
        /// </summary>
        private static bool s_failed;
        private static string s_status = "not started";

        private static Material s_material;
        private static Shader s_shader;
        private static CommandBuffer s_buffer;
        private static Camera s_attached;
        private static RenderTexture s_depth;

        // The weather's fog renderers, with the fade each one's material carries and whether its
        // shader is a "Lux Lit Particles" one (_InvFade) or "Custom/LitParticles" (_ZFadeDistance).
        private static readonly List<ParticleSystemRenderer> s_fog = new List<ParticleSystemRenderer>();
        /// <summary>
        /// Parallel to s_fog, index for index: s_fogFade holds the fade read from the shared
        /// material at collection, and s_fogLux records which property it came from. Unbind clears
        /// all three lists together.
        /// </summary>
        private static readonly List<float> s_fogFade = new List<float>();
        private static readonly List<bool> s_fogLux = new List<bool>();
        /// <summary>
        /// Number of water surfaces whose depth pass the last Record drew; used only in the status
        /// text.
        /// </summary>
        private static int s_drawn;
        /// <summary>
        /// Lux entries in s_fog. Every other entry is Custom/LitParticles.
        /// </summary>
        private static int s_fogLuxCount;

        private static readonly List<MeshRenderer> s_surfaces = new List<MeshRenderer>();
        private static readonly List<ParticleSystemRenderer> s_scratch = new List<ParticleSystemRenderer>();
        /// <summary>
        /// The environment manager and environment count the fog list was built from. CollectFog
        /// rebuilds when either differs, and Unbind resets both, which forces a rebuild.
        /// </summary>
        private static EnvMan s_fogOwner;
        private static int s_fogEnvironments;
        /// <summary>
        /// The depth texture and softness last written into the fog renderers' property blocks.
        /// Tick rebinds when either differs from the current one, and a non-null s_boundDepth tells
        /// Unbind there are blocks to clear.
        /// </summary>
        private static RenderTexture s_boundDepth;
        private static float s_boundSoftness;
        private static MaterialPropertyBlock s_block;
        /// <summary>
        /// One-entry cache for DepthPass: the last shader looked at and the index of its depth
        /// pass, which is -1 when it has none.
        /// </summary>
        private static Shader s_passShader;
        private static int s_passIndex = -1;

        public static void BindConfig(ConfigFile config)
        {
            Softness = config.Bind("Water", "FogSoftness", 6f, new ConfigDescription(
                "How softly the weather's fog fades where it meets plan water (rivers, lakes) and the" +
                " ground: the depth (m) over which a fog cloud thins out in front of what lies" +
                " behind it; a cloud whose own fade is longer keeps it. 0 = the game's own fade" +
                " (1.5 m for mist, 1-30 m for rain fog and drifts, and none against plan water:" +
                " fog ends on it in a hard line). Mist fades only with the game's Soft particles" +
                " setting on.",
                new AcceptableValueRange<float>(0f, 30f)));
        }

        public static void LateTick(bool visible)
        {
            // Once Fail has run, nothing happens again until Release clears s_failed.
            if (s_failed) return;
            try
            {
                Tick(visible);
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        public static void Release()
        {
            // Does what Off does, then also drops the command buffer and copy material and clears
            // s_failed, so a later LateTick starts from nothing.
            Off();
            s_buffer?.Release();
            s_buffer = null;
            if (s_material != null) { Object.Destroy(s_material); s_material = null; }
            s_shader = null;
            s_failed = false;
        }

        public static string Describe()
        {
            return "fog soft edge: " + s_status;
        }

        private static void Tick(bool visible)
        {
            var shader = WaterShaderBundle.UnderwaterShader;
            var softness = Softness != null ? Softness.Value : 0f;
            // The checks run in order and the first failing one names the status. Any of them
            // switches everything off through Off, which unhooks, unbinds and frees the depth
            // texture.
            string state = !visible
                ? "off (debug surface style)"
                : softness <= 0f ? "off (config Water.FogSoftness = 0)"
                : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                : shader == null ? "off (no usable 'RiversAndLakes/Underwater' in the shader bundle)"
                : EnvMan.instance == null ? "off (no EnvMan)"
                : null;
            if (state != null)
            {
                s_status = state;
                Off();
                return;
            }

            // When the bundle hands out a different shader, the old material is destroyed and a
            // new one is built from that shader.
            if (shader != s_shader && s_material != null) { Object.Destroy(s_material); s_material = null; }
            if (s_material == null)
            {
                s_shader = shader;
                s_material = new Material(shader)
                {
                    name = "riversandlakes_fog_depth",
                    hideFlags = HideFlags.DontSave
                };
            }

            CollectFog(EnvMan.instance);

            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                s_hooked = true;
            }

            // Before the first pre-cull, s_depth is null and nothing is bound. After that, a
            // replaced texture or a changed softness rewrites every fog renderer's block.
            if (s_depth != null && (s_depth != s_boundDepth || softness != s_boundSoftness))
                Bind(softness);

            // Value {3} is the Custom/LitParticles count, the fog total less the Lux ones. The
            // note after {1} appears only while QualitySettings.softParticles is off.
            s_status = string.Format(CultureInfo.InvariantCulture,
                "on, {0} fog renderer(s) ({1} Lux Lit Particles{2}, {3} Custom/LitParticles) fading over {4:0.#} m," +
                " {5} water surface(s) in the depth{6}",
                s_fog.Count, s_fogLuxCount,
                QualitySettings.softParticles ? "" : ": no fade at all, the game's Soft particles setting is off",
                s_fog.Count - s_fogLuxCount, softness,
                s_drawn, s_depth != null ? string.Format(" ({0}x{1})", s_depth.width, s_depth.height) : " (no camera yet)");
        }

        // The fog renderers are collected from the environments' particle systems once, and again
        // whenever the environment manager or its environment count changes.
        private static void CollectFog(EnvMan env)
        {
            var environments = env.m_environments;
            var count = environments != null ? environments.Count : 0;
            // With the same manager and the same environment count, the list from last time is
            // kept as it is.
            if (env == s_fogOwner && count == s_fogEnvironments) return;
            // Clears the old renderers' blocks and the parallel lists before the rebuild.
            Unbind();

            s_fogOwner = env;
            s_fogEnvironments = count;
            for (int i = 0; i < s_fogEnvironments; i++)
            {
                var systems = environments[i]?.m_psystems;
                if (systems == null) continue;
                foreach (var system in systems)
                {
                    if (system == null) continue;
                    s_scratch.Clear();
                    // Passing true includes renderers on inactive children. s_scratch is reused
                    // for every system.
                    system.GetComponentsInChildren<ParticleSystemRenderer>(true, s_scratch);
                    foreach (var renderer in s_scratch)
                    {
                        var material = renderer.sharedMaterial;
                        var name = material != null && material.shader != null ? material.shader.name : null;
                        if (name == null) continue;
                        // A renderer reached through more than one environment is listed only
                        // once, which keeps the three lists in step.
                        if (s_fog.Contains(renderer)) continue;
                        // The Lux kind is matched by shader-name prefix and the Custom kind by
                        // exact name. Either kind also needs its fade property on the material, or
                        // the renderer is skipped.
                        if (name.StartsWith(LuxShaderPrefix, StringComparison.Ordinal) && material.HasProperty(InvFadeId))
                        {
                            s_fog.Add(renderer);
                            s_fogFade.Add(material.GetFloat(InvFadeId));
                            s_fogLux.Add(true);
                            s_fogLuxCount++;
                        }
                        else if (name == LitShaderName && material.HasProperty(ZFadeDistanceId))
                        {
                            // Sky-masked materials are left alone.
                            if (material.HasProperty(SkyMaskId) && material.GetFloat(SkyMaskId) > 0.5f) continue;
                            s_fog.Add(renderer);
                            s_fogFade.Add(material.GetFloat(ZFadeDistanceId));
                            s_fogLux.Add(false);
                        }
                    }
                }
            }
            s_scratch.Clear();
        }

        private static void Bind(float softness)
        {
            // One block serves every renderer. GetPropertyBlock loads each renderer's existing
            // overrides first, so only the depth texture and the fade change.
            s_block = s_block ?? new MaterialPropertyBlock();
            for (int i = 0; i < s_fog.Count; i++)
            {
                var renderer = s_fog[i];
                if (renderer == null) continue;
                renderer.GetPropertyBlock(s_block);
                s_block.SetTexture(CameraDepthId, s_depth);
                // _InvFade is an inverse distance, so Min keeps the longer fade: with softness 6,
                // the value 1/6 ≈ 0.167 replaces an own 0.5 (2 m), while an own 0.1 (10 m) stays.
                // A softness of 0 gives infinity, and Min then keeps the material's value.
                // _ZFadeDistance is in metres, so Max keeps the longer: 1.5 becomes 6, and 10
                // stays 10.
                if (s_fogLux[i])
                    s_block.SetFloat(InvFadeId, Mathf.Min(s_fogFade[i], 1f / softness));
                else
                    s_block.SetFloat(ZFadeDistanceId, Mathf.Max(s_fogFade[i], softness));
                renderer.SetPropertyBlock(s_block);
            }
            // Recorded so Tick can tell when a rebind is due and Unbind knows blocks were set.
            s_boundDepth = s_depth;
            s_boundSoftness = softness;
        }

        private static void Unbind()
        {
            if (s_boundDepth != null)
            {
                // SetPropertyBlock(null) drops every per-renderer override, not only the two this
                // class sets.
                foreach (var renderer in s_fog)
                    if (renderer != null) renderer.SetPropertyBlock(null);
            }
            s_boundDepth = null;
            // With the list and the owner emptied, the next Tick's CollectFog gathers the
            // renderers again.
            s_fog.Clear();
            s_fogFade.Clear();
            s_fogLux.Clear();
            s_fogLuxCount = 0;
            s_fogOwner = null;
            s_fogEnvironments = 0;
        }

        private static void OnPreCull(Camera camera)
        {
            var game = GameCamera.instance;
            // Only the game camera gets the depth render, and only once Tick has built the copy
            // material.
            if (game == null || camera != game.m_camera || s_material == null) return;
            try
            {
                // The texture must exist before Record targets it. The buffer is re-recorded on
                // every pre-cull so that the visible water surfaces stay current.
                Prepare(camera);
                Record();
                // The buffer is attached once per camera and stays attached; a different game
                // camera first detaches it from the old one. BeforeForwardAlpha comes after opaque
                // drawing and before the transparent stage, where the fog particles sample the
                // texture.
                if (s_attached != camera)
                {
                    Detach();
                    camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, s_buffer);
                    s_attached = camera;
                }
            }
            catch (Exception error) { Fail(error); }
        }

        // Recreates the depth texture when the camera's pixel size changes.
        private static void Prepare(Camera camera)
        {
            // The size is clamped to 1 so a zero-size camera still gets a valid texture. A texture
            // of the same size is kept; any other is freed and replaced.
            var width = Math.Max(camera.pixelWidth, 1);
            var height = Math.Max(camera.pixelHeight, 1);
            if (s_depth != null && s_depth.width == width && s_depth.height == height) return;
            FreeDepth();
            s_depth = new RenderTexture(width, height, 24, RenderTextureFormat.Depth)
            {
                name = "RiversAndLakes: fog depth",
                hideFlags = HideFlags.DontSave,
                filterMode = FilterMode.Point
            };
            s_depth.Create();
            // If FreeDepth unbound the old texture, the fog list is empty here and this binds
            // nothing. The next Tick's CollectFog then gathers the renderers again and binds them
            // to the new texture.
            Bind(Softness.Value);
        }

        private static void Record()
        {
            if (s_buffer == null)
                s_buffer = new CommandBuffer { name = "RiversAndLakes: fog depth" };
            // The copy comes first, so the water depth drawn after it lands on top of the scene
            // depth. The target returns to the camera at the end.
            var buffer = s_buffer; buffer.Clear();
            buffer.SetRenderTarget(s_depth);
            // One procedural triangle of three vertices with no mesh, drawn with the copy pass
            // into s_depth.
            buffer.DrawProcedural(Matrix4x4.identity, s_material, CopyPass, MeshTopology.Triangles, 3);

            s_surfaces.Clear();
            PlanVolumeManager.CollectVisibleWaterSurfaces(s_surfaces);
            s_drawn = 0;
            foreach (var surface in s_surfaces)
            {
                var material = surface.sharedMaterial;
                // Surfaces whose shader has no WWDEPTH pass are left out of the depth and are not
                // counted.
                var index = DepthPass(material);
                if (index >= 0)
                {
                    buffer.DrawRenderer(surface, material, 0, index);
                    s_drawn++;
                }
            }
            s_surfaces.Clear();
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        private static int DepthPass(Material material)
        {
            Shader shader = material != null ? material.shader : null;
            if (shader == null)
                return -1;
            // The cast to object makes this a plain reference test rather than Unity's overloaded
            // equality. A run of surfaces sharing one shader costs a single FindPass.
            if ((object)shader != s_passShader)
            {
                s_passShader = shader;
                s_passIndex = material.FindPass(DepthPassName);
            }
            return s_passIndex;
        }

        private static void Detach()
        {
            if (s_attached != null)
                s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, s_buffer);
            s_attached = null;
        }

        private static void Off()
        {
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                s_hooked = false;
            }
            Detach();
            Unbind();
            FreeDepth();
            s_drawn = 0;
        }

        private static void FreeDepth()
        {
            if (s_depth != null)
            {
                // Fog renderers that still point at this texture are unbound first, so none keeps
                // a destroyed texture.
                if (s_depth == s_boundDepth) Unbind();
                s_depth.Release();
                Object.Destroy(s_depth);
                s_depth = null;
            }
        }

        private static void Fail(Exception error)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] fog soft edge failed, turned off until the game restarts (logged once): {error}");
            // Release clears s_failed, so the flag is set after it. The message stays in the
            // status for Describe.
            Release();
            s_failed = true;
            s_status = "failed: " + error.Message;
        }
    }
}
