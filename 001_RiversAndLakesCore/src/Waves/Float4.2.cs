using System;

namespace RiversAndLakes.Core.Waves
{
    // A four-component float tuple: the shape of every GPU buffer row that carries an impulse's source
    // parameters. A small value record rather than an engine type so the strict oracle can mirror it
    // without pulling an engine dependency.
    public readonly struct Float4 : IEquatable<Float4>
    {
        public static readonly Float4 Zero = new Float4(0f, 0f, 0f, 0f);

        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float W;

        public Float4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    case 3: return W;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        /// <summary>
        /// Uses exact float equality, so NaN components make a value unequal to itself.
        /// </summary>
        public bool Equals(Float4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;

        public override bool Equals(object obj) => obj is Float4 other && Equals(other);

        public override int GetHashCode()
            => (((X.GetHashCode() * 397) ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode()) * 397 ^ W.GetHashCode();

        public override string ToString() => $"({X}, {Y}, {Z}, {W})";
    }
}
