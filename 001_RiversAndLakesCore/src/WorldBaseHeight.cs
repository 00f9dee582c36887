using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The ground's base height: inside each ShoreZone cell the heights of the biomes at its
    /// four corners are blended with smoothstep weights, so neighbouring cells agree on a
    /// shared edge; a cell with one biome at all corners takes that biome's height directly.
    /// </summary>
    public static class WorldBaseHeight
    {
        private const double Cell = 64.0;

        public static float Sample(float x, float z, Func<float, float, uint> biomeAt, Func<uint, float, float, float> biomeHeight)
        {
            // x1 and z1 assume a ShoreZone cell is Cell units wide. Neighbouring cells then read
            // the same corner biomes and agree along shared edges.
            ShoreZone zone = ShoreZone.Of(x, z);
            float x0 = zone.MinX;
            float z0 = zone.MinZ;
            float x1 = (float)(x0 + Cell);
            float z1 = (float)(z0 + Cell);
            uint b00 = biomeAt(x0, z0);
            uint b10 = biomeAt(x1, z0);
            uint b01 = biomeAt(x0, z1);
            uint b11 = biomeAt(x1, z1);
            return Blend(x, z, x0, z0, b00, b10, b01, b11, biomeHeight);
        }

        /// <summary>
        /// b0..b3 are the corners at (x0, z0), (x1, z0), (x0, z1) and (x1, z1).
        /// </summary>
        public static float Blend(float x, float z, float x0, float z0, uint b0, uint b1, uint b2, uint b3,
                                  Func<uint, float, float, float> biomeHeight)
        {
            // One biome at all four corners: nothing to blend.
            if (b2 == b0 && b1 == b0 && b3 == b0)
            {
                return biomeHeight(b0, x, z);
            }

            // Smoothstep weights have zero slope at the cell edges. A quarter of the way into the
            // cell gives 0.0625 * 2.5 = 0.15625.
            float tx = SmoothStep(0.0f, 1.0f, (float)((x - x0) / Cell));
            float tz = SmoothStep(0.0f, 1.0f, (float)((z - z0) / Cell));
            // Each biome's height is taken at the sample point, not at its corner.
            float h00 = biomeHeight(b0, x, z);
            float h10 = biomeHeight(b1, x, z);
            float h01 = biomeHeight(b2, x, z);
            float h11 = biomeHeight(b3, x, z);
            return Lerp(Lerp(h00, h10, tx), Lerp(h01, h11, tx), tz);
        }

        public static float SmoothStep(float min, float max, float x)
        {
            float t = (float)Clamp01(((double)x - min) / ((double)max - min));
            return (float)((double)t * t * (3.0 - 2.0 * t));
        }

        public static float Lerp(float a, float b, float t)
        {
            // Exact endpoints at t 0 and 1, so samples on a cell corner return that corner's
            // height unblended.
            if (t <= 0.0f)
            {
                return a;
            }

            if (t >= 1.0f)
            {
                return b;
            }

            return (float)(a * (1.0 - t) + (double)b * t);
        }

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
    }
}
