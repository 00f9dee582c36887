using System;

namespace RiversAndLakes.Core
{
    // Decides whether a body's resolved level lies close enough to the
    // ocean level for the body to merge into the ocean.
    public static class OceanMergePolicy
    {
        public const float DefaultBandMeters = 1f;

        public static bool ShouldSnapToOcean(float resolvedLevel, float oceanLevel, float band = DefaultBandMeters)
        {
            // A NaN band passes this check but then never snaps, since any comparison with NaN is
            // false.
            if (band < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(band));
            }

            // The band is inclusive. With the 1 m default, a level 1 m above the ocean snaps and
            // one 1.1 m above does not.
            return Math.Abs(resolvedLevel - oceanLevel) <= band;
        }

        public static bool ShouldSnapToOcean(Liquid liquid, float resolvedLevel, float oceanLevel)
        {
            // Only liquids whose canonical form is Ocean can snap.
            return Liquids.Canonical(liquid) == Liquid.Ocean &&
                   ShouldSnapToOcean(resolvedLevel, oceanLevel, DefaultBandMeters);
        }

        // A body snapped to the ocean emits no surface of its own.
        public static bool SuppressLocalSurface(bool snappedToOcean)
        {
            return snappedToOcean;
        }
    }
}
