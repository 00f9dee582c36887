/*
 * Holds a rectangular window's per-cell shore data as parallel row-major arrays, and cuts a
 * sub-window out of it by copying each row slice into newly allocated arrays. Optional groups of
 * arrays are carried only when the source has them, and each group's presence is keyed on one
 * leading array being non-null. Crown points are filtered by distance to the crop rectangle, not
 * by grid cell. Opposite-bank tables are dropped from a crop that holds no plan label, and a
 * separate result type records the signed per-cell change and cut and fill totals of a carve.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core;

/// <summary>The level change a finished shore carve wants on one window.</summary>
public sealed class ShoreCarveResult
{
    /// <summary>Signed change to apply per cell.</summary>
    public float[] Delta { get; internal set; }

    /// <summary>Cut summed over the grid.</summary>
    public float CutVolume { get; internal set; }

    /// <summary>Fill summed over the grid.</summary>
    public float FillVolume { get; internal set; }

    /// <summary>Deepest single cut.</summary>
    public float MaxCut { get; internal set; }

    /// <summary>Largest single fill.</summary>
    public float MaxFill { get; internal set; }

    /// <summary>Cells the pass touched.</summary>
    public int Changed { get; internal set; }
}

/// <summary>
/// The precomputed per-cell shore data of one window, row-major over its rectangle.
/// </summary>
public sealed class ShoreCarveField
{
    internal Tuple<Func<float, float, float>, float[]> CrownHeights;

    public int X0 { get; internal set; }

    public int Z0 { get; internal set; }

    public int Width { get; internal set; }

    public int Height { get; internal set; }

    public bool[] Own { get; internal set; }

    public bool[] Foreign { get; internal set; }

    public bool[] FallFace { get; internal set; }

    public float[] LipU { get; internal set; }

    public float[] LipLevel { get; internal set; }

    public float[] LipGrade { get; internal set; }

    public float[] Signed { get; internal set; }

    public float[] ShoreX { get; internal set; }

    public float[] ShoreZ { get; internal set; }

    public float[] Water { get; internal set; }

    public float[] Across { get; internal set; }

    public float[] AcrossWater { get; internal set; }

    public float[] AcrossNear { get; internal set; }

    public float[] AcrossNearWater { get; internal set; }

    public int[] AcrossPlan { get; internal set; }

    public Guid[] AcrossPlans { get; internal set; }

    public float[] Bend { get; internal set; }

    public float[] Seam { get; internal set; }

    public float[] AnchorX { get; internal set; }

    public float[] AnchorZ { get; internal set; }

    public float[] Apex { get; internal set; }

    public float[] CrownX { get; internal set; }

    public float[] CrownZ { get; internal set; }

    public bool Empty { get; internal set; }

    public float MaxInside { get; internal set; }

    public bool ReachesOcean { get; internal set; }

    /// <summary>
    /// Created with each instance, so it is never null, even on a field built by an object
    /// initializer that omits it.
    /// </summary>
    public List<(Float2, float)> Pools { get; } = new List<(Float2, float)>();

    /// <summary>
    /// Row-major offset with no bounds check: for Width 8, cell (3, 2) maps to 2 * 8 + 3 = 19. An i
    /// at or past Width lands in the next row instead of failing.
    /// </summary>
    public int Index(int i, int j)
    {
        return j * Width + i;
    }

    /// <summary>
    /// Crop to a sub-rectangle of this field's window. Crowns are kept when they lie within
    /// <paramref name="crownReach"/> of the crop's rectangle. A rectangle that leaves the grid
    /// throws.
    /// </summary>
    public ShoreCarveField Crop(int x0, int z0, int width, int height,
        float crownReach = float.PositiveInfinity)
    {
        // The arguments are absolute coordinates in the same frame as X0 and Z0, so these are the
        // crop's offsets inside this grid.
        int dx = x0 - X0, dz = z0 - Z0;
        // A zero width or height passes this test and yields empty arrays. Any edge outside the
        // grid throws before anything is allocated.
        if (dx < 0 || dz < 0 || width < 0 || height < 0
            || dx + width > Width || dz + height > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(x0), "the crop leaves the grid");
        }

        int c = width * height;

        // LipLevel and LipGrade are allocated off LipU, and every across array is allocated off
        // Across. The source must therefore have those companions set whenever their leading array
        // is set, or the row copies below fail.
        var piece = new ShoreCarveField
        {
            X0 = x0,
            Z0 = z0,
            Width = width,
            Height = height,
            Own = new bool[c],
            Foreign = new bool[c],
            FallFace = new bool[c],
            Signed = new float[c],
            ShoreX = new float[c],
            ShoreZ = new float[c],
            Water = new float[c],
            Bend = Bend is null ? null : new float[c],
            Seam = Seam is null ? null : new float[c],
            AnchorX = AnchorX is null ? null : new float[c],
            AnchorZ = AnchorZ is null ? null : new float[c],
            Apex = Apex is null ? null : new float[c],
            LipU = LipU is null ? null : new float[c],
            LipLevel = LipU is null ? null : new float[c],
            LipGrade = LipU is null ? null : new float[c],
            Across = Across is null ? null : new float[c],
            AcrossWater = Across is null ? null : new float[c],
            AcrossNear = Across is null ? null : new float[c],
            AcrossNearWater = Across is null ? null : new float[c],
            AcrossPlan = Across is null ? null : new int[c],
            AcrossPlans = AcrossPlans,
            MaxInside = MaxInside,
            ReachesOcean = ReachesOcean,
        };
        // The list itself is new, but it holds the source's tuples, which are value copies.
        piece.Pools.AddRange(Pools);

        if (CrownX is not null)
        {
            var cx = new System.Collections.Generic.List<float>();
            var cz = new System.Collections.Generic.List<float>();
            for (int i = 0; i < CrownX.Length; i++)
            {
                // The test is inclusive against the crop's first and last cell, widened by
                // crownReach. With x0 10, width 5 and reach 2, a crown at any x from 8 through 16
                // is kept. The default infinite reach keeps every crown.
                if (CrownX[i] >= x0 - crownReach && CrownX[i] <= x0 + width - 1 + crownReach
                    && CrownZ[i] >= z0 - crownReach && CrownZ[i] <= z0 + height - 1 + crownReach)
                {
                    cx.Add(CrownX[i]);
                    cz.Add(CrownZ[i]);
                }
            }

            piece.CrownX = cx.ToArray();
            piece.CrownZ = cz.ToArray();
        }

        for (int j = 0; j < height; j++)
        {
            // The source offset skips dz whole source rows plus dx cells. With Width 8, dx 2 and
            // dz 1, row j 0 starts at source index 10 and piece index 0.
            int so = (dz + j) * Width + dx, po = j * width;
            Array.Copy(Own, so, piece.Own, po, width);
            Array.Copy(Foreign, so, piece.Foreign, po, width);
            Array.Copy(FallFace, so, piece.FallFace, po, width);
            Array.Copy(Signed, so, piece.Signed, po, width);
            Array.Copy(ShoreX, so, piece.ShoreX, po, width);
            Array.Copy(ShoreZ, so, piece.ShoreZ, po, width);
            Array.Copy(Water, so, piece.Water, po, width);

            if (Bend is not null)
            {
                Array.Copy(Bend, so, piece.Bend, po, width);
            }

            if (Seam is not null)
            {
                Array.Copy(Seam, so, piece.Seam, po, width);
            }

            // AnchorZ is copied under AnchorX's check, matching how it was allocated above.
            if (AnchorX is not null)
            {
                Array.Copy(AnchorX, so, piece.AnchorX, po, width);
                Array.Copy(AnchorZ, so, piece.AnchorZ, po, width);
            }

            if (Apex is not null)
            {
                Array.Copy(Apex, so, piece.Apex, po, width);
            }

            if (LipU is not null)
            {
                Array.Copy(LipU, so, piece.LipU, po, width);
                Array.Copy(LipLevel, so, piece.LipLevel, po, width);
                Array.Copy(LipGrade, so, piece.LipGrade, po, width);
            }

            if (Across is not null)
            {
                Array.Copy(Across, so, piece.Across, po, width);
                Array.Copy(AcrossWater, so, piece.AcrossWater, po, width);
                Array.Copy(AcrossNear, so, piece.AcrossNear, po, width);
                Array.Copy(AcrossNearWater, so, piece.AcrossNearWater, po, width);
                Array.Copy(AcrossPlan, so, piece.AcrossPlan, po, width);
            }
        }

        // A crop that carries no plan label anywhere drops its opposite-bank tables.
        if (piece.AcrossPlan is not null && Array.TrueForAll(piece.AcrossPlan, p => p < 0))
        {
            // TrueForAll is true on an empty array, so a zero-area crop also loses these tables.
            piece.Across = piece.AcrossWater = piece.AcrossNear = piece.AcrossNearWater = null;
            piece.AcrossPlan = null;
            // The piece received the source's AcrossPlans array by reference. Setting it to null
            // here only unlinks the piece and leaves the source's array in place.
            piece.AcrossPlans = null;
        }

        // Apart from AcrossPlans before the drop above, the piece shares no per-cell array with
        // the source, so writes to one do not show in the other.
        return piece;
    }
}
