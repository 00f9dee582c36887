using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A plan's possible footprint: performance culling may only discard plans the
    /// generator would discard, so this box is a conservative bound built from the
    /// knots, the drawn width and the spline tension.
    /// </summary>
    public readonly struct ReachBox
    {
        /// <summary>Metres of slack added on every side, on top of the computed reach.</summary>
        public const float Slack = 0.5f;

        public readonly float MinX;
        public readonly float MinZ;
        public readonly float MaxX;
        public readonly float MaxZ;

        public ReachBox(float minX, float minZ, float maxX, float maxZ)
        {
            MinX = minX;
            MinZ = minZ;
            MaxX = maxX;
            MaxZ = maxZ;
        }

        /// <summary>
        /// Bounds are inverted infinities, so IsEmpty holds and a Union with Empty returns the
        /// other box unchanged.
        /// </summary>
        public static ReachBox Empty => new ReachBox(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity);

        /// <summary>
        /// Written as a negation so a box with any NaN bound also counts as empty.
        /// </summary>
        public bool IsEmpty => !(MinX <= MaxX && MinZ <= MaxZ);

        public static ReachBox Of(PlanDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            return Of(document.Kind, document.Knots, document.HalfWidth);
        }

        public static ReachBox Of(PlanKind kind, IReadOnlyList<PlanKnot> knots, float halfWidth)
        {
            if (knots == null)
            {
                throw new ArgumentNullException(nameof(knots));
            }

            int count = knots.Count;
            if (count == 0)
            {
                return Empty;
            }

            bool lake = kind == PlanKind.Lake;
            // Every kind but River is a closed loop, so the chord from the last knot back to the
            // first counts as well.
            bool closed = kind != PlanKind.River;
            float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;

            // Lakes add no width but take the full tension of 1. Rivers start from the drawn half
            // width and zero tension, then take the maximum over the knots.
            float fullWidth = lake ? 0f : RiverShape.DrawnHalfWidth(halfWidth);
            float tension = lake ? 1f : 0f;
            float longest = 0f;
            for (int index = 0; index < count; index++)
            {
                PlanKnot knot = knots[index];
                Float3 at = knot.Pos;
                minX = Math.Min(minX, at.X);
                minZ = Math.Min(minZ, at.Z);
                maxX = Math.Max(maxX, at.X);
                maxZ = Math.Max(maxZ, at.Z);
                if (!lake)
                {
                    if (knot.Width.HasValue && knot.Width.Value > fullWidth)
                    {
                        fullWidth = knot.Width.Value;
                    }

                    // A knot without its own tension counts as 0.5.
                    tension = Math.Max(tension, SplineEval.ClampTension(knot.Tension ?? 0.5f));
                }

                if (index + 1 < count || closed)
                {
                    // With a single closed knot the index wraps to itself and the chord is zero.
                    Float3 next = knots[(index + 1) % count].Pos;
                    float dx = next.X - at.X, dz = next.Z - at.Z;
                    // Squared lengths are compared here. The square root is taken once, below.
                    longest = Math.Max(longest, dx * dx + dz * dz);
                }
            }

            // Between any two knots the curve is taken to stay within
            // 0.5 * largest tension * longest chord of their span; the drawn
            // width and the slack come on top of that.
            float span = 0.5f * tension * (float)Math.Sqrt(longest)
                + fullWidth
                + Slack;
            // A NaN coordinate passes through Math.Min/Max into the sum, so one check catches it.
            if (float.IsNaN(span) || float.IsInfinity(span) || float.IsNaN(minX + minZ + maxX + maxZ))
            {
                // NaN or infinite knots cannot be bounded: the box then covers everything.
                return new ReachBox(float.NegativeInfinity, float.NegativeInfinity,
                    float.PositiveInfinity, float.PositiveInfinity);
            }

            // Example: tension 0.5, longest chord 10 and width 2 give a span of 0.5*0.5*10 + 2 +
            // 0.5 = 5, widening the knots' extent by 5 on every side.
            return new ReachBox(minX - span, minZ - span, maxX + span, maxZ + span);
        }

        public ReachBox Grown(float by)
        {
            return new ReachBox(MinX - by, MinZ - by, MaxX + by, MaxZ + by);
        }

        public bool Meets(ReachBox other)
        {
            return MinX <= other.MaxX && other.MinX <= MaxX
                && MinZ <= other.MaxZ && other.MinZ <= MaxZ;
        }

        public bool Contains(float x, float z)
        {
            return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
        }

        public ReachBox Union(ReachBox other)
        {
            return new ReachBox(
                Math.Min(MinX, other.MinX), Math.Min(MinZ, other.MinZ),
                Math.Max(MaxX, other.MaxX), Math.Max(MaxZ, other.MaxZ));
        }

        /// <summary>
        /// The documents whose reach meets this box GROWN by `radius` - the culling
        /// primitive.
        /// </summary>
        public static List<PlanDocument> Near(
            IReadOnlyList<PlanDocument> documents, ReachBox box, float radius)
        {
            // The query box is grown once instead of growing each document's reach.
            ReachBox grown = box.Grown(radius);
            List<PlanDocument> hit = new List<PlanDocument>();
            foreach (PlanDocument document in documents)
            {
                // Reach is recomputed for every document on every call.
                if (Of(document).Meets(grown))
                {
                    hit.Add(document);
                }
            }

            return hit;
        }
    }
}
