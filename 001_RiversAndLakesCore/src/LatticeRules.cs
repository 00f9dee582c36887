using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The decisions a relay lattice makes about two stations, as pure functions of their
    /// water levels and surface distances, kept apart from the lattice's walk so they can
    /// be tested on their own.
    /// </summary>
    public static class LatticeRules
    {
        /// <summary>
        /// Level gap under which stations share one surface: standing water is level to
        /// within a wave.
        /// </summary>
        public const float MergeLevelGap = 0.3f;

        /// <summary>
        /// Level gap up to which neighbour stations are linked.
        /// </summary>
        public const float LinkLevelGap = 0.5f;

        /// <summary>
        /// Surface distance past which neighbour stations must not be joined, because two
        /// stations beside one another in the graph may be two distant places in the world,
        /// and a ramp across that gap would be a sheet through the space between them.
        /// </summary>
        public const float LinkStationGap = 8f;

        /// <summary>
        /// Smallest level clearance that keeps two paths on separate lattices where they cross.
        /// </summary>
        public const float LayerClearance = 2.5f;

        /// <summary>
        /// Whether two relay levels are one surface (see <see cref="MergeLevelGap"/>).
        /// </summary>
        public static bool SameLevel(float a, float b) => Math.Abs(a - b) < MergeLevelGap;

        /// <summary>
        /// Whether two relay levels are close enough to be linked (see <see cref="LinkLevelGap"/>).
        /// </summary>
        public static bool LevelLinked(float a, float b) => Math.Abs(a - b) <= LinkLevelGap;

        /// <summary>
        /// Whether two neighbour stations are close enough in the world that their gap may be
        /// joined by a ramp (see <see cref="LinkStationGap"/>).
        /// </summary>
        public static bool StationLinked(float gap) => gap <= LinkStationGap;

        /// <summary>
        /// Whether two stations at one crossing are close enough in level to share it
        /// (inclusive of <see cref="LayerClearance"/>).
        /// </summary>
        public static bool WithinClearance(float a, float b) => Math.Abs(a - b) <= LayerClearance;

        /// <summary>
        /// The 1 → 0 fade over one clearance (`LayerClearance`): 1 up to half a clearance
        /// of level difference, easing to 0 at one full clearance.
        /// </summary>
        public static float ClearanceFade(float a, float b)
        {
            const float c = LayerClearance;
            // A gap of 1.25 or less gives 1, and a gap of 2.5 gives 0; this relies on Smootherstep
            // holding its result at 0 and 1 outside 0..1.
            return 1f - CubicBSpline.Smootherstep((Math.Abs(a - b) - 0.5f * c) / (0.5f * c));
        }

        /// <summary>
        /// The along-surface gap between two stations: the plain difference of their
        /// positions on an open curve; on a closed one, the shorter way round a loop of
        /// <paramref name="length"/>.
        /// </summary>
        public static float StationGap(float a, float b, float length, bool closed)
        {
            float gap = Math.Abs(a - b);
            // Assumes that a and b lie in 0..length; on a 100-long loop, 5 and 95 are 10 apart,
            // not 90.
            return closed ? Math.Min(gap, length - gap) : gap;
        }
    }
}
