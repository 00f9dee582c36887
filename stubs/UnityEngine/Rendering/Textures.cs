// Stand-in for the engine: textures that keep their pixels (as float RGBA) and render textures.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every texture's pixels as float colours on the CPU. Raw texel data in the listed
    /// formats is decoded into that store, and pixel reads and writes go straight to it. Render
    /// textures share the same store, so ReadPixels copies from the active one. Nothing is uploaded
    /// to a GPU: Apply only bumps a counter, and mip levels beyond the first are counted but never
    /// stored.
    /// </summary>
    public enum TextureFormat
    {
        RGBA32 = 4,
        RFloat = 18,
        RGBAHalf = 17,
        RGFloat = 19,
        RGBAFloat = 20,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        R16 = 28,
        DefaultHDR = 9,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    /// <summary>Base of all textures: size, sampling settings and (in the stand-in) a float RGBA pixel store.</summary>
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color[] m_pixels;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        public virtual int width => m_width;
        public virtual int height => m_height;

        /// <summary>Pixel store, created (cleared) on first use.</summary>
        internal Color[] Pixels
        {
            get
            {
                int count = Math.Max(0, m_width * m_height);
                if (m_pixels == null || m_pixels.Length != count) m_pixels = new Color[count];
                return m_pixels;
            }
        }

        internal Color PixelClamped(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return Pixels[y * m_width + x];
        }

        /// <summary>Copies src into this texture, scaling to this size (nearest texel).</summary>
        internal void CopyScaledFrom(Texture src)
        {
            if (src == null || src.m_width <= 0 || src.m_height <= 0) return;
            Color[] dst = Pixels;
            for (int y = 0; y < m_height; y++)
            {
                int sy = (int)((y + 0.5f) * src.m_height / m_height);
                for (int x = 0; x < m_width; x++)
                {
                    int sx = (int)((x + 0.5f) * src.m_width / m_width);
                    dst[y * m_width + x] = src.PixelClamped(sx, sy);
                }
            }
        }

        internal override Object CloneAsset()
        {
            Texture copy = (Texture)base.CloneAsset();
            if (m_pixels != null) copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }

        internal override void OnStandInDestroyed()
        {
            m_pixels = null;
        }

        /// <summary>Decodes raw texel data of a format into colours, starting at texel start of pixels.</summary>
        internal static void DecodeInto<T>(T[] data, int sourceStart, TextureFormat format, Color[] pixels, int pixelStart, int count)
            where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data));
            int stride = BytesPerTexel(format);
            int byteStart = sourceStart * Marshal.SizeOf<T>();
            int available = (bytes.Length - byteStart) / stride;
            count = Math.Min(count, Math.Min(available, pixels.Length - pixelStart));
            for (int i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> b = bytes.Slice(byteStart + i * stride, stride);
                pixels[pixelStart + i] = DecodeTexel(b, format);
            }
        }

        internal static int BytesPerTexel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: return 4;
                case TextureFormat.RFloat: return 4;
                case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAHalf: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }

        private static Color DecodeTexel(ReadOnlySpan<byte> b, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                    return new Color(b[0] / 255f, b[1] / 255f, b[2] / 255f, b[3] / 255f);
                case TextureFormat.RFloat:
                    return new Color(BitConverter.ToSingle(b), 0f, 0f, 1f);
                case TextureFormat.RGFloat:
                    return new Color(BitConverter.ToSingle(b), BitConverter.ToSingle(b.Slice(4)), 0f, 1f);
                case TextureFormat.RGBAHalf:
                    return new Color((float)BitConverter.ToHalf(b), (float)BitConverter.ToHalf(b.Slice(2)),
                        (float)BitConverter.ToHalf(b.Slice(4)), (float)BitConverter.ToHalf(b.Slice(6)));
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(b), BitConverter.ToSingle(b.Slice(4)),
                        BitConverter.ToSingle(b.Slice(8)), BitConverter.ToSingle(b.Slice(12)));
                default:
                    return Color.clear;
            }
        }

        internal static TextureFormat ToTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R32_SFloat: return TextureFormat.RFloat;
                case GraphicsFormat.R32G32_SFloat: return TextureFormat.RGFloat;
                case GraphicsFormat.R16G16B16A16_SFloat: return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return TextureFormat.RGBAFloat;
                default: return TextureFormat.RGBA32;
            }
        }
    }

    public class Texture2D : Texture
    {
        private TextureFormat m_format;
        private int m_mipCount;
        private bool m_readable = true;
        private bool m_linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            m_linear = linear;
            m_mipCount = mipChain ? MipCount(width, height) : 1;
        }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            m_width = width;
            m_height = height;
            m_format = ToTextureFormat(format);
            m_mipCount = Math.Max(1, mipCount);
        }

        internal static int MipCount(int width, int height)
        {
            int size = Math.Max(1, Math.Max(width, height));
            int count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }

        private static Texture2D s_white;
        private static Texture2D s_black;

        public static Texture2D whiteTexture => s_white ?? (s_white = Filled("UnityWhite", Color.white));
        public static Texture2D blackTexture => s_black ?? (s_black = Filled("UnityBlack", new Color(0f, 0f, 0f, 0f)));

        private static Texture2D Filled(string name, Color c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.Pixels.Length; i++) t.Pixels[i] = c;
            return t;
        }

        public TextureFormat format => m_format;

        public GraphicsFormat graphicsFormat
        {
            get
            {
                switch (m_format)
                {
                    case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                    case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                    case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                    case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                    default: return m_linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }

        public int mipmapCount => m_mipCount;

        public bool isReadable => m_readable;

        /// <summary>Counts Apply calls (the texture's content version).</summary>
        public uint updateCount { get; private set; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            Pixels[y * m_width + x] = color;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => PixelClamped(x, y);

        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = PixelClamped(x + i, y + j);
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            // Copies as many colours as fit and ignores the rest, whereas Unity reports an error
            // when the array length does not match the texture's pixel count.
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public void SetPixels32(Color32[] colors)
        {
            Color[] p = Pixels;
            for (int i = 0; i < colors.Length && i < p.Length; i++) p[i] = colors[i];
        }

        /// <summary>Raw texel data in the texture's format (mip 0 only is kept).</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for any mip level but 0 is silently dropped, whereas Unity writes it into that
            // mip level.
            if (mipLevel != 0) return;
            DecodeInto(data, sourceDataStartIndex, m_format, Pixels, 0, Pixels.Length);
        }

        /// <summary>Copies from the active render texture (black where nothing is active).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // recalculateMipMaps is ignored, and with no active render texture Unity reads the
            // screen instead of writing black.
            RenderTexture active = RenderTexture.active;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    Color c = active != null ? active.PixelClamped((int)source.x + i, (int)source.y + j) : Color.black;
                    SetPixel(destX + i, destY + j, c);
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only bumps updateCount and clears the readable flag, while Unity uploads the pixels
            // to the GPU here. After makeNoLongerReadable Unity's pixel getters and setters fail,
            // but this stub's keep working on the pixel store.
            updateCount++;
            if (makeNoLongerReadable) m_readable = false;
        }

        internal bool Reinitialize(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = null;
            return true;
        }

        /// <summary>A real PNG (8-bit RGBA) of the pixels, first row of the file = top row of the texture.</summary>
        public byte[] EncodeToPNG() => StandIn.Png.Encode(m_width, m_height, Pixels);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture, resizing it to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!StandIn.Png.TryDecode(data, out int w, out int h, out Color[] pixels)) return false;
            tex.Reinitialize(w, h);
            tex.SetPixels(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public sealed class Texture2DArray : Texture
    {
        private readonly int m_depth;
        private readonly TextureFormat m_format;
        private readonly Color[][] m_slices;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            m_width = width;
            m_height = height;
            m_depth = depth;
            m_format = textureFormat;
            m_slices = new Color[depth][];
        }

        public int depth => m_depth;

        internal Color[] Slice(int element) => m_slices[element] ?? (m_slices[element] = new Color[m_width * m_height]);

        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) return;
            Color[] slice = Slice(element);
            DecodeInto(data, sourceDataStartIndex, m_format, slice, 0, slice.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public struct RenderBuffer
    {
        internal RenderTexture Owner;
    }

    public struct RenderTextureDescriptor
    {
        internal int width { get; set; }
        internal int height { get; set; }
        internal RenderTextureFormat colorFormat { get; set; }
        internal int depthBufferBits { get; set; }
        internal int mipCount { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
            sRGB = true;
            useMipMap = mipCount > 1;
            autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private bool m_created;
        private int m_mipCount = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            m_width = desc.width;
            m_height = desc.height;
            depth = desc.depthBufferBits;
            format = desc.colorFormat;
            useMipMap = desc.useMipMap;
            autoGenerateMips = desc.autoGenerateMips;
            m_mipCount = Math.Max(1, desc.mipCount);
        }

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public int mipmapCount => useMipMap ? (m_mipCount > 1 ? m_mipCount : Texture2D.MipCount(m_width, m_height)) : 1;

        public RenderBuffer colorBuffer => new RenderBuffer { Owner = this };
        public RenderBuffer depthBuffer => new RenderBuffer { Owner = this };

        public bool Create()
        {
            // Always succeeds without allocating anything, and the pixels live in the shared store
            // whether or not Create was called.
            m_created = true;
            return true;
        }

        public bool IsCreated() => m_created;

        public void Release()
        {
            m_created = false;
            m_pixels = null;
        }

        public void GenerateMips()
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Unity reuses pooled textures, but each call here builds a new one, and
            // ReleaseTemporary destroys it instead of returning it to a pool.
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
            DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }
        internal Vector2 pivot { get; private set; }
        internal float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        R16_SFloat = 45,
        R16G16B16A16_SFloat = 48,
        R32_SFloat = 49,
        R32G32_SFloat = 50,
        R32G32B32A32_SFloat = 52,
    }

    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
    }
}
