/*
 * Finds the water zone group nearest a point and gathers its readable surface meshes. It writes
 * those meshes and much of the state around them as one JSON file, then returns a one-line status
 * message. Write merges every surface's vertices, normals, indices, five UV sets and colors into
 * parallel flat lists, rebasing each mesh's indices by the running vertex count, then picks the
 * output path and collects the fall sheets. BuildJson emits the main object. Write then splices in
 * the material, the per-surface records and the rain text, each time cutting the final '}' and
 * appending a new member, so each splice relies on the text so far ending in '}'. Small helpers
 * build the text by hand with invariant-culture numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace RiversAndLakes.Rendering;

/// <summary>
/// Exports the live water surface around the player as JSON. The file carries the mesh with every
/// populated channel, the terrain beside it, the shader's properties and the lighting the surface is
/// drawn with. Each vertex also carries the chart the surface built its arrays from.
/// </summary>
internal static class WaveDump
{
    /// <summary>
    /// Metres added to each side of the water's bounds before the terrain grid is sampled. For
    /// example, water spanning x 10.3 to 20.7 gives columns from floor(2.3) = 2 to ceil(28.7) = 29,
    /// which is 28 columns.
    /// </summary>
    const float TerrainMargin = 8f;
    /// <summary>
    /// Cells per side of the raycast bed. At 384 × 0.25 m this spans 96 m, which matches the 48 m
    /// half-width BuildJson uses for the bed's origin.
    /// </summary>
    const int DetailBedCells = 384;
    /// <summary>
    /// Bed cell size in metres; each ray is cast through a cell's centre.
    /// </summary>
    const float DetailBedCell = 0.25f;
    /// <summary>
    /// Height above near.y where each bed ray starts. With the 100 m ray length, rays reach down to
    /// 60 m below near.y.
    /// </summary>
    const float DetailBedAbove = 40f;

    /// <summary>
    /// Shader global vectors read with Shader.GetGlobalVector and written under "globals" in the
    /// material record. They are read the same way whichever material was picked.
    /// </summary>
    static readonly string[] DumpedGlobals = new[] { "_WwOptics", "_WwBlueDeep", "_WwBlueShallow", "_WwBloomCeiling", "_WwRain" };
    // Textures counted as knobs, alongside the tuning properties the commands file names.
    static readonly string[] OwnTextures = new[] { "_FoamDetailTex", "_FlowNoiseTex", "_WwDetailTex" };

    /// <summary>
    /// Writes the surfaces spawned under the player's zone group. That means the open water (every object
    /// named "surface"), every fall sheet, and the per-vertex wave channels they ship with. Everything is
    /// read off the built meshes, so the dump is exactly what Unity rendered.
    /// </summary>
    public static string Write(Vector3 near, string path)
    {
        // With no spawned group this returns a message instead of throwing. The zone key and group
        // object found here drive every step below.
        if (!PlanVolumeManager.TryGetNearestGroup(near, out var zone, out var group))
            return "[riversandlakes] wavedump: no plan water zone group is spawned";

        // These are parallel per-vertex lists: entry i of positions, normals, each channel list
        // and colors all describe the same vertex. This holds because every accepted surface
        // appends exactly verts.Length entries to each list.
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var indices = new List<int>();
        // One list per UV set 0 to 4. They are written as ch0 to ch4 in BuildJson and match the
        // keys of its channel_layout block.
        var channels = new[] { new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>() };
        int surfaceCount = 0, tessellatedCount = 0;
        var colors = new List<Color>();

        // Scratch buffer reused for every GetUVs call and cleared before each fill, so data from
        // one mesh or set never leaks into the next.
        var renderUvs = new List<Vector4>();
        var meshes = new List<Mesh>();
        var meshTessellated = new List<bool>();
        // x is the surface's first vertex in the combined lists and y is its first index.
        // SurfacesJson uses these to place each surface's records and chart ids.
        var surfaceStarts = new List<Vector2Int>();
        Material material = null;
        bool materialTessellated = false;
        // The true argument includes inactive children, so surfaces whose objects are disabled are
        // dumped as well.
        foreach (var filter in group.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            // Only objects named exactly "surface" are taken. Meshes not marked readable are
            // skipped because their vertex data cannot be read from the CPU side.
            if (filter.gameObject.name != "surface" || mesh == null || !mesh.isReadable) continue;

            var verts = mesh.vertices;
            var nrm = mesh.normals;
            var tris = mesh.triangles;
            // start is the vertex count before this mesh is added. Adding it to each triangle
            // index rebases local indices: after a 100-vertex first mesh, the second mesh's index
            // 0 becomes 100.
            int start = positions.Count;
            positions.AddRange(verts);
            // Missing normals default to straight up, so normals stays as long as positions.
            for (int i = 0; i < verts.Length; i++) normals.Add(i < nrm.Length ? nrm[i] : Vector3.up);
            for (int i = 0; i < tris.Length; i++) indices.Add(tris[i] + start);
            for (int c = 0; c < channels.Length; c++)
            {
                renderUvs.Clear();
                mesh.GetUVs(c, renderUvs);
                // UV sets that are absent or shorter than the vertex list are padded with zero
                // vectors, so every channel keeps one entry per vertex.
                for (int i = 0; i < verts.Length; i++) channels[c].Add(i < renderUvs.Count ? renderUvs[i] : Vector4.zero);
            }
            var tint = mesh.colors;
            // Missing vertex colors are padded with Color.clear, which is all zeros.
            for (int i = 0; i < verts.Length; i++) colors.Add(i < tint.Length ? tint[i] : Color.clear);
            surfaceCount++;

            // Every surface is kept, together with where its vertices and indices start. The material
            // comes from a tessellated surface when there is one.
            var renderer = filter.GetComponent<MeshRenderer>();
            bool tessellated = PlanVolumeManager.IsTessellatedSurface(renderer);
            meshes.Add(mesh);
            meshTessellated.Add(tessellated);
            // indices.Count - tris.Length is this mesh's first index because its triangles were
            // appended just above.
            surfaceStarts.Add(new Vector2Int(start, indices.Count - tris.Length));
            if (tessellated) tessellatedCount++;
            // The first material seen is kept until a tessellated surface turns up. The first
            // tessellated surface's material then replaces it and stays, since a later swap needs
            // tessellated && !materialTessellated.
            if (renderer != null && renderer.sharedMaterial != null
                && (material == null || (tessellated && !materialTessellated)))
            {
                material = renderer.sharedMaterial;
                materialTessellated = tessellated;
            }
        }
        // This check runs before any directory or file is created, so a group with no readable
        // surface leaves nothing on disk.
        if (positions.Count == 0)
            return $"[riversandlakes] wavedump: zone {zone.X},{zone.Z} has no readable surface mesh";

        // With no path given, a timestamped file is created in a folder under persistentDataPath.
        // For example, zone 3,-2 gives wavedump_3_-2_<date>_<time>.json.
        if (string.IsNullOrEmpty(path))
        {
            var dir = Path.Combine(Application.persistentDataPath, "RiversAndLakesDumps");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, $"wavedump_{zone.X}_{zone.Z}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        }
        else
        {
            // With a path given, only its parent directory is created. GetFullPath resolves a
            // relative path against the process's working directory.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        var fallMeshes = new List<Mesh>();
        // A second pass over the same children picks out fall sheets: readable meshes with at
        // least one submesh. They are not merged into the surface lists; BuildJson writes each
        // sheet as its own record.
        foreach (var filter in group.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (filter.gameObject.name != "waterfall_sheet" || mesh == null || !mesh.isReadable || mesh.subMeshCount < 1) continue;
            fallMeshes.Add(mesh);
        }

        // The CPU cannot read the shader's rasters back off the device. The dump therefore carries the
        // source raster that the textures were built from.
        FlowRasterTextures.TryGetRaster(group, out var flowTexture);
        // flowTexture stays null when the group has no raster. BuildJson then omits flow_texture
        // and landings, and the status message omits the raster size. The tessellation flag is
        // true if any one surface was tessellated.
        string json = BuildJson(
            $"ingame_{zone.X}_{zone.Z}", zone, near, positions, normals, indices, channels, colors, fallMeshes, flowTexture,
            tessellatedCount > 0, WaveSurfaces.TessGlobal());
        // The material's actual knobs and constants, so the report says what those vertices were scaled
        // by rather than a hardcoded copy of that shader's file.
        if (material != null)
            json = json.Substring(0, json.LastIndexOf('}')) + ",\"material\":" + MaterialJson(material, path) + "}";

        // meshes and meshTessellated are passed in the order the surfaces were collected, the same
        // order as surfaceStarts. SurfacesJson indexes all three by the same i.
        var described = PlanVolumeManager.DescribeSurfaces(zone, meshes, meshTessellated);
        // Each splice strips the last '}' and appends it again after the new member, so the file
        // stays one object. The material splice runs only when a material was found.
        json = json.Substring(0, json.LastIndexOf('}')) + "," + SurfacesJson(described, meshes, surfaceStarts, positions.Count) + "}";
        // The rain description is escaped for backslashes and quotes only, the same escaping Prop
        // applies.
        json = json.Substring(0, json.LastIndexOf('}')) + ",\"rain\":\"" + RainRipples.Describe().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(path, json, new UTF8Encoding(false));

        var waterfallSheets = fallMeshes.Count;
        // When no wave surfaces are counted, the message warns that the mesh is unrefined and the
        // wave channels are zero.
        bool wavesArmed = WaveSurfaces.SurfaceCount > 0;
        return $"[riversandlakes] wavedump: zone {zone.X},{zone.Z}: {surfaceCount} surface(s), {waterfallSheets} fall sheet(s), "
            + (flowTexture != null ? $"lake flow raster {flowTexture.Width}x{flowTexture.Height}, " : string.Empty)
            + $"{positions.Count} vertices, {indices.Count / 3} triangles{(wavesArmed ? string.Empty : " (waves off: unrefined mesh, zero wave channels)")} -> {path}";
    }

    /// <summary>
    /// One record per surface mesh spawned under the zone group. Each record gives the plan behind it, its
    /// patch, and where its vertices sit in the file, so the per-vertex wave channels and chart ids can be
    /// read back off their own range. A mesh that no plan matches is still recorded (matched false).
    /// </summary>
    static string SurfacesJson(
        List<PlanVolumeManager.SurfaceDebugInfo> described, List<Mesh> meshes, List<Vector2Int> starts, int vertexCount)
    {
        var json = new StringBuilder();
        // One chart id per vertex of the combined list. vertexCount is the positions count from
        // Write, so these ids line up with the water arrays in the same file.
        var charts = new int[vertexCount];
        // -2 marks a vertex that no surface's chart covers.
        for (int v = 0; v < vertexCount; v++) charts[v] = -2;

        Key(json, "surfaces").Append('[');
        // The loop runs over described, and meshes and starts are read at the same index, so all
        // three lists must be in the same surface order.
        for (int i = 0; i < described.Count; i++)
        {
            var surface = described[i];
            int vertices = meshes[i].vertexCount;
            int triangles = 0;
            // The triangle count sums each submesh's index count divided by three.
            for (int s = 0; s < meshes[i].subMeshCount; s++) triangles += (int)meshes[i].GetIndexCount(s) / 3;
            if (i > 0) json.Append(',');
            json.Append('{');
            Key(json, "matched").Append(surface.Matched ? "true" : "false").Append(',');
            // Unmatched surfaces get an empty plan string rather than a missing key, so every
            // record has the same keys.
            Prop(json, "plan", surface.Matched ? surface.Plan.ToString() : string.Empty).Append(',');
            Key(json, "patch").Append(surface.Patch.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(json, "zone").Append('[').Append(surface.Zone.X.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(surface.Zone.Z.ToString(CultureInfo.InvariantCulture)).Append("],");
            Key(json, "tessellated").Append(surface.Tessellated ? "true" : "false").Append(',');
            Key(json, "vertex_start").Append(starts[i].x.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(json, "vertex_count").Append(vertices.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(json, "index_start").Append(starts[i].y.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(json, "triangles").Append(triangles.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(json, "omitted_fall_triangles").Append(surface.OmittedTriangles.ToString(CultureInfo.InvariantCulture));
            json.Append('}');
            // Chart ids are copied into this surface's vertex range. The copy stops at whichever
            // ends first, the chart array or the combined vertex list, so it never writes past
            // charts.
            if (surface.Charts != null)
                for (int v = 0; v < surface.Charts.Length && starts[i].x + v < vertexCount; v++)
                    charts[starts[i].x + v] = surface.Charts[v];
        }
        // The surfaces array ends with a comma because vertex_chart follows. The returned text has
        // no enclosing braces; Write splices it into the top-level object.
        json.Append("],");
        Key(json, "vertex_chart").Append('[');
        // Sep adds a comma before every element except index 0, which keeps the array valid.
        for (int v = 0; v < vertexCount; v++) Sep(json, v).Append(charts[v].ToString(CultureInfo.InvariantCulture));
        json.Append(']');
        return json.ToString();
    }

    /// <summary>
    /// The dump's JSON. It holds the water mesh and its channels, the raw per-vertex fields, and the terrain
    /// around the water. It also holds the cameras, the wave constants and uniforms, and the flow raster.
    /// Last come the fall sheets and their ground captures, a raycast bed around the player, and the plans
    /// behind the zone.
    /// </summary>
    static string BuildJson(
        string name, ZoneKey zone, Vector3 near, List<Vector3> positions, List<Vector3> normals, List<int> indices,
        List<Vector4>[] channels, List<Color> colors, List<Mesh> sheets, FlowTexture flowTexture, bool tessellated, Vector4 tess)
    {
        // Bounds start at opposite infinities so the first vertex sets both ends. Write guarantees
        // at least one vertex.
        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
        float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
        var waterHeights = new List<float>(positions.Count);
        int vertexCount = positions.Count;
        for (int i = 0; i < vertexCount; i++)
        {
            var position = positions[i];
            minX = Mathf.Min(minX, position.x);
            maxX = Mathf.Max(maxX, position.x);
            minZ = Mathf.Min(minZ, position.z);
            maxZ = Mathf.Max(maxZ, position.z);
            waterHeights.Add(position.y);
        }
        // The reference water level is the median vertex height, taking the upper middle for an
        // even count. For example, heights 1, 2, 5, 9 give index 2, which is 5.
        waterHeights.Sort();
        float waterLevel = waterHeights[waterHeights.Count / 2];

        // Capacity is a rough guess of 256 characters per vertex, to cut down on buffer growth.
        var json = new StringBuilder(vertexCount * 256);
        json.Append('{');
        Prop(json, "name", name).Append(',');
        // The tessellated and tess keys are present only when some surface was tessellated.
        if (tessellated)
        {
            // The tessellation settings the surfaces were built against.
            Key(json, "tessellated").Append("true,");
            Key(json, "tess").Append('[').Append(Num(tess.x)).Append(',').Append(Num(tess.y)).Append(',')
                .Append(Num(tess.z)).Append(',').Append(Num(tess.w)).Append("],");
        }

        Prop(json, "description", $"In-game dump of RiversAndLakes zone group {zone.X},{zone.Z} "
            + $"(riversandlakes_wavedump, {DateTime.Now:yyyy-MM-dd HH:mm:ss})").Append(',');
        Key(json, "water_level").Append(Num(waterLevel)).Append(',');
        Key(json, "bounds").Append("{\"x\":[").Append(Num(minX)).Append(',').Append(Num(maxX))
            .Append("],\"z\":[").Append(Num(minZ)).Append(',').Append(Num(maxZ)).Append("]},");
        // The mesh block's spacing, fine, coarse and margin fields are fixed zeros here. Only the
        // vertex and triangle counts come from the data.
        Key(json, "mesh").Append("{\"type\":\"ingame\",\"spacing\":0,\"fine\":0,\"coarse\":0,\"margin_under_bank_m\":0,")
            .Append("\"vertices\":").Append(vertexCount).Append(",\"triangles\":").Append(indices.Count / 3).Append("},");
        // Constant text labels for what each component of ch0 to ch4 and color holds. They are not
        // derived from the data.
        Key(json, "channel_layout").Append("{\"ch0\":\"(tau s, d m, n.x, n.z)\",\"ch1\":\"(depth01, lateral m, h m, lakeScale)\",")
            .Append("\"ch2\":\"(velocityX, velocityZ, psi cycles, seamW)\",\"ch3\":\"(turbulence01, fall01, tauStep s, plunge01)\",")
            .Append("\"ch4\":\"(foam01, shear 1/s, rasterMode 0 none / 1 lake / 2 river, slice)\",")
            .Append("\"color\":\"(fallFace, 0, 0, 0)\"},");

        Key(json, "water").Append('{');
        Key(json, "positions").Append('[');
        for (int i = 0; i < vertexCount; i++)
            Sep(json, i).Append(Num(positions[i].x)).Append(',').Append(Num(positions[i].y)).Append(',').Append(Num(positions[i].z));
        json.Append("],");
        Key(json, "normals").Append('[');
        for (int i = 0; i < vertexCount; i++)
            Sep(json, i).Append(Num(normals[i].x)).Append(',').Append(Num(normals[i].y)).Append(',').Append(Num(normals[i].z));
        json.Append("],");
        Key(json, "indices").Append('[');
        for (int i = 0; i < indices.Count; i++) Sep(json, i).Append(indices[i].ToString(CultureInfo.InvariantCulture));
        json.Append(']');
        // Each channel array is preceded by a comma because it follows the indices or the previous
        // channel.
        for (int c = 0; c < channels.Length; c++)
        {
            json.Append(',');
            Key(json, "ch" + c).Append('[');
            var set = channels[c];
            for (int i = 0; i < vertexCount; i++)
                Sep(json, i).Append(Num(set[i].x)).Append(',').Append(Num(set[i].y)).Append(',').Append(Num(set[i].z)).Append(',').Append(Num(set[i].w));
            json.Append(']');
        }
        json.Append(',');
        Key(json, "color").Append('[');
        for (int i = 0; i < vertexCount; i++)
            Sep(json, i).Append(Num(colors[i].r)).Append(',').Append(Num(colors[i].g)).Append(',')
                .Append(Num(colors[i].b)).Append(',').Append(Num(colors[i].a));
        // This closes the color array and the water object together.
        json.Append("]},");

        // Each vertex's terrain under it, and the depth of water above that terrain.
        var ground = new float[vertexCount];
        var depth = new float[vertexCount];
        for (int k = 0; k < vertexCount; k++)
        {
            var position = positions[k];
            // A NaN from SampleGround means there is no terrain value. Ground is then rebuilt from
            // ch1.x times MaxDepth below the surface, so a ch1.x of 0.5 puts ground MaxDepth/2
            // below the vertex.
            float g = TerrainRasterCache.SampleGround(position.x, position.z);
            if (float.IsNaN(g)) g = position.y - channels[1][k].x * WaterSurfaceChannels.MaxDepth; // over unloaded terrain: the channel
            ground[k] = g;
            // Depth is clamped at zero when the ground sits above the water vertex.
            depth[k] = Mathf.Max(position.y - g, 0f);
        }

        // The raw per-vertex fields, unpacked from the channels.
        Key(json, "raw").Append('{');
        // shore_dist and d_field further down both read ch0.y, so the same values appear under two
        // keys.
        RawArray(json, "shore_dist", vertexCount, k => channels[0][k].y).Append(',');
        Key(json, "shore_dir").Append('[');
        // shore_dir negates ch0's z and w, the components the layout labels n.x and n.z.
        for (int k = 0; k < vertexCount; k++) Sep(json, k).Append(Num(-channels[0][k].z)).Append(',').Append(Num(-channels[0][k].w));
        json.Append("],");
        RawArray(json, "depth_m", vertexCount, k => depth[k]).Append(',');
        RawArray(json, "lateral", vertexCount, k => channels[1][k].y).Append(',');
        Key(json, "velocity").Append('[');
        for (int k = 0; k < vertexCount; k++) Sep(json, k).Append(Num(channels[2][k].x)).Append(',').Append(Num(channels[2][k].y));
        json.Append("],");
        RawArray(json, "turbulence", vertexCount, k => channels[3][k].x).Append(',');
        RawArray(json, "fall", vertexCount, k => channels[3][k].y).Append(',');
        RawArray(json, "ground", vertexCount, k => ground[k]).Append(',');
        RawArray(json, "tau", vertexCount, k => channels[0][k].x).Append(',');
        RawArray(json, "d_field", vertexCount, k => channels[0][k].y).Append(',');
        RawArray(json, "h_field", vertexCount, k => channels[1][k].z).Append(',');
        RawArray(json, "lake_scale", vertexCount, k => channels[1][k].w).Append(',');
        RawArray(json, "psi", vertexCount, k => channels[2][k].z).Append(',');
        RawArray(json, "seam", vertexCount, k => channels[2][k].w);
        json.Append("},");
        // Whether the group is complete. The shore field itself is not carried (cells 0).
        Key(json, "shore_field").Append("{\"complete\":").Append(PlanVolumeManager.IsGroupComplete(zone) ? "true" : "false").Append(",\"cells\":0},");

        // The terrain over the water's bounds plus a margin, one vertex per metre cell. Each vertex carries
        // the water level above it.
        int minI = Mathf.FloorToInt(minX - TerrainMargin), maxI = Mathf.CeilToInt(maxX + TerrainMargin);
        int minK = Mathf.FloorToInt(minZ - TerrainMargin), maxK = Mathf.CeilToInt(maxZ + TerrainMargin);
        // Counts are inclusive of both ends, hence the +1.
        int width = maxI - minI + 1, depthCount = maxK - minK + 1;
        var terrainHeights = new float[width * depthCount];
        var tWater = new float[width * depthCount]; // water level under each terrain vertex, no flow offset
        for (int k = 0; k < depthCount; k++)
            for (int i = 0; i < width; i++)
            {
                float cell = TerrainRasterCache.Cell(minI + i, minK + k);
                // Cells with no terrain value are set to 3 m below the median water level so the
                // grid has no holes.
                terrainHeights[k * width + i] = float.IsNaN(cell) ? waterLevel - 3f : cell;
                // Probes sit at cell centres, the same +0.5 offset used for the terrain positions
                // written below.
                var probe = new Float3(minI + i + 0.5f, 0f, minK + k + 0.5f);
                // The surface lookup starts from y = 1e6, so a surface at any height below that is
                // found. Where none is found, the median water level is used.
                tWater[k * width + i] = PlanSurfaces.Instance.TryGetSurface(new Float3(probe.X, 1e6f, probe.Z), out _, out float tLevel) ? tLevel : waterLevel;
            }

        Key(json, "terrain").Append('{');
        Key(json, "positions").Append('[');
        for (int k = 0; k < depthCount; k++)
            for (int i = 0; i < width; i++)
                Sep(json, k * width + i).Append(Num(minI + i + 0.5f)).Append(',').Append(Num(terrainHeights[k * width + i])).Append(',').Append(Num(minK + k + 0.5f));
        json.Append("],");
        Key(json, "normals").Append('[');
        for (int k = 0; k < depthCount; k++)
            for (int i = 0; i < width; i++)
            {
                // Neighbour heights are clamped at the grid edges, so edge cells repeat their own
                // height on one side. The normal is (-dh/dx, 1, -dh/dz) on 1 m cells. For example,
                // right 2 and left 0 give x = -1 before normalising.
                float left = terrainHeights[k * width + Mathf.Max(i - 1, 0)], right = terrainHeights[k * width + Mathf.Min(i + 1, width - 1)];
                float down = terrainHeights[Mathf.Max(k - 1, 0) * width + i], up = terrainHeights[Mathf.Min(k + 1, depthCount - 1) * width + i];
                var normal = new Vector3(-(right - left) * 0.5f, 1f, -(up - down) * 0.5f).normalized;
                Sep(json, k * width + i).Append(Num(normal.x)).Append(',').Append(Num(normal.y)).Append(',').Append(Num(normal.z));
            }
        json.Append("],");
        Key(json, "indices").Append('[');
        var triangleCount = 0;
        // Each quad of four neighbouring vertices gives two triangles. a is (i,k), b is (i+1,k), c
        // is (i,k+1) and d is (i+1,k+1), wound a,c,b and b,c,d.
        for (int k = 0; k < depthCount - 1; k++)
            for (int i = 0; i < width - 1; i++)
            {
                int a = k * width + i, b = a + 1, c = a + width, d = c + 1;
                // Sep is keyed on a running triangle count, so each triangle's three indices after
                // the first are preceded by a comma.
                Sep(json, triangleCount++).Append(a).Append(',').Append(c).Append(',').Append(b);
                Sep(json, triangleCount++).Append(b).Append(',').Append(c).Append(',').Append(d);
            }
        json.Append("],");
        // water_level has one entry per terrain vertex, in the same row-major order as the terrain
        // positions.
        RawArray(json, "water_level", width * depthCount, k => tWater[k]);
        json.Append("},");

        // Scene centre, and a radius of half the larger span plus 4 m, used to place the overview
        // camera.
        float cx = (minX + maxX) * 0.5f, cz = (minZ + maxZ) * 0.5f;
        float radius = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f + 4f;
        var forward = Vector3.forward;
        var gameEye = near;
        float gameFov = 55f;
        // The game camera is preferred, then Camera.main. With neither, the eye is near, the look
        // direction is world forward, and the field of view is 55.
        var camera = GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;
        if (camera != null)
        {
            forward = camera.transform.forward;
            gameEye = camera.transform.position;
            gameFov = camera.fieldOfView;
        }
        // The camera's heading, flattened to the horizontal.
        var heading = new Vector3(forward.x, 0f, forward.z);
        // When the look is nearly vertical, the flattened heading is close to zero, so world
        // forward is used instead of normalising a near-zero vector.
        heading = heading.sqrMagnitude > 1e-6f ? heading.normalized : Vector3.forward;
        Key(json, "cameras").Append('{');
        // The overview eye sits above the water and behind the centre along -z. For water 40 m
        // across, radius is 24, so the eye is 15.6 m above and 26.4 m back.
        Cam(json, "overview", new Vector3(cx, waterLevel + radius * 0.65f, cz - radius * 1.1f), new Vector3(cx, waterLevel, cz), 45f).Append(',');
        // The grazing eye is 1.2 m over the water at the player's position, looking 12 m ahead
        // along the heading to a point 0.25 m below the water level.
        Cam(json, "grazing", new Vector3(near.x, waterLevel + 1.2f, near.z),
            new Vector3(near.x, waterLevel - 0.25f, near.z) + heading * 12f, 55f).Append(',');
        Cam(json, "closeup", new Vector3(near.x, waterLevel + 4.5f, near.z) - heading * 2f,
            new Vector3(near.x, waterLevel, near.z) + heading * 6f, 55f).Append(',');
        // The game camera's target is 20 m along its actual look direction, not the flattened
        // heading.
        Cam(json, "game", gameEye, gameEye + forward * 20f, gameFov).Append(',');
        // The orthographic extent is the water's span enlarged by 6% plus 2 m on each axis.
        Key(json, "topdown").Append("{\"type\":\"ortho\",\"center\":[").Append(Num(cx)).Append(',').Append(Num(waterLevel)).Append(',').Append(Num(cz))
            .Append("],\"extent\":[").Append(Num((maxX - minX) * 1.06f + 2f)).Append(',').Append(Num((maxZ - minZ) * 1.06f + 2f)).Append("]}");
        json.Append("},");
        Key(json, "lines").Append("{},");

        // The wave constants by name, then the frame's uniforms.
        var wave = WaveSurfaces.Params;
        Key(json, "wave_params").Append('{');
        for (int k = 0; k < WaveParams.Names.Count; k++)
        {
            // The result of TryGet is not checked; whatever the out parameter holds is written.
            wave.TryGet(WaveParams.Names[k], out float value);
            Key(json, WaveParams.Names[k]).Append(Num(value)).Append(',');
        }
        // Wind is written last without a trailing comma, so the object closes cleanly. The same
        // value is written again as the top-level wind key.
        Key(json, "Wind").Append(Num(WaveSurfaces.EffectiveWind));
        json.Append("},");

        var frame = WaveSurfaces.Uniforms;
        Key(json, "uniforms").Append('{');
        for (int i = 0; i < WaveUniforms.Names.Count; i++)
        {
            var t = frame.Get(i);
            // Sep runs before Key so the first uniform has no leading comma.
            Sep(json, i); Key(json, WaveUniforms.Names[i]).Append('[').Append(Num(t.X)).Append(',').Append(Num(t.Y))
                .Append(',').Append(Num(t.Z)).Append(',').Append(Num(t.W)).Append(']');
        }
        json.Append("},");
        Key(json, "wind").Append(Num(WaveSurfaces.EffectiveWind)).Append(',');
        // The double wave time is narrowed to float before Num formats it.
        Key(json, "wave_time").Append(Num((float)WaveSurfaces.WaveTime)).Append(',');

        if (flowTexture != null)
        {
            // Raster origin, size and slice count, followed by its flat arrays.
            Key(json, "flow_texture").Append("{\"origin\":[").Append(flowTexture.OriginI.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(flowTexture.OriginJ.ToString(CultureInfo.InvariantCulture)).Append("],\"size\":[")
                .Append(flowTexture.Width.ToString(CultureInfo.InvariantCulture)).Append(',').Append(flowTexture.Height.ToString(CultureInfo.InvariantCulture))
                .Append("],\"slices\":").Append(flowTexture.SliceCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            RawArray(json, "flow", flowTexture.Flow.Length, k => flowTexture.Flow[k]).Append(',');
            RawArray(json, "aux", flowTexture.Aux.Length, k => flowTexture.Aux[k]).Append(',');
            RawArray(json, "shore", flowTexture.Shore.Length, k => flowTexture.Shore[k]).Append(',');
            RawArray(json, "swell", flowTexture.Swell.Length, k => flowTexture.Swell[k]).Append(',');
            RawArray(json, "phase", flowTexture.Phase.Length, k => flowTexture.Phase[k]).Append(',');
            var packed = flowTexture.PhaseHeightTexels();
            // Height is read from the packed texels at a stride of four, taking the third
            // component, with one entry per RestHeight value. For example, entry 3 reads
            // packed[14].
            RawArray(json, "height", flowTexture.RestHeight.Length, k => packed[k * 4 + 2]).Append(',');
            RawArray(json, "setup", flowTexture.SetUp.Length, k => flowTexture.SetUp[k]);
            // lake_kind is written only when the raster has one.
            if (flowTexture.LakeKind != null)
            {
                json.Append(',');
                RawArray(json, "lake_kind", flowTexture.LakeKind.Length, k => flowTexture.LakeKind[k]);
            }
            // Landings are nested inside flow_texture, so they are absent whenever there is no
            // raster.
            var landings = BodyFlows.LandingsNear(zone);
            if (landings.Count > 0)
            {
                json.Append(",\"landings\":[");
                for (int i = 0; i < landings.Count; i++)
                {
                    var landing = landings[i];
                    Sep(json, i).Append("{\"centre\":[").Append(Num(landing.Centre.X)).Append(',')
                        .Append(Num(landing.Centre.Y)).Append(',').Append(Num(landing.Centre.Z))
                        .Append("],\"direction\":[").Append(Num(landing.Direction.X)).Append(',')
                        .Append(Num(landing.Direction.Z)).Append("],\"across\":[").Append(Num(landing.Across.X)).Append(',')
                        .Append(Num(landing.Across.Z)).Append("],\"half_width\":").Append(Num(landing.HalfWidth))
                        .Append(",\"speed\":").Append(Num(landing.Speed)).Append(",\"in_lake\":")
                        .Append(landing.InLake ? "true" : "false").Append(",\"clear_columns\":")
                        .Append(landing.ClearColumns.ToString(CultureInfo.InvariantCulture)).Append(",\"columns\":")
                        .Append(landing.Columns.ToString(CultureInfo.InvariantCulture))
                        .Append(",\"lip\":[").Append(Num(landing.Emitter.Lip.X)).Append(',')
                        .Append(Num(landing.Emitter.Lip.Y)).Append(',').Append(Num(landing.Emitter.Lip.Z))
                        .Append("],\"foot\":[").Append(Num(landing.Emitter.Foot.X)).Append(',')
                        .Append(Num(landing.Emitter.Foot.Y)).Append(',').Append(Num(landing.Emitter.Foot.Z))
                        .Append("]}");
                }
                json.Append(']');
            }
            // This closes the flow_texture object, including the landings when present.
            json.Append("},");
        }

        // Body rivers near the zone, each written whole.
        Key(json, "flow_bodies").Append('[');
        var bodies = BodyFlows.BodiesNear(zone);
        // Each body serialises itself into the shared builder, so its layout is whatever WriteJson
        // produces.
        for (int i = 0; i < bodies.Count; i++) { Sep(json, i); bodies[i].WriteJson(json); }
        json.Append("],");

        Key(json, "falls").Append('[');
        var uvScratch = new List<Vector4>();
        // Each fall sheet is written as its own record, with its own local indices, not merged
        // into the water mesh.
        for (int f = 0; f < sheets.Count; f++)
        {
            var mesh = sheets[f];
            Sep(json, f).Append('{');
            var verts = mesh.vertices; var nrm = mesh.normals; var tan = mesh.tangents;
            Key(json, "positions").Append('[');
            for (int i = 0; i < verts.Length; i++)
                Sep(json, i).Append(Num(verts[i].x)).Append(',').Append(Num(verts[i].y)).Append(',').Append(Num(verts[i].z));
            json.Append("],");
            Key(json, "normals").Append('[');
            for (int i = 0; i < verts.Length; i++)
            {
                var n = i < nrm.Length ? nrm[i] : Vector3.up;
                Sep(json, i).Append(Num(n.x)).Append(',').Append(Num(n.y)).Append(',').Append(Num(n.z));
            }
            json.Append("],");
            Key(json, "tangents").Append('[');
            for (int i = 0; i < verts.Length; i++)
            {
                // Missing tangents default to (1, 0, 0, 1).
                var t = i < tan.Length ? tan[i] : new Vector4(1f, 0f, 0f, 1f);
                Sep(json, i).Append(Num(t.x)).Append(',').Append(Num(t.y)).Append(',').Append(Num(t.z)).Append(',').Append(Num(t.w));
            }
            json.Append(']');
            // Sheets get four UV sets, where surfaces get five.
            for (int ch = 0; ch < 4; ch++)
            {
                uvScratch.Clear();
                mesh.GetUVs(ch, uvScratch);
                json.Append(',');
                Key(json, "uv" + ch).Append('[');
                for (int i = 0; i < verts.Length; i++)
                {
                    var uv = i < uvScratch.Count ? uvScratch[i] : Vector4.zero;
                    Sep(json, i).Append(Num(uv.x)).Append(',').Append(Num(uv.y)).Append(',').Append(Num(uv.z)).Append(',').Append(Num(uv.w));
                }
                json.Append(']');
            }
            // Submeshes 0, 1 and 2 are written as core, veil and apron. Any a sheet lacks are
            // written as empty arrays.
            string[] sheetSubMeshes = { "core", "veil", "apron" };
            for (int s = 0; s < sheetSubMeshes.Length; s++)
            {
                json.Append(',');
                Key(json, sheetSubMeshes[s]).Append('[');
                var sub = s < mesh.subMeshCount ? mesh.GetTriangles(s) : Array.Empty<int>();
                for (int i = 0; i < sub.Length; i++) Sep(json, i).Append(sub[i].ToString(CultureInfo.InvariantCulture));
                json.Append(']');
            }
            json.Append('}');
        }
        json.Append("],");

        // Each live emitter's ground raster, keyed to the fall it drives. Only the zones around the group's
        // zone are written.
        Key(json, "fall_grounds").Append('[');
        int captured = 0;
        // Captures are limited to the 3×3 block of zones around the group's zone. For example,
        // zone 5,5 keeps emitters in zones 4 to 6 on both axes.
        foreach (var capture in FallGrounds.Captures())
        {
            var emitter = capture.Key;
            var fallGround = capture.Value;
            if (emitter == null || fallGround == null) continue;
            if (Math.Abs(emitter.Zone.X - zone.X) > 1 || Math.Abs(emitter.Zone.Z - zone.Z) > 1) continue;
            // captured counts only the records written, so skipped captures leave no extra commas.
            Sep(json, captured++).Append("{\"fall\":{");
            Key(json, "zone").Append('[').Append(emitter.Zone.X).Append(',').Append(emitter.Zone.Z).Append("],");
            Vec(json, "foot", emitter.Foot).Append(',');
            Vec(json, "lip", emitter.Lip).Append(',');
            Vec(json, "direction", emitter.Direction).Append(',');
            Vec(json, "lip_left", emitter.LipLeft).Append(',');
            Vec(json, "lip_right", emitter.LipRight).Append(',');
            Key(json, "half_width").Append(Num(emitter.HalfWidth)).Append(',');
            Key(json, "drop").Append(Num(emitter.Drop)).Append(',');
            Key(json, "approach_speed").Append(Num(emitter.ApproachSpeed)).Append(',');
            Key(json, "foot_run").Append(Num(emitter.FootRun)).Append(',');
            Key(json, "pool_level").Append(Num(emitter.PoolLevel)).Append("},\"ground\":{");
            Key(json, "x0").Append(Num(fallGround.X0)).Append(',');
            Key(json, "z0").Append(Num(fallGround.Z0)).Append(',');
            Key(json, "cell").Append(Num(fallGround.Cell)).Append(',');
            Key(json, "width").Append(fallGround.Width).Append(',');
            Key(json, "depth").Append(fallGround.Depth).Append(',');
            Key(json, "heights").Append('[');
            for (int k = 0; k < fallGround.Depth; k++)
                for (int i = 0; i < fallGround.Width; i++)
                {
                    float h = fallGround.Height(i, k);
                    // NaN heights are written as JSON null rather than Num's 0, so holes stay
                    // distinct from real zero heights.
                    Sep(json, k * fallGround.Width + i).Append(float.IsNaN(h) ? "null" : Num(h));
                }
            json.Append("]}}");
        }
        json.Append("],");

        // The bed around the player, found by raycast rather than read off a raster. The grid is 96 m across
        // at quarter-metre cells. It is cast twice: once against FallGrounds' mask, and once against the
        // terrain layer alone.
        Key(json, "detail_bed").Append('{');
        const int half = 48;
        // The origin is 48 m west and south of the floored player position. With 96 m of cells,
        // the grid ends 48 m past it on each axis.
        float ox = Mathf.Floor(near.x) - half, oz = Mathf.Floor(near.z) - half;
        Key(json, "x0").Append(Num(ox)).Append(',');
        Key(json, "z0").Append(Num(oz)).Append(',');
        Key(json, "dx").Append(Num(DetailBedCell)).Append(',');
        Key(json, "nx").Append(DetailBedCells).Append(',');
        Key(json, "nz").Append(DetailBedCells).Append(',');
        int solidMask = FallGrounds.Mask();
        int terrainLayer = LayerMask.NameToLayer("terrain");
        // If no layer is named "terrain", NameToLayer gives -1 and the terrain pass reuses the
        // solid mask.
        int terrainOnly = terrainLayer >= 0 ? 1 << terrainLayer : solidMask;
        float startY = near.y + DetailBedAbove;
        var passes = new[] { new KeyValuePair<string, int>("solid", solidMask), new KeyValuePair<string, int>("terrain", terrainOnly) };
        foreach (var pass in passes)
        {
            Key(json, pass.Key).Append('[');
            for (int k = 0; k < DetailBedCells; k++)
                for (int i = 0; i < DetailBedCells; i++)
                {
                    // Each ray starts at a cell centre and points straight down. A miss within 100
                    // m is written as null.
                    var start = new Vector3(ox + (i + 0.5f) * DetailBedCell, startY, oz + (k + 0.5f) * DetailBedCell);
                    Sep(json, k * DetailBedCells + i).Append(Physics.Raycast(start, Vector3.down, out var hit, 100f, pass.Value, QueryTriggerInteraction.Ignore)
                        ? Num(hit.point.y) : "null");
                }
            // Only the solid pass is followed by a comma, because terrain is the last pass.
            json.Append(pass.Key == "solid" ? "]," : "]");
        }
        json.Append("},");
        // PlanJson.Write supplies the value for the plans key, and the closing brace follows it.
        Key(json, "plans");
        // The plans behind the zone, in PlanJson's layout.
        PlanJson.Write(json, ComponentPlans(zone), PlanSurfaces.OceanLevel);
        json.Append('}');
        return json.ToString();
    }

    /// <summary>
    /// The stored plans whose surfaces, ocean ghost surfaces or boxes sit in the zone. To those it adds every
    /// plan each of them touches, directly or through a chain. The result is sorted by plan id.
    /// </summary>
    static List<PlanDocument> ComponentPlans(ZoneKey zone)
    {
        var volumes = new HashSet<Guid>();
        // Plan ids whose derived surfaces, ocean ghost surfaces or boxes lie in the zone. Entries
        // without a derivation are skipped.
        foreach (var entry in PlanSurfaces.Instance.Entries)
        {
            var upload = entry.Derivation;
            if (upload == null) continue;
            if (!upload.Surfaces.Exists(p => p.Zone.Equals(zone))
                && !upload.OceanGhostSurfaces.Exists(p => p.Zone.Equals(zone))
                && !upload.Boxes.Exists(b => b.Zone.Equals(zone))) continue;
            volumes.Add(entry.PlanId);
        }
        // A copy of the registry's documents, searched for the components and filtered below.
        var documents = new List<PlanDocument>(PlanNetwork.Registry.Documents);
        var wanted = new HashSet<Guid>();
        // A component containing any in-zone plan is taken whole. For example, if A is in the zone
        // and links to B, which links to C, all three are kept.
        foreach (var component in PlanVolumes.Components(documents))
            if (component.Exists(volumes.Contains)) wanted.UnionWith(component);
        var selected = documents.FindAll(document => wanted.Contains(document.PlanId));
        // Sorting by Guid gives the same order on every dump of the same plans.
        selected.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
        return selected;
    }

    /// <summary>
    /// The material the surface was built with. This covers the shader and its float, color and vector
    /// properties, and the textures that are not knobs, which are saved beside the dump. It also covers the
    /// shader globals and the lighting its lit passes read.
    /// </summary>
    static string MaterialJson(Material material, string dumpPath)
    {
        var json = new StringBuilder("{");
        var shader = material.shader;
        Key(json, "shader").Append('"').Append(shader.name).Append("\",\"properties\":[");
        // The stem is the dump path without its extension, and texture files are named from it.
        // For example, dump.json and property _Ripple give dump_Ripple.png beside it.
        var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dumpPath)),
            Path.GetFileNameWithoutExtension(dumpPath));
        int written = 0;
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            var property = shader.GetPropertyName(i);
            var type = shader.GetPropertyType(i);
            // A property counts as a knob if WaterShaderCommands lists it as tunable or
            // OwnTextures names it.
            bool knob = Array.IndexOf(WaterShaderCommands.TuningProperties, property) >= 0 || Array.IndexOf(OwnTextures, property) >= 0;
            string value;
            switch (type)
            {
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range:
                    // Float and Range properties are both written as a one-element float array.
                    value = "\"type\":\"float\",\"value\":[" + Num(material.GetFloat(property)) + "]";
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    var color = material.GetColor(property);
                    value = $"\"type\":\"color\",\"value\":[{Num(color.r)},{Num(color.g)},{Num(color.b)},{Num(color.a)}]";
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    var vector = material.GetVector(property);
                    value = $"\"type\":\"vector\",\"value\":[{Num(vector.x)},{Num(vector.y)},{Num(vector.z)},{Num(vector.w)}]";
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    // Knob textures are skipped; the others are saved beside the dump.
                    if (material.GetTexture(property) is not Texture2D texture || knob) continue;
                    var file = stem + "_" + property.TrimStart('_') + ".png";
                    // If the PNG cannot be saved, the property's record is dropped.
                    if (!SaveTexture(texture, file)) continue;
                    var scale = material.GetTextureScale(property);
                    var offset = material.GetTextureOffset(property);
                    // A texture's value holds its scale x and y, then its offset x and y.
                    value = "\"type\":\"texture\",\"file\":\"" + Path.GetFileName(file)
                        + "\",\"value\":[" + Num(scale.x) + "," + Num(scale.y) + "," + Num(offset.x) + "," + Num(offset.y) + "]";
                    break;
                default:
                    // Property types not handled above are left out.
                    continue;
            }
            // written counts only emitted records, so commas appear only between them.
            if (written++ > 0) json.Append(',');
            json.Append("{\"name\":\"").Append(property).Append("\",\"knob\":").Append(knob ? "true" : "false")
                .Append(',').Append(value).Append('}');
        }
        json.Append("],\"globals\":[");
        for (int i = 0; i < DumpedGlobals.Length; i++)
        {
            // Globals are read whether or not the material uses them.
            var value = Shader.GetGlobalVector(DumpedGlobals[i]);
            if (i > 0) json.Append(',');
            json.Append("{\"name\":\"").Append(DumpedGlobals[i]).Append("\",\"type\":\"vector\",\"value\":[")
                .Append(Num(value.x)).Append(',').Append(Num(value.y)).Append(',').Append(Num(value.z))
                .Append(',').Append(Num(value.w)).Append("]}");
        }
        // The sun and ambient the surface's lit passes read, so the match's lighting phase can be moved back
        // off the file rather than re-read off the game it was captured from.
        var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        json.Append("],\"lighting\":{");
        if (sun != null)
        {
            var euler = sun.transform.rotation.eulerAngles;
            json.Append("\"sun_euler\":[").Append(Num(euler.x)).Append(',').Append(Num(euler.y)).Append(',').Append(Num(euler.z))
                .Append("],\"sun_color\":[").Append(Num(sun.color.r)).Append(',').Append(Num(sun.color.g)).Append(',').Append(Num(sun.color.b))
                .Append("],\"sun_intensity\":").Append(Num(sun.enabled ? sun.intensity : 0f)).Append(',');
        }
        // Only the ambient color's rgb is written; its alpha is dropped.
        var ambient = RenderSettings.ambientLight;
        json.Append("\"ambient\":[").Append(Num(ambient.r)).Append(',').Append(Num(ambient.g)).Append(',').Append(Num(ambient.b)).Append("]}");
        json.Append('}');
        return json.ToString();
    }

    /// <summary>
    /// Copies a texture through the GPU into a readable target, at most 2048 on a side, and writes it as PNG.
    /// </summary>
    static bool SaveTexture(Texture2D texture, string file)
    {
        // Each side is clamped to 2048 on its own, and Blit scales to fit. For example, 4096×1024
        // becomes 2048×1024.
        int width = Math.Min(texture.width, 2048), height = Math.Min(texture.height, 2048);
        // A temporary 8-bit target with linear read/write, so the blit does not apply an sRGB
        // conversion.
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The active render texture is saved here and restored in finally, so rendering state is
        // unchanged afterwards.
        var previous = RenderTexture.active;
        var readback = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
        try
        {
            Graphics.Blit(texture, target);
            RenderTexture.active = target;
            // ReadPixels reads from the active render texture, which is why target is made active
            // first.
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            File.WriteAllBytes(file, readback.EncodeToPNG());
            return true;
        }
        catch (Exception e)
        {
            // A failure is logged and returns false, so one bad texture drops only its own record
            // and the dump continues.
            Plugin.Log.LogWarning("[riversandlakes] wavedump: texture " + texture.name + " not exported: " + e.Message);
            return false;
        }
        finally
        {
            // On every path the previous target is restored, the temporary is released and the
            // readback texture is destroyed.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(readback);
        }
    }

    /// <summary>
    /// A perspective camera record with eye, target and field of view, written under the given key.
    /// </summary>
    static StringBuilder Cam(StringBuilder json, string name, Vector3 eye, Vector3 target, float fov)
        => Key(json, name).Append("{\"type\":\"persp\",\"eye\":[").Append(Num(eye.x)).Append(',').Append(Num(eye.y)).Append(',').Append(Num(eye.z))
            .Append("],\"target\":[").Append(Num(target.x)).Append(',').Append(Num(target.y)).Append(',').Append(Num(target.z)).Append("],\"fov\":").Append(Num(fov))
            .Append('}');

    /// <summary>
    /// A flat float array under name, filled by calling value for each index 0 to count-1.
    /// </summary>
    static StringBuilder RawArray(StringBuilder json, string name, int count, Func<int, float> value)
    {
        Key(json, name).Append('[');
        for (int k = 0; k < count; k++) Sep(json, k).Append(Num(value(k)));
        return json.Append(']');
    }

    /// <summary>
    /// Writes the quoted key and colon. The name is not escaped; callers pass fixed identifiers.
    /// </summary>
    static StringBuilder Key(StringBuilder json, string name) => json.Append('"').Append(name).Append("\":");
    /// <summary>
    /// Escapes backslashes and quotes only.
    /// </summary>
    static StringBuilder Prop(StringBuilder json, string name, string value) => Key(json, name).Append('"').Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
    /// <summary>
    /// Callers pass the element's position in its array, and a comma is added before every element
    /// except the first.
    /// </summary>
    static StringBuilder Sep(StringBuilder json, int index) => index > 0 ? json.Append(',') : json;

    static StringBuilder Vec(StringBuilder json, string name, Float3 value) =>
        Key(json, name).Append('[').Append(Num(value.X)).Append(',').Append(Num(value.Y)).Append(',').Append(Num(value.Z)).Append(']');

    /// <summary>
    /// JSON has no NaN or infinity tokens, so these become 0. "R" with the invariant culture keeps
    /// the value round-trippable and always uses a period as the decimal mark.
    /// </summary>
    static string Num(float value) => float.IsNaN(value) || float.IsInfinity(value)
        ? "0" : value.ToString("R", CultureInfo.InvariantCulture);
}
