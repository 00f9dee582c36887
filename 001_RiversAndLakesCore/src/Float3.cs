/*
 * Holds an immutable three-float vector and the arithmetic used on positions and directions. Every
 * operator and helper returns a new value and never changes fields, so a Float3 can be stored and
 * shared without one holder changing another's copy. Length takes its square root in double
 * through Math.Sqrt and casts the result back to float. Normalized and Distance both build on
 * Length. Equals and GetHashCode both work on the three components as they are.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Portable three-float vector: X and Z span the ground, Y is up.
    /// </summary>
    public readonly struct Float3 : IEquatable<Float3>
    {
        public static readonly Float3 Zero = new Float3(0f, 0f, 0f);
        public static readonly Float3 UnitX = new Float3(1f, 0f, 0f);
        public static readonly Float3 UnitY = new Float3(0f, 1f, 0f);
        public readonly float X, Y, Z;

        public Float3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Float3 operator +(Float3 a, Float3 b) { return new Float3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Float3 operator -(Float3 a, Float3 b) { return new Float3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Float3 operator -(Float3 a) { return new Float3(-a.X, -a.Y, -a.Z); }
        public static Float3 operator *(Float3 a, float s) { return new Float3(a.X * s, a.Y * s, a.Z * s); }

        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public float Length() { return (float)Math.Sqrt(LengthSquared()); }

        /// <summary>
        /// The unit vector along this one; a zero vector stays zero.
        /// </summary>
        public Float3 Normalized()
        {
            float length = Length();
            // Scales by the reciprocal, one division and three multiplies: (3, 0, 4) has length 5
            // and becomes (0.6, 0, 0.8). The zero check avoids 1/0, which would be infinity and
            // turn every component into NaN.
            return length > 0f ? this * (1f / length) : Zero;
        }

        public static float Dot(Float3 a, Float3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>
        /// The components follow the argument order: Cross(UnitX, UnitY) gives (0, 0, 1), and
        /// swapping the arguments flips the sign of the result.
        /// </summary>
        public static Float3 Cross(Float3 a, Float3 b) { return new Float3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static float Distance(Float3 a, Float3 b) { return (a - b).Length(); }
        /// <summary>
        /// t is not clamped, so values outside 0 to 1 extrapolate: from (0, 0, 0) to (2, 0, 0) with
        /// t = 1.5 gives (3, 0, 0).
        /// </summary>
        public static Float3 Lerp(Float3 a, Float3 b, float t) { return new Float3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t); }

        /// <summary>
        /// Components are compared exactly, so values that differ only by rounding are unequal.
        /// </summary>
        public bool Equals(Float3 other) { return X == other.X && Y == other.Y && Z == other.Z; }
        public override bool Equals(object obj) { return obj is Float3 && Equals((Float3)obj); }
        /// <summary>
        /// Mixes the three component hashes with the multiplier 397 inside unchecked, so an
        /// overflow of the products wraps rather than throwing when the build checks arithmetic.
        /// </summary>
        public override int GetHashCode() { unchecked { int h = X.GetHashCode(); h = h * 397 ^ Y.GetHashCode(); return h * 397 ^ Z.GetHashCode(); } }
        public override string ToString() { return string.Format("({0}, {1}, {2})", X, Y, Z); }
    }
}
