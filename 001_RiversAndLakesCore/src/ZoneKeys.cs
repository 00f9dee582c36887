using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Zone placement: zones are floor(x/64), floor(z/64) square cells, and every
    /// caller places a point through these functions, never an inline division.
    /// </summary>
    public static class ZoneKeys
    {
        public static PlanChunks.ZoneKey ZoneAt(float x, float z)
        {
            // Floor, not truncation: x = -1 gives floor(-0.015625) = -1, x = 63.9 gives zone 0 and
            // x = 64 gives zone 1.
            return new PlanChunks.ZoneKey(FloorDiv(x, 64f), FloorDiv(z, 64f));
        }

        public static PlanChunks.ZoneKey ZoneAt(Float3 point)
        {
            return ZoneAt(point.X, point.Z);
        }

        private static int FloorDiv(float value, float divisor)
        {
            return (int)Math.Floor(value / divisor);
        }
    }
}
