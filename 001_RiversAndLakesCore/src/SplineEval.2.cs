using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Evaluates Catmull-Rom style splines through knot chains and resamples the sampled
    /// curve into an evenly spaced, spacing-bounded centre-line.
    ///
    /// Pure data plus span math with no engine dependency.
    /// </summary>
    public static class SplineEval
    {
        /// <summary>
        /// Hard ceiling on the spacing between consecutive points of a resampled centre-line,
        /// in metres.
        /// </summary>
        public const float MaxResampleSpacing = 2f;

        /// <summary>
        /// Tension used where none is given or the given one is not finite.
        /// </summary>
        public const float DefaultTension = 0.5f;

        /// <summary>
        /// These lengths are in the same units as the knot positions; the dense step count aims for
        /// about 0.25 per dense point.
        /// </summary>
        internal const float DenseTargetChord = 0.25f;
        internal const float MinKnotInterval = 0.001f;
        internal const int MinDenseSteps = 8;
        internal const int MaxDenseSteps = 256;

        /// <summary>
        /// Number of segments of a knot chain: one less than the knot count for an open chain,
        /// one per knot when closed - the closing segment ends where the chain starts. Fewer
        /// than two knots throws.
        /// </summary>
        public static int SegmentCount(int knotCount, bool closed)
        {
            if (knotCount < 2) throw new ArgumentOutOfRangeException("knotCount");
            // For example, 4 knots give 3 segments on an open chain and 4 on a closed one.
            return closed ? knotCount : knotCount - 1;
        }

        /// <summary>
        /// Clamps a tangent tension to the 0-to-1 range. Zero gives zero tangents, so the curve
        /// follows the straight chord. A NaN or infinite tension resolves to the default.
        /// </summary>
        public static float ClampTension(float tension)
        {
            if (float.IsNaN(tension) || float.IsInfinity(tension)) return DefaultTension;
            if (tension < 0f) return 0f;
            if (tension > 1f) return 1f;
            return tension;
        }

        /// <summary>
        /// Position at parameter u in [0, 1] on one segment of the chain, open or closed, using
        /// a Hermite blend through tangents built from the neighbouring knots and scaled by the
        /// tension. An open chain's missing outer neighbours are mirrored from the segment.
        /// </summary>
        public static Float3 EvaluateSegment(IReadOnlyList<Float3> knots, int segment, float u, bool closed, float tension)
        {
            return EvaluateSegment(knots, segment, u, closed, tension, null);
        }

        /// <summary>
        /// <see cref="EvaluateSegment(System.Collections.Generic.IReadOnlyList{Float3},int,float,bool,float)"/>
        /// with straight segments: a segment with a horizontal heading is the plain chord between
        /// its knots, and a neighbouring segment turns its tangent onto that heading. A null
        /// list means no straight segments; segments past its end count as curved.
        /// </summary>
        public static Float3 EvaluateSegment(IReadOnlyList<Float3> knots, int segment, float u, bool closed, float tension, IReadOnlyList<Float3> straightHeadings)
        {
            ValidateKnots(knots, closed);
            int segments = SegmentCount(knots.Count, closed);
            if (segment < 0 || segment >= segments) throw new ArgumentOutOfRangeException("segment");

            if (u < 0f) u = 0f;
            else if (u > 1f) u = 1f;

            int count = knots.Count;
            int start = segment;
            // In a closed chain the last segment runs from the final knot back to knot 0.
            int end = closed ? (start + 1) % count : start + 1;

            Float3 k1 = knots[start];
            Float3 k2 = knots[end];

            if (IsStraight(straightHeadings, segment))
            {
                // A straight segment is the chord; its end knot is returned exactly as stored.
                return u >= 1f ? k2 : Float3.Lerp(k1, k2, u);
            }

            Float3 before;
            Float3 after;
            if (closed)
            {
                before = knots[(start + count - 1) % count];
                after = knots[(end + 1) % count];
            }
            else
            {
                // Past an open end, the knot is reflected through the end knot, so the phantom
                // knot continues the end chord in a straight line.
                before = start > 0 ? knots[start - 1] : (k1 * 2f - k2);
                after = end < count - 1 ? knots[end + 1] : (k2 * 2f - k1);
            }

            float t = ClampTension(tension);

            float inCat = KnotInterval(before, k1);
            float chord = KnotInterval(k1, k2);
            float outCat = KnotInterval(k2, after);
            // The tangents are scaled by the segment's own knot interval, which keeps them in
            // proportion to the segment's parameter span.
            float scale = t * chord;

            // Non-uniform Catmull-Rom tangents over the knot intervals, scaled by tension and
            // the segment's own interval.
            Float3 m1 = ((k1 - before) * (1f / inCat)
                       - (k2 - before) * (1f / (inCat + chord))
                       + (k2 - k1) * (1f / chord)) * scale;

            Float3 m2 = ((k2 - k1) * (1f / chord)
                       - (after - k1) * (1f / (chord + outCat))
                       + (after - k2) * (1f / outCat)) * scale;

            // The vertical tangent parts drop the knot-interval form and use plain tension-scaled
            // central differences, so vertical shape does not depend on horizontal spacing.
            m1 = new Float3(m1.X, t * 0.5f * (k2.Y - before.Y), m1.Z);
            m2 = new Float3(m2.X, t * 0.5f * (after.Y - k1.Y), m2.Z);

            // A tangent next to a straight segment takes that segment's horizontal heading,
            // keeping its own horizontal length, and rises by the tension-scaled segment rise.
            float chuteRise = t * (k2.Y - k1.Y);

            int previous = NeighbourSegment(segment, -1, segments, closed);
            if (previous >= 0 && IsStraight(straightHeadings, previous))
            {
                m1 = AlignHorizontal(m1, straightHeadings[previous], chuteRise);
            }

            int next = NeighbourSegment(segment, 1, segments, closed);
            if (next >= 0 && IsStraight(straightHeadings, next))
            {
                m2 = AlignHorizontal(m2, straightHeadings[next], chuteRise);
            }

            float u2 = u * u;
            float u3 = u2 * u;

            // Hermite blend through the solved tangents:
            // h00 = 2u3-3u2+1, h10 = u3-2u2+u, h01 = -2u3+3u2, h11 = u3-u2.
            float h00 = 2f * u3 - 3f * u2 + 1f;
            float h10 = u3 - 2f * u2 + u;
            float h01 = -2f * u3 + 3f * u2;
            float h11 = u3 - u2;

            return k1 * h00 + m1 * h10 + k2 * h01 + m2 * h11;
        }

        /// <summary>
        /// Samples the curve at stepsPerSegment subdivisions of every segment - the open chain's
        /// last segment finishes on its endpoint, a closed chain's last stops short of where the
        /// first begins - using one uniform tension for the whole chain.
        /// </summary>
        public static List<Float3> SampleDense(IReadOnlyList<Float3> knots, bool closed, float tension, int stepsPerSegment)
        {
            float[] uniform = new float[knots == null ? 0 : knots.Count];
            for (int i = 0; i < uniform.Length; ++i) uniform[i] = tension;

            // A null knot list gives an empty tension array, and ValidateKnots then throws further
            // down the call.
            return SampleDense(knots, closed, uniform, stepsPerSegment);
        }

        /// <summary>
        /// As above, but each segment carries its own tension - the mean of its two endpoint
        /// knots' tensions.
        /// </summary>
        public static List<Float3> SampleDense(IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions, int stepsPerSegment)
        {
            return SampleDense(knots, closed, knotTensions, stepsPerSegment, null);
        }

        /// <summary>
        /// As above, with straight-segment headings (see
        /// <see cref="EvaluateSegment(System.Collections.Generic.IReadOnlyList{Float3},int,float,bool,float,System.Collections.Generic.IReadOnlyList{Float3})"/>).
        /// </summary>
        public static List<Float3> SampleDense(IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions, int stepsPerSegment, IReadOnlyList<Float3> straightHeadings)
        {
            ValidateKnots(knots, closed);
            if (stepsPerSegment < 1) throw new ArgumentOutOfRangeException("stepsPerSegment");

            List<Float3> dense = new List<Float3>();
            int count = knots.Count;
            int segments = SegmentCount(count, closed);

            for (int segment = 0; segment < segments; segment++)
            {
                int end = closed ? (segment + 1) % count : segment + 1;
                float tension = SegmentTension(knotTensions, segment, end);

                // Only an open chain's last segment includes u = 1; every other segment leaves
                // it to the next segment's start, avoiding a duplicate point.
                int lastStep = (!closed && segment == segments - 1) ? stepsPerSegment : stepsPerSegment - 1;

                for (int step = 0; step <= lastStep; step++)
                {
                    // The per-segment tension is the mean of the knot tensions, but
                    // EvaluateSegment clamps it again anyway.
                    float u = step / (float)stepsPerSegment;
                    dense.Add(EvaluateSegment(knots, segment, u, closed, tension, straightHeadings));
                }
            }

            return dense;
        }

        /// <summary>
        /// Arc length of a polyline; closed polylines include the closing segment.
        /// </summary>
        public static float PolylineLength(IReadOnlyList<Float3> points, bool closed)
        {
            if (points == null || points.Count < 2) return 0f;

            float length = 0f;
            for (int i = 1; i < points.Count; i++) length += Float3.Distance(points[i - 1], points[i]);
            if (closed) length += Float3.Distance(points[points.Count - 1], points[0]);
            return length;
        }

        /// <summary>
        /// Resamples a point chain into a uniform sequence separated by at most maxSpacing along
        /// the chain's polyline, regardless of the chain's own density; open resamples keep both
        /// endpoints.
        /// </summary>
        public static List<Float3> ResampleUniform(IReadOnlyList<Float3> points, bool closed, float maxSpacing)
        {
            if (points == null || points.Count < 2) throw new ArgumentException("at least two points required", "points");
            if (maxSpacing <= 0f || float.IsNaN(maxSpacing) || float.IsInfinity(maxSpacing)) throw new ArgumentOutOfRangeException("maxSpacing");

            float totalLength = PolylineLength(points, closed);

            List<Float3> result = new List<Float3>();

            if (totalLength <= 0f)
            {
                result.Add(points[0]);
                return result;
            }

            // Count from ceil(L/maxSpacing) so that no resulting span exceeds maxSpacing.
            // A closed sample needs at least three points to stay a loop.
            int intervals = Math.Max(1, (int)Math.Ceiling(totalLength / maxSpacing));
            if (closed) intervals = Math.Max(intervals, 3);

            float target = totalLength / intervals;

            // A closed loop omits the point at distance L, because that point coincides with the
            // start.
            int counts = closed ? intervals : intervals + 1;
            int lastSegment = closed ? points.Count - 1 : points.Count - 2;

            int segment = 0;
            float segmentStart = 0f;
            float segmentLength = Float3.Distance(points[0], points[1]);

            for (int k = 0; k < counts; k++)
            {
                float distance = k * target;

                // Distance can only grow with k, so the segment cursor only moves forward, giving
                // a single linear pass.
                while (segment < lastSegment && distance > segmentStart + segmentLength)
                {
                    segmentStart += segmentLength;
                    segment++;

                    // On a closed chain the final segment wraps back to point 0.
                    int nextIndex = segment < points.Count - 1 ? segment + 1 : 0;
                    segmentLength = Float3.Distance(points[segment], points[nextIndex]);
                }

                int from = segment;
                int to = segment < points.Count - 1 ? segment + 1 : 0;
                // A zero-length segment maps to its start point, which avoids a division by zero.
                float u = segmentLength > 0f ? (distance - segmentStart) / segmentLength : 0f;
                if (u < 0f) u = 0f;
                else if (u > 1f) u = 1f;

                result.Add(Float3.Lerp(points[from], points[to], u));
            }

            // Open point chains own their exact endpoints; closed ones have no endpoint.
            if (!closed)
            {
                // Overwriting the endpoints removes the float drift from accumulating k * target.
                result[0] = points[0];
                result[result.Count - 1] = points[points.Count - 1];
            }

            return result;
        }

        /// <summary>
        /// The curve is sampled fine enough for its longest chord and then resampled to at most
        /// maxSpacing (default <see cref="MaxResampleSpacing"/>), so no two adjacent points are
        /// far apart.
        /// </summary>
        public static List<Float3> ResampleCenterline(IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions, float maxSpacing = MaxResampleSpacing)
        {
            return ResampleCenterline(knots, closed, knotTensions, null, maxSpacing);
        }

        /// <summary>
        /// As above, with straight-segment headings (see
        /// <see cref="EvaluateSegment(System.Collections.Generic.IReadOnlyList{Float3},int,float,bool,float,System.Collections.Generic.IReadOnlyList{Float3})"/>).
        /// </summary>
        public static List<Float3> ResampleCenterline(IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions, IReadOnlyList<Float3> straightHeadings, float maxSpacing = MaxResampleSpacing)
        {
            return ResampleUniform(SampleDense(knots, closed, knotTensions, DenseStepsFor(knots, closed), straightHeadings), closed, maxSpacing);
        }

        /// <summary>
        /// As above, with one uniform tension for the whole chain.
        /// </summary>
        public static List<Float3> ResampleCenterline(IReadOnlyList<Float3> knots, bool closed, float tension, float maxSpacing = MaxResampleSpacing)
        {
            return ResampleUniform(SampleDense(knots, closed, tension, DenseStepsFor(knots, closed)), closed, maxSpacing);
        }

        /// <summary>
        /// Cubic sampling takes its density from the chain's longest chord: about
        /// <see cref="DenseTargetChord"/> between consecutive dense points, at least
        /// <see cref="MinDenseSteps"/> and at most <see cref="MaxDenseSteps"/> per segment.
        /// Non-finite knot positions throw.
        /// </summary>
        public static int DenseStepsFor(IReadOnlyList<Float3> knots, bool closed)
        {
            ValidateKnots(knots, closed);

            int segments = SegmentCount(knots.Count, closed);
            float maxChord = 0f;
            for (int i = 0; i < segments; i++)
            {
                int next = closed ? (i + 1) % knots.Count : i + 1;
                float chord = Float3.Distance(knots[i], knots[next]);
                if (float.IsNaN(chord) || float.IsInfinity(chord)) throw new ArgumentException("knot positions must be finite", "knots");
                if (chord > maxChord) maxChord = chord;
            }

            // For example, a longest chord of 10 gives 40 steps; 0.5 gives 8, which is the
            // minimum; 100 is capped at 256.
            int steps = (int)Math.Ceiling(maxChord / DenseTargetChord);
            if (steps < MinDenseSteps) steps = MinDenseSteps;
            return steps <= MaxDenseSteps ? steps : MaxDenseSteps;
        }

        // The fourth root of the horizontal distance between two knots, floored so coincident
        // knots stay finite.
        static float KnotInterval(Float3 a, Float3 b)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;

            // The fourth root of the squared distance is the square root of the distance, which
            // gives centripetal parametrisation over the horizontal plane only.
            float quarter = (float)Math.Sqrt(Math.Sqrt(dx * dx + dz * dz));
            // The NaN check sends non-finite knots to the floor value rather than letting them
            // spread.
            return (quarter > MinKnotInterval && !float.IsNaN(quarter)) ? quarter : MinKnotInterval;
        }

        // A heading counts only when it carries a horizontal direction.
        static bool IsStraight(IReadOnlyList<Float3> straightHeadings, int segment)
        {
            if (straightHeadings == null || segment < 0 || segment >= straightHeadings.Count) return false;
            Float3 heading = straightHeadings[segment];
            // A purely vertical or zero heading does not count as straight.
            return heading.X * heading.X + heading.Z * heading.Z > 1e-12f;
        }

        // A closed chain wraps around its seam; an open one has no neighbour past its ends.
        static int NeighbourSegment(int segment, int step, int segments, bool closed)
        {
            int neighbour = segment + step;
            // The double modulo keeps the result non-negative, so segment -1 wraps to segments -
            // 1.
            if (closed) return (neighbour % segments + segments) % segments;
            return neighbour >= 0 && neighbour < segments ? neighbour : -1;
        }

        // Turns the tangent onto the heading while keeping its horizontal length; `slope`
        // becomes its vertical component.
        static Float3 AlignHorizontal(Float3 tangent, Float3 heading, float slope)
        {
            float headingLength = (float)Math.Sqrt((double)(heading.X * heading.X + heading.Z * heading.Z));
            if (headingLength < 1e-6f) return tangent;

            float distance = (float)Math.Sqrt((double)(tangent.X * tangent.X + tangent.Z * tangent.Z)) / headingLength;
            return new Float3(heading.X * distance, slope, heading.Z * distance);
        }

        // Each segment takes the mean of its two endpoint knots' tensions, each clamped; a knot
        // with no tension given uses the default.
        static float SegmentTension(IReadOnlyList<float> knotTensions, int i1, int i2)
        {
            // Tensions are looked up by knot index; a missing or short list falls back to the
            // default for each knot separately.
            float t1 = knotTensions != null && i1 < knotTensions.Count ? ClampTension(knotTensions[i1]) : DefaultTension;
            float t2 = knotTensions != null && i2 < knotTensions.Count ? ClampTension(knotTensions[i2]) : DefaultTension;
            return (t1 + t2) * 0.5f;
        }

        static void ValidateKnots(IReadOnlyList<Float3> knots, bool closed)
        {
            if (knots == null) throw new ArgumentNullException("knots");

            // A closed chain needs three knots, because with two its closing segment would retrace
            // the first.
            int minimum = closed ? 3 : 2;
            if (knots.Count < minimum) throw new ArgumentException(closed ? "closed splines need at least three knots" : "splines need at least two knots", "knots");
        }
    }
}
