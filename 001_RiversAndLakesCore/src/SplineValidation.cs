using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Drawing rules: a spline must not braid, and where two waters meet
    /// they must draw at levels <see cref="StackRules"/> accepts (connect
    /// or separate by ≥ <see cref="StackRules.StackClearance"/> — never
    /// the 0–1 m near-overlap that z-fights).
    /// <para>"Cross" means the surface from above — Euclidean in X–Z.</para>
    /// </summary>
    public static class SplineValidation
    {
        private const float Epsilon = 1e-6f;

        /// <summary>Length of the pieces a polyline is walked in when its levels are compared.</summary>
        public const float LevelPieceLength = 2f;

        /// <summary>How two nearby polylines relate at their shared stretch.</summary>
        public enum Overlap
        {
            None = 0,
            Near = 1,
            Stacked = 2,
        }

        /// <summary>
        /// Whether any two edges of the polyline cross in the X–Z plane.
        /// Adjacent edges touch at their shared vertex by construction and
        /// do not count. <paramref name="closed"/>: also the join edge
        /// between the last and first points.
        /// </summary>
        public static bool HasSelfIntersection(IReadOnlyList<Float3> points, bool closed)
            => HasSelfIntersection(points, closed, null);

        /// <summary>
        /// A plane crossing under one level is an overpass: edges whose
        /// knot-level ranges <see cref="StackRules.RangesStack">stack</see>
        /// do not count — pass the river's sampled heights.
        /// </summary>
        public static bool HasSelfIntersection(IReadOnlyList<Float3> points, bool closed, IReadOnlyList<float> levels)
        {
            // The count check runs before the null check on points, so a null points list with
            // levels still reaches the ArgumentNullException below.
            if (levels != null && points != null && levels.Count != points.Count)
                throw new ArgumentException("levels must match the point count", nameof(levels));
            if (points == null) throw new ArgumentNullException(nameof(points));
            // An open line needs at least two points for one edge and a closed ring three; below
            // that no two non-adjacent edges exist.
            int count = closed ? 3 : 2;
            if (points.Count < count) return false; // < 2 edges cannot cross

            // A closed ring adds the join edge from the last point back to the first, so it has as
            // many edges as points.
            int edges = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < edges; i++)
            {
                int i1 = (i + 1) % points.Count;
                // Starting at i + 2 skips the next edge, which shares a vertex with edge i and
                // would always touch it.
                int jStart = i + 2;
                // On a closed ring the first and last edges meet at point 0, so edge 0 stops one
                // short of the join edge. With 5 points: edge 0 tests edges 2 and 3 only.
                int jEnd = closed && i == 0 ? edges - 1 : edges;
                for (int j = jStart; j < jEnd; j++)
                {
                    int j1 = (j + 1) % points.Count;
                    // A crossing only counts when both edges' level ranges fail to clear each
                    // other; with no levels every plane crossing counts.
                    if (SegmentsIntersect(points[i], points[i1], points[j], points[j1])
                        && (levels == null || !StackRules.RangesStack(levels[i], levels[i1], levels[j], levels[j1])))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the swept ribbon — its <b>true</b> width, the outer edges
        /// of the two banks at every knot — crosses itself in the X–Z
        /// plane. <see cref="HasSelfIntersection"/> on the centreline cannot
        /// see this: a bend wide enough to double a bank back on itself
        /// leaves the centreline simple. Adjacent ribbon panels touch at
        /// their shared vertex rings and do not count.
        /// </summary>
        public static bool SweptRibbonSelfOverlaps(IReadOnlyList<Float3> samples, IReadOnlyList<float> halfWidths, bool closed)
            => SweptRibbonSelfOverlaps(samples, halfWidths, closed, null);

        public static bool SweptRibbonSelfOverlaps(
            IReadOnlyList<Float3> samples, IReadOnlyList<float> halfWidths, bool closed,
            IReadOnlyList<Float3> sectionRights)
            => SweptRibbonSelfOverlaps(samples, halfWidths, closed, sectionRights, null);

        /// <summary>
        /// <paramref name="sectionRights"/> = each sample's turning-parallel
        /// frame axis — without it the banks sit square to the centreline
        /// while the solid runs along the turning parallel, and a valid
        /// winding tests as crossed (or a true crossing as clear). Pass the
        /// runtime's frame axis (<c>RiverShape.SectionRights</c>).
        /// <para>A plane crossing under one level is an overpass: panels
        /// whose knot-level ranges <see cref="StackRules.RangesStack">stack</see>
        /// do not count — pass the river's sampled heights.</para>
        /// </summary>
        public static bool SweptRibbonSelfOverlaps(
            IReadOnlyList<Float3> samples, IReadOnlyList<float> halfWidths, bool closed,
            IReadOnlyList<Float3> sectionRights, IReadOnlyList<float> levels)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            if (levels != null && levels.Count != samples.Count)
                throw new ArgumentException("levels must match the sample count", nameof(levels));
            // The null check on halfWidths is folded into the count check, so a null list reports
            // as a count mismatch.
            if (halfWidths == null || halfWidths.Count != samples.Count)
                throw new ArgumentException("half-widths must match the sample count", nameof(halfWidths));

            int n = samples.Count;
            int panels = closed ? n : n - 1;
            // Fewer than two panels leave no non-adjacent pair to compare.
            if (panels < 2) return false;

            var ribbon = RiverRibbon.Sweep(samples, halfWidths, closed, sectionRights);
            var panelQuads = new Float2[panels][];
            for (int k = 0; k < panels; k++)
            {
                int k1 = (k + 1) % n;
                // The swept ribbon stores two vertices per sample, at 2k and 2k + 1, one per bank.
                var a = ribbon.Vertices[k * 2];
                var b = ribbon.Vertices[k * 2 + 1];
                var c = ribbon.Vertices[k1 * 2];
                var d = ribbon.Vertices[k1 * 2 + 1];
                // Quad corner order around the boundary.
                panelQuads[k] = new[]
                {
                    new Float2(a.X, a.Z), new Float2(b.X, b.Z),
                    new Float2(d.X, d.Z), new Float2(c.X, c.Z)
                };
            }

            for (int k = 0; k < panels; k++)
            {
                // Starting at k + 2 skips the neighbouring panel, which shares a vertex ring with
                // panel k.
                for (int l = k + 2; l < panels; l++)
                {
                    // Neighbouring quads on a closed ring share their corner
                    // vertex rings at the seam: not a crossing.
                    if (closed && k == 0 && l == panels - 1) continue;
                    // Levels are read at the panel's two end samples, wrapping to sample 0 for the
                    // join panel on a closed ring.
                    if (QuadsOverlapXZ(panelQuads[k], panelQuads[l])
                        && (levels == null || !StackRules.RangesStack(
                            levels[k], levels[(k + 1) % n], levels[l], levels[(l + 1) % n])))
                        return true;
                }
            }
            return false;
        }

        /// <summary>Convex-quad overlap by SAT over the four edge normals.</summary>
        private static bool QuadsOverlapXZ(Float2[] a, Float2[] b)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                var edges = pass == 0 ? a : b;
                for (int e = 0; e < 4; e++)
                {
                    var p = edges[e];
                    var q = edges[(e + 1) % 4];
                    // Touching projections are not a gap, since the test is strict; quads sharing
                    // only an edge or corner count as overlapping.
                    float nx = q.Y - p.Y, ny = p.X - q.X; // edge normal (unit length irrelevant for SAT)
                    float minA = float.PositiveInfinity, maxA = float.NegativeInfinity;
                    float minB = float.PositiveInfinity, maxB = float.NegativeInfinity;
                    for (int i = 0; i < 4; i++)
                    {
                        float da = a[i].X * nx + a[i].Y * ny;
                        minA = Math.Min(minA, da); maxA = Math.Max(maxA, da);
                        float db = b[i].X * nx + b[i].Y * ny;
                        minB = Math.Min(minB, db); maxB = Math.Max(maxB, db);
                    }
                    if (maxA < minB || maxB < minA) return false; // separating axis
                }
            }
            return true;
        }

        /// <summary>
        /// Shortest distance between two polylines' edges in the X–Z plane
        /// (0 when they cross) — the near-miss metric the river-overlap rule
        /// is judged by.
        /// </summary>
        public static float PolylineGapXZ(IReadOnlyList<Float3> a, bool closedA, IReadOnlyList<Float3> b, bool closedB)
        {
            // Either polyline too short to have a segment yields no visits, and the gap stays
            // positive infinity.
            if (a == null || b == null) throw new ArgumentNullException(a == null ? nameof(a) : nameof(b));
            float best = float.PositiveInfinity;
            WalkSegments(a, closedA, (a0, a1) => WalkSegments(b, closedB, (b0, b1) =>
            {
                float g = SegmentGapXZ(a0, a1, b0, b1);
                if (g < best) best = g;
            }));
            return best;
        }

        /// <summary>
        /// Of two polylines passing within <paramref name="overlapRadius"/> in X–Z
        /// (judge <see cref="PolylineGapXZ"/> first), whether they <b>stack</b> at
        /// their shared stretch — drawn at far-apart levels — or merely <b>sit
        /// near</b> at the same one. Stacked is the freehand authoring model; near
        /// is a mistake. Levels are interpolated between knots.
        /// </summary>
        public static Overlap ClassifyOverlap(
            IReadOnlyList<Float3> draft, bool draftClosed, IReadOnlyList<float> draftLevels,
            IReadOnlyList<Float3> other, bool otherClosed, IReadOnlyList<float> otherLevels,
            float overlapRadius)
        {
            // The same minimum point counts as WalkSegments, so the gap test below always sees at
            // least one segment on each side.
            if (draft == null || draft.Count < 2 || other == null || other.Count < (otherClosed ? 3 : 2))
                return Overlap.None;
            // This cheap whole-line gap check rejects far-apart pairs before the finer per-piece
            // walk.
            if (PolylineGapXZ(draft, draftClosed, other, otherClosed) > overlapRadius)
                return Overlap.None;

            // Both stretches walked in short pieces, levels interpolated
            // along their own polylines.
            var pa = Pieces(draft, draftClosed, draftLevels, out var la);
            var pb = Pieces(other, otherClosed, otherLevels, out var lb);
            bool shared = false;
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    // Only piece pairs within the radius are the shared stretch; everything else
                    // is ignored for level comparison.
                    if (SegmentGapXZ(pa[i], pa[i + 1], pb[j], pb[j + 1]) > overlapRadius) continue;
                    // One piece pair inside the radius whose levels fail to stack is enough to
                    // call the whole overlap Near, even if other pieces stack.
                    if (!StackRules.RangesStack(la[i], la[i + 1], lb[j], lb[j + 1]))
                        return Overlap.Near;
                    shared = true;
                }
            // None here means the lines were within the radius as whole lines but no piece pair
            // was; the finer pieces moved no closer.
            return shared ? Overlap.Stacked : Overlap.None;
        }

        /// <summary>
        /// Splits each edge into pieces of at most LevelPieceLength in X–Z, with levels
        /// interpolated along the edge; without levels the point's own Y is used.
        /// </summary>
        private static List<Float3> Pieces(IReadOnlyList<Float3> points, bool closed, IReadOnlyList<float> levels, out List<float> pieceLevels)
        {
            // Pieces end at consecutive knots.
            var pieces = new List<Float3>();
            pieceLevels = new List<float>();
            int n = points.Count;

            int edges = closed ? n : n - 1;
            for (int i = 0; i < edges; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % n];
                float la = levels != null ? levels[i] : a.Y;
                float lb = levels != null ? levels[(i + 1) % n] : b.Y;
                float dx = b.X - a.X, dz = b.Z - a.Z;
                // Piece count from horizontal length only. A 5 m edge: ceil(5 / 2) = 3 pieces, at
                // t = 0, 1/3, 2/3. A zero-length edge still gets one piece.
                int pieceCount = Math.Max(1, (int)Math.Ceiling((Math.Sqrt(dx * dx + dz * dz)) / LevelPieceLength));
                for (int k = 0; k < pieceCount; k++)
                {
                    float t = (float)k / pieceCount;
                    pieces.Add(Float3.Lerp(a, b, t));
                    pieceLevels.Add(la + (lb - la) * t);
                }
            }

            // Each edge adds only its start, so the final end point is added here: point 0 again
            // on a closed ring, the last knot on an open line.
            int lastIndex = closed ? 0 : n - 1;
            pieces.Add(points[lastIndex]);
            pieceLevels.Add(levels != null ? levels[lastIndex] : points[lastIndex].Y);
            return pieces;
        }

        private static void WalkSegments(IReadOnlyList<Float3> points, bool closed, Action<Float3, Float3> visit)
        {
            int count = closed ? 3 : 2;
            if (points.Count < count) return;
            int edges = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < edges; i++) visit(points[i], points[(i + 1) % points.Count]);
        }

        internal static float SegmentGapXZ(Float3 a1, Float3 a2, Float3 b1, Float3 b2)
        {
            // Crossing segments get 0; otherwise the nearest pair always involves an endpoint, so
            // four point-to-segment distances cover it.
            if (SegmentsIntersect(a1, a2, b1, b2)) return 0f;
            return Math.Min(Math.Min(Math.Min(
                PointSegmentDistanceXZ(a1, b1, b2), PointSegmentDistanceXZ(a2, b1, b2)),
                PointSegmentDistanceXZ(b1, a1, a2)), PointSegmentDistanceXZ(b2, a1, a2));
        }

        internal static float PointSegmentDistanceXZ(Float3 p, Float3 a, Float3 b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float lenSq = dx * dx + dz * dz;
            // A degenerate segment of near-zero length is treated as its start point.
            float t = lenSq > Epsilon ? (((p.X - a.X) * dx + (p.Z - a.Z) * dz) / lenSq) : 0f;
            // Clamping t to [0, 1] keeps the nearest point on the segment rather than its infinite
            // line.
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            float cx = a.X + dx * t - p.X, cz = a.Z + dz * t - p.Z;
            return (float)Math.Sqrt(cx * cx + cz * cz);
        }

        internal static bool SegmentsIntersect(Float3 p1, Float3 p2, Float3 q1, Float3 q2)
        {
            int o1 = CrossOrientation(q1, q2, p1);
            int o2 = CrossOrientation(q1, q2, p2);
            int o3 = CrossOrientation(p1, p2, q1);
            int o4 = CrossOrientation(p1, p2, q2);

            // Proper crossing (signs strictly opposite on both segments).
            if (o1 > 0 && o2 < 0 || o1 < 0 && o2 > 0)
                if (o3 > 0 && o4 < 0 || o3 < 0 && o4 > 0)
                    return true;

            // Endpoint-touch / collinear-overlap edge cases.
            return Touches(p1, p2, o1, o2, q1, q2) || Touches(q1, q2, o3, o4, p1, p2);
        }

        private static bool Touches(Float3 a, Float3 b, int da, int db, Float3 c, Float3 d)
        {
            if (da == 0 && OnSegmentXZ(c, a, d)) return true;
            if (db == 0 && OnSegmentXZ(c, b, d)) return true;
            return false;
        }

        /// <summary>
        /// The bounding box is only checked after collinearity is known, so it stands in for a full
        /// on-segment test; the point to test is the middle argument.
        /// </summary>
        private static bool OnSegmentXZ(Float3 a, Float3 p, Float3 b)
            => p.X >= Math.Min(a.X, b.X) - Epsilon && p.X <= Math.Max(a.X, b.X) + Epsilon
            && p.Z >= Math.Min(a.Z, b.Z) - Epsilon && p.Z <= Math.Max(a.Z, b.Z) + Epsilon;

        // +1 counter-clockwise, -1 clockwise, 0 collinear (in X-Z).
        private static int CrossOrientation(Float3 a, Float3 b, Float3 p)
        {
            float cross = (b.X - a.X) * (p.Z - a.Z) - (b.Z - a.Z) * (p.X - a.X);
            // Epsilon makes nearly collinear triples read as collinear, so shared or near-shared
            // vertices fall to the touch tests.
            if (cross > Epsilon) return 1;
            if (cross < -Epsilon) return -1;
            return 0;
        }

        /// <summary>
        /// Whether a river's water lies under a lake's surface: a centreline sample inside the
        /// lake's rim (X–Z) whose level is below the lake's <paramref name="level"/> by more than
        /// the stack clearance (within it the river hides at its meeting, <see cref="StackRules.Connects"/>).
        /// Spans whose first knot is marked underground are meant to run below, and a fall's legs
        /// (levels changing along the segment) drop over the rim, so neither counts.
        /// <paramref name="under"/> is the deepest such sample, at its level.
        /// </summary>
        public static bool RunsUnderLake(RiverShape shape, IReadOnlyList<float> levels, IReadOnlyList<PlanKnot> knots,
            bool closed, IReadOnlyList<Float2> polygon, float level, out Float3 under)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            if (levels == null || levels.Count != shape.Samples.Count)
                throw new ArgumentException("levels must match the sample count", nameof(levels));
            under = Float3.Zero;
            // A rim needs three points to hold water, and a river two knots to have a course.
            if (polygon == null || polygon.Count < 3 || knots == null || knots.Count < 2) return false;
            int[] segments = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(knots), closed, shape.Samples, out _);
            bool found = false;
            float deepest = level - StackRules.StackClearance;
            for (int i = 0; i < shape.Samples.Count; i++)
            {
                // Written as a negation so a NaN level never counts as under.
                if (!(levels[i] < deepest)) continue;
                int segment = segments[i];
                if (segment >= 0 && segment < knots.Count && knots[segment].Underground) continue;
                if (i > 0 && segments[i - 1] == segment && levels[i - 1] != levels[i]
                    || i + 1 < levels.Count && segments[i + 1] == segment && levels[i + 1] != levels[i]) continue;
                Float3 p = shape.Samples[i];
                if (!LakePolygon.Contains(new Float2(p.X, p.Z), polygon)) continue;
                deepest = levels[i];
                under = new Float3(p.X, levels[i], p.Z);
                found = true;
            }
            return found;
        }

        /// <summary>Whether a body's disc — centre and radius — reaches the polygon's surface: inside, or its edges within the radius.</summary>
        public static bool DiscReaches(Float3 centre, float radius, IReadOnlyList<Float2> polygon)
            => LakePolygon.Contains(new Float2(centre.X, centre.Z), polygon)
            || LoopDistanceXZ(centre, polygon) < radius;

        /// <summary>
        /// An empty loop returns positive infinity, so DiscReaches then depends on containment
        /// alone.
        /// </summary>
        private static float LoopDistanceXZ(Float3 p, IReadOnlyList<Float2> loop)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                best = Math.Min(best, PointSegmentDistanceXZ(p,
                    new Float3(a.X, 0, a.Y), new Float3(b.X, 0, b.Y)));
            }
            return best;
        }

        /// <summary>
        /// Indexing a[0] and b[0] assumes both polygons are non-empty.
        /// </summary>
        private static bool PolygonsOverlapXZ(IReadOnlyList<Float2> a, IReadOnlyList<Float2> b)
        {
            // Edge crossing.
            for (int i = 0; i < a.Count; i++)
            {
                var p1 = new Float3(a[i].X, 0, a[i].Y);
                var p2 = new Float3(a[(i + 1) % a.Count].X, 0, a[(i + 1) % a.Count].Y);
                for (int j = 0; j < b.Count; j++)
                {
                    var q1 = new Float3(b[j].X, 0, b[j].Y);
                    var q2 = new Float3(b[(j + 1) % b.Count].X, 0, b[(j + 1) % b.Count].Y);
                    if (SegmentsIntersect(p1, p2, q1, q2)) return true;
                }
            }

            // Containment (one entirely inside the other).
            return LakePolygon.Contains(a[0], b) || LakePolygon.Contains(b[0], a);
        }

        /// <summary>A water body's extent before the pass runs: a polyline carrying a ribbon half-width per point, or a polygon standing at one level.</summary>
        public sealed class WaterFootprint
        {
            public IReadOnlyList<Float3> Samples;
            public IReadOnlyList<float> HalfWidths;
            public IReadOnlyList<float> Levels;
            public IReadOnlyList<Float2> Polygon;
            public float PolygonLevel;

            public static WaterFootprint River(IReadOnlyList<Float3> samples, IReadOnlyList<float> halfWidths, IReadOnlyList<float> levels)
                => new WaterFootprint { Samples = samples, HalfWidths = halfWidths, Levels = levels };
            public static WaterFootprint Lake(IReadOnlyList<Float2> rim, float level)
                => new WaterFootprint { Polygon = rim, PolygonLevel = level };
        }

        /// <summary>A water's extent at one step: centre, level and half-width.</summary>
        public readonly struct WaterSample
        {
            public readonly Float3 Centre;
            public readonly float Level;
            public readonly float HalfWidth;
            public WaterSample(Float3 centre, float level, float halfWidth) { Centre = centre; Level = level; HalfWidth = halfWidth; }
        }

        /// <summary>
        /// Whether two drafts' footprints would wet one stretch at one
        /// level: River discs, or either edge of either crossing a Lake's.
        /// <paramref name="exempt"/> decides whether one overlapping step may
        /// be forgiven given both surfaces.
        /// </summary>
        public static bool WaterOverlapsUnstacked(WaterFootprint a, WaterFootprint b)
            => WaterOverlapsUnstacked(a, b, null);

        public static bool WaterOverlapsUnstacked(
            WaterFootprint a, WaterFootprint b, Func<WaterSample, WaterSample, bool> exempt)
        {
            if (a == null || b == null) throw new ArgumentNullException(a == null ? nameof(a) : nameof(b));
            // Two lakes each stand at one level, so a single stack test decides them before any
            // shape work.
            if (a.Polygon != null && b.Polygon != null)
                return !StackRules.Stacks(a.PolygonLevel, b.PolygonLevel)
                    && PolygonsOverlapXZ(a.Polygon, b.Polygon);
            // Swapping puts the river first, so the loop below always walks samples of a and needs
            // only handle a lake in b.
            if (a.Polygon != null) return WaterOverlapsUnstacked(b, a, exempt);

            for (int i = 0; i < a.Samples.Count; i++)
            {
                var point = a.Samples[i];
                float level = a.Levels[i];
                float half = a.HalfWidths[i];
                if (b.Polygon != null)
                {
                    // Stacked levels are checked first to skip the polygon work for an overpass.
                    if (StackRules.Stacks(level, b.PolygonLevel)
                        || !DiscReaches(point, half, b.Polygon)) continue;
                    if (exempt != null && exempt(new WaterSample(point, level, half),
                        new WaterSample(point, b.PolygonLevel, 0f))) continue;
                    return true;
                }
                for (int j = 0; j < b.Samples.Count; j++)
                {
                    var other = b.Samples[j];
                    float dx = point.X - other.X, dz = point.Z - other.Z;
                    float reach = half + b.HalfWidths[j];
                    // Discs meet when centres are closer than the sum of half-widths; squared
                    // distances avoid a square root. Half-widths 3 and 2 reach 5 m.
                    if (!(dx * dx + dz * dz < reach * reach)
                        || StackRules.Stacks(level, b.Levels[j])) continue;
                    if (exempt != null && exempt(new WaterSample(point, level, half),
                        new WaterSample(other, b.Levels[j], b.HalfWidths[j]))) continue;
                    return true;
                }
            }
            return false;
        }
    }
}
