/*
 * Groups solved water bodies so lookups by plan, by point or by bed height span all of them. The
 * constructor indexes each body under every member plan id, and ids listed as stale hide their
 * sources from SourceOf. Sample and TryGetBed scan every body whose padded bounds contain the
 * point, then choose the cell whose level is closest to the requested height.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class WaterBodySet : ILayerBeds
    {
        private readonly List<WaterBodyFlow> bodies;
        private readonly HashSet<Guid> staleSources;
        private readonly Dictionary<Guid, WaterBodyFlow> byPlan = new Dictionary<Guid, WaterBodyFlow>();

        public WaterBodySet(IReadOnlyList<WaterBodyFlow> bodies, IEnumerable<Guid> staleSources = null)
        {
            // A null list means no plan is ever stale.
            this.staleSources = staleSources != null ? new HashSet<Guid>(staleSources) : null;
            this.bodies = bodies != null ? new List<WaterBodyFlow>(bodies) : new List<WaterBodyFlow>();
            foreach (WaterBodyFlow body in this.bodies)
            {
                // A plan listed in several bodies maps to the last one.
                foreach (Guid member in body.Members) byPlan[member] = body;
            }
        }

        /// <summary>
        /// Walks every stacked cell in the point's column and keeps the one whose level is nearest
        /// the given level, ignoring gaps over 2.5 and unknown ground. Ties go to the later cell
        /// because the test is not-greater. Bed is that cell's level minus its depth.
        /// </summary>
        public bool TryGetBed(float x, float z, float level, out float bed)
        {
            bed = float.NaN;
            int i = (int)Math.Floor(x);
            int j = (int)Math.Floor(z);
            float bestDelta = 2.5f;
            for (int k = 0; k < bodies.Count; k++)
            {
                WaterBodyFlow flow = bodies[k];
                if (x < flow.MinX - 1 || x > flow.MaxX + 1 || z < flow.MinZ - 1 || z > flow.MaxZ + 1) continue;
                FlowGraph graph = flow.Graph;
                FlowBody.Built built = flow.Report;
                int c = graph.FirstInColumn(i, j);
                while (c >= 0)
                {
                    float d = Math.Abs(graph.Level[c] - level);
                    if (!(d > bestDelta) && (built == null || built.UnknownGround == null || !built.UnknownGround[c]))
                    {
                        bestDelta = d;
                        bed = graph.Level[c] - graph.Depth[c];
                    }
                    c = graph.NextInColumn(c);
                }
            }
            return !float.IsNaN(bed);
        }

        public static readonly WaterBodySet Empty = new WaterBodySet(null, null);

        public IReadOnlyList<WaterBodyFlow> Bodies { get { return bodies; } }

        public WaterBodyFlow ForPlan(Guid plan)
        {
            WaterBodyFlow flow;
            return byPlan.TryGetValue(plan, out flow) ? flow : null;
        }

        public bool IsStale(Guid plan)
        {
            return staleSources != null && staleSources.Contains(plan);
        }

        public FlowSource SourceOf(Guid plan)
        {
            // Stale plans report no source even when a body holds one.
            return IsStale(plan) ? null : ForPlan(plan)?.SourceOf(plan);
        }

        /// <summary>
        /// Each body within three cells of the point is probed. The body whose reference cell level
        /// is closest to y supplies the sample, and ties keep the earlier body. With no match the
        /// result is default, with Found false.
        /// </summary>
        public FlowSample Sample(float x, float y, float z)
        {
            FlowSample best = default;
            float bestDelta = float.MaxValue;
            for (int i = 0; i < bodies.Count; i++)
            {
                WaterBodyFlow flow = bodies[i];
                if (x < flow.MinX - 3 || x > flow.MaxX + 3 || z < flow.MinZ - 3 || z > flow.MaxZ + 3) continue;
                WaterBodyFlow.Stencil probe = flow.Probe(x, y, z);
                if (!probe.Found) continue;
                // The reference cell is C0 when it has weight, otherwise the first present corner;
                // a found stencil always has one.
                float delta = Math.Abs(flow.Graph.Level[probe.W0 > 0 && probe.C0 >= 0 ? probe.C0 : First(probe)] - y);
                if (!(delta < bestDelta)) continue;
                bestDelta = delta;
                best = new FlowSample(
                    probe.Of(flow.VelocityX), probe.Of(flow.VelocityZ),
                    probe.Of(flow.Carried.Foam), probe.Of(flow.Carried.Shear), probe.Of(flow.Carried.Turbulence), probe.Of(flow.Carried.Plunge), probe.Of(flow.SetUp),
                    probe.Of(flow.Carried.Divergence), flow.Carried.Age != null ? probe.Of(flow.Carried.Age) : 0f, flow.Carried.Label != null ? probe.Of(flow.Carried.Label) : 0f);
            }
            return best;
        }

        /// <summary>
        /// Returns the first present corner in order C0 to C3, or -1 only when all four are absent.
        /// </summary>
        private static int First(WaterBodyFlow.Stencil s)
        {
            if (s.C0 >= 0) return s.C0;
            if (s.C1 >= 0) return s.C1;
            return s.C2 >= 0 ? s.C2 : s.C3;
        }
    }
}
