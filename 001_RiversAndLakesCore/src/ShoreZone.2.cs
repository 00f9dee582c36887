/*
 * Names one square zone of the shore grid by integer coordinates, maps world positions to zones,
 * and gives zones value equality, hashing and an X-then-Z sort order.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>One zone of the shore bake grid, centred on multiples of the zone size.</summary>
    public readonly struct ShoreZone : IEquatable<ShoreZone>, IComparable<ShoreZone>
    {
        public readonly int X;
        public readonly int Z;

        public ShoreZone(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int MinX
        {
            // Zone X covers x from 64X − 32 up to but not including 64X + 32, so zone 1 starts at
            // 32.
            get { return X * ShoreTiles.ZoneSize - ShoreTiles.HalfZone; }
        }

        public int MinZ
        {
            get { return Z * ShoreTiles.ZoneSize - ShoreTiles.HalfZone; }
        }

        /// <summary>
        /// Shifting by half a zone before flooring centres zones on multiples of 64. x = 31.9 gives
        /// zone 0, x = 32 gives zone 1, and x = −32.1 gives zone −1.
        /// </summary>
        public static ShoreZone Of(float x, float z)
        {
            return new ShoreZone(
                (int)Math.Floor((x + ShoreTiles.HalfZone) / (float)ShoreTiles.ZoneSize),
                (int)Math.Floor((z + ShoreTiles.HalfZone) / (float)ShoreTiles.ZoneSize));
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
            return (X * 397) ^ Z;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", X, Z);
        }

        public int CompareTo(ShoreZone other)
        {
            int byX = X.CompareTo(other.X);
            return byX != 0 ? byX : Z.CompareTo(other.Z);
        }
    }
}
