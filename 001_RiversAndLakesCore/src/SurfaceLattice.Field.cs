/*
 * Finds tears (cells of one river reach standing at different levels whose stations lie far apart)
 * and smooths the heights around them. FillTears links each non-drape cell to its nearest-height
 * partner east and north in a private sheet, as BuildLinks does, except that tear pairs link too.
 * Runs of torn cells of one plan and reach seed station windows, which grow into bends. Connected
 * bend cells form regions, and only regions that touch other linked water are kept. SolveFill sets
 * each region cell to the mean of its linked neighbours, and FillGutters solves the empty columns
 * around filled torn cells. BuildAll calls FillTears after MergeColumns and before BuildLinks; the
 * fillRegion, fillGutter and fillGutterDistance arrays it leaves are later read by Related, Filled
 * and GutterValue.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class SurfaceLattice
    {
        /// <summary>
        /// Multiplies the widest half-width of a torn run to widen its station window on both
        /// sides.
        /// </summary>
        public const float FillSpanFactor = 1f;
        /// <summary>
        /// Minimum station margin, applied by InBend on open rivers, between a bend cell and either
        /// end of its reach.
        /// </summary>
        public const float FillEndAnchor = 1f;
        /// <summary>
        /// Iteration cap and convergence tolerance that Harmonic passes to the Laplacian solver.
        /// </summary>
        private const int FillIterations = 200;
        private const double FillTolerance = 1e-06;

        /// <summary>
        /// Per cell, the index of the kept fill region it belongs to, or -1. It is null until
        /// FillTears runs, and Filled and Related check for that.
        /// </summary>
        private int[] fillRegion;
        /// <summary>
        /// Per grid column, the solved gutter height and its flow distance, both NaN where nothing
        /// was solved. They stay null when no tear or no kept region exists, and FillGutterAt tests
        /// for that.
        /// </summary>
        private float[] fillGutter;
        private float[] fillGutterDistance;

        /// Flow distance at a cell: the largest of its members'; drape cells report 0.
        public float Distance(int cell)
        {
            // Drape cells carry no flow distance of their own.
            if ((flags[cell] & CellFlags.Drape) != 0)
                return 0f;
            // Every merged cell holds at least one member, so the negative-infinity seed is always
            // replaced by some member's distance.
            float maxDistance = float.NegativeInfinity;
            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                maxDistance = Math.Max(maxDistance, members[k].Distance);
            return maxDistance;
        }

        /// Cells whose heights the tear fill solved.
        public int FilledCells { get; private set; }

        /// <summary>
        /// False before FillTears has run and for every cell outside a kept region.
        /// </summary>
        public bool Filled(int cell) => fillRegion != null && fillRegion[cell] >= 0;

        /// Finds tears between neighbouring cells, grows the bend around each run of them into
        /// a region bounded by other water, and solves those regions' heights smoothly.
        private void FillTears()
        {
            // Every cell starts outside any region. A return below leaves the array all -1, so
            // Filled and Related treat no cell as filled.
            int n = cellI.Length;
            fillRegion = new int[n];
            for (int c = 0; c < n; c++) fillRegion[c] = -1;

            // Links as BuildLinks makes them, except that tears link too.
            var sheet = new int[n * 4];
            for (int t = 0; t < sheet.Length; t++) sheet[t] = -1;

            var torn = new bool[n];
            var tornPlan = new int[n];
            var tornReach = new int[n];
            bool anyTear = false;
            // Only east and north are searched, because back = direction + 2 is the opposite slot,
            // so each chosen pair is written from both ends.
            for (int cell = 0; cell < n; cell++)
            {
                if ((flags[cell] & CellFlags.Drape) != 0) continue;
                for (int direction = 0; direction <= 1; direction++)
                {
                    ColumnCells(cellI[cell] + StepI[direction], cellJ[cell] + StepJ[direction], out int first, out int count);
                    int back = direction + 2;
                    int best = -1;
                    bool bestTear = false;
                    int bestPlan = -1, bestReach = -1;
                    float bestDz = float.PositiveInfinity;
                    for (int other = first; other < first + count; other++)
                    {
                        // A cell whose back slot is already taken was claimed from this side by an
                        // earlier cell, so each cell keeps at most one link per direction.
                        if ((flags[other] & CellFlags.Drape) != 0 || sheet[other * 4 + back] >= 0)
                            continue;
                        // A pair qualifies when it is a tear or when Related holds for it as
                        // adjacent cells. Tear reports the plan and reach it found.
                        bool tear = Tear(cell, other, out int plan, out int reach);
                        if (!tear && !Related(cell, other, true))
                            continue;
                        // The qualifying cell nearest in height wins, and a tie keeps the lower
                        // cell of the column. For example, at height 10 with candidates at 9.8 and
                        // 12, the link goes to 9.8.
                        float dz = Math.Abs(height[cell] - height[other]);
                        if (dz < bestDz)
                        {
                            bestDz = dz;
                            best = other;
                            bestTear = tear;
                            bestPlan = plan;
                            bestReach = reach;
                        }
                    }
                    if (best < 0)
                        continue;
                    sheet[cell * 4 + direction] = best;
                    sheet[best * 4 + back] = cell;
                    if (!bestTear)
                        continue;
                    // Both ends of a tear are marked torn. A cell torn by several links keeps the
                    // plan and reach of the first one.
                    foreach (int end in new[] { cell, best })
                    {
                        if (torn[end]) continue;
                        torn[end] = true;
                        tornPlan[end] = bestPlan;
                        tornReach[end] = bestReach;
                    }
                    anyTear = true;
                }
            }
            // Without any tear, no region exists and no fill gutter is allocated.
            if (!anyTear) return;

            // Each run of torn cells of one reach spans a station window widened by the
            // widest half-width; the bend is every fillable cell linked into that window.
            var unknown = new bool[n];
            // At most one bend cell per grid column across all bends, so a bend never stacks two
            // of its unknowns in one column.
            var columnTaken = new bool[columnFirst.Length];
            var grouped = new bool[n];
            var group = new List<int>();
            var bend = new List<int>();
            for (int seed = 0; seed < n; seed++)
            {
                // Each unvisited torn cell seeds a group: the torn cells of the same plan and
                // reach that it reaches over sheet links.
                if (!torn[seed] || grouped[seed]) continue;
                int plan = tornPlan[seed], reach = tornReach[seed];
                group.Clear();
                group.Add(seed);
                grouped[seed] = true;
                for (int g = 0; g < group.Count; g++)
                    for (int direction = 0; direction <= 3; direction++)
                    {
                        int next = sheet[group[g] * 4 + direction];
                        if (next >= 0 && torn[next] && !grouped[next] && tornPlan[next] == plan && tornReach[next] == reach)
                        {
                            grouped[next] = true;
                            group.Add(next);
                        }
                    }

                SurfaceContribution river = contributions[plan];
                // Offsets are measured from the seed's station. On a closed river, Offset wraps
                // them into half a loop length either way.
                float origin = StationOf(seed, plan, reach);
                float lo = float.PositiveInfinity, hi = float.NegativeInfinity, halfWidth = 0f;
                foreach (int cell in group)
                {
                    float station = StationOf(cell, plan, reach);
                    float offset = Offset(river, station, origin);
                    lo = Math.Min(lo, offset);
                    hi = Math.Max(hi, offset);
                    halfWidth = Math.Max(halfWidth, river.HalfWidthAt(station));
                }
                // For example, group offsets spanning -2 to 3 with a widest half-width of 4 and
                // FillSpanFactor 1 give a window of [-6, 7].
                lo -= FillSpanFactor * halfWidth;
                hi += FillSpanFactor * halfWidth;

                bend.Clear();
                foreach (int cell in group)
                {
                    // Group cells enter through InBend, which needs a fillable cell with a
                    // footprint on this reach, inside the window and in a free column.
                    if (!InBend(cell, plan, reach, origin, lo, hi, unknown, columnTaken)) continue;
                    unknown[cell] = true;
                    columnTaken[ColumnIndex(cellI[cell], cellJ[cell])] = true;
                    bend.Add(cell);
                }
                // Breadth-first growth over sheet links, through any cell InBend accepts, whether
                // torn or not.
                for (int b = 0; b < bend.Count; b++)
                    for (int direction = 0; direction <= 3; direction++)
                    {
                        int next = sheet[bend[b] * 4 + direction];
                        if (next < 0 || !InBend(next, plan, reach, origin, lo, hi, unknown, columnTaken)) continue;
                        unknown[next] = true;
                        columnTaken[ColumnIndex(cellI[next], cellJ[next])] = true;
                        bend.Add(next);
                    }
            }

            // A region must touch water it does not fill; one that does not is dropped.
            var region = new List<int>();
            // Regions are connected components of unknown cells over sheet links, numbered from 0
            // in order of their lowest cell.
            int regions = 0;
            for (int start = 0; start < n; start++)
            {
                if (!unknown[start] || fillRegion[start] >= 0) continue;
                region.Clear();
                region.Add(start);
                fillRegion[start] = regions;
                bool bounded = false;
                for (int r = 0; r < region.Count; r++)
                {
                    int cell = region[r];
                    for (int direction = 0; direction <= 3; direction++)
                    {
                        int next = sheet[cell * 4 + direction];
                        if (next < 0) continue;
                        // A linked neighbour outside the unknowns is water the region does not
                        // fill, so the region is bounded by it.
                        if (!unknown[next])
                            bounded = true;
                        else if (fillRegion[next] < 0)
                        {
                            fillRegion[next] = regions;
                            region.Add(next);
                        }
                    }
                }
                // A dropped region reverts its cells, and its number is reused by the next region
                // found.
                if (bounded)
                    regions++;
                else
                    foreach (int cell in region)
                    {
                        unknown[cell] = false;
                        fillRegion[cell] = -1;
                    }
            }
            // With no kept region, neither solve runs and fillGutter stays null.
            if (regions == 0) return;

            // SolveFill runs first because FillGutters seeds from, and solves against, the heights
            // it writes.
            SolveFill(unknown, sheet);
            FillGutters(torn);
        }

        /// Each unknown cell's height becomes the mean of its linked neighbours'.
        private void SolveFill(bool[] unknown, int[] sheet)
        {
            int n = cellI.Length;
            // Maps each cell to its unknown row, or to -1 for cells whose height stays fixed.
            var index = new int[n];
            var cells = new List<int>();
            for (int k = 0; k < n; k++)
            {
                index[k] = -1;
                if (unknown[k])
                {
                    index[k] = cells.Count;
                    cells.Add(k);
                }
            }

            // Each row's diagonal counts its links. Linked known cells add their heights to the
            // right-hand side, and each unknown-unknown pair is recorded once, lower row first,
            // packed into a long. With off-diagonals of -1 the row reads deg * x = sum of
            // neighbours. For example, four links, two known at 10 and 12, give 4x = 22 + xa + xb.
            int count = cells.Count;
            var edges = new List<long>();
            var coordX = new int[count];
            var coordY = new int[count];
            var diag = new double[count];
            var rhs = new double[count];
            var solution = new double[count];
            for (int u = 0; u < count; u++)
            {
                int cell = cells[u];
                // Solver coordinates are relative to the grid's corner.
                coordX[u] = cellI[cell] - MinI;
                coordY[u] = cellJ[cell] - MinJ;
                // The current heights are the starting guess.
                solution[u] = height[cell];
                for (int direction = 0; direction <= 3; direction++)
                {
                    int next = sheet[cell * 4 + direction];
                    if (next < 0) continue;
                    diag[u]++;
                    if (!unknown[next])
                        rhs[u] += height[next];
                    else if (index[next] > u)
                        edges.Add(((long)u << 32) | (uint)index[next]);
                }
            }

            Harmonic(edges, coordX, coordY, diag, rhs, solution);
            for (int u = 0; u < count; u++)
                height[cells[u]] = (float)solution[u];
            // Counts every cell of every kept region.
            FilledCells = count;
        }

        /// Heights for the gutter columns around torn filled cells that carry no cell of the
        /// same reach, solved smoothly against the reach's cells beside them.
        private void FillGutters(bool[] seeds)
        {
            // NaN marks columns with no fill gutter value.
            fillGutter = new float[columnFirst.Length];
            fillGutterDistance = new float[columnFirst.Length];
            for (int k = 0; k < fillGutter.Length; k++)
            {
                fillGutter[k] = float.NaN;
                fillGutterDistance[k] = float.NaN;
            }

            var index = new int[columnFirst.Length];
            for (int k = 0; k < index.Length; k++) index[k] = -1;
            var columns = new List<int>();
            var origins = new List<int>();
            // Around each torn cell that ended up filled, every column in the surrounding 5 by 5
            // window holding no non-drape cell that shares a reach with it becomes an unknown. The
            // first torn cell to claim a column is its origin.
            for (int cell = 0; cell < cellI.Length; cell++)
            {
                if (!seeds[cell] || !Filled(cell)) continue;
                for (int dj = -GutterCells; dj <= GutterCells; dj++)
                    for (int di = -GutterCells; di <= GutterCells; di++)
                    {
                        int col = ColumnIndex(cellI[cell] + di, cellJ[cell] + dj);
                        if (col >= 0 && index[col] < 0 && ReachCellAt(cellI[cell] + di, cellJ[cell] + dj, cell) < 0)
                        {
                            index[col] = columns.Count;
                            columns.Add(col);
                            origins.Add(cell);
                        }
                    }
            }

            int count = columns.Count;
            if (count == 0) return;

            var edges = new List<long>();
            var coordX = new int[count];
            var coordY = new int[count];
            var diag = new double[count];
            var rhs = new double[count];
            var solution = new double[count];
            for (int u = 0; u < count; u++)
            {
                // Decodes the row-major column index back into lattice coordinates.
                int i = MinI + columns[u] % GridWidth;
                int j = MinJ + columns[u] / GridWidth;
                coordX[u] = i - MinI;
                coordY[u] = j - MinJ;
                // Starts from the origin's height.
                solution[u] = height[origins[u]];
                for (int direction = 0; direction <= 3; direction++)
                {
                    // Neighbour columns that are also unknown give edges. Otherwise the cell there
                    // that shares the origin's reach, nearest the origin's height, adds a fixed
                    // height. Columns with neither add nothing.
                    int next = ColumnIndex(i + StepI[direction], j + StepJ[direction]);
                    if (next < 0) continue;
                    if (index[next] >= 0)
                    {
                        diag[u]++;
                        if (index[next] > u)
                            edges.Add(((long)u << 32) | (uint)index[next]);
                    }
                    else
                    {
                        int cell = ReachCellAt(i + StepI[direction], j + StepJ[direction], origins[u]);
                        if (cell >= 0)
                        {
                            diag[u]++;
                            rhs[u] += height[cell];
                        }
                    }
                }
            }

            // A column touching nothing keeps its origin's height.
            for (int u = 0; u < count; u++)
                if (diag[u] == 0d)
                {
                    diag[u] = 1d;
                    rhs[u] = solution[u];
                }

            Harmonic(edges, coordX, coordY, diag, rhs, solution);
            for (int u = 0; u < count; u++)
            {
                fillGutter[columns[u]] = (float)solution[u];
                // The distance is the largest covered distance the origin's reaches give at the
                // column.
                fillGutterDistance[columns[u]] = UnionDistance(columns[u], origins[u]);
            }
        }

        /// The largest flow distance at a column over the footprints of every nearby cell
        /// sharing a reach with the origin; -1 without one.
        private float UnionDistance(int col, int origin)
        {
            // Same row-major decoding as in FillGutters.
            int ci = MinI + col % GridWidth;
            int cj = MinJ + col / GridWidth;
            float distance = float.NegativeInfinity;
            for (int dj = -GutterCells; dj <= GutterCells; dj++)
                for (int di = -GutterCells; di <= GutterCells; di++)
                {
                    ColumnCells(ci + di, cj + dj, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                    {
                        if ((flags[cell] & CellFlags.Drape) != 0 || !SharesReach(origin, cell)) continue;
                        for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                        {
                            CellMember member = members[k];
                            if (!member.Footprint) continue;
                            // Each footprint member's contribution is evaluated at the column
                            // centre, and only the covered distance is kept.
                            contributions[member.Plan].Evaluate(ci + 0.5f, cj + 0.5f, member.Reach, member.Station,
                                out _, out _, out float covered);
                            distance = Math.Max(distance, covered);
                        }
                    }
                }
            // For example, no related footprint in the window gives -1.
            return float.IsNegativeInfinity(distance) ? -1f : distance;
        }

        private float FillGutterAt(int i, int j, out float distance)
        {
            int col = ColumnIndex(i, j);
            // NaN for off-grid columns, when no fill gutter was solved, and for columns the solve
            // did not cover.
            bool none = col < 0 || fillGutter == null;
            distance = none ? float.NaN : fillGutterDistance[col];
            return none ? float.NaN : fillGutter[col];
        }

        /// The cell in column (i, j) sharing a reach with the origin nearest its height; -1 for none.
        private int ReachCellAt(int i, int j, int origin)
        {
            // Cells of a column are stored bottom-up, so a height tie keeps the lower cell.
            ColumnCells(i, j, out int first, out int count);
            int best = -1;
            float bestDz = float.PositiveInfinity;
            for (int cell = first; cell < first + count; cell++)
            {
                if ((flags[cell] & CellFlags.Drape) != 0 || !SharesReach(origin, cell)) continue;
                float dz = Math.Abs(height[cell] - height[origin]);
                if (dz < bestDz)
                {
                    bestDz = dz;
                    best = cell;
                }
            }
            return best;
        }

        private bool SharesReach(int cell, int other)
        {
            // Only footprint members count. True when some pair has the same plan and reach;
            // non-footprint members never match.
            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
            {
                if (!members[k].Footprint) continue;
                for (int l = memberStart[other]; l < memberStart[other] + memberCount[other]; l++)
                    if (members[l].Footprint && members[l].Plan == members[k].Plan && members[l].Reach == members[k].Reach)
                        return true;
            }
            return false;
        }

        /// Solves the graph Laplacian system with the given diagonal and right-hand side,
        /// starting from and writing into x.
        private static void Harmonic(List<long> edges, int[] coordX, int[] coordY, double[] diag, double[] b, double[] x)
        {
            // Packed edges hold the lower row in the high 32 bits, so sorting the longs orders the
            // edges by from and then by to.
            long[] sorted = edges.ToArray();
            Array.Sort(sorted);
            var from = new int[sorted.Length];
            var to = new int[sorted.Length];
            for (int k = 0; k < sorted.Length; k++)
            {
                from[k] = (int)(sorted[k] >> 32);
                to[k] = (int)(sorted[k] & 0xFFFFFFFFL);
            }

            // The diagonal is copied into the solver, every off-diagonal is set to -1, and
            // CoefficientsChanged is called before Solve. Solve writes its result into x, and the
            // returned residual is discarded.
            var solver = new GraphLaplacianSolver(x.Length, from, to, coordX, coordY, null);
            Array.Copy(diag, solver.Diagonal, x.Length);
            double[] offDiagonal = solver.OffDiagonal;
            for (int k = 0; k < offDiagonal.Length; k++)
                offDiagonal[k] = -1d;
            solver.CoefficientsChanged();
            solver.Solve(b, x, FillTolerance, FillIterations, out double residual);
        }
    }
}
