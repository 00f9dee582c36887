/*
 * Turns a FlowTexture's float layers into Texture2DArrays and one MaterialPropertyBlock per group
 * GameObject, caching them so a renderer can be rebound without uploading again. Bind uploads only
 * when the group is new or now carries a different raster object, and it releases the old textures
 * first. Release and ReleaseAll destroy every texture an entry made. Version rises on each upload
 * and release so holders can tell that something changed. Each model slice of the raster becomes
 * one array element, except the look layer (four per slice) and the lava bands (two per slice).
 */
using System.Collections.Generic;
using Jotunn.Managers;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Rendering;

/// <summary>Uploads FlowTexture as 2D texture arrays, one model per array slice. Cached per visible model so the
/// textures are made once, not per frame, and released with the model. The shader needs Texture2DArray.</summary>
internal static class FlowRasterTextures
{
    public static readonly int FlowTexProperty = Shader.PropertyToID("_WwFlowTex");
    public static readonly int FlowAuxTexProperty = Shader.PropertyToID("_WwFlowAuxTex");
    public static readonly int ShoreTexProperty = Shader.PropertyToID("_WwShoreTex");
    public static readonly int SwellTexProperty = Shader.PropertyToID("_WwSwellTex");
    public static readonly int PhaseTexProperty = Shader.PropertyToID("_WwPhaseTex");
    public static readonly int FlowTexRectProperty = Shader.PropertyToID("_WwFlowTexRect");
    public static readonly int FlowTexSizeProperty = Shader.PropertyToID("_WwFlowTexSize");
    public static readonly int LookTexProperty = Shader.PropertyToID("_WwLookTex");
    public static readonly int LookOnProperty = Shader.PropertyToID("_WwLookOn");
    public static readonly int LavaTexProperty = Shader.PropertyToID("_WwLavaTex");
    public static readonly int LavaAgeTexProperty = Shader.PropertyToID("_WwLavaAgeTex");
    public static readonly int LavaOnProperty = Shader.PropertyToID("_WwLavaOn");

    /// <summary>
    /// Textures lists every array made for this raster, so Destroy can free them all; Block is
    /// built once at upload and then handed to the renderer on every Bind of the group.
    /// </summary>
    private sealed class GroupTextures
    {
        public FlowTexture Raster;
        public Texture2DArray[] Textures;
        public MaterialPropertyBlock Block;
    }

    /// <summary>
    /// One entry per group object; it stays until Release or ReleaseAll, so a group that is never
    /// released keeps its textures alive.
    /// </summary>
    private static readonly Dictionary<GameObject, GroupTextures> s_groups = new Dictionary<GameObject, GroupTextures>();
    /// <summary>
    /// Shared block used only to read the renderer's current properties; it is never applied to a
    /// renderer.
    /// </summary>
    private static MaterialPropertyBlock s_scratch;

    public static int Version { get; private set; }

    public static bool Bind(GameObject group, MeshRenderer renderer, FlowTexture raster)
    {
        if (group == null || renderer == null || raster == null) return false;

        GroupTextures textures;
        // Reference comparison: a new FlowTexture object for the same group forces a full
        // re-upload, even if its contents are equal.
        if (!s_groups.TryGetValue(group, out textures) || textures.Raster != raster)
        {
            Release(group);
            textures = Upload(raster);
            s_groups[group] = textures;
            Version++;
        }

        if (s_scratch == null) s_scratch = new MaterialPropertyBlock();
        // SetPropertyBlock replaces the renderer's whole block, so the Ashlands tint already on
        // the renderer is read first and copied into the cached block; without this copy the tint
        // would be reset on every Bind.
        renderer.GetPropertyBlock(s_scratch);
        textures.Block.SetFloat(AshlandsTint.Property, s_scratch.GetFloat(AshlandsTint.Property));
        renderer.SetPropertyBlock(textures.Block);
        return true;
    }

    public static bool TryGetRaster(GameObject group, out FlowTexture raster)
    {
        GroupTextures textures;
        raster = group != null && s_groups.TryGetValue(group, out textures) ? textures.Raster : null;
        return raster != null;
    }

    public static void Release(GameObject group)
    {
        GroupTextures textures;
        // The object cast makes this a plain reference check, so a group whose Unity object is
        // already destroyed (and compares equal to null) can still be found and released.
        if ((object)group == null || !s_groups.TryGetValue(group, out textures)) return;
        s_groups.Remove(group);
        Destroy(textures);
        Version++;
    }

    /// <summary>Asset purge: forget the mapping, lose the textures.</summary>
    public static void ReleaseAll()
    {
        foreach (GroupTextures textures in s_groups.Values) Destroy(textures);
        s_groups.Clear();
        Version++;
    }

    private static GroupTextures Upload(FlowTexture raster)
    {
        Texture2DArray flowTexture = HalfArray("riversandlakes_flow", raster, raster.Flow);
        Texture2DArray flowAuxTexture = HalfArray("riversandlakes_flow_aux", raster, raster.Aux);
        Texture2DArray shoreTexture = HalfArray("riversandlakes_shore", raster, raster.Shore);
        Texture2DArray swellTexture = HalfArray("riversandlakes_swell", raster, raster.Swell);
        Texture2DArray phaseTexture = NewArray("riversandlakes_phase", raster, TextureFormat.RGBAFloat);
        float[] phaseAll = raster.PhaseHeightTexels();
        // Floats per slice: four channels per texel. A 64x64 raster gives 16384 floats for each
        // slice.
        int pixels = raster.Width * raster.Height * 4;
        float[] phase = new float[pixels];
        for (int d = 0; d < raster.SliceCount; d++)
        {
            // PhaseHeightTexels returns all slices back to back, so slice d starts at d * pixels.
            System.Array.Copy(phaseAll, d * pixels, phase, 0, pixels);
            phaseTexture.SetPixelData(phase, 0, d);
        }
        phaseTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        MaterialPropertyBlock block = new MaterialPropertyBlock();
        block.SetTexture(FlowTexProperty, flowTexture);
        block.SetTexture(FlowAuxTexProperty, flowAuxTexture);
        block.SetTexture(ShoreTexProperty, shoreTexture);
        block.SetTexture(SwellTexProperty, swellTexture);
        block.SetTexture(PhaseTexProperty, phaseTexture);
        // Origin in the raster's grid coordinates, plus the reciprocals of width and height.
        block.SetVector(FlowTexRectProperty, new Vector4(raster.OriginI, raster.OriginJ, 1f / raster.Width, 1f / raster.Height));
        block.SetVector(FlowTexSizeProperty, new Vector4(raster.Width, raster.Height, raster.SliceCount, 0f));
        // The look layer uploads four array elements per model slice.
        Texture2DArray lookTexture = raster.Look != null ? HalfArray("riversandlakes_look", raster, raster.Look, 4) : null;
        if (lookTexture != null) block.SetTexture(LookTexProperty, lookTexture);
        // 0 when there is no look layer, 2 when it exists and the raster has a mouth or rapids,
        // otherwise 1.
        block.SetFloat(LookOnProperty, lookTexture == null ? 0f : ((raster.HasMouth || raster.HasRapids) ? 2f : 1f));
        List<Texture2DArray> uploaded = new List<Texture2DArray> { flowTexture, flowAuxTexture, shoreTexture, swellTexture, phaseTexture };
        if (lookTexture != null) uploaded.Add(lookTexture);
        if (raster.Lava != null)
        {
            UploadLava(raster, out Texture2DArray lavaTexture, out Texture2DArray lavaAgeTexture);
            block.SetTexture(LavaTexProperty, lavaTexture);
            block.SetTexture(LavaAgeTexProperty, lavaAgeTexture);
            uploaded.Add(lavaTexture);
            uploaded.Add(lavaAgeTexture);
        }
        block.SetFloat(LavaOnProperty, raster.Lava != null ? 1f : 0f);

        return new GroupTextures { Raster = raster, Textures = uploaded.ToArray(), Block = block };
    }

    /// <summary>Lava bands 0/1 upload as half-float slices, two per model slice; the first two channels of band 2
    /// upload separately as two floats per texel.</summary>
    private static void UploadLava(FlowTexture raster, out Texture2DArray lava, out Texture2DArray age)
    {
        int pixels = raster.Width * raster.Height;
        // Two elements per model slice; band b of slice d goes to element d * 2 + b, so slice 3
        // uses elements 6 and 7.
        lava = NewArray("riversandlakes_lava", raster, TextureFormat.RGBAHalf, raster.SliceCount * 2);
        // The lava array overrides the point filtering NewArray sets.
        lava.filterMode = FilterMode.Bilinear;
        age = NewArray("riversandlakes_lava_age", raster, TextureFormat.RGFloat);
        float[] layer = new float[pixels * 4];
        float[] lavaAge = new float[pixels * 2];
        for (int d = 0; d < raster.SliceCount; d++)
        {
            for (int band = 0; band < 2; band++)
            {
                // LavaOffset gives where this band of this slice starts in the flat Lava array;
                // pixels * 4 floats are copied, which is all four channels of each texel.
                System.Array.Copy(raster.Lava, raster.LavaOffset(d, band, 0, 0), layer, 0, pixels * 4);
                lava.SetPixelData(FlowTexture.HalfBits(layer), 0, d * 2 + band);
            }
            // Band 2 keeps only channels 0 and 1 of each texel: the source stride is 4 and the
            // target stride is 2, so texel i reads film + 4i and film + 4i + 1.
            int film = raster.LavaOffset(d, 2, 0, 0);
            for (int i = 0; i < pixels; i++)
            {
                lavaAge[i * 2] = raster.Lava[film + i * 4];
                lavaAge[i * 2 + 1] = raster.Lava[film + i * 4 + 1];
            }
            age.SetPixelData(lavaAge, 0, d);
        }
        lava.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        age.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    }

    // RGBAHalf everywhere.
    private static Texture2DArray HalfArray(string name, FlowTexture raster, float[] layer, int layers = 1)
    {
        Texture2DArray texture = NewArray(name, raster, TextureFormat.RGBAHalf, raster.SliceCount * layers);
        // The whole layer is converted to half bits once, then cut into elements. With layers 4
        // and SliceCount 3 this gives 12 elements, each pixels ushorts long.
        ushort[] bits = FlowTexture.HalfBits(layer);
        int pixels = raster.Width * raster.Height * 4;
        ushort[] slice = new ushort[pixels];
        for (int d = 0; d < raster.SliceCount * layers; d++)
        {
            System.Array.Copy(bits, d * pixels, slice, 0, pixels);
            texture.SetPixelData(slice, 0, d);
        }
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    /// <summary>
    /// elements of 0 or less means one element per model slice. Point filtering, clamping and no
    /// mip chain keep each texel exactly as uploaded.
    /// </summary>
    private static Texture2DArray NewArray(string name, FlowTexture raster, TextureFormat format, int elements = 0)
    {
        Texture2DArray texture = new Texture2DArray(raster.Width, raster.Height, elements > 0 ? elements : raster.SliceCount,
            format, mipChain: false, linear: true) { name = name };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 0;
        texture.hideFlags = HideFlags.DontSave; // released with the model, not by unloading unused assets
        return texture;
    }

    private static void Destroy(GroupTextures textures)
    {
        // Null entries are skipped.
        foreach (Texture2DArray t in textures.Textures)
        {
            if (t != null) UnityEngine.Object.Destroy(t);
        }
    }
}
