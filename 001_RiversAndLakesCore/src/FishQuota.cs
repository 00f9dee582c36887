using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// How many fish a water body should stamp: a density ruler over the
    /// body's full footprint, capped per body, and shared out per grid zone.
    /// </summary>
    public static class FishQuota
    {
        /// <summary>
        /// Square metres of water per fish.
        /// </summary>
        public const float AreaPerFish = 400f;

        /// <summary>
        /// The most any one body stamps at the standard density; larger bodies
        /// stretch their ruler instead (see AreaPerFishOf).
        /// </summary>
        public const int MaxPerBody = 40;

        /// <summary>
        /// Square metres of a lake's surface — the area of its bank polygon.
        /// </summary>
        public static float LakeArea(IReadOnlyList<Float2> rim)
            => Math.Abs(LakePolygon.SignedArea(rim));

        /// <summary>
        /// Square metres of a river's footprint: the sum over its segments of
        /// the chord between consecutive centreline sample points times the
        /// sum of their half-widths.
        /// </summary>
        public static float RiverArea(
            IReadOnlyList<Float3> samples,
            IReadOnlyList<float> halfWidths,
            bool closed)
        {
            // Missing or mismatched input yields zero area, not an exception.
            if (samples == null || halfWidths == null || samples.Count < 2
                || halfWidths.Count != samples.Count)
            {
                return 0f;
            }
            double area = 0;
            int segments = closed ? samples.Count : samples.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                // For a closed river the last segment wraps back to sample 0.
                int j = (i + 1) % samples.Count;
                // Differences are taken in double so large world coordinates keep their precision.
                double dx = (double)samples[j].X - samples[i].X;
                double dz = (double)samples[j].Z - samples[i].Z;
                // Chord times the sum of half-widths is chord times the mean full width, a
                // trapezoid. For example, a chord of 10 m with half-widths 2 and 3 gives 50 m².
                area += Math.Sqrt(dx * dx + dz * dz)
                    * ((double)halfWidths[i] + halfWidths[j]);
            }
            return (float)area;
        }

        /// <summary>
        /// The density ruler for a body of this footprint: AreaPerFish, unless
        /// the body would run past MaxPerBody at it, in which case the ruler
        /// stretches so the body lands exactly on the cap.
        /// </summary>
        public static float AreaPerFishOf(float footprintArea)
            => !(footprintArea > AreaPerFish * MaxPerBody)
                ? AreaPerFish
                : footprintArea / MaxPerBody;

        /// <summary>
        /// One grid zone's share of a water body: whole fish, plus a dither of
        /// what is left over so the shares sum to the body's total in
        /// expectation. Deterministic in (plan, zone) and nothing else.
        /// </summary>
        public static int ZoneQuota(float waterArea, float areaPerFish,
            Guid planId, int zoneX, int zoneZ)
        {
            // The negated tests also send NaN to zero. A zero or negative ruler never reaches the
            // division.
            if (!(waterArea > 0f) || !(areaPerFish > 0f)) { return 0; }
            float expected = waterArea / areaPerFish;
            int whole = (int)Math.Floor(expected);
            float fraction = expected - whole;
            // Dither is below 1, so an exact whole count (fraction 0) never adds a fish. For
            // example, expected 2.3 gives 3 fish in about 30% of zones and 2 in the rest.
            return whole + (Dither(planId, zoneX, zoneZ) < fraction ? 1 : 0);
        }

        /// <summary>
        /// [0,1), deterministic. FNV-1a over the plan guid and the zone
        /// coordinates, then a murmur finaliser to mix the low bits. Same
        /// input, same fish.
        /// </summary>
        public static float Dither(Guid planId, int zoneX, int zoneZ)
        {
            uint h = 2166136261u;
            foreach (byte b in planId.ToByteArray()) { h = (h ^ b) * 16777619u; }
            h = (h ^ (uint)zoneX) * 16777619u;
            h = (h ^ (uint)zoneZ) * 16777619u;
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            h *= 0xC2B2AE35u;
            h ^= h >> 16;
            // Only the top 24 bits are kept, and each step of 2^-24 fits exactly in a float, so
            // the result can never round up to 1.0.
            return (h >> 8) * (1f / 16777216f);
        }
    }
}
