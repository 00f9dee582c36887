using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A body's water look: the preset it came from, the deep and shallow colours, how far one
    /// sees down into it, and the foam, ripple, mist, murk and spray multipliers. Lava reads the
    /// foam and ripple numbers as its crust and glow.
    /// </summary>
    public readonly struct WaterLook : IEquatable<WaterLook>
    {
        /// <summary>
        /// Bounds used by Clamped and InRange.
        /// </summary>
        public const float MinClarity = 0.25f;
        public const float MaxClarity = 40f;
        public const float MaxMultiplier = 3f;
        public const float MaxSpray = 3f;

        /// <summary>Defaults: the Auto colours, five metres of clarity, every multiplier one, no spray.</summary>
        public const float DefaultClarity = 5f;
        public const float DefaultMultiplier = 1f;
        public const float DefaultSpray = 0f;

        public WaterLook(WaterLookPreset preset, byte deepR, byte deepG, byte deepB,
            byte shallowR, byte shallowG, byte shallowB,
            float clarity, float foam, float ripples, float mist, float murk, float spray)
        {
            Preset = preset;
            DeepR = deepR;
            DeepG = deepG;
            DeepB = deepB;
            ShallowR = shallowR;
            ShallowG = shallowG;
            ShallowB = shallowB;
            Clarity = clarity;
            Foam = foam;
            Ripples = ripples;
            Mist = mist;
            Murk = murk;
            Spray = spray;
        }

        public WaterLookPreset Preset { get; }
        public byte DeepR { get; }
        public byte DeepG { get; }
        public byte DeepB { get; }
        public byte ShallowR { get; }
        public byte ShallowG { get; }
        public byte ShallowB { get; }

        /// <summary>How far one sees down into the water, in metres (<c>0.25..40</c>).</summary>
        public float Clarity { get; }

        /// <summary>Foam on rapids, falls and around rocks (<c>0..3</c>, 1 = the default).</summary>
        public float Foam { get; }

        /// <summary>Ripples on a river, waves on a lake (<c>0..3</c>, 1 = the default).</summary>
        public float Ripples { get; }

        /// <summary>Mist where falls land (<c>0..3</c>, 1 = the default).</summary>
        public float Mist { get; }

        /// <summary>Mud stirred up where moving water meets the bank (<c>0..3</c>, 1 = the default).</summary>
        public float Murk { get; }

        /// <summary>Spray thrown up by rapids and rocks (<c>0..3</c>, 0 = none, the default).</summary>
        public float Spray { get; }

        /// <summary>The colours follow the biome rather than a chosen preset or custom colours.</summary>
        public bool IsAuto => Preset == WaterLookPreset.Auto;

        /// <summary>
        /// The default look. Its values match PlanCodec's defaults, so an Auto look is written as
        /// nothing at all.
        /// </summary>
        public static WaterLook Auto => new WaterLook(WaterLookPreset.Auto, 32, 64, 76, 59, 89, 87,
            DefaultClarity, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultSpray);

        /// <summary>
        /// The colours and clarity of a preset, with every multiplier at its default. Custom and
        /// any unknown value keep the Auto colours; Custom stays marked Custom.
        /// </summary>
        public static WaterLook FromPreset(WaterLookPreset preset)
        {
            switch (preset)
            {
                case WaterLookPreset.ClearStream: return OfPreset(preset, 24, 70, 84, 96, 140, 128, 8f);
                case WaterLookPreset.Glacial: return OfPreset(preset, 40, 110, 130, 120, 185, 190, 6f);
                case WaterLookPreset.ForestPond: return OfPreset(preset, 22, 44, 30, 64, 84, 52, 3f);
                case WaterLookPreset.Bog: return OfPreset(preset, 36, 30, 18, 78, 66, 40, 1.5f);
                case WaterLookPreset.MountainTarn: return OfPreset(preset, 14, 36, 60, 50, 90, 110, 10f);
                case WaterLookPreset.Mistlands: return OfPreset(preset, 40, 44, 58, 88, 92, 104, 4f);
                case WaterLookPreset.Custom: return Auto.WithPreset(WaterLookPreset.Custom);
                default: return Auto;
            }
        }

        private static WaterLook OfPreset(WaterLookPreset preset, byte deepR, byte deepG, byte deepB,
            byte shallowR, byte shallowG, byte shallowB, float clarity)
        {
            return new WaterLook(preset, deepR, deepG, deepB, shallowR, shallowG, shallowB,
                clarity, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultSpray);
        }

        /// <summary>This look with every value brought into its documented range.</summary>
        /// <remarks>
        /// A non-finite value cannot be brought into range and falls back to its default; an
        /// unknown preset reads as Auto.
        /// </remarks>
        public WaterLook Clamped()
        {
            // Every fallback lies inside its range, so the result always satisfies InRange.
            return new WaterLook(Preset > WaterLookPreset.Custom ? WaterLookPreset.Auto : Preset,
                DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB,
                Clamp(Clarity, MinClarity, MaxClarity, DefaultClarity), Clamp(Foam, 0f, MaxMultiplier, DefaultMultiplier),
                Clamp(Ripples, 0f, MaxMultiplier, DefaultMultiplier), Clamp(Mist, 0f, MaxMultiplier, DefaultMultiplier),
                Clamp(Murk, 0f, MaxMultiplier, DefaultMultiplier), Clamp(Spray, 0f, MaxSpray, DefaultSpray));
        }

        /// <summary>True when the preset is known and every value is within its documented range.</summary>
        public bool InRange => Preset <= WaterLookPreset.Custom && Clarity >= MinClarity && Clarity <= MaxClarity
            && Foam >= 0f && Foam <= MaxMultiplier && Ripples >= 0f && Ripples <= MaxMultiplier
            && Mist >= 0f && Mist <= MaxMultiplier && Murk >= 0f && Murk <= MaxMultiplier
            && Spray >= 0f && Spray <= MaxSpray;

        public WaterLook WithPreset(WaterLookPreset preset) { return new WaterLook(preset, DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB, Clarity, Foam, Ripples, Mist, Murk, Spray); }
        public WaterLook WithMultipliers(float foam, float ripples, float mist) { return new WaterLook(Preset, DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB, Clarity, foam, ripples, mist, Murk, Spray); }
        public WaterLook WithMurk(float murk) { return new WaterLook(Preset, DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB, Clarity, Foam, Ripples, Mist, murk, Spray); }
        public WaterLook WithSpray(float spray) { return new WaterLook(Preset, DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB, Clarity, Foam, Ripples, Mist, Murk, spray); }

        /// <summary>
        /// This look's preset, colours and clarity with the foam, ripple, mist, murk and spray of
        /// <paramref name="other"/>, so a change of preset keeps the body's multipliers.
        /// </summary>
        public WaterLook WithMultipliersOf(WaterLook other) { return new WaterLook(Preset, DeepR, DeepG, DeepB, ShallowR, ShallowG, ShallowB, Clarity, other.Foam, other.Ripples, other.Mist, other.Murk, other.Spray); }

        private static float Clamp(float v, float lo, float hi, float fallback)
        {
            // A NaN would pass through Math.Max and Math.Min unchanged, so non-finite values are
            // replaced first.
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so two looks with NaN fields still compare
        /// equal and hash alike.
        /// </summary>
        public bool Equals(WaterLook other) { return Preset == other.Preset && DeepR == other.DeepR && DeepG == other.DeepG && DeepB == other.DeepB && ShallowR == other.ShallowR && ShallowG == other.ShallowG && ShallowB == other.ShallowB && Clarity.Equals(other.Clarity) && Foam.Equals(other.Foam) && Ripples.Equals(other.Ripples) && Mist.Equals(other.Mist) && Murk.Equals(other.Murk) && Spray.Equals(other.Spray); }
        public override bool Equals(object obj) { return obj is WaterLook && Equals((WaterLook)obj); }
        public override int GetHashCode() { return (int)Preset ^ (DeepR << 8) ^ (DeepG << 16) ^ (DeepB << 24) ^ (ShallowR * 3) ^ (ShallowG * 7) ^ (ShallowB * 11) ^ (Clarity.GetHashCode() * 13) ^ (Foam.GetHashCode() * 17) ^ (Ripples.GetHashCode() * 19) ^ (Mist.GetHashCode() * 23) ^ (Murk.GetHashCode() * 29) ^ (Spray.GetHashCode() * 31); }
    }
}
