using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// An input's contribution to a local point source: where it stands, how far out its wave should reach, and
    /// the head the splat drives in at — metres raised over still water.
    /// </summary>
    /// <remarks>
    /// The head stands for the amplitude under the input's relative motion, scaled by how deep the body is
    /// immersed. A hull also carries its along-body direction and half-extents.
    /// </remarks>
    public readonly struct LocalWaveSource
    {
        /// <summary>
        /// Metres of driven-in head per metre the body sits under the water.
        /// </summary>
        public const float HeadPerImmersion = 0.4f;
        /// <summary>
        /// Immersion is capped here, so the head never exceeds 0.24 times the strength.
        /// </summary>
        public const float MaxImmersion = 0.6f;

        /// <summary>Speed at which the head reaches its full value.</summary>
        public const float FullSpeed = 1.5f;

        /// <summary>
        /// The wave reaches about this many times the body's half-width. A hull's reach is set differently —
        /// see <see cref="ForHull"/>.
        /// </summary>
        public const float RadiusPerExtent = 1.5f;

        /// <summary>
        /// The hull's recess: half of it comes off each half-extent, and it is the hull's radius.
        /// </summary>
        public const float HullEdge = 0.5f;

        /// <summary>
        /// Forward (1, 0) with zero extents marks a plain round source.
        /// </summary>
        public LocalWaveSource(float x, float z, float radius, float head)
            : this(x, z, radius, head, forwardX: 1f, forwardZ: 0f, halfLength: 0f, halfBeam: 0f)
        {
        }

        public LocalWaveSource(float x, float z, float radius, float head,
            float forwardX, float forwardZ, float halfLength, float halfBeam)
        {
            X = x;
            Z = z;
            Radius = radius;
            Head = head;
            ForwardX = forwardX;
            ForwardZ = forwardZ;
            HalfLength = halfLength;
            HalfBeam = halfBeam;
        }

        public float X { get; }
        public float Z { get; }
        public float Radius { get; }
        public float Head { get; }

        /// <summary>
        /// Along-body unit vector and the half-extents. (1,0,0,0) means a plain round source.
        /// </summary>
        public float ForwardX { get; }

        public float ForwardZ { get; }
        public float HalfLength { get; }
        public float HalfBeam { get; }

        /// <summary>
        /// <paramref name="immersion"/> is the metres the body sits under the water; <paramref name="halfExtent"/>
        /// is the body's half-width, used only for the radius. Strength scales the head.
        /// </summary>
        public static LocalWaveSource ForBody(float x, float z, float immersion, float halfExtent,
            float relativeSpeed, float strength)
        {
            float sunk = Math.Min(Math.Max(immersion, 0f), MaxImmersion);
            float speed = Math.Min(Math.Max(relativeSpeed, 0f) / FullSpeed, 1f);
            // Strength 1, immersion 0.3 and speed 0.75 give 1·0.4·0.3·0.5 = 0.06 m. A negative
            // strength gives no head.
            float head = Math.Max(strength, 0f) * HeadPerImmersion * sunk * speed;
            return new LocalWaveSource(x, z, BodyRadius(halfExtent), head);
        }

        /// <summary>The reach given to a body of that half-width, floored at 0.3 m and capped at 3 m.</summary>
        public static float BodyRadius(float halfExtent)
            => Math.Min(Math.Max(halfExtent * 1.5f, 0.3f), 3f);

        /// <summary>
        /// A hull's source: the head of <see cref="ForBody"/> at the hull's half-beam, the normalised forward
        /// direction, and the half-extents less half of <see cref="HullEdge"/>, never below zero.
        /// </summary>
        public static LocalWaveSource ForHull(float x, float z, float forwardX, float forwardZ,
            float halfLength, float halfBeam, float immersion, float relativeSpeed, float strength)
        {
            float length = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // A forward vector of near-zero length falls back to +x.
            float fx = length > 1e-6f ? forwardX / length : 1f;
            float fz = length > 1e-6f ? forwardZ / length : 0f;
            // Half-length 2 gives 1.75, and half-beam 0.2 gives -0.05, stored as 0.
            float endcapHalfLength = halfLength - HullEdge * 0.5f;
            float effectiveHalfBeam = halfBeam - HullEdge * 0.5f;
            // The half-beam feeds only the discarded radius, so the head depends on immersion,
            // speed and strength alone. The hull's radius is always HullEdge.
            float head = ForBody(x, z, immersion, halfBeam, relativeSpeed, strength).Head;
            return new LocalWaveSource(x, z, HullEdge, head, fx, fz,
                endcapHalfLength > 0f ? endcapHalfLength : 0f,
                effectiveHalfBeam > 0f ? effectiveHalfBeam : 0f);
        }
    }
}
