using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // Selection of the whitewater the renderer and the sound director both read (see
    // Design/PERFORMANCE.md §Surface shader and source budget): per zone, the strongest spraying texel of
    // each block, ranked by whitewater strength.
    public static class WhitewaterEmitters
    {
        /// <summary>
        /// The most spray emitters any one zone hands out.
        /// </summary>
        public const int DefaultBudget = 24;

        // Spray is emitted from at most one texel per 4 m block (Design/WHITEWATER.md §Layer emission).
        public const int BlockCells = 4;

        public const float MinWhite = 0.30f;   // turbulence index where whitewater begins
        public const float FullWhite = 0.80f;  // fully developed

        public static float Strength(float turbulence01, float plunge01)
        {
            // Whitewater begins at 0.3 and is full at 0.8, so an index of 0.55 gives strength 0.5.
            float t = (Math.Max(turbulence01, plunge01) - MinWhite) / (FullWhite - MinWhite);
            return t <= 0f ? 0f : t >= 1f ? 1f : t;
        }

        // One zone's emitters: up to `budget` per zone, strongest first with a tie-break that preserves
        // raster order.
        public static List<Emitter> Select(FlowTexture raster, PlanChunks.ZoneKey zone, int budget = DefaultBudget)
        {
            var emitters = new List<Emitter>();
            // Rasters without spray skip the scan entirely.
            if (raster == null || budget <= 0 || !raster.HasSpray){ return emitters; }

            int i0 = Math.Max(0, zone.X * 64 - raster.OriginI);
            int j0 = Math.Max(0, zone.Z * 64 - raster.OriginJ);
            int i1 = Math.Min(raster.Width,  (zone.X + 1) * 64 - raster.OriginI);
            int j1 = Math.Min(raster.Height, (zone.Z + 1) * 64 - raster.OriginJ);
            if (i0 >= i1 || j0 >= j1){ return emitters; }

            var blocks = new List<(float strength, int order, int cell)>();
            // Ceiling division, so a partial edge block is still scanned.
            int blocksW = (i1 - i0 + BlockCells - 1) / BlockCells;
            int blocksH = (j1 - j0 + BlockCells - 1) / BlockCells;
            for (int level = 0; level < raster.SliceCount; level++)
            {
                for (int bj = 0; bj < blocksH; bj++)
                {
                    for (int bi = 0; bi < blocksW; bi++)
                    {
                        // A texel must have strength strictly above zero to be picked. Spraying
                        // texels under MinWhite leave the block empty.
                        float best = 0f;
                        int bestCell = -1;
                        int jEnd = Math.Min(j1, j0 + (bj + 1) * BlockCells);
                        int iEnd = Math.Min(i1, i0 + (bi + 1) * BlockCells);
                        for (int j = j0 + bj * BlockCells; j < jEnd; j++)
                        {
                            for (int i = i0 + bi * BlockCells; i < iEnd; i++)
                            {
                                int c = raster.Texel(level, i, j);
                                if (float.IsNaN(raster.Level[c]) || float.IsInfinity(raster.Level[c])){ continue; }
                                if (!(raster.SprayAt(level, i, j) > 0f)){ continue; }
                                int o = c * 4;
                                float value = Strength(raster.Aux[o], raster.Aux[o + 1]);
                                // The strict comparison keeps the first texel in raster order when
                                // strengths tie.
                                if (value > best){ best = value; bestCell = c; }
                            }
                        }
                        // Order records the block's scan position, which makes the sort below
                        // deterministic with List.Sort, an unstable sort.
                        if (bestCell >= 0){ blocks.Add((best, blocks.Count, bestCell)); }
                    }
                }
            }
            // Sorts strongest first, with equal strengths ordered by scan position.
            blocks.Sort((a, b) => a.strength != b.strength ? b.strength.CompareTo(a.strength) : a.order.CompareTo(b.order));

            int perLevel = raster.Width * raster.Height;
            for (int n = 0; n < blocks.Count && n < budget; n++)
            {
                int c = blocks[n].cell;
                // Texel indices are slice-major over Width × Height, and this is decoded back to
                // slice, i and j.
                int level = c / perLevel;
                int l = c % perLevel;
                int i = l % raster.Width;
                int j = l / raster.Width;
                int o = c * 4;
                emitters.Add(new Emitter(
                    new Float3(raster.OriginI + i + 0.5f, raster.Level[c], raster.OriginJ + j + 0.5f),
                    new Float2(raster.Flow[o], raster.Flow[o + 1]),
                    blocks[n].strength,
                    raster.SprayAt(level, i, j)));
            }
            return emitters;
        }

        public readonly struct Emitter
        {
            public Emitter(Float3 position, Float2 velocity, float strength, float amount)
            { Position = position; Velocity = velocity; Strength = strength; Amount = amount; }

            public Float3 Position { get; }

            // XZ heading; the renderer rotates its quad by atan2(-z, x) to face the flow (matching engine
            // Flow.AsRotation) and reads the magnitude as streak length.
            public Float2 Velocity { get; }
            public float Strength { get; }

            // The texel's spray amount the spray's continuous emission is read from
            // (Design/WHITEWATER.md §Spray).
            public float Amount { get; }
        }
    }
}
