using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.PlanMode;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    internal static class WaterSurfaceChannels
    {
        // Depth saturates to colour-ramp amplitude beyond this below the shore.
        public const float MaxDepth = 8f;

        // Width of the lake-onto-river handoff zone that blends depths and flow state
        public const float JunctionBlendMetres = 4f;

        // Raster-of-origin codes in Ch4.z
        public const float RasterNone = 0f;
        public const float RasterLake = 1f;
        public const float RasterRiver = 2f;

        // Writes the channel colours per vertex plus the CPU wave state where a
        // shore field is given. others is the used plan's other water entries
        // for the junction blend.
        public static void Fill(PlanSurfaces.Entry entry, IReadOnlyList<Float3> vertices,
            IReadOnlyList<float> normalsY, ShoreField field, float spacing,
            Vector4[] ch0, Vector4[] ch1, Vector4[] ch2, Vector4[] ch3, WaveVertex[] cpu,
            IReadOnlyList<PlanSurfaces.Entry> others = null, float[] fallMask = null,
            Func<Float3, float> depthOf = null, RiverFlowField flow = null, Vector4[] ch4 = null,
            bool tessellated = false, IReadOnlyList<ShoreField> upperFields = null,
            IReadOnlyList<int> charts = null)
        {
            if (vertices == null)
            {
                return;
            }
            var count = vertices.Count;
            // Every channel array must cover the vertex list, but the CPU wave array is only
            // required when a shore field is given, because only that path writes it.
            if (ch0 == null || ch0.Length < count || ch1 == null || ch1.Length < count
                || ch2 == null || ch2.Length < count || ch3 == null || ch3.Length < count
                || (field != null && (cpu == null || cpu.Length < count)) || (fallMask != null && fallMask.Length < count) || (ch4 != null && ch4.Length < count)) {
                throw new ArgumentException("channel arrays must be at least as long as the vertex list");
            }
            // The covering-body snapshot both the sampling and the Ch3 waterfall mask read.
            var bodies = flow != null ? flow.Bodies : BodyFlows.Snapshot;
            var own = WaveBake.SourceOf(entry, bodies);
            var sources = CollectSources(own, others, bodies);
            var rasterMode = RasterMode(entry, flow, field != null);
            var texture = flow != null ? flow.Texture : null;
            var lattice = entry != null && entry.Derivation != null ? entry.Derivation.Lattice : null;
            var staticLiquid = entry != null && entry.Document != null
                && !LiquidFlow.Of(entry.Document.Liquid).Waves;
            // A chart list whose length does not match the vertices is dropped, so every vertex is
            // then treated as lying outside all charts and gets slice lookups with chart -1.
            if (charts != null && charts.Count != count)
            {
                charts = null;
            }
            for (var i = 0; i < count; i++)
            {
                var vertex = vertices[i];
                var eddyShade = 0f;
                float vx = 0f;
                float vz = 0f;
                float turbulence = 0f;
                float fallBlend = 0f;
                float shear = 0f;
                float foam = 0f;
                float ks = 0f;
                float w3x = 0f;
                float w3z = 0f;

                if (own != null)
                {
                    FlowSource.Blend(sources, own, vertex,
                        JunctionBlendMetres,
                        out vx, out vz, out turbulence, out fallBlend, out shear, out foam, out ks, out w3x, out w3z, out eddyShade);
                }

                // Flow state from the grid.
                var flowSample = bodies.Sample(vertex.X, vertex.Y, vertex.Z);
                vx = flowSample.VelocityX;
                vz = flowSample.VelocityZ;
                // Turbulence and plunge keep the larger of the junction blend and the grid sample.
                // Velocity, foam, shear and wear take the grid values as they are.
                turbulence = Math.Max(turbulence, flowSample.Turbulence);
                foam = flowSample.Foam;
                shear = flowSample.Shear;
                w3x = flowSample.Wear;
                w3z = flowSample.WearRain;
                ks = Math.Max(ks, flowSample.Plunge);
                // This runs after the grid sample so that a static liquid ends with no motion,
                // turbulence or plunge whatever the grid holds. Foam and shear are left as
                // sampled.
                if (staticLiquid)
                {
                    // A static liquid has no direction to animate.
                    vx = 0f;
                    vz = 0f;
                    w3x = 0f;
                    w3z = 0f;
                    turbulence = 0f;
                    ks = 0f;
                }
                var slice = texture != null
                    ? texture.ChartSlice(lattice, charts != null ? charts[i] : -1, vertex.X, vertex.Y, vertex.Z)
                    : 0;

                if (ch4 != null)
                {
                    // Ch4 stores the grid's foam and shear directly, together with the raster code
                    // and the chart slice.
                    ch4[i] = new Vector4(flowSample.Foam, flowSample.Shear, rasterMode, slice);
                }

                // Calmer water gets more swell. Turbulence 0.25 gives 0.75, and turbulence of 1 or
                // more gives 0.
                var depthBufferSwell = 1f - Mathf.Clamp01(turbulence);
                // The fall mask is written before the chart override below, so it keeps the
                // blended fall factor even for vertices inside a chart.
                if (fallMask != null)
                {
                    fallMask[i] = Mathf.Clamp01(fallBlend);
                }

                // Vertices inside a chart carry no fall factor.
                if (charts != null && charts[i] >= 0)
                {
                    fallBlend = 0f;
                }

                float rainFactor = FlowSource.RenderFall(fallBlend, ks);

                // An explicit depth function wins. Otherwise the shore-field path uses the cached
                // layered query, and the flat path samples the terrain directly.
                var depth = depthOf != null ? depthOf(vertex) : (field != null ? FastDepthOf(vertex) : DepthOf(vertex));

                if (field == null)
                {
                    // Flat surface: no waves; only the depth, eddy shade and flow state stay live.
                    ch0[i] = Vector4.zero;
                    ch1[i] = new Vector4(depth, eddyShade, 0f, 0f);
                    ch2[i] = new Vector4(vx, vz, 0f, 0f);
                    ch3[i] = new Vector4(depthBufferSwell, rainFactor, 0f, 0f);
                    continue;
                }

                var normalY = normalsY != null && i < normalsY.Count ? normalsY[i] : 1f;
                var field_ = field;
                // Slice n in 1..Count selects upperFields[n-1]. Slice 0, or a slice past the end
                // of the list, keeps the base shore field.
                if (upperFields != null && slice > 0 && slice <= upperFields.Count)
                {
                    field_ = upperFields[slice - 1];
                }
                var sample = field_.Sample(vertex.X, vertex.Z);
                var cpuVertex = WaveVertex.FromSample(vertex, normalY, ref sample,
                    vx, vz, w3x, w3z, depthBufferSwell,
                    tessellated ? Mathf.Clamp01(fallBlend) : rainFactor,
                    spacing, Mathf.Clamp01(ks), eddyShade);
                if (tessellated)
                {
                    cpuVertex.TauStep = spacing;
                }
                cpuVertex.Slice = slice;
                cpu[i] = cpuVertex;

                ch0[i] = ToVector4(cpuVertex.Ch0);
                ch1[i] = ToVector4(cpuVertex.Ch1(depth));
                ch2[i] = ToVector4(cpuVertex.Ch2);
                ch3[i] = ToVector4(cpuVertex.Ch3);
            }
        }

        // The fall texture's per-vertex colours: red where the vertex lies
        // outside every chart. All clear when the chart list does not match.
        public static Color[] FallFaceColors(IReadOnlyList<int> charts, int count)
        {
            var colors = new Color[count];
            // Every vertex stays at the default clear colour when the chart list is missing or its
            // length does not match.
            if (charts == null || charts.Count != count)
            {
                return colors;
            }
            for (var i = 0; i < count; i++)
            {
                if (charts[i] < 0)
                {
                    colors[i] = new Color(1f, 0f, 0f, 0f);
                }
            }
            return colors;
        }

        // Ch4.z for a surface's producer: 0 none; the unrefined lake carries
        // the lake code; everything else the river code.
        public static float RasterMode(PlanSurfaces.Entry entry, RiverFlowField flow, bool refined)
        {
            if (entry == null || flow == null || flow.Texture == null)
            {
                return RasterNone;
            }
            // A lake that has been refined reports the river code, as every other producer does.
            return entry.Kind == PlanKind.Lake && !refined ? RasterLake : RasterRiver;
        }

        private static Vector4 ToVector4(Float4 v)
        {
            return new Vector4(v.X, v.Y, v.Z, v.W);
        }

        // The layered bed query over the cached ground first, else the
        // terrain below the vertex.
        private static float FastDepthOf(Float3 vertex)
        {
            var ground = TerrainRasterCache.SampleGround(vertex.X, vertex.Z);
            // A NaN result means the layered query could not decide, and only then is the terrain
            // below sampled.
            var fast = LayerDepthOf(vertex, ground, TerrainRasterCache.CaveProbeEnabled);
            if (!float.IsNaN(fast))
            {
                return fast;
            }
            return DepthOf(vertex);
        }

        // The layered depth: over a known bed the depth below the vertex,
        // else the raster chain.
        public static float LayerDepthOf(Float3 vertex, float ground, bool caveProbe)
        {
            float bed;
            // A bed that is found but is NaN counts as no bed, and the raster chain decides
            // instead.
            if (BodyFlows.Beds.TryGetBed(vertex.X, vertex.Z, vertex.Y, out bed)
                && !float.IsNaN(bed))
            {
                // With the vertex at y 10 and the bed at 6, the depth is 4 / 8 = 0.5. A bed above
                // the vertex gives 0.
                return Mathf.Clamp01(Math.Max(0f, vertex.Y - bed) / MaxDepth);
            }
            return RasterDepthOf(vertex, ground, caveProbe);
        }

        // The raster chain's depth for one vertex given its ground y: the
        // depth where ground is below, 0 above ground with the probe disabled,
        // NaN where undecided (the caller decides).
        public static float RasterDepthOf(Float3 vertex, float ground, bool caveProbe)
        {
            if (float.IsNaN(ground))
            {
                // No raster there: NaN defers the cell to the caller.
                return float.NaN;
            }
            // With the ground at 2 and the vertex at 12, the depth is 10 / 8, which clamps to 1.
            if (ground < vertex.Y)
            {
                return Mathf.Clamp01((vertex.Y - ground) / MaxDepth);
            }
            // When the ground is at or above the vertex, a cave probe leaves the result undecided
            // so the caller can query the terrain below. Without the probe the depth is 0.
            return caveProbe ? float.NaN : 0f;
        }

        public static float DepthAt(Float3 vertex)
        {
            return DepthOf(vertex);
        }

        // The other water entries' sources plus the producer's own; an entry
        // resolving to the producer's own source is not added twice.
        private static List<FlowSource> CollectSources(FlowSource own,
            IReadOnlyList<PlanSurfaces.Entry> others, WaterBodySet bodies)
        {
            // Other entries keep their list order, and the producer's own source is appended last
            // unless one of the others already resolved to it.
            var result = new List<FlowSource>();
            var ownIncluded = false;
            if (others != null)
            {
                for (var i = 0; i < others.Count; i++)
                {
                    var s = WaveBake.SourceOf(others[i], bodies);
                    if (s != null)
                    {
                        // Sources are matched by reference, so an equal but distinct source object
                        // would still be added.
                        ownIncluded |= object.ReferenceEquals(s, own);
                        result.Add(s);
                    }
                }
            }
            if (own != null && !ownIncluded)
            {
                result.Add(own);
            }
            return result;
        }

        // Depth of the vertex above the terrain below it, saturated over one ramp;
        // 0 where the vertex is not above ground.
        private static float DepthOf(Float3 vertex)
        {
            var ground = TerrainSampler.SampleGroundBelow(new Vector3(vertex.X, vertex.Y, vertex.Z));
            var depth = vertex.Y - ground;
            // A NaN ground fails the greater-than test, so it yields 0 just like ground at or
            // above the vertex.
            if (!(depth > 0f) || float.IsNaN(depth))
            {
                return 0f;
            }
            return Mathf.Clamp01(depth / MaxDepth);
        }
    }
}
