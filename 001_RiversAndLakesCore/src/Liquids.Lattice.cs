namespace RiversAndLakes.Core
{
    public static partial class Liquids
    {
        /// <summary>
        /// The liquid a lattice carries. Its plans form one linked component, and plans link only
        /// within one canonical liquid, so the first plan's liquid is the lattice's; a lattice
        /// without plans is water.
        /// </summary>
        public static Liquid Of(SurfaceLattice lattice)
        {
            if (lattice == null) throw new System.ArgumentNullException(nameof(lattice));
            return lattice.Plans.Count > 0 ? Canonical(lattice.Plans[0].Liquid) : Liquid.Water;
        }

        /// <summary>
        /// Each slice's liquid per column of the window, as the byte of its canonical
        /// <see cref="Liquid"/>: the liquid of the lattice owning the slice there, water where none
        /// does. Null when the window holds no liquid but water, so callers skip the liquid layers.
        /// </summary>
        public static byte[][] Rasterize(SliceAssignment.Window window)
        {
            if (window == null) return null;
            var liquids = new byte[window.Lattices.Count];
            bool any = false;
            for (int l = 0; l < liquids.Length; l++)
            {
                liquids[l] = (byte)(window.Lattices[l] != null ? Of(window.Lattices[l]) : Liquid.Water);
                any |= liquids[l] != (byte)Liquid.Water;
            }
            if (!any) return null;
            var tile = new byte[window.SliceCount][];
            for (int s = 0; s < tile.Length; s++)
            {
                int[] latticeOf = window.LatticeOf[s];
                var layer = new byte[latticeOf.Length];
                for (int k = 0; k < layer.Length; k++)
                {
                    int lattice = latticeOf[k];
                    // Columns no lattice owns stay 0, which is water.
                    if (lattice >= 0 && lattice < liquids.Length) layer[k] = liquids[lattice];
                }
                tile[s] = layer;
            }
            return tile;
        }
    }
}
