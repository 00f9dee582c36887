using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // The normative half of the sound director: the same jobs the whitewater/surface-shader pass does for
    // the drawn water, cut down to what the six ambient layers need (Design/FLOWING_WATER.md §Sound model).
    //
    // Framework-free and deterministic. No Unity, no floating-point-order dependence.
    public static class WaterSoundEmitters
    {
        // The cell averaging block (metres), matching the surface shader's 8 × 8.
        public const int BlockCells = 8;

        // Bands below this contribute nothing at all.
        public const float MinPower = 0.5f;

        // Turbulence thresholds of the three bed layers (Aux[0] is the 0..1 τ/τc index).
        public const float RapidsStart = 0.25f;
        /// <summary>
        /// Rapids need τ/τc (or the plunge index) to reach 0.25 before they sound at all, and they
        /// are at full weight from 0.7.
        /// </summary>
        public const float RapidsFull = 0.7f;

        /// <summary>
        /// Stream speeds, in metres per second of the flow's XZ magnitude. At 0.65 the stream ramp
        /// is at one half.
        /// </summary>
        public const float StreamStart = 0.30f;
        public const float StreamFull = 1.0f;

        /// <summary>
        /// Torrent speeds. Below 1.3 there is no torrent, and from 1.3 up the stream term fades out
        /// over the same span, so the two layers cross-fade.
        /// </summary>
        public const float TorrentStart = 1.3f;
        public const float TorrentFull = 2.6f;
        /// <summary>
        /// Above TorrentFull a second ramp keeps rising toward here, so the torrent weight runs
        /// from 0 up to 2. At a speed of 3.8 it is 1 + 0.5 = 1.5.
        /// </summary>
        public const float TorrentMax = 5.0f;      // the ceiling both curves share; the torrent sits on top

        /// <summary>
        /// The depth factor runs from 0.5 in shallow water up to 1 at 2 m. A shallow torrent keeps
        /// half its weight.
        /// </summary>
        public const float TorrentShallow = 0.5f;
        public const float TorrentDeep = 2.0f;     // the depth term counts for more as the water deepens

        public const float LapBandFull = 1.5f;     // fully shore-lapped this close to the shoreline (m)
        public const float LapBandEnd = 4.0f;      // and not at all by here
        public const float LapCalmSpeed = 0.30f;   // calm enough to lap at all
        public const float LapStillSpeed = 1.0f;   // and not a lap if it is running anywhere

        public const float LavaStirStart = 0.05f;
        public const float LavaStirFull = 0.5f;    // surface||bed relative speed

        public const float LavaRumbleShallow = 0.75f;
        public const float LavaRumbleDeep = 2.5f;  // the rumble is a deep body's voice

        /// <summary>
        /// The stronger of turbulence and plunge decides the weight. A cell at 0.475 on either one
        /// gets a weight of 0.5.
        /// </summary>
        public static float RapidsWeight(float turbulence01, float plunge01)
            => Ramp(System.Math.Max(turbulence01, plunge01), RapidsStart, RapidsFull);

        /// <summary>
        /// Stream weight is what the torrent and rapids leave behind. Once the flow is at
        /// TorrentFull or any cell is fully rapids, it goes to zero.
        /// </summary>
        public static float StreamWeight(float speed, float rapids)
            => Ramp(speed, StreamStart, StreamFull) * (1f - Ramp(speed, TorrentStart, TorrentFull)) * (1f - rapids);

        public static float TorrentWeight(float speed, float depth, float rapids)
        {
            // Two ramps are stacked, so the torrent stays non-decreasing in speed and tops out at
            // 2 from TorrentMax upward.
            float torrent = Ramp(speed, TorrentStart, TorrentFull) + Ramp(speed, TorrentFull, TorrentMax);
            // The negated comparison also rejects NaN speed, so a NaN weight never gets into the
            // block sums.
            if (!(torrent > 0f)){ return 0f;}
            return torrent * (TorrentShallow + (1f - TorrentShallow) * Ramp(depth, TorrentShallow, TorrentDeep))
                 * (1f - rapids);
        }

        /// <summary>
        /// Lapping only happens close to shore and in calm water. A cell 2.75 m from shore at speed
        /// 0.65 gets 0.5 × 0.5 = 0.25.
        /// </summary>
        public static float LappingWeight(float shoreDistance, float speed)
        {
            // A distance at or below −1, or NaN, counts as having no shoreline, and the cell does
            // not lap.
            if (!(shoreDistance > -1f)){ return 0f; }
            return (1f - Ramp(shoreDistance, LapBandFull, LapBandEnd))
                 * (1f - Ramp(speed, LapCalmSpeed, LapStillSpeed));
        }

        /// <summary>
        /// Bubbling never drops below 0.6. Stirring quietens it, but only up to a 40 % cut.
        /// </summary>
        public static float LavaBubblingWeight(float shear)
            => 1f - 0.4f * Ramp(shear, LavaStirStart, LavaStirFull);

        /// <summary>
        /// Rumble needs depth. Stir raises it from half weight to full, and a still 2.5 m pool is
        /// at 0.5.
        /// </summary>
        public static float LavaRumbleWeight(float depth, float shear)
            => Ramp(depth, LavaRumbleShallow, LavaRumbleDeep) * (0.5f + 0.5f * Ramp(shear, LavaStirStart, LavaStirFull));

        /// <summary>
        /// This relies on the lava layers coming last in the enum. Reordering WaterSoundLayer
        /// changes the answer.
        /// </summary>
        public static bool IsLava(WaterSoundLayer layer) => (int)layer >= (int)WaterSoundLayer.LavaBubbling;

        // ---- selection ---------------------------------------------------------------------------------

        // One zone's emitters: per slice and per BlockCells block, each layer's weight-averaged position,
        // emitted where the block's summed weight reaches MinPower.
        //
        // Water cells weight the bed noises from their flow, turbulence, depth and shore distance; lava
        // cells weight bubbling and rumble from their own stir and depth.
        public static List<Emitter> Select(FlowTexture raster, PlanChunks.ZoneKey zone)
        {
            var emitters = new List<Emitter>();
            if (raster == null){ return emitters; }

            // Zones are 64 cells on a side in world cells. The bounds are clipped to the part of
            // the zone the raster covers, given in raster-local indices.
            int i0 = System.Math.Max(0, zone.X * 64 - raster.OriginI);
            int j0 = System.Math.Max(0, zone.Z * 64 - raster.OriginJ);
            int i1 = System.Math.Min(raster.Width,  (zone.X + 1) * 64 - raster.OriginI);
            int j1 = System.Math.Min(raster.Height, (zone.Z + 1) * 64 - raster.OriginJ);
            if (i0 >= i1 || j0 >= j1){ return emitters; }

            // Sums are kept in double so that a block's weighted centroid does not depend on float
            // rounding order.
            var sumW = new double[WaterSoundMix.Layers];
            var sumX = new double[WaterSoundMix.Layers];
            var sumZ = new double[WaterSoundMix.Layers];
            var sumP = new double[WaterSoundMix.Layers];
            var w = new float[WaterSoundMix.Layers];

            for (int level = 0; level < raster.SliceCount; level++)
            {
                for (int bj = j0; bj < j1; bj += BlockCells)
                {
                    for (int bi = i0; bi < i1; bi += BlockCells)
                    {
                        // The sums are cleared for each block, so every block yields its own
                        // emitters. A layer can therefore appear once per block per slice.
                        System.Array.Clear(sumW, 0, WaterSoundMix.Layers);
                        System.Array.Clear(sumX, 0, WaterSoundMix.Layers);
                        System.Array.Clear(sumZ, 0, WaterSoundMix.Layers);
                        System.Array.Clear(sumP, 0, WaterSoundMix.Layers);

                        int jEnd = System.Math.Min(j1, bj + BlockCells);
                        int iEnd = System.Math.Min(i1, bi + BlockCells);
                        for (int j = bj; j < jEnd; j++)
                        {
                            for (int i = bi; i < iEnd; i++)
                            {
                                int c = raster.Texel(level, i, j);
                                float bed = raster.Level[c];
                                // Cells with a non-finite level hold no liquid. They are skipped
                                // before their aux values are read.
                                if (float.IsNaN(bed) || float.IsInfinity(bed)){ continue; }
                                int f = c * 4;
                                int aux = c * 4;
                                System.Array.Clear(w, 0, WaterSoundMix.Layers);

                                // LiquidLayer 1 is lava, and 0 or a missing layer array means
                                // water.
                                if (raster.LiquidLayer != null && raster.LiquidLayer[c] == 1)
                                {
                                    // Lava: the cell's own speed is the stir, and the bed depth is the
                                    // rumble's.
                                    float stir = raster.Flow[f + 3];
                                    w[(int)WaterSoundLayer.LavaBubbling] = LavaBubblingWeight(stir);
                                    // Aux[2] is scaled by 8 to get depth in metres, and the same
                                    // scale is used for the torrent depth.
                                    w[(int)WaterSoundLayer.LavaRumble] = LavaRumbleWeight(raster.Aux[aux + 2] * 8f, stir);
                                }
                                else if (raster.LiquidLayer == null || raster.LiquidLayer[c] == 0)
                                {
                                    float fx = raster.Flow[f], fz = raster.Flow[f + 1];
                                    float speed = (float)System.Math.Sqrt(fx * fx + fz * fz);
                                    float rapids = RapidsWeight(raster.Aux[aux], raster.Aux[aux + 1]);
                                    w[(int)WaterSoundLayer.Rapids] = rapids;
                                    w[(int)WaterSoundLayer.Stream] = StreamWeight(speed, rapids);
                                    w[(int)WaterSoundLayer.Torrent] = TorrentWeight(speed, raster.Aux[aux + 2] * 8f, rapids);
                                    // Shore distance is taken from the second channel of the
                                    // four-channel shore texel.
                                    w[(int)WaterSoundLayer.Lapping] = LappingWeight(raster.Shore[c * 4 + 1], speed);
                                }
                                // Any other liquid on this cell emits none of these layers.

                                float x = raster.OriginI + i + 0.5f;
                                float z = raster.OriginJ + j + 0.5f;
                                // Each layer accumulates only positive weights, which keeps the
                                // centroid from being pulled by zero or NaN cells.
                                for (int layer = 0; layer < WaterSoundMix.Layers; layer++)
                                {
                                    float weight = w[layer];
                                    if (!(weight > 0f)){ continue; }
                                    sumW[layer] += weight;
                                    sumX[layer] += weight * x;
                                    sumZ[layer] += weight * z;
                                    sumP[layer] += weight * bed;
                                }
                            }
                        }

                        for (int layer = 0; layer < WaterSoundMix.Layers; layer++)
                        {
                            // Blocks whose summed weight is under MinPower are dropped. As an
                            // example, a full 8 × 8 block at 0.01 each sums to 0.64 and is kept.
                            if (sumW[layer] < MinPower){ continue; }
                            // The emitter's height is the weighted mean bed level, and its power
                            // is the raw summed weight, not the mean.
                            emitters.Add(new Emitter((WaterSoundLayer)layer,
                                new Float3((float)(sumX[layer] / sumW[layer]), (float)(sumP[layer] / sumW[layer]), (float)(sumZ[layer] / sumW[layer])),
                                (float)sumW[layer]));
                        }
                    }
                }
            }
            return emitters;
        }

        static float Ramp(float x, float start, float full)
        {
            // A linear 0..1 ramp. If start equals full, the divide gives ±inf or NaN, and NaN
            // falls through to return NaN.
            float t = (x - start) / (full - start);
            return t <= 0f ? 0f : t >= 1f ? 1f : t;
        }

        public readonly struct Emitter
        {
            public Emitter(WaterSoundLayer layer, Float3 position, float power)
            { Layer = layer; Position = position; Power = power; }

            public WaterSoundLayer Layer { get; }
            public Float3 Position { get; }
            public float Power { get; }
        }
    }
}
