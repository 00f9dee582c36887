using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Stand-in for the water shaper behind the world generator's seam. Turns the coarse hydrology network into plans without content names or terrain access:
    /// lakes become closed knot rings at surface level, with rim samples closer than 0.5 units dropped;
    /// rivers become open courses with per-knot half widths and per-segment gathered water.</summary>
    public sealed class StandInShaper : IWorldShaper
    {
        public string Name { get { return "stand-in (coarse network)"; } }

        /// <summary>
        /// Lakes are shaped first, then rivers, and the result passes through WithoutOrphans, so a
        /// lake dropped here also removes every river whose After list names it. Only a null
        /// network throws.
        /// </summary>
        public List<GeneratedBody> Shape(WorldGrid grid, WorldHydrology hydrology, RiverNetwork network, WorldGenSettings settings)
        {
            if (network == null) throw new ArgumentNullException("network");
            var spec = new List<GeneratedBody>();

            foreach (NetworkLake lake in network.Lakes)
            {
                var body = new GeneratedBody
                {
                    Key = GeneratedBody.LakeKey(lake.Id),
                    Kind = PlanKind.Lake,
                    Level = lake.Level,
                    ShoreDepth = GeneratedBody.LakeDepth(lake.Rim),
                };
                foreach (Float2 p in lake.Rim)
                {
                    // Every rim knot takes the lake level as its height, so the ring lies flat at
                    // the surface.
                    var knot = new Float3(p.X, lake.Level, p.Y);
                    // Rim samples closer than 0.5 to the previous knot are dropped.
                    if (body.Knots.Count == 0 || DistanceXZ(body.Knots[body.Knots.Count - 1], knot) >= 0.5f)
                    {
                        body.Knots.Add(knot);
                    }
                }
                // Trailing knots within 0.5 of the first knot are removed as well, so the ring's
                // closing segment is never shorter than that. The loop stops at two knots, which
                // the size check below then rejects.
                while (body.Knots.Count >= 2 && DistanceXZ(body.Knots[body.Knots.Count - 1], body.Knots[0]) < 0.5f)
                {
                    body.Knots.RemoveAt(body.Knots.Count - 1);
                }
                // A ring needs at least three knots to enclose water. Rings with more than 1024
                // knots are dropped as well.
                if (body.Knots.Count >= 3 && body.Knots.Count <= 1024) spec.Add(body);
            }

            foreach (NetworkRiver river in network.Rivers)
            {
                var body = new GeneratedBody
                {
                    Key = GeneratedBody.RiverKey(river.Id),
                    Kind = PlanKind.River,
                    Discharge = river.Count > 0 ? river.Discharge[river.Count - 1] : 0f,
                };
                // Maps each kept knot to its node index in the river's arrays, so the gain of
                // nodes dropped by merging still counts for the segment around them.
                var vertex = new List<int>(river.Count);
                for (int i = 0; i < river.Count; i++)
                {
                    var knot = new Float3(river.Points[i].X, river.Level[i], river.Points[i].Y);
                    // The half width never falls below 0.5: width 0.4 gives 0.5, and width 6 gives
                    // 3.
                    float halfWidth = Math.Max(0.5f, river.Width[i] * 0.5f);
                    int last = body.Knots.Count - 1;
                    if (last >= 0 && DistanceXZ(body.Knots[last], knot) < 0.5f)
                    {
                        // The node's sample merges with the previous one: the earlier sample stands,
                        // except at the river's end, where the last node replaces it.
                        if (i < river.Count - 1) continue;
                        body.Knots.RemoveAt(last);
                        body.HalfWidths.RemoveAt(last);
                        vertex.RemoveAt(last);
                        // If the replaced knot was the only one, nothing is added and the river
                        // ends with no knots, so the check below drops it.
                        if (last == 0) break;
                    }
                    body.Knots.Add(knot);
                    body.HalfWidths.Add(halfWidth);
                    vertex.Add(i);
                }
                // Fewer than two knots make no course.
                if (body.Knots.Count < 2) continue;
                float[] gain = network.GainAlong(river);
                for (int k = 0; k < vertex.Count; k++)
                {
                    // Gain over the interval from this knot to the next one.
                    double water = 0;
                    // Sums the gain of the nodes after this knot's node, up to and including the
                    // next knot's node. The last knot has no next one, so its entry stays 0.
                    // Example: vertex {0, 3, 4} gives gain[1..3], then gain[4], then 0.
                    for (int i = vertex[k] + 1; k + 1 < vertex.Count && i <= vertex[k + 1]; i++)
                    {
                        water += gain[i];
                    }
                    // A river that does not branch off another one and is not fed by a satisfied source lake
                    // takes up the start deficit of its first segment; see RiverNetwork.StartDeficit.
                    if (k == 0 && k + 1 < vertex.Count && river.Source != NetworkSource.Distributary
                        && (river.SourceLake < 0 || !network.IsFed(river.SourceLake)))
                    {
                        water += RiverNetwork.StartDeficit(river.Discharge[0], body.HalfWidths[0], 1f);
                    }
                    // One entry per knot, so GatheredWater stays parallel to Knots and HalfWidths.
                    body.GatheredWater.Add(PlanDocument.ClampGatheredWater((float)water));
                }
                // After lists the bodies to be placed before this river: its source lake, its end
                // lake, the parent river of a distributary and the river it joins. A -1 key adds
                // nothing.
                AddAfter(body, river.SourceLake >= 0 ? GeneratedBody.LakeKey(river.SourceLake) : -1);
                AddAfter(body, river.EndLake >= 0 ? GeneratedBody.LakeKey(river.EndLake) : -1);
                AddAfter(body, river.Source == NetworkSource.Distributary && river.SourceRiver >= 0 ? GeneratedBody.RiverKey(river.SourceRiver) : -1);
                AddAfter(body, river.End == NetworkEnd.Join && river.EndRiver >= 0 ? GeneratedBody.RiverKey(river.EndRiver) : -1);
                spec.Add(body);
                // An island arm splits into upper and lower piece (GeneratedBody.SplitIslandArm): the lower is its own generated body.
                if (river.IsIslandArm)
                {
                    GeneratedBody lower = GeneratedBody.SplitIslandArm(body, GeneratedBody.LowerPieceKey(network.Rivers.Count, river.Id));
                    // SplitIslandArm may return null; then no lower body is added.
                    if (lower != null) spec.Add(lower);
                }
            }

            return WorldGenPlanner.WithoutOrphans(spec);
        }

        internal static void AddAfter(GeneratedBody body, int key)
        {
            // Negative keys, the body's own key and duplicates are ignored, and the list stays
            // sorted in ascending order.
            if (key >= 0 && key != body.Key && !body.After.Contains(key))
            {
                body.After.Add(key);
                body.After.Sort();
            }
        }

        /// <summary>
        /// Horizontal distance only. Height is ignored, so knots at different levels still merge
        /// when they are close in plan.
        /// </summary>
        internal static float DistanceXZ(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
