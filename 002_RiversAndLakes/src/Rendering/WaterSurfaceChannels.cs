using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.PlanMode;
using UnityEngine;
using Entry = RiversAndLakes.Gameplay.PlanSurfaces.Entry;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Computes the shader channels for a surface's vertices.
    /// </summary>
    internal static class WaterSurfaceChannels
    {
        /// <summary>Water depth, metres, mapped onto [0,1] depth. Depths beyond it share the deep look.</summary>
        public const float MaxDepth = 8f;

        /// <summary>Heights blend over this span where sources meet, meters.</summary>
        public const float JunctionBlendMetres = 4f;

        /// <summary>
        /// Field masks a surface can select: none, lake or river.
        /// </summary>
        public const float RasterNone = 0f;
        public const float RasterLake = 1f;
        public const float RasterRiver = 2f;

        /// <summary>
        /// Fills the per-vertex channels of <paramref name="entry"/>'s surface.
        /// Heights blend across every other body supplied in <paramref name="others"/>; otherwise the
        /// entry uses its own source alone.
        /// </summary>
        public static void Fill(Entry entry, IReadOnlyList<Float3> vertices, IReadOnlyList<float> normalsY, ShoreField field,
            float spacing, Vector4[] ch0, Vector4[] ch1, Vector4[] ch2, Vector4[] ch3, WaveVertex[] cpu,
            IReadOnlyList<Entry> others = null, float[] fallMask = null, Func<Float3, float> depthOf = null,
            RiversAndLakes.Core.RiverFlowField flow = null, Vector4[] ch4 = null, bool tessellated = false,
            // Per-vertex chart overrides. When supplied, a vertex on an interior chart band reads
            // that chart's field. Absent, the entry's own field serves every vertex.
            IReadOnlyList<ShoreField> upperFields = null, IReadOnlyList<int> charts = null)
        {
            // A null vertex list writes nothing.
            if (vertices == null) return;
            int n = vertices.Count;
            // Reject arrays shorter than the vertex list at the boundary.
            if (ch0 == null || ch0.Length < n || ch1 == null || ch1.Length < n || ch2 == null || ch2.Length < n || ch3 == null || ch3.Length < n
                || (field != null && (cpu == null || cpu.Length < n)) || (fallMask != null && fallMask.Length < n) || (ch4 != null && ch4.Length < n))
                throw new ArgumentException("channel arrays must be at least as long as the vertex list");

            // Bodies come from the supplied flow field, else from the live snapshot.
            WaterBodySet bodies = flow != null ? flow.Bodies : BodyFlows.Snapshot;
            // With no source for the entry, the blend is skipped and lateral, fall, phase, seam and
            // lip calm values stay zero.
            FlowSource own = WaveBake.SourceOf(entry, bodies);
            var sources = CollectSources(own, others, bodies);
            float raster = RasterMode(entry, flow, field != null);
            var tex = flow != null ? flow.Texture : null;
            SurfaceLattice lat = entry != null && entry.Derivation != null ? entry.Derivation.Lattice : null;
            // Liquids without waves keep a still reference: no velocity, turbulence or plunge.
            bool subsurface = entry != null && entry.Document != null && !LiquidFlow.Of(entry.Document.Liquid).Waves;
            // A chart list of the wrong length is dropped whole, so every vertex reads chart -1
            // and the entry's own field.
            if (charts != null && charts.Count != n) charts = null;
            for (int i = 0; i < n; i++)
            {
                Float3 vtx = vertices[i];
                float lateral = 0f, refVx = 0f, refVz = 0f, turbulence = 0f, fall = 0f, phase = 0f, seamW = 0f, plunge = 0f, lipCalm = 0f;
                if (own != null)
                {
                    FlowSource.Blend(sources, own, vtx, JunctionBlendMetres,
                        out _, out _, out turbulence, out fall, out phase, out seamW, out plunge, out lipCalm, out lateral);
                }
                FlowSample body = bodies.Sample(vtx.X, vtx.Y, vtx.Z);
                // Reference velocity always comes from the body sample; the blend's own velocity
                // outputs are discarded.
                refVx = body.VelocityX; refVz = body.VelocityZ;
                // The body's own turbulence and plunge raise the blended values.
                turbulence = Math.Max(turbulence, body.Turbulence); plunge = Math.Max(plunge, body.Plunge);
                // This runs after the max with the body sample, so a still liquid stays motionless
                // even where the body reports turbulence or plunge.
                if (subsurface) { refVx = 0f; refVz = 0f; turbulence = 0f; plunge = 0f; }
                // Without a flow texture every vertex draws from slice 0.
                int slice = tex != null ? tex.ChartSlice(lat, charts != null ? charts[i] : -1, vtx.X, vtx.Y, vtx.Z) : 0;
                // Foam and shear come straight from the body sample, so still liquids keep them.
                if (ch4 != null) ch4[i] = new Vector4(body.Foam, body.Shear, raster, slice);
                float turbulence01 = Mathf.Clamp01(turbulence);
                if (fallMask != null) fallMask[i] = Mathf.Clamp01(fall);
                // The fall mask is written before this zeroing, so charted vertices keep their raw
                // fall in the mask while the rendered fall drops to zero.
                if (charts != null && charts[i] >= 0) fall = 0f; // The lattice owns the fall on charted vertices.
                // The rendered fall; the tessellated path passes the raw fall instead.
                float renderedFall = FlowSource.RenderFall(fall, lipCalm);
                // Depth is taken from the supplied delegate first, then from the cached raster
                // when a field exists, and otherwise from the full terrain probe.
                float depth = depthOf != null ? depthOf(vtx) : field != null ? FastDepthOf(vtx) : DepthOf(vtx);
                if (field == null) // No field, no CPU copy; still water is a zero height at rest.
                {
                    ch0[i] = Vector4.zero;
                    ch1[i] = new Vector4(depth, lateral, 0f, 0f);
                    ch2[i] = new Vector4(refVx, refVz, 0f, 0f);
                    ch3[i] = new Vector4(turbulence01, renderedFall, 0f, 0f);
                }
                else
                {
                    // A missing normal counts as pointing straight up.
                    float ny = normalsY != null && i < normalsY.Count ? normalsY[i] : 1f;
                    // A vertex on an interior chart band takes that chart's own field.
                    ShoreField f = field;
                    // Slices count from one into upperFields: slice 0, or a slice past the list's
                    // end, keeps the entry's own field.
                    if (upperFields != null && slice > 0 && slice <= upperFields.Count) f = upperFields[slice - 1];
                    ShoreSample shore = f.Sample(vtx.X, vtx.Z);
                    WaveVertex wv = WaveVertex.FromSample(vtx, ny, ref shore, refVx, refVz, phase, seamW, turbulence01,
                        tessellated ? Mathf.Clamp01(fall) : renderedFall, spacing, Mathf.Clamp01(plunge), lateral);
                    // Tessellated meshes carry their own spacing as the step length.
                    if (tessellated) wv.TauStep = spacing;
                    wv.Slice = slice; // The kernel reads which slice the vertex draws from.
                    cpu[i] = wv;
                    ch0[i] = ToVector4(wv.Ch0);
                    ch1[i] = ToVector4(wv.Ch1(depth));
                    ch2[i] = ToVector4(wv.Ch2);
                    ch3[i] = ToVector4(wv.Ch3);
                }
            }
        }

        /// <summary>
        /// Per-face colours: faces without a chart (index below zero) are coded red at zero alpha; every other
        /// face stays clear. All faces stay clear when the chart list does not match the count.
        /// </summary>
        public static Color[] FallFaceColors(IReadOnlyList<int> charts, int count)
        {
            var fc = new Color[count];
            if (charts == null || charts.Count != count) return fc;
            for (int i = 0; i < count; i++) if (charts[i] < 0) fc[i] = new Color(1f, 0f, 0f, 0f);
            return fc;
        }

        /// <summary>Selects a surface's field mask (see the Raster* constants).</summary>
        public static float RasterMode(Entry entry, RiversAndLakes.Core.RiverFlowField flow, bool refined)
        {
            if (entry == null || flow == null || flow.Texture == null) return RasterNone;
            // Any non-lake entry, or any entry with a field, selects the river mask; only a lake
            // without a field selects the lake mask.
            if (entry.Kind != PlanKind.Lake || refined) return RasterRiver;
            return RasterLake;
        }

        private static Vector4 ToVector4(Float4 v) { return new Vector4(v.X, v.Y, v.Z, v.W); }

        /// <summary>
        /// Depth from the cached terrain raster, falling back to the full probe where the cache has no answer.
        /// </summary>
        private static float FastDepthOf(Float3 vertex)
        {
            float ground = TerrainRasterCache.SampleGround(vertex.X, vertex.Z);
            float depth = LayerDepthOf(vertex, ground, TerrainRasterCache.CaveProbeEnabled);
            return float.IsNaN(depth) ? DepthOf(vertex) : depth;
        }

        /// <summary>
        /// Depth from the section bed under the vertex where one is known, otherwise from the terrain raster.
        /// </summary>
        public static float LayerDepthOf(Float3 vertex, float ground, bool caveProbe)
        {
            float bed;
            if (BodyFlows.Beds.TryGetBed(vertex.X, vertex.Z, vertex.Y, out bed) && !float.IsNaN(bed))
                return Mathf.Clamp01(Math.Max(0, vertex.Y - bed) / MaxDepth);
            return RasterDepthOf(vertex, ground, caveProbe);
        }

        public static float RasterDepthOf(Float3 vertex, float ground, bool caveProbe)
        {
            if (float.IsNaN(ground)) return float.NaN;
            if (ground < vertex.Y) return Mathf.Clamp01((vertex.Y - ground) / MaxDepth);
            if (!caveProbe) return 0f;
            // NaN here means the ground is at or above the vertex with the cave probe on, which
            // makes FastDepthOf fall back to the full probe below.
            return float.NaN;
        }

        /// <summary>Terrain depth under a vertex, mapped onto [0,1].</summary>
        public static float DepthAt(Float3 vertex)
        {
            return DepthOf(vertex);
        }

        /// <summary>
        /// The sources of every other entry plus the surface's own source, the latter added once.
        /// </summary>
        private static List<FlowSource> CollectSources(FlowSource own, IReadOnlyList<Entry> others, WaterBodySet bodies)
        {
            var sources = new List<FlowSource>();
            bool hasOwn = false;
            if (others != null)
                for (int i = 0; i < others.Count; i++)
                {
                    var s = WaveBake.SourceOf(others[i], bodies);
                    if (s == null) continue;
                    // Sources are compared by reference, so the entry's own source enters the
                    // blend exactly once even when it is also listed among the others.
                    hasOwn |= s == own;
                    sources.Add(s);
                }
            if (own != null && !hasOwn) sources.Add(own);
            return sources;
        }

        /// <summary>
        /// Terrain depth under <paramref name="vertex"/>, mapped onto [0,1]; zero where no ground lies below.
        /// </summary>
        private static float DepthOf(Float3 vertex)
        {
            float ground = TerrainSampler.SampleGroundBelow(new Vector3(vertex.X, vertex.Y, vertex.Z));
            float d = vertex.Y - ground;
            // The negated comparison also turns a NaN difference into zero depth.
            if (!(d > 0f) || float.IsNaN(d)) return 0f;
            return Mathf.Clamp01(d / MaxDepth);
        }
    }
}
