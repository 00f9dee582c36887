// Stand-in for the engine: CommandBuffer (keeps only its global-value settings), Graphics, GL, AsyncGPUReadback and settings.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType
    {
        CurrentActive = 1,
        CameraTarget = 2,
    }

    /// <summary>Where a command draws or reads: a built-in target, a temporary by id, or a texture.</summary>
    public struct RenderTargetIdentifier
    {
        internal BuiltinRenderTextureType Builtin;
        internal int NameId;
        internal Texture Texture;

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier { Builtin = type };
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier { NameId = nameID };
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier { Texture = tex };
    }

    public enum CameraEvent
    {
        BeforeForwardOpaque = 4,
        AfterForwardOpaque = 5,
        BeforeForwardAlpha = 18,
        AfterForwardAlpha = 19,
    }

    public enum LightEvent
    {
        AfterShadowMap = 1,
        AfterScreenspaceMask = 4,
    }

    public enum ShadowSamplingMode
    {
        CompareDepths = 0,
        RawDepth = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        Simple = 3,
    }

    public enum ReflectionProbeMode
    {
        Baked = 0,
        Realtime = 1,
        Custom = 2,
    }

    public enum DefaultReflectionMode
    {
        Skybox = 0,
        Custom = 1,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Always = 8,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
        OpenGLCore = 17,
    }

    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    /// <summary>
    /// A list of GPU commands. The stand-in draws nothing: it keeps the global values the buffer sets and
    /// applies them when it runs (Graphics.ExecuteCommandBuffer, or a camera or light it is attached to rendering).
    /// </summary>
    public class CommandBuffer
    {
        private readonly List<(int Id, object Value)> m_globals = new List<(int, object)>();

        public string name { get; set; } = "";

        internal void Execute()
        {
            foreach ((int id, object value) in m_globals) Shader.SetGlobalRaw(id, value);
        }

        public void Clear() => m_globals.Clear();

        public void Release() => m_globals.Clear();

        public void SetGlobalVector(int nameID, Vector4 value) => m_globals.Add((nameID, value));
        public void SetGlobalFloat(int nameID, float value) => m_globals.Add((nameID, value));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_globals.Add((nameID, value));
        public void SetGlobalVectorArray(int nameID, Vector4[] values) => m_globals.Add((nameID, (Vector4[])values.Clone()));

        /// <summary>
        /// Only a Texture is kept. A built-in target or a temporary id passed here is dropped in
        /// this stub, unlike Unity, which binds any render target identifier as a global texture.
        /// </summary>
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value)
        {
            if (value.Texture != null) m_globals.Add((nameID, value.Texture));
        }

        /// <summary>
        /// SetRenderTarget, Blit, the draw calls, GenerateMips, temporary render textures,
        /// ClearRenderTarget and SetShadowSamplingMode record nothing in this stub, unlike Unity,
        /// where each queues a command that runs when the buffer executes.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
        {
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
        }

        public void GenerateMips(RenderTargetIdentifier rt)
        {
        }

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
        }

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format,
            RenderTextureReadWrite readWrite)
        {
        }

        public void ReleaseTemporaryRT(int nameID)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void SetShadowSamplingMode(RenderTargetIdentifier shadowmap, ShadowSamplingMode mode)
        {
        }
    }

    public static class GraphicsSettings
    {
        public static bool lightsUseLinearIntensity { get; set; } = true;
    }

    public struct SphericalHarmonicsL2
    {
        private float[] m_coefficients;

        /// <summary>Coefficient of colour channel rgb (0..2), term coefficient (0..8).</summary>
        public float this[int rgb, int coefficient]
        {
            get => m_coefficients == null ? 0f : m_coefficients[rgb * 9 + coefficient];
            set
            {
                if (m_coefficients == null) m_coefficients = new float[27];
                m_coefficients[rgb * 9 + coefficient] = value;
            }
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal Texture Source;
        internal TextureFormat Format;
        internal bool Failed;

        public bool hasError => Failed;

        /// <summary>
        /// Always reports done, even before the callback runs, unlike Unity, where done stays false
        /// until the readback completes.
        /// </summary>
        public bool done => true;

        /// <summary>The texture's pixels in the requested format (float formats give floats per channel).</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            Color[] pixels = Source != null ? Source.Pixels : new Color[0];
            int channels = Format == TextureFormat.RFloat ? 1 : Format == TextureFormat.RGFloat ? 2 : 4;
            if (typeof(T) == typeof(float))
            {
                float[] data = new float[pixels.Length * channels];
                for (int i = 0; i < pixels.Length; i++)
                    for (int c = 0; c < channels; c++)
                        data[i * channels + c] = pixels[i][c];
                return new NativeArray<T>((T[])(object)data, Allocator.Temp);
            }
            if (typeof(T) == typeof(byte))
            {
                byte[] data = new byte[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 c = pixels[i];
                    data[i * 4] = c.r;
                    data[i * 4 + 1] = c.g;
                    data[i * 4 + 2] = c.b;
                    data[i * 4 + 3] = c.a;
                }
                return new NativeArray<T>((T[])(object)data, Allocator.Temp);
            }
            return new NativeArray<T>(0, Allocator.Temp);
        }
    }

    /// <summary>Readbacks answer on the next frame, with the pixels the texture holds.</summary>
    public static class AsyncGPUReadback
    {
        private static readonly List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)> s_pending =
            new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        /// <summary>
        /// mipIndex is ignored in this stub, unlike Unity, where it picks the mip level that is
        /// read back. Only a null source is reported as an error.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest { Source = src, Format = dstFormat, Failed = src == null };
            s_pending.Add((request, callback));
            return request;
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) =>
            Request(src, mipIndex, TextureFormat.RGBAFloat, callback);

        internal static void Deliver()
        {
            if (s_pending.Count == 0) return;
            var due = s_pending.ToArray();
            s_pending.Clear();
            foreach ((AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback) in due)
            {
                callback?.Invoke(request);
            }
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Lines = 3,
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1,
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2,
    }

    public static class Graphics
    {
        /// <summary>Copies (and scales) source into dest; a material pass computes nothing in the stand-in.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null) dest.CopyScaledFrom(source);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            dst.CopyScaledFrom(src);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }

        /// <summary>The stand-in device takes the projection as given (clip depth -1..1).</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float lodBias { get; set; } = 1f;
        /// <summary>
        /// Fixed at Linear in this stub, unlike Unity, where it follows the project's colour space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; }
        public static int shadowCascades { get; set; } = 4;
        public static bool softParticles { get; set; } = true;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Texture customReflectionTexture { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float fogStartDistance { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where the answer depends on the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;

        /// <summary>OpenGLCore normally; Null when the Host runs headless (StandIn.EngineLoop.SetHeadless).</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; internal set; } = GraphicsDeviceType.OpenGLCore;

        public static int graphicsShaderLevel => 50;
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsRawShadowDepthSampling => true;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic;
    }
}
