/*
 * Describes wave sources and the settings of a wave tile. LocalWaveSource is an immutable
 * disturbance: either a circle of Radius, or a hull outline with a forward direction, half-length
 * and half-beam, each carrying a Head. ForBody and ForHull derive Head from immersion and relative
 * speed, and Sanitized snaps settings to the supported grid.
 */
using System;

namespace RiversAndLakes.Core.Waves
{
    public readonly struct LocalWaveSource
    {
        /// <summary>
        /// A round source, with forward (1, 0) and zero half-length and half-beam.
        /// </summary>
        public LocalWaveSource(float x, float z, float radius, float head)
            : this(x, z, radius, head, 1f, 0f, 0f, 0f) { }
        public LocalWaveSource(float x, float z, float radius, float head,
            float forwardX, float forwardZ, float halfLength, float halfBeam)
        { X = x; Z = z; Radius = radius; Head = head; ForwardX = forwardX; ForwardZ = forwardZ; HalfLength = halfLength; HalfBeam = halfBeam; }
        public float X { get; } public float Z { get; } public float Radius { get; } public float Head { get; }
        public float ForwardX { get; } public float ForwardZ { get; } public float HalfLength { get; } public float HalfBeam { get; }
        public const float HeadPerImmersion = 0.4f, MaxImmersion = 0.6f, FullSpeed = 1.5f, RadiusPerExtent = 1.5f;
        public const float HullEdge = 0.5f;
        /// <summary>
        /// Head is strength × 0.4 × immersion held to [0, 0.6] × speed fraction capped at 1.
        /// Strength 1, immersion 0.5 and speed 0.75 give 1 × 0.4 × 0.5 × 0.5 = 0.1. Negative
        /// strength, immersion or speed give zero head.
        /// </summary>
        public static LocalWaveSource ForBody(float x, float z, float immersion, float halfExtent, float relativeSpeed, float strength)
        {
            float sink = Math.Min(Math.Max(immersion, 0f), MaxImmersion);
            float factor = Math.Min(Math.Max(relativeSpeed, 0f) / FullSpeed, 1f);
            return new LocalWaveSource(x, z, BodyRadius(halfExtent),
                Math.Max(strength, 0f) * HeadPerImmersion * sink * factor);
        }
        /// <summary>
        /// Radius is 1.5 × halfExtent held to [0.3, 3]: 0.1 gives 0.3, and 4 gives 3.
        /// </summary>
        public static float BodyRadius(float halfExtent) =>
            Math.Min(Math.Max(halfExtent * RadiusPerExtent, 0.3f), 3f);
        /// <summary>
        /// Forward is normalised, falling back to (1, 0) when near zero. Each half of the outline
        /// shrinks by 0.25, floored at 0, and head comes from ForBody with halfBeam. halfLength 2
        /// and halfBeam 0.6 give 1.75 and 0.35.
        /// </summary>
        public static LocalWaveSource ForHull(float x, float z, float forwardX, float forwardZ,
            float halfLength, float halfBeam, float immersion, float relativeSpeed, float strength)
        {
            float magnitude = (float)Math.Sqrt((forwardX * forwardX) + (forwardZ * forwardZ));
            float fx = magnitude > 1e-6f ? forwardX / magnitude : 1f;
            float fz = magnitude > 1e-6f ? forwardZ / magnitude : 0f;
            float bow = halfLength - 0.25f, side = halfBeam - 0.25f;
            float head = ForBody(x, z, immersion, halfBeam, relativeSpeed, strength).Head;
            return new LocalWaveSource(x, z, HullEdge, head, fx, fz,
                bow > 0f ? bow : 0f, side > 0f ? side : 0f);
        }
    }

    public sealed class LocalWaveSettings
    {
        /// <summary>
        /// With these defaults the tile is 64 metres across and the edge band is 32 cells.
        /// </summary>
        public int Resolution = 256; public float CellSize = 0.25f, MaxWaveDepth = 0.35f, Damping = 0.25f, MaxAmplitude = 0.20f;
        // The side of the simulated tile in metres.
        public int DomainMetres => (int)Math.Round(Resolution * CellSize);
        // How many cells the boundary claims from each edge; never fewer than four.
        public int EdgeCells => Math.Max(4, Resolution / 8);
        public LocalWaveSettings Sanitized()
        {
            // The grid snaps to three resolutions and three cell sizes; the other fields are clamped.
            int resolution = Resolution <= 192 ? 128 : Resolution <= 384 ? 256 : 512;
            float cell = CellSize <= 0.1875f ? 0.125f : CellSize <= 0.375f ? 0.25f : 0.5f;
            return new LocalWaveSettings { Resolution = resolution, CellSize = cell,
                MaxWaveDepth = Clamp(MaxWaveDepth, 0.1f, 1f), Damping = Clamp(Damping, 0f, 4f), MaxAmplitude = Clamp(MaxAmplitude, 0.02f, 0.4f) };
        }
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
