using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves {
    /// <summary>
    /// The impact layer of falls: where a jet lands, short-lived pulses spread, and a
    /// churn keeps the surface broken downstream of the plunge.
    /// </summary>
    public static class FallImpacts {
        /// <summary>Pulse slots per landing.</summary>
        public const int SlotsPerLanding = 8;

        /// <summary>Base lifetime of a pulse (seconds); each slot scales it by 0.7 to 1.3.</summary>
        public const float Life = 0.15f;

        /// <summary>Spread of pulse centres along the plunge direction (metres, either way).</summary>
        public const float Band = 0.8f;

        /// <summary>Maximum head.</summary>
        public const float MaxHead = 0.5f;

        /// <summary>Pulse radius limits.</summary>
        public const float MinRadius = 0.3f, MaxRadius = 0.5f;

        /// <summary>Churn head as a share of the plunge strength.</summary>
        public const float ChurnHead = 0.11f;

        /// <summary>Churn fade: <see cref="ChurnReach"/> metres ahead, <see cref="ChurnSide"/> beside the sheet and behind it.</summary>
        public const float ChurnReach = 4f, ChurnSide = 1.5f;

        /// <summary>Impact speed where the strength reaches 1.</summary>
        public const float FullImpactSpeed = 10f;

        /// <summary>The strength of a liquid contact's plunge.</summary>
        public const float ContactStrength = 0.55f;

        /// <summary>How far ahead of the contact point its plunge sits (metres).</summary>
        public const float ContactInset = 0.75f;

        /// <summary>The impact speed from lip speed and drop, over <see cref="FullImpactSpeed"/>, scaled by the clear share.</summary>
        public static float StrengthOf(float lipSpeed, float drop, float clearShare) {
            float speed = Math.Max(0f, lipSpeed);
            // Impact speed is sqrt(v² + 2·9.81·drop). For example, lip 2 m/s and drop 3 m give
            // sqrt(62.86) ≈ 7.93, a strength of 0.793 times the clear share. A 5.1 m drop from
            // rest already reaches 1.
            return Sat((float)Math.Sqrt(speed * speed + 2f * WaveConstants.WW_G * Math.Max(0f, drop)) / FullImpactSpeed) * Sat(clearShare);
        }

        /// <summary>How far a point sits ahead of the foot along the plunge direction (metres, clamped at 0).</summary>
        public static float BackOf(float x, float z, float dirX, float dirZ, float footX, float footZ) { return Math.Max(0f, -((footX - x) * dirX + (footZ - z) * dirZ)); }

        /// <summary>A landing's plunge.</summary>
        public static Plunge Of(FallLanding landing, uint seed, float scale = 1f) {
            // A landing with no columns gets share 0, so its strength is 0 and it writes no
            // pulses.
            float share = landing.Columns > 0 ? (float)landing.ClearColumns / landing.Columns : 0f;
            Float3 centre = landing.Centre, direction = landing.Direction;
            return new Plunge(centre.X, centre.Z, direction.X, direction.Z, landing.HalfWidth, BackOf(centre.X, centre.Z, direction.X, direction.Z, landing.Span.Foot.X, landing.Span.Foot.Z),
                StrengthOf(landing.Emitter.ApproachSpeed, landing.Drop, share) * Math.Max(0f, scale), seed);
        }

        /// <summary>The same pulse-and-churn drive, sourced by a <see cref="LiquidContact"/>; lava entering turns the direction round and sits a little further in.</summary>
        public static Plunge OfContact(LiquidContact contact, uint seed, float scale, out float level) {
            if (contact == null) throw new ArgumentNullException("contact");
            // When lava enters, the contact direction is kept; otherwise it is reversed. The
            // contact's Y component is read as the Z direction.
            float sign = contact.LavaEnters ? 1f : -1f;
            float dirX = contact.Direction.X * sign, dirZ = contact.Direction.Y * sign;
            float inset = ContactInset + (contact.LavaEnters ? 0.25f : 0f);
            level = contact.Level;
            // Back equals the inset: 0.75 m, or 1 m when lava enters.
            return new Plunge(contact.Point.X + dirX * inset, contact.Point.Z + dirZ * inset, dirX, dirZ, contact.HalfWidth, inset, ContactStrength * Math.Max(0f, scale), seed);
        }

        public readonly struct Plunge {
            public Plunge(float x, float z, float dirX, float dirZ, float halfWidth, float back, float strength, uint seed) {
                X = x; Z = z; DirX = dirX; DirZ = dirZ; HalfWidth = halfWidth; Back = back; Strength = strength; Seed = seed;
            }
            public float X { get; }
            public float Z { get; }
            public float DirX { get; }
            public float DirZ { get; }
            public float HalfWidth { get; }
            public float Back { get; }
            public float Strength { get; }
            public uint Seed { get; }
        }

        /// <summary>Writes up to min(<see cref="SlotsPerLanding"/>, slots) pulses at <paramref name="at"/>; returns the count written. Each slot cycles with its own lifetime; its centre and radius are hashed per cycle and its strength swells as sin^2 over the cycle. Writes nothing without strength.</summary>
        public static int Pulses(Plunge plunge, float time, LocalWaveSource[] into, int at, int slots) {
            if (into == null) throw new ArgumentNullException("into");
            // The room left after at also bounds the count. An at past the end gives zero or less,
            // so nothing is written.
            int count = Math.Min(Math.Min(slots, SlotsPerLanding), into.Length - at);
            // The negated comparison also rejects a NaN strength.
            if (!(plunge.Strength > 0f) || count <= 0) return 0;
            float normalX = -plunge.DirZ, normalZ = plunge.DirX;
            for (int s = 0; s < count; s++) {
                // Each slot's lifetime lies in [0.105, 0.195) s and stays fixed, since no phase
                // goes into this hash.
                float life = Life * (0.7f + 0.6f * Unit(Hash(plunge.Seed, (uint)s, uint.MaxValue)));
                // The s / 8 offset staggers the slots so they do not restart together.
                double raw = (double)time / life + (double)s / SlotsPerLanding;
                double phase = Math.Floor(raw);
                float age = (float)(raw - phase);
                // Hashing the cycle number gives each new cycle a fresh centre and radii.
                uint h = Hash(plunge.Seed, (uint)s, (uint)(long)phase);
                float lateral = (Unit(h) * 2f - 1f) * plunge.HalfWidth;
                h = Hash(h, 0x9E3779B9u, 1u);
                float along = (Unit(h) * 2f - 1f) * Band;
                h = Hash(h, 0x85EBCA6Bu, 2u);
                // majorRadius spans [0.3, 1.0) and only scales strength. minorRadius is the radius
                // that gets written.
                float majorRadius = MinRadius + 0.7f * Unit(h);
                h = Hash(h, 0xC2B2AE35u, 3u);
                float minorRadius = MinRadius + (MaxRadius - MinRadius) * Unit(h);
                // sin² is 0 at the start and end of a cycle and 1 midway. For example, strength
                // 0.8 with majorRadius 0.5 peaks at 0.8 · 0.5 · 0.5 = 0.2.
                float swell = (float)Math.Sin(Math.PI * age);
                into[at + s] = new LocalWaveSource(plunge.X + lateral * normalX + along * plunge.DirX, plunge.Z + lateral * normalZ + along * plunge.DirZ, minorRadius, plunge.Strength * 0.5f * majorRadius * swell * swell);
            }
            return count;
        }

        /// <summary>The churn per texel of the environment, the strongest plunge's on each water texel; null when nothing churns.</summary>
        public static float[] ChurnLayer(LocalWaveEnv env, IReadOnlyList<Plunge> plunges) {
            if (env == null) throw new ArgumentNullException("env");
            if (plunges == null || plunges.Count == 0) return null;
            int size = env.Size;
            float[] churn = new float[size * size];
            bool any = false;
            for (int z = 0; z < size; z++) for (int x = 0; x < size; x++) {
                int i = z * size + x;
                // Only texels with a positive third channel churn; NaN fails this test too.
                if (!(env.Texels[i * 4 + 2] > 0f)) continue;
                float wx = env.OriginX + x + 0.5f, wz = env.OriginZ + z + 0.5f;
                float most = 0f;
                for (int p = 0; p < plunges.Count; p++) most = Math.Max(most, ChurnAt(plunges[p], wx, wz));
                churn[i] = most;
                any |= most > 0f;
            }
            // Returns null when every texel is zero, so callers can skip the layer.
            return any ? churn : null;
        }

        /// <summary>The churn of one plunge at a point: fading <see cref="ChurnReach"/> metres ahead, and <see cref="ChurnSide"/> beside the sheet and behind its back.</summary>
        public static float ChurnAt(Plunge plunge, float x, float z) {
            float dx = x - plunge.X, dz = z - plunge.Z;
            float ahead = dx * plunge.DirX + dz * plunge.DirZ;
            float side = Math.Abs(dx * -plunge.DirZ + dz * plunge.DirX);
            // Behind the plunge, churn stays full for at least ChurnSide metres before it fades.
            float back = Math.Max(plunge.Back, ChurnSide);
            float across = 1f - Smooth((side - plunge.HalfWidth) / ChurnSide);
            // For example, on the axis 2 m ahead, Smooth(0.5) = 0.5, so strength 1 gives 0.11 ·
            // 0.5 = 0.055.
            float along = ahead > 0f ? 1f - Smooth(ahead / ChurnReach) : 1f - Smooth((-ahead - back) / ChurnSide);
            return plunge.Strength * ChurnHead * across * along;
        }

        static uint Hash(uint a, uint b, uint c) {
            uint x = a ^ (b * 0x9E3779B1u) ^ (c * 0x85EBCA77u);
            x = (x ^ (x >> 16)) * 0x7FEB352Du;
            x = (x ^ (x >> 15)) * 0x846CA68Bu;
            return x ^ (x >> 16);
        }
        /// <summary>
        /// The top 24 bits over 2^24 give a value in [0, 1) that a float holds exactly.
        /// </summary>
        static float Unit(uint h) { return (h >> 8) * (1f / 16777216f); }
        static float Smooth(float t) { t = Sat(t); return t * t * (3f - 2f * t); }
        static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
    }
}
