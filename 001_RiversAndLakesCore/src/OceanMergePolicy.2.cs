/*
 * Decides whether a resolved level lies close enough to ocean level to merge with the sea, for
 * water only in the liquid overload, and passes that decision through unchanged as local-surface
 * suppression.
 */
using System;

namespace RiversAndLakes.Core
{
    public static class OceanMergePolicy
    {
        public const float DefaultBandMeters = 1.0f;

        /// <summary>
        /// The band is inclusive: with ocean 10 and band 1, levels 9 through 11 snap; a negative
        /// band throws.
        /// </summary>
        public static bool ShouldSnapToOcean(
            float resolvedLevel,
            float oceanLevel,
            float band = DefaultBandMeters)
        {
            if (band < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(band));
            }

            return Math.Abs(resolvedLevel - oceanLevel) <= band;
        }

        public static bool ShouldSnapToOcean(
            Liquid liquid,
            float resolvedLevel,
            float oceanLevel)
        {
            return Liquids.Canonical(liquid) == Liquid.Water
                && ShouldSnapToOcean(resolvedLevel, oceanLevel);
        }

        public static bool SuppressLocalSurface(
            bool snappedToOcean)
        {
            return snappedToOcean;
        }
    }
}
