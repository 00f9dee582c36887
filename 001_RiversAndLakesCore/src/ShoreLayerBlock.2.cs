/*
 * Samples one lattice's water surface on a grid of integer positions. Each sample takes the first
 * hit that Layers reports, falls back to a foot seam when there is none, and otherwise stays
 * uncovered. The zone overload fixes the block at 65 by 65 samples starting from the zone's
 * minimum corner. ShoreWindow merges such blocks from several lattices into one lowest sheet.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>65x65 bodies-only layer-0 sample block of one zone.</summary>
    public sealed class ShoreLayerBlock
    {
        private ShoreLayerBlock()
        {
        }

        public int X0 { get; private set; }
        public int Z0 { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>NaN = no bodies-only layer-0 cover; row-major, X fastest.</summary>
        public float[] Water { get; private set; }
        /// <summary>The owning leaf cell per covered sample; -1 where uncovered.</summary>
        public int[] Cell { get; private set; }
        /// <summary>
        /// Dry stays true until any sample gets water, so callers can skip a block that has no
        /// cover at all.
        /// </summary>
        public bool Dry { get; private set; }

        /// <summary>One independently generated block covering the zone.</summary>
        public static ShoreLayerBlock Sample(SurfaceLattice lattice, ShoreZone zone)
        {
            return Sample(lattice, zone.MinX, zone.MinZ, 65, 65);
        }

        public static ShoreLayerBlock Sample(SurfaceLattice lattice, int x0, int z0, int width, int height)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            int count = width * height;
            var block = new ShoreLayerBlock
            {
                X0 = x0,
                Z0 = z0,
                Width = width,
                Height = height,
                Water = new float[count],
                Cell = new int[count],
                Dry = true,
            };
            // One hit list is reused for every sample, so there is no allocation per position.
            var scratch = new System.Collections.Generic.List<SurfaceHit>(4);
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                {
                    // This is a row-major index: sample (x, z) in a block 65 wide sits at z * 65 +
                    // x.
                    int i = z * width + x;
                    block.Water[i] = float.NaN;
                    block.Cell[i] = -1;
                    // MightCover rejects positions before the fuller Layers query runs. A rejected
                    // sample keeps NaN and -1.
                    if (!lattice.MightCover(x0 + x, z0 + z)) continue;
                    if (lattice.Layers(x0 + x, z0 + z, scratch) > 0)
                    {
                        // Only the first hit is kept; it is the layer 0 that the block records.
                        block.Water[i] = scratch[0].Height;
                        block.Cell[i] = scratch[0].Cell;
                        block.Dry = false;
                        continue;
                    }
                    // Without a layer 0, a foot seam still gives the sample its water.
                    SurfaceHit seam;
                    if (!lattice.FootSeam(x0 + x, z0 + z, out seam)) continue;
                    block.Water[i] = seam.Height;
                    block.Cell[i] = seam.Cell;
                    block.Dry = false;
                }
            return block;
        }
    }
}
