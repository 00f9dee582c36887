/*
 * Builds a closed tube mesh that gives a lava fall sheet its thickness, and returns it as one
 * Volume. Build reads the sheet's grid of positions, normals and attribute channels, and marks the
 * cells named in the core triangle list. It thins rows to stay within the vertex budget and passes
 * the live row range to Piece. Piece turns each row into a Ring through CrossSection, tapers the
 * tube's ends and offsets vertices along the sheet normals, keeping them within curvature bounds
 * and clear of the ground. It then stitches the rings with quads and caps both ends. Locate and
 * the Lerp helpers map an across-coordinate on a row to interpolated sheet data, and every stage
 * uses them.
 */
namespace RiversAndLakes.Core
{
    using System;
    using System.Collections.Generic;
    using Waves;

    public static class LavaFallVolume
    {
        /// <summary>
        /// Bounds for LipThickness; the upper bound is also the fall height at which ground banking
        /// in Piece reaches full weight.
        /// </summary>
        public const float MinLipThickness = 0.30f;
        public const float MaxLipThickness = 1.20f;
        /// <summary>
        /// Speed ceiling in the Bernoulli branch of Thickness, so that branch starts from at least
        /// q / 2.5 before the floor and lip clamps apply.
        /// </summary>
        public const float SpeedCap = 2.5f;
        public const float FloorShare = 0.6f;
        public const float MinFloor = 0.25f;
        /// <summary>
        /// FilmMin and FilmMax bound the uniform film in Thickness; FilmMin also floors the
        /// end-taper relief in Piece and sets the lower edge of the landing band.
        /// </summary>
        public const float FilmMin = 0.20f;
        public const float FilmMax = 0.6f;
        public const float FilmSpeed = 1.5f;
        public const float FoldAmplitude = 0.45f;
        public const float FoldMinScale = 0.18f;
        public const float FoldLength = 1.6f;
        public const float FoldGrowth = 1.5f;
        public const float RimScale = 1.6f;
        public const float RimGrowth = 2f;
        public const float MaxRimShare = 0.3f;
        public const float ShoulderRims = 2.5f;
        public const float Contraction = 0.1f;
        public const float MaxContraction = 0.6f;
        public const float ContractionGrowth = 8f;
        public const float RingSpacing = 0.22f;
        public const int RimSegments = 6;
        /// <summary>
        /// Cap on front-face samples per ring, so one ring holds at most 2 * 160 + 12 vertices plus
        /// its closing copy.
        /// </summary>
        public const int MaxFrontSegments = 160;
        /// <summary>
        /// Clearance kept between a vertex pulled back out of the ground and the ground surface,
        /// and added to the depth tested in Room.
        /// </summary>
        public const float RockGap = 0.02f;
        /// <summary>
        /// Vertex budget that Build uses to choose how many sheet rows to skip.
        /// </summary>
        public const int MaxVertices = 48000;
        /// <summary>
        /// Smallest half-thickness and rim radius any ring keeps, so shoulders never collapse to
        /// zero.
        /// </summary>
        private const float MinHalf = 0.015f;
        public const float TaperLength = 0.6f;
        public const float BendEase = 1f;
        /// <summary>
        /// Halvings per ground search in Room and Piece. Piece's ring layout also counts it as the
        /// vertex total of its two six-step shoulder legs.
        /// </summary>
        const int BisectionSteps = 12;

        const float Pi = 3.14159265f;

        // Discharge per metre of lip, falling back to the body's start discharge when none
        // was measured.
        public static float UnitDischarge(float discharge, float lipHalfWidth)
        {
            // The width is floored at MinLipThickness so a zero or negative half width cannot
            // divide by zero; a discharge of 3 over a half width of 1 gives 3 / 2 = 1.5 per metre.
            float lipWidth = Math.Max(2f * lipHalfWidth, MinLipThickness);
            // NaN, zero, negative and infinite discharges all fail this test and take the
            // fallback.
            float q = discharge > 0f && !float.IsInfinity(discharge)
                ? discharge
                : FlowBody.StartDischarge(lipWidth, Liquid.Lava);
            return q / lipWidth;
        }

        public static float LipThickness(float q, float lipSpeed)
        {
            // This is a depth, not a discharge: unit discharge over lip speed, with the speed
            // floored at FilmMin. For q = 1.5 and speed 2 it gives 0.75, inside the 0.3 to 1.2
            // clamp.
            float discharge = q / Math.Max(lipSpeed, FilmMin);
            return float.IsNaN(discharge) ? MinLipThickness : Clamp(discharge, MinLipThickness, MaxLipThickness);
        }

        // The Bernoulli thickness between its floor and the lip, blended toward the uniform
        // film by the contact share.
        public static float Thickness(float q, float lip, float speed, float contact)
        {
            // The floor is 60% of the lip, at least MinFloor, but never above the lip; a lip of
            // 0.75 gives a floor of 0.45.
            float floor = Math.Min(Math.Max(MinFloor, FloorShare * lip), lip);
            // With q = 1.5, lip 0.75 and speed 1, the Bernoulli depth 1.5 clamps to 0.75, and the
            // uniform depth 1.5 / 1 clamps to 0.6.
            float bernoulli = Clamp(q / Math.Max(Math.Min(speed, SpeedCap), .05f), floor, lip);
            float uniform = Clamp(q / Clamp(speed, .3f, FilmSpeed), FilmMin, FilmMax);
            float measured = Clamp(contact, 0f, 1f);
            // Contact linearly picks between the two: in the example above, contact 0.5 gives 0.75
            // + (0.6 - 0.75) * 0.5 = 0.675.
            float thick = bernoulli + (uniform - bernoulli) * measured;
            // A NaN from q or speed falls back to the floor instead of spreading into the mesh.
            return float.IsNaN(thick) ? floor : thick;
        }

        // Two octaves of value noise, clamped to +/-1.
        public static float Fold(float across, uint seed)
        {
            float a = ValueNoise(across / FoldLength + .37f, seed);
            // The second octave samples a higher frequency with a seed offset so it does not
            // repeat the first; their weights can sum past 1, hence the clamp below.
            float b = ValueNoise(across * 1.4375f + 7.1f, seed + 1759714724u);
            return Clamp(0.7f * a + FoldAmplitude * b, -1f, 1f);
        }

        // 1 + (RimScale - 1) * Smooth(FilmMin, RimGrowth, belowLip) * (1 - 0.4 * contact): a
        // rim growing with fall height, held back by contact.
        public static float RimFactor(float belowLip, float contact)
        {
            // Example: at least 2 below the lip with no contact the factor is 1.6; with full
            // contact it is 1 + 0.6 * 0.6 = 1.36.
            float control = Smooth(FilmMin, RimGrowth, belowLip) * (1f - .4f * Clamp(contact, 0f, 1f));
            return 1f + (RimScale - 1f) * control;
        }

        // Contraction * halfWidth * Smooth(0.5, 8, belowLip) * (1 - 0.7 * contact) per side,
        // with the drawn-in width capped at MaxContraction.
        public static float SideDraw(float halfWidth, float belowLip, float contact)
        {
            // A half width of 3 caps the draw at 0.3, and a half width of 10 at 0.6; well below
            // the lip with no contact that full cap applies.
            float cap = Math.Min(Contraction * halfWidth, MaxContraction);
            return cap * Smooth(.5f, ContractionGrowth, belowLip) * (1f - .7f * Clamp(contact, 0f, 1f));
        }

        /// <summary>
        /// Builds the fall's volume around the sheet's kept core cells, on rows thinned so the
        /// mesh stays within the vertex budget.
        /// </summary>
        public static Volume Build(FallSheet.Result sheet, FallGround ground, float discharge)
        {
            var volume = new Volume();
            int rows = sheet.Rows;
            int columns = sheet.Columns;
            if (rows < 2 || columns < 2 || sheet.Positions.Count < rows * columns) return volume;
            // The edge arrays exist whenever the sheet is usable, even when no tube follows.
            // EdgeBack starts as NaN so rows the tube never reaches stay NaN, while EdgeIn rows
            // stay 0.
            volume.EdgeBackLeft = new float[rows];
            volume.EdgeBackRight = new float[rows];
            volume.EdgeInLeft = new float[rows];
            volume.EdgeInRight = new float[rows];
            for (int r = 0; r < rows; r++)
            {
                volume.EdgeBackLeft[r] = float.NaN;
                volume.EdgeBackRight[r] = float.NaN;
            }

            // One flag per grid cell, indexed row * (columns - 1) + column.
            var kept = new bool[(rows - 1) * (columns - 1)];
            // Each group of six indices is read as one quad, and only its first index is used to
            // find the cell's row and column. Indices on the last row or column, or past the grid,
            // are skipped.
            for (int i = 0; i + 5 < sheet.CoreIndices.Count; i += 6)
            {
                int a = sheet.CoreIndices[i];
                int r = a / columns;
                int j = a % columns;
                if (a < rows * columns && r < rows - 1 && j < columns - 1)
                    kept[r * (columns - 1) + j] = true;
            }

            // The lip row is clamped into the grid; its first column's Uv1 supplies the lip height
            // (W + Z) and the pool level (W), both later compared with sheet Y positions.
            int spanRow = Math.Max(0, Math.Min(sheet.LipRow, rows - 1));
            var first = sheet.Uv1[spanRow * columns];
            float lipY = first.W + first.Z;
            float pool = first.W;
            var surface0 = sheet.Uv2[0];
            // The Z channel of the first vertex's Uv2 is taken as the lip's half width.
            float Q = UnitDischarge(discharge, surface0.Z);
            float lip = LipThickness(Q, sheet.LipSpeed);
            volume.UnitDischarge = Q;
            volume.LipThickness = lip;
            // The seed comes from the first vertex's Uv2 X and Y scaled by 100 and floored, so the
            // same lip position gives the same folds on every build.
            uint seed = Hash(unchecked((uint)(int)Math.Floor(surface0.X * 100f) ^ Hash((uint)((int)Math.Floor(surface0.Y * 100f) + 625341585)) * 2654435769u));

            float maxSpan = 0f;
            for (int r = 0; r < rows; r++) maxSpan = Math.Max(maxSpan, sheet.Uv0[r * columns + columns - 1].X - sheet.Uv0[r * columns].X);
            // Per-ring vertex count estimated from the widest row, matching Piece's stride of 2 *
            // segments + 12 + 1.
            int ringVertices = 2 * FrontSegments(maxSpan) + BisectionSteps + 1;
            int rowStep = 1;
            while (rowStep < rows && ringVertices * ((rows - 1) / rowStep + 2) > MaxVertices) rowStep++;
            var used = new List<int>();
            for (int r = 0; r < rows; r += rowStep) used.Add(r);
            // The last row is kept even when the step misses it, so the tube reaches the sheet's
            // bottom.
            if (used[used.Count - 1] != rows - 1) used.Add(rows - 1);
            int firstLive = -1, lastLive = -1;
            // Finds the first and last sampled rows with any live column; rows between them are
            // kept even if dead, so the tube stays unbroken.
            for (int i = 0; i < used.Count; i++)
            {
                if (RowLive(sheet, kept, used[i]))
                {
                    if (firstLive < 0) firstLive = i;
                    lastLive = i;
                }
            }
            var runs = new List<Run>();
            for (int i = Math.Max(firstLive, 0); firstLive >= 0 && i <= lastLive; i++)
            {
                int r = used[i];
                runs.Add(new Run { Row = r, Used = i, From = sheet.Uv0[r * columns].X, To = sheet.Uv0[r * columns + columns - 1].X });
            }
            // With fewer than two rows no tube can be swept; the volume keeps its edge arrays but
            // has no vertices.
            if (runs.Count < 2) return volume;
            // The piece id passed is the current piece count, 0 here.
            Piece(volume, sheet, ground, kept, runs, used, volume.Pieces, Q, lip, lipY, pool, seed);
            // Piece writes the edge values only on sampled rows; rows between each pair are filled
            // linearly.
            for (int i = 0; i + 1 < runs.Count; i++)
            {
                int a = runs[i].Row;
                int b = runs[i + 1].Row;
                FillSkipped(volume.EdgeBackLeft, a, b);
                FillSkipped(volume.EdgeBackRight, a, b);
                FillSkipped(volume.EdgeInLeft, a, b);
                FillSkipped(volume.EdgeInRight, a, b);
            }
            return volume;
        }

        // Linear across the rows the row step skipped.
        static void FillSkipped(float[] edge, int a, int b)
        {
            // Does nothing when b is outside the array or the two rows are adjacent.
            if (b > edge.Length - 1 || b - a < 2) return;
            float low = edge[a];
            float high = edge[b];
            for (int r = a + 1; r < b; r++) edge[r] = low + (high - low) * (r - a) / (float)(b - a);
        }

        static int FrontSegments(float width)
        {
            // Rounded up to an even count so Piece has a middle sample; a width of 1.0 gives
            // ceil(4.55) = 5, bumped to 6.
            int n = (int)Math.Ceiling(Math.Max(width, 0f) / RingSpacing);
            n += n & 1;
            return n < 2 ? 2 : (n > MaxFrontSegments ? MaxFrontSegments : n);
        }

        // A row is live if any of its columns is.
        static bool RowLive(FallSheet.Result sheet, bool[] kept, int r)
        {
            for (int j = 0; j < sheet.Columns - 1; j++) if (Live(sheet, kept, r, j)) return true;
            return false;
        }

        // A column of a row is live when a kept cell lies just below or just above the row.
        static bool Live(FallSheet.Result sheet, bool[] kept, int r, int j)
        {
            int c = sheet.Columns;
            // Row r borders cell row r below it and cell row r - 1 above it, so the first and last
            // rows each test only one side.
            return (r < sheet.Rows - 1 && kept[r * (c - 1) + j]) || (r > 0 && kept[(r - 1) * (c - 1) + j]);
        }

        // Across the web: the core's half plus its fold, easing to the rim's half near each
        // shoulder.
        static float HalfAt(Ring g, float x, uint seed)
        {
            // The fold can thin the core to half its width at most.
            float half = Math.Max(g.Half + g.FoldAmp * Fold(x, seed), .5f * g.Half);
            float dl = x - g.Left;
            float dr = g.Right - x;
            float width, gap;
            if (dl <= dr) { width = g.RimL; gap = dl; }
            else { width = g.RimR; gap = dr; }
            // For a rim of 0.2, at the shoulder itself the half equals the rim; from 0.5 away (2.5
            // rims) onwards the folded core half applies.
            float b = 1f - Smooth(0f, ShoulderRims * width, Math.Max(gap, 0f));
            return half + (width - half) * b;
        }

        // 1 at the nearer shoulder, easing to 0 within ShoulderRims rim widths of it.
        static float RimAt(Ring g, float x)
        {
            float dl = x - g.Left;
            float dr = g.Right - x;
            if (dl <= dr) return 1f - Smooth(0f, ShoulderRims * g.RimL, Math.Max(dl, 0f));
            return 1f - Smooth(0f, ShoulderRims * g.RimR, Math.Max(dr, 0f));
        }

        static Ring CrossSection(FallSheet.Result sheet, Run run, float q, float h0, float lipY)
        {
            var result = new Ring();
            int columns = sheet.Columns;
            int r = run.Row;
            // The run's centre and half width in the across-coordinate; thickness and contact are
            // sampled at the centre.
            float cross = .5f * (run.From + run.To);
            float sheetHalf = .5f * (run.To - run.From);

            float fraction;
            int j = Locate(sheet, r, cross, out fraction);
            var position = Lerp3(sheet.Positions, r, j, fraction, columns);
            var a = Lerp4(sheet.Uv0, r, j, fraction, columns);
            var b = Lerp4(sheet.Uv1, r, j, fraction, columns);
            var surface = Lerp4(sheet.Uv3, r, j, fraction, columns);
            // How far the centre sits below the lip height; taper, rim growth, side draw and fold
            // all grow with it.
            float belowLip = lipY - position.Y;
            float contact = Clamp(surface.X, 0f, 1f);
            float starvation = Clamp(surface.Y, 0f, 1f);
            // Where Uv0.Z is not positive the depth ramps with it instead of using Thickness: at
            // -1 or below it is 0.15 * h0, at -0.5 it is 0.575 * h0, and at 0 it reaches h0.
            float local = a.Z <= 0f ? h0 * (.15f + .85f * Smooth(-1f, 0f, a.Z)) : Thickness(q, h0, b.X, contact);
            // Starvation thins the half by up to 85%, and MinHalf keeps a starved ring from
            // vanishing.
            float baseHalf = Math.Max(.5f * local * (1f - .85f * starvation), MinHalf);
            // Contact at each end of the run; the clamped fraction takes the end column's value
            // even when the end lies past the row.
            float paidFrom = Clamp(Lerp4At(sheet, sheet.Uv3, r, run.From).X, 0f, 1f);
            float paidTo = Clamp(Lerp4At(sheet, sheet.Uv3, r, run.To).X, 0f, 1f);
            result.InL = SideDraw(sheetHalf, belowLip, paidFrom);
            result.InR = SideDraw(sheetHalf, belowLip, paidTo);
            // The side draw moves each edge inward before the rims are laid, so rims sit inside
            // the drawn-in width.
            float left = run.From + result.InL;
            float right = run.To - result.InR;
            float span = .5f * (right - left);
            // Each rim is limited to 30% of the drawn-in half span, so two rims never fill a
            // narrow ring.
            float near = Math.Max(MaxRimShare * span, MinHalf);
            result.RimL = Math.Min(baseHalf * RimFactor(belowLip, paidFrom), near);
            result.RimR = Math.Min(baseHalf * RimFactor(belowLip, paidTo), near);
            // Because RimFactor is at least 1, Half stays at baseHalf unless both rims were cut
            // down by the span limit.
            result.Half = Math.Min(baseHalf, Math.Max(result.RimL, result.RimR));
            // Thinned stretches (Uv0.Z not positive) get no fold, and the fold grows in over the
            // first 1.5 below the lip.
            result.FoldAmp = a.Z <= 0f ? 0f : FoldAmplitude * Math.Max(baseHalf, FoldMinScale) * Smooth(.05f, 1.5f, belowLip);
            // Left and Right mark the inner ends of the flat front, where the rounded shoulders
            // are centred.
            result.Left = left + result.RimL;
            result.Right = right - result.RimR;
            // If the rims meet, the flat part shrinks to 0.01 around the middle so later spans
            // stay positive.
            if (result.Right - result.Left < .01f)
            {
                float mid = .5f * (left + right);
                result.Left = mid - .005f;
                result.Right = mid + .005f;
            }
            result.BelowLip = belowLip;
            return result;
        }

        // Sweeps the cross-sections down the runs as one closed tube with end caps and
        // appends it to the volume.
        static void Piece(Volume volume, FallSheet.Result sheet, FallGround ground, bool[] kept, List<Run> runs, List<int> used, int id, float q, float h0, float lipY, float pool, uint seed)
        {
            int columns = sheet.Columns;
            int n = runs.Count;
            var rings = new Ring[n];
            float maxSpan = 0f;
            for (int m = 0; m < n; m++)
            {
                rings[m] = CrossSection(sheet, runs[m], q, h0, lipY);
                maxSpan = Math.Max(maxSpan, rings[m].Right - rings[m].Left);
            }
            // segments front samples plus 12 shoulder and back vertices make one ring of throat
            // vertices; the stride adds a closing copy of vertex 0.
            int segments = FrontSegments(maxSpan);
            int throat = 2 * segments + BisectionSteps;
            int stride = throat + 1;
            int baseIndex = volume.Positions.Count;
            var surface = sheet.Uv2[0];
            // Each ring's centre and cumulative descent, so the film can thin over the first
            // and last stretch of slack.
            var ringPos = new Float3[n];
            for (int m = 0; m < n; m++)
            {
                float cross = .5f * (rings[m].Left + rings[m].Right);
                int jc;
                float fractionC;
                jc = Locate(sheet, runs[m].Row, cross, out fractionC);
                ringPos[m] = Lerp3(sheet.Positions, runs[m].Row, jc, fractionC, columns);
            }
            var descent = new float[n];
            for (int m = 1; m < n; m++) descent[m] = descent[m - 1] + Float3.Distance(ringPos[m - 1], ringPos[m]);
            // The taper length is 40% of the total descent, at most 0.6: a descent of 1 gives 0.4,
            // and a descent of 3 gives 0.6.
            float slack = Math.Min(0.6f, 0.4f * descent[n - 1]);
            // The bottom tapers only when the last ring ends above 0.15 below the pool; the top
            // tapers only when the first ring starts more than 0.3 below the lip.
            bool landing = ringPos[n - 1].Y > pool - 0.15f;
            bool raised = rings[0].BelowLip > .3f;
            for (int m = 0; m < n; m++)
            {
                if (slack > .001f)
                {
                    // Relief rises from 0 at a tapered end to 1 one slack length away, then maps
                    // to at least FilmMin. With slack 0.6 and 0.3 of descent, Smooth gives 0.5 and
                    // relief 0.2 + 0.8 * 0.5 = 0.6.
                    float relief = Math.Min(landing ? Smooth(0, slack, descent[n - 1] - descent[m]) : 1f, raised ? Smooth(0, slack, descent[m]) : 1f);
                    relief = FilmMin + (1f - FilmMin) * relief;
                    float mid = .5f * (rings[m].Left + rings[m].Right);
                    // The outer edges (inner end minus rim) are held fixed while the rims shrink,
                    // so the thinned ring keeps its width; the inner ends may not cross the
                    // middle.
                    float held = rings[m].Left - rings[m].RimL;
                    float heldRight = rings[m].Right + rings[m].RimR;
                    rings[m].Half *= relief;
                    rings[m].FoldAmp *= relief;
                    rings[m].RimL = Math.Max(rings[m].RimL * relief, MinHalf);
                    rings[m].RimR = Math.Max(rings[m].RimR * relief, MinHalf);
                    rings[m].Left = Math.Min(held + rings[m].RimL, mid - .005f);
                    rings[m].Right = Math.Max(heldRight - rings[m].RimR, mid + .005f);
                }
            }

            // Every lateral line of each ring, sampled on the sheet.
            var pos = new float[n, segments + 1];
            var pl = new Float3[n, segments + 1];
            var norm = new Float3[n, segments + 1];
            var across = new Float3[n, segments + 1];
            var half = new float[n, segments + 1];
            for (int m = 0; m < n; m++)
            {
                int r = runs[m].Row;
                for (int s = 0; s <= segments; s++)
                {
                    // Front samples are evenly spaced from Left to Right, so sample 0 and sample
                    // segments lie at the shoulder centres.
                    float p = rings[m].Left + (rings[m].Right - rings[m].Left) * s / segments;
                    pos[m, s] = p;
                    int j;
                    float fraction;
                    j = Locate(sheet, r, p, out fraction);
                    pl[m, s] = Lerp3(sheet.Positions, r, j, fraction, columns);
                    norm[m, s] = Lerp3(sheet.Normals, r, j, fraction, columns).Normalized();
                    across[m, s] = AcrossAt(sheet, r, p);
                    // The end samples take the rim radii so the flat faces meet the shoulder half
                    // circles exactly.
                    half[m, s] = s == 0 ? rings[m].RimL : (s == segments ? rings[m].RimR : HalfAt(rings[m], p, seed));
                }
            }

            // Bounds on each line's offset along its normal, from how fast the normals spread
            // between neighbouring rings, then relaxed along the descent by distance.
            var lower = new float[n, segments + 1];
            var upper = new float[n, segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                for (int m = 0; m < n; m++)
                {
                    lower[m, s] = float.NegativeInfinity;
                    upper[m, s] = float.PositiveInfinity;
                    for (int side = 0; side < 2; side++)
                    {
                        int from = side == 0 ? m - 1 : m;
                        int to = from + 1;
                        if (from < 0 || to >= n) continue;
                        // Where the normals spread along the descent, offsets behind the sheet
                        // converge, meeting about ratio behind it; where they close in, offsets in
                        // front meet about ratio ahead. Each bound stops at 85% of that.
                        var back = pl[to, s] - pl[from, s];
                        var normal = norm[to, s] - norm[from, s];
                        float backLength = back.Length();
                        float normalLength = normal.Length();
                        if (backLength <= .0001f || normalLength <= .0001f) continue;
                        float ratio = backLength / normalLength;
                        if (Float3.Dot(normal, back) > 0f) lower[m, s] = Math.Max(lower[m, s], -.85f * ratio);
                        else upper[m, s] = Math.Min(upper[m, s], .85f * ratio);
                    }
                }
                // A forward pass and then a backward pass let each bound change by at most the
                // distance between neighbouring rings, so a tight bound at one ring loosens
                // gradually away from it.
                for (int side = 0; side < 2; side++)
                {
                    for (int step = 1; step < n; step++)
                    {
                        int m = side == 0 ? step : n - 1 - step;
                        int previous = side == 0 ? m - 1 : m + 1;
                        float range = Float3.Distance(pl[m, s], pl[previous, s]);
                        lower[m, s] = Math.Max(lower[m, s], lower[previous, s] - range);
                        upper[m, s] = Math.Min(upper[m, s], upper[previous, s] + range);
                    }
                }
            }
            for (int m = 0; m < n; m++)
            {
                var ring = rings[m];
                int r = runs[m].Row;
                float halfMax = ring.Half;
                // Ground banking fades in between 0.3 and MaxLipThickness below the lip.
                float weight = Smooth(.3f, MaxLipThickness, ring.BelowLip);
                var faceSpace = new float[segments + 1];
                // The back face is pushed out where the ground leaves less room than the
                // film's depth.
                for (int s = 0; s <= segments; s++)
                {
                    float bank = 0;
                    // faceSpace is the offset of the film's mid-line along the normal: front
                    // vertices sit at faceSpace + half and back vertices at faceSpace - half. With
                    // no banking the front lies on the sheet and the back 2 * Half behind it.
                    float depth = 2 * half[m, s];
                    if (weight > 0 && ground != null)
                    {
                        float room = Room(ground, pl[m, s], norm[m, s], depth + RockGap);
                        // Example: depth 0.6 with only 0.3 of room and full weight banks by 0.62 -
                        // 0.3 = 0.32, moving the mid-line that far outward.
                        bank = weight * Math.Max(0, depth + RockGap - room);
                    }
                    faceSpace[s] = Math.Min(-halfMax + bank, upper[m, s] - half[m, s]);
                }

                // Records the mid-line's depth behind the sheet at both ends of the front face (0
                // where banking pushed it forward), and the side draw, for this sheet row.
                if (r < volume.EdgeBackLeft.Length)
                {
                    volume.EdgeBackLeft[r] = Math.Max(0, -faceSpace[0]);
                    volume.EdgeInLeft[r] = ring.InL;
                }
                if (r < volume.EdgeBackRight.Length)
                {
                    volume.EdgeBackRight[r] = Math.Max(0, -faceSpace[segments]);
                    volume.EdgeInRight[r] = ring.InR;
                }

                // The along-coordinates reached after unrolling each shoulder's half circle, of
                // length Pi * rim, beyond the flat front; the back faces continue the around-ring
                // coordinate from there.
                float arcLeft = ring.Left - Pi * ring.RimL;
                float arcRight = ring.Right + Pi * ring.RimR;

                int before = volume.Positions.Count;
                // Around the ring: back half of the left side, the left rounded shoulder, the
                // front face, the right rounded shoulder and the back half of the right side.
                float wallBottom = 0f;
                for (int k = 0; k < throat; k++)
                {
                    // a is the middle sample. A ring holds a + 1 back-left samples, 5 left
                    // shoulder steps, segments + 1 front samples, 5 right shoulder steps and
                    // segments - a back-right samples; 6 segments give 4 + 5 + 7 + 5 + 3 = 24 =
                    // throat.
                    int a = segments / 2;
                    int legWidth = 6;
                    int s;
                    float cross, normal, along, measuredAlong;
                    bool front;
                    // The back-left samples run from the middle out to the left edge; normal = -1
                    // marks a flat sample, while shoulder samples carry an angle there.
                    if (k <= a) { s = a - k; cross = -half[m, s]; normal = -1f; front = true; measuredAlong = arcLeft - (pos[m, s] - ring.Left); }
                    else if (k < a + legWidth)
                    {
                        s = 0;
                        // Left shoulder angles run from 5Pi/6 down to Pi/6, so with the back
                        // sample (Pi) and the front sample (0) they close a half circle.
                        normal = Pi * (1f - (k - a) / (float)legWidth);
                        cross = 0f;
                        front = true;
                        measuredAlong = ring.Left - ring.RimL * normal;
                    }
                    else if (k <= a + legWidth + segments)
                    {
                        s = k - a - legWidth;
                        cross = half[m, s];
                        normal = -1f;
                        // front is true on the left half of the ring; it chooses the shoulder and
                        // the sign of the rim weight in Uv4.
                        front = s <= a;
                        measuredAlong = pos[m, s];
                    }
                    else if (k < a + 2 * legWidth + segments)
                    {
                        s = segments;
                        // Right shoulder angles run from Pi/6 up to 5Pi/6.
                        normal = Pi * ((k - a - legWidth - segments) / (float)legWidth);
                        cross = 0f;
                        front = false;
                        measuredAlong = ring.Right + ring.RimR * normal;
                    }
                    else
                    {
                        // Back-right samples run from s = segments down to a + 1; the closing copy
                        // of vertex 0 supplies s = a.
                        s = segments - (k - a - 2 * legWidth - segments);
                        cross = -half[m, s];
                        normal = -1f;
                        front = false;
                        measuredAlong = arcRight + (ring.Right - pos[m, s]);
                    }
                    along = pos[m, s];
                    float out_ = 0f;
                    float sign = cross >= 0 ? 1f : -1f;
                    float rimWeight;
                    float width = half[m, s];
                    if (normal >= 0f)
                    {
                        // A shoulder point lies on a half circle of radius reach around the
                        // shoulder centre: angle 0 gives the front point, Pi/2 the point reach
                        // beyond the edge, and Pi the back point. The normal is radial.
                        float reach = front ? ring.RimL : ring.RimR;
                        SinCos(normal, out float sine, out float cosine);
                        along = front ? ring.Left - reach * sine : ring.Right + reach * sine;
                        cross = reach * cosine;
                        out_ = front ? -sine : sine;
                        sign = cosine;
                        rimWeight = 1f;
                        width = reach;
                    }
                    else
                    {
                        int ja = Math.Max(s - 1, 0), jb = Math.Min(s + 1, segments);
                        float ddp = pos[m, jb] - pos[m, ja];
                        // The face normal leans with the slope of the half across the front,
                        // proportional to (-slope, +-1): a slope of 0 points straight along the
                        // sheet normal, and a slope of 1 gives out_ = -0.707 and sign = +-0.707.
                        float ddh = ddp > 1e-5f ? (half[m, jb] - half[m, ja]) / ddp : 0f;
                        float ddpn = 1f / (float)Math.Sqrt(1f + ddh * ddh);
                        out_ = -ddh * ddpn;
                        sign = (cross >= 0 ? 1f : -1f) * ddpn;
                        rimWeight = RimAt(ring, along);
                    }
                    Float3 point, projected, outward;
                    if (normal >= 0f)
                    {
                        // Shoulder points lie outside the flat span, often past the row's end,
                        // where Locate extrapolates by up to one column.
                        int jl = Locate(sheet, r, along, out float au);
                        point = Lerp3(sheet.Positions, r, jl, au, columns);
                        outward = Lerp3(sheet.Normals, r, jl, au, columns).Normalized();
                        projected = across[m, s];
                    }
                    else
                    {
                        point = pl[m, s];
                        outward = norm[m, s];
                        projected = across[m, s];
                    }
                    // The offset is clamped to the curvature bounds so neighbouring rings cannot
                    // cross.
                    float value = Clamp(faceSpace[s] + cross, lower[m, s], upper[m, s]);
                    // Pulled back out of the ground where the offset would bury the vertex.
                    if (value < 0f && ground != null && !Inside(ground, point) && Inside(ground, point + outward * value))
                    {
                        // Bisects the depth along -outward: rise stays inside the ground and sink
                        // stays outside. For value -0.5 with ground 0.3 deep, sink nears 0.3 and
                        // the value becomes -0.3 + 0.02 = -0.28.
                        float sink = 0, rise = -value;
                        for (int b = 0; b < BisectionSteps; b++)
                        {
                            float t = (sink + rise) * .5f;
                            if (Inside(ground, point - outward * t)) rise = t;
                            else sink = t;
                        }
                        value = Math.Max(value, -sink + RockGap);
                    }
                    int j = Locate(sheet, r, along, out float across2);
                    var uv0 = Lerp4(sheet.Uv0, r, j, across2, columns);
                    var uv1 = Lerp4(sheet.Uv1, r, j, across2, columns);
                    var origin = Lerp4(sheet.Uv3, r, j, across2, columns);
                    // delta is the vertex's distance from the mid-line after clamping; lateral is
                    // the along-distance from the shoulder centre, or 0 on the flat faces.
                    float delta = value - faceSpace[s];
                    float lateral = normal >= 0f ? along - (front ? ring.Left : ring.Right) : 0f;
                    volume.Positions.Add(point + outward * value);
                    volume.Normals.Add(projected * out_ + outward * sign);
                    var binormal = projected * sign - outward * out_;
                    volume.Tangents.Add(new Float4(binormal.X, binormal.Y, binormal.Z, 1f));
                    // Uv0.X is replaced by the around-ring coordinate, and W is 0 where the
                    // vertex's column is live and 1 where it is not.
                    volume.Uv0.Add(new Float4(measuredAlong, uv0.Y, uv0.Z, Live(sheet, kept, r, Math.Max(0, Math.Min(j + (across2 > 1 ? 1 : 0), columns - 2))) ? 0f : 1f));
                    volume.Uv1.Add(uv1);
                    // Uv2 carries the lip's first-vertex values and the piece id in W.
                    volume.Uv2.Add(new Float4(surface.X, surface.Y, surface.Z, id));
                    volume.Uv3.Add(origin);
                    // Uv4 holds the normal's part along the sheet normal, the rim weight (negative
                    // on the left half), the distance from the mid-line or shoulder centre, and
                    // the local half-thickness, at least Half.
                    volume.Uv4.Add(new Float4(sign, front ? -rimWeight : rimWeight, (float)Math.Sqrt(lateral * lateral + delta * delta), Math.Max(width, ring.Half)));
                    wallBottom = Math.Max(wallBottom, 2f * width);
                }
                // The closing vertex copies vertex 0 except for Uv0.X, which continues past the
                // last back-right sample, so the around-ring coordinate does not jump back across
                // the seam.
                volume.Positions.Add(volume.Positions[before]);
                volume.Normals.Add(volume.Normals[before]);
                volume.Tangents.Add(volume.Tangents[before]);
                var streamwize = volume.Uv0[before];
                volume.Uv0.Add(new Float4(arcRight + (ring.Right - pos[m, segments / 2]), streamwize.Y, streamwize.Z, streamwize.W));
                volume.Uv1.Add(volume.Uv1[before]);
                volume.Uv2.Add(volume.Uv2[before]);
                volume.Uv3.Add(volume.Uv3[before]);
                volume.Uv4.Add(volume.Uv4[before]);
                // Rings whose centre lies from 0.2 below to 0.6 above the pool count towards the
                // landing thickness.
                if (ringPos[m].Y - pool < .6f && ringPos[m].Y > pool - FilmMin)
                    volume.LandingThickness = Math.Max(volume.LandingThickness, wallBottom);
            }

            // Normals from the neighbouring vertices around and along the tube, where they
            // agree with the placed ones.
            for (int m = 0; m < n; m++)
            {
                var middle = across[m, segments / 2];
                for (int side = 0; side <= throat; side++)
                {
                    int at = baseIndex + m * stride + side;
                    // Around the ring the neighbours wrap: vertex 0 takes throat - 1 before it,
                    // and the closing copy takes 1 after it. Along the tube the end rings use
                    // themselves as the missing neighbour.
                    Float3 prev = volume.Positions[baseIndex + m * stride + (side == 0 ? throat - 1 : side - 1)];
                    Float3 next = volume.Positions[baseIndex + m * stride + (side == throat ? 1 : side + 1)];
                    Float3 ahead = volume.Positions[baseIndex + Math.Max(m - 1, 0) * stride + side];
                    Float3 back = volume.Positions[baseIndex + Math.Min(m + 1, n - 1) * stride + side];
                    var outward = volume.Normals[at].Normalized();
                    // The surface normal comes from the cross product of the along-tube and
                    // around-ring differences, turned to face the placed normal. It is used only
                    // within 60 degrees of it (dot above 0.5); elsewhere the placed normal stays.
                    var substrate = Float3.Cross(back - ahead, next - prev).Normalized();
                    if (Float3.Dot(substrate, outward) < 0) substrate = -substrate;
                    var face = Float3.Dot(substrate, outward) > .5f ? substrate : outward;
                    volume.Normals[at] = face;
                    var tangent = volume.Tangents[at];
                    var line = new Float3(tangent.X, tangent.Y, tangent.Z);
                    // The tangent is projected onto the plane of the new normal; if that leaves
                    // nothing, the middle across direction is used.
                    var along = (line - face * Float3.Dot(line, face)).Normalized();
                    if (along.LengthSquared() < .5f) along = middle;
                    volume.Tangents[at] = new Float4(along.X, along.Y, along.Z, 1f);
                }
            }

            // Two triangles per quad between ring m and m + 1; the closing copy lets the last quad
            // of each ring close without wrapping indices.
            for (int m = 0; m < n - 1; m++)
                for (int side = 0; side < throat; side++)
                {
                    int a = baseIndex + m * stride + side;
                    int b = a + stride;
                    volume.Indices.Add(a); volume.Indices.Add(b); volume.Indices.Add(b + 1);
                    volume.Indices.Add(a); volume.Indices.Add(b + 1); volume.Indices.Add(a + 1);
                }

            // Caps at both ends.
            for (int side = 0; side < 2; side++)
            {
                int end = side == 0 ? 0 : n - 1;
                int first = baseIndex + end * stride;
                // The cap normal points out of the tube, along the direction from the neighbouring
                // ring to the end ring.
                var baseNormal = (side == 0 ? ringPos[0] - ringPos[Math.Min(1, n - 1)] : ringPos[n - 1] - ringPos[Math.Max(n - 2, 0)]).Normalized();
                var loop = Float3.Zero;
                // Summing the cross products of consecutive ring points gives twice the loop's
                // vector area, whose direction shows the ring's winding; flip reverses the cap
                // triangles when that winding runs against the cap normal.
                for (int s = 0; s < throat; s++) loop += Float3.Cross(volume.Positions[first + s], volume.Positions[first + (s + 1) % throat]);
                bool flip = Float3.Dot(loop, baseNormal) < 0;
                int capStart = volume.Positions.Count;
                // The cap gets its own copies of the ring vertices so it can carry the flat cap
                // normal; Uv4 X and Z are zeroed.
                for (int s = 0; s < throat; s++)
                {
                    int index = first + s;
                    volume.Positions.Add(volume.Positions[index]);
                    volume.Normals.Add(baseNormal);
                    volume.Tangents.Add(volume.Tangents[index]);
                    volume.Uv0.Add(volume.Uv0[index]);
                    volume.Uv1.Add(volume.Uv1[index]);
                    volume.Uv2.Add(volume.Uv2[index]);
                    volume.Uv3.Add(volume.Uv3[index]);
                    var t = volume.Uv4[index];
                    volume.Uv4.Add(new Float4(0, t.Y, 0, t.W));
                }
                int mid = segments / 2;
                // A strip joins each front sample to the back sample at the same across-position.
                for (int s = 0; s < segments; s++)
                {
                    int front0 = capStart + Rim(s, segments);
                    int front1 = capStart + Rim(s + 1, segments);
                    int back1 = capStart + Back(s + 1, segments);
                    int back0 = capStart + Back(s, segments);
                    Triangle(volume, front0, front1, back1, flip);
                    Triangle(volume, front0, back1, back0, flip);
                }

                // Two fans close the shoulders: one from the back sample at s = 0 through the left
                // shoulder, and one from the front sample at s = segments through the right
                // shoulder to the back.
                foreach (int shoulder in new[] { mid, mid + 6 + segments })
                {
                    for (int k = 1; k < 6; k++)
                        Triangle(volume, capStart + shoulder, capStart + shoulder + k, capStart + (shoulder + k + 1) % throat, flip);
                }
            }

            // Per piece: the first vertex, the ring count and throat, the per-ring vertex count
            // without the closing copy; the caps follow the n * stride ring vertices.
            volume.PieceStarts.Add(baseIndex);
            volume.PieceRings.Add(n);
            volume.PieceSegments.Add(throat);
            volume.Pieces++;
        }

        /// <summary>
        /// Rim gives the ring index of front sample s, and Back the index of the back sample at the
        /// same s. With 6 segments, Rim(0) = 9 and Back(4) = 24 - 1 = 23.
        /// </summary>
        static int Rim(int s, int segments) => segments / 2 + 6 + s;
        static int Back(int s, int segments)
        {
            if (s <= segments / 2) return segments / 2 - s;
            return 2 * segments + BisectionSteps - (s - segments / 2);
        }

        static void Triangle(Volume volume, int a, int b, int c, bool flip)
        {
            volume.Indices.Add(a);
            volume.Indices.Add(flip ? c : b);
            volume.Indices.Add(flip ? b : c);
        }

        // Free distance from p against the normal before the ground is reached, up to reach.
        static float Room(FallGround ground, Float3 p, Float3 normal, float reach)
        {
            // A point already inside the ground, or no ground within reach, reports the full
            // reach.
            if (Inside(ground, p) || !Inside(ground, p - normal * reach)) return reach;
            float free = 0f;
            float blocked = reach;
            // free stays outside the ground and blocked inside it; twelve halvings bring the two
            // within reach / 4096 of each other.
            for (int i = 0; i < BisectionSteps; i++)
            {
                float t = .5f * (free + blocked);
                if (Inside(ground, p - normal * t)) blocked = t;
                else free = t;
            }
            return free;
        }

        static bool Inside(FallGround ground, Float3 p)
        {
            // A NaN height means no ground under the point; equal heights count as outside.
            float height = ground.Sample(p.X, p.Z);
            return !float.IsNaN(height) && height > p.Y;
        }

        // The column of row r whose span holds the across-coordinate, with the fraction into
        // it; outside the row the fraction extrapolates by up to one column.
        static int Locate(FallSheet.Result sheet, int r, float across, out float fraction)
        {
            int columns = sheet.Columns;
            int start = r * columns;
            int low = 0;
            int high = columns - 1;
            // The comparisons are negated, so a NaN across takes this first branch.
            if (!(across > sheet.Uv0[start].X))
            {
                float x0 = sheet.Uv0[start].X;
                float x1 = sheet.Uv0[start + 1].X;
                fraction = x1 > x0 ? Clamp((across - x0) / (x1 - x0), -1f, 0f) : 0f;
                return 0;
            }
            if (!(across < sheet.Uv0[start + high].X))
            {
                float x0 = sheet.Uv0[start + high - 1].X;
                float x1 = sheet.Uv0[start + high].X;
                fraction = x1 > x0 ? Clamp((across - x0) / (x1 - x0), 1f, 2f) : 1f;
                return columns - 2;
            }
            // The binary search keeps X[low] <= across < X[high] and needs the row's Uv0.X to
            // increase across the columns.
            while (high - low > 1)
            {
                int middle = (low + high) >> 1;
                if (sheet.Uv0[start + middle].X <= across) low = middle;
                else high = middle;
            }
            float left = sheet.Uv0[start + low].X;
            float right = sheet.Uv0[start + low + 1].X;
            // For row X values 0, 1, 2, 3: 2.4 gives column 2 with fraction 0.4, 3.5 gives column
            // 2 with fraction 1.5, and -0.5 gives column 0 with fraction -0.5.
            fraction = right > left ? Clamp((across - left) / (right - left), 0f, 1f) : 0f;
            return low;
        }

        static Float3 AcrossAt(FallSheet.Result sheet, int r, float across)
        {
            int columns = sheet.Columns;
            int j = Locate(sheet, r, across, out _);
            // The direction along the row at that column; if it does not normalise to unit length,
            // the sheet tangent there is used.
            var direction = (sheet.Positions[r * columns + j + 1] - sheet.Positions[r * columns + j]).Normalized();
            if (direction.LengthSquared() < .5f)
            {
                var tangent = sheet.Tangents[r * columns + j];
                direction = new Float3(tangent.X, tangent.Y, tangent.Z);
            }
            return direction;
        }

        static Float4 Lerp4At(FallSheet.Result sheet, List<Float4> list, int r, float across)
        {
            int j = Locate(sheet, r, across, out float fraction);
            // The clamped fraction holds positions outside the row at the end column's value
            // instead of extrapolating.
            return Lerp4(list, r, j, Clamp(fraction, 0f, 1f), sheet.Columns);
        }

        static Float3 Lerp3(List<Float3> list, int r, int j, float f, int columns)
        {
            int index = r * columns + j;
            // A zero fraction returns the stored entry without blending.
            return f != 0f ? Float3.Lerp(list[index], list[index + 1], f) : list[index];
        }

        static Float4 Lerp4(List<Float4> list, int r, int j, float f, int columns)
        {
            int index = r * columns + j;
            if (f == 0f) return list[index];
            var a = list[index];
            var b = list[index + 1];
            return new Float4(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f, a.W + (b.W - a.W) * f);
        }

        static float ValueNoise(float x, uint seed)
        {
            float cell = (float)Math.Floor(x);
            int i = (int)cell;
            float t = x - cell;
            // Lattice values at cells i and i + 1 come from hashing the seed with the scaled cell
            // index, mapped to [-1, 1); the smoothstep blend keeps the noise continuous across
            // cells.
            float v0 = Unit(Hash(seed ^ unchecked((uint)(i * -1640531527)))) * 2f - 1f;
            float v1 = Unit(Hash(seed ^ unchecked((uint)((i + 1) * -1640531527)))) * 2f - 1f;
            float s = t * t * (3f - 2f * t);
            return v0 + (v1 - v0) * s;
        }

        // Sine and cosine of an angle in [0, Pi], from series around Pi / 2.
        static void SinCos(float angle, out float sin, out float cos)
        {
            // The angle is shifted by Pi/2, so sin(angle) = cos(d) and cos(angle) = -sin(d).
            // Clamping keeps d within +-Pi/2, where the nested series is accurate; angle 0 gives
            // sin about 0 and cos about 1.
            float d = Clamp(angle, 0f, Pi) - Pi * .5f;
            float d2 = d * d;
            float cosD = 1f - d2 / 2f * (1f - d2 / 12f * (1f - d2 / 30f * (1f - d2 / 56f * (1f - d2 / 90f))));
            float sinD = d * (1f - d2 / 6f * (1f - d2 / 20f * (1f - d2 / 42f * (1f - d2 / 72f * (1f - d2 / 110f)))));
            sin = cosD;
            cos = -sinD;
        }

        static float Smooth(float a, float b, float x)
        {
            // Smoothstep: 0 at or below a, 1 at or above b; Smooth(0, 2, 1) = 0.5.
            float t = Clamp((x - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

        static uint Hash(uint x)
        {
            // Xor-shift and multiply rounds spread every input bit over the result; equal inputs
            // always give equal outputs.
            x ^= x >> 16;
            x *= 2146121005u;
            x ^= x >> 15;
            x *= 2221713035u;
            x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// The top 24 bits are scaled by 1 / 2^24, giving a value in [0, 1).
        /// </summary>
        static float Unit(uint h) => (h >> 8) * (1f / 16777216f);

        /// <summary>
        /// One sampled row: its sheet row, its index in the sampled rows, and its across extent
        /// from the row's first and last Uv0.X.
        /// </summary>
        sealed class Run { public int Row, Used; public float From, To; }

        public sealed class Volume
        {
            /// <summary>
            /// Parallel per-vertex lists; every vertex is appended to all nine, and Indices holds
            /// three entries per triangle into them.
            /// </summary>
            public readonly List<Float3> Positions = new List<Float3>();
            public readonly List<Float3> Normals = new List<Float3>();
            public readonly List<Float4> Tangents = new List<Float4>();
            public readonly List<Float4> Uv0 = new List<Float4>();
            public readonly List<Float4> Uv1 = new List<Float4>();
            public readonly List<Float4> Uv2 = new List<Float4>();
            public readonly List<Float4> Uv3 = new List<Float4>();
            public readonly List<Float4> Uv4 = new List<Float4>();
            public readonly List<int> Indices = new List<int>();
            /// <summary>
            /// Per piece: the first vertex index, the ring count and the per-ring vertex count
            /// without the closing copy.
            /// </summary>
            public readonly List<int> PieceStarts = new List<int>();
            public readonly List<int> PieceRings = new List<int>();
            public readonly List<int> PieceSegments = new List<int>();
            public int Pieces;
            /// <summary>
            /// UnitDischarge and LipThickness are set by Build; LandingThickness is the widest wall
            /// depth among rings near the pool, 0 if none.
            /// </summary>
            public float UnitDischarge, LipThickness, LandingThickness;
            // Per sheet row, how deep the back face lies behind each edge of the fall.
            public float[] EdgeBackLeft, EdgeBackRight;
            // Per sheet row, how far each side of the fall was drawn in.
            public float[] EdgeInLeft, EdgeInRight;
        }

        // One ring's cross-section across the fall.
        struct Ring
        {
            /// <summary>
            /// Left and Right are the shoulder centres at the ends of the flat front, RimL and RimR
            /// the shoulder radii, Half the core half-thickness and InL and InR the side draws.
            /// </summary>
            public float Left, Right, RimL, RimR, Half, FoldAmp, BelowLip, InL, InR;
        }
    }
}
