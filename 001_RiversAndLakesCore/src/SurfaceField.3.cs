using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Tuning for the surface field.</summary>
    public sealed class SurfaceFieldSettings
    {
        /// <summary>
        /// Returns a fresh instance on every read, so a caller that changes the returned settings
        /// leaves the defaults untouched.
        /// </summary>
        public static SurfaceFieldSettings Default { get { return new SurfaceFieldSettings(); } }

        public float BlendWindowFactor { get; set; } = 2.6f;
        public float MinBlendWindow { get; set; } = 3f;
        public float ProfileKernelFactor { get; set; } = 4.5f;
        public float RunoutJerk { get; set; } = 0.004f;
        public float LakeRunoutJerk { get; set; } = 0.012f;
    }

    /// <summary>One placing of the surface at a point: where, on what chart, and how it reads.</summary>
    public readonly struct SurfaceHit
    {
        public SurfaceHit(int cell, int chart, int slice, float height, Float2 gradient, int plan, SurfaceLattice.CellFlags flags)
        { Cell = cell; Chart = chart; Slice = slice; Height = height; Gradient = gradient; Plan = plan; Flags = flags; }

        public int Cell { get; }
        public int Chart { get; }
        public int Slice { get; }
        public float Height { get; }
        public Float2 Gradient { get; }
        public int Plan { get; }
        public SurfaceLattice.CellFlags Flags { get; }
        public bool IsDrape { get { return (Flags & SurfaceLattice.CellFlags.Drape) != 0; } }
        public bool IsOcean { get { return (Flags & SurfaceLattice.CellFlags.Ocean) != 0; } }
    }

    /// <summary>
    /// Meshes the water surface from one lattice: the charts into per-plan,
    /// per-zone patches, and every fall break into a fall face.
    /// </summary>
    public static class SurfaceMesher
    {
        /// <summary>
        /// Surfaces: per plan, the non-empty non-ocean patches and fall faces, one per zone.
        /// Ghosts: per plan, the non-empty ocean patches, one per zone.
        /// </summary>
        public sealed class Result
        {
            public List<PlanVolumes.SurfacePatch>[] Surfaces;
            public List<PlanVolumes.SurfacePatch>[] Ghosts;
            public int DroppedQuads; // quads or blocks whose surface could not be sampled
        }

        private const float DrapeSpacing = 1f;     // fall-face grid spacing

        // Reused across the quads of one build. Single-threaded work only.
        private sealed class Scratch
        {
            public readonly List<float> PolygonX = new List<float>(8), PolygonZ = new List<float>(8);
            public readonly int[] Corners = new int[4];
            public readonly float[] Distances = new float[4];
        }

        /// <summary>
        /// Full resolution over all zones: every quad is meshed alone.
        /// </summary>
        public static Result Build(SurfaceLattice lattice)
        {
            return Build(lattice, 1, null);
        }

        /// <param name="block">
        /// Meshing resolution: 1 meshes every quad, 2 merges 2×2 blocks into
        /// single quads where <see cref="Coarse"/> admits it.
        /// </param>
        /// <param name="zone">Restrict emission to one zone, or null for all.</param>
        public static Result Build(SurfaceLattice lattice, int block, PlanChunks.ZoneKey? zone)
        {
            // Block sizes other than 1 and 2 are rejected, because Even and Coarse only know about
            // 2×2 merging.
            if (lattice == null) throw new ArgumentNullException("lattice");
            if (block != 1 && block != 2) throw new ArgumentOutOfRangeException("block");
            Builders builders = new Builders(lattice.Plans.Count);
            Scratch scratch = new Scratch();
            // Quad keys packed as (j << 32) ^ (uint)i, so negative i does not spill into the high
            // word; a quad touched by up to four cells is emitted once per chart.
            var deferred = new HashSet<long>();
            // Block keys use the same packing; both sets are cleared per chart, so a quad or block
            // is emitted once for each chart that reaches it.
            var drapesDone = new HashSet<long>();
            int dropped = 0;

            foreach (SurfaceLattice.Chart chart in lattice.Charts)
            {
                deferred.Clear();
                drapesDone.Clear();
                foreach (int cell in chart.Cells)
                {
                    int ci = lattice.CellI(cell), cj = lattice.CellJ(cell);
                    // Each cell is a corner of the four quads whose low corner is at (ci-1..ci,
                    // cj-1..cj).
                    for (int qj = cj - 1; qj <= cj; qj++)
                        for (int qi = ci - 1; qi <= ci; qi++)
                        {
                            if (zone.HasValue)
                            {
                                // The zone is decided by the quad centre, so a quad is never split
                                // across zones.
                                var ro = ZoneKeys.ZoneAt(qi + 0.5f, qj + 0.5f);
                                if (!ro.Equals(zone.Value)) continue;
                            }
                            if (block == 2)
                            {
                                int bi = Even(qi), bj = Even(qj);
                                if (Coarse(lattice, chart, bi, bj, scratch))
                                {
                                    // A block seen before is skipped with no count; a block is
                                    // counted as dropped only when EmitBlock fails a sample on its
                                    // first visit.
                                    if (!drapesDone.Add(((long)bj << 32) ^ (uint)bi)
                                        || EmitBlock(lattice, chart, bi, bj, builders, scratch))
                                        continue;
                                    ++dropped;
                                    continue;
                                }
                            }
                            // Quads inside a coarse block never reach this point, so they cannot
                            // be meshed twice at both resolutions.
                            if (deferred.Add(((long)qj << 32) ^ (uint)qi)
                                && !EmitQuad(lattice, chart, qi, qj, builders, scratch))
                                ++dropped;
                        }
                }
            }

            // One fall face per fall break.
            foreach (SurfaceLattice.FallBreak fall in lattice.Breaks)
                EmitDrape(lattice, fall, builders, zone);

            Result result = builders.ToResult();
            result.DroppedQuads = dropped;
            return result;
        }

        /// <summary>
        /// The even-aligned quad cell at or below i (i itself when even) — the
        /// corner of the 2×2 block a merged quad owns.
        /// </summary>
        private static int Even(int i)
        {
            // Clears the low bit; in two's complement this rounds toward minus infinity, e.g. 5 →
            // 4, -3 → -4, -4 → -4.
            return i - (i & 1);
        }

        /// <summary>
        /// Samples the surface at a point on the chart of the nearest charted cell
        /// within two cells that the plan (and the reach, when non-negative) holds;
        /// <paramref name="levelHint"/>, when not NaN, weighs the height difference
        /// into the distance. False when no such cell exists or the sample fails.
        /// </summary>
        public static bool TrySample(SurfaceLattice lattice, float x, float z, int plan, int reach, float levelHint,
            out float height, out Float2 gradient)
        {
            height = float.NaN;
            gradient = default(Float2);
            // Floor rather than a cast, so points at negative coordinates map to the column below
            // (e.g. -0.3 → -1).
            int ci = (int)Math.Floor(x), cj = (int)Math.Floor(z);
            int cell = -1;
            float best = float.PositiveInfinity;
            for (int dj = -2; dj <= 2; ++dj)
                for (int di = -2; di <= 2; ++di)
                {
                    int first, count;
                    lattice.ColumnCells(ci + di, cj + dj, out first, out count);
                    for (int k = first; k < first + count; ++k)
                        if (lattice.ChartOf(k) < 0 || !Holds(lattice, k, plan, reach)) continue;
                        else
                        {
                            float dx = lattice.CellI(k) + 0.5f - x, dz = lattice.CellJ(k) + 0.5f - z;
                            float dl = float.IsNaN(levelHint) ? 0f : lattice.Height(k) - levelHint;
                            // Height mismatch weighs four times as much as planar distance: a cell
                            // one unit away at the hinted level beats a cell underfoot that is 0.6
                            // higher (1 < 4·0.36 = 1.44).
                            float d = dx * dx + dz * dz + 4f * dl * dl;
                            if (d < best) { best = d; cell = k; }
                        }
                }
            // Ties keep the first cell found, scanning rows from dj = -2 and columns from di = -2.
            return cell >= 0 && lattice.Field
                .Sample(lattice.Charts[lattice.ChartOf(cell)].Slice, x, z, out height, out gradient);
        }

        /// <summary>Whether the cell has a non-drape member of the plan (and of the reach, when non-negative).</summary>
        private static bool Holds(SurfaceLattice lattice, int cell, int plan, int reach)
        {
            for (int m = 0; m < lattice.MemberCount(cell); ++m)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, m);
                if (member.Plan == plan && (reach < 0 || member.Reach == reach) && !member.Drape) return true;
            }
            return false;
        }

        /// <summary>
        /// One meshed quad: the wet polygon of its four corner cells on the chart,
        /// sampled on the chart's slice and fanned into the owning builder. False
        /// only when a sample fails.
        /// </summary>
        private static bool EmitQuad(SurfaceLattice lattice, SurfaceLattice.Chart chart,
            int qi, int qj, Builders builders, Scratch scratch)
        {
            var polygonX = scratch.PolygonX; var polygonZ = scratch.PolygonZ;
            int[] corners = scratch.Corners; float[] distances = scratch.Distances;
            bool any = false;
            for (int q = 0; q < 4; ++q)
            {
                // Corner order runs around the ring: 0 = (i, j), 1 = (i+1, j), 2 = (i+1, j+1), 3 =
                // (i, j+1).
                int ci = qi + ((q == 1 || q == 2) ? 1 : 0), cj = qj + ((q >= 2) ? 1 : 0);
                corners[q] = ChartCell(lattice, chart.Id, ci, cj);
                float d = chart.Distance(ci, cj);
                // A corner with no distance or no texel counts as dry (-1), like a negative
                // distance.
                distances[q] = float.IsNaN(d) || float.IsNaN(chart.Texel(ci, cj)) ? -1f : d;
                any |= distances[q] >= 0f;
            }
            // A quad that is all dry, or that a lower-numbered chart owns, is skipped but counts
            // as success, so it is not reported as dropped.
            if (!any || !Owns(lattice, chart.Id, qi, qj, corners)) return true;

            WetPolygon(qi, qj, distances, polygonX, polygonZ);
            int owner = -1;
            // The owner is the first wet corner that has a cell on this chart, else the first
            // corner with any cell, which decides plan, ocean flag and builder.
            for (int q = 0; q < 4 && owner < 0; ++q) if (distances[q] >= 0f && corners[q] >= 0) owner = corners[q];
            if (owner < 0) for (int q = 0; q < 4 && owner < 0; ++q) owner = corners[q];
            if (owner < 0 || polygonX.Count < 3) return true;

            float[] heights = new float[polygonX.Count];
            Float2[] gradients = new Float2[polygonX.Count];
            // One failed sample drops the whole quad, so no partial fan is emitted.
            for (int q = 0; q < polygonX.Count; ++q)
                if (!lattice.Field.Sample(chart.Slice, polygonX[q], polygonZ[q], out heights[q], out gradients[q]))
                    return false;
            bool ocean = (lattice.Flags(owner) & SurfaceLattice.CellFlags.Ocean) != 0;
            PatchBuilder builder = builders.Get(lattice.DominantPlan(owner), ocean,
                ZoneKeys.ZoneAt(qi + 0.5f, qj + 0.5f));
            var indices = new int[polygonX.Count];
            for (int q = 0; q < polygonX.Count; ++q)
                indices[q] = builder.Vertex(new Float3(polygonX[q], heights[q], polygonZ[q]),
                    NormalOf(gradients[q]), chart.Id);
            // A fan from vertex 0 is enough because the wet polygon of a quad is convex.
            for (int t = 1; t + 1 < indices.Length; ++t)
                RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                    indices[0], indices[t], indices[t + 1]);
            return true;
        }

        /// <summary>
        /// A quad's wet polygon from its four corner cells' distances: a wet corner
        /// (distance ≥ 0) contributes its centre, and every edge between a wet and
        /// a dry corner contributes its interpolated zero crossing, in ring order.
        /// </summary>
        internal static void WetPolygon(int qi, int qj, float[] distances,
            List<float> polygonX, List<float> polygonZ)
        {
            polygonX.Clear(); polygonZ.Clear();
            for (int q = 0; q < 4; ++q)
            {
                // The & 3 wraps corner 3 back to corner 0, closing the ring.
                int next = (q + 1) & 3;
                float x = qi + ((q == 1 || q == 2) ? 1 : 0) + 0.5f;
                float z = qj + ((q >= 2) ? 1 : 0) + 0.5f;
                bool wet = distances[q] >= 0f;
                if (wet) { polygonX.Add(x); polygonZ.Add(z); }
                // Only edges whose ends differ in wetness add a crossing.
                if (wet == distances[next] >= 0f) continue;
                float ex = qi + ((next == 1 || next == 2) ? 1 : 0) + 0.5f;
                float ez = qj + ((next >= 2) ? 1 : 0) + 0.5f;
                // oriented by position so both quads sharing the edge compute the same crossing
                bool swap = ez < z || (ez == z && ex < x);
                float dryD = swap ? distances[next] : distances[q];
                float wetD = swap ? distances[q] : distances[next];
                float tx = swap ? ex : x, tz = swap ? ez : z;
                float dx = swap ? x : ex, dz = swap ? z : ez;
                // With d ≥ 0 wet and d < 0 dry, this is the linear zero between them; e.g. dryD =
                // -1, wetD = 3 gives 0.25 of the way from the dry end. The ends differ in sign, so
                // the denominator cannot be zero.
                float crossing = dryD / (dryD - wetD);
                polygonX.Add(tx + (dx - tx) * crossing);
                polygonZ.Add(tz + (dz - tz) * crossing);
            }
        }

        /// <summary>
        /// Whether a point lies inside or on a convex polygon wound with positive
        /// area; false for fewer than three vertices or the other winding.
        /// </summary>
        internal static bool InConvex(List<float> polygonX, List<float> polygonZ, float x, float z)
        {
            int n = polygonX.Count;
            if (n < 3) return false;
            float cross = 0f;
            for (int q = 1; q + 1 < n; ++q)
                cross += (polygonX[q] - polygonX[0]) * (polygonZ[q + 1] - polygonZ[0])
                    - (polygonX[q + 1] - polygonX[0]) * (polygonZ[q] - polygonZ[0]);
            // The signed-area test also rejects degenerate (zero-area) and NaN polygons, because
            // !(cross > 0) is true for them.
            if (!(cross > 0f)) return false;
            for (int q = 0; q < n; ++q)
            {
                int next = q + 1 == n ? 0 : q + 1;
                // A point counts as inside only when it lies left of or on every edge; points
                // exactly on an edge count as inside.
                if ((polygonX[next] - polygonX[q]) * (z - polygonZ[q])
                    - (polygonZ[next] - polygonZ[q]) * (x - polygonX[q]) < 0f) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the 2×2 block at (bi, bj) may be meshed as one: all 3×3 corner
        /// cells are wet cells of the chart with one plan and one ocean flag, and
        /// the chart owns each of the block's four quads.
        /// </summary>
        private static bool Coarse(SurfaceLattice lattice, SurfaceLattice.Chart chart, int bi, int bj, Scratch scratch)
        {
            int plan = -1;
            bool ocean = false;
            for (int dj = 0; dj <= 2; ++dj)
                for (int di = 0; di <= 2; ++di)
                {
                    int cell = ChartCell(lattice, chart.Id, bi + di, bj + dj);
                    // The negated >= also rejects a NaN distance.
                    if (cell < 0 || !(chart.Distance(bi + di, bj + dj) >= 0f)
                        || float.IsNaN(chart.Texel(bi + di, bj + dj))) return false;
                    bool cellOcean = (lattice.Flags(cell) & SurfaceLattice.CellFlags.Ocean) != 0;
                    if (plan < 0) { plan = lattice.DominantPlan(cell); ocean = cellOcean; }
                    else if (lattice.DominantPlan(cell) != plan || cellOcean != ocean) return false;
                }
            // This reuses the shared Corners scratch, so it must not run while an EmitQuad call is
            // still using it.
            int[] corners = scratch.Corners;
            for (int qj = bj; qj <= bj + 1; ++qj)
                for (int qi = bi; qi <= bi + 1; ++qi)
                {
                    for (int q = 0; q < 4; ++q)
                        corners[q] = ChartCell(lattice, chart.Id,
                            qi + ((q == 1 || q == 2) ? 1 : 0), qj + ((q >= 2) ? 1 : 0));
                    if (!Owns(lattice, chart.Id, qi, qj, corners)) return false;
                }
            return true;
        }

        /// <summary>
        /// Emits a coarse block as one quad, or, where an edge neighbour is not
        /// coarse or lies in another zone, as a fan around the block centre that
        /// includes that edge's midpoint so the finer neighbour welds to it.
        /// False only when a sample fails.
        /// </summary>
        private static bool EmitBlock(SurfaceLattice lattice, SurfaceLattice.Chart chart,
            int bi, int bj, Builders builders, Scratch scratch)
        {
            var place = ZoneKeys.ZoneAt(bi + 0.5f, bj + 0.5f);
            // Probing Coarse on neighbours reuses scratch.Corners, which is safe here only because
            // no corners are held at this point.
            bool sideWest = !ZoneKeys.ZoneAt(bi + 0.5f, bj - 1.5f).Equals(place) || !Coarse(lattice, chart, bi, bj - 2, scratch);
            bool sideNorth = !ZoneKeys.ZoneAt(bi + 2.5f, bj + 0.5f).Equals(place) || !Coarse(lattice, chart, bi + 2, bj, scratch);
            bool sideEast = !ZoneKeys.ZoneAt(bi + 0.5f, bj + 2.5f).Equals(place) || !Coarse(lattice, chart, bi, bj + 2, scratch);
            bool sideSouth = !ZoneKeys.ZoneAt(bi - 1.5f, bj + 0.5f).Equals(place) || !Coarse(lattice, chart, bi - 2, bj, scratch);
            // Flat (i, j) pairs going around the block ring, with a midpoint added on each side
            // whose neighbour is finer or in another zone.
            var corners = new List<int>(18) { bi, bj };
            if (sideWest) corners.AddRange(new[] { bi + 1, bj });
            corners.AddRange(new[] { bi + 2, bj });
            if (sideNorth) corners.AddRange(new[] { bi + 2, bj + 1 });
            corners.AddRange(new[] { bi + 2, bj + 2 });
            if (sideEast) corners.AddRange(new[] { bi + 1, bj + 2 });
            corners.AddRange(new[] { bi, bj + 2 });
            if (sideSouth) corners.AddRange(new[] { bi, bj + 1 });
            int ring = corners.Count / 2;
            // Any added midpoint turns the block into a fan around its centre; with none the four
            // corners make two triangles.
            bool tween = ring > 4;
            if (tween) corners.AddRange(new[] { bi + 1, bj + 1 });
            int points = corners.Count / 2;
            Float3[] samples = new Float3[points], gradients = new Float3[points];
            for (int q = 0; q < points; q++)
            {
                float x = corners[2 * q] + 0.5f, z = corners[2 * q + 1] + 0.5f;
                float samplingHeight; Float2 samplingGradient;
                if (!lattice.Field.Sample(chart.Slice, x, z, out samplingHeight, out samplingGradient)) return false;
                samples[q] = new Float3(x, samplingHeight, z);
                gradients[q] = NormalOf(samplingGradient);
            }
            // The corner (bi, bj) is known to hold a chart cell, because Coarse checked all nine.
            int owner = ChartCell(lattice, chart.Id, bi, bj);
            bool ocean = (lattice.Flags(owner) & SurfaceLattice.CellFlags.Ocean) != 0;
            PatchBuilder builder = builders.Get(lattice.DominantPlan(owner), ocean, place);
            var vertices = new int[points];
            for (int q = 0; q < points; ++q)
                vertices[q] = builder.Vertex(samples[q], gradients[q], chart.Id);
            if (!tween)
            {
                RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                    vertices[0], vertices[1], vertices[2]);
                RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                    vertices[0], vertices[2], vertices[3]);
                return true;
            }
            // A fan from the block centre over the ring.
            int tip = vertices[points - 1];
            for (int t = 0; t < ring; ++t)
                RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                    tip, vertices[t], vertices[(t + 1) % ring]);
            return true;
        }

        /// <summary>The chart's cell in the given lattice column, or -1 when none.</summary>
        private static int ChartCell(SurfaceLattice lattice, int chart, int i, int j)
        {
            int first, count;
            lattice.ColumnCells(i, j, out first, out count);
            for (int k = first; k < first + count; ++k)
                if (lattice.ChartOf(k) == chart) return k;
            return -1;
        }

        /// <summary>
        /// Whether the chart owns the quad: it does not when, in any corner column,
        /// a lower-numbered chart's cell is related to one of the quad's corner
        /// cells and that chart's texel there equals the corner cell's height.
        /// </summary>
        private static bool Owns(SurfaceLattice lattice, int chart, int qi, int qj, int[] corners)
        {
            for (int q = 0; q < 4; ++q)
            {
                int ci = qi + ((q == 1 || q == 2) ? 1 : 0), cj = qj + ((q >= 2) ? 1 : 0);
                int first, count;
                lattice.ColumnCells(ci, cj, out first, out count);
                for (int k = first; k < first + count; ++k)
                {
                    int other = lattice.ChartOf(k);
                    if (other < 0 || other >= chart) continue;
                    var c = lattice.Charts[other];
                    for (int r = 0; r < 4; ++r)
                        if (corners[r] >= 0 && lattice.Related(corners[r], k, false)
                            && c.Texel(lattice.CellI(corners[r]), lattice.CellJ(corners[r]))
                                == lattice.Height(corners[r])) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A fall's face: a grid of arms across the river from lip to foot, each
        /// arm's ends placed on the surface they meet and its interior stations
        /// interpolated between them.
        /// </summary>
        private static void EmitDrape(SurfaceLattice lattice, SurfaceLattice.FallBreak fall,
            Builders builders, PlanChunks.ZoneKey? zone)
        {
            SurfaceContribution river = lattice.Contributions[fall.Plan];
            SurfaceContribution.FallSpan span = null;
            foreach (SurfaceContribution.FallSpan s in river.Falls)
                if (s.Segment == fall.Segment) span = s;
            if (span == null) return;
            // A foot before the lip is clamped so the span is never negative.
            float a = fall.LipStation, b = Math.Max(a, fall.FootStation);
            Float2 mid = river.CentreAt(0.5f * (a + b));
            if (zone.HasValue && !ZoneKeys.ZoneAt(mid.X, mid.Y).Equals(zone.Value)) return;
            // At least one station, so a zero-length fall still gives lip and foot rows; e.g. a
            // span of 2.3 gives 3 stations.
            int stations = Math.Max(1, (int)Math.Ceiling((b - a) / DrapeSpacing));
            float half = Math.Max(river.HalfWidthAt(a), river.HalfWidthAt(b));
            // Arms span the full width plus one, and there are never fewer than two; e.g. half =
            // 1.2 gives ceil(2.4) + 1 = 4 arms.
            int arms = Math.Max(2, (int)Math.Ceiling(2 * half / DrapeSpacing) + 1);
            var grid = new Float3[(stations + 1) * arms];
            for (int k = 0; k < arms; ++k)
            {
                // t runs from -1 (one bank) to +1 (the other), evenly spaced.
                float t = -1f + 2f * k / (arms - 1);
                float uLip = a, uFoot = b;
                int joinLip, joinFoot;
                river.TrimFace(span, t, ref uLip, ref uFoot, out joinLip, out joinFoot);
                Float3 lip = End(lattice, river, fall.Plan, span.Upper, uLip, t, fall.Lip.Y, joinLip);
                Float3 foot = End(lattice, river, fall.Plan, span.Lower, uFoot, t, fall.Foot.Y, joinFoot);
                // The negated comparison also catches NaN stations.
                if (!(uFoot > uLip) && (joinLip >= 0 || joinFoot >= 0))
                {
                    // the trimmed span is empty: both ends take the joined end's point
                    lip = joinLip >= 0 ? lip : foot;
                    foot = lip;
                }
                grid[k] = lip;
                grid[stations * arms + k] = foot;
                // interior stations of one arm, heights interpolated between its ends
                for (int i = 1; i < stations; ++i)
                {
                    float c = (float)i / stations;
                    Float2 mx = river.PointAt(uLip + (uFoot - uLip) * c, t);
                    grid[i * arms + k] = new Float3(mx.X, lip.Y + (foot.Y - lip.Y) * c, mx.Y);
                }
            }
            PatchBuilder builder = builders.Get(fall.Plan, false,
                ZoneKeys.ZoneAt(mid.X, mid.Y));
            var normals = new Float3[grid.Length];
            for (int i = 0; i < stations; ++i)
                for (int k = 0; k + 1 < arms; ++k)
                {
                    int a0 = i * arms + k, a1 = a0 + 1, a2 = (i + 1) * arms + k, b2 = a2 + 1;
                    // Each grid cell splits into two triangles; their normals are summed into the
                    // shared corners, which gives area-weighted smoothing.
                    Float3 n0 = UpFacing(Float3.Cross(grid[a1] - grid[a0], grid[a2] - grid[a0]));
                    Float3 n1 = UpFacing(Float3.Cross(grid[b2] - grid[a1], grid[a2] - grid[a1]));
                    normals[a0] += n0; normals[a1] += n0 + n1; normals[a2] += n0 + n1; normals[b2] += n1;
                }
            var vertices = new int[grid.Length];
            for (int v = 0; v < grid.Length; ++v)
            {
                Float3 n = normals[v];
                // Chart -1 makes fall-face vertices weld onto any vertex already at the same
                // position, so the face joins the patch surface there.
                vertices[v] = builder.Vertex(grid[v], n.Length() > 1e-8f ? n.Normalized() : Float3.UnitY, -1);
            }
            for (int i = 0; i < stations; ++i)
                for (int k = 0; k + 1 < arms; ++k)
                {
                    int a0 = i * arms + k;
                    RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                        vertices[a0], vertices[a0 + 1], vertices[a0 + arms]);
                    RiverRibbon.AddUpFacingTriangle(builder.Patch.Triangles, builder.Patch.Vertices,
                        vertices[a0 + 1], vertices[a0 + arms + 1], vertices[a0 + arms]);
                }
        }

        /// <summary>
        /// A fall face end's point and height: when joined, the joined plan's river
        /// surface, sampled from the lattice unless the river reports a body there;
        /// otherwise the plan's own lattice surface; the fallback where neither answers.
        /// </summary>
        private static Float3 End(SurfaceLattice lattice, SurfaceContribution river, int plan,
            int reach, float u, float s, float fallback, int joined)
        {
            Float2 point = river.PointAt(u, s);
            float height = fallback;
            if (joined >= 0)
            {
                float raw; bool bodied;
                if (lattice.Contributions[joined].RiverSurfaceAt(point, fallback, out raw, out bodied))
                {
                    // The lattice sample is used only when the river reports no body there and the
                    // sample succeeds; otherwise the river's raw height is used.
                    height = bodied || !TrySample(lattice, point.X, point.Y, joined, -1, raw, out height, out Float2 g)
                        ? raw : height;
                }
            }
            else
            {
                float wet;
                if (TrySample(lattice, point.X, point.Y, plan, reach, fallback, out wet, out Float2 g)) height = wet;
            }
            return new Float3(point.X, height, point.Y);
        }

        /// <summary>
        /// The unit normal of the centre line's heading at u, taken over half a
        /// metre; (1, 0) where the heading is degenerate.
        /// </summary>
        internal static void Right(SurfaceContribution river, float u, out float rx, out float rz)
        {
            // Central difference over ±0.25, which is half a unit in total.
            Float2 back = river.CentreAt(u - 0.25f), ahead = river.CentreAt(u + 0.25f);
            float dx = ahead.X - back.X, dz = ahead.Y - back.Y;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            // (dz, -dx)/length is the heading turned a quarter turn clockwise in x–z.
            rx = length > 1e-6f ? dz / length : 1f;
            rz = length > 1e-6f ? -dx / length : 0f;
        }

        /// <summary>The unit upward normal of a surface with the given slopes.</summary>
        public static Float3 ReflectionNormal(float slopeX, float slopeZ)
        {
            float length = (float)Math.Sqrt(slopeX * slopeX + 1f + slopeZ * slopeZ);
            // Normalizing (-sx, 1, -sz); e.g. zero slope gives (0, 1, 0).
            return new Float3(-slopeX / length, 1f / length, -slopeZ / length);
        }

        /// <summary>A vertex normal from the field's gradient.</summary>
        private static Float3 NormalOf(Float2 gradient)
        {
            return ReflectionNormal(gradient.X, gradient.Y);
        }

        /// <summary>Orients one face's normal up.</summary>
        private static Float3 UpFacing(Float3 n)
        {
            // The whole vector is flipped, so its length, and with it the area weighting, is kept.
            return n.Y < 0f ? n * -1f : n;
        }

        /// <summary>
        /// One output mesh under construction, welding vertices by position and
        /// chart; a chart-less vertex reuses the first vertex at its position.
        /// </summary>
        private sealed class PatchBuilder
        {
            private readonly Dictionary<(Float3, int), int> weld = new Dictionary<(Float3, int), int>();
            private readonly Dictionary<Float3, int> first = new Dictionary<Float3, int>();
            public PlanVolumes.SurfacePatch Patch { get; private set; }
            public PatchBuilder(PlanChunks.ZoneKey zone) { Patch = new PlanVolumes.SurfacePatch(zone); }

            public int Vertex(Float3 position, Float3 normal, int chart)
            {
                // Folds -0 into +0 so both zeros weld to one vertex; Float3 equality might
                // otherwise tell them apart.
                var key = new Float3(position.X == 0f ? 0f : position.X,
                    position.Y == 0f ? 0f : position.Y, position.Z == 0f ? 0f : position.Z);
                int existing;
                // A chart-less vertex takes whichever vertex came first at its position, whatever
                // that vertex's chart.
                if (chart < 0 && first.TryGetValue(key, out existing)) return existing;
                if (!weld.TryGetValue((key, chart), out existing))
                {
                    existing = Patch.Vertices.Count;
                    Patch.Vertices.Add(position); Patch.Normals.Add(normal); Patch.Charts.Add(chart);
                    weld.Add((key, chart), existing);
                    // Only the first vertex at a position is recorded, so later charts do not take
                    // over chart-less welds.
                    if (!first.ContainsKey(key)) first.Add(key, existing);
                }
                return existing;
            }
        }

        /// <summary>
        /// One PatchBuilder per (plan, ocean, zone), kept in creation order within each plan's
        /// list.
        /// </summary>
        private sealed class Builders
        {
            private readonly List<PatchBuilder>[] surfaces, ghosts;
            private readonly Dictionary<(int, bool, PlanChunks.ZoneKey), PatchBuilder> lookup
                = new Dictionary<(int, bool, PlanChunks.ZoneKey), PatchBuilder>();
            public Builders(int plans)
            {
                surfaces = new List<PatchBuilder>[plans]; ghosts = new List<PatchBuilder>[plans];
                for (int p = 0; p < plans; p++) { surfaces[p] = new List<PatchBuilder>(); ghosts[p] = new List<PatchBuilder>(); }
            }
            public PatchBuilder Get(int plan, bool ghost, PlanChunks.ZoneKey zone)
            {
                PatchBuilder builder;
                if (!lookup.TryGetValue((plan, ghost, zone), out builder))
                {
                    builder = new PatchBuilder(zone);
                    lookup.Add((plan, ghost, zone), builder);
                    (ghost ? ghosts : surfaces)[plan].Add(builder);
                }
                return builder;
            }
            public Result ToResult()
            {
                var result = new Result { Surfaces = new List<PlanVolumes.SurfacePatch>[surfaces.Length], Ghosts = new List<PlanVolumes.SurfacePatch>[surfaces.Length] };
                for (int p = 0; p < surfaces.Length; p++)
                {
                    // Builders that never got a triangle are left out of the result.
                    result.Surfaces[p] = surfaces[p].ConvertAll(b => b.Patch).FindAll(patch => patch.Triangles.Count > 0);
                    result.Ghosts[p] = ghosts[p].ConvertAll(b => b.Patch).FindAll(patch => patch.Triangles.Count > 0);
                }
                return result;
            }
        }
    }
}
