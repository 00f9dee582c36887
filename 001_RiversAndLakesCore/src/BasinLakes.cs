using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One island standing in a basin lake.</summary>
    public readonly struct BasinIsland
    {
        /// <summary>Centre, world metres.</summary>
        public readonly float X, Z;

        /// <summary>Radius that takes in all of the island's cells.</summary>
        public readonly float Radius;

        /// <summary>True for ground left standing as it lies; false for an island a location
        /// stands on (the location keeps its own keep-out).</summary>
        public readonly bool Natural;

        public BasinIsland(float x, float z, float radius, bool natural)
        {
            X = x;
            Z = z;
            Radius = radius;
            Natural = natural;
        }
    }

    /// <summary>One basin lake: the grid cells its water covers, the land left standing inside it,
    /// the level it is held at and the cell it spills over.</summary>
    public sealed class BasinLake
    {
        /// <summary>Grid indices the water covers, ascending.</summary>
        public int[] Cells { get; internal set; }

        /// <summary>Grid indices of the land enclosed by the water, ascending.</summary>
        public int[] IslandCells { get; internal set; }

        /// <summary>The islands those cells make up.</summary>
        public List<BasinIsland> Islands { get; } = new List<BasinIsland>();

        /// <summary>Water-surface level (metres).</summary>
        public float Level { get; internal set; }

        /// <summary>Grid index of the cell the lake spills over.</summary>
        public int Outlet { get; internal set; }
    }

    /// <summary>
    /// Picks the basin lakes of a world before its rivers: the flattest areas
    /// of at least the minimum area, whose ground lies within the allowed relief, high enough over
    /// the sea, clear of locations (but those that may stand as islands), built ground and water,
    /// and the spacing apart. Each is held at a level just over its highest ground. The burned grid
    /// banks up the ground round each basin to that level, but for the outlet, which is brought to
    /// the level itself, so the hydrology sees every basin as one depression spilling there.
    /// </summary>
    public static class BasinLakes
    {
        /// <summary>How far the water stands over the basin's highest ground (metres).</summary>
        public const float LevelOver = 0.5f;

        /// <summary>How far over the level the burned grid banks up the ground round a basin
        /// (metres).</summary>
        public const float Freeboard = 1f;

        /// <summary>The picked lakes and the grid the hydrology runs on.</summary>
        public sealed class Result
        {
            /// <summary>The world grid with every basin's banks raised round it.</summary>
            public WorldGrid Burned { get; internal set; }

            /// <summary>The basin lakes, in the order they were picked (flattest first).</summary>
            public List<BasinLake> Lakes { get; } = new List<BasinLake>();
        }

        public static Result Pick(WorldGrid grid, WorldGenSettings settings)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            if (settings == null) settings = new WorldGenSettings();
            int n = grid.Count;
            int width = grid.Width;
            float cs = grid.CellSize;
            float[] heights = grid.Heights;
            float relief = settings.ClampedBasinMaxRelief;
            float minHeight = grid.SeaLevel + settings.ClampedBasinMinHeight;
            int minCells = (int)Math.Ceiling(settings.ClampedBasinMinArea / (cs * cs));
            // The shore lies up to a cell past the outer cells on every side.
            float maxSpan = RiverNetwork.MaxLakeSpan - 2f * cs;

            // Hard ground no basin may take or enclose; island ground it may enclose but not cover.
            bool[] hard = new bool[n];
            bool[] island = new bool[n];
            for (int k = 0; k < n; k++)
            {
                byte flags = grid.Flags[k];
                if ((flags & 6) != 0 || (settings.KeepOutOfGenerated && (flags & 1) != 0)) hard[k] = true;
            }
            List<WorldLocation> islandLocations = new List<WorldLocation>();
            foreach (WorldLocation location in grid.Locations)
            {
                if (settings.IsIslandLocation(location))
                {
                    islandLocations.Add(location);
                    Stamp(grid, island, location.X, location.Z, Math.Max(0f, location.Radius) + 0.5f * cs);
                    continue;
                }
                float margin = location.Radius + settings.LocationMargin;
                if (!string.IsNullOrEmpty(settings.SpawnLocationName) && location.Name == settings.SpawnLocationName)
                    margin = Math.Max(margin, settings.SpawnRadius);
                Stamp(grid, hard, location.X, location.Z, margin);
            }

            bool Land(int k) { return !float.IsNaN(heights[k]) && heights[k] > grid.SeaLevel; }
            double radius2 = (double)grid.WorldRadius * grid.WorldRadius;
            bool[] candidate = new bool[n];
            List<int> seeds = new List<int>();
            float[] flatness = new float[n];
            for (int j = 1; j < grid.Depth - 1; j++)
            {
                for (int i = 1; i < width - 1; i++)
                {
                    int k = grid.Index(i, j);
                    if (hard[k] || island[k] || !Land(k) || heights[k] < minHeight) continue;
                    if ((double)grid.X(i) * grid.X(i) + (double)grid.Z(j) * grid.Z(j) > radius2) continue;
                    if (settings.IsDry((WorldBiome)grid.Biomes[k])) continue;
                    // Every neighbour must be land, so the banks raised round a basin never stand
                    // in the sea.
                    float low = heights[k], high = heights[k];
                    bool inland = true;
                    for (int d = 0; d < 8 && inland; d++)
                    {
                        int m = grid.Index(i + WorldHydrology.DI[d], j + WorldHydrology.DJ[d]);
                        inland = Land(m);
                        if (inland) { low = Math.Min(low, heights[m]); high = Math.Max(high, heights[m]); }
                    }
                    if (!inland) continue;
                    candidate[k] = true;
                    flatness[k] = high - low;
                    seeds.Add(k);
                }
            }
            // Flattest first, then lowest, then by index, so the same grid always picks the same.
            seeds.Sort(delegate (int a, int b)
            {
                if (flatness[a] != flatness[b]) return flatness[a].CompareTo(flatness[b]);
                if (heights[a] != heights[b]) return heights[a].CompareTo(heights[b]);
                return a.CompareTo(b);
            });

            Result result = new Result();
            float[] burned = (float[])heights.Clone();
            bool[] used = new bool[n];
            bool[] tried = new bool[n];
            int[] seen = new int[n];
            int stamp = 0;
            WorldHydrology.CellHeap open = new WorldHydrology.CellHeap(256);
            List<int> region = new List<int>();
            foreach (int seed in seeds)
            {
                if (used[seed] || tried[seed]) continue;
                // Grows from the seed, lowest ground first, while the ground stays within the
                // relief and the lake within its span.
                stamp++;
                region.Clear();
                float low = heights[seed], high = heights[seed];
                int minI = int.MaxValue, minJ = int.MaxValue, maxI = int.MinValue, maxJ = int.MinValue;
                seen[seed] = stamp;
                open.Push(heights[seed], seed, seed);
                while (open.Count > 0)
                {
                    int c = open.Pop();
                    float h = heights[c];
                    int ci = c % width, cj = c / width;
                    if (Math.Max(high, h) - Math.Min(low, h) > relief) continue;
                    if ((Math.Max(maxI, ci) - Math.Min(minI, ci)) * cs > maxSpan || (Math.Max(maxJ, cj) - Math.Min(minJ, cj)) * cs > maxSpan) continue;
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                    minI = Math.Min(minI, ci); maxI = Math.Max(maxI, ci);
                    minJ = Math.Min(minJ, cj); maxJ = Math.Max(maxJ, cj);
                    region.Add(c);
                    for (int d = 0; d < 8; d++)
                    {
                        int m = grid.Index(ci + WorldHydrology.DI[d], cj + WorldHydrology.DJ[d]);
                        if (seen[m] == stamp || !candidate[m] || used[m]) continue;
                        seen[m] = stamp;
                        open.Push(heights[m], m, m);
                    }
                }
                if (region.Count < minCells)
                {
                    foreach (int k in region) tried[k] = true;
                    continue;
                }
                BasinLake lake = Shape(grid, region, hard, islandLocations, high + LevelOver);
                if (lake == null)
                {
                    foreach (int k in region) tried[k] = true;
                    continue;
                }
                result.Lakes.Add(lake);
                Burn(grid, lake, burned);
                // Nothing within the spacing, shore to shore, may join another basin.
                int reach = (int)Math.Ceiling(settings.ClampedBasinSpacing / cs);
                float spacing2 = settings.ClampedBasinSpacing * settings.ClampedBasinSpacing;
                HashSet<int> cells = new HashSet<int>(lake.Cells);
                foreach (int k in lake.Cells)
                {
                    used[k] = true;
                    int i = k % width, j = k / width;
                    bool shore = false;
                    for (int d = 0; d < 8 && !shore; d++) shore = !cells.Contains(grid.Index(i + WorldHydrology.DI[d], j + WorldHydrology.DJ[d]));
                    if (!shore) continue;
                    for (int dj = -reach; dj <= reach; dj++)
                    {
                        for (int di = -reach; di <= reach; di++)
                        {
                            if (!grid.InGrid(i + di, j + dj) || (di * di + dj * dj) * cs * cs > spacing2) continue;
                            used[grid.Index(i + di, j + dj)] = true;
                        }
                    }
                }
            }
            result.Burned = grid.WithHeights(burned);
            return result;
        }

        /// <summary>The lake a grown region makes at a level: the enclosed land becomes its islands.
        /// Null where it would enclose hard ground, or no outlet is left on its shore.</summary>
        private static BasinLake Shape(WorldGrid grid, List<int> region, bool[] hard, List<WorldLocation> islandLocations, float level)
        {
            int width = grid.Width;
            float cs = grid.CellSize;
            HashSet<int> water = new HashSet<int>(region);
            int minI = int.MaxValue, minJ = int.MaxValue, maxI = int.MinValue, maxJ = int.MinValue;
            foreach (int k in region)
            {
                minI = Math.Min(minI, k % width); maxI = Math.Max(maxI, k % width);
                minJ = Math.Min(minJ, k / width); maxJ = Math.Max(maxJ, k / width);
            }
            // Land the water does not cover is open when it reaches the box's border without
            // crossing the water; the rest is enclosed.
            int bw = maxI - minI + 3, bd = maxJ - minJ + 3;
            bool[] outside = new bool[bw * bd];
            Queue<int> queue = new Queue<int>();
            for (int b = 0; b < bw * bd; b++)
            {
                int bi = b % bw, bj = b / bw;
                if (bi != 0 && bj != 0 && bi != bw - 1 && bj != bd - 1) continue;
                outside[b] = true;
                queue.Enqueue(b);
            }
            while (queue.Count > 0)
            {
                int b = queue.Dequeue();
                int bi = b % bw, bj = b / bw;
                for (int d = 0; d < 8; d += 2)
                {
                    int ni = bi + WorldHydrology.DI[d], nj = bj + WorldHydrology.DJ[d];
                    if (ni < 0 || nj < 0 || ni >= bw || nj >= bd) continue;
                    int nb = nj * bw + ni;
                    if (outside[nb] || water.Contains(grid.Index(minI - 1 + ni, minJ - 1 + nj))) continue;
                    outside[nb] = true;
                    queue.Enqueue(nb);
                }
            }
            BasinLake lake = new BasinLake { Level = level };
            List<int> islandCells = new List<int>();
            bool[] grouped = new bool[bw * bd];
            for (int b = 0; b < bw * bd; b++)
            {
                int k = grid.Index(minI - 1 + b % bw, minJ - 1 + b / bw);
                if (outside[b] || grouped[b] || water.Contains(k)) continue;
                // One island: the enclosed cells joined to this one.
                List<int> part = new List<int>();
                grouped[b] = true;
                queue.Enqueue(b);
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    int ci = c % bw, cj = c / bw;
                    int kc = grid.Index(minI - 1 + ci, minJ - 1 + cj);
                    if (hard[kc]) return null;
                    part.Add(kc);
                    for (int d = 0; d < 8; d += 2)
                    {
                        int nb = (cj + WorldHydrology.DJ[d]) * bw + ci + WorldHydrology.DI[d];
                        if (grouped[nb] || outside[nb] || water.Contains(grid.Index(minI - 1 + nb % bw, minJ - 1 + nb / bw))) continue;
                        grouped[nb] = true;
                        queue.Enqueue(nb);
                    }
                }
                double sx = 0, sz = 0;
                foreach (int k2 in part) { sx += grid.X(k2 % width); sz += grid.Z(k2 / width); }
                float x = (float)(sx / part.Count), z = (float)(sz / part.Count);
                float radius = 0f;
                foreach (int k2 in part) radius = Math.Max(radius, Float2.Distance(new Float2(x, z), new Float2(grid.X(k2 % width), grid.Z(k2 / width))));
                radius += 0.5f * cs;
                bool natural = true;
                foreach (WorldLocation location in islandLocations)
                    if (Float2.Distance(new Float2(location.X, location.Z), new Float2(x, z)) <= radius + location.Radius) natural = false;
                lake.Islands.Add(new BasinIsland(x, z, radius, natural));
                islandCells.AddRange(part);
            }
            // The outlet is the lowest ground on the open shore; ties go to the smaller index.
            int outlet = -1;
            foreach (int k in region)
            {
                int i = k % width, j = k / width;
                for (int d = 0; d < 8; d++)
                {
                    int ni = i + WorldHydrology.DI[d], nj = j + WorldHydrology.DJ[d];
                    int m = grid.Index(ni, nj);
                    if (water.Contains(m) || !outside[(nj - minJ + 1) * bw + ni - minI + 1] || hard[m]) continue;
                    if (outlet < 0 || grid.Heights[m] < grid.Heights[outlet] || (grid.Heights[m] == grid.Heights[outlet] && m < outlet)) outlet = m;
                }
            }
            if (outlet < 0) return null;
            int[] cells = region.ToArray();
            Array.Sort(cells);
            int[] enclosed = islandCells.ToArray();
            Array.Sort(enclosed);
            lake.Cells = cells;
            lake.IslandCells = enclosed;
            lake.Outlet = outlet;
            return lake;
        }

        /// <summary>Raises the ground round the lake and its islands to the level and freeboard, the
        /// outlet to the level only, so the water can leave by the outlet alone.</summary>
        private static void Burn(WorldGrid grid, BasinLake lake, float[] burned)
        {
            HashSet<int> water = new HashSet<int>(lake.Cells);
            int width = grid.Width;
            foreach (int k in lake.Cells)
            {
                int i = k % width, j = k / width;
                for (int d = 0; d < 8; d++)
                {
                    int m = grid.Index(i + WorldHydrology.DI[d], j + WorldHydrology.DJ[d]);
                    if (water.Contains(m)) continue;
                    float bank = m == lake.Outlet ? lake.Level : lake.Level + Freeboard;
                    burned[m] = Math.Max(burned[m], bank);
                }
            }
        }

        /// <summary>Marks the cells whose centre lies within the radius of a point.</summary>
        private static void Stamp(WorldGrid grid, bool[] mask, float x, float z, float radius)
        {
            if (!(radius > 0f)) return;
            int i0, j0, i1, j1;
            grid.Nearest(x - radius, z - radius, out i0, out j0);
            grid.Nearest(x + radius, z + radius, out i1, out j1);
            i0 = Math.Max(0, i0); j0 = Math.Max(0, j0);
            i1 = Math.Min(grid.Width - 1, i1); j1 = Math.Min(grid.Depth - 1, j1);
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    float dx = grid.X(i) - x, dz = grid.Z(j) - z;
                    if (dx * dx + dz * dz <= radius * radius) mask[grid.Index(i, j)] = true;
                }
            }
        }
    }
}
