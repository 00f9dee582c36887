/*
 * Turns one 64 by 64 cell zone of the baked flow raster into per-layer sound emitters. The zone is
 * clipped to the raster, and each slice is walked in 8 by 8 cell blocks. Inside a block, each
 * texel with a finite level gets a power per layer from the public ramp-based weight functions:
 * bubbling and rumble for lava, and rapids, stream, torrent and lapping for water. Each layer sums
 * its power and the power-weighted x, z and level over the block. A layer whose sum reaches
 * MinPower yields one emitter at the weighted centroid, carrying the summed power.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Sound emitters for one chunk zone of the baked flow raster: 8 by 8 cell blocks, each
    /// giving at most one power-weighted position and summed power per layer, later folded
    /// into directions by <see cref="WaterSoundMix" />.
    /// </summary>
    public static class WaterSoundEmitters
    {
        /// <summary>
        /// One layer's source for one block: Position is the power-weighted mean of the
        /// contributing texel centres, with the weighted mean level as height. Power is the block's
        /// summed power for that layer, never below MinPower.
        /// </summary>
        public readonly struct Emitter
        {
            public Emitter(WaterSoundLayer layer, Float3 position, float power)
            {
                Layer = layer;
                Position = position;
                Power = power;
            }

            public WaterSoundLayer Layer { get; }
            public Float3 Position { get; }
            public float Power { get; }
        }

        public const int BlockCells = 8;
        /// <summary>
        /// A block layer needs this much summed power to emit. One texel at full power 1 is enough,
        /// but texels at 0.1 each need five of them.
        /// </summary>
        public const float MinPower = 0.5f;

        /// <summary>
        /// Each Start/Full pair gives Ramp's endpoints: 0 at or below Start, 1 at or above Full,
        /// linear between. For example, speed 0.65 against StreamStart 0.3 and StreamFull 1.0 ramps
        /// to 0.5.
        /// </summary>
        public const float RapidsStart = 0.25f;
        public const float RapidsFull = 0.7f;
        public const float StreamStart = 0.3f;
        public const float StreamFull = 1.0f;
        public const float TorrentStart = 1.3f;
        public const float TorrentFull = 2.6f;
        public const float TorrentMax = 5.0f;
        public const float TorrentShallow = 0.5f;
        public const float TorrentDeep = 2.0f;
        public const float LapBandFull = 1.5f;
        public const float LapBandEnd = 4.0f;
        public const float LapCalmSpeed = 0.3f;
        public const float LapStillSpeed = 1.0f;
        public const float LavaStirStart = 0.05f;
        public const float LavaStirFull = 0.5f;
        public const float LavaRumbleShallow = 0.75f;
        public const float LavaRumbleDeep = 2.5f;

        /// <summary>
        /// Taken from WaterSoundMix, so the per-layer arrays here use the same layer indexing as
        /// its accumulator.
        /// </summary>
        private const int Layers = WaterSoundMix.Layers;
        private const int ZoneCells = 64;
        /// <summary>
        /// Aux, Flow and Shore are read at four floats per texel.
        /// </summary>
        private const int TexelStride = 4;
        /// <summary>
        /// Aux channel 2 is multiplied by this before it is compared with the torrent and rumble
        /// depth thresholds.
        /// </summary>
        private const float DepthScale = 8.0f;
        /// <summary>
        /// LiquidLayer values; a texel holding any other value gets no power on any layer.
        /// </summary>
        private const int LiquidWater = 0;
        private const int LiquidLava = 1;

        /// <summary>
        /// How rough the flow is, power 0..1: a ramp over max(turbulence, plunge).
        /// </summary>
        public static float RapidsWeight(float turbulence01, float plunge01)
        {
            // For example, turbulence 0.3 and plunge 0.6 take the max, 0.6, which ramps to
            // (0.6-0.25)/0.45, about 0.78.
            return Ramp(Math.Max(turbulence01, plunge01), RapidsStart, RapidsFull);
        }

        /// <summary>
        /// The stream fades in up to <see cref="StreamFull" />, fades out as the torrent takes
        /// over, and yields to rapids.
        /// </summary>
        public static float StreamWeight(float speed, float rapids)
        {
            // The three factors multiply, so full rapids silences the stream. For example, speed
            // 2.0 with no rapids gives 1 × (1 - 0.54) ≈ 0.46.
            return Ramp(speed, StreamStart, StreamFull) *
                   (1.0f - Ramp(speed, TorrentStart, TorrentFull)) * (1.0f - rapids);
        }

        public static float TorrentWeight(float speed, float depth, float rapids)
        {
            // Two stacked ramps make the value rise to 1 at TorrentFull and 2 at TorrentMax. Speed
            // 3.8, for example, gives 1 + 0.5 = 1.5.
            float restless = Ramp(speed, TorrentStart, TorrentFull) + Ramp(speed, TorrentFull, TorrentMax);
            // The negated test also returns 0 when a NaN speed makes restless NaN. Depth only
            // scales the result between half (shallow) and full (deep).
            return !(restless > 0.0f)
                ? 0.0f
                : restless * (0.5f + 0.5f * Ramp(depth, TorrentShallow, TorrentDeep)) * (1.0f - rapids);
        }

        /// <summary>
        /// The lapping band along the shore: full near it, gone past <see cref="LapBandEnd" />,
        /// and faded out where the current is fast.
        /// </summary>
        public static float LappingWeight(float shoreDistance, float speed)
        {
            // A shore distance at or below -1, or NaN, gives 0. Up to LapBandFull the band factor
            // stays 1, and only the speed fade applies.
            return !(shoreDistance > -1.0f)
                ? 0.0f
                : (1.0f - Ramp(shoreDistance, LapBandFull, LapBandEnd)) * (1.0f - Ramp(speed, LapCalmSpeed, LapStillSpeed));
        }

        public static float LavaBubblingWeight(float shear)
        {
            // Bubbling never drops below 0.6: still lava gives 1, and shear at or past
            // LavaStirFull removes 0.4.
            return 1.0f - 0.4f * Ramp(shear, LavaStirStart, LavaStirFull);
        }

        public static float LavaRumbleWeight(float depth, float shear)
        {
            // Rumble needs depth past 0.75; shear only scales it between half and full.
            return Ramp(depth, LavaRumbleShallow, LavaRumbleDeep)
                   * (0.5f + 0.5f * Ramp(shear, LavaStirStart, LavaStirFull));
        }

        /// <summary>
        /// Treats every layer from LavaBubbling onward as lava, so it depends on the enum's order.
        /// </summary>
        public static bool IsLava(WaterSoundLayer layer) => layer >= WaterSoundLayer.LavaBubbling;

        public static List<Emitter> Select(FlowTexture raster, PlanChunks.ZoneKey zone)
        {
            var list = new List<Emitter>();
            if (raster == null)
            {
                return list;
            }

            // Zone bounds in raster-local cells. For example, zone X 2 with OriginI 100 spans
            // 128-100=28 up to 192-100=92, clipped to Width.
            int xa = Math.Max(0, zone.X * ZoneCells - raster.OriginI);
            int za = Math.Max(0, zone.Z * ZoneCells - raster.OriginJ);
            int xb = Math.Min(raster.Width, (zone.X + 1) * ZoneCells - raster.OriginI);
            int zb = Math.Min(raster.Height, (zone.Z + 1) * ZoneCells - raster.OriginJ);
            if (xa >= xb || za >= zb)
            {
                return list;
            }

            // The per-layer block sums are allocated once and cleared at the start of each block.
            var powerSum = new double[Layers];
            var dirXSum = new double[Layers];
            var levelSum = new double[Layers];
            var dirZSum = new double[Layers];
            // This is cleared per texel, so a lava texel leaves the water layers at 0 and the
            // reverse.
            var powers = new float[Layers];
            // Each slice is walked with the same block grid and summed separately, so one cell can
            // emit once per slice.
            for (int k = 0; k < raster.SliceCount; k++)
            {
                for (int bz = za; bz < zb; bz += BlockCells)
                {
                    for (int bx = xa; bx < xb; bx += BlockCells)
                    {
                        Array.Clear(powerSum, 0, Layers);
                        Array.Clear(dirXSum, 0, Layers);
                        Array.Clear(dirZSum, 0, Layers);
                        Array.Clear(levelSum, 0, Layers);
                        // Blocks at the clipped zone edge are cut short, leaving fewer texels to
                        // reach MinPower.
                        int zHi = Math.Min(zb, bz + BlockCells);
                        int xHi = Math.Min(xb, bx + BlockCells);
                        for (int tz = bz; tz < zHi; tz++)
                        {
                            for (int tx = bx; tx < xHi; tx++)
                            {
                                int texel = raster.Texel(k, tx, tz);
                                float level = raster.Level[texel];
                                if (float.IsNaN(level) || float.IsInfinity(level))
                                {
                                    continue; // void, nothing wet
                                }

                                int i4 = texel * TexelStride;
                                int i2 = texel * TexelStride;
                                Array.Clear(powers, 0, Layers);
                                // With no LiquidLayer array, every texel is treated as water.
                                if (raster.LiquidLayer != null && raster.LiquidLayer[texel] == LiquidLava)
                                {
                                    // Flow channel 3 is the shear fed to both lava weights.
                                    float strength = raster.Flow[i2 + 3];
                                    powers[(int)WaterSoundLayer.LavaBubbling] = LavaBubblingWeight(strength);
                                    powers[(int)WaterSoundLayer.LavaRumble] =
                                        LavaRumbleWeight(raster.Aux[i4 + 2] * DepthScale, strength);
                                }
                                else if (raster.LiquidLayer == null || raster.LiquidLayer[texel] == LiquidWater)
                                {
                                    float vx = raster.Flow[i2];
                                    float vz = raster.Flow[i2 + 1];
                                    float speed = (float)Math.Sqrt(vx * vx + vz * vz);
                                    float rapids = RapidsWeight(raster.Aux[i4], raster.Aux[i4 + 1]);
                                    powers[(int)WaterSoundLayer.Rapids] = rapids;
                                    powers[(int)WaterSoundLayer.Stream] = StreamWeight(speed, rapids);
                                    powers[(int)WaterSoundLayer.Torrent] =
                                        TorrentWeight(speed, raster.Aux[i4 + 2] * DepthScale, rapids);
                                    powers[(int)WaterSoundLayer.Lapping] =
                                        LappingWeight(raster.Shore[texel * TexelStride + 1], speed);
                                }

                                // Texel centre in world cells: origin plus index plus half a cell.
                                float x = raster.OriginI + tx + 0.5f;
                                float z = raster.OriginJ + tz + 0.5f;
                                for (int l = 0; l < Layers; l++)
                                {
                                    float p = powers[l];
                                    // Skips zero, negative and NaN powers, including NaN results
                                    // from Ramp.
                                    if (!(p > 0.0f))
                                    {
                                        continue;
                                    }

                                    powerSum[l] += p;
                                    dirXSum[l] += p * x;
                                    dirZSum[l] += p * z;
                                    levelSum[l] += p * level;
                                }
                            }
                        }

                        for (int l = 0; l < Layers; l++)
                        {
                            // For example, two texels with lapping 0.3 each sum to 0.6 and emit at
                            // their midpoint; either one alone would be dropped.
                            if (powerSum[l] >= MinPower)
                            {
                                list.Add(new Emitter(
                                    (WaterSoundLayer)l,
                                    new Float3(
                                        (float)(dirXSum[l] / powerSum[l]),
                                        (float)(levelSum[l] / powerSum[l]),
                                        (float)(dirZSum[l] / powerSum[l])),
                                    (float)powerSum[l]));
                            }
                        }
                    }
                }
            }

            return list;
        }

        private static float Ramp(float x, float start, float full)
        {
            // A NaN input fails both tests and comes back NaN; Select's positive-power check then
            // discards it.
            float t = (x - start) / (full - start);
            if (t <= 0.0f)
            {
                return 0.0f;
            }

            return t >= 1.0f ? 1.0f : t;
        }
    }
}
