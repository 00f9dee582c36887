using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Rendering;

/// <summary>
/// The water flow raster's GPU textures, one set per water group, bound to each of
/// the group's renderers as a material property block. The textures are destroyed
/// when the group is released, and a group that was never bound finds no raster.
///
/// The Ashlands tint that DefaultSurfaceVisual wrote into a renderer's block is
/// carried into the group's block when it is bound.
/// </summary>
internal static class FlowRasterTextures
{
    /// <summary>
    /// These IDs name the shader properties that Upload writes into each group's block.
    /// </summary>
    public static readonly int FlowTexProperty = Shader.PropertyToID("_WwFlowTex");
    public static readonly int FlowAuxTexProperty = Shader.PropertyToID("_WwFlowAuxTex");
    public static readonly int ShoreTexProperty = Shader.PropertyToID("_WwShoreTex");
    public static readonly int SwellTexProperty = Shader.PropertyToID("_WwSwellTex");
    public static readonly int PhaseTexProperty = Shader.PropertyToID("_WwPhaseTex");
    public static readonly int FlowTexRectProperty = Shader.PropertyToID("_WwFlowTexRect");
    public static readonly int FlowTexSizeProperty = Shader.PropertyToID("_WwFlowTexSize");
    public static readonly int LookTexProperty = Shader.PropertyToID("_WwLookTex");
    public static readonly int LookOnProperty = Shader.PropertyToID("_WwLookOn");

    /// <summary>
    /// Lava's own pools, bound only for a raster that carries lava; LavaOn tells
    /// the shader whether they are there.
    /// </summary>
    public static readonly int LavaTexProperty = Shader.PropertyToID("_WwLavaTex");
    public static readonly int LavaAgeTexProperty = Shader.PropertyToID("_WwLavaAgeTex");
    public static readonly int LavaOnProperty = Shader.PropertyToID("_WwLavaOn");

    /// <summary>
    /// One entry per bound group. The entry owns its textures until Release or ReleaseAll destroys
    /// them.
    /// </summary>
    private static readonly Dictionary<GameObject, GroupTextures> s_groups = new();

    /// <summary>
    /// Reused on every Bind so that reading a renderer's block allocates nothing.
    /// </summary>
    private static MaterialPropertyBlock s_scratch;

    public static bool Trace
    {
        get => s_trace;
        set
        {
            // Returning on an unchanged value keeps a second enable from patching SetPropertyBlock
            // twice.
            if (value == s_trace)
            {
                return;
            }

            s_trace = value;
            if (value)
            {
                s_spy = new Harmony("riversandlakes.rastertrace");
                // Only the single-argument SetPropertyBlock overload is watched.
                s_spy.Patch(
                    typeof(Renderer).GetMethod(nameof(Renderer.SetPropertyBlock),
                        new[] { typeof(MaterialPropertyBlock) }),
                    prefix: new HarmonyMethod(typeof(FlowRasterTextures).GetMethod(
                        nameof(SpyBlock), System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static)));
            }
            else
            {
                // UnpatchSelf removes only the patches made under this Harmony id.
                s_spy?.UnpatchSelf();
                s_spy = null;
            }
        }
    }

    private static bool s_trace;
    private static Harmony s_spy;

    /// <summary>Logs every block a zone's surface is given that is not its group's own, with a stack.</summary>
    private static void SpyBlock(Renderer __instance, MaterialPropertyBlock properties)
    {
        // Only renderers named "surface" whose parent is named "zone_..." are watched.
        if (__instance == null || __instance.name != "surface" || __instance.transform.parent == null ||
            !__instance.transform.parent.name.StartsWith("zone_"))
        {
            return;
        }

        // A null block, or a block from a group with no entry, is logged too. Bind stores the
        // group's entry before it sets the block, so its own call stays silent.
        if (!s_groups.TryGetValue(__instance.transform.parent.gameObject, out GroupTextures held) ||
            !ReferenceEquals(held.Block, properties))
        {
            Log("SetPropertyBlock on " + __instance.transform.parent.name +
                (properties == null ? " (null)" : " (not the group's block)"));
        }
    }

    /// <summary>
    /// Skipping two frames starts the stack above Log and its direct caller.
    /// </summary>
    private static void Log(string message) =>
        Plugin.Log.LogInfo("[RiversAndLakes] raster trace: " + message + Environment.NewLine +
            new System.Diagnostics.StackTrace(2, false));

    /// <summary>
    /// Every given surface: how many carry one of ours, and a line for each that
    /// does not, with its material and whether its group holds a raster.
    /// </summary>
    public static string Audit(IEnumerable<MeshRenderer> surfaces)
    {
        StringBuilder unbound = new StringBuilder();
        MaterialPropertyBlock probe = new MaterialPropertyBlock();
        int bound = 0, count = 0;
        foreach (MeshRenderer renderer in surfaces)
        {
            if (renderer == null)
            {
                continue;
            }

            // A surface with no parent is listed under "?" and counts as holding no raster.
            GameObject group = renderer.transform.parent != null ? renderer.transform.parent.gameObject : null;
            bool held = group != null && s_groups.ContainsKey(group);
            renderer.GetPropertyBlock(probe);
            // Any block carrying a flow texture counts as bound, even if it is not the group's
            // own.
            bool has = probe.GetTexture(FlowTexProperty) != null;
            if (has)
            {
                bound++;
            }
            else
            {
                // Null renderers are skipped before this point, so bound plus count covers only
                // live surfaces.
                count++;
            }

            if (!has)
            {
                unbound.Append(Environment.NewLine)
                    .Append("  UNBOUND ").Append(group != null ? group.name : "?")
                    .Append(' ').Append(renderer.name)
                    .Append(" enabled=").Append(renderer.enabled)
                    .Append(" group held a raster=").Append(held)
                    .Append(" shader=")
                    .Append(renderer.sharedMaterial != null ? renderer.sharedMaterial.shader.name : "none");
            }
        }

        return $"[riversandlakes] rasters: {bound} surface(s) bound, {count} unbound; " +
               $"{s_groups.Count} group(s) hold a raster" + unbound;
    }

    /// <summary>
    /// Bumped on every upload, release and release-all, but not on a rebind that only rewrites the
    /// block.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Binds the group's raster to one of its surfaces. The textures are uploaded
    /// once per raster per group; re-binding (the loader reuses a cached group)
    /// only rewrites the block. The Ashlands tint is carried across from whatever
    /// DefaultSurfaceVisual wrote, so it is not lost.
    /// </summary>
    public static bool Bind(GameObject group, MeshRenderer renderer, FlowTexture raster)
    {
        if (group == null || renderer == null || raster == null)
        {
            return false;
        }

        // Uploads when the group has no entry or holds a different raster. The old textures are
        // destroyed first.
        if (!s_groups.TryGetValue(group, out GroupTextures textures) || textures.Raster != raster)
        {
            Release(group);
            if (Trace)
            {
                Log("upload for " + group.name);
            }

            textures = Upload(raster);
            s_groups[group] = textures;
            Version++;
        }

        // DefaultSurfaceVisual wrote the Ashlands tint into the renderer's block;
        // carry it over so it is not lost, and write the whole block back.
        if (s_scratch == null)
        {
            s_scratch = new MaterialPropertyBlock();
        }

        renderer.GetPropertyBlock(s_scratch);
        // The group's block is shared by all its surfaces, so the tint is overwritten with this
        // renderer's value just before it is applied.
        textures.Block.SetFloat(AshlandsTint.Property, s_scratch.GetFloat(AshlandsTint.Property));
        // This must come after the read above, because setting the block replaces what the
        // renderer held, tint included.
        renderer.SetPropertyBlock(textures.Block);
        return true;
    }

    /// <summary>The group's raster, for on-load consumers (the coastal trees).</summary>
    public static bool TryGetRaster(GameObject group, out FlowTexture raster)
    {
        // Null for a group that was never bound or has since been released.
        raster = group != null && s_groups.TryGetValue(group, out GroupTextures textures)
            ? textures.Raster : null;
        return raster != null;
    }

    public static void Release(GameObject group)
    {
        // ReferenceEquals rather than ==, so that a destroyed group, which compares equal to null
        // in Unity, still has its textures freed.
        if (ReferenceEquals(group, null) || !s_groups.TryGetValue(group, out GroupTextures textures))
        {
            return;
        }

        s_groups.Remove(group);
        if (Trace)
        {
            // The name of a destroyed group cannot be read, so a placeholder is logged.
            Log("release " + (group != null ? group.name : "(destroyed group)"));
        }

        Destroy(textures);
        Version++;
    }

    public static void ReleaseAll()
    {
        if (Trace)
        {
            Log("release ALL (" + s_groups.Count + ")");
        }

        // Every group's textures are destroyed here, and the version is bumped even when there
        // were none.
        foreach (GroupTextures textures in s_groups.Values)
        {
            Destroy(textures);
        }

        s_groups.Clear();
        Version++;
    }

    private sealed class GroupTextures
    {
        public FlowTexture Raster;
        public Texture2DArray[] Textures;
        public MaterialPropertyBlock Block;
    }

    private static GroupTextures Upload(FlowTexture raster)
    {
        // Half floats, four channels a pixel, straight from the raster's upload bits.
        long t = HitchMonitor.Stamp();
        Texture2DArray flow = HalfArray("riversandlakes_flow", raster, raster.Flow);
        Texture2DArray aux = HalfArray("riversandlakes_flow_aux", raster, raster.Aux);
        Texture2DArray shoreLayer = HalfArray("riversandlakes_shore", raster, raster.Shore);
        Texture2DArray swell = HalfArray("riversandlakes_swell", raster, raster.Swell);
        // The label is built only when a stamp was taken, that is when t is non-zero.
        t = HitchMonitor.Checkpoint(
            t == 0 ? null : "raster: half layers (" + raster.Width + "x" + raster.Height + "x" +
                            raster.SliceCount + ")", t);

        // The phase texels are uploaded as full floats, four channels a pixel,
        // one slice at a time from the packed array.
        Texture2DArray phase = NewArray("riversandlakes_phase", raster, TextureFormat.RGBAFloat);
        float[] phasePack = raster.UploadPhaseTexels();
        t = HitchMonitor.Checkpoint("raster: phase pack", t);
        // Floats per slice. For example, a 64x64 slice takes 16384 floats, so slice 2 starts at
        // 32768.
        int pixels = raster.Width * raster.Height * 4;
        for (int s = 0; s < raster.SliceCount; s++)
        {
            phase.SetPixelData(phasePack, 0, s, s * pixels);
        }

        // Apply runs once, after every slice is set. The array is unreadable afterwards, so no
        // slice can be written later.
        Fill(phase);
        t = HitchMonitor.Checkpoint("raster: phase upload", t);

        MaterialPropertyBlock block = new MaterialPropertyBlock();
        block.SetTexture(FlowTexProperty, flow);
        block.SetTexture(FlowAuxTexProperty, aux);
        block.SetTexture(ShoreTexProperty, shoreLayer);
        block.SetTexture(SwellTexProperty, swell);
        block.SetTexture(PhaseTexProperty, phase);
        // Origin in raster cells plus the reciprocal size. A width of 128 gives 0.0078125.
        block.SetVector(FlowTexRectProperty,
            new Vector4(raster.OriginI, raster.OriginJ, 1f / raster.Width, 1f / raster.Height));
        block.SetVector(FlowTexSizeProperty,
            new Vector4(raster.Width, raster.Height, raster.SliceCount, 0f));

        // The look (rapids foam, mouth blooms) is a separate array; without it the
        // look gate stays off.
        Texture2DArray look = raster.Look != null
            ? HalfArray("riversandlakes_look", raster, raster.Look, 4) : null;
        if (look != null)
        {
            block.SetTexture(LookTexProperty, look);
        }

        // 0 = no look, 1 = a look, 2 = a look with mouths or rapids.
        block.SetFloat(LookOnProperty, look == null ? 0f : raster.HasMouth || raster.HasRapids ? 2f : 1f);

        // Everything that Destroy must free for this group, lava included.
        var uploaded = new List<Texture2DArray> { flow, aux, shoreLayer, swell, phase };
        if (look != null)
        {
            uploaded.Add(look);
        }

        if (raster.Lava != null)
        {
            // Lava's own pools ride the block whenever the raster carries lava.
            UploadLava(raster, out Texture2DArray lava, out Texture2DArray lavaAge);
            block.SetTexture(LavaTexProperty, lava);
            block.SetTexture(LavaAgeTexProperty, lavaAge);
            uploaded.Add(lava);
            uploaded.Add(lavaAge);
        }

        // Written either way, so the shader reads 0 rather than an unset value when there is no
        // lava.
        block.SetFloat(LavaOnProperty, raster.Lava != null ? 1f : 0f);

        _ = HitchMonitor.Checkpoint("raster: look + lava", t);

        // The raster's upload data is no longer needed once it is on the GPU.
        raster.ForgetUpload();
        return new GroupTextures { Raster = raster, Textures = uploaded.ToArray(), Block = block };
    }

    /// <summary>
    /// Lava's heat and age: the first two lava layers of each slice as half floats,
    /// two array elements a slice, and the first two channels of the third layer as
    /// full floats, one element a slice.
    /// </summary>
    private static void UploadLava(FlowTexture raster, out Texture2DArray lava, out Texture2DArray age)
    {
        int pixelsPerSlice = raster.Width * raster.Height;
        // The heat pair is filtered bilinearly.
        lava = NewArray("riversandlakes_lava", raster, TextureFormat.RGBAHalf, raster.SliceCount * 2);
        // This overrides NewArray's point filtering. The age array stays point-filtered.
        lava.filterMode = FilterMode.Bilinear;
        age = NewArray("riversandlakes_lava_age", raster, TextureFormat.RGFloat);
        float[] slice = new float[pixelsPerSlice * 4];
        float[] decay = new float[pixelsPerSlice * 2];
        for (int s = 0; s < raster.SliceCount; s++)
        {
            for (int layer = 0; layer < 2; layer++)
            {
                // Assumes each lava layer is contiguous, Width*Height*4 floats from LavaOffset(s,
                // layer, 0, 0).
                Array.Copy(raster.Lava, raster.LavaOffset(s, layer, 0, 0), slice, 0, pixelsPerSlice * 4);
                lava.SetPixelData(FlowTexture.HalfBits(slice), 0, s * 2 + layer, 0);
            }

            // The age keeps the first two channels of the third layer.
            int srcOffset = raster.LavaOffset(s, 2, 0, 0);
            for (int i = 0; i < pixelsPerSlice; i++)
            {
                // Pixel i starts at srcOffset + i*4, and only channels 0 and 1 are kept.
                decay[i * 2] = raster.Lava[srcOffset + i * 4];
                decay[i * 2 + 1] = raster.Lava[srcOffset + i * 4 + 1];
            }

            // The decay buffer is fully rewritten for every slice before it is uploaded.
            age.SetPixelData(decay, 0, s, 0);
        }

        Fill(lava);
        Fill(age);
    }

    /// <summary>
    /// A texture array of half floats, four channels a pixel, filled from the
    /// raster's UploadBits.
    /// </summary>
    private static Texture2DArray HalfArray(string name, FlowTexture raster, float[] layer, int layers = 1)
    {
        long t = HitchMonitor.Stamp();
        // SliceCount*layers elements. Element k is read from bits at offset k*Width*Height*4.
        Texture2DArray texture = NewArray(name, raster, TextureFormat.RGBAHalf, raster.SliceCount * layers);
        t = HitchMonitor.Checkpoint("raster: create textures", t);
        ushort[] bits = raster.UploadBits(layer);
        t = HitchMonitor.Checkpoint("raster: half bits", t);
        // Each element at an offset of its own.
        int pixels = raster.Width * raster.Height * 4;
        for (int slice = 0; slice < raster.SliceCount * layers; slice++)
        {
            texture.SetPixelData(bits, 0, slice, slice * pixels);
        }

        Fill(texture);
        _ = HitchMonitor.Checkpoint("raster: fill + apply", t);
        return texture;
    }

    private static void Fill(Texture2DArray texture)
    {
        // No mipmaps; the CPU copy is released once uploaded.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    }

    /// <summary>
    /// An element count of 0 or less means one element per slice. Linear means no sRGB conversion.
    /// The contents are undefined until SetPixelData fills them.
    /// </summary>
    private static Texture2DArray NewArray(string name, FlowTexture raster, TextureFormat format,
                                           int elements = 0) =>
        new Texture2DArray(raster.Width, raster.Height, elements > 0 ? elements : raster.SliceCount,
            format, mipChain: false, linear: true, createUninitialized: true)
        {
            name = name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 0,
            hideFlags = HideFlags.DontSave
        };

    private static void Destroy(GroupTextures textures)
    {
        foreach (Texture2DArray texture in textures.Textures)
        {
            // Skips entries that were already destroyed.
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
    }
}
