using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
	/// <summary>
	/// Cubic Hermite interpolation through a list of knots, open or closed, with
	/// a per-knot tension and optional straight segments. The curve passes through
	/// every knot. The functions:
	///   EvaluateSegment    – point on segment i at parametric t (0..1)
	///   SampleDense        – fixed number of samples per segment
	///   ResampleUniform    – equally-spaced points along the arc length, closed or open
	///   ResampleCenterline – dense sampling, then uniform resample at no more than
	///                        <see cref="MaxResampleSpacing"/>
	///   PolylineLength     – total arc length of a path
	/// </summary>
	public static class SplineEval
	{
		/// <summary>
		/// Resampled centreline nodes are no farther apart than this by default, in metres.
		/// </summary>
		public const float MaxResampleSpacing = 2f;

		/// <summary>
		/// Tension used where a knot has none, or its tension is not finite.
		/// </summary>
		public const float DefaultTension = 0.5f;

		/// <summary>Dense knot samples aim at one quarter of a metre between samples; the estimated
		/// count is clamped below to <see cref="MinDenseSteps" /> and above to <see cref="MaxDenseSteps" />.</summary>
		internal const float DenseTargetChord = 0.25f;

		/// <summary>A knot interval never drops below this, keeping a pair of knots
		/// that coincide from dividing by zero.</summary>
		internal const float MinKnotInterval = 1e-3f;

		internal const int MinDenseSteps = 8;

		internal const int MaxDenseSteps = 256;

		/// <summary>
		/// Number of spline segments for <paramref name="knotCount"/> knots; closed
		/// splines also include the final-to-initial segment.
		/// </summary>
		public static int SegmentCount(int knotCount, bool closed)
		{
			if (knotCount < 2) throw new ArgumentOutOfRangeException("knotCount");
			// Four knots give 3 segments open and 4 closed.
			return closed ? knotCount : knotCount - 1;
		}

		/// <summary>Clamps to 0..1; NaN (and +-infinity) count as the default.</summary>
		public static float ClampTension(float tension)
		{
			// For example, 1.7 becomes 1, -0.2 becomes 0, and NaN becomes 0.5.
			if (float.IsNaN(tension) || float.IsInfinity(tension)) return DefaultTension;
			return tension < 0f ? 0f : (tension > 1f ? 1f : tension);
		}

		/// <summary>
		/// Evaluate one segment of a (closed or open) Hermite spline.
		///
		/// The tangents at both ends are built from the segment's four
		/// neighbouring knots, with divided differences over knot intervals that
		/// are the square root of the horizontal chord length (at least
		/// <see cref="MinKnotInterval" />), and scaled by the clamped
		/// <paramref name="tension"/>: zero tension gives zero tangents. The
		/// vertical part of each tangent is the tension times half the height
		/// difference of the knots on either side.
		/// For a closed loop the neighbour indices wrap to the other end of the knot
		/// list. For an open spline a missing neighbour is the reflection of the
		/// segment's far knot through its near one.
		/// </summary>
		public static Float3 EvaluateSegment(IReadOnlyList<Float3> knots, int segment, float u, bool closed, float tension)
		{
			return EvaluateSegment(knots, segment, u, closed, tension, null);
		}

		/// <summary>
		/// <see cref="EvaluateSegment(IReadOnlyList{Float3}, int, float, bool, float)"/>
		/// with <paramref name="straightHeadings"/> tagging segments straight: a
		/// segment whose heading has a horizontal part is the chord itself,
		/// <c>lerp(a, b, u)</c>.<para/>
		///
		/// Next to a straight segment the tangent at the shared knot runs along the
		/// straight's horizontal heading, keeping the horizontal length it had, and
		/// climbs by the tension times this segment's rise.
		/// </summary>
		public static Float3 EvaluateSegment(
			IReadOnlyList<Float3> knots, int segment, float u, bool closed, float tension,
			IReadOnlyList<Float3> straightHeadings)
		{
			ValidateKnots(knots, closed);
			int segments = SegmentCount(knots.Count, closed);
			if (segment < 0 || segment >= segments) throw new ArgumentOutOfRangeException("segment");
			if (u < 0f) u = 0f; else if (u > 1f) u = 1f;

			int n = knots.Count;
			int i1 = segment;
			int i2 = closed ? (i1 + 1) % n : i1 + 1;
			Float3 p1 = knots[i1], p2 = knots[i2];

			if (IsStraight(straightHeadings, segment))
				return u >= 1f ? p2 : Float3.Lerp(p1, p2, u);

			Float3 p0, p3;
			if (closed)
			{
				p0 = knots[(i1 + n - 1) % n];
				p3 = knots[(i2 + 1) % n];
			}
			else
			{
				// The missing end neighbour is the reflection 2·p1 − p2 (or 2·p2 − p1).
				p0 = i1 > 0 ? knots[i1 - 1] : p1 * 2f - p2;
				p3 = i2 < n - 1 ? knots[i2 + 1] : p2 * 2f - p1;
			}

			float s = ClampTension(tension);
			// Only X and Z count. A 16 m horizontal chord gives an interval of 4; coincident knots
			// give MinKnotInterval.
			float h0 = KnotInterval(p0, p1), h1 = KnotInterval(p1, p2), h2 = KnotInterval(p2, p3);
			float c = s * h1;
			// This is the non-uniform Catmull–Rom tangent, scaled by h1 to the segment's 0..1
			// parameter and by the tension s.
			Float3 t1 = ((p1 - p0) * (1f / h0) - (p2 - p0) * (1f / (h0 + h1)) + (p2 - p1) * (1f / h1)) * c;
			Float3 t2 = ((p2 - p1) * (1f / h1) - (p3 - p1) * (1f / (h1 + h2)) + (p3 - p2) * (1f / h2)) * c;

			// The vertical part of each tangent is the tension-scaled central
			// difference of the neighbouring knots' heights, independent of the
			// horizontal knot intervals.
			t1 = new Float3(t1.X, s * 0.5f * (p2.Y - p0.Y), t1.Z);
			t2 = new Float3(t2.X, s * 0.5f * (p3.Y - p1.Y), t2.Z);

			// Where a neighbouring segment is straight, the tangent at the shared
			// knot runs along that straight's heading and climbs with this
			// segment's tension-scaled rise.
			float slope = s * (p2.Y - p1.Y);
			int left = NeighbourSegment(segment, -1, segments, closed);
			if (IsStraight(straightHeadings, left)) t1 = AlignHorizontal(t1, straightHeadings[left], slope);
			int right = NeighbourSegment(segment, 1, segments, closed);
			if (IsStraight(straightHeadings, right)) t2 = AlignHorizontal(t2, straightHeadings[right], slope);

			float u2 = u * u, u3 = u2 * u;
			// These are the Hermite basis functions: at u = 0 the result is p1 and at u = 1 it is
			// p2.
			float h00 = 2f * u3 - 3f * u2 + 1f;
			float h10 = u3 - 2f * u2 + u;
			float h01 = -2f * u3 + 3f * u2;
			float h11 = u3 - u2;
			return p1 * h00 + t1 * h10 + p2 * h01 + t2 * h11;
		}

		/// <summary>
		/// Dense, arc-length-unaware samples of every spline segment, every knot
		/// using one <paramref name="tension"/>.
		/// </summary>
		public static List<Float3> SampleDense(
			IReadOnlyList<Float3> knots, bool closed, float tension, int stepsPerSegment)
		{
			// Null knots give an empty tension list here; the call below then throws on the knots.
			float[] knotTensions = new float[knots == null ? 0 : knots.Count];
			for (int i = 0; i < knotTensions.Length; i++) knotTensions[i] = tension;
			return SampleDense(knots, closed, knotTensions, stepsPerSegment);
		}

		/// <summary>
		/// Dense, arc-length-unaware samples of every spline segment, each using the
		/// mean of its two endpoint knots' tensions (see <see cref="ClampTension" />).
		/// Use SampleDense as denser intermediate input for ResampleUniform.
		/// <paramref name="knotTensions" /> is indexed by knot (same order as
		/// <paramref name="knots" />).
		/// </summary>
		public static List<Float3> SampleDense(
			IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions,
			int stepsPerSegment)
		{
			return SampleDense(knots, closed, knotTensions, stepsPerSegment, null);
		}

		/// <summary>
		/// <see cref="SampleDense(IReadOnlyList{Float3}, bool, IReadOnlyList{float}, int)"/>
		/// with <paramref name="straightHeadings"/> tagging straight segments, as in
		/// <see cref="EvaluateSegment(IReadOnlyList{Float3}, int, float, bool, float, IReadOnlyList{Float3})"/>.
		/// </summary>
		public static List<Float3> SampleDense(
			IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions,
			int stepsPerSegment, IReadOnlyList<Float3> straightHeadings)
		{
			ValidateKnots(knots, closed);
			if (stepsPerSegment < 1) throw new ArgumentOutOfRangeException("stepsPerSegment");
			List<Float3> points = new List<Float3>();
			int n = knots.Count, segments = SegmentCount(n, closed);
			for (int j = 0; j < segments; j++)
			{
				int i2 = closed ? (j + 1) % n : j + 1;
				float s = SegmentTension(knotTensions, j, i2);
				// Each segment leaves out its u = 1 point, which is the next segment's start,
				// except the last open segment. Three open knots with 4 steps give 4 + 5 = 9
				// points; a closed loop ends just before knot 0.
				int steps = !closed && j == segments - 1 ? stepsPerSegment : stepsPerSegment - 1;
				for (int i = 0; i <= steps; i++)
				{
					// u divides by stepsPerSegment, not by steps, so it never passes 1.
					float u = (float)i / stepsPerSegment;
					points.Add(EvaluateSegment(knots, j, u, closed, s, straightHeadings));
				}
			}
			return points;
		}

		/// <summary>Total arc length of the path, including the wrap segment when closed.</summary>
		public static float PolylineLength(IReadOnlyList<Float3> points, bool closed)
		{
			// Null or fewer than two points give 0.
			if (points == null || points.Count < 2) return 0f;
			float total = 0f;
			for (int i = 1; i < points.Count; i++) total += Float3.Distance(points[i - 1], points[i]);
			if (closed) total += Float3.Distance(points[points.Count - 1], points[0]);
			return total;
		}

		/// <summary>
		/// Resample a dense path into a road-centreline sequence with at most
		/// <paramref name="maxSpacing" /> m between adjacent nodes (including across the closed
		/// wrap seam). Open endpoints are preserved as the input path's first and last points;
		/// <paramref name="maxSpacing" /> must be positive. The count is
		/// ceil(arcLength / maxSpacing), with a three-sample minimum for a closed nondegenerate
		/// loop. A zero-length path returns one copy of input[0].
		/// </summary>
		public static List<Float3> ResampleUniform(
			IReadOnlyList<Float3> points, bool closed, float maxSpacing)
		{
			if (points == null || points.Count < 2)
				throw new ArgumentException("at least two points required", "points");
			if (maxSpacing <= 0f || float.IsNaN(maxSpacing) || float.IsInfinity(maxSpacing))
				throw new ArgumentOutOfRangeException("maxSpacing");

			float total = PolylineLength(points, closed);
			List<Float3> output = new List<Float3>();
			// A path of zero length gives a single point rather than dividing by zero.
			if (total <= 0f) { output.Add(points[0]); return output; }

			// For example, a length of 10 with maxSpacing 3 gives 4 intervals of 2.5: 5 samples
			// when open, 4 when closed, since the start is not repeated. A closed length of 3 with
			// spacing 2 gives 2, which is raised to 3.
			int resampleCount = Math.Max(1, (int)Math.Ceiling(total / maxSpacing));
			if (closed) resampleCount = Math.Max(resampleCount, 3);
			float spacing = total / resampleCount;
			int sampleCount = closed ? resampleCount : resampleCount + 1;

			// A closed resample evaluates every input segment exactly once, including the
			// final-to-initial wrap; stopping at Count - 2 leaves that segment uncovered.
			int segment = 0, lastSegment = closed ? points.Count - 1 : points.Count - 2;
			float cumulative = 0f, remaining = Float3.Distance(points[0], points[1]);
			for (int i = 0; i < sampleCount; i++)
			{
				float target = i * spacing;
				// The walk never passes lastSegment, so a target pushed past the end by rounding
				// lands on the final segment with u clamped to 1.
				while (segment < lastSegment && target > cumulative + remaining)
				{
					cumulative += remaining;
					segment++;
					// In a closed path the last segment's end wraps to point 0.
					int next = segment < points.Count - 1 ? segment + 1 : 0;
					remaining = Float3.Distance(points[segment], points[next]);
				}
				int j = segment < points.Count - 1 ? segment + 1 : 0;
				float u = remaining > 0f ? (target - cumulative) / remaining : 0f;
				// The clamp absorbs rounding in the running cumulative length.
				u = u < 0f ? 0f : (u > 1f ? 1f : u);
				output.Add(Float3.Lerp(points[segment], points[j], u));
			}

			if (!closed)
			{
				// The ends are rewritten because the summed lengths can leave the last sample
				// slightly short of the true endpoint.
				output[0] = points[0];
				output[output.Count - 1] = points[points.Count - 1];
			}
			return output;
		}

		/// <summary>
		/// Evaluate <paramref name="knots"/> to road-centreline nodes at most
		/// <paramref name="maxSpacing" /> m apart, along the path SampleDense traces
		/// with <see cref="DenseStepsFor" /> steps per segment.<para/>
		///
		/// The per-segment tension is the mean of that segment's two endpoint
		/// knots' values; <paramref name="knotTensions" /> is indexed by knot.<para/>
		///
		/// Open-path endpoints are kept exactly.
		/// </summary>
		public static List<Float3> ResampleCenterline(
			IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions,
			float maxSpacing = MaxResampleSpacing)
		{
			return ResampleCenterline(knots, closed, knotTensions, null, maxSpacing);
		}

		/// <summary>
		/// <see cref="ResampleCenterline(IReadOnlyList{Float3}, bool, IReadOnlyList{float}, float)"/>
		/// with <paramref name="straightHeadings"/> tagging straight segments, as in
		/// <see cref="EvaluateSegment(IReadOnlyList{Float3}, int, float, bool, float, IReadOnlyList{Float3})"/>.
		/// </summary>
		public static List<Float3> ResampleCenterline(
			IReadOnlyList<Float3> knots, bool closed, IReadOnlyList<float> knotTensions,
			IReadOnlyList<Float3> straightHeadings, float maxSpacing = MaxResampleSpacing)
		{
			List<Float3> dense = SampleDense(
				knots, closed, knotTensions, DenseStepsFor(knots, closed), straightHeadings);
			return ResampleUniform(dense, closed, maxSpacing);
		}

		/// <summary>
		/// Convenience: <see cref="ResampleCenterline(IReadOnlyList{Float3}, bool, IReadOnlyList{float}, float)" />,
		/// every knot using one <paramref name="tension" /> (including the wrap seam of
		/// closed splines).
		/// </summary>
		public static List<Float3> ResampleCenterline(
			IReadOnlyList<Float3> knots, bool closed, float tension, float maxSpacing = MaxResampleSpacing)
		{
			List<Float3> dense = SampleDense(knots, closed, tension, DenseStepsFor(knots, closed));
			return ResampleUniform(dense, closed, maxSpacing);
		}

		/// <summary>Dense samples per segment for these knots: aims for
		/// <see cref="DenseTargetChord" /> between samples and clamps to
		/// [<see cref="MinDenseSteps" />, <see cref="MaxDenseSteps" />].</summary>
		public static int DenseStepsFor(IReadOnlyList<Float3> knots, bool closed)
		{
			ValidateKnots(knots, closed);
			int segments = SegmentCount(knots.Count, closed);
			float longest = 0f;
			for (int i = 0; i < segments; i++)
			{
				int j = closed ? (i + 1) % knots.Count : i + 1;
				float chord = Float3.Distance(knots[i], knots[j]);
				// Non-finite knot positions throw here, before any sampling.
				if (float.IsNaN(chord) || float.IsInfinity(chord))
					throw new ArgumentException("knot positions must be finite", "knots");
				if (chord > longest) longest = chord;
			}
			// A longest chord of 10 m gives 40 steps. A chord of 1 m gives 4, which is raised to
			// 8. A chord of 100 m gives 400, which is cut to 256.
			int steps = (int)Math.Ceiling(longest / DenseTargetChord);
			if (steps < MinDenseSteps) steps = MinDenseSteps;
			return steps > MaxDenseSteps ? MaxDenseSteps : steps;
		}

		/// <summary>
		/// Divided-difference denominator between knots <paramref name="a" /> and
		/// <paramref name="b" />: the square root of their horizontal distance,
		/// clamped below by <see cref="MinKnotInterval" /> (also where it is NaN).
		/// </summary>
		private static float KnotInterval(Float3 a, Float3 b)
		{
			float h = (float)Math.Sqrt(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z)));
			return h > MinKnotInterval && !float.IsNaN(h) ? h : MinKnotInterval;
		}

		private static bool IsStraight(IReadOnlyList<Float3> straightHeadings, int segment)
		{
			if (straightHeadings == null || segment < 0 || segment >= straightHeadings.Count) return false;
			Float3 heading = straightHeadings[segment];
			// A heading with a horizontal length under 1e-6 (squared, 1e-12) counts as not
			// straight, the same limit AlignHorizontal uses.
			return heading.X * heading.X + heading.Z * heading.Z > 1e-12f;
		}

		/// <summary>The segment <paramref name="step" /> away from <paramref name="segment" />;
		/// a closed path wraps, an open one gives -1 past its ends.</summary>
		private static int NeighbourSegment(int segment, int step, int segments, bool closed)
		{
			int n = segment + step;
			// The double modulo handles negative steps: segment 0 stepped by -1 among 5 segments
			// gives 4.
			if (closed) return ((n % segments) + segments) % segments;
			return n < 0 || n >= segments ? -1 : n;
		}

		/// <summary>
		/// Replaces a tangent's horizontal part with the direction of
		/// <paramref name="heading"/>, its length what the tangent already had,
		/// and its vertical part with <paramref name="slope"/>. A heading with no
		/// horizontal part leaves the tangent as it is.
		/// </summary>
		private static Float3 AlignHorizontal(Float3 tangent, Float3 heading, float slope)
		{
			float run = (float)Math.Sqrt(heading.X * heading.X + heading.Z * heading.Z);
			if (run < 1e-6f) return tangent;
			// Dividing by run scales the heading to the tangent's old horizontal length.
			float scale = (float)Math.Sqrt(tangent.X * tangent.X + tangent.Z * tangent.Z) / run;
			return new Float3(heading.X * scale, slope, heading.Z * scale);
		}

		/// <summary>
		/// A segment's tension is the mean of its two endpoint knots' values,
		/// each clamped, with <see cref="DefaultTension" /> for a knot that has none.
		/// </summary>
		private static float SegmentTension(IReadOnlyList<float> knotTensions, int i1, int i2)
		{
			// A null or short tension list gives DefaultTension for the missing knots. For
			// example, 0.2 and 1.4 clamp to 0.2 and 1, so the segment tension is 0.6.
			float t1 = knotTensions != null && i1 < knotTensions.Count
				? ClampTension(knotTensions[i1]) : DefaultTension;
			float t2 = knotTensions != null && i2 < knotTensions.Count
				? ClampTension(knotTensions[i2]) : DefaultTension;
			return (t1 + t2) * 0.5f;
		}

		private static void ValidateKnots(IReadOnlyList<Float3> knots, bool closed)
		{
			if (knots == null) throw new ArgumentNullException("knots");
			int required = closed ? 3 : 2;
			if (knots.Count < required)
				throw new ArgumentException(closed
					? "closed splines need at least three knots"
					: "splines need at least two knots", "knots");
		}
	}
}
