using System;

namespace RiversAndLakes.Core
{
    /// <summary>A grid rectangle in world grid coordinates (inclusive).</summary>
    public readonly struct ShoreGrid : IEquatable<ShoreGrid>
    {
        public ShoreGrid(int x0, int z0, int width, int height)
        {
            X0 = x0;
            Z0 = z0;
            Width = width;
            Height = height;
        }

        public int X0 { get; }
        public int Z0 { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// X1 and Z1 are inclusive; a width of zero gives X1 = X0 - 1, which IsEmpty reports.
        /// </summary>
        public int X1 { get { return X0 + Width - 1; } }
        public int Z1 { get { return Z0 + Height - 1; } }
        public bool IsEmpty { get { return Width <= 0 || Height <= 0; } }

        public bool Equals(ShoreGrid other) { return X0 == other.X0 && Z0 == other.Z0 && Width == other.Width && Height == other.Height; }
        public override bool Equals(object obj) { return obj is ShoreGrid && Equals((ShoreGrid)obj); }
        public override int GetHashCode() { return (((X0 * 397) ^ Z0) * 397 ^ Width) * 397 ^ Height; }
        public override string ToString() { return $"[{X0}..{X1}] x [{Z0}..{Z1}]"; }
    }

    /// <summary>
    /// The grid-cell extents a carve reads, derived from a document's deepest width and its
    /// settings.
    /// </summary>
    public readonly struct ShoreProfile
    {
        private ShoreProfile(float inset, float taper, float jutAmplitude, float spurAmplitude, float jutCap, float jitterReach, float bendReach, float anchorReach)
        {
            Inset = inset;
            Taper = taper;
            JutAmplitude = jutAmplitude;
            SpurAmplitude = spurAmplitude;
            JutCap = jutCap;
            JitterReach = jitterReach;
            BendReach = bendReach;
            AnchorReach = anchorReach;
        }

        /// <summary>Maximum margin width, in grid cells.</summary>
        public float Inset { get; }

        /// <summary>The band, in cells, over which the carve tapers from full depth.</summary>
        public float Taper { get; }

        /// <summary>Close-hull amplitude, in cells.</summary>
        public float JutAmplitude { get; }

        /// <summary>Open-hull amplitude, in cells.</summary>
        public float SpurAmplitude { get; }

        /// <summary>The hull overlay's own cap, in cells.</summary>
        public float JutCap { get; }

        /// <summary>The jitter displacement's reach, in cells, bounded by <see cref="JutCap"/>.</summary>
        public float JitterReach { get; }

        /// <summary>The bend's reach, in cells (zero when bends are off).</summary>
        public float BendReach { get; }

        /// <summary>The anchor's reach, in cells (zero when there is no jitter).</summary>
        public float AnchorReach { get; }

        /// <summary>Distance from a stroke, in cells, at which a carve drops back to zero.</summary>
        public float Cap => Taper + 1.42f + JitterReach + Inset + 1f;

        /// <summary>Reach of the land hill above the bed, in cells.</summary>
        public float LandCap => 48f + JitterReach + 3f;

        /// <summary>Total reach past the bank's own extent, in cells.</summary>
        public float CrownReach => 48f + JitterReach + 6f + 5f;

        /// <summary>The carve fields' fill radius for this profile: wide enough for every reach above, with a margin.</summary>
        public int Margin => (int)Math.Ceiling(Math.Max(Math.Max(Math.Max(LandCap, Cap + 3f), Math.Max(BendReach, AnchorReach)), CrownReach) + 3f + 2f);

        /// <param name="maxInside">The document's deepest width, in cells.</param>
        public static ShoreProfile Of(float maxInside, ShoreSettings settings)
        {
            // Settings are clamped first, so Slope is at least MinSlope and the taper division is
            // finite.
            var s = settings.Clamped();
            // Example: maxInside 2 gives inset 0.5; at 2.4 and above it is 0.6.
            float inset = Math.Min(0.6f, 0.25f * maxInside);
            // At least half a cell and at most 0.9 of the width past the inset. Example: depth 2,
            // slope 0.35, maxInside 10 gives min(11.43, 8.46) = 8.46.
            float taper = Math.Max(0.5f, Math.Min(2f * s.Depth / s.Slope, 0.9f * (maxInside - inset)));
            float jutAmplitude = (float)Math.Sqrt(s.Jitter) * Math.Min(6f, 0.15f * maxInside);
            float reach = Math.Max(0f, maxInside - inset);
            float spurAmplitude = s.Jitter * Math.Min(8f, 1f * reach);
            // Never negative, and it stays 0.75 cells inside the reach; a reach below 0.75 gives
            // zero.
            float jutCap = Math.Max(0f, Math.Min(Math.Min(8f, 0.8f * reach), reach - 0.75f));
            // Bends widen both amplitudes by up to half, then the jut cap bounds the sum.
            float jitterReach = Math.Min(jutCap, jutAmplitude * (1f + 0.5f * s.Bends) + spurAmplitude * (1f + 0.5f * s.Bends));
            float bendReach = s.Bends > 0f ? ShoreBend.Reach(maxInside) : 0f;
            // The anchor must cover both the kernel spread and the seam's rise.
            float anchorReach = s.Jitter > 0f ? Math.Max(ShoreBend.Spread(maxInside), ShoreBend.SeamTo(maxInside)) + 2f : 0f;
            return new ShoreProfile(inset, taper, jutAmplitude, spurAmplitude, jutCap, jitterReach, bendReach, anchorReach);
        }
    }
}
