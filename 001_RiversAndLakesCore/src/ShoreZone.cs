using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A shore zone's cell: a fixed 64 m square offset by half a cell, the unit at
    /// which a painted shore regenerates one zone-local field at a time.
    /// </summary>
    public readonly struct ShoreZone : IEquatable<ShoreZone>, IComparable<ShoreZone>
    {
        /// <summary>The cell index along x (zone i covers [64·i − 32, 64·i + 32)).</summary>
        public readonly int X;

        /// <summary>The cell index along z.</summary>
        public readonly int Z;

        public ShoreZone(int x, int z)
        {
            X = x;
            Z = z;
        }

        /// <summary>The west edge of the zone's own ground (and its field's first node's x).</summary>
        public int MinX { get { return X * 64 - 32; } }

        /// <summary>The south edge of the zone's own ground.</summary>
        public int MinZ { get { return Z * 64 - 32; } }

        /// <summary>Floor((x + 32) / 64): the zone a point belongs to — exact over every integer and both signs.</summary>
        public static ShoreZone Of(float x, float z)
        {
            // The +32 shift undoes the half-zone offset, and Floor keeps negatives right: x = −33
            // gives zone −1, x = 31.9 zone 0 and x = 32 zone 1.
            return new ShoreZone(
                (int)Math.Floor((x + 32f) / 64f),
                (int)Math.Floor((z + 32f) / 64f));
        }

        public bool Equals(ShoreZone other)
        {
            return X == other.X && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is ShoreZone other && Equals(other);
        }

        public override int GetHashCode()
        {
            return X * 397 ^ Z;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", X, Z);
        }

        public int CompareTo(ShoreZone other)
        {
            // Orders by X first, then Z.
            int c = X.CompareTo(other.X);
            return c != 0 ? c : Z.CompareTo(other.Z);
        }
    }
}
