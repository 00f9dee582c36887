using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// A half-resolution mipped copy of the camera target, taken before transparent geometry draws, for water
    /// materials to sample as a reflection backdrop; the mips serve distance blur.
    /// </summary>
    public sealed class ReflectionPyramid
    {
        /// <summary>The shader's sampler name on the consuming batches.</summary>
        public static readonly int TexId = Shader.PropertyToID("_WwReflPyramid");
        /// <summary>x = use flag; y = max mip index; zw = texel size at mip 0.</summary>
        public static readonly int ParamsId = Shader.PropertyToID("_WwReflPyramidParams");

        /// <summary>Cap on the pyramid's mip count.</summary>
        public const int MaxMips = 7;

        private readonly string name;
        private CommandBuffer buffer;
        private RenderTexture texture;
        private Camera camera;

        /// <param name="name">The texture's (and command buffer's) display name.</param>
        public ReflectionPyramid(string name)
        {
            this.name = name;
        }

        /// <summary>The pyramid texture.</summary>
        public RenderTexture Texture
        {
            get
            {
                return texture;
            }
        }

        /// <summary>The camera the command buffer is attached to (null when unattached).</summary>
        public Camera Camera
        {
            get
            {
                return camera;
            }
        }

        /// <summary>
        /// Drops the global flag after the last time a pass can observe it.
        /// </summary>
        public static void ResetFlag()
        {
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
        }

        /// <summary>
        /// Clears the global pyramid contract for render-behind captures that submit no camera frame.
        /// </summary>
        public static void PushOff()
        {
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
            Shader.SetGlobalTexture(TexId, Texture2D.blackTexture);
        }

        /// <summary>
        /// Prepares a half-resolution pyramid for a <paramref name="width"/>x<paramref name="height"/> camera:
        /// reallocated only on a size or format change (<c>ARGBHalf</c> for HDR where supported, otherwise
        /// <c>ARGB32</c>), then re-recorded: the camera target is copied into mip 0 and the other mips are generated from it.
        /// </summary>
        public void Prepare(int width, int height, bool hdr)
        {
            // Halving rounds down, so a 1 px camera still gives a 1 px texture.
            width = Mathf.Max(1, width / 2);
            height = Mathf.Max(1, height / 2);
            var format = hdr && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf
                : RenderTextureFormat.ARGB32;
            if (texture != null && buffer != null
                && texture.width == width && texture.height == height && texture.format == format)
            {
                return;
            }

            ReleaseTexture();
            // For example, 960x540 gives 1 + floor(log2 960), which is 10, capped to 7 mips, so
            // the max mip index published is 6.
            int levels = Mathf.Min(MaxMips, 1 + Mathf.FloorToInt(Mathf.Log(Mathf.Max(width, height), 2f)));
            var description = new RenderTextureDescriptor(width, height, format, 0, levels)
            {
                useMipMap = true,
                autoGenerateMips = false,
                sRGB = false,
            };
            texture = new RenderTexture(description)
            {
                name = name,
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.hideFlags = HideFlags.DontSave;
            texture.Create();
            if (buffer == null)
            {
                buffer = new CommandBuffer { name = name };
            }
            buffer.Clear();
            // At BeforeForwardAlpha the target holds the opaque pass, so transparent water does
            // not reflect itself.
            buffer.Blit(BuiltinRenderTextureType.CameraTarget, texture);
            buffer.GenerateMips(texture);
            buffer.SetGlobalTexture(TexId, texture);
            buffer.SetGlobalVector(ParamsId, new Vector4(1f, levels - 1, 1f / width, 1f / height));
            // The camera target is restored so that the transparent pass draws into it and not
            // into the pyramid.
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>Attaches to a new camera, detaching from the previous.</summary>
        public void Attach(Camera target)
        {
            if (target != null && target == camera)
            {
                return;
            }

            Detach();
            if (target != null && buffer != null)
            {
                // Prepare must run before Attach; the buffer recorded there is what gets attached
                // here.
                target.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
                camera = target;
            }
        }

        /// <summary>Removes the command buffer from its camera.</summary>
        public void Detach()
        {
            if (camera != null && buffer != null)
            {
                camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
            }
            camera = null;
        }

        /// <summary>Releases both GPU objects; safe to call in edit mode.</summary>
        public void Release()
        {
            Detach();
            if (buffer != null)
            {
                buffer.Release();
                buffer = null;
            }
            ReleaseTexture();
        }

        private void ReleaseTexture()
        {
            if (texture != null)
            {
                texture.Release();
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
}
