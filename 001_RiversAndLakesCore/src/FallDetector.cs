using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Free-fall detection from authored water knots: where the bed drops too
    /// fast between two knots.  Each segment is judged on the straight chord
    /// between its two knots.
    /// </summary>
    public static class FallDetector
    {
        /// <summary>Whether a drop over the given horizontal run is a free
        /// fall.</summary>
        public static bool IsFreeFall(float run, float drop)
        {
            // Both tests must pass: a drop of at least 0.75 in magnitude, and a steep face. The
            // sign is ignored, so a rise counts too.
            return System.Math.Abs(drop) >= 0.75f
                && SurfaceContribution.SteepFace(run, drop);
        }

        /// <summary>The horizontal distance of the chord A→B.</summary>
        public static float ChordRun(Float3 a, Float3 b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Spline segments that are free falls, in order.  A lake has
        /// none; too few knots give none.</summary>
        public static List<int> Derive(IReadOnlyList<Float3> knots, PlanKind kind)
        {
            if (knots == null) throw new System.ArgumentNullException(nameof(knots));
            var falls = new List<int>();
            // Every kind except the default counts as closed and needs three knots. A closed
            // segment count includes the segment back to knot 0.
            bool closed = kind != default(PlanKind);
            if (kind == PlanKind.Lake || knots.Count < (closed ? 3 : 2))
                return falls;
            int count = SplineEval.SegmentCount(knots.Count, closed);
            for (int j = 0; j < count; j++)
            {
                var a = knots[j];
                // The modulo wraps a closed loop's last segment around to the first knot.
                var b = knots[(j + 1) % knots.Count];
                if (IsFreeFall(ChordRun(a, b), b.Y - a.Y))
                    falls.Add(j);
            }
            return falls;
        }
    }
}
