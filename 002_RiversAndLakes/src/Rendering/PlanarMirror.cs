/*
 * Renders the scene mirrored across a horizontal plane at a given height into render textures,
 * then records a command buffer that publishes them as shader globals. Render sizes the targets
 * and creates a hidden camera on demand. It temporarily lowers shadow, light, LOD and fog
 * settings, runs one or two mirrored camera passes, and then restores those settings. With
 * cascaded shading, a shade material and a sun, the passes write an unlit intermediate that the
 * command buffer lights into the published texture; otherwise mips are generated at once. Render
 * must run before Attach can hook the buffer to a camera, and Release tears everything down.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Single-plane planar reflection producer.  Renders the scene mirrored across a horizontal
    /// water plane and publishes the result to shaders as global properties.
    /// </summary>
    public sealed class PlanarMirror
    {
        /// <summary>
        /// Divisor for the projection's x and y scale, widening the mirrored frustum by 15% in
        /// tangent on each axis.
        /// </summary>
        public const float Margin = 1.15f;
        /// <summary>
        /// World-unit distance from the water plane at which the oblique near plane is placed.
        /// </summary>
        public const float ClipOffset = 0.05f;
        /// <summary>
        /// Upper bound on the mip count; Prepare uses the smaller of this and the full chain
        /// length.
        /// </summary>
        public const int MaxMips = 7;

        /// <summary>Shader property ids.</summary>
        public static readonly int TexId = Shader.PropertyToID("_WwMirrorTex");
        public static readonly int DepthId = Shader.PropertyToID("_WwMirrorDepth");
        public static readonly int ParamsId = Shader.PropertyToID("_WwMirrorParams"); // x: flag, y: level, z: strength, w: highest mip index
        public static readonly int DepthRowId = Shader.PropertyToID("_WwMirrorDepthRow");
        public static readonly int SizeId = Shader.PropertyToID("_WwMirrorSize");     // pixels, 1/width, 1/height
        private static readonly int ShadeInvViewProjId = Shader.PropertyToID("_WwMirrorShadeInvViewProj");
        private static readonly int ShadeEyeId = Shader.PropertyToID("_WwMirrorShadeEye");
        private static readonly int ShadeSizeId = Shader.PropertyToID("_WwMirrorShadeSize");
        private static readonly int ShadeMainId = Shader.PropertyToID("_WwMirrorShadeMain");
        private static readonly int ShadeForwardId = Shader.PropertyToID("_WwMirrorShadeForward");
        private static readonly int ShadeSunId = Shader.PropertyToID("_WwMirrorShadeSun");
        private static readonly int ShadeSunColorId = Shader.PropertyToID("_WwMirrorShadeSunColor");
        private static readonly int ShadeShId = Shader.PropertyToID("_WwMirrorShadeSH");

        /// <summary>
        /// Used as the name of the command buffer, the hidden camera object and all three textures.
        /// </summary>
        private readonly string name;
        private readonly Material shadeMaterial;
        private GameObject host;
        private Camera mirror;
        private RenderTexture texture;     // published reflection; carries mips
        private RenderTexture depth;       // reflected geometry depth
        private RenderTexture raw;         // unlit input for the shading pass
        private CommandBuffer buffer;
        /// <summary>
        /// Camera currently holding the buffer; Attach compares against it so the buffer is never
        /// added twice to the same camera.
        /// </summary>
        private Camera attached;
        /// <summary>
        /// Mip count of the published texture, set by Prepare and published as its highest index.
        /// </summary>
        private int mips;
        /// <summary>
        /// Plane height and depth row captured by Render and written into the buffer by Record.
        /// </summary>
        private float level;
        private Vector4 depthRow;

        // Shade constants, pushed only when this surface uses them.
        private bool shade;
        private Matrix4x4 shadeInvViewProj;
        private Vector4 shadeEye;
        private Vector4 shadeMain;
        private Vector4 shadeForward;
        private Vector4 shadeSun;         // xyz: direction towards it; w: texel size per unit distance
        private Vector4 shadeSunColor;    // rgb: radiance; w: 1 in gamma space
        private readonly Vector4[] shadeSh = new Vector4[7];

        /// <summary>
        /// Without a shade material the lit path is never taken, whatever shadow mode Render
        /// receives.
        /// </summary>
        public PlanarMirror(string name, Material shadeMaterial = null)
        {
            this.name = name;
            this.shadeMaterial = shadeMaterial;
        }

        /// <summary>
        /// Texture, Depth and Camera stay null until the first Render; Release sets them back to
        /// null.
        /// </summary>
        public RenderTexture Texture { get => texture; }

        public RenderTexture Depth { get => depth; }

        public Camera Camera { get => mirror; }

        /// <summary>Clear only the flag, leaving the published texture and depth in place.</summary>
        public static void ResetFlag()
        {
            // All four components are zeroed, so the shader also reads the level, strength and mip
            // index as 0 until the recorded buffer runs again.
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
        }

        /// <summary>
        /// Take the global reflection back out of the shader completely: clear the flag and
        /// bind black textures in place of the reflection and its depth.
        /// </summary>
        public static void PushOff()
        {
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
            Shader.SetGlobalTexture(TexId, Texture2D.blackTexture);
            Shader.SetGlobalTexture(DepthId, Texture2D.blackTexture);
        }

        public void Render(Camera source, Camera sky, float planeLevel, int cullingMask, int downscale, float lodScale, Light sun, MirrorShadows shadows)
        {
            // Downscale below 1 counts as 1 and each side is at least 16, e.g. 1920x1080 at
            // downscale 2 gives 960x540, and a 40-pixel width at downscale 4 gives 16.
            int width = Mathf.Max(16, source.pixelWidth / Mathf.Max(1, downscale));
            int height = Mathf.Max(16, source.pixelHeight / Mathf.Max(1, downscale));
            Prepare(width, height, source.allowHDR);
            EnsureCamera();

            // Shaded surfaces render into the raw target and are lit into the texture later.
            shade = shadows == MirrorShadows.Cascades && shadeMaterial != null && sun != null;
            RenderTexture target = shade ? raw : texture;

            // The sky camera is mirrored the same way when it differs from the source and
            // renders before it.
            bool skybox = sky != null && sky != source && sky.isActiveAndEnabled && sky.depth < source.depth;
            // Settings are captured before the try so the finally block restores them even if a
            // pass throws.
            ShadowQuality quality = QualitySettings.shadows;
            LightShadows lightShadows = sun != null ? sun.shadows : LightShadows.None;
            int lights = QualitySettings.pixelLightCount;
            float lodBias = QualitySettings.lodBias;
            bool fog = RenderSettings.fog;
            bool inverted = GL.invertCulling;
            try
            {
                // With a sun only that light's shadows are disabled; without one, global shadow
                // quality is switched off instead, and the finally block undoes whichever branch
                // ran.
                if (sun != null)
                {
                    sun.shadows = LightShadows.None;
                }
                else
                {
                    QualitySettings.shadows = ShadowQuality.Disable;
                }
                // One per-pixel light, LOD bias scaled by lodScale (0.5 turns a bias of 2 into 1,
                // so coarser LODs are chosen sooner), and no fog.
                QualitySettings.pixelLightCount = 1;
                QualitySettings.lodBias = lodBias * lodScale;
                RenderSettings.fog = false;
                // The reflection matrix has determinant -1 and reverses triangle winding, so
                // culling is flipped relative to its current state to keep front faces visible.
                GL.invertCulling = !inverted;

                if (skybox)
                {
                    Pass(sky, planeLevel, sky.cullingMask, sky.clearFlags, target);
                }
                // When no sky pass ran and the source only clears depth, Skybox is used instead so
                // the target does not keep the previous frame's colour.
                Pass(source, planeLevel, cullingMask,
                    skybox || source.clearFlags != CameraClearFlags.Depth ? source.clearFlags : CameraClearFlags.Skybox, target);
            }
            finally
            {
                GL.invertCulling = inverted;
                RenderSettings.fog = fog;
                QualitySettings.lodBias = lodBias;
                QualitySettings.pixelLightCount = lights;
                if (sun != null)
                {
                    sun.shadows = lightShadows;
                }
                else
                {
                    QualitySettings.shadows = quality;
                }
            }

            level = planeLevel;
            // Row 2 of the GPU projection that the last pass left on the mirror camera (the
            // oblique one), taken for render-to-texture orientation.
            depthRow = GL.GetGPUProjectionMatrix(mirror.projectionMatrix, true).GetRow(2);
            // In the shaded path, mips must come from the lit result, so they are generated in the
            // command buffer after the blit rather than here.
            if (shade)
            {
                PrepareShade(source, sun, height);
            }
            else
            {
                texture.GenerateMips();
            }
            // The buffer is rebuilt after every Render so it carries this frame's level, depth row
            // and shade constants.
            Record();
        }

        /// <summary>
        /// Configures the mirror camera from one source camera, places it at the reflected pose,
        /// builds a reflected view with a widened oblique projection, and renders colour into the
        /// target and depth into the shared depth texture.
        /// </summary>
        private void Pass(Camera source, float planeLevel, int cullingMask, CameraClearFlags clear, RenderTexture target)
        {
            mirror.clearFlags = clear;
            mirror.backgroundColor = source.backgroundColor;
            mirror.cullingMask = cullingMask;
            mirror.nearClipPlane = source.nearClipPlane;
            mirror.farClipPlane = source.farClipPlane;
            mirror.fieldOfView = source.fieldOfView;
            mirror.aspect = source.aspect;
            mirror.allowHDR = source.allowHDR;
            mirror.useOcclusionCulling = source.useOcclusionCulling;

            // Copy the source camera's own skybox onto the mirror camera.
            Skybox skybox = source.GetComponent<Skybox>();
            // If the source has an enabled Skybox, its material is copied to the mirror camera's
            // own Skybox; otherwise the mirror's Skybox is disabled.
            Skybox own = host.GetComponent<Skybox>();
            if (skybox != null && skybox.enabled)
            {
                if (own == null)
                {
                    own = host.AddComponent<Skybox>();
                }
                own.material = skybox.material;
                own.enabled = true;
            }
            else if (own != null)
            {
                own.enabled = false;
            }

            Transform sourcePose = source.transform;
            Vector3 p = sourcePose.position;
            Vector3 forward = sourcePose.forward;
            Vector3 up = sourcePose.up;
            // The position is mirrored as y' = 2L - y; e.g. with the plane at 10 and the camera at
            // 13, the mirror camera sits at 7, with the forward and up y components negated.
            host.transform.SetPositionAndRotation(
                new Vector3(p.x, 2.0f * planeLevel - p.y, p.z),
                Quaternion.LookRotation(new Vector3(forward.x, -forward.y, forward.z),
                                        new Vector3(up.x, -up.y, up.z)));

            // Reflect the view across the water plane.
            Matrix4x4 reflect = Matrix4x4.identity;
            reflect.m11 = -1.0f;
            reflect.m13 = 2.0f * planeLevel;
            Matrix4x4 view = source.worldToCameraMatrix * reflect;
            mirror.worldToCameraMatrix = view;

            // Widen the view by the margin on both axes.
            Matrix4x4 projection = source.projectionMatrix;
            // E.g. an m11 of 1.732 (60 degree vertical field of view) becomes about 1.506.
            projection.m00 /= Margin;
            projection.m11 /= Margin;
            mirror.projectionMatrix = projection;

            // Oblique near plane just above the water surface.
            Vector3 clipPoint = view.MultiplyPoint(new Vector3(p.x, planeLevel + ClipOffset, p.z));
            Vector3 clipNormal = view.MultiplyVector(Vector3.up).normalized;
            Vector4 clip = new Vector4(clipNormal.x, clipNormal.y, clipNormal.z,
                -Vector3.Dot(clipPoint, clipNormal));
            mirror.projectionMatrix = mirror.CalculateObliqueMatrix(clip);
            // Culling uses the widened projection without the oblique near plane, so objects are
            // not culled against its skewed frustum.
            mirror.cullingMatrix = projection * view;
            // Both passes share the one depth texture, so a source pass that clears only depth
            // draws over the sky pass's colour.
            mirror.SetTargetBuffers(target.colorBuffer, depth.depthBuffer);
            mirror.Render();
        }

        public void Attach(Camera target)
        {
            // Re-attaching the same camera is a no-op; any other call first removes the buffer
            // from the previous camera.
            if (target != null && target == attached)
            {
                return;
            }
            Detach();
            // Before the first Render there is no buffer, so nothing is attached and attached
            // stays null.
            if (target == null || buffer == null)
            {
                return;
            }
            // The buffer runs before the camera's transparent geometry, so the globals and the lit
            // texture are ready by then.
            target.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
            attached = target;
        }

        public void Detach()
        {
            if (attached != null && buffer != null)
            {
                attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
            }
            attached = null;
        }

        public void Release()
        {
            // Detach runs first so the buffer is still valid when it is removed from the camera.
            Detach();
            buffer?.Release();
            buffer = null;
            ReleaseTargets();
            if (host != null)
            {
                Destroy(host);
                host = null;
                mirror = null;
            }
        }

        /// <summary>
        /// Derives the constants the lighting blit needs from the mirror camera as left by the last
        /// pass, the source camera pose, the sun and the ambient probe.
        /// </summary>
        private void PrepareShade(Camera source, Light sun, int height)
        {
            // Inverse GPU view-projection of the mirror camera.
            Matrix4x4 proj = GL.GetGPUProjectionMatrix(mirror.projectionMatrix, false);
            // Unlike the depth row, this takes the projection without render-to-texture
            // orientation.
            shadeInvViewProj = (proj * mirror.worldToCameraMatrix).inverse;
            Vector3 eye = mirror.transform.position;
            shadeEye = new Vector4(eye.x, eye.y, eye.z, 0.0f);
            Vector3 p = source.transform.position;
            Vector3 forward = source.transform.forward;
            shadeMain = new Vector4(p.x, p.y, p.z, 0.0f);
            shadeForward = new Vector4(forward.x, forward.y, forward.z, 0.0f);

            // World size of one texel per unit of distance.
            Vector3 toward = -sun.transform.forward;
            // At distance d the view spans 2d/m11 world units over height texels; e.g. m11 1.5 and
            // height 540 give 2/810, about 0.0025 units per texel per unit distance, and the 1e-4
            // floor prevents division by zero.
            float texelPerDist = 2.0f / Mathf.Max(Mathf.Abs(mirror.projectionMatrix.m11) * height, 1e-4f);
            shadeSun = new Vector4(toward.x, toward.y, toward.z, texelPerDist);
            shadeSunColor = SunColor(sun);
            AmbientConstants(RenderSettings.ambientProbe, shadeSh);
        }

        /// <summary>
        /// Intensity-scaled sun radiance in the active colour space; w is 1 in gamma space.
        /// </summary>
        private static Vector4 SunColor(Light sun)
        {
            Color radiance = sun.color * sun.intensity;
            bool gamma = QualitySettings.activeColorSpace == ColorSpace.Gamma;
            if (!gamma)
            {
                // With linear intensity the colour is linearised before scaling, otherwise the
                // scaled colour is linearised; for colour 0.5 at intensity 2 that gives about 0.43
                // versus 1.0 per channel.
                radiance = GraphicsSettings.lightsUseLinearIntensity
                    ? sun.color.linear * sun.intensity : radiance.linear;
            }
            return new Vector4(radiance.r, radiance.g, radiance.b, gamma ? 1.0f : 0.0f);
        }

        /// <summary>
        /// Packs the supplied SphericalHarmonicsL2 data into seven shader constants: two per
        /// colour channel, then the shared last coefficients.
        /// </summary>
        private static void AmbientConstants(SphericalHarmonicsL2 sh, Vector4[] constants)
        {
            // Fills entries 0 to 2 and 3 to 5 per channel and entry 6 from coefficient 8 of every
            // channel, so the array needs at least seven elements and is overwritten in place.
            for (int channel = 0; channel < 3; channel++)
            {
                constants[channel] = new Vector4(
                    sh[channel, 3],
                    sh[channel, 1],
                    sh[channel, 2],
                    sh[channel, 0] - sh[channel, 6]);
                constants[channel + 3] = new Vector4(
                    sh[channel, 4],
                    sh[channel, 5],
                    sh[channel, 6] * 3.0f,
                    sh[channel, 7]);
            }
            constants[6] = new Vector4(sh[0, 8], sh[1, 8], sh[2, 8], 1.0f);
        }

        private void Record()
        {
            // The buffer object is created once and cleared afterwards, so the camera holding it
            // picks up new contents without reattaching.
            if (buffer == null)
            {
                buffer = new CommandBuffer { name = name };
            }
            else
            {
                buffer.Clear();
            }

            // Size of the reflection target in texels and its reciprocal.
            Vector4 size = new Vector4(texture.width, texture.height, 1.0f / texture.width, 1.0f / texture.height);
            // Depth is bound in both paths; the colour texture is bound after the shaded path has
            // written it.
            buffer.SetGlobalTexture(DepthId, depth);
            if (shade)
            {
                buffer.SetGlobalMatrix(ShadeInvViewProjId, shadeInvViewProj);
                buffer.SetGlobalVector(ShadeEyeId, shadeEye);
                buffer.SetGlobalVector(ShadeSizeId, size);
                buffer.SetGlobalVector(ShadeMainId, shadeMain);
                buffer.SetGlobalVector(ShadeForwardId, shadeForward);
                buffer.SetGlobalVector(ShadeSunId, shadeSun);
                buffer.SetGlobalVector(ShadeSunColorId, shadeSunColor);
                buffer.SetGlobalVectorArray(ShadeShId, shadeSh);
                // Lights the raw image into the published texture, builds its mips, then restores
                // the camera target that the blit replaced.
                buffer.Blit(raw, texture, shadeMaterial);
                buffer.GenerateMips(texture);
                buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            }
            buffer.SetGlobalTexture(TexId, texture);
            buffer.SetGlobalVector(DepthRowId, depthRow);
            buffer.SetGlobalVector(SizeId, size);
            // Flag x set to 1; w is the highest mip index, e.g. 6 when the texture has 7 mips.
            buffer.SetGlobalVector(ParamsId, new Vector4(1, level, 0.86956525f, mips - 1));
        }

        /// <summary>
        /// Cascades selects the lit path only when a shade material and a sun are also present.
        /// </summary>
        public enum MirrorShadows
        {
            Cascades,
            Off,
        }

        private void Prepare(int width, int height, bool hdr)
        {
            // Half-float colour is used only for HDR sources on hardware that supports it.
            RenderTextureFormat format = hdr && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;

            // Existing targets are reused only when all three are created and the published
            // texture matches size and format; any mismatch recreates all three.
            if (texture != null && depth != null && raw != null &&
                texture.width == width && texture.height == height && texture.format == format &&
                texture.IsCreated() && depth.IsCreated() && raw.IsCreated())
            {
                return;
            }

            ReleaseTargets();
            // E.g. 960x540 gives 1 + floor(log2 960) = 10, capped to 7; a 16x16 target gets 5.
            mips = Mathf.Min(MaxMips, 1 + Mathf.FloorToInt(Mathf.Log(Mathf.Max(width, height), 2.0f)));
            // Mips are generated explicitly by Render or the command buffer, and trilinear
            // filtering blends between them.
            texture = new RenderTexture(new RenderTextureDescriptor(width, height, format, 0, mips)
            {
                useMipMap = true,
                autoGenerateMips = false,
                sRGB = false
            })
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontSave
            };
            texture.Create();

            // Single-level point-sampled input for the lighting blit.
            raw = new RenderTexture(new RenderTextureDescriptor(width, height, format, 0, 1) { sRGB = false })
            {
                name = name + " raw",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
            raw.Create();

            // 32-bit depth buffer shared by all mirrored passes.
            depth = new RenderTexture(width, height, 32, RenderTextureFormat.Depth)
            {
                name = name + " depth",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
            depth.Create();
        }

        private void EnsureCamera()
        {
            if (mirror != null)
            {
                return;
            }

            host = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            mirror = host.AddComponent<Camera>();
            // Disabled so it renders only through the explicit Render calls in Pass.
            mirror.enabled = false;
            mirror.renderingPath = RenderingPath.Forward;
            mirror.depthTextureMode = DepthTextureMode.None;
            mirror.allowMSAA = false;
            mirror.allowDynamicResolution = false;
            mirror.stereoTargetEye = StereoTargetEyeMask.None;
        }

        private void ReleaseTargets()
        {
            // Clears any target texture on the camera before the textures it could reference are
            // destroyed.
            if (mirror != null)
            {
                mirror.targetTexture = null;
            }
            ReleaseTarget(ref texture);
            ReleaseTarget(ref raw);
            ReleaseTarget(ref depth);
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is set to null and later existence checks
        /// see it gone.
        /// </summary>
        private static void ReleaseTarget(ref RenderTexture target)
        {
            if (target != null)
            {
                target.Release();
                Destroy(target);
                target = null;
            }
        }

        private static void Destroy(UnityEngine.Object thing)
        {
            // Outside play mode the deferred Destroy is not allowed, so DestroyImmediate is used
            // there.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(thing);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(thing);
            }
        }
    }
}
