using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The uniform cubic B-spline basis and its derivatives, plus a clamped smootherstep.
    /// </summary>
    public static class CubicBSpline
    {
        private const float Sixth = 1f / 6f;

        /// <summary>Basis weights at t ∈ [0,1]; sum 1, all ≥ 0.</summary>
        public static void Weights(float t, out float w0, out float w1, out float w2, out float w3)
        {
            var u = 1f - t;
            var t2 = t * t;
            var t3 = t2 * t;
            w0 = u * u * u * Sixth;
            w1 = (3f * t3 - 6f * t2 + 4f) * Sixth;
            w2 = (-3f * t3 + 3f * t2 + 3f * t + 1f) * Sixth;
            w3 = t3 * Sixth;
        }

        /// <summary>First derivatives d wₐ/d t; they sum to zero (partition of unity).</summary>
        public static void Derivatives(float t, out float d0, out float d1, out float d2, out float d3)
        {
            var u = 1f - t;
            var t2 = t * t;
            d0 = -0.5f * u * u;
            d1 = 1.5f * t2 - 2f * t;
            d2 = -1.5f * t2 + t + 0.5f;
            d3 = 0.5f * t2;
        }

        /// <summary>Second derivatives d² wₐ/d t².</summary>
        public static void SecondDerivatives(float t, out float e0, out float e1, out float e2, out float e3)
        {
            // These are linear in t and sum to zero.
            e0 = 1f - t;
            e1 = 3f * t - 2f;
            e2 = 1f - 3f * t;
            e3 = t;
        }

        /// <summary>Ken Perlin's smootherstep, clamped to [0,1]; NaN maps to 0.</summary>
        public static float Smootherstep(float x)
        {
            // Written as !(x > 0) so that NaN also returns 0.
            if (!(x > 0f)) return 0f;
            if (x >= 1f) return 1f;
            // This is 6x⁵ − 15x⁴ + 10x³ in Horner form; its first and second derivatives vanish at
            // 0 and 1.
            return x * x * x * (x * (6f * x - 15f) + 10f);
        }
    }

    /// <summary>
    /// A decoded surface slice set with a cubic B-spline evaluator for height and gradient.
    /// </summary>
    public sealed class SurfaceField
    {
        private readonly float[][] slices;

        internal SurfaceField(int minI, int minJ, int width, int height, float[][] slices)
        {
            MinI = minI; MinJ = minJ; Width = width; Height = height; this.slices = slices;
        }

        /// <summary>Wraps a decoded grid; every slice needs width × height texels.</summary>
        public static SurfaceField FromTexels(int minI, int minJ, int width, int height, float[][] slices)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (slices == null) throw new ArgumentNullException(nameof(slices));
            foreach (var slice in slices)
                if (slice == null || slice.Length != width * height)
                    throw new ArgumentException("every slice needs width × height texels", nameof(slices));
            return new SurfaceField(minI, minJ, width, height, slices);
        }

        public int MinI { get; }
        public int MinJ { get; }
        public int Width { get; }
        public int Height { get; }
        public int SliceCount => slices.Length;

        /// <summary>A texel's value; NaN outside the grid or slice set.</summary>
        public float Texel(int slice, int i, int j)
        {
            var u = i - MinI;
            var v = j - MinJ;
            if (slice < 0 || slice >= slices.Length || u < 0 || v < 0 || u >= Width || v >= Height)
                return float.NaN;
            // Slices are row-major, with row v starting at v × Width.
            return slices[slice][v * Width + u];
        }

        /// <summary>
        /// Cubic B-spline interpolation of height and gradient over the surrounding 4×4 texels,
        /// taken relative to the centre texel. Refuses when the needed texels lie outside the
        /// grid; a NaN along the way voids the sample.
        /// </summary>
        public bool Sample(int slice, float x, float z, out float height, out Float2 gradient)
        {
            height = float.NaN;
            gradient = new Float2(float.NaN, float.NaN);
            if (slice < 0 || slice >= slices.Length) return false;
            // Texel centres sit at half-integer coordinates, so u = 0 is the centre of texel MinI.
            // For example, x = MinI + 2.75 gives u = 2.25, cx = 2 and tx = 0.25.
            var u = x - 0.5f - MinI;
            var v = z - 0.5f - MinJ;
            // The comparisons are negated so that a NaN coordinate fails them and is refused.
            if (!(u >= 1f) || !(v >= 1f) || !(u < Width) || !(v < Height)) return false;
            var cx = (int)Math.Floor(u);
            var cz = (int)Math.Floor(v);
            var tx = u - cx;
            var tz = v - cz;
            bool xOnLine = tx == 0f, zOnLine = tz == 0f;
            // When t is exactly 0 the fourth weight and its derivative are both 0, so the fourth
            // column or row is never read. This lets a sample sit on the last usable texel line
            // without being refused.
            if (cx - 1 < 0 || cz - 1 < 0 || cx + (xOnLine ? 1 : 2) >= Width || cz + (zOnLine ? 1 : 2) >= Height)
                return false;
            CubicBSpline.Weights(tx, out var ax0, out var ax1, out var ax2, out var ax3);
            CubicBSpline.Derivatives(tx, out var ad0, out var ad1, out var ad2, out var ad3);
            CubicBSpline.Weights(tz, out var az0, out var az1, out var az2, out var az3);
            CubicBSpline.Derivatives(tz, out var zd0, out var zd1, out var zd2, out var zd3);
            var g = slices[slice];
            var center = g[cz * Width + cx];
            float iSum = 0f, dhdx = 0f, dhdz = 0f;
            // When on a row line, the fourth row's weight is 0 and it is skipped, matching the
            // bounds check above.
            int rows = zOnLine ? 3 : 4;
            for (int r = 0; r < rows; r++)
            {
                int row = cz - 1 + r;
                int i = row * Width + cx - 1;
                // Heights are taken relative to the centre texel to keep float precision for large
                // absolute heights. The weights sum to 1, so adding the centre back gives the same
                // height, and the derivatives sum to 0, so the offset cancels in the gradient.
                float c0 = g[i] - center, c1 = g[i + 1] - center, c2 = g[i + 2] - center;
                // The fourth column is read only off the column line; its weight would be 0 there
                // anyway.
                float c3 = xOnLine ? 0f : g[i + 3] - center;
                float num = ax0 * c0 + ax1 * c1 + ax2 * c2 + ax3 * c3;
                float numX = ad0 * c0 + ad1 * c1 + ad2 * c2 + ad3 * c3;
                float az = r == 0 ? az0 : r == 1 ? az1 : r == 2 ? az2 : az3;
                float dz = r == 0 ? zd0 : r == 1 ? zd1 : r == 2 ? zd2 : zd3;
                iSum += az * num;
                dhdx += az * numX;
                dhdz += dz * num;
            }
            // Any NaN texel in the stencil spreads into these sums, so one missing value voids the
            // whole sample.
            if (float.IsNaN(iSum) || float.IsNaN(dhdx) || float.IsNaN(dhdz)) return false;
            height = center + iSum;
            gradient = new Float2(dhdx, dhdz);
            return true;
        }
    }
}
