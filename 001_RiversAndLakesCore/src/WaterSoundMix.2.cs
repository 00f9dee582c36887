using System;

namespace RiversAndLakes.Core
{
    // The normative half of ambient water sound: what is there and where, what the listener hears of it,
    // and the attenuation and panning both realisations must agree on to the channel gain the mixer was
    // sent (Design/FLOWING_WATER.md §Sound model).
    //
    // Framework-free and allocation-free per query: neither the C# strict oracle nor the TypeScript mirror
    // may depend on floating-point op ordering beyond the per-op binary32 rounding, and neither may pay per
    // sample. The accumulator keeps its own storage; `Resolve` copies one voice out.
    public static class WaterSoundMix
    {
        // Four quadrants, one per channel sent.
        public const int Sectors = 4;

        // One mix channel per layer.
        public const int Layers = 6;

        // The audible range of a bed layer without a radius of its own, metres: a bed is heard from the
        // banks, not only from inside the zone being crossed.
        public const float MaxBedDistance = 110f;
        /// <summary>
        /// Inside this distance attenuation is held flat, capping the gain at 16/4² = 1.
        /// </summary>
        public const float NearDistance = 4f;
        /// <summary>
        /// The fade to silence starts at 60 % of a layer's radius. For Stream that is between 38.4
        /// m and 64 m.
        /// </summary>
        public const float FadeStart = 0.6f;

        // The falls noise. A fall is not a point the river hears: the sheet is a wall at the listener's
        // shoulder close by and a dot across the chunk (Design/FLOWING_WATER.md, 'A fall is a ribbon').
        // The wall's extent comes from the emitter's own width, the distant drum's from the power below.
        public const float FallMaxDistance = 260f;
        /// <summary>
        /// A fall of power 100 is heard to 60 + 12 × 10 = 180 m. Beyond power 1111 the distance
        /// stops at 260.
        /// </summary>
        public const float FallMinRange = 60f;
        public const float FallRangePerRootPower = 12f;
        public const float FallMaxDrop = 40f;
        public const float FallMaxNear = 50f;

        // Per-layer audible radius: the long-range voices hand over to comfort closer than a bed is called
        // silent, so the fade-out is heard before the handover and source selection cannot pop.
        public static float MaxDistance(WaterSoundLayer layer)
        {
            // The lava layers and Rapids are not listed, so Rapids takes the 110 m bed default.
            return layer switch
            {
                WaterSoundLayer.Lapping => 32f,
                WaterSoundLayer.Stream => 64f,
                WaterSoundLayer.Torrent => 100f,
                // Bubbling is heard within a few paces; the rumble carries further.
                WaterSoundLayer.LavaBubbling => 40f,
                WaterSoundLayer.LavaRumble => 90f,
                _ => MaxBedDistance
            };
        }

        // Inverse-square attenuation, 16/d², held at its NearDistance value inside it and fading to zero at
        // the layer's maximum, so a selection edge has nothing to pop.
        public static float Attenuation(float distance, float maxDistance)
        {
            // Also returns zero for a NaN distance.
            if (!(distance < maxDistance)){ return 0f; }
            float d = Math.Max(distance, NearDistance);
            // At 10 m the gain is 0.16 times the fade. The smoothstep makes it reach zero at the
            // radius with zero slope.
            return (16f / (d * d)) * (1f - SmoothStep(FadeStart * maxDistance, maxDistance, distance));
        }

        // A voice's gain from its intensity against a reference: the amplitude sqrt(intensity / reference),
        // compressed as a / sqrt(1 + a²) so it rises monotonically toward one. Zero for no intensity or no
        // reference.
        public static float Gain(double intensity, float reference)
        {
            // The negated tests also map NaN to silence.
            if (!(intensity > 0d) || !(reference > 0f)){ return 0f; }
            double amplitude = Math.Sqrt(intensity / reference);
            // a / √(1 + a²) gives 0.707 when intensity equals the reference and never reaches 1.
            return (float)(amplitude / Math.Sqrt(1d + amplitude * amplitude));
        }

        // The fall's radiated power: discharge times drop, with the drop clamped so a cataract is not
        // out-shouted by a weir of the same flow (losses dominate above it).
        public static float FallPower(float discharge, float drop)
        {
            // Negative inputs clamp to zero. A 100 m drop counts as 40 m, so 5 m³/s gives 200.
            return Math.Max(0f, discharge) * Math.Max(0f, Math.Min(drop, FallMaxDrop));
        }

        // Where the wall is radiated from, half-range: no closer than a bed, no closer than the sheet is
        // wide, no closer than half its drop — and growing with the power, so the roar opens out
        // continuously into the distant drum instead of snapping to a second voice. Capped so a downstream
        // lip ribbon of hundreds of metres still has *a* near band the distance model can work between.
        public static float FallNearDistance(float halfWidth, float drop, float power)
        {
            // As an example, half-width 3, drop 10 and power 400 give max(4, 3, 5, 40) = 40. That
            // is under the cap of 50.
            return Math.Min(
                Math.Max(Math.Max(NearDistance, Math.Max(halfWidth, 0.5f * Math.Max(0f, drop))), 2f * (float)Math.Sqrt(Math.Max(0f, power))),
                FallMaxNear);
        }

        // How far the distant drum is heard: FallMinRange plus FallRangePerRootPower per root of the
        // power, capped at FallMaxDistance.
        public static float FallRange(float power)
        {
            return Math.Min(FallMaxDistance, FallMinRange + FallRangePerRootPower * (float)Math.Sqrt(Math.Max(0f, power)));
        }

        // The fall voice's own falloff, measured from the ribbon rather than a point inside it, clamped to
        // the power-dependent near distance so the voice is at near level across its whole band. Zero at
        // the range, like the bed model, so the selection edge has nothing to pop.
        public static float FallAttenuation(float distance, float near, float range)
        {
            // This is normalised so the gain is exactly 1 anywhere inside `near`, whatever the
            // near distance is.
            if (!(distance < range)){ return 0f; }
            float d = Math.Max(distance, near);
            return (near * near / (d * d)) * (1f - SmoothStep(FadeStart * range, range, distance));
        }

        // A fall's discharge: the largest routed discharge over the samples between the segment's knot
        // and the next one (or the end of the river); zero where the route or the segment is unknown.
        public static float FallDischarge(FlowRouting.Result routing, System.Guid planId, int segment)
        {
            // A null routing or an unknown plan yields 0, not an exception.
            FlowRouting.RiverRoute route = routing?.RiverOf(planId);
            if (route == null || route.Discharge == null || route.KnotSamples == null
                || segment < 0 || segment >= route.KnotSamples.Length)
            {
                return 0f;
            }
            int from = route.KnotSamples[segment];
            // The last segment runs to the river's final sample.
            int to = segment + 1 < route.KnotSamples.Length
                ? route.KnotSamples[segment + 1] : route.Discharge.Length - 1;
            // Knots sampled out of order are swapped so the scan still covers the span between
            // them.
            if (to < from)
            {
                int t = from; from = to; to = t;
            }
            float discharge = 0f;
            // A negative start is clamped and an end past the array is stopped early, so
            // out-of-range knot samples cannot throw.
            for (int sample = Math.Max(0, from); sample <= to && sample < route.Discharge.Length; sample++)
            {
                discharge = Math.Max(discharge, route.Discharge[sample]);
            }
            return discharge;
        }

        // The listener's nearest point on the landing line, as a sound-carrier position: the line is the
        // landing segment `landing + across*[-halfWidth, halfWidth]` lifted onto the pool surface, and a
        // point-like voice sent here falls off with the true ribbon distance instead of the centre's. The
        // direction `across` is horizontal, so only its horizontal part enters the projection (a downhill
        // lip's chord is slightly tilted); a degenerate width collapses to the centre point.
        public static Float3 ClosestOnLanding(Float3 landing, Float3 across, float halfWidth, float lift, Float3 listener)
        {
            // The Y component is dropped and the remaining vector renormalised, so a tilted chord
            // still projects along the ground.
            Float3 axis = new Float3(across.X, 0f, across.Z);
            float axisLength = axis.Length();
            float along = 0f;
            if (axisLength > 1e-6f)
            {
                axis = axis * (1f / axisLength);
                along = Float3.Dot(listener - landing, axis);
                float extent = Math.Max(0f, halfWidth);
                // The projection is clamped to the ribbon's half-width. A negative width counts as
                // zero.
                along = along < -extent ? -extent : (along > extent ? extent : along);
            }
            else
            {
                axis = Float3.Zero;
            }
            // Lift raises only the height. The horizontal point stays on the landing line.
            return new Float3(landing.X + axis.X * along, landing.Y + lift, landing.Z + axis.Z * along);
        }

        // Quadrant weights (+X, +Z, −X, −Z) over the listener→emitter bearing, `Sectors` values summing to
        // one: each axis's own squared share of the bearing, so a diagonal bearing splits evenly between
        // its two neighbours. Inside the near distance the weights blend linearly toward an even quarter
        // each, so a source under the listener is spread over every speaker.
        public static void SectorWeights(float dx, float dz, float[] weights)
        {
            float d2 = dx * dx + dz * dz;
            // A listener exactly on the source gets an even spread, and the weights would
            // otherwise divide by zero.
            if (d2 < 1e-8f){ weights[0] = weights[1] = weights[2] = weights[3] = 0.25f; return; }
            float invSq = 1f / d2;
            // Squared shares sum to one. A bearing of (3, 4) gives +X 0.36 and +Z 0.64.
            weights[0] = dx > 0f ? dx * dx * invSq : 0f;
            weights[1] = dz > 0f ? dz * dz * invSq : 0f;
            weights[2] = dx < 0f ? dx * dx * invSq : 0f;
            weights[3] = dz < 0f ? dz * dz * invSq : 0f;

            float distance = (float)Math.Sqrt(d2);
            if (distance < NearDistance)
            {
                float t = distance / NearDistance;
                // At 2 m, half of the bearing weight is mixed with an even 0.25, so the total
                // stays at one.
                for (int s = 0; s < Sectors; s++){ weights[s] = (1f - t) / Sectors + t * weights[s]; }
            }
        }

        // A sector's centre direction, for a quadrant with no emitters.
        public static Float3 SectorDirection(int sector)
        {
            // Only the low two bits are used, so any sector index wraps onto a quadrant.
            switch (sector & 3)
            {
                case 0: return new Float3(1f, 0f, 0f);
                case 1: return new Float3(0f, 0f, 1f);
                case 2: return new Float3(-1f, 0f, 0f);
                default: return new Float3(0f, 0f, -1f);
            }
        }

        static float SmoothStep(float edge0, float edge1, float x)
        {
            float t = (x - edge0) / (edge1 - edge0);
            t = t <= 0f ? 0f : (t >= 1f ? 1f : t);
            return t * t * (3f - 2f * t);
        }

        // One channel's resolved voice: how loud, and the listener→emitter direction with how exclusive it
        // is. Focus is the power-weighted unit vector's length — one where a single emitter owns the
        // direction, near zero where two sides split it — and is what a splay the listener is standing
        // inside uses to open up rather than point anywhere.
        public readonly struct Voice
        {
            public Voice(double intensity, Float3 direction, float focus, float distance)
            { Intensity = intensity; Direction = direction; Focus = focus; Distance = distance; }

            public double Intensity { get; }
            public Float3 Direction { get; }
            public float Focus { get; }

            // The mean distance of the emitters behind those intensities.
            public float Distance { get; }
        }


        // Power-weighted accumulation of one zone's emitters around a listener, per layer and sector: the
        // attenuated power split by the sector weights, with the bearing and the distance weighted by it.
        public sealed class Accumulator
        {
            /// <summary>
            /// Layout is layer-major: slot = layer × 4 + sector.
            /// </summary>
            const int Slots = Layers * Sectors;

            readonly double[] intensity = new double[Slots];
            readonly double[] dirX = new double[Slots];
            readonly double[] dirY = new double[Slots];
            readonly double[] dirZ = new double[Slots];
            readonly double[] distance = new double[Slots];
            readonly float[] weights = new float[Sectors];

            Float3 listener;

            public Float3 Listener => listener;

            /// <summary>
            /// Must be called before each listener's accumulation. Add measures from the stored
            /// listener.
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

            public void Add(in WaterSoundEmitters.Emitter emitter)
            {
                Add(emitter.Layer, emitter.Position, emitter.Power);
            }

            public void Add(WaterSoundLayer layer, Float3 position, float power)
            {
                Float3 to = position - listener;
                float distance = to.Length();
                // The power is scaled by the layer's own radius. Emitters out of range, or with
                // zero or NaN power, add nothing.
                float energy = power * Attenuation(distance, MaxDistance(layer));
                if (!(energy > 0f)){ return; }

                // The unit bearing, pulled proportionally toward the listener inside the near distance so
                // a source under the listener contributes no directional mass at all.
                float invDistance = distance > 0.0001f ? Math.Min(distance, NearDistance) / (NearDistance * distance) : 0f;
                SectorWeights(to.X, to.Z, weights);
                int baseIndex = (int)layer * Sectors;
                for (int sector = 0; sector < Sectors; sector++)
                {
                    double amount = energy * weights[sector];
                    // Quadrants facing away from the source get zero weight and are skipped.
                    if (amount <= 0.0){ continue; }
                    int slot = baseIndex + sector;
                    intensity[slot] += amount;
                    dirX[slot] += amount * to.X * invDistance;
                    dirY[slot] += amount * to.Y * invDistance;
                    dirZ[slot] += amount * to.Z * invDistance;
                    this.distance[slot] += amount * distance;
                }
            }

            public Voice Resolve(WaterSoundLayer layer, int sector)
            {
                int slot = (int)layer * Sectors + sector;
                double amount = intensity[slot];
                if (!(amount > 0.0)){ return new Voice(0.0, SectorDirection(sector), 0f, 0f); }

                // The mean bearing of several emitters is shorter than one when they disagree, and
                // that length becomes Focus.
                double x = dirX[slot] / amount, y = dirY[slot] / amount, z = dirZ[slot] / amount;
                double length = Math.Sqrt(x * x + y * y + z * z);
                // If the bearings almost cancel, the direction falls back to the sector centre
                // rather than a noisy one.
                Float3 direction = length > 1e-4
                    ? new Float3((float)(x / length), (float)(y / length), (float)(z / length))
                    : SectorDirection(sector);
                return new Voice(amount, direction, (float)Math.Min(1.0, length), (float)(this.distance[slot] / amount));
            }
        }
    }
}
