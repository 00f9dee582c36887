using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Derives free-fall candidates from river knots: segments whose chord drops steeply enough to
    /// be a fall. Pure: consumes plain vertices, not zone, terrain or plan records. A lake, or too
    /// few points, derives nothing.
    /// </summary>
    public static class FallDetector
    {
        /// <summary>
        /// The indices of the segments whose chord is a free fall: a drop of at least 0.75 over a
        /// steep face.
        /// </summary>
        /// <param name="knots">The river's own points.</param>
        /// <param name="kind">The plan's kind; a lake derives nothing.</param>
        public static List<int> Derive(IReadOnlyList<Float3> knots, PlanKind kind)
        {
            if (knots == null) throw new System.ArgumentNullException(nameof(knots));
            var candidates = new List<int>();
            bool closed = kind != default(PlanKind);
            // Too few points for a segment derives nothing, just as a lake does.
            if (kind == PlanKind.Lake || knots.Count < (closed ? 3 : 2)) return candidates;

            // The segment count comes from the spline's rule for this closedness.
            int segments = SplineEval.SegmentCount(knots.Count, closed);
            for (int i = 0; i < segments; i++)
            {
                var a = knots[i];
                // The modulo supplies the wrap from the last knot back to the first when that
                // segment is counted.
                var b = knots[(i + 1) % knots.Count];
                // The drop is signed, end minus start. IsFreeFall tests its magnitude, so a rise
                // qualifies as well as a fall.
                if (IsFreeFall(ChordRun(a, b), b.Y - a.Y)) candidates.Add(i);
            }
            return candidates;
        }

        /// <summary>
        /// Whether a chord with horizontal <paramref name="run"/> and signed <paramref name="drop"/> is a free fall.
        /// </summary>
        public static bool IsFreeFall(float run, float drop)
            => System.Math.Abs(drop) >= 0.75f && SurfaceContribution.SteepFace(run, drop);

        /// <summary>
        /// Horizontal (XZ) length of a segment's chord.
        /// </summary>
        public static float ChordRun(Float3 a, Float3 b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            // Height is ignored, and the computation is carried out in double before converting
            // back.
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
