/*
 * Works out which 64-unit square zones on the X/Z plane a plan's shape can reach. DeriveZones
 * takes the bounding box of the knots, and for a lake with at least three knots also of the rim
 * from LakePolygon.Rim. It grows that box on every side by the widest half-width plus a small
 * margin, then turns the corners into zone indices by floor division. ZoneKey is the zone value,
 * ordered by X and then by Z.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Which 64 x 64 horizontal render zones a plan touches: the bounds of its knots (and of a lake's rim), padded by its widest half-width.</summary>
    public static class PlanChunks
    {
        public const float ZoneSize = 64f;
        /// <summary>
        /// Added to the padding so an edge lying exactly on a zone boundary also claims the next
        /// zone: a padded max X of 128 becomes 128.01, and 128.01 / 64 floors to zone 2.
        /// </summary>
        private const float PlanChunksEpsilon = 0.01f;

        public readonly struct ZoneKey : IEquatable<ZoneKey>, IComparable<ZoneKey>
        {
            public readonly int X;
            public readonly int Z;
            public ZoneKey(int x, int z)
            {
                X = x;
                Z = z;
            }

            public bool Equals(ZoneKey other) { return X == other.X && Z == other.Z; }
            public override bool Equals(object obj) { return obj is ZoneKey && Equals((ZoneKey)obj); }
            public override int GetHashCode() { return X * 397 ^ Z; }
            /// <summary>
            /// Compares X first and then Z, the same order DeriveZones emits, so its output is
            /// already sorted under this comparison.
            /// </summary>
            public int CompareTo(ZoneKey other)
            {
                int c = X.CompareTo(other.X);
                return c == 0 ? Z.CompareTo(other.Z) : c;
            }
        }

        /// <summary>Every zone the padded bounds cover, ordered by X and then by Z.</summary>
        public static List<ZoneKey> DeriveZones(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            float minX = float.PositiveInfinity, minZ = float.PositiveInfinity, maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            float halfWidth = document.HalfWidth;
            foreach (PlanKnot knot in document.Knots)
            {
                minX = Math.Min(minX, knot.Pos.X);
                minZ = Math.Min(minZ, knot.Pos.Z);
                maxX = Math.Max(maxX, knot.Pos.X);
                maxZ = Math.Max(maxZ, knot.Pos.Z);
                // A knot's own Width replaces the document half-width only when it is larger. The
                // result pads the whole box evenly, not just that knot.
                if (knot.Width.HasValue && knot.Width.Value > halfWidth) halfWidth = knot.Width.Value;
            }
            if (document.Kind == PlanKind.Lake && document.Knots.Count >= 3)
            {
                // Rim points are Float2 whose Y component is used as the world Z coordinate.
                foreach (Float2 rim in LakePolygon.Rim(document.Knots))
                {
                    minX = Math.Min(minX, rim.X);
                    minZ = Math.Min(minZ, rim.Y);
                    maxX = Math.Max(maxX, rim.X);
                    maxZ = Math.Max(maxZ, rim.Y);
                }
            }
            float pad = halfWidth + PlanChunksEpsilon;
            minX -= pad;
            minZ -= pad;
            maxX += pad;
            maxZ += pad;
            // Math.Floor rather than truncation, so negative coordinates go down: -3 / 64 = -0.047
            // floors to zone -1, not 0. Example: X from 10 to 100 with half-width 5 pads to
            // 4.99..105.01, giving zones 0 and 1.
            int zMin = FloorDiv(minX, ZoneSize);
            int zMax = FloorDiv(maxX, ZoneSize);
            int xMin = FloorDiv(minZ, ZoneSize);
            int xMax = FloorDiv(maxZ, ZoneSize);
            List<ZoneKey> zones = new List<ZoneKey>((zMax - zMin + 1) * (xMax - xMin + 1));
            // Both bounds are inclusive; the outer loop runs over X and the inner over Z, giving
            // the X-then-Z order.
            for (int zoneX = zMin; zoneX <= zMax; zoneX++)
                for (int zoneZ = xMin; zoneZ <= xMax; zoneZ++)
                    zones.Add(new ZoneKey(zoneX, zoneZ));
            return zones;
        }

        private static int FloorDiv(float value, float divisor)
        {
            return (int)Math.Floor(value / divisor);
        }
    }
}
