using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Folds emitters into at most <see cref="Sectors" /> directions per layer: four fixed axis
    /// sectors, each summing the emitters' attenuated power and resolving to a weighted mean
    /// direction and distance.
    /// </summary>
    public static class WaterSoundMix
    {
        public const int Sectors = 4;
        public const int Layers = 6;
        public const float MaxBedDistance = 110.0f;
        public const float NearDistance = 4.0f;
        /// <summary>
        /// Fraction of a range where the cubic fade begins: 0.6 * 64 = 38.4 m for Stream.
        /// </summary>
        public const float FadeStart = 0.6f;

        /// <summary>
        /// The upper bound of a fall's audibility range.
        /// </summary>
        public const float FallMaxDistance = 260.0f;

        public const float FallMinRange = 60.0f;
        public const float FallRangePerRootPower = 12.0f;
        public const float FallMaxDrop = 40.0f;
        public const float FallMaxNear = 50.0f;

        /// <summary>
        /// Past this an emitter of the layer is silent (its attenuation is exactly 0).
        /// </summary>
        public static float MaxDistance(WaterSoundLayer layer)
        {
            // Layers without a case, Rapids included, take MaxBedDistance.
            switch (layer)
            {
                case WaterSoundLayer.Lapping:
                    return 32.0f;
                case WaterSoundLayer.Stream:
                    return 64.0f;
                case WaterSoundLayer.Torrent:
                    return 100.0f;
                case WaterSoundLayer.LavaBubbling:
                    return 40.0f;
                case WaterSoundLayer.LavaRumble:
                    return 90.0f;
                default:
                    return MaxBedDistance;
            }
        }

        /// <summary>
        /// Inverse-square proximity gain of one emitter at a distance, 1 at
        /// <see cref="NearDistance" /> and clamped inside it, times a smooth cubic fade to zero
        /// at the layer's range.
        /// </summary>
        public static float Attenuation(float distance, float maxDistance)
        {
            // The negated test also returns 0 for a NaN distance.
            if (!(distance < maxDistance))
            {
                return 0.0f;
            }

            float d = Math.Max(distance, NearDistance);
            // 16 / d² is (4 / d)², so the gain is 1 at 4 m. Example for Stream (range 64): 0.25 at
            // 8 m. At 51.2 m the fade is halfway, giving 16 / 2621.44 * 0.5 ≈ 0.003.
            return 16.0f / (d * d) * (1.0f - SmoothStep(FadeStart * maxDistance, maxDistance, distance));
        }

        /// <summary>A 0..1 gain from an intensity against a reference: the amplitude ratio
        /// a = sqrt(intensity / reference), softly limited as a / sqrt(1 + a^2).</summary>
        public static float Gain(double intensity, float reference)
        {
            // Zero, negative or NaN intensity or reference gives 0.
            if (!(intensity > 0.0) || !(reference > 0.0f))
            {
                return 0.0f;
            }

            double ratio = Math.Sqrt(intensity / reference);
            // An intensity equal to the reference gives 1 / sqrt(2) ≈ 0.71. The result approaches
            // 1 as the intensity grows.
            return (float)(ratio / Math.Sqrt(1.0 + ratio * ratio));
        }

        /// <summary>How much the drop speaks: discharge times height (the height clamped to
        /// <see cref="FallMaxDrop" />).</summary>
        public static float FallPower(float discharge, float drop) =>
            Math.Max(0.0f, discharge) * Math.Max(0.0f, Math.Min(drop, FallMaxDrop));

        /// <summary>The fall voice's near-distance: the largest of the half width, half the drop,
        /// twice the root power and <see cref="NearDistance" />, capped at
        /// <see cref="FallMaxNear" />.</summary>
        public static float FallNearDistance(float halfWidth, float drop, float power) =>
            Math.Min(Math.Max(Math.Max(NearDistance, Math.Max(halfWidth, 0.5f * Math.Max(0.0f, drop))),
                2.0f * (float)Math.Sqrt(Math.Max(0.0f, power))), FallMaxNear);

        /// <summary>The fall voice's reach: grows with the square root of the power, from
        /// <see cref="FallMinRange" /> up to <see cref="FallMaxDistance" />.</summary>
        public static float FallRange(float power) =>
            Math.Min(FallMaxDistance, FallMinRange + FallRangePerRootPower * (float)Math.Sqrt(Math.Max(0.0f, power)));

        /// <summary>
        /// The gain curve of the fall voice: inverse-square, 1 at the near-distance and clamped
        /// inside it, times a cubic fade to zero at the fall's range.
        /// </summary>
        public static float FallAttenuation(float distance, float near, float range)
        {
            // The range is exclusive: at exactly the range the gain is 0, and a NaN distance also
            // gives 0.
            if (!(distance < range))
            {
                return 0.0f;
            }

            float d = Math.Max(distance, near);
            // near² / d² is 1 at the near-distance. Example: with near 10 and range 180, the gain
            // is 0.25 at 20 m and the fade starts at 108 m.
            return (near * near) / (d * d) * (1.0f - SmoothStep(FadeStart * range, range, distance));
        }

        /// <summary>A fall's discharge: the largest routed discharge sample between the
        /// segment's knots on the plan's river, 0 where there is none.</summary>
        public static float FallDischarge(FlowRouting.Result routing, Guid planId, int segment)
        {
            // No routing, no river for the plan, or missing samples all give 0.
            FlowRouting.RiverRoute river = routing?.RiverOf(planId);
            if (river?.Discharge == null || river.KnotSamples == null)
            {
                return 0.0f;
            }

            if (segment < 0 || segment >= river.KnotSamples.Length)
            {
                return 0.0f;
            }

            int lower = river.KnotSamples[segment];
            // The last segment has no next knot, so it reads up to the end of the discharge
            // samples.
            int upper = segment + 1 < river.KnotSamples.Length ? river.KnotSamples[segment + 1] : river.Discharge.Length - 1;
            // Knot samples may run backwards; the swap keeps the scan ascending.
            if (upper < lower)
            {
                (lower, upper) = (upper, lower);
            }

            float max = 0.0f;
            // Both ends are inclusive. Sample indices outside the discharge array are clipped
            // rather than thrown on.
            for (int s = Math.Max(0, lower); s <= upper && s < river.Discharge.Length; s++)
            {
                max = Math.Max(max, river.Discharge[s]);
            }

            return max;
        }

        /// <summary>The point of the landing's span closest to the listener (along the
        /// horizontal across direction, clamped to the half width), at the landing's height plus
        /// <paramref name="lift" />.</summary>
        public static Float3 ClosestOnLanding(Float3 landing, Float3 across, float halfWidth, float lift, Float3 listener)
        {
            // Only the horizontal part of across counts; its vertical part is dropped before
            // normalising.
            var dir = new Float3(across.X, 0.0f, across.Z);
            float len = dir.Length();
            float along = 0.0f;
            // A near-zero horizontal across leaves along at 0, so the result is the landing point
            // lifted.
            if (len > 1e-6f)
            {
                dir *= 1.0f / len;
                along = Float3.Dot(listener - landing, dir);
                float limit = Math.Max(0.0f, halfWidth);
                along = along < -limit ? -limit : (along > limit ? limit : along);
            }
            else
            {
                dir = Float3.Zero;
            }

            return new Float3(landing.X + dir.X * along, landing.Y + lift, landing.Z + dir.Z * along);
        }

        /// <summary>The axis sectors' weights of a horizontal offset (+X, +Z, -X, -Z in that
        /// order): the squared direction components on their sides, blended toward an even
        /// split inside <see cref="NearDistance" />.</summary>
        public static void SectorWeights(float dx, float dz, float[] weights)
        {
            // weights must hold at least four entries.
            float d2 = dx * dx + dz * dz;
            if (d2 < 1e-8f)
            {
                // A listener on top of the source gets an even split.
                weights[0] = weights[1] = weights[2] = weights[3] = 0.25f;
                return;
            }

            float inv = 1.0f / d2;
            // The squared components sum to 1 across the sectors. For example, offset (3, 4) gives
            // 0.36 to +X and 0.64 to +Z.
            weights[0] = dx > 0.0f ? dx * dx * inv : 0.0f;
            weights[1] = dz > 0.0f ? dz * dz * inv : 0.0f;
            weights[2] = dx < 0.0f ? dx * dx * inv : 0.0f;
            weights[3] = dz < 0.0f ? dz * dz * inv : 0.0f;
            float d = (float)Math.Sqrt(d2);
            if (d < NearDistance)
            {
                // Inside 4 m the weights lean toward 0.25 each, fully so at distance 0 and halfway
                // at 2 m. The sum stays 1.
                float blend = d / NearDistance;
                for (int s = 0; s < Sectors; s++)
                {
                    weights[s] = (1.0f - blend) * 0.25f + blend * weights[s];
                }
            }
        }

        /// <summary>The sector's axis, +X/+Z/-X/-Z.</summary>
        public static Float3 SectorDirection(int sector)
        {
            // The mask wraps any int onto the four sectors, negatives included: -1 becomes 3.
            switch (sector & 3)
            {
                case 0:
                    return new Float3(1.0f, 0.0f, 0.0f);
                case 1:
                    return new Float3(0.0f, 0.0f, 1.0f);
                case 2:
                    return new Float3(-1.0f, 0.0f, 0.0f);
                default:
                    return new Float3(0.0f, 0.0f, -1.0f);
            }
        }

        private static float SmoothStep(float edge0, float edge1, float x)
        {
            // Assumes edge0 < edge1.
            float t = (x - edge0) / (edge1 - edge0);
            t = t <= 0.0f ? 0.0f : (t >= 1.0f ? 1.0f : t);
            return t * t * (3.0f - 2.0f * t);
        }

        /// <summary>One resolved sector voice: its summed intensity, a unit direction, the
        /// focus (length of the mean direction, 0..1) and the intensity-weighted mean
        /// distance.</summary>
        public readonly struct Voice
        {
            public Voice(double intensity, Float3 direction, float focus, float distance)
            {
                Intensity = intensity;
                Direction = direction;
                Focus = focus;
                Distance = distance;
            }

            public double Intensity { get; }
            public Float3 Direction { get; }
            public float Focus { get; }
            public float Distance { get; }
        }

        /// <summary>
        /// Per-listener sums for the fold: per layer and sector, the intensity, the
        /// intensity-weighted direction components and distances. Reset at the listener, Add
        /// each emitter, then Resolve each sector.
        /// </summary>
        public sealed class Accumulator
        {
            private const int Slots = Layers * Sectors;
            private Float3 listener;
            public Float3 Listener => listener;

            /// <summary>
            /// Call this before the first Add for each listener; Add measures offsets from the
            /// position given here.
            /// </summary>
            public void Reset(Float3 at)
            {
                listener = at;
                Array.Clear(intensity, 0, Slots);
                Array.Clear(dirX, 0, Slots);
                Array.Clear(dirY, 0, Slots);
                Array.Clear(dirZ, 0, Slots);
                Array.Clear(distance, 0, Slots);
            }

            public void Add(in WaterSoundEmitters.Emitter emitter) => Add(emitter.Layer, emitter.Position, emitter.Power);

            public void Add(WaterSoundLayer layer, Float3 position, float power)
            {
                Float3 offset = position - listener;
                float dist = offset.Length();
                // Beyond the layer's range, or with zero or negative power, the emitter adds
                // nothing.
                float gain = power * Attenuation(dist, MaxDistance(layer));
                if (!(gain > 0.0f))
                {
                    return;
                }

                // Offsets are normalised beyond 4 m and shortened to a quarter inside it.
                float shade = dist > 0.0001f ? Math.Min(dist, 4.0f) / (4.0f * dist) : 0.0f;
                SectorWeights(offset.X, offset.Z, weights);
                // Slots are laid out layer-major, four sectors per layer.
                int at = (int)layer * Sectors;
                for (int s = 0; s < Sectors; s++)
                {
                    double shaded = gain * weights[s];
                    if (shaded <= 0.0)
                    {
                        continue;
                    }

                    int i = at + s;
                    intensity[i] += shaded;
                    dirX[i] += shaded * offset.X * shade;
                    dirY[i] += shaded * offset.Y * shade;
                    dirZ[i] += shaded * offset.Z * shade;
                    distance[i] += shaded * dist;
                }
            }

            /// <summary>The sector's voice: intensity zero and its axis when nothing sounds in
            /// it, else the normalised weighted mean of the sources' directions, with the mean's
            /// length as focus (1 when all sources agree).</summary>
            public WaterSoundMix.Voice Resolve(WaterSoundLayer layer, int sector)
            {
                // sector must be 0..3 here; the mask in SectorDirection does not cover this index.
                int i = (int)layer * Sectors + sector;
                double total = intensity[i];
                if (!(total > 0.0))
                {
                    return new WaterSoundMix.Voice(0.0, WaterSoundMix.SectorDirection(sector), 0.0f, 0.0f);
                }

                double dx = dirX[i] / total;
                double dy = dirY[i] / total;
                double dz = dirZ[i] / total;
                // Opposing sources cancel and offsets inside 4 m are shortened, so the length
                // drops below 1. That length becomes the focus.
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                Float3 direction = length > 0.0001
                    ? new Float3((float)(dx / length), (float)(dy / length), (float)(dz / length))
                    : WaterSoundMix.SectorDirection(sector);
                // The distance is the intensity-weighted mean of the emitters' distances.
                return new WaterSoundMix.Voice(total, direction, (float)Math.Min(1.0, length), (float)(distance[i] / total));
            }

            private readonly double[] intensity = new double[Slots];
            private readonly double[] dirX = new double[Slots];
            private readonly double[] dirY = new double[Slots];
            private readonly double[] dirZ = new double[Slots];
            private readonly double[] distance = new double[Slots];
            private readonly float[] weights = new float[Sectors];
        }
    }
}
