using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// One window's per-cell shore-field inputs: ground, owning water level, owner, fetch and
    /// optional layers (cave floor, flow, lake level, look, wave layers), with helpers to
    /// create a window and crop sub-windows from it.
    /// </summary>
    public sealed class ShoreFieldInput
    {
        /// <summary>Cell owner: none.</summary>
        public const byte OwnerNone = 0;
        /// <summary>Cell owner: river.</summary>
        public const byte OwnerRiver = 1;
        /// <summary>Cell owner: lake.</summary>
        public const byte OwnerLake = 2;
        /// <summary>Cell owner: ocean ghost.</summary>
        public const byte OwnerOceanGhost = 3;

        /// <summary>World-space origin: cell i spans [OriginI + i, OriginI + i + 1).</summary>
        public int OriginI;

        /// <summary>World-space origin: cell j spans [OriginJ + j, OriginJ + j + 1).</summary>
        public int OriginJ;

        /// <summary>Width: number of cells along x.</summary>
        public int Width;

        /// <summary>Height: number of cells along z.</summary>
        public int Height;

        /// <summary>Ground level per cell; NaN where absent.</summary>
        public float[] Ground;

        /// <summary>Per-cell water level under the owner; NaN where absent.</summary>
        public float[] WaterLevel;

        /// <summary>Owner per cell (OwnerNone/River/Lake/OceanGhost).</summary>
        public byte[] Owner;

        /// <summary>Fetch in metres per cell.</summary>
        public float[] LakeFetch;

        /// <summary>Cave floor per cell, NaN where there is none.</summary>
        public float[] CaveFloor;

        /// <summary>Cell-centre flow speed, m/s.</summary>
        public float[] Speed;

        /// <summary>Cell-centre turbulence.</summary>
        public float[] Turbulence;

        /// <summary>Cell-centre drop plunge, m.</summary>
        public float[] Plunge;

        /// <summary>Cell-centre velocity components, m/s.</summary>
        public float[] VelocityX, VelocityZ;

        /// <summary>The lake's own level per cell, NaN elsewhere.</summary>
        public float[] LakeLevel;

        /// <summary>Rest height per cell.</summary>
        public float[] RestHeight;

        /// <summary>Look data: 16 floats per cell, in four channel planes of 4 floats per cell.</summary>
        public float[] Look;

        /// <summary>Liquid layer per cell.</summary>
        public byte[] LiquidLayer;

        /// <summary>Quench per cell.</summary>
        public float[] Quench;

        /// <summary>Chart slices, shared by reference between windows.</summary>
        public SliceAssignment.ChartSlices ChartSlices;

        /// <summary>Windows of the slices above this one.</summary>
        public List<ShoreFieldInput> UpperSlices;

        /// <summary>Carrier phase per cell.</summary>
        public float[] Phase;

        /// <summary>Signed seam window weight per cell.</summary>
        public float[] SeamW;

        /// <summary>Seam lip calm per cell.</summary>
        public float[] LipCalm;

        /// <summary>Body-relative lateral coordinate per cell.</summary>
        public float[] Lateral;

        /// <summary>
        /// Set one cell's wave layers (phase, seam weight, lip calm, lateral), creating the
        /// four layers on first use.
        /// </summary>
        public void SetWaveLayers(int k, float phase, float seamW, float lipCalm, float lateral)
        {
            // All four wave layers are created together on the first set, so a non-null Phase
            // means the other three also exist.
            if (Phase == null)
            {
                // Layers are sized from Ground, so Ground must already be set, as Create does.
                Phase = new float[Ground.Length];
                SeamW = new float[Ground.Length];
                LipCalm = new float[Ground.Length];
                Lateral = new float[Ground.Length];
            }
            Phase[k] = phase;
            SeamW[k] = seamW;
            LipCalm[k] = lipCalm;
            Lateral[k] = lateral;
        }

        /// <summary>Index of cell (i, j).</summary>
        public int Index(int i, int j)
        {
            return j * Width + i;
        }

        /// <summary>Raise the cell's lake level to the given level; the layer starts as NaN.</summary>
        public void SetLakeLevel(int k, float level)
        {
            if (float.IsNaN(level)) return;
            if (LakeLevel == null)
            {
                LakeLevel = new float[Ground.Length];
                for (int i = 0; i < LakeLevel.Length; i++) LakeLevel[i] = float.NaN;
            }
            // Only raises the level: when several lakes claim a cell, the highest level wins.
            if (float.IsNaN(LakeLevel[k]) || level > LakeLevel[k]) LakeLevel[k] = level;
        }

        /// <summary>Set the cell's cave floor; the layer starts as NaN.</summary>
        public void SetCaveFloor(int k, float floor)
        {
            if (float.IsNaN(floor)) return;
            if (CaveFloor == null)
            {
                CaveFloor = new float[Ground.Length];
                for (int i = 0; i < CaveFloor.Length; i++) CaveFloor[i] = float.NaN;
            }
            CaveFloor[k] = floor;
        }

        /// <summary>World x of cell centre i.</summary>
        public float CellCenterX(int i) { return OriginI + i + 0.5f; }

        /// <summary>World z of cell centre j.</summary>
        public float CellCenterZ(int j) { return OriginJ + j + 0.5f; }

        /// <summary>
        /// Create a window with Ground, WaterLevel, Owner and LakeFetch layers. Ground and
        /// WaterLevel start as NaN, the others at zero.
        /// </summary>
        public static ShoreFieldInput Create(int originI, int originJ, int width, int height)
        {
            // Both dimensions must be at least 2; the message names width even when height is what
            // fails.
            if (width < 2 || height < 2) throw new ArgumentOutOfRangeException("width", "window must be at least 2 x 2 cells");
            int count = width * height;
            ShoreFieldInput input = new ShoreFieldInput
            {
                OriginI = originI,
                OriginJ = originJ,
                Width = width,
                Height = height,
                Ground = new float[count],
                WaterLevel = new float[count],
                Owner = new byte[count],
                LakeFetch = new float[count]
            };
            for (int i = 0; i < count; i++)
            {
                input.Ground[i] = float.NaN;
                input.WaterLevel[i] = float.NaN;
            }
            return input;
        }

        /// <summary>
        /// Cut a rectangular sub-window (in this window's index space) whose origin is the
        /// world cell it starts at. Per-cell layers crop cell for cell; the 16-float-per-cell
        /// Look crops its own stride; ChartSlices is shared by reference.
        /// </summary>
        internal ShoreFieldInput Window(int i0, int j0, int width, int height)
        {
            // The bounds checks keep the crop inside this window, so the row copies below never
            // read past its layers.
            if (i0 < 0 || j0 < 0 || width < 2 || height < 2 || i0 + width > Width || j0 + height > Height) throw new ArgumentOutOfRangeException("width", "the sub-window must lie inside the window");
            // Null layers stay null in the crop, and every array is a new copy except ChartSlices;
            // UpperSlices is not carried over.
            return new ShoreFieldInput
            {
                OriginI = OriginI + i0,
                OriginJ = OriginJ + j0,
                Width = width,
                Height = height,
                Ground = Cells(Ground, i0, j0, width, height),
                WaterLevel = Cells(WaterLevel, i0, j0, width, height),
                Owner = Cells(Owner, i0, j0, width, height),
                LakeFetch = Cells(LakeFetch, i0, j0, width, height),
                CaveFloor = Cells(CaveFloor, i0, j0, width, height),
                Speed = Cells(Speed, i0, j0, width, height),
                Turbulence = Cells(Turbulence, i0, j0, width, height),
                Plunge = Cells(Plunge, i0, j0, width, height),
                VelocityX = Cells(VelocityX, i0, j0, width, height),
                VelocityZ = Cells(VelocityZ, i0, j0, width, height),
                LakeLevel = Cells(LakeLevel, i0, j0, width, height),
                RestHeight = Cells(RestHeight, i0, j0, width, height),
                Look = Look != null ? LookCells(i0, j0, width, height) : null,
                LiquidLayer = Cells(LiquidLayer, i0, j0, width, height),
                Quench = Cells(Quench, i0, j0, width, height),
                ChartSlices = ChartSlices,
                Phase = Cells(Phase, i0, j0, width, height),
                SeamW = Cells(SeamW, i0, j0, width, height),
                LipCalm = Cells(LipCalm, i0, j0, width, height),
                Lateral = Cells(Lateral, i0, j0, width, height),
            };
        }

        float[] LookCells(int i0, int j0, int width, int height)
        {
            int parent = Width * Height;
            int child = width * height;
            float[] cropped = new float[child * 16];
            for (int channel = 0; channel < 4; channel++)
                for (int j = 0; j < height; j++)
                {
                    // Look is laid out as four planes of (cells × 4) floats: a row starts at
                    // (channel·cells + row·width + i0)·4, and width·4 floats are copied per row.
                    int from = (channel * parent + (j0 + j) * Width + i0) * 4;
                    int to = (channel * child + j * width) * 4;
                    System.Array.Copy(Look, from, cropped, to, width * 4);
                }
            return cropped;
        }

        internal static T[] Cells<T>(T[] layer, int i0, int j0, int width, int height, int w)
        {
            if (layer == null) return null;
            T[] cut = new T[width * height];
            for (int j = 0; j < height; j++)
                System.Array.Copy(layer, (j0 + j) * w + i0, cut, j * width, width);
            return cut;
        }

        T[] Cells<T>(T[] layer, int i0, int j0, int width, int height)
        {
            return Cells<T>(layer, i0, j0, width, height, Width);
        }

        /// <summary>One zone's 64-cell window widened by the margin on every side.</summary>
        public static ShoreFieldInput ForZone(PlanChunks.ZoneKey zone, int margin = 56)
        {
            // Example: margin 56 gives a 176 × 176 window, with its origin 56 cells before the
            // zone's start on each axis.
            int w = 64 + 2 * margin, h = 64 + 2 * margin;
            return Create(zone.X * 64 - margin, zone.Z * 64 - margin, w, h);
        }
    }
}
