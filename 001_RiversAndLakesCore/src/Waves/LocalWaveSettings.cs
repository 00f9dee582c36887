using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// Settings of the local wave unit: its grid, cell size, depth cap, damping and amplitude.
    /// </summary>
    public sealed class LocalWaveSettings
    {
        public int Resolution = 256;
        public float CellSize = 0.25f;

        /// <summary>Depth cap for the surface columns on top of the flow.</summary>
        public float MaxWaveDepth = 0.35f;

        public float Damping = 0.25f;
        public float MaxAmplitude = 0.2f;

        /// <summary>
        /// The domain's span on one axis: the resolution times the cell size, 64 m at the 256 x 0.25 default.
        /// </summary>
        public int DomainMetres => (int)Math.Round(Resolution * CellSize);

        /// <summary>Cells of the boundary at the edges: an eighth of the resolution, at least four.</summary>
        public int EdgeCells => Math.Max(4, Resolution / 8);

        /// <summary>
        /// Clamps the settings into what the local layer can run: a 128, 256 or 512 grid, a cell size of 0.125,
        /// 0.25 or 0.5, and bounded depth, damping and amplitude.
        /// </summary>
        public LocalWaveSettings Sanitized()
        {
            // The thresholds are midpoints between allowed values. A NaN cell size fails both
            // tests and becomes 0.5.
            int resolution = Resolution <= 192 ? 128 : (Resolution <= 384 ? 256 : 512);
            float cellSize = CellSize <= 0.1875f ? 0.125f : (CellSize <= 0.375f ? 0.25f : 0.5f);
            // This returns a new instance and leaves the original unchanged.
            return new LocalWaveSettings
            {
                Resolution = resolution,
                CellSize = cellSize,
                MaxWaveDepth = Clamp(MaxWaveDepth, 0.1f, 1.0f),
                Damping = Clamp(Damping, 0f, 4f),
                MaxAmplitude = Clamp(MaxAmplitude, 0.02f, 0.4f),
            };
        }

        /// <summary>
        /// NaN fails the first test and becomes lo.
        /// </summary>
        private static float Clamp(float v, float lo, float hi) => v >= lo ? (v > hi ? hi : v) : lo;
    }
}
