/*
 * Defines the tunable parameters for the surface field and the immutable result that a surface
 * query returns, which carries cell, chart, slice, height, gradient, plan and lattice flags.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Tuning knobs for the surface field.
    /// </summary>
    public sealed class SurfaceFieldSettings
    {
        /// <summary>
        /// Builds a new instance on each read, so changing a settings object taken from Default
        /// does not affect later reads of Default.
        /// </summary>
        public static SurfaceFieldSettings Default => new SurfaceFieldSettings();
        public float BlendWindowFactor { get; set; } = 2.6f;
        public float MinBlendWindow { get; set; } = 3.0f;
        public float ProfileKernelFactor { get; set; } = 4.5f;
        public float RunoutJerk { get; set; } = 0.004f;
        public float LakeRunoutJerk { get; set; } = 0.012f;
        public int ColumnMargin { get; set; } = 6;
    }

    /// <summary>Result of a surface query.</summary>
    public readonly struct SurfaceHit
    {
        /// <summary>
        /// Stores every argument unchecked in a get-only property.
        /// </summary>
        public SurfaceHit(int cell, int chart, int slice, float height,
            Float2 gradient, int plan, SurfaceLattice.CellFlags flags)
        {
            Cell = cell;
            Chart = chart;
            Slice = slice;
            Height = height;
            Gradient = gradient;
            Plan = plan;
            Flags = flags;
        }

        public int Cell { get; }
        public int Chart { get; }
        public int Slice { get; }
        public float Height { get; }
        public Float2 Gradient { get; }
        public int Plan { get; }
        public SurfaceLattice.CellFlags Flags { get; }

        /// <summary>
        /// True whenever the Drape bit is set, whatever other flags are also set.
        /// </summary>
        public bool IsDrape => (Flags & SurfaceLattice.CellFlags.Drape) != 0;
        public bool IsOcean => (Flags & SurfaceLattice.CellFlags.Ocean) != 0;
    }
}
