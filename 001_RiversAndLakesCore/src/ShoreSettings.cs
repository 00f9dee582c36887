using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The shore's controls: how deep the water draws, how jittered its outline is, how
    /// steeply the bed falls away, how raised the land alongside sits and how much it varies,
    /// how strongly the outline bends, the paint width, the reed and pebble densities, and a
    /// seed that varies the outline.
    /// </summary>
    public readonly struct ShoreSettings : IEquatable<ShoreSettings>
    {
        /// <summary>
        /// Bounds used by Clamped and InRange.
        /// </summary>
        public const float MinDepth = 0.5f;
        public const float MaxDepth = 8;
        public const float MinSlope = 0.1f;
        public const float MaxSlope = 1.5f;
        public const float MaxBankHeight = 3;
        public const float MaxBankVariation = 2;

        /// <summary>Default <see cref="Bends"/>.</summary>
        public const float DefaultBends = 0.6f;

        public const float MinPaintWidth = 0.5f;
        public const float MaxPaintWidth = 1.5f;
        public const float MaxScatter = 2f;

        /// <summary>
        /// Overloads leave the bank fields and bends at zero; paint width, reeds and pebbles
        /// default to one.
        /// </summary>
        public ShoreSettings(float depth, float jitter, float slope, int seed)
            : this(depth, jitter, slope, 0f, 0f, 0f, seed)
        {
        }

        public ShoreSettings(float depth, float jitter, float slope, float bankHeight, float bankVariation, int seed)
            : this(depth, jitter, slope, bankHeight, bankVariation, 0f, seed)
        {
        }

        public ShoreSettings(float depth, float jitter, float slope, float bankHeight, float bankVariation, float bends, int seed)
            : this(depth, jitter, slope, bankHeight, bankVariation, bends, 1f, seed)
        {
        }

        public ShoreSettings(float depth, float jitter, float slope, float bankHeight, float bankVariation, float bends, float paintWidth, int seed)
            : this(depth, jitter, slope, bankHeight, bankVariation, bends, paintWidth, 1f, 1f, seed)
        {
        }

        public ShoreSettings(float depth, float jitter, float slope, float bankHeight, float bankVariation, float bends, float paintWidth, float reeds, float pebbles, int seed)
        {
            Depth = depth;
            Jitter = jitter;
            Slope = slope;
            BankHeight = bankHeight;
            BankVariation = bankVariation;
            Bends = bends;
            PaintWidth = paintWidth;
            Reeds = reeds;
            Pebbles = pebbles;
            Seed = seed;
        }

        public float Depth { get; }
        public float Jitter { get; }
        public float Slope { get; }
        public float BankHeight { get; }
        public float BankVariation { get; }

        /// <summary>
        /// How strongly the outline follows its own curvature. <c>0..1</c>, default <see cref="DefaultBends"/>.
        /// </summary>
        public float Bends { get; }

        /// <summary>Paint width relative to the mapped centerline (0.5 narrow – 1.5 wide).</summary>
        public float PaintWidth { get; }

        /// <summary>Density of the margin's reed stipple (<c>0..2</c>, 1 = the default, 0 = none).</summary>
        public float Reeds { get; }

        /// <summary>Density of the shallow shelf's pebbles (<c>0..2</c>, 1 = the default). The sibling to <see cref="Reeds"/>.</summary>
        public float Pebbles { get; }

        public int Seed { get; }

        /// <summary>
        /// Default uses the seven-argument constructor, so paint width, reeds and pebbles are one.
        /// </summary>
        public static ShoreSettings Default => new ShoreSettings(2f, 0.4f, 0.35f, 0f, 0f, DefaultBends, 0);

        /// <summary>This settings with every value brought into its documented range.</summary>
        /// <remarks>
        /// A non-finite value cannot be brought into range and falls back to its default.
        /// </remarks>
        public ShoreSettings Clamped()
        {
            // Every fallback lies inside its range, so the result always satisfies InRange.
            return new ShoreSettings(Clamp(Depth, MinDepth, MaxDepth, 2f), Clamp(Jitter, 0f, 1f, 0.4f), Clamp(Slope, MinSlope, MaxSlope, 0.35f), Clamp(BankHeight, 0f, MaxBankHeight, 0f), Clamp(BankVariation, 0f, MaxBankVariation, 0f), Clamp(Bends, 0f, 1f, DefaultBends), Clamp(PaintWidth, MinPaintWidth, MaxPaintWidth, 1f), Clamp(Reeds, 0f, MaxScatter, 1f), Clamp(Pebbles, 0f, MaxScatter, 1f), Seed);
        }

        /// <summary>True when every value is within its documented range.</summary>
        public bool InRange => Depth >= MinDepth && Depth <= MaxDepth && Jitter >= 0f && Jitter <= 1f && Slope >= MinSlope && Slope <= MaxSlope && BankHeight >= 0f && BankHeight <= MaxBankHeight && BankVariation >= 0f && BankVariation <= MaxBankVariation && Bends >= 0f && Bends <= 1f && PaintWidth >= MinPaintWidth && PaintWidth <= MaxPaintWidth && Reeds >= 0f && Reeds <= MaxScatter && Pebbles >= 0f && Pebbles <= MaxScatter;

        public ShoreSettings WithDepth(float depth) { return new ShoreSettings(depth, Jitter, Slope, BankHeight, BankVariation, Bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithJitter(float jitter) { return new ShoreSettings(Depth, jitter, Slope, BankHeight, BankVariation, Bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithSlope(float slope) { return new ShoreSettings(Depth, Jitter, slope, BankHeight, BankVariation, Bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithBankHeight(float height) { return new ShoreSettings(Depth, Jitter, Slope, height, BankVariation, Bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithBankVariation(float variation) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, variation, Bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithBends(float bends) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, BankVariation, bends, PaintWidth, Reeds, Pebbles, Seed); }
        public ShoreSettings WithPaintWidth(float width) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, BankVariation, Bends, width, Reeds, Pebbles, Seed); }
        public ShoreSettings WithReeds(float reeds) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, BankVariation, Bends, PaintWidth, reeds, Pebbles, Seed); }
        public ShoreSettings WithPebbles(float pebbles) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, BankVariation, Bends, PaintWidth, Reeds, pebbles, Seed); }
        public ShoreSettings WithSeed(int seed) { return new ShoreSettings(Depth, Jitter, Slope, BankHeight, BankVariation, Bends, PaintWidth, Reeds, Pebbles, seed); }

        private static float Clamp(float v, float lo, float hi, float fallback)
        {
            // A NaN would pass through Math.Max and Math.Min unchanged, so non-finite values are
            // replaced first.
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so two settings with NaN fields still compare
        /// equal and hash alike.
        /// </summary>
        public bool Equals(ShoreSettings other) { return Depth.Equals(other.Depth) && Jitter.Equals(other.Jitter) && Slope.Equals(other.Slope) && BankHeight.Equals(other.BankHeight) && BankVariation.Equals(other.BankVariation) && Bends.Equals(other.Bends) && PaintWidth.Equals(other.PaintWidth) && Reeds.Equals(other.Reeds) && Pebbles.Equals(other.Pebbles) && Seed == other.Seed; }
        public override bool Equals(object obj) { return obj is ShoreSettings && Equals((ShoreSettings)obj); }
        public override int GetHashCode() { return Depth.GetHashCode() ^ (Jitter.GetHashCode() * 3) ^ (Slope.GetHashCode() * 7) ^ (BankHeight.GetHashCode() * 11) ^ (BankVariation.GetHashCode() * 13) ^ (Bends.GetHashCode() * 17) ^ (PaintWidth.GetHashCode() * 19) ^ (Reeds.GetHashCode() * 23) ^ (Pebbles.GetHashCode() * 29) ^ Seed; }
    }
}
