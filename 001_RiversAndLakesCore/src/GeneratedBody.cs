using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Resolved geometry of a generated (unauthored) river or lake.
    /// Knots pin centerline XYZ; half-widths travel with them.
    /// </summary>
    public sealed class GeneratedBody
    {
        /// <summary>Inside distance per unit of lake depth.</summary>
        public const float InsidePerDepth = 10f;

        /// <summary>The probe grid's cell count along the rim's longer bounding-box side (cells
        /// at least 1 unit wide).</summary>
        public const int InsideGrid = 64;

        /// <summary>Refinement steps per coarse cell, and the half-width in those steps of the
        /// refinement grid around the coarse argmax (<see cref="MaxInside" />).</summary>
        public const int InsideRefine = 8;

        public int Key { get; set; }
        public PlanKind Kind { get; set; }
        public float Level { get; set; }

        /// <summary>
        /// A lake's depth from its rim: the maximal inside distance (<see cref="MaxInside" />)
        /// over <see cref="InsidePerDepth" />, capped at 8 and never below the default shore
        /// depth; the default for rims of fewer than three points.
        /// </summary>
        public static float LakeDepth(IReadOnlyList<Float2> rim)
        {
            if (rim == null || rim.Count < 3)
            {
                return ShoreSettings.Default.Depth;
            }

            // Example: a maximal inside distance of 35 gives 3.5, and 80 or more reaches the cap
            // of 8.
            return Math.Max(ShoreSettings.Default.Depth,
                Math.Min(8f, MaxInside(rim) / InsidePerDepth));
        }

        /// <summary>
        /// The maximal inside distance of a polygon: the largest distance from an interior
        /// point to the rim, probed on a coarse grid and then on a finer grid around the best
        /// coarse probe; 0 when no probe falls inside.
        /// </summary>
        public static float MaxInside(IReadOnlyList<Float2> rim)
        {
            float minX = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxZ = float.NegativeInfinity;
            foreach (Float2 p in rim)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minZ = Math.Min(minZ, p.Y);
                maxZ = Math.Max(maxZ, p.Y);
            }

            // Cell size is the longer side over 64, never below 1. A 640-wide rim gives 10-unit
            // cells; a 30-wide rim gives 1-unit cells and about 30 probes per row.
            float grid = Math.Max(1f, Math.Max(maxX - minX, maxZ - minZ) / InsideGrid);
            float best = 0f;
            float bestX = float.NaN;
            float bestZ = float.NaN;

            // best holds a squared distance until the final square root.
            void Probe(float x, float z)
            {
                var p = new Float2(x, z);
                if (!LakePolygon.Contains(p, rim))
                {
                    return;
                }

                float nearest = float.PositiveInfinity;
                // Stops scanning edges once this probe cannot beat the best; the partial minimum
                // then fails the check below.
                for (int i = 0; i < rim.Count && nearest > best; i++)
                {
                    // The modulo closes the rim from its last point back to the first.
                    nearest = Math.Min(nearest, SegmentDistanceSq(p, rim[i], rim[(i + 1) % rim.Count]));
                }

                if (nearest > best)
                {
                    best = nearest;
                    bestX = x;
                    bestZ = z;
                }
            }

            // Probes sit at cell centres.
            for (float z = minZ + 0.5f * grid; z < maxZ; z += grid)
            {
                for (float x = minX + 0.5f * grid; x < maxX; x += grid)
                {
                    Probe(x, z);
                }
            }

            if (!float.IsNaN(bestX))
            {
                float cx = bestX;
                float cz = bestZ;
                // The refine step is a coarse cell over 8, spanning ±8 steps, which is one coarse
                // cell on each side. Example: 10-unit cells give 1.25-unit steps over ±10.
                float g = grid / InsideRefine;
                for (int j = -InsideRefine; j <= InsideRefine; j++)
                {
                    for (int i = -InsideRefine; i <= InsideRefine; i++)
                    {
                        // Probe keeps moving bestX and bestZ, but cx and cz pin the refinement
                        // grid to the coarse best.
                        Probe(cx + i * g, cz + j * g);
                    }
                }
            }

            return (float)Math.Sqrt(best);
        }

        private static float SegmentDistanceSq(Float2 q, Float2 a, Float2 b)
        {
            float dx = b.X - a.X;
            float dz = b.Y - a.Y;
            float len = dx * dx + dz * dz;
            // A zero-length edge measures the distance to its single point.
            float t = len > 0f ? Math.Max(0f, Math.Min(1f, ((q.X - a.X) * dx + (q.Y - a.Y) * dz) / len)) : 0f;
            float ex = a.X + t * dx - q.X;
            float ez = a.Y + t * dz - q.Y;
            return ex * ex + ez * ez;
        }

        public float Discharge { get; set; }

        /// <summary>Result key of network <paramref name="networkId" />'s river (even keys;
        /// <see cref="LakeKey" /> takes the odd one after it).</summary>
        public static int RiverKey(int networkId) => networkId * 2;

        /// <summary>
        /// Odd keys, so they never collide with river keys.
        /// </summary>
        public static int LakeKey(int networkId) => networkId * 2 + 1;

        /// <summary>Result key of river <paramref name="networkId" />'s lower piece in a
        /// world of <paramref name="rivers" /> rivers: the river key past all rivers' own
        /// keys.</summary>
        public static int LowerPieceKey(int rivers, int networkId) => RiverKey(rivers + networkId);

        /// <summary>
        /// Where an island arm splits: the interior knot nearest half the arm's horizontal
        /// length, avoiding knots beside a free fall unless every candidate has one, or -1 for
        /// fewer than three knots.
        /// </summary>
        public static int IslandCut(IReadOnlyList<Float3> knots)
        {
            // Fall(s) tests the segment from knot s to s + 1. It is only called after the knot
            // count is checked.
            bool Fall(int s) =>
                FallDetector.IsFreeFall(FallDetector.ChordRun(knots[s], knots[s + 1]), knots[s + 1].Y - knots[s].Y);

            if (knots == null || knots.Count < 3)
            {
                return -1;
            }

            double total = 0.0;
            for (int s = 1; s < knots.Count; s++)
            {
                total += DistanceXZ(knots[s - 1], knots[s]);
            }

            // Only interior knots 1..Count-2 are candidates, so both pieces keep at least two
            // knots.
            int cut = 1;
            double bestGap = double.PositiveInfinity;
            // With three or more knots the second pass always finds a cut, so -1 only comes from
            // the early return.
            for (int pass = 0; pass < 2 && double.IsPositiveInfinity(bestGap); pass++) // pass 2: accept a waterfall's own face if everything falls
            {
                double walked = 0.0;
                for (int c = 1; c < knots.Count - 1; c++)
                {
                    walked += DistanceXZ(knots[c - 1], knots[c]);
                    // walked is the horizontal length up to knot c. Example: knots at 0, 40, 70
                    // and 100 along the way give gaps 10 and 20, so the cut is at 40.
                    double gap = Math.Abs(walked - 0.5 * total);
                    // The comparison is strict, so of two equally near knots the upstream one
                    // wins.
                    if (gap < bestGap && (pass == 1 || (!Fall(c - 1) && !Fall(c))))
                    {
                        bestGap = gap;
                        cut = c;
                    }
                }
            }

            return cut;
        }

        /// <summary>
        /// Moves the arm's knots from <see cref="IslandCut" /> on onto a new body keyed
        /// <paramref name="lowerKey" /> that runs after the arm; the arm keeps its knots up to
        /// the cut. Null where <see cref="IslandCut" /> finds no cut.
        /// </summary>
        public static GeneratedBody SplitIslandArm(GeneratedBody arm, int lowerKey)
        {
            // arm and its Knots must be non-null.
            int cut = IslandCut(arm.Knots);
            if (cut < 0)
            {
                return null;
            }

            int n = arm.Knots.Count;
            var lower = new GeneratedBody
            {
                Key = lowerKey,
                Kind = arm.Kind,
                FlowScale = arm.FlowScale,
                CarveShore = arm.CarveShore,
                Name = arm.Name,
                Discharge = arm.Discharge,
            };
            // The cut knot is shared: the lower piece starts on it and the arm ends on it.
            lower.Knots.AddRange(arm.Knots.GetRange(cut, n - cut));
            // Per-knot lists are carried only when they match the knot count. Otherwise the lower
            // piece gets none and the arm's list is left as is.
            if (arm.HalfWidths.Count == n)
            {
                lower.HalfWidths.AddRange(arm.HalfWidths.GetRange(cut, n - cut));
            }
            if (arm.GatheredWater.Count == n)
            {
                lower.GatheredWater.AddRange(arm.GatheredWater.GetRange(cut, n - cut));
            }
            // The lower piece inherits the arm's keep-outs and runs after it.
            lower.CarveKeepOuts.AddRange(arm.CarveKeepOuts);
            lower.After.AddRange(arm.After);
            lower.After.Add(arm.Key);
            // After ends up sorted, with the arm's key included.
            lower.After.Sort();

            // Removes everything past the cut, leaving knots 0..cut.
            arm.Knots.RemoveRange(cut + 1, n - cut - 1);
            if (arm.HalfWidths.Count == n)
            {
                arm.HalfWidths.RemoveRange(cut + 1, n - cut - 1);
            }
            if (arm.GatheredWater.Count == n)
            {
                arm.GatheredWater.RemoveRange(cut + 1, n - cut - 1);
                // The arm's last knot gathers no water, while the lower piece keeps the value at
                // the shared knot.
                arm.GatheredWater[cut] = 0f;
            }

            return lower;
        }

        private static double DistanceXZ(Float3 a, Float3 b)
        {
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        public List<Float3> Knots { get; } = new List<Float3>();
        public List<float> HalfWidths { get; } = new List<float>();

        /// <summary>
        /// Per-knot water the network gathered up to that knot; empty where unknown.
        /// </summary>
        public List<float> GatheredWater { get; } = new List<float>();

        /// <summary>
        /// The lake's shore depth; NaN where unset.
        /// </summary>
        public float ShoreDepth { get; set; } = float.NaN;

        /// <summary>
        /// Scale of the body's flow velocity; 1 by default.
        /// </summary>
        public float FlowScale { get; set; } = 1f;

        /// <summary>
        /// Whether the body carves its shore; true by default.
        /// </summary>
        public bool CarveShore { get; set; } = true;

        /// <summary>
        /// Polygons (<see cref="CarveKeepOut" />) whose footprint no body carve may claim.
        /// </summary>
        public List<CarveKeepOut> CarveKeepOuts { get; } = new List<CarveKeepOut>();
        public string Name { get; set; } = string.Empty;
        public List<int> After { get; } = new List<int>();
    }
}
