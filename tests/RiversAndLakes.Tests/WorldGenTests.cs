/*
 * Tests world-generation planning on synthetic height grids. Grid samples a height function into a
 * WorldGrid, marking cells Ocean or Meadows by sea level. WorldGenPlanner.Plan and Network turn
 * the grid into rivers and lakes, and BasinLakes.Pick writes chosen basin lakes into a Burned grid
 * that WorldHydrology.Compute reads back. The tests check that rivers only descend, that a closed
 * bowl fills to its spill height and that a seed always gives the same plan.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using Xunit;

namespace RiversAndLakes.Tests
{
    public class WorldGenTests
    {
        /// <summary>A ridged cone island 1.2 km across, rising from a sea at 30 to about 120.</summary>
        private static float Island(float x, float z)
        {
            // The cone falls 90 m from the centre to 600 m out. The sine term adds five ridges
            // round the centre, with an amplitude of up to 6 m that grows with radius until 300 m.
            double r = Math.Sqrt(x * x + z * z);
            double h = 30 + 90 * (1 - r / 600.0) + 6 * Math.Sin(5 * Math.Atan2(z, x)) * Math.Min(1, r / 300.0);
            return (float)h;
        }

        private static WorldGrid Grid(Func<float, float, float> height, int side, float cell, int seed)
        {
            // Integer division: for side 81, (81 - 1) / 2 is 40, so the origin is -40 cells and
            // the grid is centred on 0.
            float origin = -(side - 1) / 2 * cell;
            var grid = new WorldGrid(side, side, origin, origin, cell) { Seed = seed, WorldRadius = 5000f };
            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                {
                    int k = grid.Index(i, j);
                    grid.Heights[k] = height(grid.X(i), grid.Z(j));
                    // A cell exactly at SeaLevel is not above it, so it counts as Ocean.
                    grid.Biomes[k] = (uint)(grid.Heights[k] > grid.SeaLevel ? WorldBiome.Meadows : WorldBiome.Ocean);
                }
            return grid;
        }

        [Fact]
        public void IslandIsPlannedIntoRiversThatDescendToTheSeaOrALake()
        {
            WorldGrid grid = Grid(Island, 81, 16f, 7);
            WorldGenPlanner.Result plan = WorldGenPlanner.Plan(grid, new WorldGenSettings(), new FineShaper(Island, 1));

            Assert.True(plan.Rivers > 0);
            foreach (NetworkRiver river in plan.Network.Rivers)
            {
                // Levels never rise downstream, and the last level matches the river's end. It is
                // at most 0.01 above sea level, equal to its end lake's level, or otherwise the
                // river must be a Join.
                for (int i = 1; i < river.Count; i++) Assert.True(river.Level[i] <= river.Level[i - 1]);
                float end = river.Level[river.Count - 1];
                if (river.End == NetworkEnd.Sea) Assert.True(end <= grid.SeaLevel + 0.01f);
                else if (river.End == NetworkEnd.Lake) Assert.Equal(plan.Network.Lakes[river.EndLake].Level, end, 2);
                else Assert.Equal(NetworkEnd.Join, river.End);
            }
            foreach (WorldGenGroup group in plan.Groups)
                foreach (GeneratedBody body in group.Bodies)
                {
                    // Generated river knots must not climb either, allowing 1e-3 for rounding.
                    if (body.Kind != PlanKind.River) continue;
                    for (int k = 1; k < body.Knots.Count; k++) Assert.True(body.Knots[k].Y <= body.Knots[k - 1].Y + 1e-3f);
                }
        }

        [Fact]
        public void BowlFillsToItsSpillAndAFlatBecomesABasinLakeSpillingAtItsOutlet()
        {
            // A bowl of square rings 1 m apart (60 at the bottom) walled at 80 but for a saddle of
            // 70 in the east, with the sea beyond.
            float Bowl(float x, float z)
            {
                // Coordinates are rounded to 8 m cells, and the ring is the larger of |i| and |j|.
                // The saddle is cell (9, 0), and past ring 9 the ground drops to 20.
                int i = (int)Math.Round(x / 8f), j = (int)Math.Round(z / 8f);
                int ring = Math.Max(Math.Abs(i), Math.Abs(j));
                return ring <= 8 ? 60f + ring : ring == 9 ? (i == 9 && j == 0 ? 70f : 80f) : 20f;
            }
            WorldHydrology hydrology;
            // With BasinLakes off the bowl shows up only as a depression, and it must fill to the
            // 70 saddle rather than the 80 wall.
            RiverNetwork network = WorldGenPlanner.Network(Grid(Bowl, 21, 8f, 1), new WorldGenSettings { BasinLakes = false }, out hydrology);
            WorldDepression bowl = Assert.Single(hydrology.Depressions);
            Assert.Equal(70f, bowl.Level, 3);
            Assert.Contains(network.Lakes, l => l.Kind == NetworkLakeKind.Overflow && Math.Abs(l.Level - 70f) < 1e-3f);

            // A flat plateau at 50 to 52 on a slope: picked as a basin lake whose burned grid spills
            // only at its outlet, at its level.
            WorldGrid flat = Grid((x, z) => Math.Abs(x) < 100f && Math.Abs(z) < 100f ? 50f + x * 0.01f : 50f + Math.Max(Math.Abs(x), Math.Abs(z)) * 0.1f - x * 0.08f, 41, 8f, 1);
            BasinLakes.Result basins = BasinLakes.Pick(flat, new WorldGenSettings());
            BasinLake lake = Assert.Single(basins.Lakes);
            WorldHydrology burned = WorldHydrology.Compute(basins.Burned, new WorldGenSettings());
            // Every lake cell must belong to one depression of the burned grid, filled exactly to
            // the lake level, and the outlet cell's burned height must equal that level.
            int depression = burned.DepressionOf[lake.Cells[0]];
            Assert.All(lake.Cells, k => Assert.Equal(depression, burned.DepressionOf[k]));
            Assert.Equal(lake.Level, burned.Depressions[depression].Level, 3);
            Assert.Equal(lake.Level, basins.Burned.Heights[lake.Outlet], 3);
        }

        [Fact]
        public void SameSeedGivesTheSamePlan()
        {
            List<string> Plan(int seed)
            {
                // Each body becomes its key followed by its knots in "R" format, so two strings
                // match only when the float values match.
                WorldGenPlanner.Result plan = WorldGenPlanner.Plan(Grid(Island, 81, 16f, seed), new WorldGenSettings(), new FineShaper(Island, 2));
                var bodies = new List<string>();
                foreach (WorldGenGroup group in plan.Groups)
                    foreach (GeneratedBody body in group.Bodies)
                        bodies.Add(body.Key + ":" + string.Join(";", body.Knots.ConvertAll(k => k.X.ToString("R") + "," + k.Y.ToString("R") + "," + k.Z.ToString("R"))));
                return bodies;
            }
            List<string> first = Plan(5);
            Assert.NotEmpty(first);
            // Equal compares the lists in order, so the bodies must come out in the same sequence
            // as well as with the same knots.
            Assert.Equal(first, Plan(5));
        }
    }
}
