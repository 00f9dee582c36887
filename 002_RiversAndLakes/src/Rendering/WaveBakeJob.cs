using System.Collections.Generic;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using static RiversAndLakes.Gameplay.PlanSurfaces;
using UnityEngine;

namespace RiversAndLakes.Rendering;

/// <summary>
/// Everything one worker-side wave bake needs, captured on the main thread, and
/// <see cref="Compute"/>, which runs off-thread. The pipeline is
/// <see cref="WaveBake.FillPlanLayers"/> (→ optional cave-lift requery) → <see cref="WaveBake.Finish"/>,
/// with the cave-lift round trip split out so the worker never waits on the main thread.
/// </summary>
internal sealed class WaveBakeJob
{
    /// <summary>Identity passed through unchanged (logging and install).</summary>
    public ZoneKey Key;

    /// <summary>
    /// Patches, PatchOwners and SkipPatch are indexed alike; an owner index past the end of
    /// PatchOwners falls back to Guid.Empty, which normally matches no entry.
    /// </summary>
    public IReadOnlyList<SurfacePatch> Patches;
    public IReadOnlyList<System.Guid> PatchOwners;
    public bool[] SkipPatch;
    /// <summary>The group's entries the worker reads during the layer and channel passes.</summary>
    public List<Entry> Entries;
    public WaveParams Params;
    public float TessEdge;
    public bool CaveProbe;
    public bool FallAvailable;
    public bool LavaAvailable;
    public bool LavaFallAvailable;
    public bool LinearColor;
    /// <summary>The staged ground/shore sampling. When <see cref="LayersFilled"/> is set it
    /// already carries the per-cell layer depths.</summary>
    public ShoreFieldInput Input;
    /// <summary>Distant heightmap reads.</summary>
    public List<DistantRead> Distant;
    /// <summary>The water-body set the worker queries.</summary>
    public WaterBodySet Bodies;

    // --- cave-probe continuation: LayersFilled false -----------------------------------
    /// <summary>True once the layer pass has run.</summary>
    public bool LayersFilled;
    /// <summary>The layer pass's unresolved cave cells. Empty or null skips the requery.</summary>
    public List<int> CaveCells;
    /// <summary>Milliseconds the layer pass took.</summary>
    public double LayersMs;

    // --- raster-only variant (results reuse): skip the mesh bake, rebuild the raster ---
    public bool RasterOnly;
    /// <summary>
    /// Raster-only inputs: the kept ground and cave-floor arrays and the fields are handed to
    /// RebuildRaster as they are, and the mesh fields are not read.
    /// </summary>
    public float[] KeptGround;
    public float[] KeptCaveFloor;
    public ShoreField Field;
    public List<ShoreField> UpperFields;

    /// <summary>
    /// The off-main-thread work: the raster rebuild (raster-only jobs) or the layer pass,
    /// the wave mesh bake and the per-patch channel writes.
    /// </summary>
    public static WaveBakeOutput Compute(WaveBakeJob job)
    {
        // The output always carries the job back, so a cave-probe continuation can resubmit this
        // same job with LayersFilled already set.
        var output = new WaveBakeOutput { Job = job };
        // Raster-only jobs skip the mesh bake entirely and rebuild only the raster.
        if (job.RasterOnly)
        {
            var stage = System.Diagnostics.Stopwatch.GetTimestamp();
            output.Raster = WaveBake.RebuildRaster(job.Key, job.KeptGround, job.KeptCaveFloor,
                job.Field, job.UpperFields, job.Entries, job.Bodies, job.LinearColor);
            output.RasterMs = WaveBake.TicksToMs(System.Diagnostics.Stopwatch.GetTimestamp() - stage);
            return output;
        }

        // On a continuation LayersFilled is already true, so the layer pass is not repeated and
        // the resolved cave cells in Input are kept.
        if (!job.LayersFilled)
        {
            var stage = System.Diagnostics.Stopwatch.GetTimestamp();
            // Without CaveProbe the list is null, so the layer pass collects no cave cells and the
            // requery can never be requested.
            var caveCells = job.CaveProbe ? new List<int>() : null;
            WaveBake.FillPlanLayers(job.Input, job.Entries, caveCells, job.Bodies, job.LinearColor);
            // Distant cave cells are dropped before the count check, so a group whose cave cells
            // are all distant finishes in one pass.
            WaveBake.DropDistantCaveCells(job.Input, caveCells, job.Distant);
            // These are written onto the shared job before any early return, so the main thread
            // can resolve CaveCells and resubmit the same job.
            job.LayersFilled = true;
            job.CaveCells = caveCells;
            job.LayersMs = WaveBake.TicksToMs(System.Diagnostics.Stopwatch.GetTimestamp() - stage);
            // Any unresolved cave cell stops the job here without baking; the channel writes need
            // the lifted depths, so they wait for the main thread.
            if (caveCells is { Count: > 0 })
            {
                output.NeedsCaveProbe = true;
                return output;
            }
        }

        var bake = WaveBake.Finish(job.Key, job.Input, job.Patches, job.Params, job.SkipPatch, job.Bodies,
            job.TessEdge, job.Entries, job.Distant);
        output.Bake = bake;

        // Per-patch channel writes run here; Fill's depth callback is the cave-lift-corrected
        // layer depth over the exact layer depths.
        var byId = new Dictionary<System.Guid, Entry>();
        // Later entries with the same PlanId replace earlier ones, so each plan id maps to exactly
        // one entry.
        foreach (var entry in job.Entries) byId[entry.PlanId] = entry;
        // No entries gives null rather than an empty list, so Fill receives null when the group
        // has nothing to look up.
        List<Entry> allEntries = byId.Count == 0 ? null : new List<Entry>(byId.Values);
        output.Channels = new WavePatchChannels[job.Patches.Count];
        // ChannelMs gains one timing only for each patch that reaches the channel writes, so its
        // count can be below the patch count.
        output.ChannelMs = [];
        for (var i = 0; i < job.Patches.Count; i++)
            output.Channels[i] = BakePatch(job, bake, i, byId, allEntries, output.ChannelMs);
        return output;
    }

    /// <summary>The per-patch channel/normal vertex writes: the five Fill channel blocks,
    /// the fall face omission with its normal rederive, and the depth-fixup index.</summary>
    private static WavePatchChannels BakePatch(
        WaveBakeJob job,
        WaveBake bake,
        int index,
        Dictionary<System.Guid, Entry> byId,
        List<Entry> allEntries,
        List<double> channelMs)
    {
        var patch = job.Patches[index];
        // Patches with no triangles, or with a missing, empty or malformed mesh, yield null rather
        // than partly filled arrays.
        if (patch.Triangles.Count == 0) return null;
        var mesh = bake.Meshes != null && index < bake.Meshes.Length ? bake.Meshes[index] : null;
        // Normals must match vertices one to one, because every channel array and RestNormalsY are
        // sized by the vertex count.
        if (mesh == null || mesh.Vertices.Count == 0 || mesh.Triangles.Count < 3
            || mesh.Normals.Count != mesh.Vertices.Count)
            return null;

        var vertices = mesh.Vertices;
        var triangles = mesh.Triangles;
        var vertexCount = vertices.Count;
        var owner = index < job.PatchOwners.Count ? job.PatchOwners[index] : System.Guid.Empty;
        // An unknown owner leaves entry null; EntryMissing records this, and the later calls are
        // given the null entry as it is.
        byId.TryGetValue(owner, out var entry);

        var result = new WavePatchChannels
        {
            Owner = owner,
            EntryMissing = entry == null,
            Tessellated = bake.Tessellates(entry, mesh),
            Vertices = PlanVolumeManager.ToUnityVertices(vertices),
            Triangles = PlanVolumeManager.ToIndexArray(triangles),
            Normals = PlanVolumeManager.ToUnitNormals(mesh.Normals),
            Ch0 = new Vector4[vertexCount],
            Ch1 = new Vector4[vertexCount],
            Ch2 = new Vector4[vertexCount],
            Ch3 = new Vector4[vertexCount],
            Ch4 = new Vector4[vertexCount],
            Colors = WaterSurfaceChannels.FallFaceColors(mesh.Charts, vertexCount),
            Cpu = new WaveVertex[vertexCount],
        };
        // Rest normals are read from the freshly converted normals before any fall-face rederive
        // changes them.
        var restY = PlanVolumeManager.RestNormalsY(result.Normals, vertexCount);
        var depths = new float[vertexCount];
        var ground = bake.Input;
        var caveProbe = job.CaveProbe;
        var channelStage = System.Diagnostics.Stopwatch.GetTimestamp();
        // The depth callback reads the ground captured on the main thread, never live terrain, so
        // Fill can run on this thread.
        WaterSurfaceChannels.Fill(entry, vertices, restY, bake.Field, bake.Spacing,
            result.Ch0, result.Ch1, result.Ch2, result.Ch3, result.Cpu, allEntries, depths,
            // The layer depth below each surface point (world XZ + Y), sampled from the
            // ground raster and cave-lift corrected.
            vertex => WaterSurfaceChannels.LayerDepthOf(vertex, GroundRaster.Sample(ground, vertex.X, vertex.Z),
                caveProbe),
            bake.Flow,
            result.Ch4,
            result.Tessellated,
            bake.UpperFields, mesh.Charts);
        channelMs.Add(WaveBake.TicksToMs(System.Diagnostics.Stopwatch.GetTimestamp() - channelStage));
        result.Tangents = PlanVolumeManager.SurfaceTangents(result.Normals);
        // Fall faces to omit, when the renderer handles falls for this liquid: the drawn
        // triangles drop them and the normals are rederived.
        var rendererFixesFalls = job.LavaAvailable && WaveBake.IsLava(entry)
            ? job.LavaFallAvailable
            : job.FallAvailable;
        if (rendererFixesFalls)
        {
            // Falls stay null when the entry or its derivation is missing; FallFacesToOmit is
            // still called with null falls.
            var falls = entry is { Derivation: not null } ? entry.Derivation.Falls : null;
            var fixedAway = PlanVolumeManager.FallFacesToOmit(vertices, triangles, mesh.Charts, falls,
                out var drawnTriangles);
            if (fixedAway != null)
            {
                // Rendered holds the drawn triangle list without the omitted fall faces; Triangles
                // keeps the full index list.
                result.Rendered = drawnTriangles;
                // Tangents are rebuilt only when the rederive reports a change, so they keep
                // matching the normals.
                if (PlanVolumeManager.RederiveDrawnNormals(result.Normals, vertices, triangles, fixedAway,
                    depths, falls, result.Cpu))
                    result.Tangents = PlanVolumeManager.SurfaceTangents(result.Normals);
            }
        }

        // The CPU mirror's fallback indices: vertices whose Ch1 stayed NaN.
        List<int> fixups = null;
        // A NaN in Ch1.x is the marker of a vertex left without depth; the CPU mirror uses the
        // collected indices for fallback.
        for (var i = 0; i < vertexCount; i++)
            if (float.IsNaN(result.Ch1[i].x)) (fixups ??= []).Add(i);
        // This stays null when no vertex needs a fallback, which avoids an empty array.
        result.DepthFixups = fixups?.ToArray();

        return result;
    }
}

/// <summary>One worker bake's results, posted back for install on the main thread.</summary>
internal sealed class WaveBakeOutput
{
    public WaveBakeJob Job;
    /// <summary>True when the cave-lift requery is unresolved and the job must continue
    /// after the main thread resolves the cave cells.</summary>
    public bool NeedsCaveProbe;
    public WaveBake Bake;
    public WavePatchChannels[] Channels;
    /// <summary>Per-patch channel-write durations (ms).</summary>
    public List<double> ChannelMs;
    /// <summary>The raster-only variant's result.</summary>
    public RiverFlowField Raster;
    public double RasterMs;
}

/// <summary>One patch's worker-written channel/normal vertex arrays and its CPU vertex mirror.</summary>
internal sealed class WavePatchChannels
{
    // ReSharper disable once NotAccessedField.Global
    public System.Guid Owner;
    public bool EntryMissing;
    public bool Tessellated;
    public Vector3[] Vertices;
    public int[] Triangles;
    public int[] Rendered;
    public Vector3[] Normals;
    public Vector4[] Tangents;
    public Vector4[] Ch0;
    public Vector4[] Ch1;
    public Vector4[] Ch2;
    public Vector4[] Ch3;
    public Vector4[] Ch4;
    public Color[] Colors;
    public WaveVertex[] Cpu;
    public int[] DepthFixups;
}
