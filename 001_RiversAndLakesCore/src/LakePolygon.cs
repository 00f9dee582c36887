using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Pure geometry for the water plane of a closed curve (a lake or a letter): the flat
    /// polygon the surface is cut to, its simplification, its ear clip, its point test, and
    /// the rim the banks are grown to meet.
    ///
    /// The rim comes off the curve by walking the Catmull-Rom spline through the anchors,
    /// in steps proportional to each span's length (floored and capped), and is then
    /// simplified per span so only the points that bend the edge are kept.
    /// </summary>
    public static class LakePolygon
    {
        /// <summary>The default simplification tolerance, in metres.</summary>
        public const float DefaultSimplifyTolerance = 1.0f;

        /// <summary>The rim's sampling spacing, in metres along each span.</summary>
        public const float RimSampleSpacing = 1.0f;

        /// <summary>The rim's simplification tolerance, in metres (`Simplify`'s units).</summary>
        public const float RimTolerance = 0.25f;

        /// <summary>
        /// The rim's tension: the spline tau its points are read off at.
        /// 1.0 is Catmull-Rom, so the rim follows the same curve the banks do.
        /// </summary>
        public const float RimTension = 1.0f;

        /// <summary>The fewest steps a spline segment gets under the rim.</summary>
        private const int MinRimStepsPerSegment = 2;

        /// <summary>The most steps a spline segment gets under the rim.</summary>
        private const int MaxRimStepsPerSegment = 64;

        /// <summary>
        /// Cut-off below which a triangle's signed area or a cross product counts as zero, in
        /// Triangulate, IsEar and PointInTriangleStrict alike.
        /// </summary>
        private const float Epsilon = 1e-6f;

        /// <summary>
        /// A lake's rim, off plan anchors that walk a curve: read off the Catmull-Rom its
        /// knots form, at one step per <see cref="RimSampleSpacing"/> of span length,
        /// whatever the knots' spacing. The anchors are always kept; the read points between
        /// them are kept only where they bend the edge.
        /// </summary>
        public static List<Float2> Rim(IReadOnlyList<Float2> anchors)
        {
            if (anchors == null) throw new ArgumentNullException(nameof(anchors));
            // Rim reads the spline with isClosed, so it needs a loop of at least three anchors;
            // fewer would not enclose an area.
            if (anchors.Count < 3)
                throw new ArgumentException("closed loops need at least three vertices", nameof(anchors));

            int count = anchors.Count;
            var knots = RimKnots(anchors);
            // Capacity only: four points per anchor is a guess and the list grows past it when
            // spans bend a lot.
            var result = new List<Float2>(count * 4);
            var step = new List<Float2>(MaxRimStepsPerSegment + 1);
            for (int i = 0; i < count; i++)
            {
                Float2 p0 = anchors[i];
                Float2 p1 = anchors[(i + 1) % count];
                float sx = p1.X - p0.X, sy = p1.Y - p0.Y;
                // Span length in plan; a span 10 m long gets ceil(10 / 1.0) = 10 steps, a 0.5 m
                // span is lifted to the floor of 2, and a 200 m span is held at 64.
                float dilation = (float)Math.Sqrt(sx * sx + sy * sy);

                // The span's start anchor goes in before any doubled-anchor skip, so every anchor
                // survives into the rim unless it repeats the previous point.
                AddDistinct(result, p0);
                if (dilation < 1e-4f)
                    continue; // a doubled anchor adds no edge

                // Step count proportional to the span's length, floored and capped.
                int steps = (int)Math.Ceiling(dilation / RimSampleSpacing);
                steps = Math.Max(MinRimStepsPerSegment, Math.Min(MaxRimStepsPerSegment, steps));

                step.Clear();
                // The segment's ends bracket the read points so that SimplifyRange measures each
                // one against the anchor-to-anchor chord.
                step.Add(p0);
                for (int s = 1; s < steps; s++)
                {
                    // Parameter runs over s / steps for s = 1..steps-1, so both ends are left out
                    // here and come from the anchors themselves; with 4 steps the reads are at
                    // 0.25, 0.5 and 0.75.
                    var p = SplineEval.EvaluateSegment(knots, i, (float)s / steps, closed: true, tension: RimTension);
                    step.Add(new Float2(p.X, p.Z));
                }
                step.Add(p1);

                // Keep only the interior points that stand off the span's chord.
                var keep = new bool[step.Count];
                // Squared tolerance because SimplifyRange compares squared distances; 0.25 m
                // becomes 0.0625. Its endpoints are never marked, as the anchors are added
                // separately.
                SimplifyRange(step, 0, step.Count - 1, RimTolerance * RimTolerance, keep);
                for (int s = 1; s < step.Count - 1; s++)
                    if (keep[s])
                        AddDistinct(result, step[s]);
            }

            // The last kept point can equal the first anchor when the closing span adds nothing,
            // and a closed ring must not repeat its start.
            while (result.Count > 1 && result[result.Count - 1].Equals(result[0]))
                result.RemoveAt(result.Count - 1);

            return result;
        }

        /// <summary>
        /// One rim point off the plan anchors: Catmull-Rom span
        /// <paramref name="segment"/> at parameter <paramref name="u"/>, off the same
        /// curve <see cref="Rim(IReadOnlyList{Float2})"/> walks.
        /// </summary>
        public static Float2 RimPoint(IReadOnlyList<Float2> anchors, int segment, float u)
        {
            if (anchors == null) throw new ArgumentNullException(nameof(anchors));
            if (anchors.Count < 3)
                throw new ArgumentException("closed loops need at least three vertices", nameof(anchors));

            // Knots are rebuilt on every call, so walking many points this way costs one list per
            // point.
            var p = SplineEval.EvaluateSegment(RimKnots(anchors), segment, u,
                closed: true, tension: RimTension);
            return new Float2(p.X, p.Z);
        }

        /// <summary>
        /// Lifts the plan points onto Y = 0 in XZ, because SplineEval works in 3D and Rim reads
        /// back X and Z.
        /// </summary>
        private static List<Float3> RimKnots(IReadOnlyList<Float2> anchors)
        {
            var knots = new List<Float3>(anchors.Count);
            foreach (var a in anchors)
                knots.Add(new Float3(a.X, 0, a.Y));
            return knots;
        }

        /// <summary>
        /// A lake's rim, off the same plan knots the banks grow — the spline walk of the
        /// plan-anchor overload, so the water and the banks it meets stand on exactly the
        /// same curve.
        /// </summary>
        public static List<Float2> Rim(IReadOnlyList<PlanKnot> knots)
        {
            if (knots == null) throw new ArgumentNullException(nameof(knots));
            var plan = new List<Float2>(knots.Count);
            foreach (var k in knots)
                plan.Add(new Float2(k.Pos.X, k.Pos.Z));
            // Only the horizontal position of each knot matters; its height plays no part in the
            // rim.
            return Rim(plan);
        }

        /// <summary>
        /// A lake's surface loop as a closed chain whose polygon is the rim, with every
        /// knot at the lowest height of <paramref name="knotPositions"/>. Null for a loop
        /// too small to be one.
        /// </summary>
        public static ConnectionFinder.Chain RimChain(IReadOnlyList<Float3> knotPositions)
        {
            if (knotPositions == null || knotPositions.Count < 3)
                return null;

            var anchors = new List<Float2>(knotPositions.Count);
            float surfaceY = float.PositiveInfinity;
            foreach (var k in knotPositions)
            {
                anchors.Add(new Float2(k.X, k.Z));
                // Every rim knot sits at the lowest knot height, so the surface is flat and cannot
                // stand above any bank knot.
                surfaceY = Math.Min(surfaceY, k.Y);
            }

            var ring = Rim(anchors);
            // Doubled anchors can collapse the rim below three points, and then no polygon is
            // left.
            if (ring.Count < 3)
                return null;

            // The rim on the surface plane.
            var knots = new List<Float3>(ring.Count);
            foreach (var p in ring)
                knots.Add(new Float3(p.X, surfaceY, p.Y));

            return new ConnectionFinder.Chain(knots, closed: true) { Polygon = ring };
        }

        private static void AddDistinct(List<Float2> points, Float2 point)
        {
            // Drops only consecutive repeats; a point equal to an earlier, non-adjacent one is
            // still added.
            if (points.Count == 0 || !points[points.Count - 1].Equals(point))
                points.Add(point);
        }

        /// <summary>
        /// Twice the area divided by the perimeter, which is the exact radius for a circle; a 10 x
        /// 10 square gives 2 * 100 / 40 = 5. Returns 0 for fewer than three points or a zero
        /// perimeter.
        /// </summary>
        public static float EffectiveRadius(IReadOnlyList<Float2> loop)
        {
            if (loop == null || loop.Count < 3) return 0f;

            double area = 0.0;
            double perimeter = 0.0;

            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];

                // Shoelace term in double so that large world coordinates keep their precision;
                // the sign is dropped after the loop.
                area += (double)a.X * b.Y - (double)b.X * a.Y;

                double dx = b.X - a.X;
                double dz = b.Y - a.Y;
                perimeter += Math.Sqrt(dx * dx + dz * dz);
            }

            area = Math.Abs(area) * 0.5;
            // Written as a negated greater-than so that a NaN perimeter also returns 0.
            if (!(perimeter > 1e-9)) return 0f;
            return (float)(2.0 * area / perimeter);
        }

        /// <summary>
        /// Signed area of a closed polygon: positive where it is wound counterclockwise
        /// in the (X, Y) plane, zero for fewer than three points.
        /// </summary>
        public static float SignedArea(IReadOnlyList<Float2> polygon)
        {
            if (polygon == null || polygon.Count < 3) return 0f;

            float sum = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                int j = (i + 1) % polygon.Count;
                sum += polygon[i].X * polygon[j].Y - polygon[j].X * polygon[i].Y;
            }
            return sum * 0.5f;
        }

        /// <summary>
        /// Simplifies a closed loop: the loop is split at the vertex farthest from its first,
        /// and each half is reduced against its chord within <paramref name="tolerance"/>.
        /// Returns a copy of the loop when fewer than three vertices would remain.
        /// </summary>
        public static List<Float2> Simplify(IReadOnlyList<Float2> loop, float tolerance = DefaultSimplifyTolerance)
        {
            if (loop == null) throw new ArgumentNullException(nameof(loop));
            if (loop.Count < 3)
                throw new ArgumentException("closed loops need at least three vertices", nameof(loop));
            if (tolerance < 0f) throw new ArgumentOutOfRangeException(nameof(tolerance));

            int count = loop.Count;
            // The vertex farthest from the first splits the loop into two open chains, because RDP
            // on a closed loop has no chord of its own.
            int far = 0;
            float farSq = -1f;
            for (int i = 1; i < count; i++)
            {
                float d = Float2.DistanceSquared(loop[0], loop[i]);
                if (d > farSq)
                {
                    farSq = d;
                    far = i;
                }
            }

            var keep = new bool[count];
            keep[0] = true;
            keep[far] = true;
            // First half, indices 0..far, marked straight into keep.
            SimplifyRange(loop, 0, far, tolerance * tolerance, keep);

            // The closing half, from the far vertex back round to the first, mapped onto loop indices.
            var tail = new List<Float2>(count - far + 1);
            var tailIndex = new List<int>(count - far + 1);
            for (int i = far; i < count; i++)
            {
                tail.Add(loop[i]);
                tailIndex.Add(i);
            }
            // The tail closes back onto vertex 0, and tailIndex maps each tail position to its
            // loop index so that the marks land in keep.
            tail.Add(loop[0]);
            tailIndex.Add(0);
            SimplifyRange(tail, 0, tail.Count - 1, tolerance * tolerance, null, tailIndex, keep);

            var result = new List<Float2>();
            for (int i = 0; i < count; i++)
                if (keep[i])
                    result.Add(loop[i]);

            // Too much simplification would leave no polygon, so the untouched loop is returned as
            // a copy instead.
            if (result.Count < 3)
                return new List<Float2>(loop);
            return result;
        }

        /// <summary>
        /// Ear-clips a simple polygon into triangles, returned as index triples into
        /// <paramref name="polygon"/>, wound counterclockwise whatever the input winding.
        /// </summary>
        public static List<int> Triangulate(IReadOnlyList<Float2> polygon)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            if (polygon.Count < 3)
                throw new ArgumentException("polygons need at least three vertices", nameof(polygon));

            float area = SignedArea(polygon);
            // A zero-area polygon has no convex vertex for IsEar to find, so it is refused.
            if (Math.Abs(area) < Epsilon)
                throw new ArgumentException("polygon is degenerate (zero area)", nameof(polygon));

            int count = polygon.Count;
            var work = new List<int>(count);
            // Clockwise input is walked in reverse, so the work order is always counterclockwise
            // and every emitted triangle is as well.
            if (area > 0f)
            {
                for (int i = 0; i < count; i++)
                    work.Add(i);
            }
            else
            {
                for (int i = count - 1; i >= 0; i--)
                    work.Add(i);
            }

            var triangles = new List<int>((count - 2) * 3);
            // Each pass cuts one vertex, so the loop runs count - 3 times and yields count - 2
            // triangles.
            while (work.Count > 3)
            {
                int slot = FindEar(polygon, work);
                if (slot < 0)
                    slot = FallbackEarSlot(polygon, work);

                int prev = work[(slot + work.Count - 1) % work.Count];
                int curr = work[slot];
                int next = work[(slot + 1) % work.Count];
                triangles.Add(prev);
                triangles.Add(curr);
                triangles.Add(next);
                work.RemoveAt(slot);
            }

            triangles.Add(work[0]);
            triangles.Add(work[1]);
            triangles.Add(work[2]);
            return triangles;
        }

        /// <summary>Even-odd point-in-polygon test; false for fewer than three vertices.</summary>
        public static bool Contains(Float2 point, IReadOnlyList<Float2> polygon)
        {
            if (polygon == null || polygon.Count < 3) return false;

            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                // The half-open Y test counts a vertex lying exactly on the ray's height once and
                // keeps the division from ever seeing a horizontal edge.
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    a.X + (point.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X) > point.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker recursion: compresses <paramref name="points"/>[<paramref name="first"/>..
        /// <paramref name="last"/>] against their chord, marking each kept point's index either in
        /// <paramref name="directKeep"/> or, when that is null, in <paramref name="indirectKeep"/>
        /// through <paramref name="indirectIndex"/>.
        /// </summary>
        private static void SimplifyRange(IReadOnlyList<Float2> points, int first, int last,
            float toleranceSq, bool[] directKeep, List<int> indirectIndex = null, bool[] indirectKeep = null)
        {
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(first, last));

            while (stack.Count > 0)
            {
                var range = stack.Pop();
                int start = range.Key, end = range.Value;
                // A range with no interior point has nothing to test.
                if (end - start < 2) continue;

                float maxSq = -1.0f;
                int index = -1;
                for (int i = start + 1; i < end; i++)
                {
                    float d = SegmentDistanceSquared(points[i], points[start], points[end]);
                    if (d > maxSq)
                    {
                        maxSq = d;
                        index = i;
                    }
                }

                // Strictly greater, so a point exactly at the tolerance is dropped; a tolerance of
                // 0 keeps every point that bends the chord at all.
                if (maxSq > toleranceSq)
                {
                    MarkKept(index, directKeep, indirectIndex, indirectKeep);
                    stack.Push(new KeyValuePair<int, int>(start, index));
                    stack.Push(new KeyValuePair<int, int>(index, end));
                }
            }
        }

        private static void MarkKept(int localIndex, bool[] directKeep, List<int> indirectIndex, bool[] indirectKeep)
        {
            if (directKeep != null) directKeep[localIndex] = true;
            else indirectKeep[indirectIndex[localIndex]] = true;
        }

        /// <summary>Shortest squared distance from <paramref name="p"/> to segment <paramref name="a"/>-<paramref name="b"/>.</summary>
        private static float SegmentDistanceSquared(Float2 p, Float2 a, Float2 b)
        {
            var ab = b - a;
            float abLen = ab.LengthSquared();
            // Projection parameter, clamped to 0..1 so that the distance is taken to the segment
            // rather than the infinite line; a zero-length chord falls back to the distance to a.
            float cross = abLen > 0 ? Float2.Dot(p - a, ab) / abLen : 0;
            if (cross < 0) cross = 0;
            else if (cross > 1) cross = 1;
            return (p - (a + ab * cross)).LengthSquared();
        }

        /// <summary>First work slot whose vertex is an ear, or -1.</summary>
        private static int FindEar(IReadOnlyList<Float2> polygon, List<int> work)
        {
            for (int slot = 0; slot < work.Count; slot++)
                if (IsEar(polygon, work, slot))
                    return slot;
            return -1;
        }

        /// <summary>
        /// Work slot to cut when FindEar finds none: the most-convex vertex, i.e. the
        /// largest cross product of its incoming and outgoing edges in the work winding.
        /// The clip removes one vertex per triangle, so any slot terminates the loop.
        /// </summary>
        private static int FallbackEarSlot(IReadOnlyList<Float2> polygon, List<int> work)
        {
            int best = 0;
            float bestCross = float.NegativeInfinity;
            for (int slot = 0; slot < work.Count; slot++)
            {
                float cross = VertexCross(polygon, work, slot);
                if (cross > bestCross)
                {
                    bestCross = cross;
                    best = slot;
                }
            }
            return best;
        }

        private static bool IsEar(IReadOnlyList<Float2> polygon, List<int> work, int slot)
        {
            int n = work.Count;
            int iPrev = work[(slot + n - 1) % n];
            int iCurr = work[slot];
            int iNext = work[(slot + 1) % n];

            // Reflex or degenerate vertex: not an ear.
            if (VertexCross(polygon, work, slot) <= Epsilon)
                return false;

            var prev = polygon[iPrev];
            var curr = polygon[iCurr];
            var next = polygon[iNext];

            // Only vertices still in work are tested; clipped ones can no longer block an ear.
            for (int s = 0; s < n; s++)
            {
                int i = work[s];
                if (i == iPrev || i == iCurr || i == iNext) continue;
                if (PointInTriangleStrict(polygon[i], prev, curr, next))
                    return false;
            }

            return true;
        }

        /// <summary>Twice the signed area of the triangle a slot's vertex closes, in work winding.</summary>
        private static float VertexCross(IReadOnlyList<Float2> polygon, List<int> work, int slot)
        {
            int n = work.Count;
            var e1 = polygon[work[slot]] - polygon[work[(slot + n - 1) % n]];
            var e2 = polygon[work[(slot + 1) % n]] - polygon[work[slot]];
            return e1.X * e2.Y - e1.Y * e2.X;
        }

        private static bool PointInTriangleStrict(Float2 p, Float2 a, Float2 b, Float2 c)
        {
            float d1 = Cross(b - a, p - a);
            float d2 = Cross(c - b, p - b);
            float d3 = Cross(a - c, p - c);

            bool hasNeg = d1 < -Epsilon || d2 < -Epsilon || d3 < -Epsilon;
            bool hasPos = d1 > Epsilon || d2 > Epsilon || d3 > Epsilon;

            // Points on an edge, within Epsilon, count as inside, so a vertex touching the
            // candidate triangle also rejects the ear.
            return !(hasNeg && hasPos);
        }

        private static float Cross(Float2 u, Float2 v) => u.X * v.Y - u.Y * v.X;
    }
}
