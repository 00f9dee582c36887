using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Grows an outline from one height grid by ray-marching from a seed:
    /// each ray walks outward until it first meets ground at or above the water
    /// line and stops there.
    ///
    /// Nothing here is safe against a grid that is being written; callers
    /// snapshot the grid first.
    /// </summary>
    public static class BasinFill
    {
        public const float DefaultMaxRadius = 64f;

        /// <summary>
        /// Vertices closer together than this are one vertex.
        /// </summary>
        public const float DuplicateDistance = 0.5f;

        /// <summary>
        /// A vertex deviating less than this from the chord joining its
        /// neighbours, in metres, is dropped.
        /// </summary>
        public const float CollinearTolerance = 0.3f;

        /// <summary>
        /// Simplification stops once the shore is down to this many vertices.
        /// </summary>
        public const int MinShoreKnots = 12;

        /// <summary>Shores enclosing no more than this area are discarded.</summary>
        public const float MinShoreArea = 0.01f;

        /// <summary>
        /// Casts rays from the seed and returns the shoreline they find, in order,
        /// or an empty list when the seed is not underwater or the simplified shore
        /// encloses too little. Outline-only: the shore is a polygon in the
        /// ground plane, never a volume.
        /// </summary>
        public static List<Float2> FitShore(HeightGrid grid, Float2 seed, float level, int rays = 32,
            float maxRadius = DefaultMaxRadius, float outset = 0.9f)
        {
            if (grid == null)
            {
                throw new System.ArgumentNullException(nameof(grid));
            }
            var shore = new List<Float2>(rays);
            // A seed on or above the water line, or a NaN height, gives no shore.
            if (rays < 3 || !(grid.Sample(seed.X, seed.Y) < level))
            {
                return shore;
            }
            // Half a cell per step so a ray cannot skip across a one-cell ridge.
            float step = grid.CellSize * 0.5f;
            int maxSteps = System.Math.Max(1, (int)System.Math.Ceiling(maxRadius / step));

            for (int r = 0; r < rays; r++)
            {
                double angle = 6.283185307179586 * r / rays;
                var dir = new Float2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
                float reach = 0f;
                float prevHeight = grid.Sample(seed.X, seed.Y);
                float hit = -1f;
                for (int k = 1; k <= maxSteps; k++)
                {
                    // The last step is capped so no ray samples beyond maxRadius.
                    float dist = System.Math.Min(k * step, maxRadius);
                    Float2 point = seed + dir * dist;
                    if (!grid.Contains(point))
                    {
                        break;
                    }
                    float h = grid.Sample(point.X, point.Y);
                    if (!(h < level))
                    {
                        // Interpolate where the ground between the last water sample
                        // and this one meets the water line, then push the point
                        // outward by the outset.
                        float rise = h - prevHeight;
                        // A flat or falling rise puts the crossing at the previous water sample.
                        // Example: prev 1, h 3, level 2 gives crossing 0.5.
                        float crossing = rise > 1e-6f ? (level - prevHeight) / rise : 0f;
                        hit = reach + (dist - reach) * crossing + outset;
                        break;
                    }
                    reach = dist;
                    prevHeight = h;
                }
                // A ray that left the grid or used up maxRadius without finding ground ends at its
                // last underwater sample, with no outset.
                shore.Add(seed + dir * (hit >= 0f ? hit : reach));
            }
            var simplified = Simplify(shore);
            // Only a positive signed area is kept, so an outline wound the other way is also
            // discarded.
            if (simplified.Count < 3 || !(LakePolygon.SignedArea(simplified) > MinShoreArea))
            {
                simplified.Clear();
            }
            return simplified;
        }

        /// <summary>
        /// The centre of the lowest grid cell inside the polygon, or false when
        /// no grid cell lands inside it.
        /// </summary>
        public static bool LowestInside(HeightGrid grid, IReadOnlyList<Float2> polygon, out Float2 seed)
        {
            if (grid == null)
            {
                throw new System.ArgumentNullException(nameof(grid));
            }
            seed = default;
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }
            int best = -1;
            float bestHeight = float.PositiveInfinity;
            for (int i = 0; i < grid.CellCount; i++)
            {
                float h = grid.Heights[i];
                // Checking height before the costlier point-in-polygon test skips most cells; ties
                // keep the first cell in row-major order.
                if (!(h < bestHeight))
                {
                    continue;
                }
                if (!LakePolygon.Contains(grid.CellCentre(i), polygon))
                {
                    continue;
                }
                bestHeight = h;
                best = i;
            }
            if (best < 0)
            {
                return false;
            }
            seed = grid.CellCentre(best);
            return true;
        }

        /// <summary>
        /// Drops duplicate vertices and then vertices that barely deviate from
        /// the chord their neighbours span, down to MinShoreKnots.
        /// </summary>
        private static List<Float2> Simplify(List<Float2> input)
        {
            var deduped = new List<Float2>(input.Count);
            foreach (Float2 p in input)
            {
                if (deduped.Count == 0 || Float2.Distance(deduped[deduped.Count - 1], p) >= DuplicateDistance)
                {
                    deduped.Add(p);
                }
            }
            // The shore is closed, so trailing vertices that sit on the first one are duplicates
            // too.
            while (deduped.Count > 1 && Float2.Distance(deduped[deduped.Count - 1], deduped[0]) < DuplicateDistance)
            {
                deduped.RemoveAt(deduped.Count - 1);
            }

            // Each pass removes at most one vertex, so input.Count passes is a hard bound on the
            // loop.
            for (int pass = input.Count; pass > 0 && deduped.Count > MinShoreKnots; pass--)
            {
                int drop = -1;
                // Starting at the tolerance means only vertices below it are candidates; the least
                // deviating one goes first.
                float worst = CollinearTolerance;
                for (int i = 0; i < deduped.Count; i++)
                {
                    Float2 a = deduped[(i + deduped.Count - 1) % deduped.Count];
                    Float2 b = deduped[(i + 1) % deduped.Count];
                    float deviation = ChordDeviation(a, deduped[i], b);
                    if (deviation < worst)
                    {
                        worst = deviation;
                        drop = i;
                    }
                }
                if (drop < 0)
                {
                    break;
                }
                deduped.RemoveAt(drop);
            }
            return deduped;
        }

        private static float ChordDeviation(Float2 a, Float2 p, Float2 b)
        {
            Float2 ab = b - a;
            float lengthSq = ab.LengthSquared();
            // The projection is clamped to the segment so a vertex past either neighbour is
            // measured to the nearer end.
            float t = lengthSq > 1e-12f ? System.Math.Max(0f, System.Math.Min(1f, Float2.Dot(p - a, ab) / lengthSq)) : 0f;
            return Float2.Distance(p, a + ab * t);
        }
    }
}
