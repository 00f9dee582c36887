using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The water surface read over a window of columns from the solved lattice.  Each column gets
    /// the first charted layer, a falling-face answer, or a fall foot's seam floor.  A column none
    /// of these reach stays NaN with no cell.
    /// </summary>
    public sealed class ShoreLayerBlock
    {
        /// <summary>How far a charted layer may stand above a face's answer before the face takes over.</summary>
        public const float FaceAbove = 0.25f;

        private ShoreLayerBlock()
        {
        }

        /// <summary>World X of local column 0 (the zone's min X for a zone read).</summary>
        public int X0
        {
            get;
            private set;
        }

        /// <summary>World Z of local row 0 (the zone's min Z for a zone read).</summary>
        public int Z0
        {
            get;
            private set;
        }

        /// <summary>Columns in the read (65 for a zone).</summary>
        public int Width
        {
            get;
            private set;
        }

        /// <summary>Local rows in the read (65 for a zone).</summary>
        public int Height
        {
            get;
            private set;
        }

        /// <summary>
        /// The surface height per column, NaN where nothing was read.
        /// </summary>
        public float[] Water
        {
            get;
            private set;
        }

        /// <summary>
        /// The cell owning each column's height, -1 where nothing was read.
        /// </summary>
        public int[] Cell
        {
            get;
            private set;
        }

        /// <summary>
        /// Which columns took the falling-face answer (see <see cref="ShoreFaces"/>).
        /// </summary>
        public bool[] Face
        {
            get;
            private set;
        }

        /// <summary>
        /// True when no column got a water or seam height.
        /// </summary>
        public bool Dry
        {
            get;
            private set;
        }

        /// <summary>The zone square's read, 65x65, indexed by the zone's own vertex order.</summary>
        public static ShoreLayerBlock Sample(SurfaceLattice lattice, ShoreZone zone)
        {
            // Row-major from the zone's min corner, so index gz * 65 + gx matches
            // ShoreTiles.NatureVertex.
            return Sample(lattice, zone.MinX, zone.MinZ, ShoreTiles.Side, ShoreTiles.Side);
        }

        /// <summary>
        /// A read of any window of columns.  Only columns the lattice might cover are read.
        /// </summary>
        public static ShoreLayerBlock Sample(SurfaceLattice lattice, int x0, int z0, int width, int height)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException(nameof(lattice));
            }

            int count = width * height;
            var block = new ShoreLayerBlock { X0 = x0, Z0 = z0, Width = width, Height = height,
                Water = new float[count], Cell = new int[count], Face = new bool[count], Dry = true };
            // One scratch list serves every column.
            var layers = new List<SurfaceHit>(4);
            // Faces are built only when the lattice has falls. Null faces make WaterAt use the
            // layers alone.
            ShoreFaces faces = lattice.Breaks.Count > 0 ? ShoreFaces.Of(lattice) : null;
            for (int gz = 0; gz < height; gz++)
            {
                for (int gx = 0; gx < width; gx++)
                {
                    int index = gz * width + gx;
                    // Every column starts as NaN with no cell before the coverage test, so skipped
                    // columns read as nothing.
                    block.Water[index] = float.NaN;
                    block.Cell[index] = -1;
                    if (!lattice.MightCover(x0 + gx, z0 + gz))
                    {
                        continue;
                    }

                    if (WaterAt(lattice, faces, x0 + gx, z0 + gz, layers,
                        out float over, out int owner, out bool face))
                    {
                        block.Water[index] = over;
                        block.Cell[index] = owner;
                        block.Face[index] = face;
                        block.Dry = false;
                    }
                    else if (lattice.FootSeam(x0 + gx, z0 + gz, out SurfaceHit seam))
                    {
                        // A dry fall foot's seam floor is the column's height, kept with its owner.
                        block.Water[index] = seam.Height;
                        block.Cell[index] = seam.Cell;
                        block.Dry = false;
                    }
                }
            }

            return block;
        }

        /// <summary>
        /// The water answer at one column, using caller-owned scratch.  It is the first charted
        /// layer, unless a face over the column answers with a height the layer does not exceed by
        /// more than <see cref="FaceAbove"/>, or a face beside the column answers where no layer
        /// did.  <paramref name="face"/> marks a face answer.
        /// </summary>
        internal static bool WaterAt(SurfaceLattice lattice, ShoreFaces faces, float x, float z,
            List<SurfaceHit> layers, out float water, out int cell, out bool face)
        {
            water = float.NaN;
            cell = -1;
            face = false;
            lattice.Layers(x, z, layers);
            for (int i = 0; i < layers.Count; i++)
            {
                // The first charted layer in the order Layers fills the list wins; layers with
                // Chart < 0 are passed over.
                if (layers[i].Chart >= 0)
                {
                    water = layers[i].Height;
                    cell = layers[i].Cell;
                    break;
                }
            }

            // The face replaces the layer when the layer stands more than FaceAbove above the
            // face's height. It also replaces it when there is no layer, since a NaN water fails
            // the comparison. With the face at 10.0, a layer at 10.3 gives the face, while a layer
            // at 10.2 is kept.
            if (faces != null && faces.Over(x, z, out float overLift, out int overFace) &&
                !(water <= overLift + FaceAbove))
            {
                water = overLift;
                cell = faces.FaceCell(overFace);
                face = true;
            }
            else if (cell < 0 && faces != null && faces.Beside(x, z, out float sideLift, out int sideFace))
            {
                water = sideLift;
                cell = faces.FaceCell(sideFace);
                face = true;
            }

            // A face whose FaceCell is negative still leaves the column without water.
            return cell >= 0;
        }
    }
}
