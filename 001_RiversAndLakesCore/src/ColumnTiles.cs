/*
 * Keeps a sparse set of grid columns in 16 by 16 tiles: a Builder marks every tile touched by the
 * margin square around each added column, Build numbers the marked tiles in row-major order, and
 * the result maps each column to a dense index, slot * 256 + row * 16 + col, and back. Arrays from
 * Floats and Ints are sized by Count and addressed by those indices, so they only fit the
 * ColumnTiles that made them. Edge tiles may reach past Width or Height, and Inside tells those
 * padding columns apart.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A sparse set of grid columns kept in 16 x 16 tiles: only marked tiles get
    /// storage, and every column of a stored tile has a dense index.
    /// </summary>
    internal sealed class ColumnTiles
    {
        public const int Shift = 4;
        public const int Size = 16;
        public const int Area = 256;
        /// <summary>
        /// Shift, Size, Area and Mask must agree: Size is 1 &lt;&lt; Shift, Area is Size squared
        /// and Mask is Size - 1.
        /// </summary>
        const int Mask = 15;

        /// <summary>
        /// Tiles per grid row, rounded up, so the last tile column may hang past Width.
        /// </summary>
        readonly int tilesW;
        /// <summary>
        /// For each grid tile in row-major order, its storage slot, or -1 when the tile was never
        /// marked.
        /// </summary>
        readonly int[] slotOf;
        /// <summary>
        /// The inverse of slotOf: for each slot, the grid tile it stores.
        /// </summary>
        readonly int[] tileOf;

        ColumnTiles(int minI, int minJ, int width, int height, int tilesW, int[] slotOf, int[] tileOf)
        {
            MinI = minI;
            MinJ = minJ;
            Width = width;
            Height = height;
            this.tilesW = tilesW;
            this.slotOf = slotOf;
            this.tileOf = tileOf;
        }

        public int MinI { get; }
        public int MinJ { get; }
        public int Width { get; }
        public int Height { get; }

        public int Count
        {
            // Counts every column of each stored tile, padding included, so it can exceed the
            // columns inside the grid.
            get { return tileOf.Length * Area; }
        }

        public int Tiles
        {
            get { return tileOf.Length; }
        }

        /// <summary>The dense index of column (i, j), or -1 where the column has no storage.</summary>
        public int Index(int i, int j)
        {
            int x = i - MinI;
            int z = j - MinJ;
            if (x < 0 || x >= Width || z < 0 || z >= Height) return -1;
            // Example with Width 20, so two tiles per row: column offset x 18, z 3 lies in tile 1,
            // and if that tile holds slot 0 its index is 0 * 256 + 3 * 16 + 2 = 50.
            int slot = slotOf[(z >> Shift) * tilesW + (x >> Shift)];
            return slot >= 0 ? slot * Area + ((z & Mask) << Shift) + (x & Mask) : -1;
        }

        public void Column(int index, out int i, out int j)
        {
            // Reverses Index: index 50 gives slot 0 and tile 1, so i = MinI + 16 + 2 and j = MinJ
            // + 0 + 3.
            int tile = tileOf[index / Area];
            int within = index & (Area - 1);
            i = MinI + ((tile % tilesW) << Shift) + (within & Mask);
            j = MinJ + ((tile / tilesW) << Shift) + (within >> Shift);
        }

        /// <summary>Whether a dense index names a column inside the grid rather than tile padding.</summary>
        public bool Inside(int index)
        {
            Column(index, out int i, out int j);
            // Only upper bounds need testing, since Column never yields a negative offset; in the
            // example, x offsets 20 to 31 of tile 1 are padding.
            return i - MinI < Width && j - MinJ < Height;
        }

        public float[] Floats(float fill)
        {
            float[] values = new float[Count];
            for (int k = 0; k < values.Length; k++) values[k] = fill;
            return values;
        }

        public int[] Ints(int fill)
        {
            int[] values = new int[Count];
            // A new int array is already zero, so zero needs no fill loop.
            if (fill != 0)
            {
                for (int k = 0; k < values.Length; k++) values[k] = fill;
            }
            return values;
        }

        public sealed class Builder
        {
            readonly int minI;
            readonly int minJ;
            readonly int width;
            readonly int height;
            readonly int margin;
            readonly int tilesW;
            readonly int tilesH;
            readonly bool[] marked;

            public Builder(int minI, int minJ, int width, int height, int margin)
            {
                if (width <= 0) throw new ArgumentOutOfRangeException("width");
                if (height <= 0) throw new ArgumentOutOfRangeException("height");
                this.minI = minI;
                this.minJ = minJ;
                this.width = width;
                this.height = height;
                // Negative margins act as zero, and large ones are capped at width + height.
                this.margin = Math.Max(0, Math.Min(margin, width + height));
                // Rounds up: width 20 gives two tiles per row.
                tilesW = (width + Mask) >> Shift;
                tilesH = (height + Mask) >> Shift;
                marked = new bool[tilesW * tilesH];
            }

            /// <summary>Marks every tile within the margin of column (i, j).</summary>
            public void Add(int i, int j)
            {
                int loI = i - margin - minI;
                int hiI = i + margin - minI;
                int loJ = j - margin - minJ;
                int hiJ = j + margin - minJ;
                // Skips a margin square that misses the grid entirely; otherwise its edges are
                // clipped to the grid before shifting to tile coordinates.
                if (hiI < 0 || hiJ < 0 || loI >= width || loJ >= height) return;

                int tileLoI = Math.Max(0, loI) >> Shift;
                int tileHiI = Math.Min(width - 1, hiI) >> Shift;
                int tileLoJ = Math.Max(0, loJ) >> Shift;
                int tileHiJ = Math.Min(height - 1, hiJ) >> Shift;
                for (int tj = tileLoJ; tj <= tileHiJ; tj++)
                {
                    for (int ti = tileLoI; ti <= tileHiI; ti++)
                    {
                        marked[tj * tilesW + ti] = true;
                    }
                }
            }

            public ColumnTiles Build()
            {
                int[] slotOf = new int[marked.Length];
                int count = 0;
                for (int t = 0; t < marked.Length; t++)
                {
                    // Slots follow row-major tile order, so Count grows only with marked tiles.
                    slotOf[t] = marked[t] ? count++ : -1;
                }

                int[] tileOf = new int[count];
                for (int t = 0; t < marked.Length; t++)
                {
                    if (slotOf[t] >= 0) tileOf[slotOf[t]] = t;
                }
                return new ColumnTiles(minI, minJ, width, height, tilesW, slotOf, tileOf);
            }
        }
    }
}
