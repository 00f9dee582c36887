using System;
using PlanChunks;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// How the world is cut into zones: a zone is the 64-unit square of plan
    /// space, on the ground plane, that a position falls in.
    /// </summary>
    public static class ZoneKeys
    {
        /// <summary>Zone of a world position: divide by the zone size and
        /// floor, so a negative coordinate does not land in its neighbour's.
        /// Deliberately horizontal-only.</summary>
        public static ZoneKey ZoneAt(float x, float z)
        {
            // Flooring rather than truncating keeps negatives in their own zone: x = -1 gives
            // floor(-1/64) = -1, where truncation would give 0 and share zone 0 with x = 1.
            return new ZoneKey(FloorDiv(x, 64f), FloorDiv(z, 64f));
        }

        /// <summary>Zone of a point.</summary>
        public static ZoneKey ZoneAt(Float3 point)
        {
            return ZoneAt(point.X, point.Z);
        }

        /// <summary>
        /// A value exactly on a boundary, such as 64, belongs to the zone above it (1).
        /// </summary>
        static int FloorDiv(float value, float divisor)
        {
            return (int)Math.Floor(value / divisor);
        }
    }
}
