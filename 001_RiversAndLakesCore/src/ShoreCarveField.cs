namespace RiversAndLakes.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The deformation this course is carved from — every cell inside the band, with where each cell stands in the <em>ordered</em> course (a left-over of a junction never answers a different, finished course).</summary>
public sealed class ShoreCarveField
{
    /// <summary>A memo of the authored crown heights per group (they evaluate the spine's fractal wiggle — the dominant cost when one carve is computed for many tiles that share the groups).</summary>
    internal Tuple<Func<float, float, float>, float[]>? CrownHeights;

    /// <summary>The grid origin of the window.</summary>
    public int X0 { get; internal set; }

    /// <summary>The grid origin of the window.</summary>
    public int Z0 { get; internal set; }

    /// <summary>The window width.</summary>
    public int Width { get; internal set; }

    /// <summary>The window height.</summary>
    public int Height { get; internal set; }

    /// <summary>OUR deformation reaches the cell — the course recuts it, and a smaller course it crosses stands down under it.</summary>
    public bool[] Own { get; internal set; }

    /// <summary>A BIGGER course's deformation reaches the cell — this course stands down under it. <em>Not</em> <c>Own \ ours</c>, which would hand a junction pool's ring to the course nowhere near it.</summary>
    public bool[] Foreign { get; internal set; }

    /// <summary>The cell is the course's facing bank — a stream tile facing up it across the cutting sinks along it.</summary>
    public bool[] FallFace { get; internal set; }

    /// <summary>The cell's world point, the course's arc length there, and <strong>how far out</strong> it stands.</summary>
    public float[]? LipU { get; internal set; }

    /// <summary>The level a carved shore is set to at the cell — its owner's running level there.</summary>
    public float[]? LipLevel { get; internal set; }

    /// <summary>
    /// Present exactly when LipU is. Crop allocates and copies it under LipU's test.
    /// </summary>
    public float[]? LipGrade { get; internal set; }

    /// <summary>The cell's bed row — its world point, the bed's arc length and level there, and <strong>how far in</strong> it stands (zero at the lip).</summary>
    public float[]? FootU { get; internal set; }

    /// <summary>The bed's running level at the cell.</summary>
    public float[]? FootGrade { get; internal set; }

    /// <summary>
    /// Always allocated, one entry per window cell, and copied whole by Crop.
    /// </summary>
    public float[] Signed { get; internal set; }

    /// <summary>
    /// It is paired by index with ShoreZ and is always present.
    /// </summary>
    public float[] ShoreX { get; internal set; }

    public float[] ShoreZ { get; internal set; }

    /// <summary>The cell's generated water level — the window's terrain surface there, nowhere for a land cell.</summary>
    public float[]? Across { get; internal set; }

    /// <summary>The course's baked water depth at the cell: <c>float.NaN</c> where it has no flow bed (outside its channel, or when it overlaps another) — the signal that decides this course carves nothing there.</summary>
    public float[] Water { get; internal set; }

    /// <summary>
    /// Present exactly when Across is, and dropped with it when no cell has a plan.
    /// </summary>
    public float[]? AcrossWater { get; internal set; }

    public float[]? AcrossNear { get; internal set; }

    public float[]? AcrossNearWater { get; internal set; }

    /// <summary>
    /// A negative entry marks a cell with no plan. Once every entry of a crop is negative, the
    /// whole Across family is set to null.
    /// </summary>
    public int[]? AcrossPlan { get; internal set; }

    /// <summary>
    /// It is shared by reference between a field and its crops, not sliced per window.
    /// </summary>
    public Guid[]? AcrossPlans { get; internal set; }

    /// <summary>A step across the bank's face here reads as a fall — zero here (a fall's own face, or water below), so the bank stands where it grew (a seam into a lake, or a bending channel's inner bank).</summary>
    public float[]? Bend { get; internal set; }

    /// <summary>Which side of a junction seam the cell lies on — positive at the tributary's bank, negative at the main's; a fall's two banks split on the axis its drop runs along, and a cell past the course's end carries that drop's penetration (positive behind a beacon by its distance) unless it carries a forward-facing pillar, which hands the poll over to the course whose slab it shadows.</summary>
    public float[]? Seam { get; internal set; }

    /// <summary>
    /// AnchorZ is expected whenever this is present, because Crop copies both under this test.
    /// </summary>
    public float[]? AnchorX { get; internal set; }

    public float[]? AnchorZ { get; internal set; }

    /// <summary>The centripetal parameterisation's apex value at the cell: how much its grade drop shed against the chord pairing it — the queued <c>lake_sag</c> condition's witness, compared across the two sides of a seam to license the hulls that pool there.</summary>
    public float[]? Apex { get; internal set; }

    /// <summary>The world points of the course's groups' crowns, X and Z apart.</summary>
    public float[]? CrownX { get; internal set; }

    /// <summary>
    /// It has the same length as CrownX and is paired by index. Crop reads it unchecked whenever
    /// CrownX is present.
    /// </summary>
    public float[]? CrownZ { get; internal set; }

    /// <summary>The Container pass's end-to-end scratch: true until a <strong>sealed</strong> cell passage closes any converging bank inside these cells (a sill seals — confinement reaching nearly to the tile's frame must not change the sentence).</summary>
    public bool Empty { get; internal set; }

    /// <summary>The lattice cells' cut ceiling: till the overflow test, the Container closure's slack (a closed-but-flat pass), afterwards how much water a body may rise (the sill slack) — the buried course's process's awkward half.</summary>
    public float MaxInside { get; internal set; }

    /// <summary>The elongated, tapered zone a buried course's interior cut fills a reach rank, each cell's distance to the nearest passable exterior cell as a share of the body's span at that rank (the longest pass's distance normalises the span, and a rank the tile's exterior never meets falls back to the deck-ward setback's depth) — the rim's ranks title it from their one rank's stretch to their cell's full penetration; interior cells only.</summary>
    public float[]? Room { get; internal set; }

    /// <summary>The pass that rank drains through, each interior cell's nearest interior pass cell as a share of the body's span — the lattice opens the neck where the local translation has fallen the level one rank toward the sill, the test of which is that span penetrated exactly.</summary>
    public float[]? Neck { get; internal set; }

    /// <summary>Each reach rank's distance surface and the rank's translated apex, for the rank-aware rims (the thresholded route's demixing read, in the same row-major, unpadded layout as the other ground grids).</summary>
    public float[][]? ReachDistance { get; internal set; }

    /// <summary>
    /// It holds one row per ReachDistance rank, in the same order. It is set to null together with
    /// ReachDistance.
    /// </summary>
    public float[][]? ReachLevel { get; internal set; }

    /// <summary>The reach goes out past where its confinement is tightest — the lattice reads its climb through then, past the tightest cell down to the sill's defining pinch.</summary>
    public bool ReachesOcean { get; internal set; }

    /// <summary>The tightest confinement over the course's bodies (<c>+∞</c> for an open reach) — the course widens its playable band there.</summary>
    public float Narrowest { get; internal set; } = float.PositiveInfinity;

    /// <summary>The dams this course's reach holds — clay-claimed (pool setback) borders a confined window must not give a cut through, through and across the floor alike.</summary>
    public IReadOnlyList<CarveKeepOut> KeepOuts { get; set; } = Array.Empty<CarveKeepOut>();

    /// <summary>The islands this course's reach floats in — big, flat-topped grass bodies a carve must not cut through (a shore cut to the bed) or over (a sheer fill standing above the crown a bend climbs to, a staircase where the crown runs under the cap).</summary>
    public IReadOnlyList<CarveKeepOut> Islands { get; set; } = Array.Empty<CarveKeepOut>();

    /// <summary>Where a junction's pool waits along this course — clears the crown beneath the pool, which stands across the channel under the plan's water level.</summary>
    public List<(Float2 At, float Level)> Pools { get; } = new();

    /// <summary>Each junction's levelled-end girth — the carved shore is square across there (the pool waits against it), so the rim stands the safety margin out, not the native width.</summary>
    public List<(Float2 A, Float2 B, float Level)> Lips { get; } = new();

    /// <summary>The row-major index of a world cell (the caller keeps it inside the window).</summary>
    public int Index(int i, int j) => j * Width + i;

    /// <summary>
    /// It builds count zero-filled rows of n cells each, one per reach rank.
    /// </summary>
    private static float[][] Rows(int count, int n) => [.. Enumerable.Range(0, count).Select(_ => new float[n])];

    /// <summary>The sub-window at this origin and size — the ground polls <see cref="Crop"/>s a memo's field down to a tile's own cells (which overhang it by the background's margin, in every direction), so the several tiles of a build share one field over their shared groups instead of one field apiece.</summary>
    public ShoreCarveField Crop(int x0, int z0, int width, int height, float crownReach = float.PositiveInfinity)
    {
        int ox = x0 - X0, oz = z0 - Z0;
        // The offsets are taken against this field's own origin, so a crop of a crop works. A zero
        // width or height passes and yields empty grids. Any edge that falls outside is reported
        // against x0.
        if (ox < 0 || oz < 0 || width < 0 || height < 0 || ox + width > Width || oz + height > Height)
            throw new ArgumentOutOfRangeException(nameof(x0), "the crop leaves the grid");
        // The grids are row-major and unpadded with n cells each. The origin lives only in X0 and
        // Z0.
        int n = width * height;
        // Every per-cell grid is a fresh array, so writing into the crop never touches this field.
        // AcrossPlans, KeepOuts and Islands are shared by reference, and the CrownHeights memo is
        // not carried over, so the crop starts without one.
        var crop = new ShoreCarveField
        {
            X0 = x0, Z0 = z0, Width = width, Height = height,
            Own = new bool[n], Foreign = new bool[n], FallFace = new bool[n],
            Signed = new float[n], ShoreX = new float[n], ShoreZ = new float[n], Water = new float[n],
            Room = Room is null ? null : new float[n], Neck = Neck is null ? null : new float[n],
            ReachDistance = ReachDistance is null ? null : Rows(ReachDistance.Length, n),
            ReachLevel = ReachDistance is null ? null : Rows(ReachDistance.Length, n),
            Bend = Bend is null ? null : new float[n],
            Seam = Seam is null ? null : new float[n],
            AnchorX = AnchorX is null ? null : new float[n], AnchorZ = AnchorZ is null ? null : new float[n],
            Apex = Apex is null ? null : new float[n],
            LipU = LipU is null ? null : new float[n],
            LipLevel = LipU is null ? null : new float[n],
            LipGrade = LipU is null ? null : new float[n],
            FootU = FootU is null ? null : new float[n],
            FootGrade = FootU is null ? null : new float[n],
            Across = Across is null ? null : new float[n],
            AcrossWater = Across is null ? null : new float[n],
            AcrossNear = Across is null ? null : new float[n],
            AcrossNearWater = Across is null ? null : new float[n],
            AcrossPlan = Across is null ? null : new int[n],
            AcrossPlans = AcrossPlans,
            MaxInside = MaxInside, Narrowest = Narrowest, ReachesOcean = ReachesOcean,
            KeepOuts = KeepOuts, Islands = Islands,
        };
        // These are new lists holding the same entries. They are not filtered to the window, so a
        // crop carries every pool and lip of its parent.
        crop.Pools.AddRange(Pools);
        crop.Lips.AddRange(Lips);
        if (CrownX is not null)
        {
            // the sub-window's slice of them (with the reach), not a per-cell search: the sole/end flag inside is a walk over every group
            var xs = new List<float>(); var zs = new List<float>();
            // With the default infinite crownReach the bounds become ±∞ and every crown is kept.
            // With x0 = 100, width = 32 and crownReach = 8, X must lie in [92, 139]. A NaN
            // coordinate fails both tests and is dropped.
            for (int k = 0; k < CrownX.Length; k++)
                if (CrownX[k] >= x0 - crownReach && CrownX[k] <= x0 + width - 1 + crownReach
                    && CrownZ![k] >= z0 - crownReach && CrownZ[k] <= z0 + height - 1 + crownReach)
                { xs.Add(CrownX[k]); zs.Add(CrownZ![k]); }
            crop.CrownX = xs.ToArray();
            crop.CrownZ = zs.ToArray();
        }
        for (int j = 0; j < height; j++)
        {
            // The parent's row is oz + j and its column starts at ox. For example, with Width 64,
            // ox = 10 and oz = 5, row j = 0 starts at 5 * 64 + 10 = 330 in the parent and at 0 in
            // the crop.
            int from = (oz + j) * Width + ox;
            int to = j * width;
            Array.Copy(Own, from, crop.Own, to, width);
            Array.Copy(Foreign, from, crop.Foreign, to, width);
            Array.Copy(FallFace, from, crop.FallFace, to, width);
            Array.Copy(Signed, from, crop.Signed, to, width);
            Array.Copy(ShoreX, from, crop.ShoreX, to, width);
            Array.Copy(ShoreZ, from, crop.ShoreZ, to, width);
            Array.Copy(Water, from, crop.Water, to, width);
            if (Room is not null)
                Array.Copy(Room, from, crop.Room!, to, width);
            if (Neck is not null)
                Array.Copy(Neck, from, crop.Neck!, to, width);
            // ReachLevel is assumed present, with the same rank count, whenever ReachDistance is.
            // Crop allocates both from ReachDistance's length.
            if (ReachDistance is not null)
                for (int k = 0; k < ReachDistance.Length; k++)
                {
                    Array.Copy(ReachDistance[k], from, crop.ReachDistance![k], to, width);
                    Array.Copy(ReachLevel![k], from, crop.ReachLevel![k], to, width);
                }
            if (Bend is not null)
                Array.Copy(Bend, from, crop.Bend!, to, width);
            if (Seam is not null)
                Array.Copy(Seam, from, crop.Seam!, to, width);
            if (AnchorX is not null)
            {
                // AnchorZ is assumed present whenever AnchorX is.
                Array.Copy(AnchorX, from, crop.AnchorX!, to, width);
                Array.Copy(AnchorZ!, from, crop.AnchorZ!, to, width);
            }
            if (Apex is not null)
                Array.Copy(Apex, from, crop.Apex!, to, width);
            if (LipU is not null)
            {
                // LipLevel and LipGrade are assumed present whenever LipU is, because Crop
                // allocates them under LipU's test alone.
                Array.Copy(LipU, from, crop.LipU!, to, width);
                Array.Copy(LipLevel!, from, crop.LipLevel!, to, width);
                Array.Copy(LipGrade!, from, crop.LipGrade!, to, width);
            }
            if (FootU is not null)
            {
                // FootGrade is assumed present whenever FootU is.
                Array.Copy(FootU, from, crop.FootU!, to, width);
                Array.Copy(FootGrade!, from, crop.FootGrade!, to, width);
            }
            if (Across is not null)
            {
                // The whole Across family follows Across's presence. A field holding Across
                // without its companions would fail here.
                Array.Copy(Across, from, crop.Across!, to, width);
                Array.Copy(AcrossWater!, from, crop.AcrossWater!, to, width);
                Array.Copy(AcrossNear!, from, crop.AcrossNear!, to, width);
                Array.Copy(AcrossNearWater!, from, crop.AcrossNearWater!, to, width);
                Array.Copy(AcrossPlan!, from, crop.AcrossPlan!, to, width);
            }
        }
        // drop the reach ranks the crop never reaches (the grids are shared): few live ranks is what lets a body's owning ranks stay in the carve's handful of slots rather than slide out to the cap
        if (crop.ReachDistance is not null)
        {
            var kept = new List<int>();
            for (int k = 0; k < crop.ReachDistance.Length; k++)
                if (!Array.TrueForAll(crop.ReachDistance[k], float.IsNaN)) kept.Add(k);
            // Fewer than two live ranks drops the whole family to null. The survivors are
            // renumbered, so rank k in the crop need not be rank k in this field.
            crop.ReachDistance = kept.Count < 2 ? null : kept.ConvertAll(k => crop.ReachDistance[k]).ToArray();
            // The same kept list filters both families, which keeps each level row paired with its
            // distance row.
            crop.ReachLevel = kept.Count < 2 ? null : kept.ConvertAll(k => crop.ReachLevel![k]).ToArray();
        }
        // no body's wall reaches this cut (the sides' wall reach is a handful of cells, against a carve whose every body stands kilometres away): the family disables, the cell budget scaling
        if (crop.AcrossPlan is not null && Array.TrueForAll(crop.AcrossPlan, p => p < 0))
        {
            // A negative AcrossPlan marks a cell no plan reaches. An empty crop also lands here,
            // because TrueForAll holds on an empty array.
            crop.Across = crop.AcrossWater = crop.AcrossNear = crop.AcrossNearWater = null;
            crop.AcrossPlan = null;
            crop.AcrossPlans = null;
        }
        return crop;
    }
}

/// <summary>A carve's outcome.</summary>
public sealed class ShoreCarveResult
{
    public float[] Delta { get; internal set; }

    public float CutVolume { get; internal set; }

    public float FillVolume { get; internal set; }

    public float MaxCut { get; internal set; }

    public float MaxFill { get; internal set; }

    /// <summary>How many cells moved.</summary>
    public int Changed { get; internal set; }
}
