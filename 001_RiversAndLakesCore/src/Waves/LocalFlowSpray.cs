using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The spray strength of a cell: the water piled above the static level, the
    /// static flow speed and dry water ahead along the flow.
    /// </summary>
    public static class LocalFlowSpray
    {
        /// <summary>The pile range over which spray fades in.</summary>
        public const float PileMin = 0.1f;
        public const float PileFull = 0.4f;
        /// <summary>The static speed range over which spray fades in.</summary>
        public const float SpeedMin = 1f;
        public const float SpeedFull = 2f;
        /// <summary>Cells looked at ahead along the flow.</summary>
        public const int AheadCells = 4;

        /// <summary>
        /// One cell's spray: pile, speed and the water ahead, faded by wetness, by
        /// the cell's relaxation and near the edge; zero on the border ring and on
        /// uncovered cells.
        /// </summary>
        public static float Strength(LocalFlowSim sim, LocalFlowStatics statics, float[] low, int i, int j, int edgeCells)
        {
            int n = statics.N;
            // The border ring is skipped because Ahead and StaticSpeed read the cells at k − 1 and
            // k − n.
            if (i < 1 || j < 1 || i > n - 2 || j > n - 2) return 0f;
            int k = j * n + i;
            float lowLevel, targetLevel;
            if (!(statics.Mask[k] > 0f)
                || !LocalFlowSim.SampleLow(low, statics.LowSize, sim.OriginX, sim.OriginZ, sim.CellX(i), sim.CellZ(j), out lowLevel, out _, out _)
                || !LocalFlowSim.SampleLow(statics.Target, statics.LowSize, sim.OriginX, sim.OriginZ, sim.CellX(i), sim.CellZ(j), out targetLevel, out _, out _))
                return 0f;
            // Spray starts at a pile of 0.1 m and reaches full strength at 0.4 m. The same
            // low-grid and setup removal as Output is applied.
            float v = Smooth((sim.H[k] - statics.Depth[k] - (lowLevel - targetLevel) - statics.SetUpDetail[k] - PileMin) / (PileFull - PileMin))
                * Smooth((StaticSpeed(statics, k) - SpeedMin) / (SpeedFull - SpeedMin))
                * Ahead(sim, statics, i, j);
            float wet = Sat(sim.H[k] / LocalFlowSim.WetDepth);
            // Cells relaxing at BoundaryRelax or faster get no spray.
            float relax = 1f - Sat(statics.Relax[k] / LocalFlowSim.BoundaryRelax);
            return v * wet * relax * LocalFlowSim.EdgeT(n, i, j, edgeCells);
        }

        /// <summary>1 when a cell within AheadCells along the static flow direction
        /// is not wet; 0 in still water, past the grid's edge or when all are wet.</summary>
        public static float Ahead(LocalFlowSim sim, LocalFlowStatics statics, int i, int j)
        {
            int n = statics.N;
            int k = j * n + i;
            // The static velocity at the centre is the mean of the two faces around the cell.
            float ux = 0.5f * (statics.Ux[k] + statics.Ux[k - 1]);
            float uz = 0.5f * (statics.Uz[k] + statics.Uz[k - n]);
            float speed = (float)Math.Sqrt(ux * ux + uz * uz);
            if (!(speed > 0.001f)) return 0f; // still water
            ux /= speed; uz /= speed;
            for (int m = 1; m <= AheadCells; m++)
            {
                // The unit direction is stepped m cells and rounded. For example, ux 0.6 at m = 1
                // lands 1 cell over.
                int si = i + (int)Math.Floor(ux * m + 0.5f), sj = j + (int)Math.Floor(uz * m + 0.5f);
                if (si < 0 || sj < 0 || si >= n || sj >= n) return 0f; // past the grid's edge
                // Shallow water ahead of a fast pile marks a front that throws spray.
                if (!(sim.H[sj * n + si] > LocalFlowSim.WetDepth)) return 1f;
            }
            return 0f;
        }

        static float StaticSpeed(LocalFlowStatics statics, int k)
        {
            // The fastest of the cell's four faces is used, not the mean.
            return Math.Max(Math.Max(Math.Abs(statics.Ux[k]), Math.Abs(statics.Ux[k - 1])),
                Math.Max(Math.Abs(statics.Uz[k]), Math.Abs(statics.Uz[k - statics.N])));
        }

        static float Smooth(float t)
        {
            t = Sat(t);
            return t * t * (3f - 2f * t);
        }

        static float Sat(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
