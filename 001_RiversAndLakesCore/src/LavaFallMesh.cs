/*
 * Rebuilds a lava sheet's mesh in place through Prepare. It refines the body and apron grids by
 * bilinear subdivision, writes per-column pattern times into uv3.W, and appends spill-strand
 * ribbons down the two side edges as veil triangles. It then either splices a volume's head over
 * the first LayerVertexCount vertices, after raising the apron mound, or rebuilds uv4 to mark
 * those vertices. The order matters: Refine rewrites every vertex list and clears the veil
 * indices, strands read the refined rows and their pattern times, and Splice comes last because it
 * shifts the veil and apron indices the earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core.Waves;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The lava sheet's own, finer geometry: the sheet is refined, its pattern
    /// times are laid down, and spill strands are added down both edges. Where a
    /// volume can be built, its head replaces the sheet's layer vertices.
    /// </summary>
    public static class LavaFallMesh
    {
        /// <summary>The longest span a sheet leaves unrefined.</summary>
        public const float MaxSpacing = 0.22f;

        /// <summary>Never more than 4x along the body or across it.</summary>
        public const int MaxFactor = 4;

        /// <summary>The vertex ceiling the refined body keeps under.</summary>
        public const int MaxSheetVertices = 40000;

        public const float PatternSpeed = 3f;

        /// <summary>The layer the spill strands are written with.</summary>
        public const float StrandLayer = 3f;

        /// <summary>
        /// Caps the per-side strand count; the random draw in AddStrands already yields 1 to 3, so
        /// this holds that range.
        /// </summary>
        public const int MaxStrandsPerSide = 3;

        /// <summary>
        /// Base half-width of a strand; AddStrands scales it by 0.6 up to just under 1.4, giving
        /// radii from 0.045 to just under 0.105.
        /// </summary>
        public const float StrandHalfWidth = 0.075f;

        /// <summary>The rows over which a strand eases out to its full offset.</summary>
        public const int StrandPeelRows = 8;

        /// <summary>
        /// A run with fewer kept points than this adds no strand.
        /// </summary>
        private const int MinStrandPoints = 4;

        /// <summary>
        /// Share of the landing thickness the apron mound is raised to; AddStrands also uses it to
        /// spread strand starts.
        /// </summary>
        public const float MoundShare = 0.6f;

        /// <summary>
        /// Upper limit on the mound height; also used as a width weight in AddStrands and as the
        /// falling-span length in Swell.
        /// </summary>
        public const float MaxMound = 0.8f;

        /// <summary>
        /// Refines the sheet, lays its pattern times and adds the strands. A
        /// volume with pieces raises the landing mound and is spliced in; without
        /// one the layer vertices are marked in uv4 and the rest left zero.
        /// </summary>
        public static void Prepare(FallSheet.Result sheet, FallGround ground, float discharge = float.NaN)
        {
            // Needs at least a 2x2 body and enough positions to cover the layer vertices; anything
            // less leaves the sheet untouched.
            if (sheet == null || sheet.Rows < 2 || sheet.Columns < 2 ||
                sheet.Positions.Count < sheet.LayerVertexCount)
            {
                return;
            }
            // Refine rewrites all vertex data and clears the veil indices, so it comes first;
            // PatternTimes then overwrites uv3.W on the refined rows.
            Refine(sheet);
            PatternTimes(sheet);
            // The volume is built from the already refined sheet; AddStrands reads its edge arrays
            // by refined row.
            LavaFallVolume.Volume volume = LavaFallVolume.Build(sheet, ground, discharge);
            bool hasVolume = volume.Pieces > 0;
            // Strands are appended before Splice, so Splice's index shift also moves their veil
            // indices.
            AddStrands(sheet, ground, hasVolume ? volume : null);
            if (hasVolume)
            {
                // RaiseMound reads ApronStart before Splice moves it, while positions are still in
                // their refined order.
                RaiseMound(sheet, volume.LandingThickness);
                Splice(sheet, volume);
                return;
            }
            // Without a volume, uv4 is rebuilt with one entry per vertex: the first
            // LayerVertexCount vertices get a fixed marker value, and all others, strand vertices
            // included, get zero.
            sheet.Uv4.Clear();
            for (int k = 0; k < sheet.Positions.Count; k++)
            {
                sheet.Uv4.Add(k < sheet.LayerVertexCount
                    ? new Float4(1f, 0f, 0f, 0.3f)
                    : new Float4(0f, 0f, 0f, 0f));
            }
        }

        /// <summary>
        /// Stretches the apron upward so its top stands the landing's mound above
        /// the drop, scaling the normals to match. Nothing changes when the apron
        /// already stands that high or is flat.
        /// </summary>
        public static void RaiseMound(FallSheet.Result sheet, float landingThickness)
        {
            int start = sheet.ApronStart;
            int count = sheet.ApronRows * sheet.ApronColumns;
            // Skips when the apron is empty or its range falls outside the position list.
            if (count <= 0 || start < 0 || start + count > sheet.Positions.Count)
            {
                return;
            }
            float low = float.PositiveInfinity;
            float high = float.NegativeInfinity;
            for (int k = start; k < start + count; k++)
            {
                low = Math.Min(low, sheet.Positions[k].Y);
                high = Math.Max(high, sheet.Positions[k].Y);
            }
            // The drop height is read from uv1.W of the apron's first vertex.
            float drop = sheet.Uv1[start].W;
            float current = high - drop;
            // Example: landing thickness 1 gives min(0.6, 0.8) = 0.6; a thickness of 2 is capped
            // at 0.8.
            float wanted = Math.Min(MoundShare * landingThickness, MaxMound);
            float span = high - low;
            // The negated comparisons also bail out on NaN heights or thickness; a span at or
            // under 0.001 would make the scale blow up.
            if (!(wanted > current) || !(span > 0.001f))
            {
                return;
            }
            // Scaling about low maps high to drop + wanted, since low + span * scale = drop +
            // wanted. Example: low 0, high 0.2, drop 0 and wanted 0.6 give scale 3, so the top
            // moves from 0.2 to 0.6 while the bottom stays.
            float scale = (wanted + (drop - low)) / span;
            for (int k = start; k < start + count; k++)
            {
                Float3 p = sheet.Positions[k];
                sheet.Positions[k] = new Float3(p.X, low + (p.Y - low) * scale, p.Z);
                Float3 n = sheet.Normals[k];
                // Stretching a height field by scale steepens its slopes by scale, so the normal's
                // X and Z are scaled relative to Y and renormalised; normals with Y at or under
                // 0.001 are left as they were.
                if (n.Y > 0.001f)
                {
                    sheet.Normals[k] = new Float3(n.X * scale / n.Y, 1f, n.Z * scale / n.Y).Normalized();
                }
            }
        }

        /// <summary>
        /// Replaces the sheet's layer vertices with the volume's and shifts the
        /// apron and veil indices past the new head.
        /// </summary>
        private static void Splice(FallSheet.Result sheet, LavaFallVolume.Volume volume)
        {
            int replaced = sheet.LayerVertexCount;
            // Example: a 500-vertex head replacing 300 layer vertices gives shift 200, added to
            // every apron and veil index because those vertices now sit 200 places later.
            int shift = volume.Positions.Count - replaced;
            // Each vertex list keeps its tail from index replaced onward and takes the volume's
            // list as its new head, so the lists stay the same length as long as the volume's
            // lists match each other.
            SpliceList(sheet.Positions, volume.Positions, replaced);
            SpliceList(sheet.Normals, volume.Normals, replaced);
            SpliceList(sheet.Tangents, volume.Tangents, replaced);
            SpliceList(sheet.Uv0, volume.Uv0, replaced);
            SpliceList(sheet.Uv1, volume.Uv1, replaced);
            SpliceList(sheet.Uv2, volume.Uv2, replaced);
            SpliceList(sheet.Uv3, volume.Uv3, replaced);
            // uv4 is rebuilt from the volume's entries and padded with zeros up to the full vertex
            // count, which covers the apron and strand vertices.
            sheet.Uv4.Clear();
            sheet.Uv4.AddRange(volume.Uv4);
            while (sheet.Uv4.Count < sheet.Positions.Count)
            {
                sheet.Uv4.Add(new Float4(0f, 0f, 0f, 0f));
            }
            for (int k = 0; k < sheet.ApronIndices.Count; k++)
            {
                sheet.ApronIndices[k] += shift;
            }
            for (int k = 0; k < sheet.VeilIndices.Count; k++)
            {
                sheet.VeilIndices[k] += shift;
            }
            // Core indices are replaced outright with the volume's, unshifted.
            Replace(sheet.CoreIndices, volume.Indices);
            sheet.ApronStart += shift;
        }

        /// <summary>
        /// Keeps target from index replaced onward and puts head in front of it; GetRange throws if
        /// replaced exceeds target.Count.
        /// </summary>
        private static void SpliceList<T>(List<T> target, List<T> head, int replaced)
        {
            List<T> tail = target.GetRange(replaced, target.Count - replaced);
            target.Clear();
            target.AddRange(head);
            target.AddRange(tail);
        }

        /// <summary>
        /// The pattern time in uv3.W: the row's uv0.Y above the lip, zero at the
        /// lip, and below it the arc length down each column over the mean uv1.X
        /// speed of each span, clamped. Must run after <c>Refine</c>.
        /// </summary>
        public static void PatternTimes(FallSheet.Result sheet)
        {
            int rows = sheet.Rows;
            int columns = sheet.Columns;
            // LipRow is clamped into the row range, so a negative lip becomes row 0.
            int lip = Math.Max(0, Math.Min(sheet.LipRow, rows - 1));
            for (int c = 0; c < columns; c++)
            {
                // Time restarts at zero for each column.
                float time = 0f;
                for (int r = 0; r < rows; r++)
                {
                    int k = r * columns + c;
                    if (r <= lip)
                    {
                        // Rows above the lip take their own uv0.Y as their time; the lip row sets
                        // the time to zero, so accumulation starts from there.
                        time = r == lip ? 0f : sheet.Uv0[k].Y;
                    }
                    else
                    {
                        // k - columns is the same column one row earlier.
                        int below = k - columns;
                        float span = Float3.Distance(sheet.Positions[below], sheet.Positions[k]);
                        float gain = 0.5f * (sheet.Uv1[below].X + sheet.Uv1[k].X);
                        // The mean speed is clamped to [0.05, 3] so a near-stalled span cannot
                        // blow the time up. Example: span 0.2 with speeds 1 and 3 gives gain 2 and
                        // adds 0.1.
                        gain = gain < 0.05f ? 0.05f :
                               gain > 3f ? 3f : gain;
                        time += span / gain;
                    }
                    // Only W changes; uv3's X, Y and Z are kept.
                    Float4 u = sheet.Uv3[k];
                    sheet.Uv3[k] = new Float4(u.X, u.Y, u.Z, time);
                }
            }
        }

        /// <summary>The refinement factors along and across the body, from its
        /// longest spans, shrunk - the larger first - until the refined body keeps
        /// under the vertex ceiling.</summary>
        public static void Factors(FallSheet.Result sheet, out int along, out int across)
        {
            int rows = sheet.Rows;
            int columns = sheet.Columns;
            float longestRow = 0f;
            float longestColumn = 0f;
            // Rows step along the body and columns across it: longestRow is the largest gap
            // between vertically adjacent vertices, and longestColumn the largest between
            // horizontally adjacent ones.
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    Float3 k = sheet.Positions[r * columns + c];
                    if (r + 1 < rows)
                    {
                        longestRow = Math.Max(longestRow,
                            Float3.Distance(k, sheet.Positions[(r + 1) * columns + c]));
                    }
                    if (c + 1 < columns)
                    {
                        longestColumn = Math.Max(longestColumn,
                            Float3.Distance(k, sheet.Positions[r * columns + c + 1]));
                    }
                }
            }
            along = FactorOf(longestRow);
            across = FactorOf(longestColumn);
            // Shrinks the larger factor, along on a tie, until the refined count fits. Example: 51
            // rows and 101 columns at 3 and 3 need 151 * 301 = 45451 vertices, so along drops to 2
            // and 101 * 301 = 30401 fits. Once both reach 1 the loop ends, even if the count is
            // still above the ceiling.
            while (along > 1 || across > 1)
            {
                int total = (sheet.Rows - 1) * along + 1;
                total *= (sheet.Columns - 1) * across + 1;
                if (total <= MaxSheetVertices)
                {
                    break;
                }
                if (along >= across)
                {
                    along -= 1;
                }
                else
                {
                    across -= 1;
                }
            }
        }

        /// <summary>
        /// Returns the subdivisions needed so no span exceeds MaxSpacing, capped at MaxFactor;
        /// spans at or under MaxSpacing, and NaN, give 1. Example: 0.5 / 0.22 = 2.27, which rounds
        /// up to 3.
        /// </summary>
        static int FactorOf(float longest)
        {
            if (!(longest > MaxSpacing))
            {
                return 1;
            }
            int factor = (int)Math.Ceiling(longest / MaxSpacing);
            if (factor < 1)
            {
                return 1;
            }
            return factor < MaxFactor ? factor : MaxFactor;
        }

        /// <summary>
        /// Every corner keeps its own values; every new vertex is the bilinear
        /// interpolation of its four corners. Only cells the core indices cover are
        /// triangulated in the body; the apron is triangulated whole.
        /// </summary>
        public static void Refine(FallSheet.Result sheet)
        {
            int rows = sheet.Rows;
            int columns = sheet.Columns;
            int fr;
            int fc;
            Factors(sheet, out fr, out fc);
            // Marks the coarse cells that carry core triangles. Each six-index group is read as
            // one quad whose first index is its top-left corner, the layout Quad writes; the
            // cell's row and column come from that index.
            bool[] alive = new bool[(rows - 1) * (columns - 1)];
            for (int t = 0; t + 5 < sheet.CoreIndices.Count; t += 6)
            {
                int first = sheet.CoreIndices[t];
                int cell = first / columns;
                int column = first % columns;
                // Groups whose first index lies on the last row or column name no cell and are
                // skipped.
                if (cell < rows - 1 && column < columns - 1)
                {
                    alive[cell * (columns - 1) + column] = true;
                }
            }
            int fullRows = (rows - 1) * fr + 1;
            int fullColumns = (columns - 1) * fc + 1;
            // The apron is refined only when it is at least 2x2 and lies wholly inside the
            // position list; otherwise it is left out of the refined lists.
            bool apronPresent = sheet.ApronRows >= 2 && sheet.ApronColumns >= 2 &&
                                sheet.ApronStart >= 0 &&
                                sheet.ApronStart + sheet.ApronRows * sheet.ApronColumns <= sheet.Positions.Count;
            int ar = apronPresent ? sheet.ApronRows : 0;
            int ac = apronPresent ? sheet.ApronColumns : 0;
            int afr = 1;
            int afc = 1;
            if (apronPresent)
            {
                float longestRow = 0f;
                float longestColumn = 0f;
                for (int r = 0; r < ar; r++)
                {
                    for (int c = 0; c < ac; c++)
                    {
                        Float3 k = sheet.Positions[sheet.ApronStart + r * ac + c];
                        if (r + 1 < ar)
                        {
                            longestRow = Math.Max(longestRow,
                                Float3.Distance(k, sheet.Positions[sheet.ApronStart + (r + 1) * ac + c]));
                        }
                        if (c + 1 < ac)
                        {
                            longestColumn = Math.Max(longestColumn,
                                Float3.Distance(k, sheet.Positions[sheet.ApronStart + r * ac + c + 1]));
                        }
                    }
                }
                // Apron factors come straight from FactorOf and are not bound by MaxSheetVertices.
                afr = FactorOf(longestRow);
                afc = FactorOf(longestColumn);
            }
            int fullApronRows = apronPresent ? (ar - 1) * afr + 1 : 0;
            int fullApronColumns = apronPresent ? (ac - 1) * afc + 1 : 0;
            int fullBody = fullRows * fullColumns;
            int fullCount = fullBody + fullApronRows * fullApronColumns;
            List<Float3> positions = new List<Float3>(fullCount);
            List<Float3> normals = new List<Float3>(fullCount);
            List<Float4> tangents = new List<Float4>(fullCount);
            List<Float4> uv0 = new List<Float4>(fullCount);
            List<Float4> uv1 = new List<Float4>(fullCount);
            List<Float4> uv2 = new List<Float4>(fullCount);
            List<Float4> uv3 = new List<Float4>(fullCount);
            // The body grid is written first and the apron after it, so the refined apron starts
            // at fullBody.
            Grid(sheet, 0, rows, columns, fr, fc, positions, normals, tangents, uv0, uv1, uv2, uv3);
            if (apronPresent)
            {
                Grid(sheet, sheet.ApronStart, ar, ac, afr, afc,
                     positions, normals, tangents, uv0, uv1, uv2, uv3);
            }
            List<int> core = new List<int>();
            for (int r = 0; r < fullRows - 1; r++)
            {
                for (int c = 0; c < fullColumns - 1; c++)
                {
                    // Each refined cell maps back to its coarse cell by integer division. Example:
                    // with fr 2, refined rows 2 and 3 both belong to coarse row 1.
                    if (!alive[(r / fr) * (columns - 1) + (c / fc)])
                    {
                        continue;
                    }
                    Quad(core, r * fullColumns + c, fullColumns);
                }
            }
            int apronBase = fullBody;
            List<int> apron = new List<int>();
            // The apron is triangulated whole, but only if it had triangles before refining.
            if (apronPresent && sheet.ApronIndices.Count > 0)
            {
                for (int r = 0; r < fullApronRows - 1; r++)
                {
                    for (int c = 0; c < fullApronColumns - 1; c++)
                    {
                        Quad(apron, apronBase + r * fullApronColumns + c, fullApronColumns);
                    }
                }
            }
            List<Float3> centres = new List<Float3>(fullRows);
            List<float> times = new List<float>(fullRows);
            List<float> drops = new List<float>(fullRows);
            List<Float3> rowNormals = new List<Float3>(fullRows);
            // Degenerate sets size-match nothing, so the original arrays stand.
            bool releaseDone = sheet.RowCentres.Count == rows && sheet.RowTimes.Count == rows &&
                               sheet.RowDrops.Count == rows && sheet.RowNormals.Count == rows;
            if (releaseDone)
            {
                // Each refined row blends its two coarse rows by the Split fraction, and the
                // blended normal is renormalised.
                for (int r = 0; r < fullRows; r++)
                {
                    int a;
                    float ta;
                    Split(r, fr, rows, out a, out ta);
                    int row = Math.Min(a + 1, rows - 1);
                    centres.Add(Float3.Lerp(sheet.RowCentres[a], sheet.RowCentres[row], ta));
                    times.Add(Lerp(sheet.RowTimes[a], sheet.RowTimes[row], ta));
                    drops.Add(Lerp(sheet.RowDrops[a], sheet.RowDrops[row], ta));
                    rowNormals.Add(Float3.Lerp(sheet.RowNormals[a], sheet.RowNormals[row], ta).Normalized());
                }
            }
            // Column landings are interpolated across the added columns; a NaN end
            // leaves the new landing NaN.
            Float3[] edges = null;
            if (sheet.ColumnLandings != null && sheet.ColumnLandings.Length == columns)
            {
                edges = new Float3[fullColumns];
                for (int c = 0; c < fullColumns; c++)
                {
                    int a;
                    float ta;
                    Split(c, fc, columns, out a, out ta);
                    int column = Math.Min(a + 1, columns - 1);
                    Float3 from = sheet.ColumnLandings[a];
                    Float3 to = sheet.ColumnLandings[column];
                    edges[c] = !float.IsNaN(from.X) && !float.IsNaN(to.X)
                        ? Float3.Lerp(from, to, ta)
                        : new Float3(float.NaN, float.NaN, float.NaN);
                }
            }
            Replace(sheet.Positions, positions);
            Replace(sheet.Normals, normals);
            Replace(sheet.Tangents, tangents);
            Replace(sheet.Uv0, uv0);
            Replace(sheet.Uv1, uv1);
            Replace(sheet.Uv2, uv2);
            Replace(sheet.Uv3, uv3);
            Replace(sheet.CoreIndices, core);
            // No spill strand means no veil indices to hold.
            sheet.VeilIndices.Clear();
            Replace(sheet.ApronIndices, apron);
            if (releaseDone)
            {
                Replace(sheet.RowCentres, centres);
                Replace(sheet.RowTimes, times);
                Replace(sheet.RowDrops, drops);
                Replace(sheet.RowNormals, rowNormals);
            }
            if (edges != null)
            {
                sheet.ColumnLandings = edges;
            }
            sheet.Rows = fullRows;
            sheet.Columns = fullColumns;
            // Coarse row r becomes refined row r * fr. Example: LipRow 5 with fr 3 becomes 15.
            sheet.LipRow *= fr;
            sheet.BrinkEndRow *= fr;
            // ApronStart, ApronRows and ApronColumns now describe the refined apron, or zero rows
            // and columns when none was kept.
            sheet.ApronStart = fullBody;
            sheet.ApronRows = fullApronRows;
            sheet.ApronColumns = fullApronColumns;
        }

        /// <summary>
        /// Appends a refined grid of (rows - 1) * fr + 1 by (columns - 1) * fc + 1 vertices, read
        /// from the block at start, row by row to the output lists.
        /// </summary>
        private static void Grid(FallSheet.Result s, int start, int rows, int columns, int fr, int fc,
                                 List<Float3> positions, List<Float3> normals, List<Float4> tangents,
                                 List<Float4> uv0, List<Float4> uv1, List<Float4> uv2, List<Float4> uv3)
        {
            int outRows = (rows - 1) * fr + 1;
            int outColumns = (columns - 1) * fc + 1;
            for (int r = 0; r < outRows; r++)
            {
                int a;
                float ta;
                Split(r, fr, rows, out a, out ta);
                int ar = Math.Min(a + 1, rows - 1);
                for (int c = 0; c < outColumns; c++)
                {
                    int b;
                    float tb;
                    Split(c, fc, columns, out b, out tb);
                    int bc = Math.Min(b + 1, columns - 1);
                    // k00 is the coarse corner, k01 the next column, k10 the next row and k11
                    // both; at the last row or column the clamped neighbours repeat the corner.
                    int k00 = start + a * columns + b;
                    int k01 = start + a * columns + bc;
                    int k10 = start + ar * columns + b;
                    int k11 = start + ar * columns + bc;
                    // Exact coarse vertices are copied unchanged, so the original vertices keep
                    // all their values.
                    if (ta == 0f && tb == 0f)
                    {
                        positions.Add(s.Positions[k00]);
                        normals.Add(s.Normals[k00]);
                        tangents.Add(s.Tangents[k00]);
                        uv0.Add(s.Uv0[k00]);
                        uv1.Add(s.Uv1[k00]);
                        uv2.Add(s.Uv2[k00]);
                        uv3.Add(s.Uv3[k00]);
                        continue;
                    }
                    positions.Add(Bilerp(s.Positions[k00], s.Positions[k01], s.Positions[k10], s.Positions[k11], ta, tb));
                    normals.Add(Bilerp(s.Normals[k00], s.Normals[k01], s.Normals[k10], s.Normals[k11], ta, tb).Normalized());
                    Float4 tv = Bilerp(s.Tangents[k00], s.Tangents[k01], s.Tangents[k10], s.Tangents[k11], ta, tb);
                    Float3 dir = new Float3(tv.X, tv.Y, tv.Z).Normalized();
                    // The tangent direction is blended and renormalised, but W is taken from the
                    // k00 corner rather than blended.
                    tangents.Add(new Float4(dir.X, dir.Y, dir.Z, s.Tangents[k00].W));
                    uv0.Add(Bilerp(s.Uv0[k00], s.Uv0[k01], s.Uv0[k10], s.Uv0[k11], ta, tb));
                    uv1.Add(Bilerp(s.Uv1[k00], s.Uv1[k01], s.Uv1[k10], s.Uv1[k11], ta, tb));
                    // uv2 is copied from the corner rather than interpolated.
                    uv2.Add(s.Uv2[k00]);
                    uv3.Add(Bilerp(s.Uv3[k00], s.Uv3[k01], s.Uv3[k10], s.Uv3[k11], ta, tb));
                }
            }
        }

        /// <summary>
        /// Maps refined index k to a coarse index and fraction. Example: factor 3 and count 5 give
        /// 13 refined points; k 7 gives index 2 and fraction 1/3, and k 12 reaches the last coarse
        /// index, giving index 4 and fraction 0.
        /// </summary>
        private static void Split(int k, int factor, int count, out int index, out float fraction)
        {
            index = k / factor;
            int r = k - index * factor;
            if (index >= count - 1)
            {
                index = count - 1;
                r = 0;
            }
            fraction = r == 0 ? 0f : (float)r / factor;
        }

        /// <summary>
        /// Emits two triangles for the cell whose top-left vertex is a, with b the vertex one row
        /// down; this six-index layout is what Refine and LastLiveRow read back.
        /// </summary>
        static void Quad(List<int> target, int a, int stride)
        {
            int b = a + stride;
            target.Add(a); target.Add(b); target.Add(b + 1);
            target.Add(a); target.Add(b + 1); target.Add(a + 1);
        }

        /// <summary>
        /// Without volume data each sink is the 0.04 minimum and no inset is applied.
        /// </summary>
        public static void AddStrands(FallSheet.Result sheet, FallGround ground)
        {
            AddStrands(sheet, ground, null);
        }

        /// <summary>
        /// Up to three spill strands down each edge of the sheet, placed at random
        /// over the live run from a seed hashed from the sheet's uv2. A volume
        /// supplies per-row depths and insets for the strands.
        /// </summary>
        public static void AddStrands(FallSheet.Result sheet, FallGround ground, LavaFallVolume.Volume volume)
        {
            int rows = sheet.Rows;
            int columns = sheet.Columns;
            // Needs at least four rows and two columns; each side also needs a live run of four or
            // more rows below head.
            if (rows < 4 || columns < 2)
            {
                return;
            }
            // Placement depends only on uv2[0]'s X and Y at steps of 0.01, so equal seed values
            // give the same draws; an empty uv2 seeds from zero.
            Float4 seed = sheet.Uv2.Count > 0 ? sheet.Uv2[0] : new Float4(0f, 0f, 0f, 0f);
            uint bits = Hash((uint)(int)Math.Floor(seed.X * 100f)
                ^ Hash((uint)(int)Math.Floor(seed.Y * 100f)) * 2654435769u);
            // First live row below the lip and the brink.
            int head = Math.Max(sheet.BrinkEndRow, sheet.LipRow + 1);
            for (int side = 0; side < 2; side++)
            {
                int column = side == 0 ? 0 : columns - 1;
                int neighbour = side == 0 ? 1 : columns - 2;
                float outward = side == 0 ? -1f : 1f;
                // last is the bottom row of the lowest live cell in the edge cell column, or -1
                // when that column has no core quads, which the next check skips.
                int last = LastLiveRow(sheet, column, side == 0 ? 0 : columns - 2);
                if (last - head < 4)
                {
                    continue;
                }
                // Unit stays below 1, so this gives 1, 2 or 3 strands.
                int count = 1 + (int)(Unit(Hash(bits + (uint)(side * 668265263) + 7u)) * 3f);
                count = Math.Min(count, MaxStrandsPerSide);
                for (int index = 0; index < count; index++)
                {
                    uint h = Hash(bits + (uint)((side * 3 + index + 1) * unchecked((int)0x85EBCA6B)));
                    float along = Unit(h);
                    float phase = Unit(Hash(h + 1u));
                    float width = Unit(Hash(h + 2u));
                    float depth = Unit(Hash(h + 3u));
                    // Each strand owns its own stretch of the run.
                    int start = head + (int)((last - head) * (
                        (index + MoundShare * along) / (count + 1f)));
                    // Example for start: head 10, last 50, count 2, index 1 and along 0.5 give 10
                    // + floor(40 * 1.3 / 3) = 27. The offset runs from 0.02 to 0.16.
                    float offset = 0.02f + 0.14f * phase;
                    float radius = StrandHalfWidth * (MoundShare + MaxMound * width);
                    // The volume's edge arrays are picked per side and read by refined row;
                    // without a volume both stay null.
                    float[] back = volume == null ? null : side == 0 ? volume.EdgeBackLeft : volume.EdgeBackRight;
                    float[] inset = volume == null ? null : side == 0 ? volume.EdgeInLeft : volume.EdgeInRight;
                    AddStrand(sheet, ground, column, neighbour, outward, start, last, offset, radius, depth, back, inset);
                }
            }
        }

        /// <summary>The last live row through the cells of one cell column, read
        /// off the core indices.</summary>
        static int LastLiveRow(FallSheet.Result sheet, int column, int cellColumn)
        {
            // Each six-index group's first index is read as a cell's top-left corner; groups in
            // the matching cell column yield that cell's lower row, first / stride + 1.
            int stride = sheet.Columns;
            int last = -1;
            for (int t = 0; t + 5 < sheet.CoreIndices.Count; t += 6)
            {
                int first = sheet.CoreIndices[t];
                if (first % stride == cellColumn)
                {
                    last = Math.Max(last, first / stride + 1);
                }
            }
            return last;
        }

        static void AddStrand(FallSheet.Result sheet, FallGround ground, int column, int neighbour, float outward,
                              int start, int last, float offset, float width, float seed, float[] back, float[] inset)
        {
            int stride = sheet.Columns;
            // New vertices are appended after every existing one, so firstAdded is the base for
            // the veil indices written at the end.
            int firstAdded = sheet.Positions.Count;
            List<int> rows = new List<int>();
            for (int row = start; row <= last; row++)
            {
                rows.Add(row);
            }
            // Each row steps out along the edge's outward direction by an offset
            // that eases in over the first rows, and sinks along the row's normal.
            List<Float3> run = new List<Float3>();
            // drop is the uv1.W of the start row's edge vertex; a point more than 0.25 below it
            // ends the run.
            float drop = sheet.Uv1[start * stride + column].W;
            foreach (int row in rows)
            {
                int k = row * stride + column;
                Float3 here = sheet.Positions[k];
                Float3 edge = sheet.Positions[row * stride + neighbour];
                Float3 direction = (here - edge).Normalized();
                if (direction.LengthSquared() < 0.5f)
                {
                    // A degenerate sideways neighbour: the tangent, turned outward.
                    Float4 t = sheet.Tangents[k];
                    direction = new Float3(t.X, t.Y, t.Z) * outward;
                }
                // The sink is the volume's back depth for the row floored at 0.04, or 0.04 alone
                // when there is none or it is NaN.
                float sink = back != null && row < back.Length && !float.IsNaN(back[row])
                    ? Math.Max(back[row], 0.04f)
                    : 0.04f;
                // Smoothstep from 0 to 1 over StrandPeelRows rows. Example: four rows in, ease is
                // 0.5, so reach lies halfway between half the width and the offset, less any
                // inset.
                float ease = Math.Min((row - start) / (float)StrandPeelRows, 1f);
                ease = ease * ease * (3f - 2f * ease);
                float reach = Lerp(0.5f * width, offset, ease)
                    - (inset != null && row < inset.Length ? inset[row] : 0f);
                Float3 normal = sheet.Normals[k];
                Float3 point = here + direction * reach - normal * sink;
                // Where the ground rises above the point, the sink is halved, then
                // held at the minimum.
                if (ground != null && sink > 0.04f)
                {
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        float estimate = ground.Sample(point.X, point.Z);
                        if (float.IsNaN(estimate) || estimate <= point.Y)
                        {
                            break;
                        }
                        sink = attempt == 0 ? 0.5f * sink : 0.04f;
                        point = here + direction * reach - normal * sink;
                    }
                }
                // A break here ends the run, so run stays a gap-free prefix of the rows from
                // start.
                if (point.Y < drop - 0.25f)
                {
                    break;
                }
                // Ground above the point ends the run after its first row.
                if (ground != null)
                {
                    float estimate = ground.Sample(point.X, point.Z);
                    if (!float.IsNaN(estimate) && estimate > point.Y + 0.02f && run.Count > 0)
                    {
                        break;
                    }
                }
                run.Add(point);
            }
            int count = run.Count;
            // Short runs, under four points or with an arc length at or under 0.3, add nothing; no
            // vertices have been appended yet at this point.
            if (count < MinStrandPoints)
            {
                return;
            }
            float[] arc = new float[count];
            for (int k = 1; k < count; k++)
            {
                arc[k] = arc[k - 1] + Float3.Distance(run[k - 1], run[k]);
            }
            float length = arc[count - 1];
            if (!(length > 0.3f))
            {
                return;
            }
            for (int k = 0; k < count; k++)
            {
                // Point k came from row start + k because the run never skips rows, so its source
                // vertex is found directly.
                int row = start + k;
                int vertex = row * stride + column;
                // A central difference of the neighbouring points, one-sided at the ends; a
                // degenerate result falls back to straight down.
                Float3 tangent = (run[Math.Min(k + 1, count - 1)] - run[Math.Max(k - 1, 0)]).Normalized();
                if (tangent.LengthSquared() < 0.5f)
                {
                    tangent = new Float3(0f, -1f, 0f);
                }
                float progress = arc[k] / length;
                // Example: width 0.09 at progress 0.1 gives Swell 0.675 and a portion of about
                // 0.061.
                float portion = width * Swell(progress);
                Float4 arcTime = sheet.Uv1[vertex];
                Float4 local = sheet.Uv3[vertex];
                // Each point gives two vertices at the same position, told apart by uv0.X of -1
                // and +1. uv0.Y carries the source vertex's pattern time, so PatternTimes must
                // already have run; uv1.Y carries the width portion and uv3.W the strand's seed
                // argument.
                for (int side = 0; side < 2; side++)
                {
                    sheet.Positions.Add(run[k]);
                    sheet.Normals.Add(sheet.Normals[vertex]);
                    sheet.Tangents.Add(new Float4(tangent.X, tangent.Y, tangent.Z, 1f));
                    sheet.Uv0.Add(new Float4(
                        side == 0 ? -1f : 1f,
                        local.W,
                        progress,
                        StrandLayer));
                    sheet.Uv1.Add(new Float4(
                        arcTime.X,
                        portion,
                        arcTime.Z,
                        arcTime.W));
                    sheet.Uv2.Add(sheet.Uv2[vertex]);
                    sheet.Uv3.Add(new Float4(local.X, 0f, local.Z, seed));
                }
            }
            // Two triangles between each pair of points.
            for (int k = 0; k < count - 1; k++)
            {
                // Vertices i and i + 1 are point k's two sides, and i + 2 and i + 3 belong to the
                // next point; the triangles are (i, i + 2, i + 3) and (i, i + 3, i + 1).
                int i = firstAdded + k * 2;
                sheet.VeilIndices.Add(i);
                sheet.VeilIndices.Add(i + 2);
                sheet.VeilIndices.Add(i + 3);
                sheet.VeilIndices.Add(i);
                sheet.VeilIndices.Add(i + 3);
                sheet.VeilIndices.Add(i + 1);
            }
        }

        /// <summary>The width over a strand's run: rising from 0.35 to its peak
        /// over the first fifth, then easing back down.</summary>
        public static float Swell(float progress)
        {
            // Clamps progress to [0, 1]. Example: 0.1 gives t 0.5 and a width of 0.675. Dividing
            // by MaxMound (0.8) makes u run from 0 to 1 over the last four fifths, so 0.6 gives
            // 0.75 and the end settles at 0.5.
            float r = progress < 0f ? 0f : progress > 1f ? 1f : progress;
            if (r < 0.2f)
            {
                float t = r / 0.2f;
                return 0.35f + 0.65f * t * t * (3f - 2f * t);
            }
            float u = (r - 0.2f) / MaxMound;
            return 1f - 0.5f * u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Mixes the input with xor-shifts and multiplies; unsigned arithmetic wraps, so each input
        /// maps to one fixed 32-bit value.
        /// </summary>
        private static uint Hash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }

        private static float Unit(uint h)
        {
            // Keeps the top 24 bits and scales by 2^-24, giving a value in [0, 1) that never
            // reaches 1.
            return (h >> 8) * (1f / (1 << 24));
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Blends a to b and c to d by v, then blends those two by u; Grid passes the row fraction
        /// as u and the column fraction as v.
        /// </summary>
        private static Float3 Bilerp(Float3 a, Float3 b, Float3 c, Float3 d, float u, float v)
        {
            return Float3.Lerp(Float3.Lerp(a, b, v), Float3.Lerp(c, d, v), u);
        }

        private static Float4 Bilerp(Float4 a, Float4 b, Float4 c, Float4 d, float u, float v)
        {
            Float4 ab = new Float4(Lerp(a.X, b.X, v), Lerp(a.Y, b.Y, v), Lerp(a.Z, b.Z, v), Lerp(a.W, b.W, v));
            Float4 cd = new Float4(Lerp(c.X, d.X, v), Lerp(c.Y, d.Y, v), Lerp(c.Z, d.Z, v), Lerp(c.W, d.W, v));
            return new Float4(Lerp(ab.X, cd.X, u), Lerp(ab.Y, cd.Y, u), Lerp(ab.Z, cd.Z, u), Lerp(ab.W, cd.W, u));
        }

        /// <summary>
        /// Clears and then copies, so target keeps its own list instance and anything holding it
        /// sees the new contents.
        /// </summary>
        private static void Replace<T>(List<T> target, List<T> values)
        {
            target.Clear();
            target.AddRange(values);
        }
    }
}
