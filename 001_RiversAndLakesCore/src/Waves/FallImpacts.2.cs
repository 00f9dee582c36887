using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    // The fall's surface, phase 2 (Design/WAVES.md, 'The fall').
    //
    // Where a sheet meets the pool it lands on, the water it drove down keeps going: rings pulsing out
    // from the landing line, and broken water churning around it.
    //
    // This lives in framework-free core rather than in the Unity coordinator because it is sim-side
    // physics the strict oracle mirrors: the coordinator only detects each physics frame's new landings and
    // feeds the candidate registry, and the renderer presents what the activator composes.
    public static class FallImpacts
    {
        // Eight is enough to overlap at descriptor cadence while fitting the wave activator's fixed
        // source budget (Design/WAVES.md physics diagnostics).
        public const int SlotsPerLanding = 8;

        // The mean lifetime of one ring, seconds; each slot's own is spread around it.
        public const float Life = 0.15f;

        // How far a ring is scattered up or down the sheet's axis from the landing line (m).
        public const float Band = 0.8f;

        // A ring's height at full strength.
        public const float MaxHead = 0.5f;

        // The range of a ring's radius (m).
        public const float MinRadius = 0.3f;
        /// <summary>
        /// Radius is spread uniformly from 0.3 to 0.5 m per cycle.
        /// </summary>
        public const float MaxRadius = 0.5f;

        // The churn: ChurnHead at full strength over the landing, fading over ChurnReach downstream of the
        // line, and over ChurnSide past the sheet's edges and behind its head wall.
        public const float ChurnHead = 0.11f;
        /// <summary>
        /// Churn fades out over 4 m downstream, and over 1.5 m at the sides and upstream of the
        /// head wall.
        /// </summary>
        public const float ChurnReach = 4f;
        public const float ChurnSide = 1.5f;

        // The landing speed at which a plunge reaches full strength (m/s).
        public const float FullImpactSpeed = 10f;

        // A liquid contact's plunge strength and how far it is set in from the contact point.
        public const float ContactStrength = 0.55f;
        /// <summary>
        /// Inset is measured in metres from the contact point, and lava entering adds another 0.25
        /// m.
        /// </summary>
        public const float ContactInset = 0.75f;

        // A landing's strength: the landing speed from the lip speed and the free drop, against
        // FullImpactSpeed, times the share of the sheet that falls clear.
        public static float StrengthOf(float lipSpeed, float drop, float clearShare)
        {
            float speed = Math.Max(0f, lipSpeed);
            // This is the impact speed √(v² + 2gh). A 5 m drop from rest gives about 9.9 m/s, for
            // strength 0.99.
            float desire = Sat((float)Math.Sqrt(speed * speed + 2f * 9.81f * Math.Max(0f, drop)) / FullImpactSpeed);
            return desire * Sat(clearShare);
        }

        // A point's distance past the foot along the sheet's own axis; zero on the foot's near side.
        public static float BackOf(float x, float z, float dirX, float dirZ, float footX, float footZ)
        {
            // This is the distance of the point downstream of the foot along the axis. Points
            // upstream of the foot clamp to zero.
            return Math.Max(0f, -((footX - x) * dirX + (footZ - z) * dirZ));
        }

        // The landing as a plunge: where the sheet meets the pool, which way it points, how far the centre
        // lies past the foot, and how hard it lands. 'scale' multiplies the strength.
        public static Plunge Of(FallLanding landing, uint seed, float scale = 1f)
        {
            // A landing with no columns counts as having no clear share, and that zeroes the
            // strength.
            float clearShare = landing.Columns > 0 ? (float)landing.ClearColumns / landing.Columns : 0f;
            Float3 centre = landing.Centre;
            Float3 direction = landing.Direction;
            return new Plunge(centre.X, centre.Z, direction.X, direction.Z, landing.HalfWidth,
                BackOf(centre.X, centre.Z, direction.X, direction.Z, landing.Emitter.Foot.X, landing.Emitter.Foot.Z),
                StrengthOf(landing.Emitter.ApproachSpeed, landing.Drop, clearShare) * Math.Max(0f, scale), seed);
        }

        // A liquid contact as a plunge, set in from the contact point toward the side being entered.
        public static Plunge OfContact(LiquidContact contact, uint seed, float scale, out float level)
        {
            if (contact == null){ throw new ArgumentNullException(nameof(contact)); }

            float toward = contact.LavaEnters ? 1f : -1f;
            float dirX = contact.Direction.X * toward;
            // The contact direction is 2D, so its Y is the world Z.
            float dirZ = contact.Direction.Y * toward;
            float inset = ContactInset + (contact.LavaEnters ? 0.25f : 0f);
            level = contact.Level;
            return new Plunge(contact.Point.X + dirX * inset, contact.Point.Z + dirZ * inset,
                dirX, dirZ, contact.HalfWidth, inset, ContactStrength * Math.Max(0f, scale), seed);
        }

        // The plunge's rings at 'time', one per slot, written into 'into' from 'at': each slot cycles on
        // its own hashed lifetime, and each cycle scatters its ring along and across the landing line.
        // Returns the number written.
        public static int Pulses(Plunge plunge, float time, LocalWaveSource[] into, int at, int slots)
        {
            if (into == null){ throw new ArgumentNullException(nameof(into)); }

            // The count is capped by the slot request, by the eight-slot limit and by the room
            // left in `into`.
            int count = Math.Min(Math.Min(slots, SlotsPerLanding), into.Length - at);
            if (!(plunge.Strength > 0f) || count <= 0){ return 0; }

            float perpX = -plunge.DirZ;
            float perpZ = plunge.DirX;
            for (int slot = 0; slot < count; slot++)
            {
                float life = Life * (0.7f + 0.6f * Unit(Hash(plunge.Seed, (uint)slot, 0xFFFFFFFFu)));
                // Slots are offset by slot/8 of a cycle, so their births stagger rather than pulse
                // together.
                double cell = (double)time / life + slot / (double)SlotsPerLanding;
                double cycle = Math.Floor(cell);
                float phase = (float)(cell - cycle);
                // Each cycle number reseeds the scatter, so a ring jumps to a new place only at
                // its zero crossing.
                uint h = Hash(plunge.Seed, (uint)slot, (uint)(long)cycle);

                // Rings spread across the whole sheet width along the perpendicular, and within
                // ±Band along the flow.
                float along = (Unit(h) * 2 - 1f) * plunge.HalfWidth;
                h = Hash(h, 0x9E3779B9u, 1);
                float back = (Unit(h) * 2 - 1f) * Band;
                h = Hash(h, 0x85EBCA6Bu, 2);
                float height = 0.3f + 0.7f * Unit(h);
                h = Hash(h, 0xC2B2AE35u, 3);
                float radius = MinRadius + (MaxRadius - MinRadius) * Unit(h);

                // sin² rather than sin: a smooth zero at birth and at death, so the coordinator can turn a
                // ring's input on and off without a step.
                float crest = (float)Math.Sin(Math.PI * phase);
                into[at + slot] = new LocalWaveSource(
                    plunge.X + along * perpX + back * plunge.DirX,
                    plunge.Z + along * perpZ + back * plunge.DirZ,
                    radius, plunge.Strength * MaxHead * height * crest * crest);
            }
            return count;
        }

        // The churn over the environment's wet texels: per texel the strongest plunge's ChurnAt, or null
        // where nothing churns.
        public static float[] ChurnLayer(LocalWaveEnv env, IReadOnlyList<Plunge> plunges)
        {
            if (env == null){ throw new ArgumentNullException(nameof(env)); }
            // Returns null, not an all-zero layer, so the caller can skip work when nothing
            // churns.
            if (plunges == null || plunges.Count == 0){ return null; }

            int n = env.Size;
            var rows = new float[n * n];
            bool any = false;
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    int t = row * n + col;
                    // Only texels whose third channel is positive are churned. Others stay at
                    // zero.
                    if (!(env.Texels[t * 4 + 2] > 0f)){ continue; }
                    float x = env.OriginX + col + 0.5f;
                    float z = env.OriginZ + row + 0.5f;

                    float turbulence = 0f;
                    for (int p = 0; p < plunges.Count; p++){ turbulence = Math.Max(turbulence, ChurnAt(plunges[p], x, z)); }

                    rows[t] = turbulence;
                    any |= turbulence > 0f;
                }
            }
            return any ? rows : null;
        }

        // One point's churn from one plunge: faded past the sheet's edges, downstream over ChurnReach, and
        // upstream beyond the head wall (at least ChurnSide back).
        public static float ChurnAt(Plunge plunge, float x, float z)
        {
            float dx = x - plunge.X;
            float dz = z - plunge.Z;
            float along = dx * plunge.DirX + dz * plunge.DirZ;
            float across = Math.Abs(dx * -plunge.DirZ + dz * plunge.DirX);
            // The upstream fade starts at least ChurnSide behind the centre, or further if the
            // foot lies further back.
            float back = Math.Max(plunge.Back, ChurnSide);
            // Churn is full within the half-width and fades to zero ChurnSide beyond it.
            float side = 1f - Smooth((across - plunge.HalfWidth) / ChurnSide);
            float reach = along > 0f
                ? 1f - Smooth(along / ChurnReach)
                : 1f - Smooth((-along - back) / ChurnSide);
            return plunge.Strength * ChurnHead * side * reach;
        }

        static uint Hash(uint a, uint b, uint c)
        {
            unchecked
            {
                // The multiplies bind tighter than the XORs: this is a ^ (b·k1) ^ (c·k2).
                uint h = a ^ b * 0x9E3779B1u ^ c * 0x85EBCA77u;
                h = (h ^ h >> 16) * 0x7FEB352Du;
                h = (h ^ h >> 15) * 0x846CA68Bu;
                return h ^ h >> 16;
            }
        }

        static float Unit(uint h)
        {
            // The top 24 bits give a uniform value in [0, 1) that never reaches 1.
            return (h >> 8) * (1f / 16777216f);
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

        public readonly struct Plunge
        {
            public Plunge(float x, float z, float dirX, float dirZ, float halfWidth, float back, float strength, uint seed)
            {
                X = x; Z = z; DirX = dirX; DirZ = dirZ;
                HalfWidth = halfWidth; Back = back; Strength = strength; Seed = seed;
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
    }
}
