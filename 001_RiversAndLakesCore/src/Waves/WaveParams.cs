/*
 * Holds the wave tuning values as public float fields, lets tools read and write them by string
 * name, and packs them into the thirteen vectors of WaveUniforms. Name access runs through the
 * names array: IndexOf turns a name into a position, and GetAt and SetAt map that position to a
 * field, so all three must list the fields in the same order. TrySet runs Sanitize after each
 * write, and Sanitize can also move other fields that a rule ties together. Writing a public field
 * directly skips that step until Sanitize is called. ToShaderVectors reads the fields as they
 * stand at the moment it is called.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The lake and river wave tuning parameters.
    /// </summary>
    public sealed class WaveParams
    {
        /// <summary>
        /// Most fields in this first group are packed into Lake0 to Lake5 by ToShaderVectors, and
        /// there only ADeep is multiplied by LakeScale.
        /// </summary>
        public float ADeep = 0.13f;
        public float WindMin = 0.8f;
        public float WindMax = 1.5f;
        public float Gamma2 = 0.36f;
        public float HRef = 1.6f;
        public float GMax = 1.6f;
        public float HMin = 0.15f;
        public float CMax = 3.75f;
        /// <summary>
        /// Both periods reach the shader as reciprocals, so Sanitize keeps them at 0.05 or more.
        /// With the defaults, 1/2.4 is about 0.417 and 1/1.7 is about 0.588.
        /// </summary>
        public float Period0 = 2.4f;
        public float Period1 = 1.7f;
        public float Amp1 = 0.4f;
        public float Seed1 = 0.37f;
        /// <summary>
        /// Sanitize keeps DFull at least 0.01 below DMax: DFull 30 with DMax 28 becomes 27.99.
        /// </summary>
        public float DFull = 18f;
        public float DMax = 28f;
        public float WallFade = 0.5f;
        public float RunUp = 3f;
        public float BeachSlope = 0.1f;
        public float KappaDeep = 0.35f;
        public float KappaBreak = 0.85f;
        public float SigmaBreak = 1f;
        public float SwashK = 1.2f;
        public float SteepStart = 0.35f;
        public float SteepSpan = 0.65f;
        public float CrestTint = 0.12f;
        public float LipK = 3f;

        /// <summary>
        /// The three frequencies and three amplitudes fill x, y and z of LakeShore and
        /// LakeShoreAmp, and w is set to 0 in both.
        /// </summary>
        public float ShoreQ1 = 0.0137f;
        public float ShoreQ2 = 0.0101f;
        public float ShoreQ3 = 0.0233f;
        public float ShoreA1 = 0.22f;
        public float ShoreA2 = 0.17f;
        public float ShoreA3 = 0.09f;

        /// <summary>
        /// ToShaderVectors multiplies the river amplitudes and rates by RiverScale. ChopCycle, the
        /// standing speeds, ChopJumpScale, BoilCycle and SurgeRunUp pass through unscaled.
        /// </summary>
        public float ChopPerSpeed = 0.055f;
        public float ChopPerTurbulence = 0.08f;
        public float ChopMax = 0.12f;
        public float ChopCycle = 2f;
        public float StandingAmp = 0.16f;
        public float StandingSpeed0 = 1.8f;
        public float StandingSpeed1 = 3.5f;
        public float ChopJumpScale = 4f;
        public float BoilAmp = 0.3f;
        public float BoilCycle = 2.4f;
        public float Chop2PerTurbulence = 0.04f;

        public float SurgePerSpeed = 0.012f;
        public float SurgePerTurbulence = 0.04f;
        public float SurgeMax = 0.05f;
        public float SurgeRunUp = 0.5f;

        /// <summary>
        /// These act only as multipliers in ToShaderVectors, and RiverScale is also passed on raw
        /// as River2.z.
        /// </summary>
        public float LakeScale = 1f;
        public float RiverScale = 1f;
        /// <summary>
        /// LodStart, LodEnd, LodEnabled and DebugView go unchanged into the Lod vector, in that
        /// order.
        /// </summary>
        public float LodStart = 120f;
        public float LodEnd = 250f;
        public float LodEnabled = 1f;

        public float DebugView = 0f;

        /// <summary>
        /// Tuning names in the order GetAt and SetAt number them, so position i here must be the
        /// field that case i reads and writes. The order differs from the field declarations:
        /// BeachSlope is 45, LipK 46 and the Surge fields 48 to 51. A new field needs an entry here
        /// and the same index in both switches.
        /// </summary>
        private static readonly string[] names =
        {
            "ADeep", "WindMin", "WindMax", "Gamma2", "HRef", "GMax", "HMin", "CMax",
            "Period0", "Period1", "Amp1", "Seed1", "DFull", "DMax", "WallFade", "RunUp",
            "KappaDeep", "KappaBreak", "SigmaBreak", "SwashK", "SteepStart", "SteepSpan", "CrestTint",
            "ShoreQ1", "ShoreQ2", "ShoreQ3", "ShoreA1", "ShoreA2", "ShoreA3",
            "ChopPerSpeed", "ChopPerTurbulence", "ChopMax", "ChopCycle", "StandingAmp", "StandingSpeed0",
            "StandingSpeed1", "ChopJumpScale", "BoilAmp", "BoilCycle",
            "LakeScale", "RiverScale", "LodStart", "LodEnd", "LodEnabled", "DebugView", "BeachSlope", "LipK",
            "Chop2PerTurbulence", "SurgePerSpeed", "SurgePerTurbulence", "SurgeMax", "SurgeRunUp",
        };

        /// <summary>The default parameters.</summary>
        public static WaveParams CreateDefault()
        {
            // Each call returns a new instance holding the field initializer values.
            return new WaveParams();
        }

        /// <summary>An independent copy.</summary>
        public WaveParams Clone()
        {
            // All instance state is float fields, so the member-wise copy shares nothing with the
            // source, and later edits to one do not reach the other.
            return (WaveParams)MemberwiseClone();
        }

        /// <summary>
        /// The largest crest addition the waves are allowed to produce.
        /// </summary>
        public static float MaxDisplacement
        {
            get { return 0.48f; }
        }

        /// <summary>
        /// Packs the fields into a new WaveUniforms on each call. Lake2 takes the reciprocal of
        /// both periods, and the river amplitudes are multiplied by RiverScale: with RiverScale 2,
        /// the default ChopMax of 0.12 becomes 0.24 in River0.w while ChopCycle stays 2.
        /// </summary>
        public WaveUniforms ToShaderVectors()
        {
            var u = new WaveUniforms();
            float riverDimension = RiverScale;

            u.Lake0 = new Float4(ADeep * LakeScale, WindMin, WindMax, Gamma2);
            u.Lake1 = new Float4(HRef, GMax, HMin, CMax);
            u.Lake2 = new Float4(1f / Period0, 1f / Period1, Amp1, Seed1);
            u.Lake3 = new Float4(DFull, DMax, WallFade, RunUp);
            u.Lake4 = new Float4(KappaDeep, KappaBreak, SigmaBreak, SwashK);
            u.Lake5 = new Float4(SteepStart, SteepSpan, LipK, CrestTint);
            u.LakeShore = new Float4(ShoreQ1, ShoreQ2, ShoreQ3, 0f);
            u.LakeShoreAmp = new Float4(ShoreA1, ShoreA2, ShoreA3, 0f);

            u.River0 = new Float4(ChopPerSpeed * riverDimension, ChopPerTurbulence * riverDimension, ChopMax * riverDimension, ChopCycle);
            u.River1 = new Float4(StandingAmp * riverDimension, StandingSpeed0, StandingSpeed1, ChopJumpScale);
            u.River2 = new Float4(BoilAmp * riverDimension, BoilCycle, riverDimension, Chop2PerTurbulence * riverDimension);
            u.River3 = new Float4(SurgePerSpeed * riverDimension, SurgePerTurbulence * riverDimension, SurgeMax * riverDimension, SurgeRunUp);
            u.Lod = new Float4(LodStart, LodEnd, LodEnabled, DebugView);

            return u;
        }

        /// <summary>
        /// The tuning names in index order, exposed as a read-only view of the shared static array.
        /// </summary>
        public static IReadOnlyList<string> Names
        {
            get { return names; }
        }

        /// <summary>
        /// Looks the name up case-insensitively, and returns false with value 0 for an unknown or
        /// null name.
        /// </summary>
        public bool TryGet(string name, out float value)
        {
            value = 0f;
            int i = IndexOf(name);
            if (i < 0) return false;
            value = GetAt(i);
            return true;
        }

        /// <summary>
        /// Refuses unknown names, NaN and infinities without touching any field. Otherwise it
        /// writes and then runs Sanitize, so the stored value can differ from the one passed and
        /// other fields can move: setting Period0 to 0 stores 0.05, and setting HMin to 2 also
        /// lifts HRef from 1.6 to 2. True means the name was found, not that the value was kept as
        /// given.
        /// </summary>
        public bool TrySet(string name, float value)
        {
            int i = IndexOf(name);
            if (i < 0 || float.IsNaN(value) || float.IsInfinity(value)) return false;
            SetAt(i, value);
            Sanitize();
            return true;
        }

        /// <summary>Keeps the values the uniforms take reciprocals of or interpolate across away from their singularities.</summary>
        public void Sanitize()
        {
            // Each line only clamps, so a second call on values already in range changes nothing.
            // The periods and both cycles get a floor of 0.05.
            Period0 = Math.Max(Period0, 0.05f);
            Period1 = Math.Max(Period1, 0.05f);
            ChopCycle = Math.Max(ChopCycle, 0.05f);
            BoilCycle = Math.Max(BoilCycle, 0.05f);
            // SigmaBreak is held within 0 to 1.9: 2.5 becomes 1.9 and -1 becomes 0.
            SigmaBreak = Math.Min(Math.Max(SigmaBreak, 0f), 1.9f);
            SteepSpan = Math.Max(SteepSpan, 0.01f);
            // HMin is clamped before HRef is compared against it. In the other order, an HMin and
            // HRef both at 0 would end with HRef at 0 below HMin at 0.001.
            HMin = Math.Max(HMin, 0.001f);
            HRef = Math.Max(HRef, HMin);
            GMax = Math.Max(GMax, 1f);
            CMax = Math.Max(CMax, 0.1f);
            WallFade = Math.Max(WallFade, 0.01f);
            RunUp = Math.Max(RunUp, 0.01f);
            SurgeRunUp = Math.Max(SurgeRunUp, 0.01f);
            BeachSlope = Math.Min(Math.Max(BeachSlope, 0.005f), 10f);
            // DMax is floored first so the cap on DFull, DMax - 0.01, is at least 0.01. DFull has
            // no lower bound of its own.
            DMax = Math.Max(DMax, 0.02f);
            DFull = Math.Min(DFull, DMax - 0.01f);
            // StandingSpeed1 is pushed to at least StandingSpeed0 + 0.01, so StandingSpeed0 4 with
            // StandingSpeed1 3.5 gives 4.01. StandingSpeed0 itself is not clamped.
            StandingSpeed1 = Math.Max(StandingSpeed1, StandingSpeed0 + 0.01f);
            LipK = Math.Max(LipK, 0f);
        }

        /// <summary>
        /// Linear, ordinal, case-insensitive scan of names, so "hmin" and "HMIN" both find index 6.
        /// Null, and any name not listed, gives -1.
        /// </summary>
        private static int IndexOf(string name)
        {
            if (name == null) return -1;
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private float GetAt(int index)
        {
            // Maps an index to a field in the order of the names array. Its only caller passes an
            // IndexOf result, so the default throw is reached only if names lists an entry with no
            // matching case.
            switch (index)
            {
                case 0: return ADeep; case 1: return WindMin; case 2: return WindMax; case 3: return Gamma2;
                case 4: return HRef; case 5: return GMax; case 6: return HMin; case 7: return CMax;
                case 8: return Period0; case 9: return Period1; case 10: return Amp1; case 11: return Seed1;
                case 12: return DFull; case 13: return DMax; case 14: return WallFade; case 15: return RunUp;
                case 16: return KappaDeep; case 17: return KappaBreak; case 18: return SigmaBreak;
                case 19: return SwashK; case 20: return SteepStart; case 21: return SteepSpan; case 22: return CrestTint;
                case 23: return ShoreQ1; case 24: return ShoreQ2; case 25: return ShoreQ3;
                case 26: return ShoreA1; case 27: return ShoreA2; case 28: return ShoreA3;
                case 29: return ChopPerSpeed; case 30: return ChopPerTurbulence; case 31: return ChopMax; case 32: return ChopCycle;
                case 33: return StandingAmp; case 34: return StandingSpeed0; case 35: return StandingSpeed1;
                case 36: return ChopJumpScale; case 37: return BoilAmp; case 38: return BoilCycle;
                case 39: return LakeScale; case 40: return RiverScale; case 41: return LodStart; case 42: return LodEnd;
                case 43: return LodEnabled; case 44: return DebugView; case 45: return BeachSlope; case 46: return LipK;
                case 47: return Chop2PerTurbulence; case 48: return SurgePerSpeed; case 49: return SurgePerTurbulence;
                case 50: return SurgeMax; case 51: return SurgeRunUp;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        private void SetAt(int index, float value)
        {
            // Mirrors GetAt case for case and applies no rule of its own, since TrySet runs
            // Sanitize right after it.
            switch (index)
            {
                case 0: ADeep = value; break; case 1: WindMin = value; break; case 2: WindMax = value; break; case 3: Gamma2 = value; break;
                case 4: HRef = value; break; case 5: GMax = value; break; case 6: HMin = value; break; case 7: CMax = value; break;
                case 8: Period0 = value; break; case 9: Period1 = value; break; case 10: Amp1 = value; break; case 11: Seed1 = value; break;
                case 12: DFull = value; break; case 13: DMax = value; break; case 14: WallFade = value; break; case 15: RunUp = value; break;
                case 16: KappaDeep = value; break; case 17: KappaBreak = value; break; case 18: SigmaBreak = value; break;
                case 19: SwashK = value; break; case 20: SteepStart = value; break; case 21: SteepSpan = value; break; case 22: CrestTint = value; break;
                case 23: ShoreQ1 = value; break; case 24: ShoreQ2 = value; break; case 25: ShoreQ3 = value; break;
                case 26: ShoreA1 = value; break; case 27: ShoreA2 = value; break; case 28: ShoreA3 = value; break;
                case 29: ChopPerSpeed = value; break; case 30: ChopPerTurbulence = value; break; case 31: ChopMax = value; break; case 32: ChopCycle = value; break;
                case 33: StandingAmp = value; break; case 34: StandingSpeed0 = value; break; case 35: StandingSpeed1 = value; break;
                case 36: ChopJumpScale = value; break; case 37: BoilAmp = value; break; case 38: BoilCycle = value; break;
                case 39: LakeScale = value; break; case 40: RiverScale = value; break; case 41: LodStart = value; break; case 42: LodEnd = value; break;
                case 43: LodEnabled = value; break; case 44: DebugView = value; break; case 45: BeachSlope = value; break; case 46: LipK = value; break;
                case 47: Chop2PerTurbulence = value; break; case 48: SurgePerSpeed = value; break; case 49: SurgePerTurbulence = value; break;
                case 50: SurgeMax = value; break; case 51: SurgeRunUp = value; break;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }
    }
}
