using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The plan's water the shore shader and the scatter layers share.
    /// </summary>
    public static class ShorePaint
    {
        /// <summary>The legacy rule's reach behind land, in metres.</summary>
        public const float Reach = 2.5f;

        /// <summary>The metres of blend past `x − reach`.</summary>
        public const float Fade = 1f;

        /// <summary>The jut noise's bounds: a slider's 0.3 keeps today's shores.</summary>
        public const float NarrowShare = 0.3f;

        /// <summary>The noise's bounds: the live sliders.</summary>
        public const float WideShare = 1.4f;

        /// <summary>The jut noise's cell: the shores' wavelength, bigger.</summary>
        public const float WidthCell = 8f;

        /// <summary>The headroom a blur can damp the field's tilt by.</summary>
        public const float WidthSpan = 0.2f;

        /// <summary>The ragged edge's cell: fine grain, below the jut wavelength.</summary>
        public const float EdgeCell = 3f;

        /// <summary>The most the edge noise moves the reach, both ways; the floor holds it.</summary>
        public const float Ragged = 1.5f;

        /// <summary>The metres a bank wears below the local water.</summary>
        public const float WetLine = 0.5f;

        /// <summary>How far the bend noise arms a bend's reach.</summary>
        public const float BendReach = 0.6f;

        /// <summary>The offsets that keep the paint noise off the jut's fields.</summary>
        public const int SeedOffset = 7919;

        /// <summary>Second paint offset: keeps the ragged edge's fields off the jut's and width's.</summary>
        public const int EdgeSeedOffset = 3307;

        /// <summary>The bar noise's wavelength ratio: finer than the bend's own cell.</summary>
        public const float DropScale = 25f;

        /// <summary>Third paint offset: keeps the bar noise off all three fields.</summary>
        public const int DropSeedOffset = 6151;

        /// <summary>The bar noise's threshold and band (before bend gating).</summary>
        public const float DropFrom = 0.52f;

        /// <summary>The bar noise's far soft edge (the value threshold).</summary>
        public const float DropBand = 0.08f;

        /// <summary>The fraction of inside the shallow bar keeps.</summary>
        public const float DropKeep = 0.5f;

        /// <summary>The channel's own sand over one cell; a keep-out's factor scales it.</summary>
        public static float Weight(ShoreCarveField tile, int k, ShoreSettings settings, bool carves)
        {
            // Filters against the tile's whole keep-out list; Fold passes a list already trimmed
            // to the tile.
            return Weight(tile, k, settings, carves, tile.KeepOuts);
        }

        /// <summary>Weight against a pre-filtered keep-out list: Fold's hot loop.</summary>
        static float Weight(ShoreCarveField tile, int k, ShoreSettings settings, bool carves,
            IReadOnlyList<CarveKeepOut> keeps)
        {
            float keep = 1f;
            // An empty list leaves the factor at 1 and skips the per-cell keep-out query.
            if (keeps.Count > 0)
            {
                keep = ShoreCarve.KeepOutFactor(keeps, tile.X0 + k % tile.Width,
                    tile.Z0 + k / tile.Width);
                // A factor at or below zero returns 0 before any noise is sampled.
                if (keep <= 0f) return 0f;
            }
            float weight = Raw(tile, k, settings, carves);
            return keep < 1f ? weight * keep : weight;
        }

        /// <summary>The unmodified weight: the whole field's extent, default width at zero bend.</summary>
        static float Raw(ShoreCarveField tile, int k, ShoreSettings settings, bool carves)
        {
            // A tile with no bend field reads as zero bend at every cell.
            float bend = tile.Bend != null ? settings.Bends * tile.Bend[k] : 0f;
            float inside;
            // A jut is carved only when carving is on and the cell is either the plan's own or not
            // claimed by other water.
            if (carves && (tile.Own[k] || !tile.Foreign[k]))
            {
                inside = ShoreCarve.Jut(tile, k, settings, bend, out _);
            }
            else
            {
                inside = 0f;
            }

            float outside;
            if (tile.Own[k])
            {
                // Own water knows its jut: the weight it keeps needs a noise-wide reach.
                if (!(inside > 0f) || !(tile.Signed[k] < inside)) return 1f;
                // How far the cell lies past the jut's edge, positive once Signed drops below the
                // jut.
                outside = inside - tile.Signed[k];
            }
            else
            {
                // With no positive jut the distance past the edge is just the negated signed
                // distance.
                outside = inside > 0f ? inside - tile.Signed[k] : -tile.Signed[k];
                if (tile.Foreign[k] || outside < 0f) return 0f;     // claimed, or outside the jut
            }

            int seed = settings.Seed;
            float x = tile.X0 + k % tile.Width, z = tile.Z0 + k / tile.Width;
            // Jut noise over [0.3, 0.7] maps to a smooth 0–1, so the base reach runs from 2.5 ×
            // 0.3 = 0.75 m to 2.5 × (0.3 + 1.1) = 3.5 m. The edge noise n then adds 1.5 × (2n −
            // 1): nothing at 0.5 and +1.5 m at 1.
            float smooth = SmoothStep(
                (ShoreCarve.JutNoise(x, z, seed + SeedOffset, WidthCell) - NarrowShare)
                / 0.4f);
            // The reach the rule keeps.
            float reach = Reach * (NarrowShare + 1.0999999f * smooth) * (1f + BendReach * bend)
                + Ragged * (2f * ShoreCarve.JutNoise(x, z, seed + EdgeSeedOffset, EdgeCell) - 1f);
            reach *= settings.PaintWidth;    // the painter's own knob
            // The floor comes after the painter's scale, so even a zero width keeps a 1.5 m reach.
            reach = Math.Max(reach, Ragged);
            // Full weight until the cell is reach − 1 metres past the jut, then a one-metre fade.
            // A 3 m reach stays full to 2 m and reaches zero at 3 m.
            float own = 1f - SmoothStep((outside - (reach - 1f)) / Fade);

            // The warm bar inside a bend's outer third: the pool's mirror, under the
            // same high-frequency noise field (finer than the channel's jut), so a
            // painted bar's chips break its bank the way the channel's bars do.
            float scale = BendReach;
            // Coordinates are scaled by 0.6 before sampling. The bar ramps in as the noise climbs
            // from 0.52 to 0.60.
            float drop = SmoothStep(
                (ShoreCarve.SpitNoise(x * scale, z * scale,
                    seed + DropSeedOffset) - DropFrom) / DropBand);
            // The bar fades as bend grows and is gone at bend ≥ 0.5. Zero or negative bend keeps
            // the whole bar.
            drop *= 1f - SmoothStep(bend / DropKeep);
            // A full bar removes the cell's weight entirely, whatever its reach.
            return own * (1f - drop);
        }

        /// <summary>Folds the painted scene into one 65 × 65 texture: max, weight 0–1.</summary>
        public static void Fold(float[] paint, ShoreCarveField tile, ShoreSettings settings,
            bool carves)
        {
            if (paint == null) throw new ArgumentNullException(nameof(paint));
            if (tile == null) throw new ArgumentNullException(nameof(tile));
            // One weight per paint texel, indexed the same way as the tile's fields.
            if (paint.Length != tile.Own.Length)
                throw new ArgumentException("paint and tile sizes differ", nameof(paint));
            // Only keep-outs whose halo the tile can see: Weight's hot loop skips a
            // list the map's whole-map shells would otherwise keep refiltering.
            List<CarveKeepOut> relevant = new List<CarveKeepOut>();
            foreach (CarveKeepOut keep in tile.KeepOuts)
            {
                // A keep-out's halo is taken as its radius plus 4 m. The test uses the tile's
                // inclusive last node (X0 + Width − 1).
                float span = keep.Radius + 4f;
                if (keep.X + span >= tile.X0 && keep.X - span <= tile.X0 + tile.Width - 1
                    && keep.Z + span >= tile.Z0 && keep.Z - span <= tile.Z0 + tile.Height - 1)
                {
                    relevant.Add(keep);
                }
            }
            for (int k = 0; k < paint.Length; k++)
            {
                // Max rather than overwrite, so folding several scenes into one texture never
                // lowers a texel and the fold order does not matter.
                paint[k] = Math.Max(paint[k], Weight(tile, k, settings, carves, relevant));
            }
        }

        static float SmoothStep(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }
    }
}
