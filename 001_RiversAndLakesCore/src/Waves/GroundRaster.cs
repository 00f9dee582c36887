using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// Bilinear sampling of the ground raster, whose samples sit at
    /// half-integer coordinates.
    /// </summary>
    public static class GroundRaster
    {
        /// <summary>
        /// Cell index and cell fraction of a coordinate.
        /// </summary>
        public static int Locate(float coordinate, out float fraction)
        {
            // Samples sit at half-integers, so 2.5 lands in cell 2 with fraction 0 and 3.0 in cell
            // 2 with fraction 0.5.
            float g = coordinate - 0.5f;
            int e = (int)Math.Floor(g);
            fraction = g - e;
            return e;
        }

        /// <summary>
        /// Bilinear interpolation of four corner heights.  Returns NaN when
        /// any corner is missing.
        /// </summary>
        public static float Bilinear(float h00, float h10, float h01, float h11,
            float fu, float fv)
        {
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11))
                return float.NaN;
            float a = h00 + (h10 - h00) * fu;
            float b = h01 + (h11 - h01) * fu;
            return a + (b - a) * fv;
        }

        /// <summary>
        /// The ground height at an arbitrary XZ, located in the input's own
        /// patch; NaN outside it.
        /// </summary>
        public static float Sample(ShoreFieldInput input, float x, float z)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            int I = Locate(x, out float fu) - input.OriginI;
            int J = Locate(z, out float fv) - input.OriginJ;
            // The right and top neighbours must exist too, hence I + 1 and J + 1.
            if (I < 0 || J < 0 || I + 1 >= input.Width || J + 1 >= input.Height) return float.NaN;
            int o = input.Index(I, J);
            // Row-major ground with stride Width: o + 1 is the next X sample, o + Width the next Z
            // sample.
            return Bilinear(input.Ground[o], input.Ground[o + 1], input.Ground[o + input.Width], input.Ground[o + input.Width + 1], fu, fv);
        }
    }
}
