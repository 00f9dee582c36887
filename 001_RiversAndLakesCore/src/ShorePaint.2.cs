/*
 * Computes a paint weight from 0 to 1 for each vertex of a shore tile and folds it into a paint
 * buffer by keeping the larger value. Weight measures a band from the vertex's signed value to the
 * jut edge and compares it with a half width that noise makes narrower, wider and ragged. A second
 * noise field detaches patches, except on bends of 0.5 or more. Fold runs Weight over every vertex
 * of a tile whose paint array matches the tile length.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Ribbon paint after a plan's committed snapshot.
    /// </summary>
    public static class ShorePaint
    {
        
        /// <summary>
        /// Reach scales the ribbon's half width, and Fade is the distance over which coverage falls
        /// from full to none at the outer edge.
        /// </summary>
        public const float Reach = 2.5f;
        public const float Fade = 1f;
        public const float NarrowShare = 0.3f;
        public const float WideShare = 1.4f;
        public const float WidthCell = 8f;
        public const float WidthSpan = 0.2f;
        public const float EdgeCell = 3f;
        public const float Ragged = 1.5f;
        public const float WetLine = 0.5f;
        public const float BendReach = 0.6f;
        public const int SeedOffset = 7919;
        public const int EdgeSeedOffset = 3307;
        public const float DropScale = 25f;
        public const int DropSeedOffset = 6151;
        public const float DropFrom = 0.52f;
        public const float DropBand = 0.08f;
        public const float DropKeep = 0.5f;

        
        
        
        public static float Weight(ShoreCarveField tile, int k, ShoreSettings settings, bool carves)
        {
            float bend = tile.Bend != null ? settings.Bends * tile.Bend[k] : 0f;
            
            // Without carving, or for a vertex that is foreign and not owned, the jut is zero.
            float own = carves && (tile.Own[k] || !tile.Foreign[k])
                ? ShoreCarve.Jut(tile, k, settings, bend, out _) : 0f;
            float band;
            if (tile.Own[k])
            {
                // An owned vertex is painted fully unless a positive jut lies beyond its signed
                // value. The negated comparisons also send a NaN jut or a NaN signed value to full
                // paint.
                if (!(own > 0f) || !(tile.Signed[k] < own))
                {
                    return 1f;
                }
                band = own - tile.Signed[k];
            }
            else
            {
                // An unowned vertex measures its band from the jut when there is one, otherwise
                // from zero. It gets no paint when it is foreign or when the band is negative.
                band = own > 0f ? own - tile.Signed[k] : -tile.Signed[k];
                if (tile.Foreign[k] || band < 0f)
                {
                    return 0f;
                }
            }
            
            int seed = settings.Seed;
            float wx = tile.X0 + k % tile.Width, wz = tile.Z0 + k / tile.Width;
            // narrow rises from 0 to 1 as the width noise goes from 0.3 to 0.7.
            float narrow = Smooth((ShoreCarve.JutNoise(wx, wz, seed + SeedOffset, WidthCell) - NarrowShare) / 0.4f);
            float edge = Ragged * (2f * ShoreCarve.JutNoise(wx, wz, seed + EdgeSeedOffset, EdgeCell) - 1f);
            // With narrow 0, bend 0, edge 0 and PaintWidth 1 this is 2.5 × 0.3 = 0.75, which the
            // floor below lifts to 1.5. With narrow 1 it is 2.5 × 1.4 = 3.5, and a bend of 1
            // multiplies that base by 1.6.
            float half = (Reach * (NarrowShare + (WideShare - NarrowShare) * narrow) * (1f + BendReach * bend) + edge) * settings.PaintWidth;
            half = Math.Max(half, Ragged);
            // With half 3, a band up to 2 gives full coverage, 2.5 gives 0.5 and 3 gives 0.
            float coverage = 1f - Smooth((band - (half - Fade)) / Fade);
            
            float drop = BendReach;
            // Detaching starts where the noise, sampled at 0.6 times the world position, passes
            // 0.52, and is complete from 0.6. A bend of 0.5 or more cancels it.
            float detach = Smooth((ShoreCarve.SpitNoise(wx * drop, wz * drop, seed + DropSeedOffset) - DropFrom) / DropBand);
            detach *= 1f - Smooth(bend / 0.5f);
            return coverage * (1f - detach);
        }

        
        
        /// <summary>
        /// Taking the maximum means paint never decreases, and tiles folded in any order give the
        /// same buffer.
        /// </summary>
        public static void Fold(float[] paint, ShoreCarveField tile, ShoreSettings settings, bool carves)
        {
            if (paint == null)
            {
                throw new ArgumentNullException(nameof(paint));
            }
            if (tile == null)
            {
                throw new ArgumentNullException(nameof(tile));
            }
            if (paint.Length != tile.Own.Length)
            {
                throw new ArgumentException("paint and tile sizes differ", nameof(paint));
            }
            for (int k = 0; k < paint.Length; k++)
            {
                paint[k] = Math.Max(paint[k], Weight(tile, k, settings, carves));
            }
        }

        /// <summary>
        /// Clamped smoothstep, with zero slope at 0 and at 1.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }
    }
}
