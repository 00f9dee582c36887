using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The sun's screen-space shadow mask copied each frame for water passes and, where supported, a copy of the
    /// sun's cascade atlas with its parameters for meshes that sample the cascades themselves.
    /// </summary>
    public sealed class SunShadowCopy
    {
        /// <summary>The shader's sampler name.</summary>
        public static readonly int TexId = Shader.PropertyToID("_WwSunShadowTex");
        /// <summary>The shader's use flag: 0 until a copy is set, then 1.</summary>
        public static readonly int OnId = Shader.PropertyToID("_WwSunShadowOn");
        /// <summary>The shader's copy of the sun cascade atlas.</summary>
        public static readonly int MapId = Shader.PropertyToID("_WwSunShadowMap");
        /// <summary>Atlas size and texel size.</summary>
        public static readonly int MapSizeId = Shader.PropertyToID("_WwSunShadowMapSize");
        /// <summary>The cascade parameters texture.</summary>
        public static readonly int ParamsId = Shader.PropertyToID("_WwSunShadowParams");
        /// <summary>The shader's whole-atlas-cascades use flag.</summary>
        public static readonly int CascadesOnId = Shader.PropertyToID("_WwSunCascadesOn");

        /// <summary>Width of the cascade parameters texture.</summary>
        public const int ParamsWidth = 24;
        /// <summary>Whole sun shadow atlas size.</summary>
        public const int MapSize = 2048;

        private readonly string name;
        private readonly Material paramsMaterial;
        private CommandBuffer buffer;
        private CommandBuffer mapBuffer;
        private RenderTexture mask;
        private RenderTexture cascadeMap;
        private RenderTexture cascadeParams;
        private Light light;

        /// <summary>A copier; <paramref name="paramsMaterial"/>, when given and supported, also copies the cascades.</summary>
        public SunShadowCopy(string name, Material paramsMaterial = null)
        {
            this.name = name;
            this.paramsMaterial = paramsMaterial;
        }

        /// <summary>Whole shadow atlas copy for receiving mesh passes.</summary>
        public RenderTexture CascadeMap
        {
            get
            {
                return cascadeMap;
            }
        }

        /// <summary>The copied screen-space shadow mask.</summary>
        public RenderTexture Mask
        {
            get
            {
                return mask;
            }
        }

        /// <summary>The light the copy is attached to (null when unattached).</summary>
        public Light Light
        {
            get
            {
                return light;
            }
        }

        /// <summary>The copy's format: R8 when supported, otherwise RHalf, otherwise ARGB32.</summary>
        public static RenderTextureFormat Format
        {
            get
            {
                // Only one channel is needed; R8 comes first as the smallest format.
                return SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
                    ? RenderTextureFormat.R8
                    : (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf)
                        ? RenderTextureFormat.RHalf
                        : RenderTextureFormat.ARGB32);
            }
        }

        private static RenderTextureFormat MapFormat
        {
            get
            {
                return SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R16)
                    ? RenderTextureFormat.R16
                    : (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat)
                        ? RenderTextureFormat.RFloat
                        : RenderTextureFormat.RHalf);
            }
        }

        private bool CascadesSupported
        {
            get
            {
                // Copying the cascades needs the params shader, raw depth sampling for the atlas,
                // and float targets for the params texture.
                return paramsMaterial != null
                    && paramsMaterial.shader != null
                    && paramsMaterial.shader.isSupported
                    && SystemInfo.supportsRawShadowDepthSampling
                    && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat);
            }
        }

        /// <summary>Whether the light will cast cascaded shadows.</summary>
        public static bool CastsShadows(Light sun)
        {
            return sun != null
                && sun.isActiveAndEnabled
                && sun.type == LightType.Directional
                && sun.shadows != LightShadows.None
                && sun.shadowStrength > 0f
                && QualitySettings.shadows != ShadowQuality.Disable
                && QualitySettings.shadowDistance > 0f;
        }

        /// <summary>Prepares a <paramref name="width"/>x<paramref name="height"/> copy (reallocated only on a size change).</summary>
        public void Prepare(int width, int height)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            // A rebuild also requires a buffer, so a copier that was released is always
            // rerecorded.
            if (mask != null && buffer != null && mask.width == width && mask.height == height)
            {
                return;
            }

            ReleaseMask();
            mask = new RenderTexture(width, height, 0, Format, RenderTextureReadWrite.Linear)
            {
                name = name,
                useMipMap = false,
            };
            mask.wrapMode = TextureWrapMode.Clamp;
            mask.filterMode = FilterMode.Bilinear;
            mask.hideFlags = HideFlags.DontSave;
            mask.Create();
            if (buffer == null)
            {
                buffer = new CommandBuffer { name = name };
            }
            buffer.Clear();
            // CurrentActive at AfterScreenspaceMask is the light's screen-space shadow mask.
            buffer.Blit(BuiltinRenderTextureType.CurrentActive, mask);
            buffer.SetGlobalTexture(TexId, mask);
            // The on flag is set inside the buffer, so it becomes 1 only on frames where the
            // buffer actually runs; ResetFlag clears it afterwards.
            buffer.SetGlobalFloat(OnId, 1f);
            if (CascadesSupported)
            {
                // PrepareCascades must run first, since the blit and globals below refer to
                // cascadeMap and cascadeParams.
                PrepareCascades();
                // The params pass runs at AfterScreenspaceMask, where the cascade shader constants
                // are presumably bound, and writes them into the params texture.
                buffer.Blit(BuiltinRenderTextureType.CurrentActive, cascadeParams, paramsMaterial, 0);
                buffer.SetGlobalTexture(ParamsId, cascadeParams);
                buffer.SetGlobalTexture(MapId, cascadeMap);
                buffer.SetGlobalVector(MapSizeId, new Vector4(MapSize, MapSize, 1f / MapSize, 1f / MapSize));
                buffer.SetGlobalFloat(CascadesOnId, 1f);
            }
        }

        /// <summary>Drops the global shadow-copy contract after the last time a pass can observe it.</summary>
        public static void ResetFlag()
        {
            Shader.SetGlobalFloat(OnId, 0f);
            Shader.SetGlobalFloat(CascadesOnId, 0f);
        }

        /// <summary>Clears the global shadow map contract for render-behind captures with no submitted Unity frame.</summary>
        public static void PushOff()
        {
            Shader.SetGlobalFloat(OnId, 0f);
            Shader.SetGlobalFloat(CascadesOnId, 0f);
            Shader.SetGlobalTexture(TexId, Texture2D.whiteTexture);
        }

        /// <summary>The cascade atlas copy, its parameters texture and the buffer that copies the atlas after the shadow map renders.</summary>
        private void PrepareCascades()
        {
            if (cascadeMap == null)
            {
                // The atlas copy is fixed at MapSize and never reallocated. If the real shadow
                // atlas is a different size, the copy is rescaled.
                cascadeMap = new RenderTexture(MapSize, MapSize, 0, MapFormat, RenderTextureReadWrite.Linear)
                {
                    name = name + " (cascades)",
                    useMipMap = false,
                };
                cascadeMap.wrapMode = TextureWrapMode.Clamp;
                cascadeMap.filterMode = FilterMode.Point;
                cascadeMap.hideFlags = HideFlags.DontSave;
                cascadeMap.Create();
            }

            if (cascadeParams == null)
            {
                cascadeParams = new RenderTexture(ParamsWidth, 1, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
                {
                    name = name + " (cascade params)",
                    useMipMap = false,
                };
                cascadeParams.wrapMode = TextureWrapMode.Clamp;
                cascadeParams.filterMode = FilterMode.Point;
                cascadeParams.hideFlags = HideFlags.DontSave;
                cascadeParams.Create();
            }

            if (mapBuffer == null)
            {
                mapBuffer = new CommandBuffer { name = name + " (cascades)" };
                // RawDepth makes the blit read stored depths rather than comparison results.
                mapBuffer.SetShadowSamplingMode(BuiltinRenderTextureType.CurrentActive, ShadowSamplingMode.RawDepth);
                mapBuffer.Blit(BuiltinRenderTextureType.CurrentActive, cascadeMap);
            }
        }

        /// <summary>Attaches to a new light anchor, detaching from the previous.</summary>
        public void Attach(Light sun)
        {
            // Reattaching to the same light is a no-op, which avoids adding the same buffer twice.
            if (sun != null && sun == light)
            {
                return;
            }

            Detach();
            // Attach must follow Prepare; without a buffer nothing attaches and light stays null.
            if (sun != null && buffer != null)
            {
                if (mapBuffer != null)
                {
                    sun.AddCommandBuffer(LightEvent.AfterShadowMap, mapBuffer);
                }
                sun.AddCommandBuffer(LightEvent.AfterScreenspaceMask, buffer);
                light = sun;
            }
        }

        /// <summary>Removes the command buffers from their light.</summary>
        public void Detach()
        {
            if (light != null && buffer != null)
            {
                light.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, buffer);
            }
            if (light != null && mapBuffer != null)
            {
                light.RemoveCommandBuffer(LightEvent.AfterShadowMap, mapBuffer);
            }
            light = null;
        }

        /// <summary>Releases the buffers and textures; safe to call in edit mode.</summary>
        public void Release()
        {
            Detach();
            if (buffer != null)
            {
                buffer.Release();
                buffer = null;
            }
            if (mapBuffer != null)
            {
                mapBuffer.Release();
                mapBuffer = null;
            }
            ReleaseMask();
            Free(ref cascadeMap);
            Free(ref cascadeParams);
        }

        private void ReleaseMask()
        {
            Free(ref mask);
        }

        private static void Free(ref RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            texture.Release();
            // Destroy is not allowed outside play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying)
            {
                Object.Destroy(texture);
            }
            else
            {
                Object.DestroyImmediate(texture);
            }

            texture = null;
        }
    }
}
