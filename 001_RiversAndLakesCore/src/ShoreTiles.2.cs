/*
 * Sets up the 64-unit zone grid of the shore bake, stored as 65 × 65 vertex arrays, and samples it
 * for nature objects and rays. Heights are a raw grid plus optional before and after deltas, read
 * as piecewise-linear triangles by TriangleSlope. SampleNatureGround gathers height, change, water
 * and steepness over an object's footprint, and NatureFateOf turns them into keep, move or remove.
 * MarchSurface finds where a ray first reaches a height function passed in as a callback.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>What a ground change does to one nature object.</summary>
    public enum NatureFate
    {
        Keep,
        Move,
        Remove,
    }

    /// <summary>Zone grid geometry of the shore bake and ground sampling for nature objects.</summary>
    public static class ShoreTiles
    {
        public const int ZoneSize = 64;
        public const int HalfZone = ZoneSize / 2;
        public const int Side = ZoneSize + 1;
        public const int TileLength = Side * Side;

        
        /// <summary>
        /// Objects more than 12 units above or below the before ground do not count as standing on
        /// it and are kept.
        /// </summary>
        public const float NatureGroundReach = 12f;

        
        /// <summary>
        /// Changes of 0.02 or less leave an object in place.
        /// </summary>
        public const float NatureMoveMin = 0.02f;

        
        /// <summary>
        /// The normal up component below which ground counts as steep; 0.8 matches a gradient of
        /// 0.75.
        /// </summary>
        public const float NatureSteepUp = 0.8f;

        
        public const float NatureFootprintMax = 8f;

        
        /// <summary>
        /// Eight unit directions at 45° steps; Diagonal is 1/√2.
        /// </summary>
        private const float Diagonal = 0.70710677f;
        private static readonly float[] RingX =
        {
            1f, Diagonal, 0f, -Diagonal, -1f, -Diagonal, 0f, Diagonal,
        };
        private static readonly float[] RingZ =
        {
            0f, Diagonal, 1f, Diagonal, 0f, -Diagonal, -1f, -Diagonal,
        };

        public struct NatureGround
        {
            public float Before;
            public float After;

            
            /// <summary>
            /// The smallest change found at the centre and at the ring points, so a dig anywhere
            /// under the footprint dominates.
            /// </summary>
            public float Change;
            
            /// <summary>
            /// NaN where there is neither plan water nor ocean.
            /// </summary>
            public float Water;
            
            public float UpBefore;
            public float UpAfter;
        }

        /// <summary>Is a point within reach of its ground height.</summary>
        public static bool StandsOnGround(float y, float ground)
        {
            return Math.Abs(y - ground) <= NatureGroundReach;
        }

        /// <summary>Index of the zone vertex nearest to (x, z), clamped to the zone.</summary>
        public static int NatureVertex(ShoreZone zone, float x, float z)
        {
            // Rounds to the nearest vertex, then clamps it to 0..64. For x = 10.6 with MinX 0, the
            // column is 11.
            int i = Math.Min(Math.Max((int)Math.Floor(x + 0.5f) - zone.MinX, 0), ZoneSize);
            int j = Math.Min(Math.Max((int)Math.Floor(z + 0.5f) - zone.MinZ, 0), ZoneSize);
            return j * Side + i;
        }

        /// <summary>Ground before and after a change at (x, z); the change is the lowest over two rings of the footprint.</summary>
        public static NatureGround SampleNatureGround(ShoreZone zone, float x, float z, float footprint, float[] raw, float[] before, float[] after, float[] water, float ocean)
        {
            float u = x - zone.MinX;
            float v = z - zone.MinZ;
            float rawHeight = TriangleSlope(raw, u, v, out float rawU, out float rawV);
            float beforeHeight = DeltaSlope(before, u, v, out float beforeU, out float beforeV);
            float afterHeight = DeltaSlope(after, u, v, out float afterU, out float afterV);
            float change = afterHeight - beforeHeight;
            // Samples eight points at the capped footprint radius and eight at half of it. A zero
            // or negative footprint samples only the centre.
            float reach = Math.Min(footprint, NatureFootprintMax);
            if (reach > 0f)
            {
                for (int ring = 0; ring < 2; ring++)
                {
                    float radius = ring == 0 ? reach : reach * 0.5f;
                    for (int p = 0; p < RingX.Length; p++)
                    {
                        float su = u + RingX[p] * radius;
                        float sv = v + RingZ[p] * radius;
                        change = Math.Min(change, DeltaHeight(after, su, sv) - DeltaHeight(before, su, sv));
                    }
                }
            }
            return new NatureGround
            {
                Before = rawHeight + beforeHeight,
                After = rawHeight + afterHeight,
                Change = change,
                Water = WaterLevel(zone, x, z, water, ocean),
                UpBefore = Up(rawU + beforeU, rawV + beforeV),
                UpAfter = Up(rawU + afterU, rawV + afterV),
            };
        }

        /// <summary>Nature standing on changed ground moves; non-clone nature is removed when flooded or newly too steep.</summary>
        public static NatureFate NatureFateOf(NatureKind kind, float y, NatureGround ground)
        {
            // Clones always move. Other kinds are removed when the after ground is below the
            // water, or when the ground is steeper than before and below 0.8 up. A NaN water level
            // never causes removal.
            if (!StandsOnGround(y, ground.Before) || !(Math.Abs(ground.Change) > NatureMoveMin))
            {
                return NatureFate.Keep;
            }
            return kind == NatureKind.Clone
                ? NatureFate.Move
                : (ground.After < ground.Water || (ground.UpAfter < NatureSteepUp && ground.UpAfter < ground.UpBefore)
                    ? NatureFate.Remove
                    : NatureFate.Move);
        }

        /// <summary>Is the planned ground at (x, z) below the plan water level.</summary>
        public static bool UnderPlanWater(ShoreZone zone, float x, float z, float[] raw, float[] delta, float[] water)
        {
            float u = x - zone.MinX;
            float v = z - zone.MinZ;
            // Ocean is passed as NaN, so only plan water counts. With no plan water the level is
            // NaN and the result is false.
            return TriangleHeight(raw, u, v) + DeltaHeight(delta, u, v) < WaterLevel(zone, x, z, water, float.NaN);
        }

        /// <summary>Plan water at the nearest vertex, raised to the ocean where both exist.</summary>
        private static float WaterLevel(ShoreZone zone, float x, float z, float[] water, float ocean)
        {
            float lake = water != null ? water[NatureVertex(zone, x, z)] : float.NaN;
            if (float.IsNaN(lake))
            {
                return ocean;
            }
            // Where both exist, the higher level wins.
            return float.IsNaN(ocean) ? lake : Math.Max(lake, ocean);
        }

        private static float DeltaHeight(float[] delta, float u, float v)
        {
            return delta != null ? TriangleHeight(delta, u, v) : 0f;
        }

        private static float DeltaSlope(float[] delta, float u, float v, out float dhdu, out float dhdv)
        {
            if (delta == null)
            {
                dhdu = 0f;
                dhdv = 0f;
                return 0f;
            }
            return TriangleSlope(delta, u, v, out dhdu, out dhdv);
        }

        private static float Up(float du, float dv)
        {
            // 1 on flat ground, and 0.8 for a gradient of 0.75.
            return (float)(1.0 / Math.Sqrt(1.0 + du * du + dv * dv));
        }

        /// <summary>Piecewise-linear height of a 65×65 grid at zone-local (u, v).</summary>
        public static float TriangleHeight(IReadOnlyList<float> grid, float u, float v)
        {
            return TriangleSlope(grid, u, v, out float _, out float _);
        }

        /// <summary>Height plus the slope of its containing piecewise-linear triangle.</summary>
        public static float TriangleSlope(IReadOnlyList<float> grid, float u, float v, out float dhdu, out float dhdv)
        {
            // Clamping the cell to 0..63 and the fractions to [0, 1] pins points outside the zone
            // to edge values. grid needs at least 65 × 65 entries.
            int i = Math.Min(Math.Max((int)Math.Floor(u), 0), ZoneSize - 1);
            int j = Math.Min(Math.Max((int)Math.Floor(v), 0), ZoneSize - 1);
            float fu = Math.Min(Math.Max(u - i, 0f), 1f);
            float fv = Math.Min(Math.Max(v - j, 0f), 1f);
            
            int k = j * Side + i;
            float a = grid[k], right = grid[k + 1], up = grid[k + Side], rightUp = grid[k + Side + 1];
            // Each cell splits along the diagonal from (i+1, j) to (i, j+1), and each triangle has
            // a constant gradient. fu 0.3 with fv 0.2 falls in the lower triangle of a, right and
            // up.
            if (fu + fv <= 1f)
            {
                dhdu = right - a;
                dhdv = up - a;
                return a + (right - a) * fu + (up - a) * fv;
            }
            dhdu = rightUp - up;
            dhdv = rightUp - right;
            return rightUp + (up - rightUp) * (1f - fu) + (right - rightUp) * (1f - fv);
        }

        public const float MarchStep = 0.5f;
        public const int MarchBisections = 12;

        /// <summary>March in 0.5 m steps, then bisect the final crossing 12 times.</summary>
        public static bool MarchSurface(Float3 origin, Float3 direction, float near, float far,
            Func<float, float, float> surface, out float distance)
        {
            distance = 0f;
            float above = near;
            // The gap is ray height minus surface height. The ray must start strictly above the
            // surface, and a NaN start fails.
            float gap = Gap(origin, direction, near, surface);
            if (!(gap > 0f))
            {
                return false;
            }
            // The last step is pinned to far, and a far not beyond near gives no steps and no hit.
            int steps = (int)Math.Ceiling((far - near) / MarchStep);
            for (int i = 1; i <= steps; i++)
            {
                float t = i == steps ? far : near + i * MarchStep;
                gap = Gap(origin, direction, t, surface);
                if (float.IsNaN(gap))
                {
                    return false;
                }
                if (gap <= 0f)
                {
                    float below = t;
                    // Bisects between the last point above and the first point at or below,
                    // narrowing a 0.5 step to about 0.00012 in 12 halvings.
                    for (int step = 0; step < MarchBisections; step++)
                    {
                        float mid = (above + below) * 0.5f;
                        if (Gap(origin, direction, mid, surface) > 0f)
                        {
                            above = mid;
                        }
                        else
                        {
                            below = mid;
                        }
                    }
                    distance = (above + below) * 0.5f;
                    return true;
                }
                above = t;
            }
            return false;
        }

        private static float Gap(Float3 origin, Float3 direction, float t, Func<float, float, float> surface)
        {
            return origin.Y + direction.Y * t - surface(origin.X + direction.X * t, origin.Z + direction.Z * t);
        }
    }
}
