/*
 * Supporting types for the river-shaping pass. World gathers the network, grid, height function
 * and settings, and builds keep-out discs from named locations and flagged grid cells. CoarseWater
 * precomputes per-river adjacency, widths, island-arm fork and rejoin lengths, lake bounds and a
 * 32-unit bin index of river segments. RiverWaivers and LakeWaivers turn that adjacency into
 * Waivers, the water a shaped body may touch without it counting as a collision. Raster, Heap,
 * Window and Corridor give a 2-unit lattice, a deterministic priority queue and station, level and
 * width lookups along a river line. ShapedLake and ShapedRiver hold the results.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public enum ShapedBodyKind : byte { Lake, River }

    public sealed partial class RiverShaping
    {
        private sealed partial class BasinJob
        {
            private static readonly float[] MeanderTries = { 1f, 0.6f, 0.35f, 0f, -1f };

            /// <summary>
            /// Builds the waivers for river r, whose shaped course runs from start to end. Lakes it
            /// leaves or enters are waived whole. Rivers it forks from, rejoins or is joined by are
            /// waived inside discs around the junction points. Sibling rivers that share its lake
            /// or trunk are waived near the shared junction.
            /// </summary>
            private Waivers RiverWaivers(NetworkRiver r, ShapedRiver sr, Float2 start, Float2 end)
            {
                Waivers wv = new Waivers();
                CoarseWater water = w.Water;

                // Clearance radius used for siblings: both rivers' full maximum widths plus 24.
                // For example, widths 10 and 6 give 40.
                float Reach(int other)
                {
                    return water.MaxWidth[r.Id] + water.MaxWidth[other] + 24f;
                }

                // Returns the id of whichever of r and other is an island arm branching from the
                // other, or -1 if they are not an arm and trunk pair.
                int Arm(int other)
                {
                    if (r.IsIslandArm && r.SourceRiver == other)
                    {
                        return r.Id;
                    }
                    NetworkRiver o = w.Net.Rivers[other];
                    if (o.IsIslandArm && o.SourceRiver == r.Id)
                    {
                        return other;
                    }
                    return -1;
                }

                // Disc radius at a junction with other. For an ordinary link this is the sum of
                // both widths plus 60. For an arm and trunk pair it is half the summed widths plus
                // the larger of IslandWaiver and the arm's close-run length plus 2. That length is
                // ForkClose or RejoinClose, capped at 40% of the arm length. For example, widths
                // 10 and 6, ForkClose 30 and arm length 50 give close = min(30, 20) = 20, so the
                // radius is 8 + max(IslandWaiver, 22).
                float LinkReach(int other, bool fork)
                {
                    int arm = Arm(other);
                    if (arm < 0)
                    {
                        return water.MaxWidth[r.Id] + water.MaxWidth[other] + 60f;
                    }
                    float close = Math.Min(fork ? water.ForkClose[arm] : water.RejoinClose[arm], 0.4f * w.Net.Rivers[arm].Length);
                    return 0.5f * (water.MaxWidth[r.Id] + water.MaxWidth[other]) + Math.Max(IslandWaiver, close + 2f);
                }

                // Waives siblings that share r's junction. In lake mode (lake >= 0) a sibling
                // qualifies if its source or end is that lake. In trunk mode (lake is -1) it
                // qualifies if its source or end river is trunk. Each qualifying tip within twice
                // the clearance of at adds two discs: one around at and one around the tip. A
                // sibling that both starts and ends there is tested at both tips.
                void Siblings(List<int> candidates, Float2 at, int lake, int trunk)
                {
                    foreach (int id in candidates)
                    {
                        if (id == r.Id)
                        {
                            continue;
                        }
                        NetworkRiver sibling = w.Net.Rivers[id];
                        float reach = Reach(id);
                        bool startsHere = lake >= 0 ? sibling.SourceLake == lake : sibling.SourceRiver == trunk;
                        bool endsHere = lake >= 0 ? sibling.EndLake == lake : sibling.EndRiver == trunk;
                        for (int side = 0; side < 2; side++)
                        {
                            if (side == 0 ? startsHere : endsHere)
                            {
                                // Side 0 checks the sibling's first point, where it starts; side 1
                                // checks its last point, where it ends.
                                Float2 tip = side == 0 ? sibling.Points[0] : sibling.Points[sibling.Count - 1];
                                if (Float2.Distance(tip, at) <= 2f * reach)
                                {
                                    wv.Disc(id, at, reach);
                                    wv.Disc(id, tip, reach);
                                }
                            }
                        }
                    }
                }

                int sourceLake = sr.SourceLake;
                int endLake = sr.EndLake;
                int sourceRiver = sr.SourceRiver;
                int endRiver = sr.EndRiver;
                // A river flowing out of or into a lake is expected to overlap it, so the whole
                // lake is waived rather than a disc.
                if (sourceLake >= 0)
                {
                    wv.Lake(sourceLake);
                }
                if (endLake >= 0)
                {
                    wv.Lake(endLake);
                }
                // The end junction is a rejoin, so fork is false and RejoinClose applies; the
                // source junction uses ForkClose.
                if (endRiver >= 0)
                {
                    wv.Disc(endRiver, end, LinkReach(endRiver, false));
                }
                if (sourceRiver >= 0)
                {
                    wv.Disc(sourceRiver, start, LinkReach(sourceRiver, true));
                }
                // Linking[r.Id] lists the rivers whose EndRiver or SourceRiver is r. Their tips
                // touching r get discs in the same way as r's own junctions.
                foreach (int id in water.Linking[r.Id])
                {
                    NetworkRiver linked = w.Net.Rivers[id];
                    // If this linked river is an island arm of r and r's id is in islandsOff, the
                    // arm is waived along its whole length, not just at its tips.
                    if (Arm(id) == id && islandsOff.Contains(r.Id))
                    {
                        wv.River(id);
                    }
                    if (linked.EndRiver == r.Id)
                    {
                        wv.Disc(id, linked.Points[linked.Count - 1], LinkReach(id, false));
                    }
                    if (linked.SourceRiver == r.Id)
                    {
                        wv.Disc(id, linked.Points[0], LinkReach(id, true));
                    }
                }
                // Sibling checks run after all junction discs. Their discs only add to the same
                // Waivers, so the order does not change the result.
                if (endRiver >= 0)
                {
                    Siblings(water.Linking[endRiver], end, -1, endRiver);
                }
                if (sourceRiver >= 0)
                {
                    Siblings(water.Linking[sourceRiver], start, -1, sourceRiver);
                }
                if (endLake >= 0)
                {
                    Siblings(water.LakeRivers[endLake], end, endLake, -1);
                }
                if (sourceLake >= 0)
                {
                    Siblings(water.LakeRivers[sourceLake], start, sourceLake, -1);
                }
                return wv;
            }

            /// <summary>
            /// A lake shape may overlap every river that starts or ends in it. LakeRivers lists
            /// each such river once, and each is waived whole.
            /// </summary>
            private Waivers LakeWaivers(int lake)
            {
                Waivers waivers = new Waivers();
                foreach (int river in w.Water.LakeRivers[lake])
                {
                    waivers.River(river);
                }
                return waivers;
            }
        }

        /// <summary>
        /// Inputs shared by all basin jobs, plus keep-out discs. A spatial index over the discs,
        /// keyed by 32-unit bins, answers box queries through KeepOutsIn.
        /// </summary>
        private sealed class World
        {
            public readonly RiverNetwork Net;
            public readonly WorldGrid Grid;
            public readonly Func<float, float, float> Height;
            public readonly WorldGenSettings Settings;
            public readonly CoarseWater Water;
            public readonly float Sea;
            public readonly uint Seed;
            public readonly ShapedLake[] ExistingLakes;
            public readonly ShapedRiver[] ExistingRivers;
            public readonly List<KeepOut> KeepOuts = new List<KeepOut>();
            /// <summary>
            /// Each key packs the bin column into the high 32 bits and the bin row into the low 32
            /// bits. Each list holds indices into KeepOuts whose radius plus margin overlaps that
            /// bin.
            /// </summary>
            private readonly Dictionary<long, List<int>> keepBins = new Dictionary<long, List<int>>();

            /// <summary>
            /// Wraps each existing water body as a ShapedLake or ShapedRiver at the same index;
            /// only one of the two arrays is filled per index. It then adds keep-outs for every
            /// location and for grid cells flagged built, water or, when enabled, generated.
            /// </summary>
            public World(RiverNetwork net, WorldGrid grid, Func<float, float, float> height, WorldGenSettings settings)
            {
                Net = net;
                Grid = grid;
                Height = height;
                Settings = settings;
                Sea = grid.SeaLevel;
                // Casting to uint keeps the seed's bits, so a negative grid seed wraps to a large
                // unsigned value.
                Seed = (uint)grid.Seed;
                Water = new CoarseWater(net);
                // With no existing-water data, both arrays are empty and the loop is skipped.
                int bodyCount = grid.Existing?.Bodies.Count ?? 0;
                ExistingLakes = new ShapedLake[bodyCount];
                ExistingRivers = new ShapedRiver[bodyCount];
                for (int i = 0; i < bodyCount; i++)
                {
                    ExistingWater.Body body = grid.Existing.Bodies[i];
                    if (body.IsLake)
                    {
                        // Id -1 and Basin -1 mark bodies that come from existing water rather than
                        // from the network.
                        ExistingLakes[i] = new ShapedLake { Id = -1, Kind = NetworkLakeKind.Overflow, Rim = body.Rim, Level = body.Level, Basin = -1 };
                    }
                    else
                    {
                        ExistingRivers[i] = new ShapedRiver { Id = -1, Knots = body.Knots, HalfWidths = body.KnotHalfWidths, Centreline = body.Centreline, Basin = -1 };
                    }
                }
                // 0.7072 is about half of the square root of 2. A disc of this radius around a
                // cell centre reaches the cell's corners, so it covers the whole cell. For
                // example, a cell size of 10 gives 7.072.
                float cellReach = grid.CellSize * 0.7072f;
                foreach (WorldLocation location in grid.Locations)
                {
                    float margin = settings.LocationMargin;
                    // The spawn location's margin is raised so that radius plus margin reaches at
                    // least SpawnRadius. For example, radius 20, margin 10 and SpawnRadius 100
                    // give margin 80.
                    if (location.Name == settings.SpawnLocationName)
                    {
                        margin = Math.Max(margin, settings.SpawnRadius - location.Radius);
                    }
                    // A negative location radius is clamped to 0. The last argument is -1 here,
                    // whereas water cells pass an existing body index.
                    AddKeepOut(new KeepOut(location.X, location.Z, Math.Max(0f, location.Radius), margin, -1));
                }
                for (int z = 0; z < grid.Depth; z++)
                {
                    for (int x = 0; x < grid.Width; x++)
                    {
                        byte flags = grid.Flags[grid.Index(x, z)];
                        // Flags are tested in priority order: built (bit 2), then water (bit 4),
                        // then generated (bit 1). Each cell adds at most one keep-out.
                        if ((flags & 2) != 0)
                        {
                            // Built cells get 2 units of radius beyond the cell's half-diagonal.
                            AddKeepOut(new KeepOut(grid.X(x), grid.Z(z), cellReach + 2f, settings.BuiltMargin, -1));
                        }
                        else if ((flags & 4) != 0)
                        {
                            // The keep-out for a water cell records the index returned by
                            // Existing.Nearest within the cell's reach. It records -1 when there
                            // is no existing-water data.
                            int existing = grid.Existing != null
                                ? grid.Existing.Nearest(new Float2(grid.X(x), grid.Z(z)), cellReach, out float _, out float _, out Float2 _, out bool _)
                                : -1;
                            AddKeepOut(new KeepOut(grid.X(x), grid.Z(z), cellReach, settings.WaterMargin, existing));
                        }
                        else if (settings.KeepOutOfGenerated && (flags & 1) != 0)
                        {
                            AddKeepOut(new KeepOut(grid.X(x), grid.Z(z), cellReach, settings.GeneratedMargin, -1));
                        }
                    }
                }
            }

            /// <summary>
            /// Appends the keep-out and files its index in every 32-unit bin that its radius plus
            /// Water margin overlaps. For example, X = 40 with reach 10 spans columns floor(30/32)
            /// = 0 to floor(50/32) = 1.
            /// </summary>
            private void AddKeepOut(KeepOut keep)
            {
                int index = KeepOuts.Count;
                KeepOuts.Add(keep);
                float reach = keep.Radius + keep.Water;
                int i0 = (int)Math.Floor((keep.X - reach) / 32f);
                int i1 = (int)Math.Floor((keep.X + reach) / 32f);
                int j0 = (int)Math.Floor((keep.Z - reach) / 32f);
                int j1 = (int)Math.Floor((keep.Z + reach) / 32f);
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        // Casting j to uint zero-extends it, so a negative row does not set the
                        // high bits that hold the column.
                        long key = (long)i << 32 ^ (uint)j;
                        List<int> bin;
                        if (!keepBins.TryGetValue(key, out bin))
                        {
                            keepBins[key] = bin = new List<int>();
                        }
                        bin.Add(index);
                    }
                }
            }

            /// <summary>
            /// Returns the ascending, de-duplicated indices of the keep-outs filed in any bin the
            /// box touches. These are candidates found by bin overlap, so callers still need an
            /// exact distance test.
            /// </summary>
            public List<int> KeepOutsIn(float minX, float minZ, float maxX, float maxZ)
            {
                List<int> found = new List<int>();
                if (KeepOuts.Count == 0)
                {
                    return found;
                }
                int i0 = (int)Math.Floor(minX / 32f);
                int i1 = (int)Math.Floor(maxX / 32f);
                int j0 = (int)Math.Floor(minZ / 32f);
                int j1 = (int)Math.Floor(maxZ / 32f);
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        List<int> bin;
                        if (keepBins.TryGetValue((long)i << 32 ^ (uint)j, out bin))
                        {
                            found.AddRange(bin);
                        }
                    }
                }
                // A keep-out spanning several bins is added once per bin. Sorting and then
                // compacting adjacent equal values keeps one copy of each.
                found.Sort();
                int unique = 0;
                for (int k = 0; k < found.Count; k++)
                {
                    if (unique == 0 || found[unique - 1] != found[k])
                    {
                        found[unique++] = found[k];
                    }
                }
                found.RemoveRange(unique, found.Count - unique);
                return found;
            }

            /// <summary>
            /// Looks up the network's blocked mask at the nearest grid cell and ignores bit 32.
            /// Points outside the grid, or a network with no Blocked array, count as unblocked.
            /// </summary>
            public bool Blocked(float x, float z)
            {
                if (Net.Blocked == null)
                {
                    return false;
                }
                int i, j;
                Grid.Nearest(x, z, out i, out j);
                if (!Grid.InGrid(i, j))
                {
                    return false;
                }
                return (Net.Blocked[Grid.Index(i, j)] & ~32) != 0;
            }

            /// <summary>
            /// Like Blocked, but the mask ~62 also ignores bits 2, 4, 8 and 16, leaving only bit 1
            /// and bits above 32.
            /// </summary>
            public bool BlockedBesideKeepOuts(float x, float z)
            {
                if (Net.Blocked == null)
                {
                    return false;
                }
                int i, j;
                Grid.Nearest(x, z, out i, out j);
                if (!Grid.InGrid(i, j))
                {
                    return false;
                }
                return (Net.Blocked[Grid.Index(i, j)] & ~62) != 0;
            }
        }

        /// <summary>
        /// A lattice with 2-unit spacing, aligned to multiples of 2, that covers the given box
        /// inclusively. For example, minX 3 and maxX 9 give i0 = 1 and i1 = ceil(4.5) = 5, so X0 =
        /// 2 and W = 5, with nodes at 2, 4, 6, 8 and 10.
        /// </summary>
        private sealed class Raster
        {
            public readonly int W;
            public readonly int D;
            public readonly float X0;
            public readonly float Z0;

            public Raster(float minX, float minZ, float maxX, float maxZ)
            {
                int i0 = (int)Math.Floor(minX / 2f);
                int j0 = (int)Math.Floor(minZ / 2f);
                int i1 = (int)Math.Ceiling(maxX / 2f);
                int j1 = (int)Math.Ceiling(maxZ / 2f);
                X0 = i0 * 2f;
                Z0 = j0 * 2f;
                W = Math.Max(1, i1 - i0 + 1);
                D = Math.Max(1, j1 - j0 + 1);
            }

            public int Count { get { return W * D; } }

            public float X(int i) { return X0 + i * 2f; }

            public float Z(int j) { return Z0 + j * 2f; }

            /// <summary>
            /// Cells are row-major: k % W is the column and k / W is the row.
            /// </summary>
            public Float2 Centre(int k)
            {
                return new Float2(X0 + k % W * 2f, Z0 + k / W * 2f);
            }

            /// <summary>
            /// Converts a world box to clamped node index bounds. The low side is floored and the
            /// high side ceiled so that every node inside the box is included.
            /// </summary>
            public void Range(float minX, float minZ, float maxX, float maxZ, out int i0, out int j0, out int i1, out int j1)
            {
                i0 = Math.Max(0, (int)Math.Floor((minX - X0) / 2f));
                j0 = Math.Max(0, (int)Math.Floor((minZ - Z0) / 2f));
                i1 = Math.Min(W - 1, (int)Math.Ceiling((maxX - X0) / 2f));
                j1 = Math.Min(D - 1, (int)Math.Ceiling((maxZ - Z0) / 2f));
            }

            /// <summary>
            /// Rounds to the closest node, adding 0.5 before flooring, and returns its row-major
            /// index, or -1 if it lies off the raster.
            /// </summary>
            public int Nearest(float x, float z)
            {
                int i = (int)Math.Floor((x - X0) / 2f + 0.5f);
                int j = (int)Math.Floor((z - Z0) / 2f + 0.5f);
                if (i < 0 || j < 0 || i >= W || j >= D)
                {
                    return -1;
                }
                return j * W + i;
            }

            /// <summary>
            /// Bilinear interpolation over the cell whose lower-left node is (i, j). It needs the
            /// node to the right and the node above, so points in the last row or column, including
            /// exactly on the last node, return NaN.
            /// </summary>
            public float Sample(float[] v, float x, float z)
            {
                float fx = (x - X0) / 2f;
                float fz = (z - Z0) / 2f;
                int i = (int)Math.Floor(fx);
                int j = (int)Math.Floor(fz);
                if (i < 0 || j < 0 || i >= W - 1 || j >= D - 1)
                {
                    return float.NaN;
                }
                float tx = fx - i;
                float tz = fz - j;
                int k = j * W + i;
                float near = v[k] + (v[k + 1] - v[k]) * tx;
                float far = v[k + W] + (v[k + W + 1] - v[k + W]) * tx;
                return near + (far - near) * tz;
            }

            /// <summary>
            /// Nearest-node lookup that returns outside instead of an index when the point is off
            /// the raster.
            /// </summary>
            public float NearestValue(float[] v, float x, float z, float outside)
            {
                int k = Nearest(x, z);
                if (k < 0)
                {
                    return outside;
                }
                return v[k];
            }
        }

        /// <summary>
        /// Binary min-heap of (key, cell) pairs stored in parallel arrays. Ties on key pop the
        /// smaller cell first, so the order is deterministic. Clear only resets Count and keeps the
        /// grown arrays.
        /// </summary>
        private sealed class Heap
        {
            private float[] keys = new float[256];
            private int[] cells = new int[256];

            public int Count { get; private set; }

            public void Clear()
            {
                Count = 0;
            }

            public void Push(float key, int cell)
            {
                // When full, capacity doubles.
                if (Count == keys.Length)
                {
                    Array.Resize(ref keys, Count * 2);
                    Array.Resize(ref cells, Count * 2);
                }
                // Sift-up: parents larger than the new pair move down one level until the pair's
                // slot is found.
                int at = Count++;
                while (at > 0)
                {
                    int parent = (at - 1) >> 1;
                    if (!Less(key, cell, keys[parent], cells[parent]))
                    {
                        break;
                    }
                    keys[at] = keys[parent];
                    cells[at] = cells[parent];
                    at = parent;
                }
                keys[at] = key;
                cells[at] = cell;
            }

            /// <summary>
            /// Removes and returns the smallest pair, so it requires Count &gt; 0. The last pair is
            /// sifted down from the root into the hole. When the heap becomes empty, the loop exits
            /// at once and the stale write to slot 0 is harmless.
            /// </summary>
            public int Pop(out float key)
            {
                key = keys[0];
                int top = cells[0];
                Count--;
                float lastKey = keys[Count];
                int lastCell = cells[Count];
                int at = 0;
                while (true)
                {
                    int child = 2 * at + 1;
                    if (child >= Count)
                    {
                        break;
                    }
                    // Picks the smaller of the two children, using the same tie rule, before
                    // comparing it with the moving pair.
                    if (child + 1 < Count && Less(keys[child + 1], cells[child + 1], keys[child], cells[child]))
                    {
                        child++;
                    }
                    if (!Less(keys[child], cells[child], lastKey, lastCell))
                    {
                        break;
                    }
                    keys[at] = keys[child];
                    cells[at] = cells[child];
                    at = child;
                }
                keys[at] = lastKey;
                cells[at] = lastCell;
                return top;
            }

            private static bool Less(float ka, int ca, float kb, int cb)
            {
                return ka < kb || ka == kb && ca < cb;
            }
        }

        private sealed class Profile
        {
            public List<Float2> Path;
            public float[] Level;
            public float[] Station;
            public float[] Half;
            public float[] Ground;
            public int Lead;
            public int Trail;

            public int Count { get { return Path.Count; } }
        }

        /// <summary>
        /// One raster patch of a corridor. Near holds each node's distance used to pick windows and
        /// test Half, with infinity meaning the node was not reached. At holds the node's station,
        /// Height the ground height and Clear the clearance compared in CentreOk.
        /// </summary>
        private sealed class Window
        {
            public Raster R;
            public float[] Near;
            public float[] At;
            public float[] Height;
            public float[] Clear;
            public int From;
            public int To;
            public float Half;
        }

        /// <summary>
        /// A river corridor. Line, LineStation, LineHalf and LineLevel are parallel arrays along
        /// the centreline, with LineStation ascending. Windows supply per-node lookups.
        /// </summary>
        private sealed class Corridor
        {
            public float Half;
            public float Reach;
            public float Hmax;
            public Waivers Waivers;
            public float[] Cap;
            public Float2[] Line;
            public float[] LineStation;
            public float[] LineHalf;
            public float[] LineLevel;
            public int LineOffset;
            public float Seep;
            public float[] PathLevel;
            public float SeaStation = float.PositiveInfinity;
            public readonly List<Window> Windows = new List<Window>();

            /// <summary>
            /// Picks, among the windows that contain p, the one whose nearest node has the smallest
            /// Near value. Earlier windows win ties. It returns null with cell -1 when p lies
            /// outside every window.
            /// </summary>
            public Window At(Float2 p, out int cell)
            {
                Window best = null;
                cell = -1;
                float bestNear = float.PositiveInfinity;
                foreach (Window window in Windows)
                {
                    int k = window.R.Nearest(p.X, p.Y);
                    if (k >= 0 && window.Near[k] < bestNear)
                    {
                        bestNear = window.Near[k];
                        best = window;
                        cell = k;
                    }
                }
                return best;
            }

            /// <summary>
            /// Half-width at station s, optionally limited by Cap, which has one entry per 2 units
            /// of station. The index uses Math.Round, which rounds halves to even, so s = 5 reads
            /// Cap[2] and s = 7 reads Cap[4]. The index is clamped to the array.
            /// </summary>
            public float HalfAt(float s)
            {
                float half = Interpolate(LineHalf, s);
                if (Cap == null)
                {
                    return half;
                }
                int k = Math.Max(0, Math.Min(Cap.Length - 1, (int)Math.Round(s / 2f)));
                return Math.Min(half, Cap[k]);
            }

            public float OwnHalfAt(float s)
            {
                return Interpolate(LineHalf, s);
            }

            public float LevelAt(float s)
            {
                return Interpolate(LineLevel, s);
            }

            /// <summary>
            /// Uses PathLevel when it is set, otherwise LineLevel.
            /// </summary>
            public float PathLevelAt(float s)
            {
                return Interpolate(PathLevel ?? LineLevel, s);
            }

            /// <summary>
            /// Piecewise-linear lookup of v at station s, clamped to the end values. The negated
            /// comparison also sends NaN to v[0]. A binary search finds lo and hi with
            /// LineStation[lo] &lt;= s &lt; LineStation[hi]. For example, stations 0, 10 and 30
            /// with values 1, 2 and 4 give s = 20 → t = 0.5 → 3. A zero-length span returns v[lo].
            /// </summary>
            private float Interpolate(float[] v, float s)
            {
                if (!(s > LineStation[0]))
                {
                    return v[0];
                }
                int last = LineStation.Length - 1;
                if (s >= LineStation[last])
                {
                    return v[last];
                }
                int lo = 0;
                int hi = last;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (LineStation[mid] <= s)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                float span = LineStation[hi] - LineStation[lo];
                float t = span > 0f ? (s - LineStation[lo]) / span : 0f;
                return v[lo] + (v[hi] - v[lo]) * t;
            }

            /// <summary>
            /// Uses the window's precomputed station when p lands on a reached node. Otherwise it
            /// falls back to projecting p onto every line segment.
            /// </summary>
            public float StationAt(Float2 p)
            {
                int cell;
                Window window = At(p, out cell);
                if (window == null || float.IsInfinity(window.Near[cell]))
                {
                    return Nearest(p);
                }
                return window.At[cell];
            }

            /// <summary>
            /// Brute-force projection: each segment gives a distance and a parameter t, and the
            /// closest keeps the station interpolated at t. Earlier segments win ties. A line with
            /// fewer than two points returns 0.
            /// </summary>
            private float Nearest(Float2 p)
            {
                float best = float.PositiveInfinity;
                float station = 0f;
                for (int k = 0; k + 1 < Line.Length; k++)
                {
                    float t;
                    float distance = SegmentDistance(p, Line[k], Line[k + 1], out t);
                    if (distance < best)
                    {
                        best = distance;
                        station = LineStation[k] + (LineStation[k + 1] - LineStation[k]) * t;
                    }
                }
                return station;
            }

            public bool CentreOk(Float2 p, float h)
            {
                int cell;
                Window window = At(p, out cell);
                // Requires p to map to a window node that lies within Half of the line and has
                // clearance of at least h plus ClearSlack.
                return window != null && window.Near[cell] <= Half && window.Clear[cell] >= h + ClearSlack;
            }

            /// <summary>
            /// Samples ground from the window At chooses. If that gives NaN because p is on the
            /// window's last row or column, it tries each other window in turn. NaN means no window
            /// could sample p.
            /// </summary>
            public float Ground(Float2 p)
            {
                int cell;
                Window window = At(p, out cell);
                float ground = window != null ? window.R.Sample(window.Height, p.X, p.Y) : float.NaN;
                if (!float.IsNaN(ground) || Windows.Count == 1)
                {
                    return ground;
                }
                foreach (Window other in Windows)
                {
                    if (other != window)
                    {
                        ground = other.R.Sample(other.Height, p.X, p.Y);
                        if (!float.IsNaN(ground))
                        {
                            return ground;
                        }
                    }
                }
                return float.NaN;
            }
        }

        /// <summary>
        /// Neighbours resolved for one river. NaN levels mean the start or end level has not been
        /// set.
        /// </summary>
        private sealed class Links
        {
            public ShapedLake SourceLake;
            public ShapedLake EndLake;
            public ShapedRiver SourceRiver;
            public ShapedRiver EndRiver;
            public bool Sea;
            public float StartLevel = float.NaN;
            public float EndLevel = float.NaN;
        }

        /// <summary>
        /// Coarse, network-wide view of the water, built once from the unshaped network and indexed
        /// by river and lake id. Segments are filed in 32-unit bins for box queries.
        /// </summary>
        private sealed class CoarseWater
        {
            public const float BinSize = 32f;
            public readonly RiverNetwork Net;
            public readonly float[] LakeMinX;
            public readonly float[] LakeMinZ;
            public readonly float[] LakeMaxX;
            public readonly float[] LakeMaxZ;
            /// <summary>
            /// Linking[r] lists the rivers whose EndRiver or SourceRiver is r. A river that both
            /// starts and ends on the same river is listed once.
            /// </summary>
            public readonly List<int>[] Linking;
            public readonly List<int>[] LakeRivers;
            /// <summary>
            /// Largest full width over a river's points; 0 for a river with no points.
            /// </summary>
            public readonly float[] MaxWidth;
            /// <summary>
            /// For island arms only, the straight-line distance from the arm's start or end to the
            /// first point whose banks are at least 8 units from the trunk's. It stays 0 for other
            /// rivers.
            /// </summary>
            public readonly float[] ForkClose;
            public readonly float[] RejoinClose;
            public readonly List<Segment> Segments = new List<Segment>();
            private readonly Dictionary<long, List<int>> bins = new Dictionary<long, List<int>>();

            public CoarseWater(RiverNetwork net)
            {
                Net = net;
                int riverCount = net.Rivers.Count;
                int lakeCount = net.Lakes.Count;
                Linking = new List<int>[riverCount];
                LakeRivers = new List<int>[lakeCount];
                MaxWidth = new float[riverCount];
                for (int i = 0; i < riverCount; i++)
                {
                    Linking[i] = new List<int>();
                }
                for (int i = 0; i < lakeCount; i++)
                {
                    LakeRivers[i] = new List<int>();
                }
                foreach (NetworkRiver river in net.Rivers)
                {
                    if (river.EndRiver >= 0)
                    {
                        Linking[river.EndRiver].Add(river.Id);
                    }
                    // The second check prevents a duplicate entry when a river starts and ends on
                    // the same river; the lake check below does the same for lakes.
                    if (river.SourceRiver >= 0 && river.SourceRiver != river.EndRiver)
                    {
                        Linking[river.SourceRiver].Add(river.Id);
                    }
                    if (river.SourceLake >= 0)
                    {
                        LakeRivers[river.SourceLake].Add(river.Id);
                    }
                    if (river.EndLake >= 0 && river.EndLake != river.SourceLake)
                    {
                        LakeRivers[river.EndLake].Add(river.Id);
                    }
                    float widest = 0f;
                    for (int k = 0; k < river.Count; k++)
                    {
                        widest = Math.Max(widest, river.Width[k]);
                    }
                    MaxWidth[river.Id] = widest;
                    for (int k = 0; k + 1 < river.Count; k++)
                    {
                        int index = Segments.Count;
                        // Each segment stores half-widths, so the bin padding and later distance
                        // tests work from the centreline outwards.
                        Segment segment = new Segment(river.Id, river.Points[k], river.Points[k + 1], river.Width[k] * 0.5f, river.Width[k + 1] * 0.5f);
                        Segments.Add(segment);
                        // The segment's bounding box is padded by its larger half-width, so every
                        // bin its banks can reach lists it.
                        float pad = Math.Max(segment.HA, segment.HB);
                        int i0 = Bin(Math.Min(segment.A.X, segment.B.X) - pad);
                        int i1 = Bin(Math.Max(segment.A.X, segment.B.X) + pad);
                        int j0 = Bin(Math.Min(segment.A.Y, segment.B.Y) - pad);
                        int j1 = Bin(Math.Max(segment.A.Y, segment.B.Y) + pad);
                        for (int j = j0; j <= j1; j++)
                        {
                            for (int i = i0; i <= i1; i++)
                            {
                                long key = Key(i, j);
                                List<int> bin;
                                if (!bins.TryGetValue(key, out bin))
                                {
                                    bins[key] = bin = new List<int>();
                                }
                                bin.Add(index);
                            }
                        }
                    }
                }
                ForkClose = new float[riverCount];
                RejoinClose = new float[riverCount];
                foreach (NetworkRiver arm in net.Rivers)
                {
                    if (arm.IsIslandArm && arm.Count >= 2)
                    {
                        // An island arm's SourceRiver is its trunk, so that index is read without
                        // a range check.
                        NetworkRiver trunk = net.Rivers[arm.SourceRiver];

                        // Bank-to-bank gap at arm point k: the distance to the nearest trunk
                        // segment, minus the trunk half-width interpolated at the projection,
                        // minus the arm half-width. A negative value means the two overlap.
                        float Gap(int k)
                        {
                            float nearest = float.PositiveInfinity;
                            for (int s = 0; s + 1 < trunk.Count; s++)
                            {
                                float t;
                                float edge = SegmentDistance(arm.Points[k], trunk.Points[s], trunk.Points[s + 1], out t)
                                    - 0.5f * (trunk.Width[s] + (trunk.Width[s + 1] - trunk.Width[s]) * t);
                                nearest = Math.Min(nearest, edge);
                            }
                            return nearest - 0.5f * arm.Width[k];
                        }

                        // Walks inward from the second point while the gap stays under 8, stopping
                        // at the second-to-last point at most. For example, gaps of 3 and 6 at
                        // points 1 and 2 and 12 at point 3 give fork = 3.
                        int fork = 1;
                        while (fork < arm.Count - 1 && Gap(fork) < 8f)
                        {
                            fork++;
                        }
                        ForkClose[arm.Id] = Float2.Distance(arm.Points[0], arm.Points[fork]);
                        // The same walk runs backwards from the second-to-last point toward the
                        // start for the rejoin end.
                        int rejoin = arm.Count - 2;
                        while (rejoin > 0 && Gap(rejoin) < 8f)
                        {
                            rejoin--;
                        }
                        RejoinClose[arm.Id] = Float2.Distance(arm.Points[arm.Count - 1], arm.Points[rejoin]);
                    }
                }
                LakeMinX = new float[lakeCount];
                LakeMinZ = new float[lakeCount];
                LakeMaxX = new float[lakeCount];
                LakeMaxZ = new float[lakeCount];
                // Axis-aligned bounds of each lake rim. An empty rim leaves +infinity minimums and
                // -infinity maximums, so no box overlaps it.
                for (int l = 0; l < lakeCount; l++)
                {
                    float minX = float.PositiveInfinity;
                    float minZ = float.PositiveInfinity;
                    float maxX = float.NegativeInfinity;
                    float maxZ = float.NegativeInfinity;
                    foreach (Float2 p in net.Lakes[l].Rim)
                    {
                        minX = Math.Min(minX, p.X);
                        minZ = Math.Min(minZ, p.Y);
                        maxX = Math.Max(maxX, p.X);
                        maxZ = Math.Max(maxZ, p.Y);
                    }
                    LakeMinX[l] = minX;
                    LakeMinZ[l] = minZ;
                    LakeMaxX[l] = maxX;
                    LakeMaxZ[l] = maxZ;
                }
            }

            private static int Bin(float v)
            {
                return (int)Math.Floor(v / BinSize);
            }

            private static long Key(int i, int j)
            {
                return (long)i << 32 ^ (uint)j;
            }

            /// <summary>
            /// Returns ascending, unique indices into Segments from every bin the box touches. As
            /// with keep-outs, this is a candidate set that still needs an exact distance test.
            /// </summary>
            public List<int> SegmentsIn(float minX, float minZ, float maxX, float maxZ)
            {
                List<int> found = new List<int>();
                int i0 = Bin(minX);
                int i1 = Bin(maxX);
                int j0 = Bin(minZ);
                int j1 = Bin(maxZ);
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        List<int> bin;
                        if (bins.TryGetValue(Key(i, j), out bin))
                        {
                            found.AddRange(bin);
                        }
                    }
                }
                found.Sort();
                int unique = 0;
                for (int k = 0; k < found.Count; k++)
                {
                    if (unique == 0 || found[unique - 1] != found[k])
                    {
                        found[unique++] = found[k];
                    }
                }
                found.RemoveRange(unique, found.Count - unique);
                return found;
            }

            /// <summary>
            /// One centreline piece of a river from A to B, with HA and HB the half-widths at each
            /// end.
            /// </summary>
            public readonly struct Segment
            {
                public readonly int River;
                public readonly Float2 A;
                public readonly Float2 B;
                public readonly float HA;
                public readonly float HB;

                public Segment(int river, Float2 a, Float2 b, float ha, float hb)
                {
                    River = river;
                    A = a;
                    B = b;
                    HA = ha;
                    HB = hb;
                }
            }
        }

        /// <summary>
        /// Exemptions used when checking overlap with other water. They come in three forms: whole
        /// lakes, whole rivers, and discs along a river inside which that river may be touched.
        /// </summary>
        private sealed class Waivers
        {
            private readonly HashSet<int> lakes = new HashSet<int>();
            private readonly HashSet<int> rivers = new HashSet<int>();
            private readonly Dictionary<int, List<KeyValuePair<Float2, float>>> discs = new Dictionary<int, List<KeyValuePair<Float2, float>>>();

            public void Lake(int lake)
            {
                lakes.Add(lake);
            }

            public void River(int river)
            {
                rivers.Add(river);
            }

            /// <summary>
            /// Discs accumulate per river, and duplicates are kept.
            /// </summary>
            public void Disc(int river, Float2 centre, float radius)
            {
                List<KeyValuePair<Float2, float>> list;
                if (!discs.TryGetValue(river, out list))
                {
                    discs[river] = list = new List<KeyValuePair<Float2, float>>();
                }
                list.Add(new KeyValuePair<Float2, float>(centre, radius));
            }

            public bool WholeLake(int lake)
            {
                return lakes.Contains(lake);
            }

            public bool WholeRiver(int river)
            {
                return rivers.Contains(river);
            }

            /// <summary>
            /// Returns null, not an empty list, when the river has no discs; InDiscs accepts that
            /// null.
            /// </summary>
            public List<KeyValuePair<Float2, float>> DiscsOf(int river)
            {
                List<KeyValuePair<Float2, float>> list;
                if (!discs.TryGetValue(river, out list))
                {
                    return null;
                }
                return list;
            }

            /// <summary>
            /// Disc boundaries are inclusive; squared distances avoid a square root.
            /// </summary>
            public static bool InDiscs(List<KeyValuePair<Float2, float>> list, Float2 q)
            {
                if (list == null)
                {
                    return false;
                }
                foreach (KeyValuePair<Float2, float> disc in list)
                {
                    if (Float2.DistanceSquared(q, disc.Key) <= disc.Value * disc.Value)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A whole-river waiver wins; otherwise q must fall inside one of that river's discs.
            /// Lake waivers are not consulted here, only through WholeLake.
            /// </summary>
            public bool At(int river, Float2 q)
            {
                if (rivers.Contains(river))
                {
                    return true;
                }
                List<KeyValuePair<Float2, float>> list;
                if (!discs.TryGetValue(river, out list))
                {
                    return false;
                }
                foreach (KeyValuePair<Float2, float> disc in list)
                {
                    if (Float2.DistanceSquared(q, disc.Key) <= disc.Value * disc.Value)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Identifies a shaped result by kind and index; ToString gives, for example, "river 3".
    /// </summary>
    public readonly struct ShapedBody
    {
        public readonly ShapedBodyKind Kind;
        public readonly int Index;

        public ShapedBody(ShapedBodyKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public override string ToString()
        {
            return (Kind == ShapedBodyKind.Lake ? "lake " : "river ") + Index.ToString();
        }
    }

    /// <summary>
    /// Result for one lake. Bodies wrapped from existing water have Id and Basin set to -1.
    /// CarveKeepOuts defaults to an empty array rather than null.
    /// </summary>
    public sealed class ShapedLake
    {
        public int Id { get; internal set; }
        public NetworkLakeKind Kind { get; internal set; }
        public Float2[] Rim { get; internal set; }
        public float Level { get; internal set; }
        public int Basin { get; internal set; }
        public bool Fallback { get; internal set; }
        public bool Dropped { get; internal set; }
        public CarveKeepOut[] CarveKeepOuts { get; internal set; } = Array.Empty<CarveKeepOut>();
        public float DamLength { get; internal set; }
    }

    /// <summary>
    /// Result for one river. The link ids default to -1, meaning no link, and Sinuosity defaults to
    /// 1. FlowScale stays null unless it is assigned.
    /// </summary>
    public sealed class ShapedRiver
    {
        public int Id { get; internal set; }
        public Float3[] Knots { get; internal set; }
        public float[] HalfWidths { get; internal set; }
        public int SourceLake { get; internal set; } = -1;
        public int EndLake { get; internal set; } = -1;
        public int SourceRiver { get; internal set; } = -1;
        public int EndRiver { get; internal set; } = -1;
        public int SourceExisting { get; internal set; } = -1;
        public int EndExisting { get; internal set; } = -1;
        public float? FlowScale { get; internal set; }
        internal Float2 SourceExistingAt { get; set; }
        internal Float2 EndExistingAt { get; set; }
        public float[] GatheredWater { get; internal set; }
        public int[] Falls { get; internal set; }
        public NetworkSource Source { get; internal set; }
        public NetworkEnd End { get; internal set; }
        public int Basin { get; internal set; }
        public Float3[] Centreline { get; internal set; }
        public bool PathFallback { get; internal set; }
        public string Note { get; internal set; }
        public bool KeptOut { get; internal set; }
        internal ShapedLake DugPond { get; set; }
        internal float EndHalf { get; set; }
        public float Sinuosity { get; internal set; } = 1f;
        public CarveKeepOut[] CarveKeepOuts { get; internal set; } = Array.Empty<CarveKeepOut>();
    }
}
