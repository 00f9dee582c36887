/*
 * Holds one solved water body as per-cell arrays on a FlowGraph and answers point queries, change
 * tracking and export for it. Solve builds the graph from a domain and runs the shallow-water
 * solver. It then mixes member turbulence, plunge and calm weights with set-up agitation and
 * carries them with FlowTransport. Finally it probes a temporary instance at each member's samples
 * to get along-channel speeds and rephased FlowSources. Probe's weights are reused by Sample,
 * Solve and WaterBodySet; ChangedZones diffs against an earlier instance to list 64-cell zones to
 * refresh, and WriteJson serialises the graph and fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RiversAndLakes.Core
{
    public sealed class WaterBodyFlow
    {
        /// <summary>
        /// Rephased river sources keyed by plan id; filled by the constructor and read by SourceOf
        /// and ChangedZones.
        /// </summary>
        private readonly Dictionary<Guid, FlowSource> sources = new Dictionary<Guid, FlowSource>();
        /// <summary>
        /// Per plan, the signed speed along the channel direction at each sample, NaN where no
        /// usable value was found; written by Solve after construction.
        /// </summary>
        private readonly Dictionary<Guid, float[]> along = new Dictionary<Guid, float[]>();
        /// <summary>
        /// Per plan, the route's still mask, stored only when its length equals the plan's sample
        /// count, so Against can index it with the same sample index.
        /// </summary>
        private readonly Dictionary<Guid, bool[]> stillRuns = new Dictionary<Guid, bool[]>();

        /// <summary>
        /// Height window passed to every Graph.CellAt call in Probe, used to pick a cell at the
        /// query height.
        /// </summary>
        public const float LayerTolerance = 1.5f;
        /// <summary>
        /// Number of square rings Probe searches when no bilinear neighbour exists, so a point at
        /// most three cells away from water still resolves.
        /// </summary>
        public const int SearchRings = 3;

        /// <summary>
        /// Every per-cell array must have exactly CellCount entries, and carried must have been
        /// built on this same graph instance. A missing setUp becomes an all-zero array, so Sample
        /// and ChangedZones never meet a null set-up.
        /// </summary>
        public WaterBodyFlow(FlowGraph graph, float[] velocityX, float[] velocityZ, FlowTransport.Result carried, IReadOnlyList<Guid> members, IReadOnlyList<FlowSource> rephased, float[] setUp = null)
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (velocityX == null || velocityX.Length != graph.CellCount) throw new ArgumentException(nameof(velocityX));
            if (velocityZ == null || velocityZ.Length != graph.CellCount) throw new ArgumentException(nameof(velocityZ));
            if (carried == null || !ReferenceEquals(carried.Graph, graph)) throw new ArgumentException(nameof(carried));
            if (setUp != null && setUp.Length != graph.CellCount) throw new ArgumentException(nameof(setUp));
            Graph = graph;
            VelocityX = velocityX;
            VelocityZ = velocityZ;
            Carried = carried;
            SetUp = setUp ?? new float[graph.CellCount];
            Members = members != null ? new List<Guid>(members) : new List<Guid>();
            if (rephased != null)
            {
                for (int i = 0; i < rephased.Count; i++)
                {
                    // Null sources are skipped; when two sources share a plan id, the later one
                    // replaces the earlier.
                    if (rephased[i] != null) sources[rephased[i].PlanId] = rephased[i];
                }
            }
            // Bounds cover whole cells: cell (5, 7) spans x 5 to 6 and z 7 to 8, hence the +1 on
            // the maxima. With zero cells the minima stay at float.MaxValue and the maxima at
            // float.MinValue, so Overlaps returns false for any finite box.
            MinX = float.MaxValue; MinZ = float.MaxValue; MaxX = float.MinValue; MaxZ = float.MinValue;
            for (int c = 0; c < graph.CellCount; c++)
            {
                MinX = Math.Min(MinX, graph.CellI[c]);
                MinZ = Math.Min(MinZ, graph.CellJ[c]);
                MaxX = Math.Max(MaxX, graph.CellI[c] + 1);
                MaxZ = Math.Max(MaxZ, graph.CellJ[c] + 1);
            }
        }

        /// <summary>
        /// Cell centres sit at i + 0.5, so the point is shifted by half a cell before flooring. For
        /// x = 10.8, z = 3.2: lx = 10.3 and lz = 2.7, giving base cell (10, 2) and wx = 0.3, wz =
        /// 0.7. The weights are C0 0.21, C1 0.09, C2 0.49 and C3 0.21.
        /// </summary>
        public Stencil Probe(float x, float y, float z)
        {
            var s = new Stencil { C0 = -1, C1 = -1, C2 = -1, C3 = -1 };
            double lx = x - 0.5, lz = z - 0.5;
            double cx = Math.Floor(lx), cz = Math.Floor(lz);
            float wx = (float)(lx - cx), wz = (float)(lz - cz);
            int i = (int)cx, j = (int)cz;
            s.C0 = Graph.CellAt(i, j, y, LayerTolerance);
            s.C1 = Graph.CellAt(i + 1, j, y, LayerTolerance);
            s.C2 = Graph.CellAt(i, j + 1, y, LayerTolerance);
            s.C3 = Graph.CellAt(i + 1, j + 1, y, LayerTolerance);
            // A corner without a matching cell gets weight 0, and the rest are rescaled to sum to
            // 1. If only C2 were missing above, the sum 0.51 would divide the other three.
            s.W0 = s.C0 >= 0 ? (1 - wx) * (1 - wz) : 0;
            s.W1 = s.C1 >= 0 ? wx * (1 - wz) : 0;
            s.W2 = s.C2 >= 0 ? (1 - wx) * wz : 0;
            s.W3 = s.C3 >= 0 ? wx * wz : 0;
            float sum = s.W0 + s.W1 + s.W2 + s.W3;
            if (sum > 1e-06f)
            {
                float inv = 1 / sum;
                s.W0 *= inv; s.W1 *= inv; s.W2 *= inv; s.W3 *= inv;
                s.Found = true;
                return s;
            }
            // The fallback starts from the cell that contains the point, not the shifted base.
            // That cell is always one of the four bilinear corners, so ring 0 is already covered
            // and the search starts at ring 1.
            int bi = (int)Math.Floor(x), bj = (int)Math.Floor(z);
            for (int r = 1; r <= SearchRings; r++)
            {
                int best = -1;
                float bestD = float.MaxValue;
                for (int dj = -r; dj <= r; dj++)
                for (int di = -r; di <= r; di++)
                {
                    // Keeps only cells on the border of the square of radius r, so each ring
                    // visits new cells only.
                    if (Math.Max(Math.Abs(di), Math.Abs(dj)) != r) continue;
                    int f = Graph.CellAt(bi + di, bj + dj, y, LayerTolerance);
                    if (f < 0) continue;
                    float dx = (bi + di + 0.5f) - x, dz = (bj + dj + 0.5f) - z;
                    float d = dx * dx + dz * dz;
                    // Strict comparison: of equally near centres, the first in scan order (rows by
                    // dj, then di) wins.
                    if (d < bestD)
                    {
                        best = f;
                        bestD = d;
                    }
                }
                // The nearest cell in the first ring with any match becomes the sole stencil entry
                // with weight 1; farther rings are not examined.
                if (best >= 0)
                {
                    s.C0 = best; s.W0 = 1;
                    s.C1 = s.C2 = s.C3 = -1;
                    s.W1 = s.W2 = s.W3 = 0;
                    s.Found = true;
                    return s;
                }
            }
            // Nothing within SearchRings: Found stays false and all cells are -1, so Of would
            // return 0.
            return s;
        }

        /// <summary>
        /// Returns default(FlowSample), with Found false and all fields zero, when Probe finds no
        /// cell. Age and label are read only when the carried result has them, otherwise they are
        /// 0.
        /// </summary>
        public FlowSample Sample(float x, float y, float z)
        {
            Stencil s = Probe(x, y, z);
            if (!s.Found) return default;
            return new FlowSample(
                s.Of(VelocityX), s.Of(VelocityZ),
                s.Of(Carried.Foam), s.Of(Carried.Shear), s.Of(Carried.Turbulence), s.Of(Carried.Plunge), s.Of(SetUp),
                s.Of(Carried.Divergence), Carried.Age != null ? s.Of(Carried.Age) : 0f, Carried.Label != null ? s.Of(Carried.Label) : 0f);
        }

        public FlowGraph Graph { get; }

        public float[] VelocityX { get; }
        public float[] VelocityZ { get; }
        public FlowTransport.Result Carried { get; }
        public float[] SetUp { get; }
        public ShallowFlow.Result Diagnostics { get; private set; }
        public FlowBody.Built Report { get; private set; }

        public IReadOnlyList<Guid> Members { get; }
        public float MinX { get; }
        public float MinZ { get; }
        public float MaxX { get; }
        public float MaxZ { get; }

        private const int ZoneCells = 64;
        public const float RefreshTolerance = 0.03f;
        public const double PhaseTolerance = 0.02;
        public const float LavaAgeTolerance = 1f;
        public const float LavaLabelTolerance = 0.5f;
        public const float BedTolerance = 0.1f;
        /// <summary>
        /// Marks a zone when any cell in it differs from the cell at the same column and level
        /// (within 0.05) in previous, or has no such cell. Each carried source's standing phases
        /// are then compared, and zones of previous cells that vanished are added. Shear and
        /// divergence allow twice the tolerance. With a null previous, every zone holding a cell or
        /// a source sample is returned.
        /// </summary>
        public HashSet<PlanChunks.ZoneKey> ChangedZones(WaterBodyFlow previous, float tolerance = RefreshTolerance)
        {
            var zones = new HashSet<PlanChunks.ZoneKey>();
            for (int c = 0; c < Graph.CellCount; c++)
            {
                int i = Graph.CellI[c];
                int j = Graph.CellJ[c];
                // FloorDiv keeps negative columns in their own zone: column -1 gives zone -1
                // rather than 0.
                var zone = new PlanChunks.ZoneKey(FloorDiv(i, ZoneCells), FloorDiv(j, ZoneCells));
                // A zone already marked needs no further comparison, so the remaining cells in it
                // are skipped cheaply.
                if (zones.Contains(zone)) continue;
                int p = previous != null ? previous.Graph.CellAt(i, j, Graph.Level[c], 0.05f) : -1;
                bool hasAge = Carried.Age != null;
                bool previousHasAge = previous != null && previous.Carried.Age != null;
                // When previous is null p is -1, and the p < 0 test short-circuits before any
                // previous array is read.
                if (p < 0 || Math.Abs(VelocityX[c] - previous.VelocityX[p]) > tolerance
                    || Math.Abs(VelocityZ[c] - previous.VelocityZ[p]) > tolerance
                    || Math.Abs(Carried.Foam[c] - previous.Carried.Foam[p]) > tolerance
                    || Math.Abs(Carried.Turbulence[c] - previous.Carried.Turbulence[p]) > tolerance
                    || Math.Abs(Carried.Plunge[c] - previous.Carried.Plunge[p]) > tolerance
                    || Math.Abs(Carried.Shear[c] - previous.Carried.Shear[p]) > 2 * tolerance
                    || Math.Abs(SetUp[c] - previous.SetUp[p]) > tolerance
                    || KnownGround(c) != previous.KnownGround(p)
                    || (KnownGround(c) && Math.Abs((Graph.Level[c] - Graph.Depth[c]) - (previous.Graph.Level[p] - previous.Graph.Depth[p])) > BedTolerance)
                    || hasAge != previousHasAge
                    || (hasAge && (Math.Abs(Carried.Divergence[c] - previous.Carried.Divergence[p]) > 2 * tolerance
                                  || Math.Abs(Carried.Age[c] - previous.Carried.Age[p]) > LavaAgeTolerance
                                  || Math.Abs(Carried.Label[c] - previous.Carried.Label[p]) > LavaLabelTolerance)))
                {
                    zones.Add(zone);
                }
            }
            foreach (FlowSource s in sources.Values)
            {
                FlowSource old = previous != null ? previous.SourceOf(s.PlanId) : null;
                float[] ph = s.Field.StandingPhase;
                // Previous phases are used only if the old source has a field with the same phase
                // count; otherwise every sample's zone is marked.
                float[] phOld = old != null && old.Field != null && old.Field.StandingPhase.Length == ph.Length ? old.Field.StandingPhase : null;
                IReadOnlyList<Float3> samples = s.Samples;
                for (int k = 0; k < ph.Length; k++)
                {
                    if (phOld != null)
                    {
                        // Phases wrap at 1, so the distance is taken both ways round. For 0.995
                        // against 0.005, d = 0.99 and min(0.99, 0.01) = 0.01, which is within
                        // 0.02, so no change.
                        double d = Math.Abs((double)ph[k] - phOld[k]);
                        d -= Math.Floor(d);
                        if (Math.Min(d, 1 - d) <= PhaseTolerance) continue;
                    }
                    // Marks the zone under the sample's own world position.
                    zones.Add(new PlanChunks.ZoneKey(FloorDiv((int)Math.Floor(samples[k].X), ZoneCells), FloorDiv((int)Math.Floor(samples[k].Z), ZoneCells)));
                }
            }
            if (previous != null)
            {
                for (int c = 0; c < previous.Graph.CellCount; c++)
                {
                    int i = previous.Graph.CellI[c];
                    int j = previous.Graph.CellJ[c];
                    var zone = new PlanChunks.ZoneKey(FloorDiv(i, ZoneCells), FloorDiv(j, ZoneCells));
                    // Previous cells with no counterpart at their column and level in the new
                    // graph mark their zones, so removed water is refreshed too.
                    if (!zones.Contains(zone) && Graph.CellAt(i, j, previous.Graph.Level[c], 0.05f) < 0) zones.Add(zone);
                }
            }
            return zones;
        }

        private bool KnownGround(int c)
        {
            // Ground counts as known unless a report exists with an UnknownGround mask that flags
            // the cell.
            return Report == null || Report.UnknownGround == null || !Report.UnknownGround[c];
        }

        private static int FloorDiv(int a, int b)
        {
            // Floor division for negative a, rounding toward minus infinity: -1 gives -1, -64
            // gives -1, -65 gives -2.
            return a >= 0 ? a / b : -((-a + b - 1) / b);
        }

        public FlowSource SourceOf(Guid plan)
        {
            FlowSource source;
            return sources.TryGetValue(plan, out source) ? source : null;
        }

        /// <summary>
        /// Inclusive box overlap, with margin widening this body's bounds on every side.
        /// </summary>
        public bool Overlaps(float minX, float minZ, float maxX, float maxZ, float margin = 0)
        {
            return MaxX + margin >= minX && MinX - margin <= maxX && MaxZ + margin >= minZ && MinZ - margin <= maxZ;
        }

        /// <summary>
        /// A previous body, when given, is used only to reuse its per-sample speeds where they
        /// changed little.
        /// </summary>
        public static WaterBodyFlow Solve(FlowBody.Domain domain, WaterBodyFlow previous = null)
        {
            if (domain == null) throw new ArgumentNullException(nameof(domain));
            FlowBody.Built built = FlowBody.Build(domain);
            FlowGraph graph = built.Graph;
            ShallowFlow.Result flow = ShallowFlow.Solve(graph, null);
            int cells = graph.CellCount;
            var velocityX = new float[cells];
            var velocityZ = new float[cells];
            var agitation = new float[cells];
            var plungeIn = new float[cells];
            float[] calm = null;
            var members = domain.Members;
            var along = new Dictionary<Guid, float[]>();
            var stillRuns = new Dictionary<Guid, bool[]>();
            for (int c = 0; c < cells; c++)
            {
                velocityX[c] = flow.VelocityX[c];
                velocityZ[c] = flow.VelocityZ[c];
                // DomainCell maps a graph cell back to its domain cell, which names the owning
                // member, its segment, and the position t along that segment.
                int g = built.DomainCell[c];
                FlowBody.Member m = members[domain.CellMember[g]];
                int s = domain.Segment[g];
                if (m.Flow != null && s >= 0)
                {
                    int n = m.Flow.Turbulence.Length;
                    // Segments wrap: with 5 turbulence values, segment 4 blends toward entry 0. A
                    // negative segment leaves agitation and plunge at 0 for that cell.
                    int n1 = (s + 1) % n;
                    float t = domain.SegmentT[g];
                    agitation[c] = Lerp(m.Flow.Turbulence[s], m.Flow.Turbulence[n1], t);
                    if (m.Flow.Plunge != null) plungeIn[c] = Lerp(m.Flow.Plunge[s], m.Flow.Plunge[n1], t);
                    if (m.Flow.CalmWeight != null)
                    {
                        // The calm array is created only when some member supplies calm weights.
                        // Otherwise it stays null, and both the bow agitation below and
                        // FlowTransport see no calm.
                        if (calm == null) calm = new float[cells];
                        calm[c] = Lerp(m.Flow.CalmWeight[s], m.Flow.CalmWeight[n1], t);
                    }
                }
            }
            float[] setUp = FlowSetUp.Compute(graph, flow);
            for (int c = 0; c < cells; c++)
            {
                float bow = FlowSetUp.BowAgitation(setUp[c], flow.Speed[c]);
                // Calm damps set-up agitation by up to 85 percent: bow 0.6 with calm 1 gives 0.09.
                // The larger of this and the member turbulence is kept.
                agitation[c] = Math.Max(agitation[c], calm != null ? bow * (1 - 0.85f * calm[c]) : bow);
            }
            FlowTransport.Result carried = FlowTransport.Build(graph, velocityX, velocityZ, agitation, plungeIn, calm);
            // Temporary instance with no members or sources, built only so Probe can run over the
            // new graph and fields.
            var overlay = new WaterBodyFlow(graph, velocityX, velocityZ, carried, null, null, setUp);
            var identities = new List<Guid>();
            var rephased = new List<FlowSource>();
            for (int mi = 0; mi < members.Count; mi++)
            {
                FlowBody.Member m = members[mi];
                identities.Add(m.PlanId);
                // Members without flow, samples, half-widths or levels are still listed in Members
                // but get no source or along speeds.
                if (m.Flow == null || m.Samples == null || m.HalfWidths == null || m.Levels == null) continue;
                int count = m.Samples.Count;
                var speeds = new float[count];
                var alongSpeeds = new float[count];
                // Declared outside the sample loop: a sample whose probe fails repeats the last
                // found speed, or 0 before any was found.
                float speed = 0;
                bool sampled = false;
                Float3[] directions = m.Flow.Directions;
                FlowRouting.RiverRoute route = m.Routing != null ? m.Routing.RiverOf(m.PlanId) : null;
                bool[] still = route != null && route.Still != null && route.Still.Length == count ? route.Still : null;
                for (int s = 0; s < count; s++)
                {
                    Float3 sample = m.Samples[s];
                    Stencil st = overlay.Probe(sample.X, m.Levels[s], sample.Z);
                    // Along speed stays NaN unless the probe succeeds, the direction is defined
                    // and steady there, and the probed water belongs to this member.
                    alongSpeeds[s] = float.NaN;
                    if (st.Found)
                    {
                        float u = st.Of(velocityX);
                        float v = st.Of(velocityZ);
                        speed = (float)Math.Sqrt(u * u + v * v);
                        sampled = true;
                        if (directions != null && directions.Length == count && Directed(m, directions, s) && OwnWater(graph, st, mi))
                        {
                            // Projection of the local velocity onto the sample's direction;
                            // negative means water runs against the drawn direction.
                            alongSpeeds[s] = u * directions[s].X + v * directions[s].Z;
                        }
                    }
                    speeds[s] = speed;
                }
                // Members whose every probe failed get no along speeds, still mask or source.
                if (!sampled) continue;
                along[m.PlanId] = alongSpeeds;
                if (still != null) stillRuns[m.PlanId] = still;
                FlowSource old = previous != null ? previous.SourceOf(m.PlanId) : null;
                if (old != null && old.Field != null && old.Field.Speeds.Length == count)
                {
                    for (int s = 0; s < count; s++)
                    {
                        // Speeds within RefreshTolerance of the previous solve take the previous
                        // exact value, so FlowField receives unchanged inputs at those samples.
                        if (Math.Abs(speeds[s] - old.Field.Speeds[s]) <= RefreshTolerance) speeds[s] = old.Field.Speeds[s];
                    }
                }
                FlowField.Result field = FlowField.WithSpeeds(m.Flow, m.Samples, speeds, m.Closed);
                rephased.Add(FlowSource.River(m.PlanId, m.Samples, m.HalfWidths, field, m.Closed));
            }
            // Sorting makes Members independent of the domain's member order.
            identities.Sort();
            var result = new WaterBodyFlow(graph, velocityX, velocityZ, carried, identities, rephased, setUp)
            {
                Diagnostics = flow,
                Report = built
            };
            // The along speeds and still masks are not constructor arguments, so they are copied
            // into the result's private maps after it is built.
            foreach (KeyValuePair<Guid, float[]> kv in along) result.along[kv.Key] = kv.Value;
            foreach (KeyValuePair<Guid, bool[]> kv in stillRuns) result.stillRuns[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>
        /// Rejects samples flagged in the drop mask. Otherwise the directions of the neighbouring
        /// samples must point within 90 degrees of each other. An open line's end uses itself as
        /// the missing neighbour, and a closed loop wraps around.
        /// </summary>
        private static bool Directed(FlowBody.Member member, Float3[] directions, int s)
        {
            int n = directions.Length;
            if (member.Flow.DropMask != null && member.Flow.DropMask[s] != 0) return false;
            int prev = s > 0 ? s - 1 : member.Closed ? n - 1 : s;
            int next = s < n - 1 ? s + 1 : member.Closed ? 0 : s;
            Float3 a = directions[prev];
            Float3 b = directions[next];
            return a.X * b.X + a.Z * b.Z > 0;
        }

        /// <summary>
        /// The corner with the largest weight owns the point, with ties going to the earlier
        /// corner. The check passes only if that cell's member index equals the member's position
        /// in the domain list.
        /// </summary>
        private static bool OwnWater(FlowGraph graph, Stencil probe, int member)
        {
            int owner = probe.C0;
            float w = probe.W0;
            if (probe.C1 >= 0 && probe.W1 > w) { owner = probe.C1; w = probe.W1; }
            if (probe.C2 >= 0 && probe.W2 > w) { owner = probe.C2; w = probe.W2; }
            if (probe.C3 >= 0 && probe.W3 > w) owner = probe.C3;
            return owner >= 0 && graph.Member[owner] == member;
        }

        public float[] AlongOf(Guid plan)
        {
            float[] v;
            return along.TryGetValue(plan, out v) ? v : null;
        }

        /// <summary>
        /// Inside a still run the sample must flow backwards faster than 1 before it counts,
        /// against 0.1 elsewhere. An along speed of -0.5 is thus against the channel only outside
        /// still runs. NaN, a missing plan or an out-of-range index all give false.
        /// </summary>
        public bool Against(Guid plan, int s)
        {
            float[] v = AlongOf(plan);
            if (v == null || s < 0 || s >= v.Length) return false;
            bool still = stillRuns.TryGetValue(plan, out bool[] mask) && mask[s];
            return v[s] < -(still ? StillTolerance : AgainstTolerance);
        }

        public int AgainstCount(Guid plan)
        {
            float[] v = AlongOf(plan);
            int n = 0;
            for (int s = 0; v != null && s < v.Length; s++) if (Against(plan, s)) n++;
            return n;
        }

        public const float AgainstTolerance = 0.1f;
        public const float StillTolerance = 1f;

        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Writes one JSON object. "cells" is a flat list of seven numbers per cell: i, j, level,
        /// depth, roughness, source, member. "links" holds the neighbours on sides 0 and 2 of each
        /// cell. "bounds" gives [cell, side, kind, inflow speed, fall] for faces whose kind is
        /// neither 0 nor 1. "falls" lists landing cells, weights and velocity, followed by the
        /// per-cell field arrays.
        /// </summary>
        public void WriteJson(StringBuilder json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            FlowGraph graph = Graph;
            json.Append("{\"cells\":[");
            for (int c = 0; c < graph.CellCount; c++)
            {
                if (c > 0) json.Append(',');
                json.Append(graph.CellI[c].ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(graph.CellJ[c].ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Num(graph.Level[c])).Append(',')
                    .Append(Num(graph.Depth[c])).Append(',')
                    .Append(Num(graph.Roughness[c])).Append(',')
                    .Append(Num(graph.Source[c])).Append(',')
                    .Append(graph.Member[c].ToString(CultureInfo.InvariantCulture));
            }
            json.Append("],\"links\":[");
            for (int c = 0; c < graph.CellCount; c++)
            {
                if (c > 0) json.Append(',');
                json.Append(graph.Neighbour(c, 0).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(graph.Neighbour(c, 2).ToString(CultureInfo.InvariantCulture));
            }
            json.Append("],\"bounds\":[");
            bool firstBound = true;
            for (int c = 0; c < graph.CellCount; c++)
            {
                for (int side = 0; side < 4; side++)
                {
                    int face = graph.CellFaces[c * 4 + side];
                    byte kind = graph.FaceKind[face];
                    if (kind == 0 || kind == 1) continue;
                    if (!firstBound) json.Append(',');
                    firstBound = false;
                    json.Append('[').Append(c.ToString(CultureInfo.InvariantCulture)).Append(',').Append(side.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(kind.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Num(graph.FaceInflowSpeed[face])).Append(',').Append(graph.FaceFall[face].ToString(CultureInfo.InvariantCulture)).Append(']');
                }
            }
            json.Append("],\"falls\":[");
            for (int i = 0; i < graph.Falls.Count; i++)
            {
                FlowGraph.Fall fall = graph.Falls[i];
                if (i > 0) json.Append(',');
                json.Append("{\"cells\":[");
                for (int k = 0; k < fall.LandingCells.Count; k++)
                {
                    if (k > 0) json.Append(',');
                    json.Append(fall.LandingCells[k].ToString(CultureInfo.InvariantCulture));
                }
                json.Append("],\"weights\":[");
                for (int k = 0; k < fall.LandingWeights.Count; k++)
                {
                    if (k > 0) json.Append(',');
                    json.Append(Num(fall.LandingWeights[k]));
                }
                json.Append("],\"velocity\":[").Append(Num(fall.LandingVelocityX)).Append(',').Append(Num(fall.LandingVelocityZ)).Append("]}");
            }
            json.Append(']');
            AppendArray(json, "vx", VelocityX);
            AppendArray(json, "vz", VelocityZ);
            AppendArray(json, "foam", Carried.Foam);
            AppendArray(json, "shear", Carried.Shear);
            AppendArray(json, "turbulence", Carried.Turbulence);
            AppendArray(json, "plunge", Carried.Plunge);
            AppendArray(json, "setup", SetUp);
            // Flow depth is written only when the diagnostics carry one value per cell.
            if (Diagnostics != null && Diagnostics.FlowDepth != null && Diagnostics.FlowDepth.Length == graph.CellCount) AppendArray(json, "flow_depth", Diagnostics.FlowDepth);
            json.Append('}');
        }

        private static void AppendArray(StringBuilder json, string name, float[] values)
        {
            // Starts with a comma, so it must follow an earlier member inside an open object.
            json.Append(",\"").Append(name).Append("\":[");
            for (int c = 0; c < values.Length; c++)
            {
                if (c > 0) json.Append(',');
                json.Append(Num(values[c]));
            }
            json.Append(']');
        }

        private static string Num(float value)
        {
            // NaN and infinity are written as 0 because JSON has no literal for them. Other values
            // use round-trip format, so reading them back gives the same float.
            return float.IsNaN(value) || float.IsInfinity(value) ? "0" : value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to four cell indices, -1 for an absent corner, with weights that sum to 1 when Found
        /// is true.
        /// </summary>
        public struct Stencil
        {
            public int C0, C1, C2, C3;
            public float W0, W1, W2, W3;
            public bool Found;
            /// <summary>
            /// Weighted sum over present corners only; the array must be indexed by cell of the
            /// same graph the stencil was probed on.
            /// </summary>
            public float Of(float[] values)
            {
                float sum = 0;
                if (C0 >= 0) sum += W0 * values[C0];
                if (C1 >= 0) sum += W1 * values[C1];
                if (C2 >= 0) sum += W2 * values[C2];
                if (C3 >= 0) sum += W3 * values[C3];
                return sum;
            }
        }

    }

    /// <summary>
    /// Interpolated flow values at one point. Found is true only when the constructor ran, so
    /// default(FlowSample) reports no water.
    /// </summary>
    public readonly struct FlowSample
    {
        public readonly float VelocityX;
        public readonly float VelocityZ;
        public readonly float Foam;
        public readonly float Shear;
        public readonly float Turbulence;
        public readonly float Plunge;
        public readonly float SetUp;
        public readonly float Divergence;
        public readonly float Age;
        public readonly float Label;
        public readonly bool Found;

        public FlowSample(float velocityX, float velocityZ, float foam, float shear, float turbulence, float plunge, float setUp, float divergence = 0, float age = 0, float label = 0)
        {
            VelocityX = velocityX; VelocityZ = velocityZ; Foam = foam; Shear = shear; Turbulence = turbulence; Plunge = plunge; SetUp = setUp; Divergence = divergence; Age = age; Label = label;
            Found = true;
        }

        public float Speed { get { return (float)Math.Sqrt(VelocityX * VelocityX + VelocityZ * VelocityZ); } }
    }
}
