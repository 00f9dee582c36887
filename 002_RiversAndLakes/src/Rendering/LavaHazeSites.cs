using System;
using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// A lava fall as the heat haze sees it: its foot, its lip, its half-width and its drop.
    /// </summary>
    internal readonly struct LavaHazeFall
    {
        public LavaHazeFall(Float3 foot, Float3 lip, float halfWidth, float drop)
        {
            Foot = foot; Lip = lip; HalfWidth = halfWidth; Drop = drop;
        }

        /// <summary>Where the fall lands.</summary>
        public Float3 Foot { get; }

        /// <summary>Where the fall pours over.</summary>
        public Float3 Lip { get; }

        public float HalfWidth { get; }

        public float Drop { get; }

        /// <summary>The haze's view of a derived fall.</summary>
        public static LavaHazeFall Of(PlanVolumes.FallEmitter fall)
        {
            if (fall == null) throw new ArgumentNullException(nameof(fall));
            return new LavaHazeFall(fall.Foot, fall.Lip, fall.HalfWidth, fall.Drop);
        }
    }

    /// <summary>
    /// One haze card: an upright, eye-facing quad standing on the lava, its shimmer rising from
    /// <see cref="Base"/>.
    /// </summary>
    internal readonly struct LavaHazeSite
    {
        public LavaHazeSite(Float3 @base, float halfWidth, float height, float pull, float seed, float strength)
        {
            Base = @base; HalfWidth = halfWidth; Height = height; Pull = pull; Seed = seed; Strength = strength;
        }

        /// <summary>The foot of the card, on the lava surface.</summary>
        public Float3 Base { get; }

        /// <summary>Half the card's width.</summary>
        public float HalfWidth { get; }

        /// <summary>How high the shimmer rises above the base.</summary>
        public float Height { get; }

        /// <summary>
        /// How far the card is drawn towards the eye, so the hot surface (or the fall's curtain)
        /// in front of its foot does not cut the haze off.
        /// </summary>
        public float Pull { get; }

        /// <summary>The card's own phase, 0 to 1, so neighbouring cards waver out of step.</summary>
        public float Seed { get; }

        /// <summary>How strongly the card bends the view, 0 to 1.</summary>
        public float Strength { get; }
    }

    /// <summary>
    /// The pure rules behind the haze cards: one card over each patch of hot surface, one
    /// standing up the face of each fall.
    /// </summary>
    internal static class LavaHazeSites
    {
        /// <summary>The side of a surface card's patch, in blocks.</summary>
        public const float PatchSize = 8f;

        /// <summary>How much wider than its patch a card is drawn, so neighbours overlap.</summary>
        public const float Overlap = 1.25f;

        /// <summary>
        /// The share of a patch's cells that must hold lava for its card to reach the lava's own
        /// strength.
        /// </summary>
        public const float FullCover = 0.25f;

        /// <summary>A surface card weaker than this is not made.</summary>
        public const float MinStrength = 0.05f;

        /// <summary>The shimmer's rise over crusted lava, and what full heat adds to it.</summary>
        public const float RiseBase = 1.5f;
        public const float RisePerHeat = 2.5f;

        /// <summary>How far a fall's card reaches past its sides and above its lip.</summary>
        public const float FallMargin = 1f;

        /// <summary>
        /// Bins a body's surface samples into <see cref="PatchSize"/> patches (and vertical bands
        /// of the same size, so a brink and the runout below it get separate cards), one card
        /// at each patch's heat-weighted centre, as tall as the lava there is hot; each fall
        /// adds a card from its foot to above its lip, at full strength.
        /// </summary>
        public static List<LavaHazeSite> Build(IReadOnlyList<LavaLightSample> samples,
            IReadOnlyList<LavaHazeFall> falls)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));

            var patches = LavaLightPlacement.Patches(samples, PatchSize);
            var result = new List<LavaHazeSite>(patches.Count + (falls != null ? falls.Count : 0));
            float full = FullCover * PatchSize * PatchSize;
            foreach (var (at, heat, count) in patches)
            {
                float strength = heat * Clamp01(count / full);
                if (strength < MinStrength) continue;
                // The card is pulled towards the eye by half its patch, so it covers the patch's
                // near half too.
                result.Add(new LavaHazeSite(at, 0.5f * PatchSize * Overlap, RiseBase + RisePerHeat * heat,
                    0.5f * PatchSize, Seed(at), strength));
            }

            if (falls != null)
                foreach (var f in falls)
                {
                    if (!IsFinite(f.Foot.X) || !IsFinite(f.Foot.Y) || !IsFinite(f.Foot.Z))
                        continue;
                    // The card stands on the foot and rises past the lip; it is pulled towards the
                    // eye by the curtain's run from lip to foot, so the curtain never hides it.
                    float dx = f.Lip.X - f.Foot.X, dz = f.Lip.Z - f.Foot.Z;
                    float run = (float)Math.Sqrt(dx * dx + dz * dz);
                    result.Add(new LavaHazeSite(f.Foot, Math.Max(0f, f.HalfWidth) + FallMargin,
                        Math.Max(0f, f.Drop) + RiseBase + FallMargin, run + FallMargin, Seed(f.Foot), 1f));
                }

            return result;
        }

        /// <summary>A phase from the position's quarter-metre cell, the same on every rebuild.</summary>
        private static float Seed(Float3 p)
        {
            unchecked
            {
                uint h = 2166136261u;
                h = (h ^ (uint)(int)Math.Floor(p.X * 4f)) * 16777619u;
                h = (h ^ (uint)(int)Math.Floor(p.Z * 4f)) * 16777619u;
                h ^= h >> 15;
                h *= 0x85ebca77u;
                h ^= h >> 13;
                return (h & 0xFFFFu) / 65536f;
            }
        }

        private static float Clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;

        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
