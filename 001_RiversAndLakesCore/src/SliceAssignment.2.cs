using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Decides how the authored lattices share terrain heightmap slices, and cuts the window
    /// into one surface per slice.
    ///
    /// Two charts that share a texel can never occupy the same heightmap slice: the shared
    /// texel is exactly where they meet, so one slice would have to carry two heights there.
    /// Charts that never touch can be interleaved freely.
    ///
    /// Everything here is pure data plus span algorithms with no engine dependency.
    /// </summary>
    public static class SliceAssignment
    {
        /// <summary>
        /// What still counts as a tie when two heights are compared. Natural contour levels sit
        /// many centimetres apart, so half a centimetre only rejects floating point noise.
        /// </summary>
        public const float OrderTolerance = 0.5f;

        /// <summary>
        /// One chart and where the assignment put it.
        /// </summary>
        public sealed class Placed
        {
            /// <summary>
            /// Index into the window's Lattices list, not into the caller's sequence; Build
            /// re-sorts the lattices first.
            /// </summary>
            public int Lattice;
            /// <summary>
            /// Chart id within the lattice, used directly as an index into that lattice's Charts
            /// list.
            /// </summary>
            public int Chart;
            /// <summary>
            /// Set by Colour; it indexes Level, Rest, LatticeOf and Cell.
            /// </summary>
            public int Slice;
            /// <summary>
            /// The first plan id of the owning lattice, so every chart of one lattice carries the
            /// same key.
            /// </summary>
            public Guid ComponentKey;
        }

        /// <summary>
        /// Builds the assignment for a window: every lattice chart that overlaps it, in a slice
        /// where no two of them cross. Charts cross only where they share a texel, so only
        /// those pairs are ordered against each other - a column is never asked to take two
        /// heights at once, and charts that never meet are free to interleave.
        /// </summary>
        public static Window Build(IEnumerable<SurfaceLattice> lattices, int originI, int originJ, int width, int height)
        {
            if (lattices == null) throw new ArgumentNullException("lattices");

            Window window = new Window
            {
                OriginI = originI,
                OriginJ = originJ,
                Width = width,
                Height = height
            };

            List<SurfaceLattice> ordered = new List<SurfaceLattice>();
            foreach (SurfaceLattice lattice in lattices)
            {
                // Nulls, lattices with no plans and repeats of the same lattice are dropped, so
                // Plans[0] below always exists and each lattice is placed once.
                if (lattice != null && lattice.Plans.Count > 0 && !ordered.Contains(lattice)) ordered.Add(lattice);
            }

            // Stable order, so the same work always lands on the same slices.
            ordered.Sort(delegate(SurfaceLattice a, SurfaceLattice b)
            {
                // Two lattices whose first plans share an id compare equal, and List.Sort is not
                // stable, so their relative order is then not fixed.
                return a.Plans[0].PlanId.CompareTo(b.Plans[0].PlanId);
            });
            window.Lattices.AddRange(ordered);

            for (int latticeIndex = 0; latticeIndex < ordered.Count; latticeIndex++)
            {
                foreach (SurfaceLattice.Chart chart in ordered[latticeIndex].Charts)
                {
                    // The chart spans the half-open range [MinI, MinI + Width); a chart that only
                    // touches the window's edge is skipped.
                    if (chart.MinI >= originI + width || chart.MinI + chart.Width <= originI) continue;
                    if (chart.MinJ >= originJ + height || chart.MinJ + chart.Height <= originJ) continue;

                    window.Charts.Add(new Placed
                    {
                        Lattice = latticeIndex,
                        Chart = chart.Id,
                        ComponentKey = ordered[latticeIndex].Plans[0].PlanId
                    });
                }
            }

            // Colour must run before Fill, because Fill writes into the per-slice buffers that
            // Colour allocates.
            Colour(window);
            Fill(window);

            // This is built last so that it reads the final slice of every placed chart.
            window.ChartSlices = new ChartSlices(window);
            return window;
        }

        /// <summary>
        /// The lattice chart a placed entry refers to.
        /// </summary>
        static SurfaceLattice.Chart ChartOf(Window window, Placed placed)
        {
            // The Placed.Chart id is used as a list index, so chart ids are taken to match their
            // positions in Charts.
            return window.Lattices[placed.Lattice].Charts[placed.Chart];
        }

        /// <summary>
        /// Orders every pair of placed charts that share a texel, gives each chart its slice
        /// and allocates the per-slice buffers, all empty.
        /// </summary>
        static void Colour(Window window)
        {
            List<Placed> charts = window.Charts;
            int n = charts.Count;

            List<int>[] below = new List<int>[n];
            List<int>[] conflicts = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                below[i] = new List<int>();
                conflicts[i] = new List<int>();
            }

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    bool shared;
                    // A positive order puts chart i above chart j, a negative one puts it below,
                    // and zero means the two cross or tie.
                    int order = Compare(window, ChartOf(window, charts[i]), ChartOf(window, charts[j]), out shared);
                    // Charts that share no texel get neither an edge nor a conflict, so they are
                    // free to land on the same slice.
                    if (!shared) continue;

                    conflicts[i].Add(j);
                    conflicts[j].Add(i);

                    // below[x] holds the charts that must sit under x; a zero order still records
                    // the conflict but adds no stacking edge.
                    if (order > 0) below[i].Add(j);
                    else if (order < 0) below[j].Add(i);
                }
            }

            // columns is always at least 1, so even a window with no charts gets one slice of
            // buffers.
            int[] colours = Colour(n, below, conflicts, out int columns);

            for (int i = 0; i < n; i++) charts[i].Slice = colours[i];

            int texels = window.Width * window.Height;
            for (int s = 0; s < columns; s++)
            {
                // NaN and -1 mean an empty slot; FreeSlice and CloseGaps rely on these markers.
                window.Level.Add(Filled(texels, float.NaN));
                window.Rest.Add(Filled(texels, float.NaN));
                window.LatticeOf.Add(Filled(texels, -1));
                window.Cell.Add(Filled(texels, -1));
            }
        }

        /// <summary>
        /// Colours an order graph with the fewest slices that stack every chart above everything
        /// beneath it and keep meeting neighbours apart: each is coloured once everything it is
        /// above is placed, in a colour above all of those and different from every neighbour
        /// already coloured.
        /// </summary>
        static int[] Colour(int n, List<int>[] below, List<int>[] conflicts, out int count)
        {
            bool[] done = new bool[n];
            int[] colours = new int[n];
            for (int placed = 0; placed < n; placed++)
            {
                // Take the first unplaced chart whose lower neighbours are all placed; when a
                // cycle leaves none, fall back to the first unplaced one.
                int chosen = -1;
                for (int i = 0; i < n && chosen < 0; i++)
                {
                    if (done[i]) continue;

                    bool ready = true;
                    // The loop does not stop early, so every lower neighbour is checked; chosen is
                    // set at the first ready chart and then ends the scan.
                    foreach (int other in below[i]) ready &= done[other];
                    if (ready) chosen = i;
                }
                if (chosen < 0)
                {
                    // With a cycle in the below edges, some charts are coloured before the charts
                    // that should sit beneath them, so in that case the stacking cannot be
                    // guaranteed.
                    for (int i = 0; i < n && chosen < 0; i++)
                    {
                        if (!done[i]) chosen = i;
                    }
                }

                // Start above the colour everything placed below it settled on, then climb past
                // any placed neighbour that already holds the current colour.
                int ceiling = 0;
                // Lower neighbours that are still unplaced, which can only happen on the cycle
                // fallback, are ignored here.
                foreach (int other in below[chosen]) if (done[other]) ceiling = Math.Max(ceiling, colours[other] + 1);

                int colour = ceiling;
                bool moved = true;
                // The scan restarts after every bump, because the new colour may clash with a
                // neighbour that was already checked. For example, neighbours on 2 and 3 with a
                // ceiling of 2 give colour 4.
                while (moved)
                {
                    moved = false;
                    foreach (int other in conflicts[chosen])
                    {
                        if (done[other] && colours[other] == colour)
                        {
                            colour++;
                            moved = true;
                            break;
                        }
                    }
                }

                colours[chosen] = colour;
                done[chosen] = true;
            }

            count = 1;
            // The count is the highest colour plus one, and it never falls below 1 even when n is
            // 0.
            for (int i = 0; i < n; i++) count = Math.Max(count, colours[i] + 1);
            return colours;
        }

        /// <summary>
        /// Fills the slices: each chart records its texel heights as the rest level of its
        /// slice and writes its live cells' levels. Drape cells that no chart owns then go into
        /// a free slice that suits their height, and finally every texel's levels are made to
        /// rise strictly from one slice to the next.
        /// </summary>
        static void Fill(Window window)
        {
            int w = window.Width;
            int h = window.Height;

            foreach (Placed placed in window.Charts)
            {
                SurfaceLattice lattice = window.Lattices[placed.Lattice];
                SurfaceLattice.Chart chart = lattice.Charts[placed.Chart];
                float[] rest = window.Rest[placed.Slice];

                // The chart's rectangle is clipped to the window, so any k computed from these
                // bounds stays inside the buffers.
                int minI = Math.Max(chart.MinI, window.OriginI);
                int maxI = Math.Min(chart.MinI + chart.Width, window.OriginI + w);
                int minJ = Math.Max(chart.MinJ, window.OriginJ);
                int maxJ = Math.Min(chart.MinJ + chart.Height, window.OriginJ + h);

                for (int cj = minJ; cj < maxJ; cj++)
                for (int ci = minI; ci < maxI; ci++)
                {
                    // A later chart must not take over a texel an earlier one covers.
                    float olx = chart.Texel(ci, cj);
                    if (float.IsNaN(olx)) continue;

                    int k = (cj - window.OriginJ) * w + (ci - window.OriginI);
                    // The first chart in Charts order wins a texel's rest value; a later chart on
                    // the same slice keeps the earlier height.
                    if (!float.IsNaN(rest[k])) continue;

                    rest[k] = olx;
                }

                // Live cells are sampled at their own centre; where the field has no sample the
                // cell's own height is used.
                foreach (int cell in chart.Cells)
                {
                    int ci = lattice.CellI(cell) - window.OriginI;
                    int cj = lattice.CellJ(cell) - window.OriginJ;
                    // Cells that fall outside the window are skipped.
                    if (ci < 0 || cj < 0 || ci >= w || cj >= h) continue;

                    int k = cj * w + ci;
                    float level;
                    float inset;
                    Float2 normal;
                    // When the field yields a sample, its inset replaces the cell's stored height.
                    level = lattice.Field.Sample(chart.Slice, lattice.CellI(cell) + 0.5f, lattice.CellJ(cell) + 0.5f, out inset, out normal)
                        ? inset
                        : lattice.Height(cell);
                    // Levels are written whether or not the slot is already taken, so a later
                    // chart's cell overwrites an earlier one in the same slice and texel.
                    Set(window, placed.Slice, k, level, placed.Lattice, cell);
                }
            }

            // Drape cells no chart owns go into the first slice that is free at that texel and
            // sits between the lower and higher levels already there.
            for (int latticeIndex = 0; latticeIndex < window.Lattices.Count; latticeIndex++)
            {
                SurfaceLattice lattice = window.Lattices[latticeIndex];
                for (int cj = 0; cj < h; cj++)
                for (int ci = 0; ci < w; ci++)
                {
                    lattice.ColumnCells(window.OriginI + ci, window.OriginJ + cj, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                    {
                        // Only cells without a chart are handled here; charted cells were already
                        // written above.
                        if (lattice.ChartOf(cell) >= 0) continue;
                        if ((lattice.Flags(cell) & SurfaceLattice.CellFlags.Drape) == 0) continue;

                        int k = cj * w + ci;
                        int slice = FreeSlice(window, k, lattice.Height(cell));
                        // If no slice fits, the drape cell is dropped at this texel.
                        if (slice < 0) continue;

                        Set(window, slice, k, lattice.Height(cell), latticeIndex, cell);
                    }
                }
            }

            CloseGaps(window);
        }

        /// <summary>
        /// The first window slice a texel carries nothing on, with every filled slice below it
        /// lower and every filled slice above it higher than the level; -1 when there is none.
        /// </summary>
        static int FreeSlice(Window window, int k, float level)
        {
            for (int s = 0; s < window.SliceCount; ++s)
            {
                // Only empty slots are candidates; a filled slot is never overwritten.
                if (!float.IsNaN(window.Level[s][k])) continue;

                bool below = true;
                for (int t = 0; t < window.SliceCount && below; ++t)
                {
                    float other = window.Level[t][k];
                    if (float.IsNaN(other)) continue;

                    // Every filled slice below s must be strictly lower than the level and every
                    // filled slice above must be strictly higher; a tie rejects the slot.
                    below = t < s ? other < level : other > level;
                }
                if (below) return s;
            }
            return -1;
        }

        /// <summary>
        /// Walks every texel's slices from the bottom up and clears any level that does not
        /// lie strictly above the highest one kept below it.
        /// </summary>
        static void CloseGaps(Window window)
        {
            int count = window.Width * window.Height;
            for (int k = 0; k < count; ++k)
            {
                float level = float.NegativeInfinity;
                for (int s = 0; s < window.SliceCount; ++s)
                {
                    float sample = window.Level[s][k];
                    if (float.IsNaN(sample)) continue;

                    // A level equal to the running maximum is cleared too, so levels at a texel
                    // strictly increase upward. For example, 3, 5, 5, 4 keeps 3 and 5 and clears
                    // the last two.
                    if (sample > level) level = sample;
                    else Set(window, s, k, float.NaN, -1, -1);
                }
            }
        }

        static void Set(Window window, int slice, int k, float level, int lattice, int cell)
        {
            window.Level[slice][k] = level;
            window.LatticeOf[slice][k] = lattice;
            window.Cell[slice][k] = cell;
        }

        /// <summary>
        /// Assigns slices to charts from their per-column hits: charts that share a column never
        /// share a slice, and one that is clearly higher at every shared column sits above the
        /// other.
        /// </summary>
        public static int[] Assign(int charts, IEnumerable<Hit> hits, out int slices)
        {
            if (hits == null) throw new ArgumentNullException("hits");

            // Hits, by column.
            SortedDictionary<int, List<Hit>> byColumn = new SortedDictionary<int, List<Hit>>();
            foreach (Hit hit in hits)
            {
                // The chart index must lie in [0, charts), because it indexes the charts-by-charts
                // tables below.
                if (hit.Chart < 0 || hit.Chart >= charts) throw new ArgumentOutOfRangeException("hits");

                List<Hit> column;
                if (!byColumn.TryGetValue(hit.Column, out column))
                {
                    column = new List<Hit>();
                    byColumn.Add(hit.Column, column);
                }
                column.Add(hit);
            }

            // Whose height is more than another's, at every column they share.
            float[,] least = new float[charts, charts];
            float[,] most = new float[charts, charts];
            bool[,] shared = new bool[charts, charts];

            foreach (List<Hit> column in byColumn.Values)
            {
                foreach (Hit a in column)
                {
                    foreach (Hit b in column)
                    {
                        // Each unordered pair is handled once, with the lower index first; hits
                        // from the same chart in one column are skipped.
                        if (a.Chart >= b.Chart) continue;

                        float difference = a.Height - b.Height;
                        // The difference is always taken as lower chart index minus higher chart
                        // index, which matches the a < b indexing that OrderOf uses later.
                        least[a.Chart, b.Chart] = shared[a.Chart, b.Chart]
                            ? Math.Min(least[a.Chart, b.Chart], difference) : difference;
                        most[a.Chart, b.Chart] = shared[a.Chart, b.Chart]
                            ? Math.Max(most[a.Chart, b.Chart], difference) : difference;
                        shared[a.Chart, b.Chart] = true;
                    }
                }
            }

            // Which sits below which, and which charts meet at all. Only pairs that share a
            // column are related; charts that never meet may share a slice.
            List<int>[] below = new List<int>[charts];
            List<int>[] conflicts = new List<int>[charts];
            for (int i = 0; i < charts; i++)
            {
                below[i] = new List<int>();
                conflicts[i] = new List<int>();
            }

            for (int a = 0; a < charts; a++)
            {
                for (int b = a + 1; b < charts; b++)
                {
                    if (!shared[a, b]) continue;
                    Relate(a, b, OrderOf(least[a, b], most[a, b]), below, conflicts);
                }
            }

            // An empty set of hits still gives slices = 1, and every chart is placed on slice 0.
            return Colour(charts, below, conflicts, out slices);
        }

        /// <summary>
        /// Which chart's surface is the lower at every column the two share, when there is one:
        /// positive when the first comes out above the second, negative below. Zero means they
        /// cross or tie within <see cref="OrderTolerance"/>, so no slice order holds for both.
        /// </summary>
        static int OrderOf(float least, float most)
        {
            // For the order to count, it must hold at every shared column with a margin of more
            // than OrderTolerance. A least of 0.6 returns 1; a least of 0.4 returns 0.
            if (least > OrderTolerance) return 1;
            if (most < -OrderTolerance) return -1;
            return 0;
        }

        /// <summary>
        /// Records one overlapping pair: whatever the order, the two may never share a slice. A
        /// clean order additionally goes into the above-below tables.
        /// </summary>
        static void Relate(int a, int b, int order, List<int>[] below, List<int>[] conflicts)
        {
            conflicts[a].Add(b);
            conflicts[b].Add(a);

            if (order > 0) below[a].Add(b);
            else if (order < 0) below[b].Add(a);
        }

        static int Compare(Window window, SurfaceLattice.Chart a, SurfaceLattice.Chart b, out bool shared)
        {
            shared = false;

            // Only the texels both charts actually carry a cell on - a chart whose patch sticks
            // out of the window still overlaps the other one only inside it.
            int minI = Math.Max(Math.Max(a.MinI, b.MinI), window.OriginI);
            int minJ = Math.Max(Math.Max(a.MinJ, b.MinJ), window.OriginJ);
            int maxI = Math.Min(Math.Min(a.MinI + a.Width, b.MinI + b.Width), window.OriginI + window.Width);
            int maxJ = Math.Min(Math.Min(a.MinJ + a.Height, b.MinJ + b.Height), window.OriginJ + window.Height);

            float least = float.PositiveInfinity;
            float most = float.NegativeInfinity;
            for (int j = minJ; j < maxJ; j++)
            {
                for (int i = minI; i < maxI; i++)
                {
                    float ha = a.Texel(i, j), hb = b.Texel(i, j);
                    // A texel counts as shared only when both charts carry a height there.
                    if (float.IsNaN(ha) || float.IsNaN(hb)) continue;

                    shared = true;
                    least = Math.Min(least, ha - hb);
                    most = Math.Max(most, ha - hb);
                }
            }

            // This returns 0 both when nothing is shared and when the charts cross; callers tell
            // the two apart through shared.
            return shared ? OrderOf(least, most) : 0;
        }

        static T[] Filled<T>(int count, T value)
        {
            T[] array = new T[count];
            for (int i = 0; i < count; i++) array[i] = value;
            return array;
        }

        /// <summary>
        /// One window: the charts crossing it, the slice each goes in, and the slices themselves -
        /// the level each column stands at and which lattice cell put it there.
        /// </summary>
        public sealed class Window
        {
            public int OriginI;
            public int OriginJ;
            public int Width;
            public int Height;
            public readonly List<SurfaceLattice> Lattices = new List<SurfaceLattice>();
            public readonly List<Placed> Charts = new List<Placed>();
            /// <summary>
            /// Level, Rest, LatticeOf and Cell each hold one array per slice, of Width * Height
            /// entries, indexed by k = j * Width + i.
            /// </summary>
            public readonly List<float[]> Level = new List<float[]>();
            public readonly List<int[]> LatticeOf = new List<int[]>();
            public readonly List<int[]> Cell = new List<int[]>();
            public readonly List<float[]> Rest = new List<float[]>();

            public int SliceCount { get { return Level.Count; } }

            /// <summary>
            /// The slice each chart was given.
            /// </summary>
            public ChartSlices ChartSlices { get; internal set; }
        }

        /// <summary>
        /// Which slice each chart of each placed lattice was given.
        /// </summary>
        public sealed class ChartSlices
        {
            readonly Dictionary<SurfaceLattice, int[]> byLattice = new Dictionary<SurfaceLattice, int[]>();

            internal ChartSlices(Window window)
            {
                foreach (Placed placed in window.Charts)
                {
                    SurfaceLattice lattice = window.Lattices[placed.Lattice];
                    int[] slices;
                    if (!byLattice.TryGetValue(lattice, out slices))
                    {
                        // A lattice's charts outside the window keep the value -1.
                        slices = Filled(lattice.Charts.Count, -1);
                        byLattice.Add(lattice, slices);
                    }
                    slices[placed.Chart] = placed.Slice;
                }
            }

            /// <summary>
            /// The window slice one lattice chart was given, or -1 when the lattice or chart is
            /// not in the window.
            /// </summary>
            public int SliceOf(SurfaceLattice lattice, int chart)
            {
                int[] slices;
                // A chart index past the lattice's chart count also returns -1 rather than
                // throwing.
                if (lattice == null || chart < 0 || !byLattice.TryGetValue(lattice, out slices) || chart >= slices.Length) return -1;
                return slices[chart];
            }
        }

        /// <summary>
        /// One chart's claim on one texel column of the heightmap, at the given height.
        /// </summary>
        public readonly struct Hit
        {
            public Hit(int column, int chart, float height)
            {
                Column = column;
                Chart = chart;
                Height = height;
            }

            public int Column { get; }
            public int Chart { get; }
            public float Height { get; }
        }
    }
}
