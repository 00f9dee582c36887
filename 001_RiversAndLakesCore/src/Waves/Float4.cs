/*
 * An immutable four-float value with read-only access to each component by index, plus exact
 * component-wise equality and hashing.
 */
using System;

namespace RiversAndLakes.Core.Waves {
    /// <summary>
    /// Portable four-float vector.
    /// </summary>
    public readonly struct Float4 : IEquatable<Float4> {
        public static readonly Float4 Zero = new Float4(0f, 0f, 0f, 0f);
        public readonly float X, Y, Z, W;

        public Float4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>
        /// Indices 0 to 3 map to X, Y, Z and W in that order, and any other index throws; there is
        /// no setter because the fields are readonly.
        /// </summary>
        public float this[int index] {
            get {
                switch (index) {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    case 3: return W;
                    default: throw new ArgumentOutOfRangeException("index");
                }
            }
        }

        /// <summary>
        /// Compares each component exactly, with no tolerance.
        /// </summary>
        public bool Equals(Float4 other) { return X == other.X && Y == other.Y && Z == other.Z && W == other.W; }
        public override bool Equals(object obj) { return obj is Float4 && Equals((Float4)obj); }
        /// <summary>
        /// Combines the four component hashes by multiplying by 397 and XOR-ing; unchecked makes
        /// overflow wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() { unchecked { int h = X.GetHashCode(); h = h * 397 ^ Y.GetHashCode(); h = h * 397 ^ Z.GetHashCode(); return h * 397 ^ W.GetHashCode(); } }
        public override string ToString() { return string.Format("({0}, {1}, {2}, {3})", X, Y, Z, W); }
    }
}
