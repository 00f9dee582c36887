using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A height surface held as texels on a grid, read by reconstructing it with the uniform cubic
    /// B-spline kernel. The slope is the analytic derivative of the same reconstruction.
    /// </summary>
    public sealed class SurfaceField
    {
        private readonly float[][] slices;

        /// <summary>The column-tiled store the texels are indexed through, or null for a plain
        /// row-major raster.</summary>
        private readonly ColumnTiles space;

        /// <summary>
        /// Nothing is checked here. Slices must match the dimensions, or the indexing of space when
        /// one is given.
        /// </summary>
        internal SurfaceField(int minI, int minJ, int width, int height, float[][] slices, ColumnTiles space = null)
        {
            MinI = minI;
            MinJ = minJ;
            Width = width;
            Height = height;
            this.slices = slices;
            this.space = space;
        }

        /// <summary>A surface read back from stored texels: <c>slices</c> holds width×height texels
        /// per field function, row by row.</summary>
        public static SurfaceField FromTexels(int minI, int minJ, int width, int height, float[][] slices)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }

            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }

            if (slices == null)
            {
                throw new ArgumentNullException(nameof(slices));
            }

            // An empty slices array passes. The field then has no slice, and every read returns
            // NaN or false.
            foreach (float[] channel in slices)
            {
                if (channel == null || channel.Length != width * height)
                {
                    throw new ArgumentException("every slice needs width × height texels", nameof(slices));
                }
            }

            return new SurfaceField(minI, minJ, width, height, slices);
        }

        /// <summary>Raster index of the first stored column; texel centres sit half a sample past
        /// their index.</summary>
        public int MinI { get; }

        public int MinJ { get; }

        public int Width { get; }

        public int Height { get; }

        public int SliceCount => slices.Length;

        /// <summary>The texel a slice holds at raster index (i, j), NaN when it holds none there.</summary>
        public float Texel(int slice, int i, int j)
        {
            int x = i - MinI;
            int z = j - MinJ;
            // Bounds are checked first, so the tiled store is only asked about indices inside the
            // field. A negative index from it means no texel is stored there.
            if (slice < 0 || slice >= slices.Length || x < 0 || z < 0 || x >= Width || z >= Height)
            {
                return float.NaN;
            }

            if (space != null)
            {
                int index = space.Index(i, j);
                return index >= 0 ? slices[slice][index] : float.NaN;
            }

            return slices[slice][z * Width + x];
        }

        /// <summary>
        /// Sample function `slice` at a continuous surface coordinate (texel centres at index + 0.5),
        /// returning both the height and its analytic gradient with respect to the surface
        /// coordinates. False when the kernel's four-point window does not lie inside the grid or
        /// touches a missing texel. Heights are reconstructed with the cubic B-spline kernel and the
        /// derivative runs through the kernel's derivative on each axis.
        /// </summary>
        public bool Sample(int slice, float x, float z, out float height, out Float2 gradient)
        {
            height = float.NaN;
            gradient = new Float2(float.NaN, float.NaN);

            if (slice < 0 || slice >= slices.Length)
            {
                return false;
            }

            // This counts texels from the first texel centre. For example, fx = 3.25 gives a
            // window on columns 2 to 5 with tx = 0.25.
            float fx = x - 0.5f - MinI;
            float fz = z - 0.5f - MinJ;

            // The comparisons are negated so a NaN coordinate is rejected too. fx >= 1 keeps the
            // left tap i0 − 1 at index 0 or above.
            if (!(fx >= 1f) || !(fz >= 1f) || !(fx < Width) || !(fz < Height))
            {
                return false;
            }

            int i0 = (int)Math.Floor(fx);
            int j0 = (int)Math.Floor(fz);
            float tx = fx - i0;
            float tz = fz - j0;

            // A zero fraction leaves the far tap with no weight, so it need not lie inside the grid.
            if (i0 - 1 < 0 || j0 - 1 < 0 || i0 + (tx == 0f ? 1 : 2) >= Width || j0 + (tz == 0f ? 1 : 2) >= Height)
            {
                return false;
            }

            CubicBSpline.Weights(tx, out float xw0, out float xw1, out float xw2, out float xw3);
            CubicBSpline.Derivatives(tx, out float xd0, out float xd1, out float xd2, out float xd3);
            CubicBSpline.Weights(tz, out float zw0, out float zw1, out float zw2, out float zw3);
            CubicBSpline.Derivatives(tz, out float zd0, out float zd1, out float zd2, out float zd3);

            float[] raster = slices[slice];
            int originI = MinI + i0 - 1;
            int originJ = MinJ + j0 - 1;
            int start;
            int stride;
            float center;
            if (space == null)
            {
                stride = Width;
                start = (j0 - 1) * Width + i0 - 1;
                center = raster[j0 * Width + i0];
            }
            else
            {
                // A window lying inside one 16-wide tile is read directly by stride; any other
                // reads each tap through the store's index.
                stride = 16;
                // An offset of at most 12 keeps all four columns and all four rows, up to offset
                // 15, inside the same tile.
                start = ((originI - space.MinI) & 15) <= 12 && ((originJ - space.MinJ) & 15) <= 12
                    ? space.Index(originI, originJ)
                    : -1;
                // start + 16 + 1 is one row down and one column right of the window origin, which
                // is the texel (i0, j0).
                center = start >= 0
                    ? raster[start + 16 + 1]
                    : Tap(raster, space.Index(MinI + i0, MinJ + j0));
            }

            // Taps are taken relative to the centre texel to keep the sums well conditioned.
            float sum = 0f;
            float sumDx = 0f;
            float sumDz = 0f;
            // At a zero fraction, the fourth row and column carry zero weight and zero derivative.
            // Skipping them leaves the result unchanged.
            int rows = tz == 0f ? 3 : 4;
            for (int r = 0; r < rows; r++)
            {
                float t0, t1, t2, t3;
                if (start >= 0)
                {
                    int k = start + r * stride;
                    t0 = raster[k] - center;
                    t1 = raster[k + 1] - center;
                    t2 = raster[k + 2] - center;
                    t3 = tx == 0f ? 0f : raster[k + 3] - center;
                }
                else
                {
                    int row = originJ + r;
                    t0 = Tap(raster, space.Index(originI, row)) - center;
                    t1 = Tap(raster, space.Index(originI + 1, row)) - center;
                    t2 = Tap(raster, space.Index(originI + 2, row)) - center;
                    t3 = tx == 0f ? 0f : Tap(raster, space.Index(originI + 3, row)) - center;
                }

                float rowValue = xw0 * t0 + xw1 * t1 + xw2 * t2 + xw3 * t3;
                float rowSlope = xd0 * t0 + xd1 * t1 + xd2 * t2 + xd3 * t3;
                float wz = r == 0 ? zw0 : r == 1 ? zw1 : r == 2 ? zw2 : zw3;
                float dz = r == 0 ? zd0 : r == 1 ? zd1 : r == 2 ? zd2 : zd3;

                sum += wz * rowValue;
                sumDx += wz * rowSlope;
                sumDz += dz * rowValue;
            }

            // A missing texel is read as NaN and spreads through the sums. So this one check
            // covers every tap, including the centre.
            if (float.IsNaN(sum) || float.IsNaN(sumDx) || float.IsNaN(sumDz))
            {
                return false;
            }

            // Adding the centre back is exact because the weights sum to 1. The derivative weights
            // sum to 0, so the slope needs no correction.
            height = center + sum;
            // The slope is per texel along x and z, because fx and fz move one-to-one with them.
            gradient = new Float2(sumDx, sumDz);
            return true;
        }

        private static float Tap(float[] raster, int index)
        {
            // A negative index from the store means no texel there. NaN makes Sample return false.
            return index >= 0 ? raster[index] : float.NaN;
        }
    }
}
