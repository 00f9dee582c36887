/*
 * Each frame LateTick runs Tick, which either tears the effect down and records why in s_status,
 * or makes sure a depth material from the underwater shader exists, gathers the fog renderers of
 * the current EnvMan and installs a pre-cull hook. On the game camera's pre-cull, Prepare sizes a
 * depth texture to the camera and rebinds the fog blocks to it. Record then refills a command
 * buffer that draws a full-target pass and then each visible water surface's depth pass into that
 * texture; the buffer runs before forward alpha. Any exception goes to Fail, which releases
 * everything and stops further ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering;

/// <summary>
/// Depth-softens the weather's fog where it meets plan water.
///
/// Before the game camera culls, the visible water surfaces are drawn into a depth
/// texture of their own, and the fog particle renderers get a property block that
/// points their depth fade at it, with the fade stretched to at least the configured
/// distance: Lux Lit Particles through _InvFade, Custom/LitParticles through
/// _ZFadeDistance. Custom/LitParticles renderers with the sky mask on are left alone.
/// </summary>
internal static class FogSoftEdge
{
    /// <summary>
    /// Pass looked up by name in each water surface's material; surfaces whose shader has no such
    /// pass are left out of the depth texture.
    /// </summary>
    private const string DepthPassName = "WWDEPTH";
    /// <summary>
    /// Pass of s_material drawn as one procedural triangle of three vertices at the start of every
    /// recording, before any water surface is drawn on top.
    /// </summary>
    private const int CopyPass = 2;
    private const string LuxShaderPrefix = "Lux Lit Particles";
    private const string LitShaderName = "Custom/LitParticles";

    /// <summary>
    /// Fog blocks override this texture with s_depth, so the fog's own depth fade samples the
    /// texture that holds the water surfaces.
    /// </summary>
    private static readonly int CameraDepthId = Shader.PropertyToID("_CameraDepthTexture");
    private static readonly int InvFadeId = Shader.PropertyToID("_InvFade");
    private static readonly int ZFadeDistanceId = Shader.PropertyToID("_ZFadeDistance");
    private static readonly int SkyMaskId = Shader.PropertyToID("_SkyMask");
    private static string s_status = "not started";

    /// <summary>
    /// The depth (metres) over which a fog cloud thins out in front of what lies
    /// behind it; a cloud whose own fade is longer keeps it. 0 turns the effect off.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<float> Softness;

    /// <summary>
    /// s_fog, s_fogFade and s_fogLux are parallel: entry i of each describes the same renderer,
    /// with its material's original fade value and which property that value came from, so they are
    /// filled and cleared together.
    /// </summary>
    private static readonly List<ParticleSystemRenderer> s_fog = new List<ParticleSystemRenderer>();
    private static readonly List<float> s_fogFade = new List<float>();
    private static readonly List<bool> s_fogLux = new List<bool>();
    private static readonly List<MeshRenderer> s_surfaces = new List<MeshRenderer>();
    private static readonly List<ParticleSystemRenderer> s_scratch = new List<ParticleSystemRenderer>();
    /// <summary>
    /// -1 when the cached shader has no depth pass; valid only together with s_passShader.
    /// </summary>
    private static int s_passIndex = -1;
    private static bool s_hooked;
    private static bool s_failed;
    private static Material s_material;
    private static Shader s_shader;
    private static CommandBuffer s_buffer;
    private static Camera s_attached;
    private static RenderTexture s_depth;
    /// <summary>
    /// Count of surfaces drawn in the last recording, shown in the status only.
    /// </summary>
    private static int s_drawn;
    private static int s_fogLuxCount;

    // The fog renderers are collected once per EnvMan and environment count; their
    // blocks are rebound when the depth texture or the softness changes.
    private static EnvMan s_fogOwner;
    /// <summary>
    /// A change in the environment count alone is enough to make CollectFog gather the renderers
    /// again.
    /// </summary>
    private static int s_fogEnvironments;
    /// <summary>
    /// Null means no fog renderer currently carries our block; Unbind checks it before clearing
    /// blocks.
    /// </summary>
    private static RenderTexture s_boundDepth;
    private static float s_boundSoftness;
    private static MaterialPropertyBlock s_block;

    /// <summary>Shader the cached pass index belongs to (reassigned wholesale).</summary>
    private static Shader s_passShader;

    public static void BindConfig(ConfigFile config)
    {
        // Default 6 m, limited to 0-30 m; 0 makes Tick switch the whole effect off.
        Softness = config.Bind("Water", "FogSoftness", 6f, new ConfigDescription(
            "How softly the weather's fog fades where it meets plan water " +
            "(rivers, lakes) and the ground: the depth (m) over which a fog cloud " +
            "thins out in front of what lies behind it; a cloud whose own fade is " +
            "longer keeps it. 0 = the game's own fade (1.5 m for mist, 1-30 m for " +
            "rain fog and drifts, and none against plan water: fog ends on it in a " +
            "hard line). Mist fades only with the game's Soft particles setting " +
            "on.", new AcceptableValueRange<float>(0f, 30f)));
    }

    /// <summary>
    /// Called once a frame; after an error the effect stays off until the game restarts.
    /// </summary>
    public static void LateTick(bool visible)
    {
        // Set by Fail; only Release clears it again.
        if (s_failed)
        {
            return;
        }

        try
        {
            Tick(visible);
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    public static void Release()
    {
        // Off runs first so the buffer is removed from the camera before it is released.
        Off();
        s_buffer?.Release();
        s_buffer = null;
        if (s_material != null)
        {
            UnityEngine.Object.Destroy(s_material);
            s_material = null;
        }

        s_shader = null;
        s_failed = false;
    }

    public static string Describe() => "fog soft edge: " + s_status;

    private static void Tick(bool visible)
    {
        Shader shader = WaterShaderBundle.UnderwaterShader;
        float softness = Softness != null ? Softness.Value : 0f;
        // Conditions are checked in order, so the status names only the first reason the effect is
        // off.
        string off = !visible ? "off (debug surface style)" :
            softness <= 0f ? "off (config Water.FogSoftness = 0)" :
            !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)" :
            shader == null ? "off (no usable 'RiversAndLakes/Underwater' in the shader bundle)" :
            EnvMan.instance == null ? "off (no EnvMan)" : null;
        if (off != null)
        {
            s_status = off;
            Off();
            return;
        }

        // A shader swap destroys the material so that the next block builds one from the new
        // shader.
        if (!ReferenceEquals(shader, s_shader) && s_material != null)
        {
            UnityEngine.Object.Destroy(s_material);
            s_material = null;
        }

        if (s_material == null)
        {
            s_shader = shader;
            s_material = new Material(shader) { name = "riversandlakes_fog_depth", hideFlags = HideFlags.DontSave };
        }

        // Returns at once while the EnvMan and its environment count are unchanged, so this is
        // cheap per frame.
        CollectFog(EnvMan.instance);
        if (!s_hooked)
        {
            // Subscribed once; Off unsubscribes and clears the flag.
            Camera.onPreCull += OnPreCull;
            s_hooked = true;
        }

        // Rebind when the depth texture or the softness changed.
        if (s_depth != null && (!ReferenceEquals(s_depth, s_boundDepth) || softness != s_boundSoftness))
        {
            // s_depth only exists after the first pre-cull, so nothing is bound before then;
            // softness is compared exactly, so any config change rebinds every fog renderer.
            Bind(softness);
        }

        // Renderers that are not Lux are counted as Custom/LitParticles, since CollectFog only
        // keeps those two kinds.
        s_status = string.Format(CultureInfo.InvariantCulture,
            "on, {0} fog renderer(s) ({1} Lux Lit Particles{2}, {3} Custom/LitParticles) fading over {4:0.#} m, " +
            "{5} water surface(s) in the depth{6}",
            s_fog.Count, s_fogLuxCount,
            QualitySettings.softParticles ? "" : ": no fade at all, the game's Soft particles setting is off",
            s_fog.Count - s_fogLuxCount, softness, s_drawn,
            s_depth != null ? $" ({s_depth.width}x{s_depth.height})" : " (no camera yet)");
    }

    private static void CollectFog(EnvMan env)
    {
        List<EnvSetup> environments = env.m_environments;
        int count = environments != null ? environments.Count : 0;
        if (ReferenceEquals(env, s_fogOwner) && count == s_fogEnvironments)
        {
            return;
        }

        // Clouds of the old set get their blocks back before their renderers are forgotten.
        Unbind();
        s_fogOwner = env;
        s_fogEnvironments = count;

        for (int i = 0; i < count; i++)
        {
            GameObject[] prefabs = environments[i]?.m_psystems;
            if (prefabs == null)
            {
                continue;
            }

            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // The scratch list is reused across prefabs; inactive children are included.
                s_scratch.Clear();
                prefab.GetComponentsInChildren(true, s_scratch);
                foreach (ParticleSystemRenderer renderer in s_scratch)
                {
                    Material material = renderer.sharedMaterial;
                    string shader = material != null && material.shader != null ? material.shader.name : null;
                    // A renderer reached through more than one environment prefab is added only
                    // once.
                    if (shader == null || s_fog.Contains(renderer))
                    {
                        continue;
                    }

                    // Lux shaders are matched by name prefix and must also expose _InvFade; other
                    // shaders are ignored.
                    if (shader.StartsWith(LuxShaderPrefix, StringComparison.Ordinal) && material.HasProperty(InvFadeId))
                    {
                        // Mist: Lux Lit Particles fade by _InvFade.
                        s_fog.Add(renderer);
                        s_fogFade.Add(material.GetFloat(InvFadeId));
                        s_fogLux.Add(true);
                        s_fogLuxCount++;
                    }
                    else if (shader == LitShaderName && material.HasProperty(ZFadeDistanceId))
                    {
                        // Renderers with the sky mask on are left alone.
                        if (!material.HasProperty(SkyMaskId) || !(material.GetFloat(SkyMaskId) > 0.5f))
                        {
                            // A sky mask above 0.5 keeps the renderer out of the list, so it never
                            // receives a block.
                            s_fog.Add(renderer);
                            s_fogFade.Add(material.GetFloat(ZFadeDistanceId));
                            s_fogLux.Add(false);
                        }
                    }
                }
            }
        }

        s_scratch.Clear();
    }

    private static void Bind(float softness)
    {
        if (s_block == null)
        {
            s_block = new MaterialPropertyBlock();
        }

        for (int i = 0; i < s_fog.Count; i++)
        {
            ParticleSystemRenderer renderer = s_fog[i];
            if (renderer == null)
            {
                continue;
            }

            // Starting from the renderer's current block keeps its other properties; our two
            // values are recomputed from the stored originals each time.
            renderer.GetPropertyBlock(s_block);
            s_block.SetTexture(CameraDepthId, s_depth);

            // Example with softness 6: mist with _InvFade 0.667 (1.5 m) gets min(0.667, 0.167) =
            // 0.167, a 6 m fade; a LitParticles drift with a 30 m fade keeps max(30, 6) = 30.
            if (s_fogLux[i])
            {
                // _InvFade is the inverse of the fade distance: keep the longer fade.
                s_block.SetFloat(InvFadeId, Mathf.Min(s_fogFade[i], 1f / softness));
            }
            else
            {
                // _ZFadeDistance: keep the longer fade.
                s_block.SetFloat(ZFadeDistanceId, Mathf.Max(s_fogFade[i], softness));
            }

            renderer.SetPropertyBlock(s_block);
        }

        // Recorded so Tick can tell when the texture or softness has moved on.
        s_boundDepth = s_depth;
        s_boundSoftness = softness;
    }

    /// <summary>Gives the override back and forgets the renderers of the set.</summary>
    private static void Unbind()
    {
        // SetPropertyBlock(null) removes the renderer's whole block, so this runs only when our
        // block was actually bound.
        if (s_boundDepth != null)
        {
            foreach (ParticleSystemRenderer renderer in s_fog)
            {
                if (renderer != null)
                {
                    renderer.SetPropertyBlock(null);
                }
            }
        }

        s_boundDepth = null;
        s_fog.Clear();
        s_fogFade.Clear();
        s_fogLux.Clear();
        s_fogLuxCount = 0;
        s_fogOwner = null;
        s_fogEnvironments = 0;
    }

    /// <summary>
    /// Records the water depth pass for the game camera before it culls and
    /// attaches it ahead of the camera's transparent pass.
    /// </summary>
    private static void OnPreCull(Camera camera)
    {
        GameCamera gameCamera = GameCamera.instance;
        // Every other camera, and any camera before the material exists, is ignored.
        if (gameCamera == null || camera != gameCamera.m_camera || s_material == null)
        {
            return;
        }

        try
        {
            Prepare(camera);
            Record();
            // The buffer is attached once per camera; Detach first takes it off the previous
            // camera.
            if (s_attached != camera)
            {
                Detach();
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, s_buffer);
                s_attached = camera;
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    private static void Prepare(Camera camera)
    {
        // Clamped to 1 so a zero-sized camera still yields a valid texture.
        int width = Math.Max(camera.pixelWidth, 1);
        int height = Math.Max(camera.pixelHeight, 1);
        // The existing texture is kept while the camera size is unchanged.
        if (s_depth != null && s_depth.width == width && s_depth.height == height)
        {
            return;
        }

        FreeDepth();
        // A depth-only texture with a 24-bit depth buffer, sampled point-filtered.
        s_depth = new RenderTexture(width, height, 24, RenderTextureFormat.Depth)
        {
            name = "RiversAndLakes: fog depth", hideFlags = HideFlags.DontSave, filterMode = FilterMode.Point
        };
        s_depth.Create();
        // Fog is rebound at once so it samples the new texture; FreeDepth has already unbound the
        // old one.
        Bind(Softness.Value);
    }

    private static void Record()
    {
        if (s_buffer == null)
        {
            s_buffer = new CommandBuffer { name = "RiversAndLakes: fog depth" };
        }

        // Re-recorded on every pre-cull because the set of visible water surfaces changes from
        // frame to frame.
        s_buffer.Clear();
        s_buffer.SetRenderTarget(s_depth);
        s_buffer.DrawProcedural(Matrix4x4.identity, s_material, CopyPass, MeshTopology.Triangles, 3);

        s_surfaces.Clear();
        PlanVolumeManager.CollectVisibleWaterSurfaces(s_surfaces);
        s_drawn = 0;
        foreach (MeshRenderer renderer in s_surfaces)
        {
            Material material = renderer.sharedMaterial;
            int pass = DepthPass(material);
            if (pass < 0)
            {
                continue;
            }

            // Only submesh 0 of each surface is drawn.
            s_buffer.DrawRenderer(renderer, material, 0, pass);
            s_drawn++;
        }

        s_surfaces.Clear();

        // Bind the camera target back.
        s_buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
    }

    private static int DepthPass(Material material)
    {
        Shader shader = material != null ? material.shader : null;
        if (shader == null)
        {
            return -1;
        }

        // Only the last shader is cached, so surfaces that alternate between shaders look up the
        // pass again each time.
        if (!ReferenceEquals(shader, s_passShader))
        {
            s_passShader = shader;
            s_passIndex = material.FindPass(DepthPassName);
        }

        return s_passIndex;
    }

    private static void Detach()
    {
        if (s_attached != null)
        {
            s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, s_buffer);
        }

        s_attached = null;
    }

    private static void Off()
    {
        if (s_hooked)
        {
            Camera.onPreCull -= OnPreCull;
            s_hooked = false;
        }

        // Blocks are restored before FreeDepth releases the texture they point at.
        Detach();
        Unbind();
        FreeDepth();
        s_drawn = 0;
    }

    private static void FreeDepth()
    {
        if (s_depth != null)
        {
            // Fog still bound to this texture is unbound before the texture is destroyed.
            if (ReferenceEquals(s_boundDepth, s_depth))
            {
                Unbind();
            }

            s_depth.Release();
            UnityEngine.Object.Destroy(s_depth);
            s_depth = null;
        }
    }

    private static void Fail(Exception error)
    {
        Plugin.Log.LogWarning($"[RiversAndLakes] fog soft edge failed, turned off until the game restarts (logged once): {error}");
        Release();
        // Set after Release, which itself clears the flag; OnPreCull failures stop here too,
        // because Off unhooks the callback.
        s_failed = true;
        s_status = "failed: " + error.Message;
    }
}
