namespace RiversAndLakes.Core
{
    /// <summary>
    /// The terrain around a fall, sampled once into a regular grid with NaN for no
    /// ground. Heights are read bilinearly across the samples. Filled floods the grid
    /// from its ring, from the cells beside unsampled ground and from the cells at or
    /// under the outlet, and records where each cell drains and whether that water
    /// reaches the pool.
    /// </summary>
    public sealed class FallGround
    {
        /// <summary>The default grid spacing in metres.</summary>
        public const float DefaultCell = 0.5f;

        /// <summary>How far behind the lip the frame reaches.</summary>
        public const float BehindLip = 1f;

        /// <summary>How far past the sheet's longest run the frame reaches.</summary>
        public const float BeyondLanding = 4f;

        /// <summary>How far out to each side of the lip the frame runs.</summary>
        public const float BesideLip = 3f;

        /// <summary>
        /// How far above the lip the frame reaches.
        /// </summary>
        public const float AboveLip = 0.5f;

        /// <summary>
        /// How far below the pool the frame reaches.
        /// </summary>
        public const float BelowPool = 3f;

        /// <summary>How many onward steps Drain follows before it reads a direction.</summary>
        private const int DrainLookAhead = 3;

        /// <param name="cell">The grid spacing in metres.</param>
        /// <param name="heights">Row-major, bottom row first; a NaN entry is no ground.</param>
        public FallGround(float x0, float z0, float cell, int width, int depth, float[] heights)
        {
            // The negated test also rejects a NaN spacing, which a plain cell <= 0 check would let
            // through.
            if (!(cell > 0f) || float.IsInfinity(cell)) throw new System.ArgumentOutOfRangeException(nameof(cell));
            if (width < 1 || depth < 1) throw new System.ArgumentOutOfRangeException(nameof(width));
            if (heights == null) throw new System.ArgumentNullException(nameof(heights));
            if (heights.Length != width * depth) throw new System.ArgumentException("heights must be width × depth", nameof(heights));
            X0 = x0;
            Z0 = z0;
            Cell = cell;
            Width = width;
            Depth = depth;
            // The grid is copied so later changes to the caller's array cannot drift from the
            // checksum taken here.
            this.heights = (float[])heights.Clone();
            Checksum = Hash(x0, z0, cell, width, depth, this.heights);
        }

        private readonly float[] heights;
        /// <summary>
        /// Null on a grid built by the public constructor; Drain and DrainsToPool then fall back to
        /// their unfilled answers.
        /// </summary>
        private readonly bool[] toPool;
        private readonly int[] onward;

        /// <summary>
        /// Only Filled builds through here, so the checksum covers the filled heights, not the
        /// drainage arrays.
        /// </summary>
        private FallGround(float x0, float z0, float cell, int width, int depth, float[] heights,
                           bool[] toPool, int[] onward)
            : this(x0, z0, cell, width, depth, heights)
        {
            this.toPool = toPool;
            this.onward = onward;
        }

        /// <summary>
        /// The plan direction the flood layout drains a position toward, read a few
        /// cells on along its onward chain. False outside the sample, on ground that
        /// was not filled, or where the water stays in its own cell.
        /// </summary>
        public bool Drain(float x, float z, out float dx, out float dz)
        {
            dx = 0f; dz = 0f;
            // Rounds to the nearest sample rather than the cell below, so a point 0.3 cells past a
            // column reads that column and one 0.6 past reads the next.
            int cellI = (int)System.Math.Floor((x - X0) / Cell + 0.5f);
            int cellJ = (int)System.Math.Floor((z - Z0) / Cell + 0.5f);
            if (onward == null || cellI < 0 || cellJ < 0 || cellI >= Width || cellJ >= Depth) return false;
            int next = cellJ * Width + cellI;
            // Stops early at a seed, which points at itself, or at an unreached cell holding -1,
            // so the chain never runs past its end.
            for (int step = 0; step < DrainLookAhead && onward[next] >= 0 && onward[next] != next; step++)
                next = onward[next];
            // The offset is in cells, not metres; only its direction is kept, so the spacing drops
            // out.
            float ox = next % Width - cellI, oz = next / Width - cellJ;
            float len = (float)System.Math.Sqrt(ox * ox + oz * oz);
            // A zero offset means the chain never left the starting cell, as happens on a seed or
            // on unreached ground.
            if (!(len > 0f)) return false;
            dx = ox / len;
            dz = oz / len;
            return true;
        }

        /// <summary>Whether the flood layout drains this position into the pool. Ground
        /// that was not filled, and positions outside the sample, read as draining
        /// to it.</summary>
        public bool DrainsToPool(float x, float z)
        {
            int cellI = (int)System.Math.Floor((x - X0) / Cell + 0.5f);
            int cellJ = (int)System.Math.Floor((z - Z0) / Cell + 0.5f);
            // Null toPool means the grid was never filled, and that reads as draining to the pool
            // everywhere.
            return toPool == null || cellI < 0 || cellJ < 0 || cellI >= Width || cellJ >= Depth || toPool[cellJ * Width + cellI];
        }

        /// <summary>X of the grid's first column.</summary>
        public float X0 { get; }
        /// <summary>Z of the grid's first row.</summary>
        public float Z0 { get; }
        /// <summary>The grid spacing in metres.</summary>
        public float Cell { get; }
        /// <summary>Cells across the frame.</summary>
        public int Width { get; }
        /// <summary>Rows down the frame.</summary>
        public int Depth { get; }
        /// <summary>A 64-bit FNV-1a over the frame and every sample.</summary>
        public ulong Checksum { get; }

        /// <summary>X of a cell's column.</summary>
        public float CellX(int i) => X0 + i * Cell;
        /// <summary>Z of a cell's row.</summary>
        public float CellZ(int j) => Z0 + j * Cell;

        /// <summary>The sample at a cell; NaN outside the frame.</summary>
        public float Height(int i, int j)
        {
            if (i < 0 || i >= Width || j < 0 || j >= Depth) return float.NaN;
            return heights[j * Width + i];
        }

        /// <summary>The ground's height at a point in the plane, bilinear across the four
        /// samples around it; NaN off the frame or across a NaN sample.</summary>
        public float Sample(float x, float z)
        {
            float gx, gz;
            return Sample(x, z, out gx, out gz);
        }

        /// <summary>Height at (x, z) with its bilinear slope; the slope is (0,0) where
        /// there is no ground.</summary>
        public float Sample(float x, float z, out float gradientX, out float gradientZ)
        {
            gradientX = 0f;
            gradientZ = 0f;
            float fi = (x - X0) / Cell;
            float fj = (z - Z0) / Cell;
            // The negated tests send a NaN coordinate to NaN as well; the upper bound lets the
            // last row and column be sampled exactly.
            if (!(fi >= 0f) || !(fj >= 0f) || fi > Width - 1 || fj > Depth - 1) return float.NaN;
            // Clamped so the far edge reads the last pair of samples at u or v = 1 instead of
            // indexing past the grid; a one-wide grid clamps i0 to 0.
            int i0 = System.Math.Min((int)fi, System.Math.Max(0, Width - 2));
            int j0 = System.Math.Min((int)fj, System.Math.Max(0, Depth - 2));
            int i1 = System.Math.Min(i0 + 1, Width - 1);
            int j1 = System.Math.Min(j0 + 1, Depth - 1);
            // With one column i1 equals i0, and the Min keeps u at or below 1 there.
            float u = System.Math.Min(1f, fi - i0);
            float v = System.Math.Min(1f, fj - j0);
            float h00 = heights[j0 * Width + i0], h10 = heights[j0 * Width + i1];
            float h01 = heights[j1 * Width + i0], h11 = heights[j1 * Width + i1];
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11))
                return float.NaN;
            float bottom = h00 + (h10 - h00) * u, top = h01 + (h11 - h01) * u;
            // The x slope blends the bottom and top edge differences by v; for h00 0, h10 1, h01
            // 0, h11 3 at v 0.5 and a 0.5 m cell it gives (1 + 2·0.5)/0.5 = 4.
            gradientX = ((h10 - h00) + ((h11 - h01) - (h10 - h00)) * v) / Cell;
            gradientZ = (top - bottom) / Cell;
            return bottom + (top - bottom) * v;
        }

        /// <summary>
        /// The ground flooded least-level-first from its seeds: the frame's ring, the
        /// cells beside unsampled ground, and every cell at or under the outlet level.
        /// A cell below the level it is reached at is raised to that level plus the
        /// slope's bench; each cell records the cell it drains through and whether
        /// its water reaches the pool.
        /// </summary>
        public FallGround Filled(float outletLevel, float slope)
        {
            int count = Width * Depth;
            float[] filled = (float[])heights.Clone();
            var settled = new bool[count];
            var toPool = new bool[count];
            var next = new int[count];
            for (int q = 0; q < count; q++) next[q] = -1;
            var field = new FloodHeap(count);
            // The bench is a per-cell rise; slope 0.02 on a 0.5 m grid lifts each flooded cell
            // 0.01 above the level that reached it, so flats still drain. A negative slope gives
            // none.
            float bench = System.Math.Max(0f, slope) * Cell;
            for (int j = 0; j < Depth; j++)
                for (int i = 0; i < Width; i++)
                {
                    int cell = j * Width + i;
                    float h = heights[cell];
                    if (float.IsNaN(h))
                    {
                        // Settling unsampled cells keeps the flood from ever stepping onto them.
                        settled[cell] = true; // no dry land, no water
                        continue;
                    }
                    bool ring = i == 0 || j == 0 || i == Width - 1 || j == Depth - 1;
                    // Only tested off the ring, so the ±1 and ±Width neighbours always fall inside
                    // the grid.
                    bool edge = !ring
                                && (float.IsNaN(heights[cell - 1]) || float.IsNaN(heights[cell + 1])
                                    || float.IsNaN(heights[cell - Width]) || float.IsNaN(heights[cell + Width]));
                    bool reach = ring || edge;
                    // The negated comparison also seeds a cell when the outlet level is NaN.
                    if (reach || !(h > outletLevel))
                    {
                        settled[cell] = true;
                        // A ring cell above the outlet drains off the frame, not to the pool; an
                        // edge cell counts as reaching the pool, as does any cell at or under the
                        // outlet.
                        toPool[cell] = !(h > outletLevel) | edge;
                        next[cell] = cell; // a seed's water is here
                        field.Push(h, cell);
                    }
                }

            // Cells leave in rising level, so each unsettled neighbour is first reached from the
            // lowest level that can spill into it and is settled for good on that first touch.
            while (field.Count > 0)
            {
                field.Pop(out float level, out int cell);
                int i = cell % Width, j = cell / Width;
                for (int d = 0; d < 4; d++)
                {
                    int wi = i + (d == 0 ? -1 : d == 1 ? 1 : 0);
                    int wj = j + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (wi < 0 || wj < 0 || wi >= Width || wj >= Depth) continue; // frame ring
                    int w = wj * Width + wi;
                    if (settled[w]) continue;
                    settled[w] = true;
                    // A cell below the reaching level becomes a filled basin; one above it keeps
                    // its own height and passes that on to cells it reaches.
                    filled[w] = heights[w] < level ? level + bench : heights[w];
                    // Flooded water inherits the fate of the seed it was reached from.
                    toPool[w] = toPool[cell];
                    next[w] = cell; // it drains onward through CELL
                    field.Push(filled[w], w);
                }
            }
            // The filled heights go through the public constructor again, so the copy's checksum
            // is taken over the flooded ground.
            return new FallGround(X0, Z0, Cell, Width, Depth, filled, toPool, next);
        }
        /// <summary>
        /// The frame FallGround is built over, given as its bottom-left corner and its extent in
        /// whole cells: from BehindLip behind the lip to the foot's run, the sheet's longest reach
        /// and BeyondLanding past the lip, and BesideLip out past the lip's widened half span to
        /// either side. All four corners are enclosed.
        /// </summary>
        public static void Frame(PlanVolumes.FallEmitter fall, float cell, out float x0, out float z0, out int width, out int depth)
        {
            if (fall == null) throw new System.ArgumentNullException(nameof(fall));
            if (!(cell > 0f)) throw new System.ArgumentOutOfRangeException(nameof(cell));
            // Centre at the lip line's middle.
            Float3 centre = Float3.Lerp(fall.LipLeft, fall.LipRight, 0.5f);
            // Despite the name this is the full lip vector; its length is halved and widened by a
            // quarter below.
            Float3 half_span = new Float3(fall.LipRight.X - fall.LipLeft.X, 0f, fall.LipRight.Z - fall.LipLeft.Z);
            Float3 across = half_span.Normalized();
            Float3 direction = new Float3(fall.Direction.X, 0f, fall.Direction.Z).Normalized();
            // A zero-length lip falls back to a direction square to the flow, and a flat flow
            // direction to one square to the lip; if both are zero the frame collapses to the
            // centre.
            if (across.Equals(Float3.Zero)) across = new Float3(direction.Z, 0f, -direction.X);
            if (direction.Equals(Float3.Zero)) direction = new Float3(-across.Z, 0f, across.X);
            // For a 4 m lip: 0.5·4·1.25 + 3 = 5.5 m out each side of the centre.
            float half_width = 0.5f * half_span.Length() * 1.25f + BesideLip;
            float behind = System.Math.Max(0f, fall.FootRun) + FallSheet.MaxReach(
                System.Math.Max(0f, fall.Lip.Y - fall.PoolLevel), null) + BeyondLanding;
            float min_x = float.MaxValue, min_z = float.MaxValue, max_x = float.MinValue, max_z = float.MinValue;
            for (int corner = 0; corner < 4; corner++)
            {
                // Bit 0 picks the near or far end along the fall, bit 1 the side, so the four
                // values of corner give the four corners of the rotated box.
                float along = (corner & 1) == 0 ? -BehindLip : behind;
                float side = (corner & 2) == 0 ? -half_width : half_width;
                float x = centre.X + direction.X * along + across.X * side;
                float z = centre.Z + direction.Z * along + across.Z * side;
                min_x = System.Math.Min(min_x, x);
                min_z = System.Math.Min(min_z, z);
                max_x = System.Math.Max(max_x, x);
                max_z = System.Math.Max(max_z, z);
            }
            // Snapped down to whole cells so frames built with the same spacing share sample
            // positions.
            x0 = (float)System.Math.Floor(min_x / cell) * cell;
            z0 = (float)System.Math.Floor(min_z / cell) * cell;
            // The +1 counts samples, not spans, so the far edge is enclosed; at least two per axis
            // keeps bilinear sampling defined.
            width = System.Math.Max(2, (int)System.Math.Ceiling((max_x - x0) / cell) + 1);
            depth = System.Math.Max(2, (int)System.Math.Ceiling((max_z - z0) / cell) + 1);
        }

        private static ulong Hash(float x0, float z0, float cell, int width, int depth, float[] values)
        {
            ulong hash = 14695981039346656037UL;
            // Coordinates are quantised to centimetres (spacing to millimetres) before hashing, so
            // float noise below that does not change the checksum.
            hash = Mix(hash, (long)System.Math.Round(x0 * 100d));
            hash = Mix(hash, (long)System.Math.Round(z0 * 100d));
            hash = Mix(hash, (long)System.Math.Round(cell * 1000d));
            hash = Mix(hash, width);
            hash = Mix(hash, depth);
            // NaN maps to a fixed value that no rounded height in range reaches, so every
            // no-ground sample hashes alike.
            foreach (float v in values) hash = Mix(hash, float.IsNaN(v) ? long.MinValue : (long)System.Math.Round(v * 100d));
            // Zero is never returned, leaving it free as a no-checksum value.
            return hash == 0UL ? 1UL : hash;
        }

        private static ulong Mix(ulong hash, long value)
        {
            // The value's eight bytes are fed low byte first, each by FNV-1a's xor-then-multiply.
            ulong u = (ulong)value;
            for (int b = 0; b < 8; b++)
            {
                hash ^= (u >> (b * 8)) & 0xff;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// A binary min-heap keyed by a cell's level, ties broken by the lower cell
        /// index, for the flood pass's least-level-first order. Parallel arrays, not
        /// a boxed pair.
        /// </summary>
        private sealed class FloodHeap
        {
            public FloodHeap(int capacity)
            {
                levels = new float[capacity];
                cells = new int[capacity];
            }

            private readonly float[] levels;
            private readonly int[] cells;
            public int Count { get; private set; }

            public void Push(float level, int cell)
            {
                // Count grows first; the capacity is the cell count, and each cell is pushed at
                // most once because it is settled before its push.
                int node = Count++;
                // The strict order in Less, ties going to the lower cell, keeps
                // the drain order deterministic while the level stays the lead key.
                while (node > 0)
                {
                    int parent = (node - 1) / 2;
                    if (!Less(level, cell, levels[parent], cells[parent])) break;
                    levels[node] = levels[parent];
                    cells[node] = cells[parent];
                    node = parent;
                }
                levels[node] = level;
                cells[node] = cell;
            }

            /// <summary>Removes the lowest entry and gives its level and cell.</summary>
            public void Pop(out float level, out int cell)
            {
                level = levels[0];
                cell = cells[0];
                // The last entry is lifted out and sifted down from the root into the hole left by
                // the popped minimum.
                float moveLevel = levels[--Count];
                int moveCell = cells[Count];
                int node = 0;
                for (;;)
                {
                    int child = 2 * node + 1;
                    if (child >= Count) break;
                    // The lesser child under the same strict order is the one that may rise.
                    if (child + 1 < Count
                        && Less(levels[child + 1], cells[child + 1], levels[child], cells[child])) child++;
                    if (!Less(levels[child], cells[child], moveLevel, moveCell)) break;
                    levels[node] = levels[child];
                    cells[node] = cells[child];
                    node = child;
                }
                levels[node] = moveLevel;
                cells[node] = moveCell;
            }

            private static bool Less(float levelA, int cellA, float levelB, int cellB)
                => levelA < levelB || levelA == levelB && cellA < cellB;
        }

    }
}
