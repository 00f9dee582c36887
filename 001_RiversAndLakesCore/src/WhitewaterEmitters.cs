/*
 * Picks whitewater emitters for one 64 by 64 cell zone of the baked flow raster. Each slice of the
 * clipped zone is split into 4 by 4 blocks. In each block, texels with a finite level and positive
 * spray are scored by Strength from Aux turbulence and plunge, and the strongest becomes a
 * candidate. Candidates are ranked by strength with ties kept in discovery order. The first budget
 * of them become emitters, built from the texel centre, level, flow velocity and spray amount. The
 * result is empty for a null raster, a non-positive budget, a raster without spray, or a zone
 * outside the raster.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Whitewater emitters collected from baked spray: 4 by 4 blocks, each giving at most its
    /// strongest spray texel, ranked by strength; at most the budget
    /// (<see cref="DefaultBudget" /> by default) survive, in ranked order.
    /// </summary>
    public static class WhitewaterEmitters
    {
        public readonly struct Emitter
        {
            public Emitter(Float3 position, Float2 velocity, float strength, float amount)
            {
                Position = position;
                Velocity = velocity;
                Strength = strength;
                Amount = amount;
            }

            /// <summary>
            /// Texel centre in world cells, with the raster level at that texel as height.
            /// </summary>
            public Float3 Position { get; }

            /// <summary>Flow velocity (world x/z).</summary>
            public Float2 Velocity { get; }

            /// <summary>Whitewater strength, 0..1.</summary>
            public float Strength { get; }

            /// <summary>Spray amount at the texel.</summary>
            public float Amount { get; }
        }

        public const int DefaultBudget = 24;
        public const int BlockCells = 4;
        /// <summary>
        /// Ramp endpoints for Strength. For example, max(turbulence, plunge) = 0.55 gives
        /// (0.55-0.30)/0.50 = 0.5.
        /// </summary>
        public const float MinWhite = 0.30f;
        public const float FullWhite = 0.80f;

        private const int ZoneCells = 64;
        /// <summary>
        /// Aux and Flow hold four floats per texel.
        /// </summary>
        private const int TexelStride = 4;

        /// <summary>
        /// Power 0..1: a ramp over max(turbulence, plunge) from <see cref="MinWhite" /> to
        /// <see cref="FullWhite" />.
        /// </summary>
        public static float Strength(float turbulence01, float plunge01)
        {
            float white = Math.Max(turbulence01, plunge01);
            float t = (white - MinWhite) / (FullWhite - MinWhite);
            if (t <= 0.0f)
            {
                return 0.0f;
            }

            return t >= 1.0f ? 1.0f : t;
        }

        public static List<Emitter> Select(FlowTexture raster, PlanChunks.ZoneKey zone, int budget = DefaultBudget)
        {
            var list = new List<Emitter>();
            if (raster == null || budget <= 0 || !raster.HasSpray)
            {
                return list;
            }

            // Zone bounds in raster-local cells, clipped to the raster.
            int xa = Math.Max(0, zone.X * ZoneCells - raster.OriginI);
            int za = Math.Max(0, zone.Z * ZoneCells - raster.OriginJ);
            int xb = Math.Min(raster.Width, (zone.X + 1) * ZoneCells - raster.OriginI);
            int zb = Math.Min(raster.Height, (zone.Z + 1) * ZoneCells - raster.OriginJ);
            if (xa >= xb || za >= zb)
            {
                return list;
            }

            // Order is the insertion index. It breaks strength ties in the sort, so equal
            // candidates keep slice-then-block order even though List.Sort is unstable.
            var candidates = new List<(float Strength, int Order, int Texel)>();
            // Ceiling division: 30 cells make 8 blocks, the last holding 2.
            int blocksX = (xb - xa + BlockCells - 1) / BlockCells;
            int blocksZ = (zb - za + BlockCells - 1) / BlockCells;
            for (int k = 0; k < raster.SliceCount; k++)
            {
                for (int bz = 0; bz < blocksZ; bz++)
                {
                    for (int bx = 0; bx < blocksX; bx++)
                    {
                        // Starting at 0 with a strict comparison means a zero-strength texel is
                        // never picked. Among equal strengths, the first texel in row order wins.
                        float best = 0.0f;
                        int bestTexel = -1;
                        int zHi = Math.Min(zb, za + (bz + 1) * BlockCells);
                        int xHi = Math.Min(xb, xa + (bx + 1) * BlockCells);
                        for (int tz = za + bz * BlockCells; tz < zHi; tz++)
                        {
                            for (int tx = xa + bx * BlockCells; tx < xHi; tx++)
                            {
                                int texel = raster.Texel(k, tx, tz);
                                if (float.IsNaN(raster.Level[texel]) || float.IsInfinity(raster.Level[texel]))
                                {
                                    continue; // void, nothing wet
                                }

                                if (raster.SprayAt(k, tx, tz) <= 0.0f)
                                {
                                    continue;
                                }

                                int i4 = texel * TexelStride;
                                float strength = Strength(raster.Aux[i4], raster.Aux[i4 + 1]);
                                if (strength > best)
                                {
                                    best = strength;
                                    bestTexel = texel;
                                }
                            }
                        }

                        // Blocks with no wet, sprayed texel of positive strength add no candidate.
                        if (bestTexel >= 0)
                        {
                            candidates.Add((best, candidates.Count, bestTexel));
                        }
                    }
                }
            }

            candidates.Sort((a, b) =>
                a.Strength != b.Strength ? b.Strength.CompareTo(a.Strength) : a.Order.CompareTo(b.Order));
            // Each texel index is decoded as slice × cells + tz × Width + tx. With Width 10 and
            // Height 8, texel 93 gives slice 1, within 13, tx 3 and tz 1.
            int cells = raster.Width * raster.Height;
            // Stops at the budget, so only the strongest candidates survive, in ranked order.
            for (int n = 0; n < candidates.Count && n < budget; n++)
            {
                int texel = candidates[n].Texel;
                int within = texel % cells;
                int tx = within % raster.Width;
                int tz = within / raster.Width;
                int i2 = texel * TexelStride;
                int ki = texel / cells;
                list.Add(new Emitter(
                    new Float3(raster.OriginI + tx + 0.5f, raster.Level[texel], raster.OriginJ + tz + 0.5f),
                    new Float2(raster.Flow[i2], raster.Flow[i2 + 1]),
                    candidates[n].Strength,
                    raster.SprayAt(ki, tx, tz)));
            }

            return list;
        }
    }
}
