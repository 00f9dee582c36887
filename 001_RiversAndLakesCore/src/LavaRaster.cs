using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The lava layers of one flow raster slice: how hot and how crusted each lava texel's
    /// surface is, what tears the crust open, and the age and stream line the crust pattern is
    /// carried along. Three layers of four channels per texel, laid out [layer][j][i][channel]:
    /// <list type="bullet">
    /// <item>0: velocity x, velocity z, heat, crust;</item>
    /// <item>1: divergence, shear, lip distance, quench;</item>
    /// <item>2: age, label, shore distance, depth (full floats; the first two are the age texture).</item>
    /// </list>
    /// </summary>
    public static class LavaRaster
    {
        public const int Layers = 3;
        public const int Channels = 4;

        /// <summary>Spreading (1/s) that tears a crust fully open.</summary>
        public const float DivergenceOpen = 0.5f;
        /// <summary>Shear (1/s) that tears a crust fully open.</summary>
        public const float ShearOpen = 1f;
        /// <summary>Distance from a fall's lip within which the crust breaks up as the lava pours over.</summary>
        public const float LipReach = 1.5f;
        /// <summary>Distance from the bank within which the lava chills to a crust.</summary>
        public const float BankReach = 2f;
        /// <summary>Depth (as a share of the raster's full depth) below which lava chills to a crust.</summary>
        public const float ShallowDepth = 0.05f;

        /// <summary>
        /// The slice's lava layers, or null where the slice holds no lava. Lava no body answered
        /// counts as still and fully crusted, and keeps its own column as its stream line, as the
        /// transport gives still cells. <paramref name="shoreDistance"/> and
        /// <paramref name="quench"/> may be null.
        /// </summary>
        public static float[] Slice(byte[] liquid, float[] velocityX, float[] velocityZ, float[] foam,
            float[] divergence, float[] shear, float[] lipDistance, bool[] sampled, float[] shoreDistance,
            float[] depth, float[] age, float[] label, Func<int, float> cellX, float[] quench)
        {
            if (liquid == null) return null;
            int n = liquid.Length;
            bool any = false;
            for (int k = 0; k < n && !any; k++) any = Liquids.Canonical((Liquid)liquid[k]) == Liquid.Lava;
            if (!any) return null;
            float crustTime = LiquidFlow.Lava.CrustTime;
            var layers = new float[n * Layers * Channels];
            for (int k = 0; k < n; k++)
            {
                if (Liquids.Canonical((Liquid)liquid[k]) != Liquid.Lava) continue;
                bool moving = sampled != null && sampled[k];
                float cellAge = moving ? Math.Max(age[k], 0f) : FlowTransport.AgeMax;
                float chill = Quench(quench, k);
                // The crust grows with the surface's age, and thickens on the banks and in the
                // shallows; water contact chills it at once.
                float grown = crustTime > 0f ? 1f - (float)Math.Exp(-cellAge / crustTime) : 0f;
                if (shoreDistance != null) grown = Math.Max(grown, 1f - Clamp01(shoreDistance[k] / BankReach));
                if (depth != null) grown = Math.Max(grown, 1f - Clamp01(depth[k] / ShallowDepth));
                grown = Math.Max(grown, chill);
                // Spreading, shear, churning and a fall's lip tear it open again.
                float open = 0f;
                if (moving)
                {
                    open = Math.Max(Clamp01(divergence[k] / DivergenceOpen), Clamp01(Math.Abs(shear[k]) / ShearOpen));
                    open = Math.Max(open, Clamp01(foam[k]));
                    open = Math.Max(open, 1f - Clamp01(lipDistance[k] / LipReach));
                }
                float crust = grown * (1f - open) * (1f - chill) + chill;
                // Heat is what shows through the crust, cooling with age where it is exposed.
                float heat = (1f - crust) * (crustTime > 0f ? (float)Math.Exp(-cellAge / (4f * crustTime)) : 1f);

                int l0 = k * Channels, l1 = (n + k) * Channels, l2 = (2 * n + k) * Channels;
                layers[l0] = moving ? velocityX[k] : 0f;
                layers[l0 + 1] = moving ? velocityZ[k] : 0f;
                layers[l0 + 2] = heat;
                layers[l0 + 3] = crust;
                layers[l1] = moving ? divergence[k] : 0f;
                layers[l1 + 1] = moving ? shear[k] : 0f;
                layers[l1 + 2] = lipDistance[k];
                layers[l1 + 3] = chill;
                layers[l2] = cellAge;
                layers[l2 + 1] = moving ? label[k] : cellX(k);
                layers[l2 + 2] = shoreDistance != null ? shoreDistance[k] : 0f;
                layers[l2 + 3] = depth != null ? depth[k] : 0f;
            }
            return layers;
        }

        private static float Quench(float[] quench, int k) => quench != null ? Clamp01(quench[k]) : 0f;

        private static float Clamp01(float value)
        {
            if (!(value > 0f)) return 0f;
            return value > 1f ? 1f : value;
        }
    }
}
