/*
 * An immutable pair of floats on the ground plane, with vector addition, subtraction, scaling, dot
 * product, distances and exact component equality, usable as a dictionary key.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Portable two-float vector on the ground plane (X, Z of the world).
    /// </summary>
    public readonly struct Float2 : IEquatable<Float2>
    {
        public readonly float X, Y;

        public Float2(float x, float y) { X = x; Y = y; }

        public static Float2 operator +(Float2 a, Float2 b) { return new Float2(a.X + b.X, a.Y + b.Y); }
        public static Float2 operator -(Float2 a, Float2 b) { return new Float2(a.X - b.X, a.Y - b.Y); }
        public static Float2 operator *(Float2 a, float s) { return new Float2(a.X * s, a.Y * s); }

        public float LengthSquared() { return X * X + Y * Y; }

        public static float Dot(Float2 a, Float2 b) { return a.X * b.X + a.Y * b.Y; }
        public static float DistanceSquared(Float2 a, Float2 b) { return (a - b).LengthSquared(); }
        /// <summary>
        /// Takes the square root of DistanceSquared; comparisons can use DistanceSquared to avoid
        /// the root.
        /// </summary>
        public static float Distance(Float2 a, Float2 b) { return (float)Math.Sqrt(DistanceSquared(a, b)); }

        /// <summary>
        /// Compares floats exactly, so a NaN component makes a value unequal even to itself.
        /// </summary>
        public bool Equals(Float2 other) { return X == other.X && Y == other.Y; }
        public override bool Equals(object obj) { return obj is Float2 && Equals((Float2)obj); }
        /// <summary>
        /// Multiplication binds before ^, so X's hash is scaled by 397 and then XORed with Y's;
        /// unchecked lets the product wrap.
        /// </summary>
        public override int GetHashCode() { unchecked { return X.GetHashCode() * 397 ^ Y.GetHashCode(); } }
        public override string ToString() { return string.Format("({0}, {1})", X, Y); }
    }
}
