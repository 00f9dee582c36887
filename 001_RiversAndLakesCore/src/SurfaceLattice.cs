/*
 * Rasterises one component of water plans onto a shared integer lattice and answers surface
 * queries over it. Build admits and orders the plans, makes one contribution per plan, records
 * joins and contacts, and rasterises every contribution into candidates. The candidates are sorted
 * by column and height, and MergeColumns stacks each column's candidates into cells with blended
 * heights. FillTears, BuildLinks, BuildCharts and BuildBreaks then run in that order, each reading
 * the arrays the earlier steps wrote. Charts are flood fills over links, padded by gutter texels
 * and given slices so that charts sharing a column never share one, and BuildField copies them
 * into the SurfaceField. Layers, Query, QueryAll, FootSeam and Sample look up a column's cells and
 * charts and sample that field, reusing per-thread scratch lists.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A closed component of water planes rasterised onto one shared lattice, then divided where
    /// laws collide into charts: plane regions plus gutters, which carry no plane of their own.
    /// </summary>
    public sealed partial class SurfaceLattice
    {
        public sealed partial class Chart
        {
            /// <summary>
            /// Equals the chart's index in the lattice's chart list, which BuildCharts also uses as
            /// a column stamp.
            /// </summary>
            public int Id { get; internal set; }

            /// The stacking axis slice this chart's texels occupy.
            public int Slice { get; internal set; }

            /// Cells this chart carries as plane, sorted.
            public IReadOnlyList<int> Cells { get; internal set; }

            /// Texel extent: the cells' bounds padded by a two-cell gutter on every side.
            public int MinI { get; internal set; }
            public int MinJ { get; internal set; }
            public int Width { get; internal set; }
            public int Height { get; internal set; }

            /// <summary>
            /// Row-major heights, Width by Height: texel (i, j) sits at (j - MinJ) * Width + (i -
            /// MinI), and NaN marks a column with no texel.
            /// </summary>
            internal float[] Texels;

            /// Each texel's flow distance; NaN where the chart has no texel.
            internal float[] Distances;

            /// The height at texel (i, j); NaN off the chart.
            public float Texel(int i, int j)
            {
                // Coordinates outside the padded extent read as NaN rather than throwing.
                int x = i - MinI, y = j - MinJ;
                return x >= 0 && y >= 0 && x < Width && y < Height ? Texels[y * Width + x] : float.NaN;
            }

            /// Distance recorded with Texel; NaN off the chart.
            public float Distance(int i, int j)
            {
                int x = i - MinI, y = j - MinJ;
                return x >= 0 && y >= 0 && x < Width && y < Height ? Distances[y * Width + x] : float.NaN;
            }

            /// Texel indices whose gutter value was cut at a fold.
            internal readonly List<int> Folds = new List<int>();
        }

        /// <summary>
        /// Combined with bitwise or: one cell can be flagged both River and Lake when it blends
        /// members of both kinds.
        /// </summary>
        [Flags]
        public enum CellFlags : byte
        {
            None = 0,
            River = 1,
            Lake = 2,
            Ocean = 4,
            Drape = 8,
        }

        /// <summary>
        /// One candidate as stored in a merged cell, with the weight that cell's blend gave it.
        /// </summary>
        public readonly struct CellMember
        {
            internal CellMember(Candidate candidate, float weight)
            {
                Plan = candidate.Plan;
                Reach = candidate.Reach;
                // Kind 2 makes a drape member and kind 0 a footprint; a band, kind 1, is neither.
                Drape = candidate.Kind == 2;
                Footprint = candidate.Kind == 0;
                Fixed = candidate.Fixed;
                Station = candidate.Station;
                Height = candidate.Height;
                Weight = weight;
                Ramp = candidate.Weight;
                Distance = candidate.Distance;
            }

            public int Plan { get; }
            public int Reach { get; }
            public bool Drape { get; }
            public bool Footprint { get; }

            /// Fixed water, which fades every other member out of the blend.
            public bool Fixed { get; }
            public float Station { get; }
            public float Height { get; }
            public float Weight { get; }

            /// The candidate's own ramp before blending.
            public float Ramp { get; }
            public float Distance { get; }
        }

        /// A waterfall between two reaches of a river: its lip and foot on the centre line.
        public class FallBreak
        {
            public int Plan { get; internal set; }
            public int Segment { get; internal set; }
            public float LipStation { get; internal set; }
            public float FootStation { get; internal set; }
            public Float3 Lip { get; internal set; }
            public Float3 Foot { get; internal set; }
            public float HalfWidth { get; internal set; }
        }

        /// <summary>
        /// One rasterised sample of a contribution in column (I, J), before merging.
        /// </summary>
        internal struct Candidate
        {
            public int I;
            public int J;
            public int Plan;
            public int Reach;

            /// 0 footprint, 1 band, 2 drape.
            public byte Kind;
            public bool Fixed;
            public float Station;
            public float Height;
            public float Weight;
            public float Distance;
        }

        /// Per-chart buffers for the gutter blend.
        private sealed class GutterScratch
        {
            public readonly List<long> Seen = new List<long>();
            public float[] Heights = new float[8];
            public float[] Ramps = new float[8];
            public bool[] Fixed = new bool[8];
            public bool[] Band = new bool[8];
            public CellMember[] Members = new CellMember[8];
            public int Count;

            public void Add(float h, float ramp, bool fixedWater, CellMember member)
            {
                // The five arrays double together when full, so they stay parallel by index.
                if (Count == Heights.Length)
                {
                    Array.Resize(ref Heights, Count * 2);
                    Array.Resize(ref Ramps, Count * 2);
                    Array.Resize(ref Fixed, Count * 2);
                    Array.Resize(ref Band, Count * 2);
                    Array.Resize(ref Members, Count * 2);
                }
                Heights[Count] = h;
                Ramps[Count] = ramp;
                Fixed[Count] = fixedWater;
                // A contributor whose ramp is below 1 is treated as a band, for example a ramp of
                // 0.4.
                Band[Count] = ramp < 1f;
                Members[Count] = member;
                Count++;
            }
        }

        /// <summary>
        /// Padding around each chart's cell bounds, and the radius of the 5 by 5 windows that
        /// gutter values and fill gutters scan.
        /// </summary>
        public const int GutterCells = 2;

        /// Half a block.
        public const float GutterFoldGap = 0.5f;

        /// How far a gutter value may exceed its continuation before it counts as a fold.
        private const float FoldEdge = 0.5f;

        /// <summary>
        /// Unused.
        /// </summary>
        public const int ChartWindow = 4;

        /// <summary>
        /// Direction indices into StepI and StepJ and the four link slots; adding 2 gives the
        /// opposite direction.
        /// </summary>
        public const int East = 0;
        public const int North = 1;
        public const int West = 2;
        public const int South = 3;

        /// Empty columns around the candidates on every side of the grid.
        private const int Pad = 4;

        private static readonly int[] StepI = { 1, 0, -1, 0 };
        private static readonly int[] StepJ = { 0, 1, 0, -1 };

        /// <summary>
        /// Chart index per cell, -1 for drape cells.
        /// </summary>
        private int[] chartOf;
        /// <summary>
        /// A symmetric plans.Count by plans.Count matrix; entry p * count + q is set when plans p
        /// and q meet.
        /// </summary>
        private bool[] planMeets;
        /// <summary>
        /// A column's cells are contiguous from columnFirst, columnCount long, and stacked
        /// bottom-up by height.
        /// </summary>
        private int[] columnFirst;
        private int[] columnCount;
        private int[] cellI;
        private int[] cellJ;
        private float[] height;
        private CellFlags[] flags;
        private int[] dominant;
        /// <summary>
        /// Each cell's members are the run of memberCount entries in members starting at
        /// memberStart.
        /// </summary>
        private int[] memberStart;
        private int[] memberCount;
        private CellMember[] members;
        /// <summary>
        /// Four slots per cell as in the fill sheet; -1 means no link.
        /// </summary>
        private int[] links;

        /// <summary>
        /// Per-thread scratch, created on first use, so concurrent queries on different threads do
        /// not share lists.
        /// </summary>
        [ThreadStatic]
        private static List<SurfaceHit> mergedScratch;
        [ThreadStatic]
        private static List<SurfaceLattice> ownerScratch;
        [ThreadStatic]
        private static List<SurfaceHit> queryScratch;
        [ThreadStatic]
        private static float[] coverDistances;
        [ThreadStatic]
        private static List<float> coverX;
        [ThreadStatic]
        private static List<float> coverZ;

        private readonly List<Chart> charts = new List<Chart>();
        private readonly List<PlanDocument> plans = new List<PlanDocument>();
        private readonly List<SurfaceContribution> contributions = new List<SurfaceContribution>();
        private readonly List<FallFrame> breaks = new List<FallFrame>();
        private readonly List<LiquidContact> contactList = new List<LiquidContact>();
        /// <summary>
        /// Buffers reused by the candidate blend, grown to at least double their size when a cell
        /// has more members.
        /// </summary>
        private float[] blendHeights = new float[8];
        private float[] blendRamps = new float[8];
        private bool[] blendFixed = new bool[8];
        private bool[] blendBand = new bool[8];

        private SurfaceLattice()
        {
        }

        public IReadOnlyList<Chart> Charts => charts;

        /// The chart a cell is a plane region of, -1 for drape cells.
        public int ChartOf(int cell) => chartOf[cell];

        /// Slices the charts need so that no two charts with a texel in one column share a slice.
        public int SliceCount { get; private set; }

        /// The stacking-axis height field the charts share, one grid-sized layer per slice.
        public SurfaceField Field { get; private set; }

        public IReadOnlyList<PlanDocument> Plans => plans;
        public IReadOnlyList<SurfaceContribution> Contributions => contributions;
        public IReadOnlyList<FallFrame> Breaks => breaks;
        public IReadOnlyList<LiquidContact> Contacts => contactList;

        public int DroppedQuads { get; internal set; }
        public SurfaceFieldSettings Settings { get; private set; }
        public float BlendWindow { get; private set; }
        public int MinI { get; private set; }
        public int MinJ { get; private set; }
        public int GridWidth { get; private set; }
        public int GridHeight { get; private set; }

        public int CellCount => cellI.Length;
        public int CellI(int cell) => cellI[cell];
        public int CellJ(int cell) => cellJ[cell];
        public float Height(int cell) => height[cell];
        public CellFlags Flags(int cell) => flags[cell];
        public int DominantPlan(int cell) => dominant[cell];
        public int MemberCount(int cell) => memberCount[cell];
        public CellMember Member(int cell, int index) => members[memberStart[cell] + index];
        public int Link(int cell, int direction) => links[cell * 4 + direction];

        /// The cells stacked in column (i, j); none off the grid.
        public void ColumnCells(int i, int j, out int first, out int count)
        {
            int col = ColumnIndex(i, j);
            if (col < 0)
            {
                first = 0;
                count = 0;
                return;
            }
            first = columnFirst[col];
            count = columnCount[col];
        }

        /// The non-drape cell of the position's column whose height lies nearest y, -1 for none.
        public int CellAt(float x, float y, float z)
        {
            ColumnCells((int)Math.Floor(x), (int)Math.Floor(z), out int first, out int count);
            int best = -1;
            float bestDz = float.PositiveInfinity;
            for (int cell = first; cell < first + count; cell++)
            {
                if ((flags[cell] & CellFlags.Drape) != 0)
                    continue;
                float dz = Math.Abs(height[cell] - y);
                if (dz < bestDz)
                {
                    bestDz = dz;
                    best = cell;
                }
            }
            return best;
        }

        /// The water surface at a position: the chart of the cell nearest y in its column,
        /// sampled on that chart's slice; false off the charts.
        public bool Sample(float x, float y, float z, out float h, out Float2 gradient)
        {
            h = float.NaN;
            gradient = new Float2(float.NaN, float.NaN);
            int cell = CellAt(x, y, z);
            if (cell < 0 || chartOf[cell] < 0)
                return false;
            return Field.Sample(charts[chartOf[cell]].Slice, x, z, out h, out gradient);
        }

        /// <summary>
        /// A null component throws. Without settings, the defaults are used.
        /// </summary>
        public static SurfaceLattice Build(IReadOnlyList<PlanDocument> component, float oceanLevel,
            SurfaceFieldSettings settings = null, IReadOnlyList<LiquidContact> contacts = null)
        {
            if (component == null)
                throw new ArgumentNullException(nameof(component));
            var lattice = new SurfaceLattice { Settings = settings ?? SurfaceFieldSettings.Default };
            lattice.BuildAll(component, oceanLevel, contacts);
            return lattice;
        }

        /// A plan takes part once it has a level and enough knots: two for a river, three otherwise.
        internal static bool Admits(PlanDocument document)
        {
            if (document == null || document.Levels.Count <= 0)
                return false;
            return document.Knots.Count >= (document.Kind == PlanKind.River ? 2 : 3);
        }

        private void BuildAll(IReadOnlyList<PlanDocument> component, float oceanLevel, IReadOnlyList<LiquidContact> contacts)
        {
            foreach (PlanDocument document in component)
                if (Admits(document))
                    plans.Add(document);
            // Sorting by PlanId makes plan indices independent of input order. Those indices key
            // contributions, candidates, planMeets and joins.
            plans.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));

            // Lakes get no shape. The widest river half-width sets the blend window: with a factor
            // of 2 and a widest half-width of 3 it is 6, unless MinBlendWindow is larger.
            var shapes = new RiverShape[plans.Count];
            float widest = 0f;
            for (int p = 0; p < plans.Count; p++)
            {
                if (plans[p].Kind == PlanKind.Lake)
                    continue;
                shapes[p] = RiverShape.FromDocument(plans[p]);
                foreach (float halfWidth in shapes[p].HalfWidths)
                    widest = Math.Max(widest, halfWidth);
            }
            BlendWindow = Math.Max(Settings.MinBlendWindow, Settings.BlendWindowFactor * widest);

            // Contribution p is always built from plan p.
            for (int p = 0; p < plans.Count; p++)
                contributions.Add(plans[p].Kind == PlanKind.Lake
                    ? SurfaceContribution.Lake(plans[p], p, oceanLevel, BlendWindow)
                    : SurfaceContribution.River(plans[p], p, shapes[p], oceanLevel, BlendWindow));

            // Joins and TakeContacts fill each contribution's join and contact fields before any
            // BuildProfiles call runs.
            Joins();
            TakeContacts(contacts);
            foreach (SurfaceContribution contribution in contributions)
                contribution.BuildProfiles(Settings, contributions);

            int count = contributions.Count;
            // Four floats per contribution from FootprintBounds; the predicate below reads them as
            // min x, min z, max x, max z.
            var bounds = new float[count * 4];
            for (int p = 0; p < count; p++)
                contributions[p].FootprintBounds(out bounds[4 * p], out bounds[4 * p + 1], out bounds[4 * p + 2], out bounds[4 * p + 3]);

            var candidates = new List<Candidate>();
            for (int p = 0; p < count; p++)
            {
                // A copy of p, so that each lambda captures its own iteration's value rather than
                // the shared loop variable.
                int self = p;
                // A column lies near other water when it is within a block of another plan's bounds.
                contributions[p].Rasterize(candidates, (i, j) =>
                {
                    // The column centre is tested against every other plan's bounds, grown by one
                    // block on each side.
                    float x = i + 0.5f, z = j + 0.5f;
                    for (int other = 0; other < count; other++)
                        if (other != self && x >= bounds[4 * other] - 1f && z >= bounds[4 * other + 1] - 1f &&
                            x <= bounds[4 * other + 2] + 1f && z <= bounds[4 * other + 3] + 1f)
                            return true;
                    return false;
                });
            }

            // Sorting makes each column's candidates contiguous and height-ascending, which
            // SharedWater and MergeColumns both rely on.
            candidates.Sort(CompareCandidates);
            SharedWater(candidates);
            MergeColumns(candidates);
            FillTears();
            BuildLinks();
            BuildCharts();
            BuildBreaks();
        }

        /// Marks plans that meet at link points and records river ends joining other water.
        private void Joins()
        {
            // Plans are marked as meeting in both directions wherever their link points name each
            // other.
            planMeets = new bool[plans.Count * plans.Count];
            for (int p = 0; p < plans.Count; p++)
            {
                foreach (KeyValuePair<Guid, Float3> link in PlanVolumes.LinkPoints(plans[p], plans))
                {
                    // Link points naming plans outside the admitted list are skipped.
                    int other = IndexOf(link.Key);
                    if (other < 0)
                        continue;
                    planMeets[p * plans.Count + other] = true;
                    planMeets[other * plans.Count + p] = true;
                    Join(p, other, link.Value);
                }
            }
        }

        private void Join(int river, int other, Float3 point)
        {
            PlanDocument document = plans[river];
            // Only open rivers with knots record joins, and a plan never joins itself.
            if (river == other || document.Kind != PlanKind.River || document.IsClosed || document.Knots.Count == 0)
                return;

            Float3 first = document.Knots[0].Pos;
            Float3 last = document.Knots[document.Knots.Count - 1].Pos;
            // The nearer end is chosen by squared horizontal distance to the first and last knot;
            // a tie goes to the start.
            float toFirst = (point.X - first.X) * (point.X - first.X) + (point.Z - first.Z) * (point.Z - first.Z);
            float toLast = (point.X - last.X) * (point.X - last.X) + (point.Z - last.Z) * (point.Z - last.Z);
            SurfaceContribution contribution = contributions[river];
            Float3 end = toFirst <= toLast ? first : last;

            // A link off the river's ends joins only where the end lies inside a lake's rim.
            if (!PlanVolumes.IsEndpoint(document, point) &&
                (!contributions[other].IsLake || !(contributions[other].SignedRimDistance(end.X, end.Z) >= 0f)))
                return;

            bool atStart = toFirst <= toLast;
            SurfaceContribution.ReachProfile reach = contribution.Reaches[atStart ? 0 : contribution.Reaches.Count - 1];
            float endStation = atStart ? reach.Start : reach.End;
            float level = reach.AuthoredLevel(endStation);
            var at = new Float2(point.X, point.Z);
            // The station near the link point is clamped into the end reach's station range.
            float station = Math.Max(reach.Start, Math.Min(reach.End, contribution.StationNear(at, level)));
            // An ocean reach never joins. Otherwise the other plan's level must lie within
            // clearance either at the river's end on its centre line or at the link point.
            if (reach.Ocean || (!Meets(contribution.CentreAt(atStart ? 0f : contribution.Length), level, other) &&
                                !Meets(at, reach.AuthoredLevel(station), other)))
                return;

            // When several plans qualify for one end, the lowest plan index wins, whatever order
            // the links come in.
            if (atStart)
            {
                if (contribution.StartJoin < 0 || other < contribution.StartJoin)
                    contribution.StartJoin = other;
            }
            else if (contribution.EndJoin < 0 || other < contribution.EndJoin)
            {
                contribution.EndJoin = other;
            }
        }

        private void TakeContacts(IReadOnlyList<LiquidContact> contacts)
        {
            if (contacts == null)
                return;
            foreach (LiquidContact contact in contacts)
            {
                int plan = IndexOf(contact.Entering);
                if (plan < 0)
                    continue;
                // Every contact whose entering plan was admitted is kept, even when it sets no end
                // below.
                contactList.Add(contact);
                SurfaceContribution contribution = contributions[plan];
                // Lakes and closed rivers have no ends to attach contacts to.
                if (contribution.IsLake || contribution.Closed)
                    continue;
                // The first contact for each end wins.
                if (contact.AtStart && contribution.StartContact == null)
                    contribution.StartContact = contact;
                else if (!contact.AtStart && contribution.EndContact == null)
                    contribution.EndContact = contact;
            }
        }

        private bool Meets(Float2 at, float own, int other)
        {
            float level = contributions[other].AuthoredLevelNear(at, own);
            // A NaN level means the other plan has no level there, so the plans do not meet.
            return !float.IsNaN(level) && LatticeRules.WithinClearance(own, level);
        }

        private int IndexOf(Guid id)
        {
            for (int p = 0; p < plans.Count; p++)
                if (plans[p].PlanId == id)
                    return p;
            return -1;
        }

        /// Plans whose footprints share a column at levels within clearance meet.
        private void SharedWater(List<Candidate> candidates)
        {
            int count = plans.Count;
            int start = 0;
            // Walks the sorted candidates one column at a time.
            while (start < candidates.Count)
            {
                int end = start + 1;
                while (end < candidates.Count && candidates[end].I == candidates[start].I && candidates[end].J == candidates[start].J)
                    end++;

                // Only footprint pairs of different plans whose heights lie within clearance
                // count; bands and drapes never mark plans as meeting.
                for (int a = start; a < end; a++)
                {
                    Candidate first = candidates[a];
                    if (first.Kind != 0)
                        continue;
                    for (int b = a + 1; b < end; b++)
                    {
                        Candidate second = candidates[b];
                        if (second.Kind == 0 && second.Plan != first.Plan && LatticeRules.WithinClearance(first.Height, second.Height))
                        {
                            planMeets[first.Plan * count + second.Plan] = true;
                            planMeets[second.Plan * count + first.Plan] = true;
                        }
                    }
                }
                start = end;
            }
        }

        private static int CompareCandidates(Candidate left, Candidate right)
        {
            // Order: row J, column I, height, plan, station, kind, reach. This groups columns,
            // stacks them bottom-up, and breaks most ties so sorting repeats whatever the
            // rasterisation order.
            int order = left.J.CompareTo(right.J);
            if (order != 0)
                return order;
            order = left.I.CompareTo(right.I);
            if (order != 0)
                return order;
            order = left.Height.CompareTo(right.Height);
            if (order != 0)
                return order;
            order = left.Plan.CompareTo(right.Plan);
            if (order != 0)
                return order;
            order = left.Station.CompareTo(right.Station);
            if (order != 0)
                return order;
            order = left.Kind.CompareTo(right.Kind);
            return order != 0 ? order : left.Reach.CompareTo(right.Reach);
        }

        /// Groups each column's candidates into cells stacked bottom-up by blended height.
        private void MergeColumns(List<Candidate> candidates)
        {
            // With no candidates the grid is a single empty column, so ColumnIndex and ColumnCells
            // still work and report no cells.
            if (candidates.Count == 0)
            {
                MinI = 0;
                MinJ = 0;
                GridWidth = 1;
                GridHeight = 1;
                columnFirst = new int[1];
                columnCount = new int[1];
                cellI = Array.Empty<int>();
                cellJ = Array.Empty<int>();
                height = Array.Empty<float>();
                flags = Array.Empty<CellFlags>();
                dominant = Array.Empty<int>();
                memberStart = Array.Empty<int>();
                memberCount = Array.Empty<int>();
                members = Array.Empty<CellMember>();
                links = Array.Empty<int>();
                return;
            }

            int minI = int.MaxValue, maxI = int.MinValue;
            // Candidates are sorted by J first, so the first and last give the row range.
            int minJ = candidates[0].J, maxJ = candidates[candidates.Count - 1].J;
            foreach (Candidate candidate in candidates)
            {
                minI = Math.Min(minI, candidate.I);
                maxI = Math.Max(maxI, candidate.I);
            }
            // For example, columns 10 through 12 give MinI 6 and GridWidth 11.
            MinI = minI - Pad;
            MinJ = minJ - Pad;
            GridWidth = maxI - minI + 1 + 2 * Pad;
            GridHeight = maxJ - minJ + 1 + 2 * Pad;
            columnFirst = new int[GridWidth * GridHeight];
            columnCount = new int[GridWidth * GridHeight];

            var outI = new List<int>();
            var outJ = new List<int>();
            var outHeight = new List<float>();
            var outFlags = new List<CellFlags>();
            var outDominant = new List<int>();
            var outStart = new List<int>();
            var outCount = new List<int>();
            var outMembers = new List<CellMember>();
            // Cell buffers reused from column to column; used counts how many are live in the
            // current column.
            var temp = new List<List<int>>();
            var tempDrape = new List<bool>();
            var tempHeight = new List<float>();
            var tempWeights = new List<List<float>>();
            var order = new List<int>();

            int start = 0;
            while (start < candidates.Count)
            {
                int end = start + 1;
                while (end < candidates.Count && candidates[end].I == candidates[start].I && candidates[end].J == candidates[start].J)
                    end++;

                int used = 0;
                List<int> NewCell(bool drape)
                {
                    if (used == temp.Count)
                    {
                        temp.Add(new List<int>());
                        tempDrape.Add(false);
                        tempHeight.Add(0f);
                        tempWeights.Add(new List<float>());
                    }
                    temp[used].Clear();
                    tempDrape[used] = drape;
                    return temp[used++];
                }

                // Every drape candidate is a cell of its own.
                for (int c = start; c < end; c++)
                    if (candidates[c].Kind == 2)
                        NewCell(true).Add(c);

                // Footprints first, then bands, which only join cells that exist.
                for (int pass = 0; pass < 2; pass++)
                {
                    byte kind = (byte)pass;
                    for (int c = start; c < end; c++)
                    {
                        Candidate candidate = candidates[c];
                        if (candidate.Kind != kind)
                            continue;
                        bool placed = false;
                        for (int cell = 0; cell < used && !placed; cell++)
                        {
                            // A candidate joins the first fitting cell in creation order. When
                            // that cell already holds its plan, the candidate has passed CanMerge
                            // there and is absorbed without being added.
                            if (!tempDrape[cell] && Fits(candidates, temp[cell], candidate, out bool samePlan))
                            {
                                if (!samePlan)
                                    temp[cell].Add(c);
                                placed = true;
                            }
                        }
                        if (!placed && kind == 0)
                            NewCell(false).Add(c);
                    }
                }

                // An insertion sort by blended height; a tie keeps creation order.
                order.Clear();
                for (int cell = 0; cell < used; cell++)
                {
                    tempWeights[cell].Clear();
                    tempHeight[cell] = Blend(candidates, temp[cell], tempWeights[cell]);
                    int at = order.Count;
                    while (at > 0 && tempHeight[order[at - 1]] > tempHeight[cell])
                        at--;
                    order.Insert(at, cell);
                }

                int column = ColumnIndex(candidates[start].I, candidates[start].J);
                // The column's cells get consecutive indices in bottom-up order.
                columnFirst[column] = outI.Count;
                columnCount[column] = used;
                foreach (int cell in order)
                {
                    List<int> cellCandidates = temp[cell];
                    List<float> weights = tempWeights[cell];
                    // The strongest member has the largest blended weight, with a tie going to the
                    // larger flow distance; it sets the cell's dominant plan.
                    int strongest = 0;
                    CellFlags cellFlags = tempDrape[cell] ? CellFlags.Drape : CellFlags.None;
                    outStart.Add(outMembers.Count);
                    outCount.Add(cellCandidates.Count);
                    for (int k = 0; k < cellCandidates.Count; k++)
                    {
                        Candidate candidate = candidates[cellCandidates[k]];
                        outMembers.Add(new CellMember(candidate, weights[k]));
                        if (weights[k] > weights[strongest] ||
                            (weights[k] == weights[strongest] && candidate.Distance > candidates[cellCandidates[strongest]].Distance))
                            strongest = k;
                        cellFlags |= contributions[candidate.Plan].IsLake ? CellFlags.Lake : CellFlags.River;
                    }
                    Candidate dominantCandidate = candidates[cellCandidates[strongest]];
                    // The Ocean flag follows the dominant member: a lake's own Ocean property, or
                    // a river candidate's Fixed flag.
                    if (contributions[dominantCandidate.Plan].IsLake ? contributions[dominantCandidate.Plan].Ocean : dominantCandidate.Fixed)
                        cellFlags |= CellFlags.Ocean;
                    outI.Add(candidates[start].I);
                    outJ.Add(candidates[start].J);
                    outHeight.Add(tempHeight[cell]);
                    outFlags.Add(cellFlags);
                    outDominant.Add(dominantCandidate.Plan);
                }

                start = end;
            }

            cellI = outI.ToArray();
            cellJ = outJ.ToArray();
            height = outHeight.ToArray();
            flags = outFlags.ToArray();
            dominant = outDominant.ToArray();
            memberStart = outStart.ToArray();
            memberCount = outCount.ToArray();
            members = outMembers.ToArray();
        }

        /// Whether a candidate joins a cell; samePlan when the cell already holds its plan.
        private bool Fits(List<Candidate> candidates, List<int> cell, Candidate candidate, out bool samePlan)
        {
            samePlan = false;
            bool linked = false;
            foreach (int index in cell)
            {
                Candidate member = candidates[index];
                // Every member of the same plan must pass CanMerge with the candidate.
                if (member.Plan == candidate.Plan)
                {
                    if (!CanMerge(candidate, member))
                        return false;
                    samePlan = true;
                    linked = true;
                }
                else if (candidate.Kind != 1 || planMeets[candidate.Plan * plans.Count + member.Plan])
                {
                    // Against another plan, a footprint is always checked, but a band only where
                    // the plans meet. Both sides' reach limits must admit the other height, and a
                    // height within clearance links the candidate to the cell.
                    if (!InLimits(candidate.Plan, candidate.Reach, candidate.Height, member.Height) ||
                        !InLimits(member.Plan, member.Reach, member.Height, candidate.Height))
                        return false;
                    linked |= LatticeRules.WithinClearance(candidate.Height, member.Height);
                }
            }
            // False when the cell holds neither the candidate's plan nor another plan's member
            // within clearance.
            return linked;
        }

        private bool CanMerge(Candidate a, Candidate b)
        {
            // One reach, linked stations and the same level are all required.
            return a.Reach == b.Reach &&
                   LatticeRules.StationLinked(contributions[a.Plan].StationGap(a.Station, b.Station)) &&
                   LatticeRules.SameLevel(a.Height, b.Height);
        }

        private bool InLimits(int plan, int reach, float own, float level)
        {
            SurfaceContribution contribution = contributions[plan];
            // Lakes, and reach indices outside the contribution's reaches, impose no limit.
            if (contribution.IsLake || reach < 0 || reach >= contribution.Reaches.Count)
                return true;
            return contribution.Reaches[reach].Admits(own, level);
        }

        private float Blend(List<Candidate> candidates, List<int> cell, List<float> weights)
        {
            // A single candidate keeps its own height and ramp.
            if (cell.Count == 1)
            {
                weights?.Add(candidates[cell[0]].Weight);
                return candidates[cell[0]].Height;
            }

            if (blendHeights.Length < cell.Count)
            {
                int size = Math.Max(cell.Count, 2 * blendHeights.Length);
                blendHeights = new float[size];
                blendRamps = new float[size];
                blendFixed = new bool[size];
                blendBand = new bool[size];
            }

            for (int k = 0; k < cell.Count; k++)
            {
                Candidate candidate = candidates[cell[k]];
                blendHeights[k] = candidate.Height;
                blendRamps[k] = candidate.Weight;
                blendFixed[k] = candidate.Fixed;
                // Only bands are released. Each band's ramp is scaled by release factors from
                // every other non-drape member, both as seen by the other river and by the band's
                // own river.
                blendBand[k] = candidate.Kind == 1;
                if (!blendBand[k])
                    continue;
                for (int other = 0; other < cell.Count; other++)
                {
                    Candidate otherCandidate = candidates[cell[other]];
                    if (other == k || otherCandidate.Kind == 2)
                        continue;
                    if (!contributions[otherCandidate.Plan].IsLake)
                        blendRamps[k] *= contributions[otherCandidate.Plan].BandRelease(
                            candidate.Plan, otherCandidate.Reach, otherCandidate.Station);
                    if (!contributions[candidate.Plan].IsLake)
                        blendRamps[k] *= contributions[candidate.Plan].OwnBandRelease(
                            otherCandidate.Plan, candidate.Reach, candidate.Station);
                }
            }

            return Blend(blendHeights, blendRamps, blendFixed, blendBand, cell.Count, weights);
        }

        /// Weighted mean of the heights: fixed water fades the rest, and each band is faded by
        /// every other member it does not clear. Falls back to the plain mean without weight.
        internal static float Blend(float[] heights, float[] ramps, bool[] fixedWater, bool[] band, int count, List<float> weights)
        {
            // A band's ramp shrinks for each other member by that member's ramp times the part of
            // the clearance fade missing. With both ramps at 1, a fade of 0 removes the band and a
            // fade of 1 leaves it whole.
            float Faded(int p)
            {
                float ramp = ramps[p];
                if (band[p])
                    for (int other = 0; other < count; other++)
                        if (other != p)
                            ramp *= 1f - ramps[other] * (1f - LatticeRules.ClearanceFade(heights[p], heights[other]));
                return ramp;
            }

            if (count == 1)
            {
                weights?.Add(ramps[0]);
                return heights[0];
            }

            // Open is the product of (1 - weight) over fixed members and scales every non-fixed
            // weight. For example, a fixed member at 5 with weight 0.5 and a river at 7 with ramp
            // 1 both weigh 0.5, and the blend gives 6.
            float open = 1f;
            for (int k = 0; k < count; k++)
                if (fixedWater[k])
                    open *= 1f - Faded(k);

            double total = 0d, weighted = 0d, plain = 0d;
            for (int k = 0; k < count; k++)
            {
                float weight = fixedWater[k] ? Faded(k) : Faded(k) * open;
                weights?.Add(weight);
                total += weight;
                weighted += (double)weight * heights[k];
                plain += heights[k];
            }

            // When every weight is zero, the heights are averaged plainly.
            return total > 0d ? (float)(weighted / total) : (float)(plain / count);
        }

        /// Links each cell east and north to the nearest-height related cell not yet linked back.
        private void BuildLinks()
        {
            int n = cellI.Length;
            links = new int[n * 4];
            for (int t = 0; t < links.Length; t++)
                links[t] = -1;

            // Same pairing as the fill sheet, without tears. Related now treats cells of one fill
            // region as related, so solved regions link through.
            for (int cell = 0; cell < n; cell++)
            {
                for (int direction = 0; direction <= 1; direction++)
                {
                    ColumnCells(cellI[cell] + StepI[direction], cellJ[cell] + StepJ[direction], out int first, out int count);
                    int back = direction + 2;
                    int best = -1;
                    float bestDz = float.PositiveInfinity;
                    for (int other = first; other < first + count; other++)
                    {
                        // Skipping a candidate whose back slot is taken keeps each cell at most
                        // one link per direction.
                        if (links[other * 4 + back] >= 0 || !Related(cell, other, true))
                            continue;
                        float dz = Math.Abs(height[cell] - height[other]);
                        if (dz < bestDz)
                        {
                            bestDz = dz;
                            best = other;
                        }
                    }
                    if (best >= 0)
                    {
                        links[cell * 4 + direction] = best;
                        links[best * 4 + back] = cell;
                    }
                }
            }
        }

        /// Whether two cells belong to one sheet of water; adjacent tightens the level test
        /// for neighbouring columns.
        public bool Related(int c, int d, bool adjacent)
        {
            bool drapeC = (flags[c] & CellFlags.Drape) != 0;
            bool drapeD = (flags[d] & CellFlags.Drape) != 0;
            if (drapeC || drapeD)
            {
                // Drape cells relate only to adjacent drape cells of the same reach.
                if (!(drapeC && drapeD) || !adjacent)
                    return false;
                CellMember first = members[memberStart[c]];
                CellMember second = members[memberStart[d]];
                return first.Plan == second.Plan && first.Reach == second.Reach &&
                       LatticeRules.StationLinked(contributions[first.Plan].StationGap(first.Station, second.Station));
            }

            // Cells of one kept fill region are always related, whatever their heights.
            if (fillRegion != null && fillRegion[c] >= 0 && fillRegion[c] == fillRegion[d])
                return true;

            // Adjacent columns use the LevelLinked test; non-adjacent comparisons use the
            // WithinClearance test.
            bool levelLinked = adjacent
                ? LatticeRules.LevelLinked(height[c], height[d])
                : LatticeRules.WithinClearance(height[c], height[d]);

            // Two single-footprint cells of one plan are decided by reach and by a level or
            // station link alone.
            if (memberCount[c] == 1 && memberCount[d] == 1)
            {
                CellMember first = members[memberStart[c]];
                CellMember second = members[memberStart[d]];
                if (first.Plan == second.Plan && first.Footprint && second.Footprint)
                    return first.Reach == second.Reach &&
                           (levelLinked || LatticeRules.StationLinked(contributions[first.Plan].StationGap(first.Station, second.Station)));
            }

            bool shared = false;
            for (int k = memberStart[c]; k < memberStart[c] + memberCount[c]; k++)
            {
                for (int l = memberStart[d]; l < memberStart[d] + memberCount[d]; l++)
                {
                    if (members[k].Plan != members[l].Plan)
                        continue;
                    bool stationLinked = LatticeRules.StationLinked(
                        contributions[members[k].Plan].StationGap(members[k].Station, members[l].Station));
                    if (!members[k].Footprint || !members[l].Footprint)
                    {
                        // When either member is not a footprint, the cells' height gap must match
                        // the members' own gap to within 0.5 for adjacent cells or 2.5 otherwise.
                        // For example, cells at 10 and 10.3 with members at 9.9 and 10.1 give an
                        // offset of -0.1.
                        float offset = height[c] - height[d] - (members[k].Height - members[l].Height);
                        if (members[k].Reach == members[l].Reach && Math.Abs(offset) <= (adjacent ? 0.5f : 2.5f) && stationLinked)
                            shared = true;
                    }
                    else
                    {
                        // A footprint pair on different reaches, or linked by neither level nor
                        // station, rules the cells out, whatever other members share.
                        if (members[k].Reach != members[l].Reach || (!levelLinked && !stationLinked))
                            return false;
                        shared = true;
                    }
                }
            }
            if (shared)
                return true;

            // Without a shared plan, level-linked cells are related only if every member's reach
            // limits admit the other cell's height.
            if (!levelLinked)
                return false;
            for (int k = memberStart[c]; k < memberStart[c] + memberCount[c]; k++)
                if (!InLimits(members[k].Plan, members[k].Reach, members[k].Height, height[d]))
                    return false;
            for (int k = memberStart[d]; k < memberStart[d] + memberCount[d]; k++)
                if (!InLimits(members[k].Plan, members[k].Reach, members[k].Height, height[c]))
                    return false;
            return true;
        }

        private void BuildCharts()
        {
            int n = cellI.Length;
            chartOf = new int[n];
            for (int c = 0; c < n; c++)
                chartOf[c] = -1;

            int cells = columnFirst.Length;
            // Columns are stamped with the current chart id, and ids only grow, so stamps left by
            // earlier charts never need clearing.
            int[] colStamp = new int[cells];
            int[] colCell = new int[cells];
            int[] gutterStamp = new int[cells];
            for (int c = 0; c < cells; c++)
                colStamp[c] = gutterStamp[c] = -1;

            var queue = new List<int>();
            for (int start = 0; start < n; start++)
            {
                // Drape cells never start or join a chart, so their chartOf stays -1.
                if (chartOf[start] >= 0 || (flags[start] & CellFlags.Drape) != 0)
                    continue;

                int id = charts.Count;
                queue.Clear();
                Admit(start, id, queue, colStamp, colCell);
                for (int q = 0; q < queue.Count; q++)
                {
                    int cell = queue[q];
                    for (int d = 0; d < 4; d++)
                    {
                        int next = links[cell * 4 + d];
                        if (next < 0 || chartOf[next] >= 0)
                            continue;
                        int col = ColumnIndex(cellI[next], cellJ[next]);
                        // One cell per column and chart.
                        if (colStamp[col] == id || !OneSheet(next, id, colStamp, colCell))
                            continue;
                        Admit(next, id, queue, colStamp, colCell);
                    }
                }

                var cells2 = new List<int>(queue);
                cells2.Sort();
                charts.Add(new Chart { Id = id, Cells = cells2 });
                // FillTexels runs at once, while colStamp and colCell still describe this chart;
                // the next chart overwrites them.
                FillTexels(charts[id], colStamp, colCell, gutterStamp);
            }

            // Folds are settled before slices are assigned, and slices before the field is built,
            // which reads each chart's slice.
            SettleFolds();
            AssignSlices();
            BuildField();
        }

        private void Admit(int cell, int id, List<int> queue, int[] colStamp, int[] colCell)
        {
            chartOf[cell] = id;
            int col = ColumnIndex(cellI[cell], cellJ[cell]);
            colStamp[col] = id;
            colCell[col] = cell;
            queue.Add(cell);
        }

        /// A cell joins a chart only while every chart cell within four columns of it is related to it.
        private bool OneSheet(int cell, int id, int[] colStamp, int[] colCell)
        {
            // Every chart cell in the 9 by 9 window around the candidate must be related to it
            // under the non-adjacent level test.
            const int Reach = 4;
            for (int dj = -Reach; dj <= Reach; dj++)
                for (int di = -Reach; di <= Reach; di++)
                {
                    int col = ColumnIndex(cellI[cell] + di, cellJ[cell] + dj);
                    if (col >= 0 && colStamp[col] == id && !Related(cell, colCell[col], false))
                        return false;
                }
            return true;
        }

        /// Texels over the cell bounds padded by the two-cell gutter; gutter texels carry the
        /// value GutterValue gives them.
        private void FillTexels(Chart chart, int[] colStamp, int[] colCell, int[] gutterStamp)
        {
            int id = chart.Id;

            int minI = int.MaxValue, minJ = int.MaxValue, maxI = int.MinValue, maxJ = int.MinValue;
            foreach (int cell in chart.Cells)
            {
                minI = Math.Min(minI, cellI[cell]);
                maxI = Math.Max(maxI, cellI[cell]);
                minJ = Math.Min(minJ, cellJ[cell]);
                maxJ = Math.Max(maxJ, cellJ[cell]);
            }

            // For example, cells spanning columns 5 to 8 give MinI 3 and Width 8.
            chart.MinI = minI - GutterCells;
            chart.MinJ = minJ - GutterCells;
            chart.Width = maxI - minI + 1 + 2 * GutterCells;
            chart.Height = maxJ - minJ + 1 + 2 * GutterCells;
            chart.Texels = new float[chart.Width * chart.Height];
            chart.Distances = new float[chart.Width * chart.Height];
            for (int t = 0; t < chart.Texels.Length; t++)
                chart.Texels[t] = chart.Distances[t] = float.NaN;

            // Plane cells carry their own height and flow distance.
            foreach (int cell in chart.Cells)
            {
                int at = (cellJ[cell] - chart.MinJ) * chart.Width + (cellI[cell] - chart.MinI);
                chart.Texels[at] = height[cell];
                chart.Distances[at] = Distance(cell);
            }

            // One scratch serves every gutter texel of the chart.
            var scratch = new GutterScratch();
            // Every column within two of a chart cell that the chart does not carry becomes a
            // gutter texel exactly once, which gutterStamp ensures.
            foreach (int cell in chart.Cells)
            {
                for (int dj = -GutterCells; dj <= GutterCells; dj++)
                    for (int di = -GutterCells; di <= GutterCells; di++)
                    {
                        int gi = cellI[cell] + di, gj = cellJ[cell] + dj;
                        int col = ColumnIndex(gi, gj);
                        if (col < 0 || colStamp[col] == id || gutterStamp[col] == id)
                            continue;
                        gutterStamp[col] = id;

                        float value = GutterValue(gi, gj, id, colStamp, colCell, scratch,
                            out float gutterDistance, out bool fold);
                        int at = (gj - chart.MinJ) * chart.Width + (gi - chart.MinI);
                        chart.Texels[at] = value;
                        chart.Distances[at] = gutterDistance;
                        if (fold)
                            chart.Folds.Add(at);
                    }
            }
        }

        /// The gutter texel's height: off the related cell of its own column nearest the
        /// reference cell's height when there is one; otherwise the fill gutter value or the
        /// blend of every contribution the reference cell's relatives within the gutter carry;
        /// otherwise the reference cell's own height.
        private float GutterValue(int gi, int gj, int id, int[] colStamp, int[] colCell, GutterScratch scratch, out float distance,
            out bool fold)
        {
            fold = false;
            // The reference is the chart cell nearest the gutter column by squared offset, with
            // ties going to the lower cell index.
            int reference = -1, best = int.MaxValue;
            for (int dj = -GutterCells; dj <= GutterCells; dj++)
                for (int di = -GutterCells; di <= GutterCells; di++)
                {
                    int col = ColumnIndex(gi + di, gj + dj);
                    if (col < 0 || colStamp[col] != id)
                        continue;
                    int distSq = di * di + dj * dj;
                    int cell = colCell[col];
                    if (distSq < best || (distSq == best && cell < reference))
                    {
                        best = distSq;
                        reference = cell;
                    }
                }

            // A cell in the gutter's own column that is related to the reference, nearest its
            // height, gives the value directly. A filled cell's height is used raw; otherwise it
            // passes through OwnSheet.
            ColumnCells(gi, gj, out int first, out int count);
            int near = -1;
            float dz = float.PositiveInfinity;
            for (int cell = first; cell < first + count; cell++)
                if ((flags[cell] & CellFlags.Drape) == 0 && Related(reference, cell, false))
                {
                    float candidate = Math.Abs(height[cell] - height[reference]);
                    if (candidate < dz)
                    {
                        dz = candidate;
                        near = cell;
                    }
                }

            if (near >= 0)
            {
                distance = Distance(near);
                if (Filled(near) || Filled(reference))
                    return height[near];
                return OwnSheet(height[near], reference, gi, gj, id, out fold);
            }

            distance = float.NegativeInfinity;
            // One pass gathers every contributor of a related cell the gutter band can reach.
            bool fillSeen = false;
            scratch.Seen.Clear();
            scratch.Count = 0;
            var seen = scratch.Seen;
            float px = gi + 0.5f, pz = gj + 0.5f;
            const int Span = GutterCells;
            for (int dj = -Span; dj <= Span; dj++)
                for (int di = -Span; di <= Span; di++)
                {
                    ColumnCells(gi + di, gj + dj, out int colFirst, out int colCount);
                    for (int cell = colFirst; cell < colFirst + colCount; cell++)
                    {
                        // Cells in the window related to the reference, and the reference itself,
                        // contribute their members.
                        if ((flags[cell] & CellFlags.Drape) != 0 || (cell != reference && !Related(reference, cell, false)))
                            continue;
                        fillSeen |= Filled(cell);
                        for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                        {
                            CellMember m = members[k];
                            // Each plan and reach is evaluated once at the gutter centre, at the
                            // station of the first member seen. The reach is cast to uint so that
                            // its bits never spill into the plan half of the key.
                            long key = ((long)m.Plan << 32) | (uint)m.Reach;
                            if (seen.Contains(key))
                                continue;
                            seen.Add(key);
                            contributions[m.Plan].Evaluate(px, pz, m.Reach, m.Station,
                                out float level, out float ramp, out float covered);
                            scratch.Add(level, ramp, m.Fixed, m);
                            distance = Math.Max(distance, covered);
                        }
                    }
                }

            if (float.IsNegativeInfinity(distance))
                distance = -1f;

            // Near a filled region the solved fill gutter takes precedence.
            if (fillSeen && FillGutterAt(gi, gj, out float fillDistance) is var fillValue && !float.IsNaN(fillValue))
            {
                distance = fillDistance;
                return fillValue;
            }

            if (scratch.Count != 0)
            {
                // Each band is released by every other non-drape contributor, as in the cell blend.
                for (int k = 0; k < scratch.Count; k++)
                {
                    if (!scratch.Band[k])
                        continue;
                    CellMember bandMember = scratch.Members[k];
                    for (int other = 0; other < scratch.Count; other++)
                    {
                        CellMember otherMember = scratch.Members[other];
                        if (other == k || otherMember.Drape)
                            continue;
                        if (!contributions[otherMember.Plan].IsLake)
                            scratch.Ramps[k] *= contributions[otherMember.Plan].BandRelease(
                                bandMember.Plan, otherMember.Reach, otherMember.Station);
                        if (!contributions[bandMember.Plan].IsLake)
                            scratch.Ramps[k] *= contributions[bandMember.Plan].OwnBandRelease(
                                otherMember.Plan, bandMember.Reach, bandMember.Station);
                    }
                }

                return OwnSheet(Blend(scratch.Heights, scratch.Ramps, scratch.Fixed, scratch.Band,
                    scratch.Count, null), reference, gi, gj, id, out fold);
            }

            // No contributor: the gutter carries the reference cell's height.
            return height[reference];
        }

        /// A gutter value is kept unless it differs from the reference cell's continuation by
        /// more than FoldEdge plus the continuation's own rise; then the continuation is taken
        /// and the texel is a fold.
        private float OwnSheet(float value, int reference, int gi, int gj, int id, out bool fold)
        {
            float reference_h = height[reference];
            float continuation = Continuation(reference, gi, gj, id);
            // For example, a reference at 10 with a continuation of 10.4 and a value of 11.5
            // differs by 1.1, which is more than 0.5 + 0.4, so the texel folds to 10.4.
            fold = Math.Abs(value - continuation) > FoldEdge + Math.Abs(continuation - reference_h);
            return fold ? continuation : value;
        }

        /// The reference cell's height carried on along each axis by its chart's step behind it.
        private float Continuation(int reference, int gi, int gj, int id)
        {
            int ri = cellI[reference], rj = cellJ[reference];
            float h = height[reference];
            // For example, a reference at (5, 5) of height 10 with a chart cell at (4, 5) of
            // height 9.8 gives a step of 0.2, so the gutter at (7, 5) continues at 10.4.
            return h + Math.Abs(gi - ri) * OwnStep(ri, rj, h, Math.Sign(gi - ri), 0, id)
                     + Math.Abs(gj - rj) * OwnStep(ri, rj, h, 0, Math.Sign(gj - rj), id);
        }

        /// The rise from the chart's cell one column back along (si, sj); 0 without one.
        private float OwnStep(int ri, int rj, float h, int si, int sj, int id)
        {
            // A zero offset on an axis adds no rise.
            if (si == 0 && sj == 0)
                return 0f;
            int next = ChartCellAt(ri - si, rj - sj, id);
            return next >= 0 ? h - height[next] : 0f;
        }

        /// The chart's own cell in column (i, j); -1 when the column carries none.
        private int ChartCellAt(int i, int j, int id)
        {
            ColumnCells(i, j, out int first, out int count);
            // A chart holds at most one cell per column, so the first match is the only one.
            for (int cell = first; cell < first + count; cell++)
                if (chartOf[cell] == id)
                    return cell;
            return -1;
        }

        /// Each fold texel whose column holds another chart's cell mirrors the folding chart's
        /// neighbouring cells into that chart. Then every fold texel with a distance is marked
        /// dry, and the chart's own cells around it just wet.
        private void SettleFolds()
        {
            // Only the folds FillTexels recorded are walked here; folds that MirrorFold adds
            // during this pass are not mirrored again.
            int[] foldCounts = new int[charts.Count];
            for (int id = 0; id < charts.Count; id++)
                foldCounts[id] = charts[id].Folds.Count;

            for (int id = 0; id < charts.Count; id++)
            {
                Chart chart = charts[id];
                for (int f = 0; f < foldCounts[id]; f++)
                {
                    int at = chart.Folds[f];
                    int i = chart.MinI + at % chart.Width;
                    int j = chart.MinJ + at / chart.Width;
                    ColumnCells(i, j, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                    {
                        int closerChart = chartOf[cell];
                        if (closerChart < 0 || closerChart == id)
                            continue;
                        // Each of the folding chart's own cells in the 3 by 3 window around the
                        // fold column is mirrored into the chart that owns a cell there.
                        for (int dj = -1; dj <= 1; dj++)
                            for (int di = -1; di <= 1; di++)
                            {
                                int cliff = ChartCellAt(i + di, j + dj, id);
                                if (cliff >= 0)
                                    MirrorFold(charts[closerChart], cliff);
                            }
                    }
                }
            }

            // Fold texels that had a distance are set to -FoldEdge, which Wet treats as dry. The
            // chart's own cells in the 3 by 3 around them get FoldEdge, which Covers treats as
            // wet.
            var damage = new List<int>();
            foreach (Chart chart in charts)
            {
                damage.Clear();
                foreach (int at in chart.Folds)
                    if (chart.Distances[at] >= 0f)
                        damage.Add(at);
                foreach (int at in damage)
                    chart.Distances[at] = -FoldEdge;
                foreach (int at in damage)
                {
                    int w = at % chart.Width, h = at / chart.Width;
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int nw = w + di, nh = h + dj;
                            if (nw < 0 || nh < 0 || nw >= chart.Width || nh >= chart.Height)
                                continue;
                            if (ChartCellAt(chart.MinI + nw, chart.MinJ + nh, chart.Id) >= 0)
                                chart.Distances[nh * chart.Width + nw] = FoldEdge;
                        }
                }
            }
        }

        /// Replaces a chart's texel that still carries the cell's own height with the
        /// continuation of the chart's nearest cell, marking it as a fold.
        private void MirrorFold(Chart chart, int cell)
        {
            int i = cellI[cell] - chart.MinI;
            int j = cellJ[cell] - chart.MinJ;
            if (i < 0 || j < 0 || i >= chart.Width || j >= chart.Height)
                return;
            int at = j * chart.Width + i;
            // Only a texel still holding exactly this cell's height, and not already a fold, is
            // replaced.
            if (chart.Texels[at] != height[cell] || chart.Folds.Contains(at))
                return;

            // The replacement continues from the target chart's nearest own cell in the 5 by 5
            // window, with ties going to the lower index; without one, the texel is left as it is.
            int reference = -1, best = int.MaxValue;
            for (int dj = -GutterCells; dj <= GutterCells; dj++)
                for (int di = -GutterCells; di <= GutterCells; di++)
                {
                    int owner = ChartCellAt(cellI[cell] + di, cellJ[cell] + dj, chart.Id);
                    int distSq = di * di + dj * dj;
                    if (owner >= 0 && (distSq < best || (distSq == best && owner < reference)))
                    {
                        best = distSq;
                        reference = owner;
                    }
                }
            if (reference < 0)
                return;

            float value = Continuation(reference, cellI[cell], cellJ[cell], chart.Id);
            chart.Texels[at] = value;
            chart.Folds.Add(at);
        }

        /// Greedy colouring: each chart takes the lowest slice no earlier chart with a texel in
        /// one of its columns holds.
        private void AssignSlices()
        {
            int columns = columnFirst.Length;
            // Each column's list is threaded through occupant and nextEntry, starting from head.
            int[] head = new int[columns];
            for (int c = 0; c < columns; c++)
                head[c] = -1;

            // Per-column linked lists of the charts with a texel there.
            var occupant = new List<int>();
            var nextEntry = new List<int>();
            var neighbours = new List<int>[charts.Count];
            for (int id = 0; id < charts.Count; id++)
            {
                neighbours[id] = new List<int>();
                Chart chart = charts[id];
                for (int j = 0; j < chart.Height; j++)
                    for (int i = 0; i < chart.Width; i++)
                    {
                        if (float.IsNaN(chart.Texels[j * chart.Width + i]))
                            continue;
                        int col = ColumnIndex(chart.MinI + i, chart.MinJ + j);
                        // Charts already listed in this column become neighbours of this chart, so
                        // a chart's neighbours are only earlier charts.
                        for (int entry = head[col]; entry >= 0; entry = nextEntry[entry])
                            if (!neighbours[id].Contains(occupant[entry]))
                                neighbours[id].Add(occupant[entry]);
                        occupant.Add(id);
                        nextEntry.Add(head[col]);
                        head[col] = occupant.Count - 1;
                    }
            }

            int sliceCount = 0;
            var taken = new List<int>();
            // Every neighbour is earlier and already has its slice. For example, if chart 1
            // overlaps chart 0 it takes slice 1, and a chart 2 overlapping only chart 1 takes
            // slice 0.
            for (int id = 0; id < charts.Count; id++)
            {
                taken.Clear();
                foreach (int other in neighbours[id])
                    taken.Add(charts[other].Slice);
                int slice = 0;
                while (taken.Contains(slice))
                    slice++;
                charts[id].Slice = slice;
                sliceCount = Math.Max(sliceCount, slice + 1);
            }
            SliceCount = sliceCount;
        }

        /// True when the two charts both carry a texel in some column.
        public bool ChartsOverlap(int first, int second)
        {
            Chart a = charts[first], b = charts[second];
            int minI = Math.Max(a.MinI, b.MinI);
            // The bounds are half-open intersections of the two extents; an empty intersection
            // returns false.
            int maxI = Math.Min(a.MinI + a.Width, b.MinI + b.Width);
            int minJ = Math.Max(a.MinJ, b.MinJ);
            int maxJ = Math.Min(a.MinJ + a.Height, b.MinJ + b.Height);
            for (int j = minJ; j < maxJ; j++)
                for (int i = minI; i < maxI; i++)
                    if (!float.IsNaN(a.Texel(i, j)) && !float.IsNaN(b.Texel(i, j)))
                        return true;
            return false;
        }

        private void BuildField()
        {
            var sliceData = new float[SliceCount][];
            for (int s = 0; s < SliceCount; s++)
            {
                // Columns that no chart of a slice covers stay NaN.
                var data = new float[GridWidth * GridHeight];
                for (int t = 0; t < data.Length; t++)
                    data[t] = float.NaN;
                sliceData[s] = data;
            }
            // Charts sharing a slice never carry texels in one column, so no write overwrites
            // another chart's texel.
            foreach (Chart chart in charts)
            {
                float[] data = sliceData[chart.Slice];
                for (int j = 0; j < chart.Height; j++)
                    for (int i = 0; i < chart.Width; i++)
                    {
                        float texel = chart.Texels[j * chart.Width + i];
                        if (!float.IsNaN(texel))
                            data[ColumnIndex(chart.MinI + i, chart.MinJ + j)] = texel;
                    }
            }
            Field = new SurfaceField(MinI, MinJ, GridWidth, GridHeight, sliceData);
        }

        private void BuildBreaks()
        {
            foreach (SurfaceContribution contribution in contributions)
            {
                // One frame per fall span of every contribution, in contribution order.
                foreach (SurfaceContribution.FallSpan fall in contribution.Falls)
                    breaks.Add(Frame(contribution, fall));
            }
            AttachFalls();
        }

        private int ColumnIndex(int i, int j)
        {
            // Row-major over the padded grid; off the grid gives -1. For example, with MinI 6,
            // MinJ 2 and a width of 11, column (8, 3) is index 13.
            int x = i - MinI, y = j - MinJ;
            if (x < 0 || y < 0 || x >= GridWidth || y >= GridHeight)
                return -1;
            return y * GridWidth + x;
        }

        /// Every water layer over a position, sorted by height: one entry per chart covering it,
        /// plus drape cells of its own column. Returns the count.
        public int Layers(float x, float z, List<SurfaceHit> layers)
        {
            if (layers == null)
                throw new ArgumentNullException(nameof(layers));
            layers.Clear();
            int ci = (int)Math.Floor(x), cj = (int)Math.Floor(z);
            // Charts are gathered from the 3 by 3 columns around the position, because a chart's
            // texels reach past its own cells.
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    ColumnCells(ci + di, cj + dj, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                    {
                        int chart = ChartOf(cell);
                        if (chart < 0)
                        {
                            // Drape cells count only in the position's own column, at their cell
                            // height with no chart, slice or gradient.
                            if (di == 0 && dj == 0 && (flags[cell] & CellFlags.Drape) != 0)
                                Insert(layers, new SurfaceHit(cell, -1, -1, height[cell], default(Float2), dominant[cell], flags[cell]));
                        }
                        else if (!Listed(layers, chart, cell, x, z) && Covers(charts[chart], x, z) &&
                                 Field.Sample(charts[chart].Slice, x, z, out float h, out Float2 gradient))
                        {
                            // A chart is added once, only where Covers puts the position on its
                            // wet part and its slice samples there.
                            Insert(layers, new SurfaceHit(cell, chart, charts[chart].Slice, h, gradient, dominant[cell], flags[cell]));
                        }
                    }
                }
            return layers.Count;
        }

        /// The lowest charted cell of the lowest drape plan around a lattice corner, when all four
        /// columns there hold cells and one of them is a drape.
        public bool FootSeam(int x, int z, out SurfaceHit hit)
        {
            hit = default(SurfaceHit);
            int plan = -1;
            int lowest = -1;
            // The four columns meeting at corner (x, z). An empty one ends the search, and the
            // drape plan chosen is the lowest plan index among the drape cells.
            for (int dj = -1; dj <= 0; dj++)
                for (int di = -1; di <= 0; di++)
                {
                    ColumnCells(x + di, z + dj, out int first, out int count);
                    if (count == 0)
                        return false;
                    for (int cell = first; cell < first + count; cell++)
                        if ((flags[cell] & CellFlags.Drape) != 0)
                            plan = plan < 0 ? dominant[cell] : Math.Min(plan, dominant[cell]);
                }
            if (plan < 0)
                return false;

            // Among charted non-drape cells dominated by that plan, the lowest by height is taken.
            for (int dj = -1; dj <= 0; dj++)
                for (int di = -1; di <= 0; di++)
                {
                    ColumnCells(x + di, z + dj, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                        if ((flags[cell] & CellFlags.Drape) == 0 && ChartOf(cell) >= 0 && dominant[cell] == plan &&
                            (lowest < 0 || height[cell] < height[lowest]))
                            lowest = cell;
                }
            if (lowest < 0)
                return false;

            int chart = ChartOf(lowest);
            int slice = charts[chart].Slice;
            // If the slice cannot be sampled at the corner, the cell's own height with a zero
            // gradient is used instead.
            if (!Field.Sample(slice, x, z, out float h, out Float2 gradient))
            {
                h = height[lowest];
                gradient = default(Float2);
            }
            hit = new SurfaceHit(lowest, chart, slice, h, gradient, dominant[lowest], flags[lowest]);
            return true;
        }

        public bool Query(float x, float y, float z, out SurfaceHit hit)
        {
            return Query(x, y, z, null, out hit);
        }

        /// The layer holding a position; false when no layer lies over it.
        public bool Query(float x, float y, float z, ILayerBeds beds, out SurfaceHit hit)
        {
            // The scratch list is reused on each call from this thread.
            List<SurfaceHit> layers = queryScratch ?? (queryScratch = new List<SurfaceHit>(4));
            hit = default(SurfaceHit);
            if (Layers(x, z, layers) == 0)
                return false;
            hit = layers[Holding(layers, x, y, z, beds)];
            return true;
        }

        /// The layer holding a position across several lattices, with the lattice it belongs to.
        public static bool QueryAll(IReadOnlyList<SurfaceLattice> lattices, float x, float y, float z, ILayerBeds beds,
            out SurfaceHit hit, out SurfaceLattice lattice)
        {
            if (lattices == null)
                throw new ArgumentNullException(nameof(lattices));
            hit = default(SurfaceHit);
            lattice = null;
            List<SurfaceHit> layers = queryScratch ?? (queryScratch = new List<SurfaceHit>(4));
            List<SurfaceHit> merged = mergedScratch ?? (mergedScratch = new List<SurfaceHit>(8));
            List<SurfaceLattice> owners = ownerScratch ?? (ownerScratch = new List<SurfaceLattice>(8));
            merged.Clear();
            owners.Clear();

            for (int k = 0; k < lattices.Count; k++)
            {
                SurfaceLattice candidate = lattices[k];
                // Lattices that are null, lie outside the grid or have no layer here are skipped.
                if (candidate == null || !candidate.MightCover(x, z) || candidate.Layers(x, z, layers) == 0)
                    continue;
                foreach (SurfaceHit layer in layers)
                {
                    // Merging by height keeps the list ascending, and owners is inserted at the
                    // same index so that it stays parallel.
                    int at = merged.Count;
                    while (at > 0 && merged[at - 1].Height > layer.Height)
                        at--;
                    merged.Insert(at, layer);
                    owners.Insert(at, candidate);
                }
            }

            if (merged.Count == 0)
                return false;
            int held = Holding(merged, x, y, z, beds);
            hit = merged[held];
            lattice = owners[held];
            return true;
        }

        /// From the top down, a position belongs to the first layer it lies above the boundary
        /// of: the bed under that layer when it lies between the two layers, else the midpoint.
        private static int Holding(List<SurfaceHit> layers, float x, float y, float z, ILayerBeds beds)
        {
            // For example, with layers at 2 and 6, a position at 4.5 lies above the midpoint 4 and
            // belongs to the layer at 6. With a bed at 5 it falls to the layer at 2.
            for (int k = layers.Count - 1; k > 0; k--)
            {
                float below = layers[k - 1].Height;
                float boundary = 0.5f * (layers[k].Height + below);
                if (beds != null && beds.TryGetBed(x, z, layers[k].Height, out float bed) &&
                    bed < layers[k].Height && bed > below)
                    boundary = bed;
                if (y >= boundary)
                    return k;
            }
            // A position below every boundary, or a list with one layer, falls to the lowest
            // layer.
            return 0;
        }

        /// A quick test whether a position lies within a column of the grid.
        public bool MightCover(float x, float z)
        {
            int i = (int)Math.Floor(x), j = (int)Math.Floor(z);
            // One column beyond the grid on each side still passes.
            return i >= MinI - 1 && j >= MinJ - 1 && i <= MinI + GridWidth && j <= MinJ + GridHeight;
        }

        /// Whether a position lies on the wet part of the chart's texel square around it.
        private static bool Covers(Chart chart, float x, float z)
        {
            // The four texel centres around the position lie at half-integers, so this floor picks
            // the lower-left one.
            int i = (int)Math.Floor(x - 0.5f), j = (int)Math.Floor(z - 0.5f);
            float[] corners = coverDistances ?? (coverDistances = new float[4]);
            List<float> polygonX = coverX ?? (coverX = new List<float>(8));
            List<float> polygonZ = coverZ ?? (coverZ = new List<float>(8));
            corners[0] = Wet(chart, i, j);
            corners[1] = Wet(chart, i + 1, j);
            corners[2] = Wet(chart, i + 1, j + 1);
            corners[3] = Wet(chart, i, j + 1);
            // All four corners wet means the whole square is wet. Otherwise the wet polygon is
            // built from the corner distances and the position is tested against it.
            if (corners[0] >= 0f && corners[1] >= 0f && corners[2] >= 0f && corners[3] >= 0f)
                return true;
            bool notch = SurfaceMesher.WetPolygon(i, j, corners, chart, polygonX, polygonZ);
            return notch ? SurfaceMesher.InFan(polygonX, polygonZ, x, z) : SurfaceMesher.InConvex(polygonX, polygonZ, x, z);
        }

        /// A texel's distance, -1 where the chart carries no texel.
        private static float Wet(Chart chart, int i, int j)
        {
            float distance = chart.Distance(i, j);
            // A folded texel keeps its negative distance, so it also counts as dry.
            return !float.IsNaN(distance) && !float.IsNaN(chart.Texel(i, j)) ? distance : -1f;
        }

        /// Whether the chart is listed already; a cell nearer the position takes the entry over.
        private bool Listed(List<SurfaceHit> layers, int chart, int cell, float x, float z)
        {
            for (int k = 0; k < layers.Count; k++)
            {
                SurfaceHit listed = layers[k];
                if (listed.Chart != chart)
                    continue;
                // The entry keeps its sampled height and gradient; only the cell, plan and flags
                // are taken over from the nearer cell.
                if (CentreDistanceSq(cell, x, z) < CentreDistanceSq(listed.Cell, x, z))
                    layers[k] = new SurfaceHit(cell, chart, listed.Slice, listed.Height, listed.Gradient, dominant[cell], flags[cell]);
                return true;
            }
            return false;
        }

        private float CentreDistanceSq(int cell, float x, float z)
        {
            // Cell centres lie at the column index plus half a block.
            float dx = cellI[cell] + 0.5f - x;
            float dz = cellJ[cell] + 0.5f - z;
            return dx * dx + dz * dz;
        }

        private static void Insert(List<SurfaceHit> layers, SurfaceHit hit)
        {
            // Walking back from the end keeps the list ascending, and equal heights land after
            // those already present.
            int at = layers.Count;
            while (at > 0 && layers[at - 1].Height > hit.Height)
                at--;
            layers.Insert(at, hit);
        }
    }
}
