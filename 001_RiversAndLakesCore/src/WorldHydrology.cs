using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core {
    /// <summary>Region-scale hydrology derived from a coarse <see cref="WorldGrid"/>:
    /// routed drainage, filled surfaces, basins, outlets and lake depressions.</summary>
    /// <remarks>
    /// Depressions are filled by a priority flood, every land cell is routed by
    /// steepest descent over the filled surface, and flat interiors are routed
    /// afterwards back toward the cells bordering them.
    /// <para>
    /// Tie-breaks (the priority heap, the slope split, flat order) are fixed-order
    /// and hash-based, so the same grid always gives the same result.
    /// </para></remarks>
    public sealed class WorldHydrology {
        /// <summary>Receiver value of a classified sea cell.</summary>
        public const sbyte NoDirection = -1;
        /// <summary>Receiver code of a sink on the grid edge: its flow leaves the
        /// modelled region.</summary>
        public const sbyte OffGrid = 8;

        /// <summary>Eight-neighbour column offsets by direction code; even codes are
        /// cardinals, odd codes diagonals.</summary>
        public static readonly int[] DI = { 1, 1, 0, -1, -1, -1, 0, 1 };
        /// <summary>Row offsets matching <see cref="DI"/>.</summary>
        public static readonly int[] DJ = { 0, 1, 1, 1, 0, -1, -1, -1 };

        /// <summary>
        /// Distance between diagonal neighbours is CellSize times this, used to turn a diagonal
        /// drop into a slope.
        /// </summary>
        private static readonly float Sqrt2 = (float)Math.Sqrt(2.0);
        /// <summary>
        /// Flat-index step to each neighbour by direction code. On its own it wraps across rows at
        /// the left and right edges, so every use is either bounds-checked first or limited to
        /// cells off the grid edge.
        /// </summary>
        private readonly int[] neighbourOffset = new int[8];

        /// <summary>The grid this was computed from.</summary>
        public WorldGrid Grid { get; }
        /// <summary>Grid columns.</summary>
        public int Width { get; }
        /// <summary>Grid rows.</summary>
        public int Depth { get; }
        /// <summary>Cell edge in metres, stamped from the grid.</summary>
        public float CellSize { get; }
        /// <summary>The datum height samples are measured from.</summary>
        public float SeaLevel { get; }
        /// <summary>Grid samples with a finite height above <see cref="SeaLevel"/>.</summary>
        public readonly bool[] Land;
        /// <summary>The surface water routes over: terrain depressions raised to
        /// their spill level, sea clamped to sea level. Used for routing, basins
        /// and depressions; the lake surface is the separate <see cref="Level"/>.</summary>
        public readonly float[] Filled;
        /// <summary>Lake surface per sample: <see cref="Filled"/> copied, lowered by
        /// <see cref="Divert"/> and <see cref="RunningLevels"/>.</summary>
        public readonly float[] Level;
        /// <summary>Steepest-descent receiver per land sample: a
        /// <see cref="DirectionTo">direction code</see>, <see cref="NoDirection"/>
        /// at sea or where unrouted, or <see cref="OffGrid"/> at a sink on the grid edge.</summary>
        public readonly sbyte[] Direction;
        /// <summary>Per-sample runoff budget in square metres: cell area times the
        /// runoff weight of its biome, zero where runoff is zero or the sample is sea.</summary>
        public readonly float[] Weight;
        /// <summary>Square metres of runoff flowing through each sample: <see cref="Weight"/>
        /// plus everything flowing into it.</summary>
        public readonly double[] Accumulation;
        /// <summary>Land samples in topological order of the routed graph: every
        /// sample comes before its receiver.</summary>
        public readonly int[] Order;
        /// <summary>Outlet index of each sample's terminal receiver:
        /// <see cref="Outlets"/> order, -1 at sea.</summary>
        public readonly int[] Basin;
        /// <summary>Lake-depression id per land sample, -1 where unflooded or at sea.</summary>
        public readonly int[] DepressionOf;

        /// <summary>Every basin's outlet sample, in ascending index order.</summary>
        public int[] Outlets { get; private set; }
        /// <summary>Lake depressions, filled while computing.</summary>
        public List<WorldDepression> Depressions { get; } = new List<WorldDepression>();
        /// <summary>Flat samples the flat routing could not reach.</summary>
        public int UnroutedFlats { get; private set; }

        /// <summary>Cell count; valid indices are [0, <see cref="Count"/>).</summary>
        public int Count => Width * Depth;

        private WorldHydrology(WorldGrid grid) {
            Grid = grid;
            Width = grid.Width;
            Depth = grid.Depth;
            CellSize = grid.CellSize;
            SeaLevel = grid.SeaLevel;
            int n = grid.Count;
            Land = new bool[n];
            Filled = new float[n];
            Level = new float[n];
            Direction = new sbyte[n];
            Weight = new float[n];
            Accumulation = new double[n];
            Basin = new int[n];
            DepressionOf = new int[n];
            for (int d = 0; d < 8; d++) neighbourOffset[d] = DJ[d] * Width + DI[d];
            // Land has to be classified before Order is allocated, because Order holds exactly one
            // slot per land sample.
            int land = ClassifyLand(grid);
            Order = new int[land];
            Outlets = Array.Empty<int>();
        }

        /// <summary>Computes the full routed hydrology of a world grid.</summary>
        public static WorldHydrology Compute(WorldGrid grid, WorldGenSettings settings) {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            // A null settings object falls back to the defaults.
            if (settings == null) settings = new WorldGenSettings();
            var w = new WorldHydrology(grid);
            // Order matters: routing reads the flooded surface, flat routing needs the flats left
            // by slope routing, accumulation and basins walk Order, and Level starts as a copy of
            // the final Filled.
            w.FillWeights(settings);
            w.PriorityFlood();
            bool[] flat = w.RouteSlopes();
            w.RouteFlats(flat);
            w.TopologicalOrder();
            w.Accumulate();
            w.Outlets = w.LabelBasins();
            w.LabelDepressions();
            Array.Copy(w.Filled, w.Level, w.Count);
            return w;
        }

        /// <summary>Splices a breach into the routing: <paramref name="from"/> flows into
        /// the first cell of <paramref name="path"/>, each path cell into the next, and
        /// the last into <paramref name="to"/>; every path cell's level is lowered to
        /// <paramref name="level"/> where that is lower. Order, accumulation and basins
        /// are stale afterwards; call <see cref="Reroute"/>.</summary>
        internal void Divert(int from, IReadOnlyList<int> path, int to, float level) {
            int prev = from;
            // The extra pass when i equals path.Count links the last path cell (or from itself,
            // when path is empty) into to. The level of to is never lowered. A non-adjacent step
            // throws from DirectionTo after the earlier receivers have already been rewritten.
            for (int i = 0; i <= path.Count; i++) {
                int cell = i < path.Count ? path[i] : to;
                Direction[prev] = (sbyte)DirectionTo(prev, cell);
                if (i < path.Count) Level[cell] = Math.Min(Level[cell], level);
                prev = cell;
            }
        }

        /// <summary>Recomputes every field derived from routing, after
        /// <see cref="Divert"/>: order and accumulation from the receivers, the
        /// basins the outlets bound. Depressions are left alone.</summary>
        internal void Reroute() {
            TopologicalOrder();
            Accumulate();
            // LabelBasins only fills samples still at -1, so stale labels would otherwise survive
            // the reroute.
            for (int k = 0; k < Count; k++) Basin[k] = -1;
            Outlets = LabelBasins();
        }

        /// <summary>Walks <see cref="Order"/> and lowers each land receiver's level to
        /// its upstream sample's level where that is lower.</summary>
        internal void RunningLevels() {
            // Order puts every sample before its receiver, so one pass carries a lowering all the
            // way downstream. Levels 5, 7, 6 along a chain become 5, 5, 5.
            foreach (int k in Order) {
                int to = Receiver(k);
                if (to < 0 || !Land[to]) continue;
                if (Level[k] < Level[to]) Level[to] = Level[k];
            }
        }

        /// <summary>Direction code from a cell to an adjacent cell; throws if they are
        /// not neighbours.</summary>
        internal int DirectionTo(int cell, int next) {
            // Adjacency is tested by column and row, not by index difference. The last column of
            // one row and the first column of the next are never reported as neighbours.
            int di = next % Width - cell % Width;
            int dj = next / Width - cell / Width;
            for (int d = 0; d < 8; d++) if (DI[d] == di && DJ[d] == dj) return d;
            throw new ArgumentException("not a neighbour", nameof(next));
        }

        /// <summary>The sample a sample flows into, or -1 where it has no
        /// receiver on the grid.</summary>
        public int Receiver(int cell) {
            int d = Direction[cell];
            // OffGrid (8) and NoDirection both give -1 here.
            return d >= 0 && d < 8 ? cell + neighbourOffset[d] : NoDirection;
        }

        /// <summary>The neighbour of a sample in a direction code, or -1 off the grid.</summary>
        public int Neighbour(int cell, int d) {
            int i = cell % Width + DI[d], j = cell / Width + DJ[d];
            return i < 0 || j < 0 || i >= Width || j >= Depth ? -1 : cell + neighbourOffset[d];
        }

        /// <summary>True for a land sample whose flow leaves the land: its receiver is
        /// sea, off the grid, or missing.</summary>
        public bool IsOutlet(int cell) {
            if (!Land[cell]) return false;
            int to = Receiver(cell);
            // An unrouted flat has no receiver, so it counts as an outlet and heads its own basin.
            return to < 0 || !Land[to];
        }

        /// <summary>The height of a sample: raw height for land, the clamped
        /// <see cref="Filled"/> value for sea.</summary>
        public float Height(int cell) {
            float h = Grid.Heights[cell];
            return Land[cell] ? h : Filled[cell];
        }

        /// <summary>Deterministic 32-bit hash of a cell id and a seed.</summary>
        public static uint Permute(uint cell, uint seed) {
            // Multiplication binds tighter than xor, so the seed is scaled before the cell is
            // mixed in. Likewise each shift happens before its xor.
            uint z = cell ^ seed * 0x9E3779B9u;
            z = (z ^ z >> 16) * 0x7FEB352Du;
            z = (z ^ z >> 15) * 0x846CA68Bu;
            return z ^ z >> 16;
        }

        /// <summary>Filled surface of a grid alone.</summary>
        internal static float[] FilledOf(WorldGrid grid) {
            // Only the constructor's land classification and the flood run here, so Direction,
            // Order and the other routing fields stay unset.
            var w = new WorldHydrology(grid);
            w.PriorityFlood();
            return w.Filled;
        }

        /// <summary>Land test: finite and above the sea level.</summary>
        internal static bool IsLand(float v, float sea) => !float.IsNaN(v) && !float.IsInfinity(v) && v > sea;

        int ClassifyLand(WorldGrid grid) {
            int land = 0;
            for (int j = 0; j < Depth; j++) {
                for (int i = 0; i < Width; i++) {
                    int k = j * Width + i;
                    float h = grid.Heights[k];
                    bool isLand = IsLand(h, SeaLevel);
                    Land[k] = isLand;
                    // Heights that are NaN or positive infinity become SeaLevel. Other sea
                    // heights, at or below the datum, are kept, so a sea sample's Filled never
                    // exceeds SeaLevel.
                    Filled[k] = isLand ? h
                        : (float.IsNaN(h) || h > SeaLevel ? SeaLevel : h);
                    Direction[k] = NoDirection;
                    Basin[k] = -1;
                    DepressionOf[k] = -1;
                    if (isLand) land++;
                }
            }
            return land;
        }

        void FillWeights(WorldGenSettings settings) {
            float area = CellSize * CellSize;
            // Runoff is looked up again only when the biome code changes from the previous land
            // sample.
            uint last = uint.MaxValue;
            float runoff = 0f;
            for (int k = 0; k < Count; k++) {
                if (!Land[k]) continue;
                uint code = Grid.Biomes[k];
                if (code != last) {
                    last = code;
                    var water = settings.WaterOf((WorldBiome)code);
                    // Dry biomes and negative runoff both give zero weight.
                    runoff = water.Dry ? 0f : Math.Max(0f, water.Runoff);
                }
                Weight[k] = area * runoff;
            }
        }

        bool OnEdge(int k) {
            int i = k % Width, j = k / Width;
            return i == 0 || j == 0 || i == Width - 1 || j == Depth - 1;
        }

        // --- priority flood --------------------------------------------------

        void PriorityFlood() {
            int n = Count;
            var closed = new bool[n];
            var heap = new CellHeap(1024);
            // Each land sample is closed before it is enqueued and sea is closed from the start,
            // so at most one entry per land sample is ever written.
            int[] wave = new int[Order.Length + 1]; // FIFO queue of raised cells
            int head = 0, tail = 0;

            // Seed the outlets: land cells on the grid edge and land cells with a
            // sea neighbour.
            for (int k = 0; k < n; k++) {
                // Closing the sea up front means the flood never raises a sea sample.
                if (!Land[k]) { closed[k] = true; continue; }
                bool edge = OnEdge(k);
                // A sample off the grid edge has all eight neighbours on the grid, so the
                // unchecked offsets stay in range.
                if (!edge) {
                    for (int d = 0; d < 8; d++) {
                        if (!Land[k + neighbourOffset[d]]) { edge = true; break; }
                    }
                }
                if (edge) {
                    closed[k] = true;
                    // The cell index is the tie-break, so samples of equal height pop in index
                    // order.
                    heap.Push(Filled[k], k, k);
                }
            }

            while (head < tail || heap.Count > 0) {
                // Raised cells are drained before the heap.
                int cell;
                // Raised cells sit at the level just popped, which is no higher than anything
                // still in the heap, so draining them first keeps cells leaving in non-decreasing
                // level.
                if (head < tail) cell = wave[head++];
                else cell = heap.Pop();
                float key = Filled[cell];
                int i = cell % Width, j = cell / Width;
                for (int d = 0; d < 8; d++) {
                    int di = i + DI[d], dj = j + DJ[d];
                    if (di < 0 || dj < 0 || di >= Width || dj >= Depth) continue;
                    int nb = cell + neighbourOffset[d];
                    if (closed[nb]) continue;
                    closed[nb] = true;
                    // Equal-height neighbours also take this branch, so a plateau is swept at its
                    // own level without passing through the heap.
                    if (Filled[nb] <= key) {
                        // A pit: raised to the spill level.
                        Filled[nb] = key;
                        wave[tail++] = nb;
                    } else {
                        heap.Push(Filled[nb], nb, nb);
                    }
                }
            }
        }

        /// <summary>Steepest descent over <see cref="Filled"/>: each cardinal and its
        /// adjoining diagonals form a facet whose slope and split fraction pick two
        /// candidate codes, a seeded hash weighted by the split chooses between them;
        /// failing that, the steepest lower neighbour of all eight. Edge sinks leave
        /// the grid; the remaining cells are returned as flats.</summary>
        bool[] RouteSlopes() {
            var flat = new bool[Count];
            float diag = CellSize * Sqrt2;
            uint seed = (uint)Grid.Seed;

            for (int k = 0; k < Count; k++) {
                if (!Land[k]) continue;
                float best = Filled[k];
                int i = k % Width, j = k / Width;

                int primary = NoDirection, secondary = NoDirection;
                float slope = 0f, secondFrac = 0f;
                // Each cardinal d forms two facets, one with each adjoining diagonal; the & 7
                // wraps d - 1 from 0 to 7.
                for (int d = 0; d < 8; d += 2) {
                    int di = i + DI[d], dj = j + DJ[d];
                    if (di < 0 || dj < 0 || di >= Width || dj >= Depth) continue;
                    float df = Filled[k + neighbourOffset[d]];
                    for (int s = -1; s <= 1; s += 2) {
                        int code = (d + s) & 7;
                        int ii = i + DI[code], jj = j + DJ[code];
                        if (ii < 0 || jj < 0 || ii >= Width || jj >= Depth) continue;
                        float dd = Filled[k + neighbourOffset[code]];
                        float along = (best - df) / CellSize;
                        float across = (df - dd) / CellSize;
                        float total, frac;
                        // A diagonal no lower than the cardinal gives straight cardinal flow. A
                        // cross slope at least as large as the along slope points past the
                        // diagonal and is clamped onto it. Otherwise the two slopes combine.
                        // Example, with CellSize 1: best 10, df 8, dd 7 gives along 2, across 1,
                        // total about 2.236 and frac 0.5.
                        if (across <= 0f) {
                            total = along;
                            frac = 0f;
                        } else if (across >= along) {
                            total = (best - dd) / diag;
                            frac = 1f;
                        } else {
                            total = (float)Math.Sqrt(along * along + across * across);
                            frac = across / along;
                        }
                        // Strictly greater, so the first facet in code order keeps a tie and a
                        // slope of zero or less is never chosen.
                        if (total > slope) {
                            slope = total;
                            primary = d;
                            secondary = code;
                            secondFrac = frac;
                        }
                    }
                }
                int to = NoDirection;
                if (primary >= 0) {
                    // A seeded coin weighted by the split picks between the two candidates.
                    int pick = (Permute((uint)k, seed) >> 8) * (1f / 16777216f) < secondFrac ? secondary : primary,
                        other = pick == secondary ? primary : secondary;
                    // Only a strictly lower candidate is taken; if the picked one is not lower,
                    // the other is tried.
                    if (Filled[k + neighbourOffset[pick]] < best) to = pick;
                    else if (Filled[k + neighbourOffset[other]] < best) to = other;
                }
                // The drop is divided by the true distance, and on equal drops the lower code
                // wins.
                if (to == NoDirection) {
                    float terrain = 0f;
                    for (int d = 0; d < 8; d++) {
                        int di = i + DI[d], dj = j + DJ[d];
                        if (di < 0 || dj < 0 || di >= Width || dj >= Depth) continue;
                        float h = Filled[k + neighbourOffset[d]];
                        if (h >= best) continue;
                        float drop = (best - h) / ((d & 1) == 0 ? CellSize : diag);
                        if (drop > terrain) { terrain = drop; to = d; }
                    }
                }
                // After flooding, an interior sample with no lower neighbour can only sit on a
                // plateau. Land next to sea always has a lower neighbour, because land is above
                // SeaLevel and sea Filled is not.
                if (to != NoDirection) Direction[k] = (sbyte)to;
                else if (OnEdge(k)) Direction[k] = OffGrid;
                else flat[k] = true;
            }
            return flat;
        }

        /// <summary>Routes flats: a breadth-first distance from higher ground across
        /// each flat, then a walk outward from the routed cells bordering it, lowest
        /// terrain first, each flat cell pointing back at the cell that reached it.</summary>
        void RouteFlats(bool[] flat) {
            int n = Count, head = 0;
            var dist = new int[n];
            var wave = new List<int>();
            for (int k = 0; k < n; k++) {
                if (!flat[k]) continue;
                // -1 marks a flat not reached from higher ground. Flats touching a higher land
                // neighbour start the breadth-first search at 0.
                dist[k] = -1;
                float level = Filled[k];
                for (int d = 0; d < 8; d++) {
                    int nb = Neighbour(k, d);
                    if (nb < 0 || !Land[nb] || Filled[nb] <= level) continue;
                    dist[k] = 0;
                    wave.Add(k);
                    break;
                }
            }
            // Nothing to route.
            if (wave.Count == 0 && !AnyFlat(flat)) return;
            while (head < wave.Count) {
                int k = wave[head++];
                for (int d = 0; d < 8; d++) {
                    int nb = Neighbour(k, d);
                    // The search only crosses samples at exactly the same filled level.
                    if (nb < 0 || !flat[nb] || dist[nb] >= 0 || Filled[nb] != Filled[k]) continue;
                    dist[nb] = dist[k] + 1;
                    wave.Add(nb);
                }
            }

            // Seed with the routed land cells bordering a flat at their level.
            uint seed = (uint)Grid.Seed;
            var rough = new CellHeap(1024);
            var done = new bool[n];
            for (int k = 0; k < n; k++) {
                // Seeds are routed land samples at the flat's level. Their tie has no high bits,
                // so on equal terrain they pop before any flat sample.
                if (!Land[k] || flat[k]) continue;
                float level = Filled[k];
                for (int d = 0; d < 8; d++) {
                    int nb = Neighbour(k, d);
                    if (nb < 0 || !flat[nb] || Filled[nb] != level) continue;
                    rough.Push(Grid.Heights[k], Permute((uint)k, seed), k);
                    break;
                }
            }
            while (rough.Count > 0) {
                int k = rough.Pop();
                float level = Filled[k];
                int i = k % Width, j = k / Width;
                for (int d = 0; d < 8; d++) {
                    int di = i + DI[d], dj = j + DJ[d];
                    if (di < 0 || dj < 0 || di >= Width || dj >= Depth) continue;
                    int nb = k + neighbourOffset[d];
                    // Done makes each flat take its receiver once, from the first sample that
                    // reaches it.
                    if (!flat[nb] || done[nb] || Filled[nb] != level) continue;
                    done[nb] = true;
                    // (d + 4) & 7 reverses the step. Each flat points at a routed seed or at a
                    // flat assigned earlier, so the chains end on routed cells without cycles.
                    Direction[nb] = (sbyte)(d + 4 & 7); // back to the cell touched from
                    // On equal terrain, cells farther from higher ground pop first.
                    long tieBreak = dist[nb] < 0 ? 1L << 30 : Math.Max(0L, (1L << 30) - dist[nb]);
                    rough.Push(Grid.Heights[nb], tieBreak << 32 | Permute((uint)nb, seed), nb);
                }
            }
            // Flats the walk never reached stay unrouted.
            int skipped = 0;
            // Unreached flats keep NoDirection.
            for (int k = 0; k < n; k++) if (flat[k] && !done[k]) skipped++;
            UnroutedFlats = skipped;
        }

        static bool AnyFlat(bool[] flat) {
            foreach (bool f in flat) if (f) return true;
            return false;
        }

        // --- topological order and accumulation ------------------------------

        /// <summary>Kahn over the routed graph; sources arrive in ascending index order.</summary>
        void TopologicalOrder() {
            int n = Count;
            var indegree = new int[n];
            for (int k = 0; k < n; k++) {
                if (!Land[k]) continue;
                int to = Receiver(k);
                if (to >= 0 && Land[to]) indegree[to]++;
            }
            int count = 0;
            // Sources are taken in index order, and the rest are appended as their last upstream
            // sample is consumed.
            for (int k = 0; k < n; k++) if (Land[k] && indegree[k] == 0) Order[count++] = k;
            for (int i = 0; i < count; i++) {
                int to = Receiver(Order[i]);
                if (to >= 0 && Land[to] && --indegree[to] == 0) Order[count++] = to;
            }
            // A cycle can only arise from receivers spliced in by Divert, since the routing built
            // here always descends or points back along the flat walk.
            if (count != Order.Length) {
                throw new InvalidOperationException(
                    $"world routing has a cycle ({Order.Length - count} samples unordered)");
            }
        }

        void Accumulate() {
            // Sea samples keep their zero weight, since only land receivers gain flow.
            for (int k = 0; k < Count; k++) Accumulation[k] = Weight[k];
            foreach (int k in Order) {
                int to = Receiver(k);
                if (to >= 0 && Land[to]) Accumulation[to] += Accumulation[k];
            }
        }

        /// <summary>Basins follow the terminal receivers: each outlet sample seeds one,
        /// everything flowing into it takes the same index into <see cref="Outlets"/>.</summary>
        int[] LabelBasins() {
            var outlets = new List<int>();
            for (int k = 0; k < Count; k++) {
                if (!IsOutlet(k)) continue;
                // Outlets are numbered in ascending index order.
                Basin[k] = outlets.Count;
                outlets.Add(k);
            }
            // Walking Order backwards labels each receiver before its upstream samples. A
            // non-outlet's receiver is always land, so the lookup is a valid label.
            for (int i = Order.Length - 1; i >= 0; i--) {
                int k = Order[i];
                if (Basin[k] < 0) Basin[k] = Basin[Receiver(k)];
            }
            return outlets.ToArray();
        }

        // --- lake depressions -------------------------------------------------

        /// <summary>Depressions are the connected land samples raised above their own
        /// ground to one shared <see cref="Filled"/> level. Each gets its extent, area,
        /// volume, depth, lowest sample and the sample its overflow reaches.</summary>
        void LabelDepressions() {
            float cellArea = CellSize * CellSize;
            var component = new List<int>();
            for (int seed = 0; seed < Count; seed++) {
                // Only samples raised above their own ground start a depression. The scan is
                // ascending, so the seed is the lowest index of its component.
                if (!Land[seed] || DepressionOf[seed] >= 0 || Filled[seed] <= Grid.Heights[seed]) continue;
                var d = new WorldDepression {
                    Id = Depressions.Count, Level = Filled[seed], Bottom = seed,
                };
                int minI = int.MaxValue, minJ = int.MaxValue, maxI = -1, maxJ = -1;
                int area = 0;
                double volume = 0;
                float min = float.PositiveInfinity;
                DepressionOf[seed] = d.Id;
                component.Clear();
                component.Add(seed);
                while (component.Count > 0) {
                    int k = component[component.Count - 1];
                    component.RemoveAt(component.Count - 1);
                    float h = Grid.Heights[k];
                    area++;
                    // Example: Level 12, ground 10 and 11, cell area 100 gives (2 + 1) * 100 =
                    // 300.
                    volume += (double)(d.Level - h) * cellArea;
                    // Equal lowest heights resolve to the smaller index.
                    if (h < min || (h == min && k < d.Bottom)) { min = h; d.Bottom = k; }
                    int i = k % Width, j = k / Width;
                    minI = Math.Min(minI, i); maxI = Math.Max(maxI, i);
                    minJ = Math.Min(minJ, j); maxJ = Math.Max(maxJ, j);
                    for (int nd = 0; nd < 8; nd++) {
                        int nb = Neighbour(k, nd);
                        if (nb < 0 || !Land[nb] || DepressionOf[nb] >= 0) continue;
                        // Neighbours join only at exactly the same level and only while raised, so
                        // two touching lakes at different levels stay separate.
                        if (Filled[nb] != d.Level || Filled[nb] <= Grid.Heights[nb]) continue;
                        DepressionOf[nb] = d.Id;
                        component.Add(nb);
                    }
                }
                d.Cells = area;
                d.Area = area * cellArea;
                d.Volume = volume;
                d.Depth = d.Level - min;
                d.MinI = minI; d.MinJ = minJ; d.MaxI = maxI; d.MaxJ = maxJ;
                // Follow the receivers from the bottom until the walk leaves the depression.
                int at = d.Bottom;
                // The walk is capped at area + 1 steps. It ends at -1 when the flow leaves the
                // grid or is unrouted.
                for (int pass = 0; pass <= area && at >= 0 && DepressionOf[at] == d.Id; pass++)
                    at = Receiver(at);
                d.Overflow = at;
                Depressions.Add(d);
            }
        }

        // --- min heap with deterministic ties --------------------------------

        /// <summary>Binary min-heap on float keys with a long tie-break (smaller
        /// pops first).</summary>
        internal sealed class CellHeap {
            float[] keys;
            long[] ties;
            int[] cells;
            public int Count { get; private set; }

            public CellHeap(int capacity) {
                keys = new float[capacity];
                ties = new long[capacity];
                cells = new int[capacity];
            }

            public void Push(float key, long tie, int cell) {
                // Capacity doubles when full, and all three arrays grow together.
                if (Count == keys.Length) {
                    Array.Resize(ref keys, Count * 2);
                    Array.Resize(ref ties, Count * 2);
                    Array.Resize(ref cells, Count * 2);
                }
                int index = Count++;
                while (index > 0) {
                    int p = (index - 1) >> 1;
                    if (!Less(key, tie, keys[p], ties[p])) break;
                    keys[index] = keys[p]; ties[index] = ties[p]; cells[index] = cells[p];
                    index = p;
                }
                keys[index] = key; ties[index] = tie; cells[index] = cell;
            }

            public int Pop() {
                int result = cells[0];
                Count--;
                if (Count > 0) {
                    float key = keys[Count];
                    long tie = ties[Count];
                    int cell = cells[Count];
                    int index = 0;
                    while (true) {
                        int child = 2 * index + 1;
                        if (child >= Count) break;
                        if (child + 1 < Count && Less(keys[child + 1], ties[child + 1], keys[child], ties[child])) child++;
                        if (!Less(keys[child], ties[child], key, tie)) break;
                        keys[index] = keys[child]; ties[index] = ties[child]; cells[index] = cells[child];
                        index = child;
                    }
                    keys[index] = key; ties[index] = tie; cells[index] = cell;
                }
                return result;
            }

            /// <summary>
            /// Equal keys fall back to the tie, so pop order does not depend on insertion order.
            /// </summary>
            static bool Less(float ka, long ta, float kb, long tb)
                => ka < kb || (ka == kb && ta < tb);
        }
    }
}
