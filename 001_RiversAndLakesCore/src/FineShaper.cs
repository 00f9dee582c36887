using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>The water shaper on the fine terrain: turns the coarse hydrology network into plans
    /// by shaping every river and lake against the terrain's own height (RiverShaping): lakes get
    /// shores traced at their level, rivers valley paths, meanders, levels, falls and per-knot half
    /// widths and gathered water; streams without ground or an end are left out.</summary>
    public sealed class FineShaper : IWorldShaper
    {
        private readonly Func<float, float, float> hill;
        private readonly int threads;

        /// <param name="hill">Terrain height at a world position (x, z).</param>
        /// <param name="threads">Workers the basins are shaped on; 1 or less shapes on the caller's thread.</param>
        public FineShaper(Func<float, float, float> hill, int threads)
        {
            if (hill == null) throw new ArgumentNullException("hill");
            this.hill = hill;
            this.threads = threads;
        }

        public string Name { get { return "fine (shaped on the terrain)"; } }

        /// <summary>
        /// Lakes come first, then each river with the pond it was given at its end and the lower
        /// piece of an island arm; the result passes through WithoutOrphans, so a river whose lake
        /// was dropped goes with it.
        /// </summary>
        public List<GeneratedBody> Shape(WorldGrid grid, WorldHydrology hydrology, RiverNetwork network, WorldGenSettings settings)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            if (network == null) throw new ArgumentNullException("network");
            RiverShaping shaped = RiverShaping.Shape(network, grid, hill, settings, threads);
            var spec = new List<GeneratedBody>();
            var rivers = new List<GeneratedBody>();
            foreach (ShapedBasin basin in shaped.Basins)
            {
                foreach (ShapedBody body in basin.Bodies)
                {
                    if (body.Kind == ShapedBodyKind.Lake)
                    {
                        GeneratedBody lake = LakeOf(shaped.Lakes[body.Index], GeneratedBody.LakeKey(body.Index));
                        if (lake != null) spec.Add(lake);
                        continue;
                    }
                    ShapedRiver river = shaped.Rivers[body.Index];
                    NetworkRiver nr = network.Rivers[body.Index];
                    if (river == null || river.KeptOut || river.Knots == null || river.Knots.Length < 2) continue;
                    var generated = new GeneratedBody
                    {
                        Key = GeneratedBody.RiverKey(river.Id),
                        Kind = PlanKind.River,
                        Discharge = nr.Count > 0 ? nr.Discharge[nr.Count - 1] : 0f,
                        FlowScale = river.FlowScale ?? 1f,
                    };
                    generated.Knots.AddRange(river.Knots);
                    generated.HalfWidths.AddRange(river.HalfWidths);
                    if (river.GatheredWater != null && river.GatheredWater.Length == river.Knots.Length) generated.GatheredWater.AddRange(river.GatheredWater);
                    generated.CarveKeepOuts.AddRange(river.CarveKeepOuts);
                    // A pond dug at the end is a lake of its own, keyed past every network lake.
                    if (river.DugPond != null)
                    {
                        GeneratedBody pond = LakeOf(river.DugPond, GeneratedBody.LakeKey(network.Lakes.Count + river.Id));
                        if (pond != null)
                        {
                            spec.Add(pond);
                            StandInShaper.AddAfter(generated, pond.Key);
                        }
                    }
                    StandInShaper.AddAfter(generated, river.SourceLake >= 0 ? GeneratedBody.LakeKey(river.SourceLake) : -1);
                    StandInShaper.AddAfter(generated, river.EndLake >= 0 ? GeneratedBody.LakeKey(river.EndLake) : -1);
                    StandInShaper.AddAfter(generated, river.Source == NetworkSource.Distributary && river.SourceRiver >= 0 ? GeneratedBody.RiverKey(river.SourceRiver) : -1);
                    StandInShaper.AddAfter(generated, river.End == NetworkEnd.Join && river.EndRiver >= 0 ? GeneratedBody.RiverKey(river.EndRiver) : -1);
                    rivers.Add(generated);
                    if (nr.IsIslandArm)
                    {
                        GeneratedBody lower = GeneratedBody.SplitIslandArm(generated, GeneratedBody.LowerPieceKey(network.Rivers.Count, river.Id));
                        if (lower != null) rivers.Add(lower);
                    }
                }
            }
            spec.AddRange(rivers);
            return WorldGenPlanner.WithoutOrphans(spec);
        }

        /// <summary>A shaped lake as a body: its rim as a flat ring of knots at its level, points
        /// closer than 0.5 to the last dropped; null for a dropped lake or a ring of fewer than three
        /// or more than 1024 knots.</summary>
        private static GeneratedBody LakeOf(ShapedLake lake, int key)
        {
            if (lake == null || lake.Dropped || lake.Rim == null) return null;
            var body = new GeneratedBody
            {
                Key = key,
                Kind = PlanKind.Lake,
                Level = lake.Level,
                ShoreDepth = GeneratedBody.LakeDepth(lake.Rim),
            };
            foreach (Float2 p in lake.Rim)
            {
                var knot = new Float3(p.X, lake.Level, p.Y);
                if (body.Knots.Count == 0 || StandInShaper.DistanceXZ(body.Knots[body.Knots.Count - 1], knot) >= 0.5f) body.Knots.Add(knot);
            }
            while (body.Knots.Count >= 2 && StandInShaper.DistanceXZ(body.Knots[body.Knots.Count - 1], body.Knots[0]) < 0.5f) body.Knots.RemoveAt(body.Knots.Count - 1);
            if (body.Knots.Count < 3 || body.Knots.Count > 1024) return null;
            body.CarveKeepOuts.AddRange(lake.CarveKeepOuts);
            return body;
        }
    }
}
