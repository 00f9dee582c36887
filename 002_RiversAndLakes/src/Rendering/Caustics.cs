using System;
using BepInEx.Configuration;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    // Caustics: the plan bed shows the moving net of light the rippled water surface above it focuses.
    //
    // A trace shader draws the pattern into a texture each frame; the texture and its parameters are set
    // as shader globals for the bed shader. Strength 0 switches it off.
    internal static class Caustics
    {
        public const int Size = 512;

        // Metres across one trace tile.
        public const float TileMetres = 4f;

        // Seconds after which the trace time wraps.
        public const double TracePeriod = 120.0;

        // Blur amount per metre, passed to the bed shader.
        public const float BlurPerMetre = 0.02f;

        // Chromatic dispersion passed to the trace shader.
        private const float Dispersion = 0.015f;

        // Grid cells per side of the traced surface.
        private const int GridCells = 192;

        // Scale from the configured strength to the shader's, and the configured maximum.
        public const float StrengthScale = 0.2f;
        public const float MaxStrength = 5.0f;

        internal static ConfigEntry<float> Strength;

        private static readonly int TraceId = Shader.PropertyToID("_WwCausticsTrace");
        private static readonly int TexId = Shader.PropertyToID("_WwCausticsTex");
        private static readonly int ParamsId = Shader.PropertyToID("_WwCaustics");

        private static Material s_material;
        private static Shader s_shader;
        private static RenderTexture s_texture;
        private static CommandBuffer s_trace;
        private static double s_time;
        private static bool s_failed;
        private static string s_status = "not started";

        public static void BindConfig(ConfigFile config)
        {
            Strength = config.Bind(
                "Water",
                "Caustics",
                1f,
                new ConfigDescription(
                    "Caustics: the moving net of sunlight the rippled surface focuses onto the bed under plan water. "
                        + "Strength of the effect; 0 = off, 1 = the default, 5 = the full traced pattern (very bold). "
                        + "Only the sunlit part of the bed's light is redistributed, so beds in shade and at night stay as they are.",
                    new AcceptableValueRange<float>(0f, MaxStrength)));
        }

        public static void LateTick(bool visible)
        {
            if (s_failed)
            {
                return;
            }

            // The active target is taken before Tick so even a failed trace restores it.
            RenderTexture restoreTarget = RenderTexture.active;
            try
            {
                Tick(visible);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(FormattableString.Invariant(
                    $"[RiversAndLakes] caustics failed, turned off until the game restarts (logged once): {error}"));
                // Release clears s_failed, so the flag is set after it.
                Release();
                s_failed = true;
                s_status = "failed: " + error.Message;
            }
            finally
            {
                // The trace changes the active render target; restore it.
                RenderTexture.active = restoreTarget;
            }
        }

        public static void Release()
        {
            PushOff();
            s_trace?.Release();
            s_trace = null;
            if (s_texture != null)
            {
                s_texture.Release();
                UnityEngine.Object.Destroy(s_texture);
                s_texture = null;
            }

            if (s_material != null)
            {
                UnityEngine.Object.Destroy(s_material);
                s_material = null;
            }

            // The shader asset is owned by WaterShaderBundle, which unloads it with the bundle.
            s_shader = null;
            // Release also clears the failure, so a later explicit Release lets the effect run
            // again.
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            // The clamp guards against config values edited outside the acceptable range.
            float strength = Strength != null ? Mathf.Clamp(Strength.Value, 0f, MaxStrength) : 0f;
            Shader shader = WaterShaderBundle.CausticsShader;
            string rendering =
                !visible ? "off (debug surface style)" :
                strength <= 0f ? "off (config Water.Caustics = 0)" :
                !WaterQuality.Caustics ? "off (config Graphics.WaterCaustics)" :
                !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)" :
                shader == null ? "off (no usable 'RiversAndLakes/Caustics' in the shader bundle)" :
                null;
            if (rendering != null)
            {
                s_status = rendering;
                PushOff();
                return;
            }

            // A new shader from a reloaded bundle rebuilds the material, texture and command
            // buffer built around the old one.
            if (shader != s_shader)
            {
                Release();
            }

            Ensure(shader);

            // Wrapping the time at 120 s keeps float precision in the shader; the pattern jumps
            // once per wrap.
            s_time = (s_time + (double)Time.deltaTime) % TracePeriod;
            s_material.SetVector(TraceId, new Vector4((float)s_time, Dispersion, (float)GridCells, 0f));
            Graphics.ExecuteCommandBuffer(s_trace);

            Shader.SetGlobalTexture(TexId, s_texture);
            Shader.SetGlobalVector(ParamsId, new Vector4(strength * StrengthScale, 0.25f, BlurPerMetre, 0f));
            s_status = "on" + (SunShadowMask.Active ? ", beds in shade from the sun shadow mask" : ", no sun shadow mask (beds read as lit)");
        }

        private static void Ensure(Shader shader)
        {
            if (s_material == null)
            {
                s_shader = shader;
                s_material = new Material(shader)
                {
                    name = "riversandlakes_caustics",
                    hideFlags = UnityEngine.HideFlags.DontSave,
                };
            }

            if (s_texture == null)
            {
                // ARGBHalf where supported, else ARGBFloat.
                RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                    ? RenderTextureFormat.ARGBHalf
                    : RenderTextureFormat.ARGBFloat;
                s_texture = new RenderTexture(Size, Size, 0, format, RenderTextureReadWrite.Linear)
                {
                    name = "riversandlakes_caustics",
                    useMipMap = true,
                    autoGenerateMips = false,
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4,
                    hideFlags = UnityEngine.HideFlags.DontSave,
                };
                s_texture.Create();
            }

            if (s_trace == null)
            {
                s_trace = new CommandBuffer { name = "RiversAndLakes caustics: trace" };
                // The command buffer records this texture, so it must be rebuilt whenever the
                // texture is replaced.
                s_trace.SetRenderTarget(s_texture);

                s_trace.ClearRenderTarget(false, true, Color.clear);

                // One procedural draw per shader pass.
                for (int pass = 0; pass < 3; ++pass)
                {
                    // Six vertices per grid cell, two triangles: 6 × 192 × 192 = 221,184 vertices
                    // per pass.
                    s_trace.DrawProcedural(Matrix4x4.identity, s_material, pass, MeshTopology.Triangles, 6 * GridCells * GridCells);
                }

                // The texture does not generate its mips automatically.
                s_trace.GenerateMips(s_texture);
            }
        }

        private static void PushOff()
        {
            // Zero parameters switch the effect off in the bed shader.
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
        }

        public static string Describe()
        {
            return FormattableString.Invariant(
                $"caustics: {s_status}, strength {(Strength != null ? Strength.Value : 0f):0.##}");
        }
    }
}
