using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The geometry a falls emitter meets where it lands or drapes: the landing band's discretization,
    /// the foot of the drape, the pool level, and the column layout that go into the kernel's force
    /// bounds — so a falls-crossing or falls-running agent's bound covers all three shapes and
    /// stays true to them. A bound is a performance aid, never load-bearing; this class only ever
    /// describes where the water actually is, reading the emitter through <see cref="PlanVolumes.FallEmitter.Merged"/>
    /// when two falls have met so their continued span — across the seam, against the outer wall of
    /// the pair — takes the bound instead of the one it would keep standing alone.
    /// </summary>
    /// <remarks>The bound at a falls crossing or run</remarks>
    public sealed class FallLanding
    {
        /// <summary>The bound's along-run extent of the landing band, in ticks — effectively constant
        /// across steps, which is what keeps the implementation stable.</summary>
        public const float Band = 1f;

        /// <summary>
        /// Half a column's spacing — a quarter of the emitter's width split by its columns — plus
        /// this, across the run: the ceiling that keeps the agent from sitting above the corner;
        /// both walls are strong past it.
        /// </summary>
        public const float SideSlack = 0.5f;

        /// <summary>The speed share of the landing bound the agent's own velocity takes against that
        /// landing's flow — uphill of it the two are what the landing pushes back, not what runs off.
        /// Half touches neither side's bound: the curl's full speed exactly, the run's lower, the
        /// landing's full, the fall's lower.</summary>
        public const float ImpactSpeedShare = 0.5f;

        /// <summary>The bound's lower standing above the drape's water level at a column — the drape
        /// is standing water, so the bound gets the water's own communication with it.</summary>
        public const float DrapeReach = 1f;

        /// <summary>The fall share under which a column counts as off the drape — the plan's own
        /// mask is what carries the wash and crest, so the column's own fall mask decides.</summary>
        public const float DrapeMask = 0.5f;

        /// <summary>How far outside the pool's deepest deposit a landing column is still the fall's
        /// — half a tick, the pool's own communication margin, so the pooled
        /// bound's lower matches the one the water's own contact widens to where that is lower.</summary>
        public const float PoolTolerance = 0.5f;

        /// <summary>How far past a landing column a reading on its own plane runs on the column's
        /// own flow in the lower bound — a column of where the fall runs after landing, out
        /// of the column's own plane so the walls stand where they would at the landing.</summary>
        public const float FlowRun = 0.5f;

        private readonly Float3 drapeAxis;
        private readonly float footAlong;
        /// <summary>Each landing column's signed placement across the landing's line and offset
        /// along it, or <see cref="float.NaN"/> where it stands off the landing — the column's own
        /// sheet column on the landing's own plane, the run and the cone below it.</summary>
        private readonly float[] columnSide;
        private readonly bool[] columnClear;
        private readonly float halfSpacing;
        private readonly float[] columnAlong;
        /// <summary>Each landing column's pool level along the landing's plane — the level a
        /// bannered column meets the water at, so a side the bound reads on that plane reads the
        /// same level the column itself stands at.</summary>
        private readonly float[] columnLevel;
        private readonly float minLevel;
        private readonly float maxLevel;

        private FallLanding(PlanVolumes.FallEmitter emitter, FallSheet.Result sheet, bool inLake)
        {
            Emitter = emitter;
            InLake = inLake;
            Centre = sheet.Landing;
            Direction = sheet.Direction;
            FlowDirection = sheet.Direction;
            Across = sheet.Across;
            HalfWidth = sheet.LandingHalfWidth;
            int n = sheet.Columns;
            // The span the bound reads its line, pool, and drape off — the emitter this one grew
            // into by meeting another, or the emitter itself standing alone: the seam flank
            // offsets stand outside both, off the sheet's own grid and out of this check.
            Span = emitter.Merged ?? emitter;
            // Drop is the lip row's height over the landing, clamped at zero so a landing above
            // the lip gives no drop rather than a negative one.
            Drop = Math.Max(0f, sheet.RowCentres[sheet.LipRow].Y - Centre.Y);
            // The landing's own speed: the sheet's lip speed grown by its drop (vf² = vl² + 2gh),
            // halved — the bound's speed must not beat the kernel step's landing clamp (5).
            float lipSpeed = Math.Max(0f, sheet.LipSpeed);
            // The landing speed is the lip speed raised by free fall over Drop, with 19.62
            // standing for 2g. It is then halved, kept no lower than the lip speed, and capped at
            // 5. A lip speed of 2 over a drop of 1 gives a root of about 4.86; half is 2.43, so
            // Speed is 2.43. A drop of 10 gives about 14.15; half is 7.07, capped to 5.
            float dropSpeed = (float)Math.Sqrt(lipSpeed * lipSpeed
                + 19.62f * Math.Max(0f, Drop));
            Speed = Math.Min(5f, Math.Max(lipSpeed, 0.5f * dropSpeed));
            // The drape reach reads the span's own axis at the foot's offset along it — the
            // span's own ground truth, a tangent to it where the foot is curved: straight
            // across it where the whole span is run square onto a wall. A pooling drape and one
            // elsewhere can run different reaches, so the in-pool check captures the span per
            // column rather than reading these scalars. The foot's own column is the one its
            // curve rides the line through — falling back to the crosswise midpoint
            // where no column is bannered at the foot's line.
            float spanX = Span.Foot.X - Span.Lip.X;
            float spanZ = Span.Foot.Z - Span.Lip.Z;
            float spanLength = (float)Math.Sqrt(spanX * spanX + spanZ * spanZ);
            // drapeAxis is horizontal, since Y is dropped before normalizing. Under 0.001 of
            // horizontal run the lip and foot count as stacked, and the span's direction,
            // flattened, gives the axis instead.
            drapeAxis = spanLength > 0.001f
                ? new Float3(spanX / spanLength, 0f, spanZ / spanLength)
                : new Float3(Span.Direction.X, 0f, Span.Direction.Z).Normalized();
            // Without a drape this is the horizontal lip-to-foot distance itself, because the
            // offset is projected on its own unit direction: a foot 3 across and 4 along from the
            // lip gives 5.
            footAlong = (Span.Foot.X - Span.Lip.X) * drapeAxis.X
                + (Span.Foot.Z - Span.Lip.Z) * drapeAxis.Z;
            if (Span.HasDrape)
            {
                var drape = Span.Drape;
                int columns = Span.DrapeColumns;
                // The foot row is taken as the last DrapeColumns points of Drape. With an odd
                // count the middle point is used (5 columns: mid 2); with an even count the two
                // middle points are averaged (4 columns: mid 1, points 1 and 2). footAlong is then
                // measured again from that point, replacing the lip-to-foot distance.
                int footStart = drape.Count - columns;
                int mid = (columns - 1) / 2;
                Float3 footMid = (columns & 1) == 1
                    ? drape[footStart + mid]
                    : Float3.Lerp(drape[footStart + mid], drape[footStart + mid + 1], 0.5f);
                // The foot's centre as the curve rides through the foot's line.
                footAlong = (footMid.X - Span.Lip.X) * drapeAxis.X
                    + (footMid.Z - Span.Lip.Z) * drapeAxis.Z;
            }
            // Half the sheet's column spacing; Covers, ColumnLands and BandBounds add SideSlack to
            // it for the across tolerance.
            halfSpacing = 0.5f * sheet.ColumnSpacing;
            columnSide = new float[n];
            columnAlong = new float[n];
            columnClear = new bool[n];
            columnLevel = new float[n];
            // When no column is clear these stay infinite, and IsPool then rejects every finite
            // level.
            minLevel = float.PositiveInfinity;
            maxLevel = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                Float3 landing = sheet.ColumnLandings[i];
                // A column is clear only when its landing's X and Y are numbers. Otherwise its
                // side, along and level are stored as NaN, and every check skips columns that are
                // not clear before reading them.
                bool clear = !float.IsNaN(landing.X) && !float.IsNaN(landing.Y);
                columnClear[i] = clear;
                // The column's placement on the landing's line and along it — where the agent
                // that stands above that one column reads it, nearest by feet rather than by
                // projected distance over the whisker. The side is where the bound's sides stand
                // on the landing's own line: the same level the direct check already measures
                // against that column's plane.
                columnSide[i] = clear
                    ? (landing.X - Centre.X) * Across.X + (landing.Z - Centre.Z) * Across.Z
                    : float.NaN;
                columnAlong[i] = clear
                    ? (landing.X - Centre.X) * Direction.X + (landing.Z - Centre.Z) * Direction.Z
                    : float.NaN;
                columnLevel[i] = clear ? landing.Y : float.NaN;
                if (!clear)
                {
                    continue;
                }
                minLevel = Math.Min(minLevel, landing.Y);
                maxLevel = Math.Max(maxLevel, landing.Y);
            }
            // LandingFlow reads only the sheet, so this assignment decides FlowDirection; when no
            // column yields a run it comes back equal to the sheet's direction.
            FlowDirection = LandingFlow(sheet);
        }

        /// <summary>
        /// The fall's own run across its landing band — each bannered column's reading from the
        /// sheet's own geometry, no batch or render step added: the direction across the
        /// column's own descending sheet column — top row down to its landing — from that column's
        /// own positions. Columns read in turn and summed firm where the landing was. Never wrong
        /// enough to leave typical.
        /// </summary>
        private static Float3 LandingFlow(FallSheet.Result sheet)
        {
            int n = sheet.Columns;
            float fx = 0f;
            float fz = 0f;
            for (int c = 0; c < n; c++)
            {
                Float3 landing = sheet.ColumnLandings[c];
                if (float.IsNaN(landing.X) || float.IsNaN(landing.Y))
                {
                    continue;
                }
                // The column's own highest standing height, down to where it lands — where far up
                // the column the sheet still ran under a ceiling, the wall it reads off is the
                // one the column already stood on at the lip: the second-highest row stands under
                // a ceiling only where the entry bisection stopped on the wall's face at the
                // first row — the sheet's own far column standing across the gap between runs
                // below where both clip, the landing's plane rising to meet the runways there —
                // so it must not read the gap's far side as if it were the landing's own, which
                // would point every such column at the pocket between the bowls instead of at
                // its own, and direct the sheet's own flare the same wrong way at the runway it
                // leads along. No rows above the column's own run means none: the next column
                // reads the wall the landing already turned.
                for (int r = sheet.Rows - 1; r >= sheet.LipRow; r--)
                {
                    // Positions is read row-major with n entries per row, so row r of column c
                    // sits at r * n + c. The scan runs from the last row down to LipRow and skips
                    // rows at or below the landing's height and rows within 0.5 horizontally. The
                    // first row that passes adds one unit vector and ends the scan, so every
                    // column weighs the same however far its row stands.
                    Float3 q = sheet.Positions[r * n + c];
                    if (q.Y <= landing.Y)
                    {
                        continue;
                    }
                    float dx = landing.X - q.X;
                    float dz = landing.Z - q.Z;
                    float dLen = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (dLen >= 0.5f)
                    {
                        fx += dx / dLen;
                        fz += dz / dLen;
                        break;
                    }
                    // A row too close above the landing carries no run of its own to read,
                    // so the run is read off the next row up.
                }
            }
            // If no column contributed, or the unit vectors cancel, the sum is shorter than 0.001
            // and the sheet's direction stands in. Two columns reading (1, 0) and (0, 1) sum to
            // (1, 1), of length about 1.414, giving (0.707, 0, 0.707).
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            return length > 0.001f
                ? new Float3(fx / length, 0f, fz / length)
                : sheet.Direction;
        }

        public bool InLake { get; }

        /// <summary>
        /// Counts every column, clear or not, matching the sheet's column count.
        /// </summary>
        public int Columns => columnClear.Length;

        /// <summary>
        /// Counted afresh on each read, over columns whose landing had numeric X and Y.
        /// </summary>
        public int ClearColumns
        {
            get
            {
                int n = 0;
                for (int i = 0; i < columnClear.Length; i++)
                {
                    n += columnClear[i] ? 1 : 0;
                }
                return n;
            }
        }

        public void AppendSignature(List<float> into)
        {
            if (into == null)
            {
                throw new ArgumentNullException(nameof(into));
            }
            // The order of entries here is the signature's layout; inserting or reordering values
            // makes new signatures differ from any built before.
            into.Add(InLake ? 1f : 0f);
            AppendSignature(into, Centre);
            AppendSignature(into, Direction);
            AppendSignature(into, Across);
            AppendSignature(into, drapeAxis);
            into.Add(HalfWidth);
            into.Add(Drop);
            into.Add(Speed);
            into.Add(halfSpacing);
            AppendSignature(into, FlowDirection);
            AppendSignature(into, Span.Lip);
            AppendSignature(into, Span.Foot);
            into.Add(footAlong);
            into.Add(Span.PoolLevel);
            // The column count goes in before the per-column records, so sheets with different
            // column counts do not line up by chance. Columns that are not clear still write a 0
            // flag and three NaN values, keeping every record four floats long.
            into.Add(columnClear.Length);
            for (int i = 0; i < columnClear.Length; i++)
            {
                into.Add(columnClear[i] ? 1f : 0f);
                into.Add(columnSide[i]);
                into.Add(columnAlong[i]);
                into.Add(columnLevel[i]);
            }
        }

        private static void AppendSignature(List<float> into, Float3 v)
        {
            into.Add(v.X);
            into.Add(v.Y);
            into.Add(v.Z);
        }

        public PlanVolumes.FallEmitter Emitter { get; }

        /// <summary>The span the bound reads its line off — <see cref="Emitter"/>'s own, or
        /// the emitter a meeting of two falls has joined it with.</summary>
        public PlanVolumes.FallEmitter Span { get; }
        public Float3 Centre { get; }
        public Float3 Direction { get; }

        /// <summary>
        /// Where the fall runs off the opening — the sheet's own flare over its top rows:
        /// widened or narrowed on purpose, the riverbank turning it its own way, the support kick
        /// from a seeker already past it. <see cref="Direction"/> when the sheet runs square its
        /// line.
        /// </summary>
        public Float3 FlowDirection { get; }
        public Float3 Across { get; }
        public float HalfWidth { get; }
        public float Drop { get; }
        public float Speed { get; }

        /// <summary>The falls emitter's bound over a falls crossing or a falls run — the emitter,
        /// its sheet is built with each side's settings, and nothing else: the bound's
        /// resolution to the sheet — the curved run, the pool's seam, the line across it — is
        /// the same settings the crossing and the run ran against, so the two meet at the same
        /// curve.</summary>
        public static FallLanding Of(PlanVolumes.FallEmitter emitter, bool inLake = false)
        {
            if (emitter == null)
            {
                throw new ArgumentNullException(nameof(emitter));
            }
            // Null settings go to FallSheet.Build, and the sheet overload then applies its own
            // checks, so this can still return null.
            return Of(emitter, FallSheet.Build(emitter, null), inLake);
        }

        /// <summary>The bound over the falls emitter's sheet built with the stated settings —
        /// the played world's run reshaping, the bounds' resolution to the sheet the crossing
        /// steps against instead of the start: the curve variation turns the planar walls
        /// of the start's sheet off ligatures nothing crosses.</summary>
        public static FallLanding Of(
            PlanVolumes.FallEmitter emitter, FallSheet.Settings settings, bool inLake = false)
        {
            if (emitter == null)
            {
                throw new ArgumentNullException(nameof(emitter));
            }
            return Of(emitter, FallSheet.Build(emitter, settings), inLake);
        }

        /// <summary>Null when the sheet runs no column from the emitter — and off every side
        /// of it then, which is all a bound reading the emitter's land needs to know.
        /// <para><paramref name="inLake"/> is true where the emitter's land runs in standing
        /// water above its own pool — a falls meeting a falls lake: resolved at the run
        /// the side ran standing, the selection measures against the water there, and the
        /// kernel's run to the wall follows the drift flow the lake carries instead of the
        /// fall's own reach. A crossing standing in deep water otherwise runs the full
        /// flow speed's reach into the far bank below the surface; in shallow water with a
        /// heavier slowdown the crossing drowns off its line and the side keeps the pocket.</para></summary>
        public static FallLanding Of(
            PlanVolumes.FallEmitter emitter, FallSheet.Result sheet, bool inLake = false)
        {
            if (emitter == null)
            {
                throw new ArgumentNullException(nameof(emitter));
            }
            // Each test guards an index the constructor takes: RowCentres[LipRow], one
            // ColumnLandings entry per column, and nonempty positions and core indices. A failed
            // test yields null, not an exception; only a null emitter throws.
            return sheet == null || sheet.Positions.Count == 0 || sheet.CoreIndices.Count == 0
                || sheet.ColumnLandings == null || sheet.ColumnLandings.Length != sheet.Columns
                || sheet.RowCentres.Count <= sheet.LipRow
                ? null
                : new FallLanding(emitter, sheet, inLake);
        }

        /// <summary>
        /// True where (x, z) lies under a column of the landing within the band and half a column's
        /// spacing plus the side slack of the line — the outermost columns' half-spacing of the
        /// whisker reads as on the line too, where the agent's feet stand where it lands.
        /// </summary>
        public bool Covers(float x, float z)
        {
            float ex = x - Centre.X;
            float ez = z - Centre.Z;
            float along = ex * Direction.X + ez * Direction.Z;
            float across = ex * Across.X + ez * Across.Z;
            for (int i = 0; i < columnClear.Length; i++)
            {
                if (!columnClear[i])
                {
                    continue;
                }
                // Along must be within Band of the column, across within half a column's spacing
                // plus SideSlack. With a spacing of 2 a point counts up to 1 along and 1.5 across
                // from any clear column's landing.
                if (Math.Abs(along - columnAlong[i]) <= Band
                    && Math.Abs(across - columnSide[i]) <= halfSpacing + SideSlack)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True where (x, z) with an agent above the water level <paramref name="level"/> falls
        /// within the direct bound at its landing — the column's footprint that reaches its
        /// level, rather than the whisker's average.
        /// </summary>
        public bool Lands(float x, float z, float level)
        {
            for (int column = 0; column < columnClear.Length; column++)
            {
                if (ColumnLands(column, x, z, level))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True where (x, z) with an agent above the water level <paramref name="level"/> reads
        /// <paramref name="column"/>'s own landing: the column's level meeting the band's own,
        /// the footprint along its level, the standing slack across it. The bound's rider reads
        /// the band through the carrying column only — folding the agent's feet into
        /// another column's reach lets a side ride up through its column away from where it sits.
        /// </summary>
        public bool ColumnLands(int column, float x, float z, float level)
        {
            // The negated test rejects a NaN level as well as one more than PoolTolerance from the
            // column's level. An out-of-range column index gives false rather than throwing.
            if (column < 0 || column >= columnClear.Length || !columnClear[column]
                || !(Math.Abs(level - columnLevel[column]) <= PoolTolerance))
            {
                return false;
            }
            float ex = x - Centre.X;
            float ez = z - Centre.Z;
            float along = ex * Direction.X + ez * Direction.Z;
            float across = ex * Across.X + ez * Across.Z;
            return Math.Abs(along - columnAlong[column]) <= Band
                && Math.Abs(across - columnSide[column]) <= halfSpacing + SideSlack;
        }

        /// <summary>The landing band's extent on the ground: the whisker's footprint over the
        /// band's plane, the band's own run across the line, any column's half-spacing to either
        /// side of it plus the side slack — the agent's feet stand where the column lands. Where
        /// the whisker barely touched the terrain the centre stands in both — the sides' bound
        /// never bounds away from the landing's own reach of it.</summary>
        public void BandBounds(
            out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // Each clear column adds a square of half-side Band + halfSpacing + SideSlack around
            // its landing, rebuilt from its stored along and side values; with a spacing of 2 the
            // half-side is 2.5.
            float reach = Band + halfSpacing + SideSlack;
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            for (int i = 0; i < columnClear.Length; i++)
            {
                if (!columnClear[i])
                {
                    continue;
                }
                float x = Centre.X + Direction.X * columnAlong[i] + Across.X * columnSide[i];
                float z = Centre.Z + Direction.Z * columnAlong[i] + Across.Z * columnSide[i];
                minX = Math.Min(minX, x - reach);
                minZ = Math.Min(minZ, z - reach);
                maxX = Math.Max(maxX, x + reach);
                maxZ = Math.Max(maxZ, z + reach);
            }
            // minX can only exceed maxX when no column was clear; the box then collapses to the
            // centre point instead of staying inverted.
            if (minX > maxX)
            {
                minX = maxX = Centre.X;
                minZ = maxZ = Centre.Z;
            }
        }

        /// <summary>
        /// True where (x, <paramref name="level"/>, z) stands on the fall's own water: the span's
        /// foot run to a point a margin past its edge — it carries communication past those edges,
        /// so a side jut off the span supports an agent exactly as the drape does, and the curve's
        /// foot stands where it rides through the foot's line — or, within the column's
        /// fall share, over the floor under its whisker: the column nearest the body stands over
        /// — its own run where the column sheets, the floor between centres where it has
        /// gapped — any level, shore included, since the swollen pour swallows the bank around
        /// its chute, whisker included — the fullness of that column, standing or pasted — the
        /// bound serves every fall-active column the nearest-body input selects, so a side on a
        /// filling-out pour's or another band's column reads the bound the column's own mask
        /// raised.
        /// </summary>
        public bool IsDrape(float x, float level, float z, float fallMask)
        {
            // The fall mask must reach DrapeMask and the span's own drape test must pass within
            // DrapeReach before the along check is made.
            if (fallMask >= DrapeMask && Span.IsOnDrape(new Float3(x, level, z), DrapeReach))
            {
                // Relative to the foot's centre, the lip's own terms the span was built in.
                float aheadOfFoot = (x - Span.Lip.X) * drapeAxis.X
                    + (z - Span.Lip.Z) * drapeAxis.Z;
                // Both ends are exclusive: a point at the lip, or at or beyond the foot's offset,
                // is not on the drape, and a footAlong of zero or less makes this always false.
                return aheadOfFoot > 0f && aheadOfFoot < footAlong;
            }
            return false;
        }

        /// <summary>
        /// True where an agent above the band's standing level stands past the edge of the fall's
        /// water a lateral step across — over what only it rests on: downhill of the band,
        /// short of the run's own reach onto the floor beside it, and within the sides past the
        /// lip's footprint just the same. Reaching there means stepping clear the fall's bound
        /// at a station bare floor stood under — the ladders the wall places back on the whole
        /// pitch resume beyond it.
        /// </summary>
        public bool IsPastLip(float x, float z, float level)
        {
            // The instance form passes Emitter's lip, not Span's, together with this landing's
            // centre, direction, across and half width.
            return IsPastLip(Emitter.Lip, Centre, Direction, Across, HalfWidth, x, z, level);
        }

        /// <summary>
        /// <see cref="IsPastLip(float, float, float)"/> for a region captured apart from its
        /// emitter — the geometry alone carries it, so the fall's registration can capture the
        /// region the bound acts in and the edits let go of.
        /// </summary>
        public static bool IsPastLip(Float3 lip, Float3 centre, Float3 direction, Float3 across,
            float halfWidth, float x, float z, float level)
        {
            // Written as a negation so a NaN level returns false; the level must stand more than
            // PoolTolerance above the landing centre's height.
            if (!(level > centre.Y + PoolTolerance))
            {
                return false;
            }
            // downhill is measured from the lip, across from the landing centre. The reach runs
            // from the lip to the centre along the direction, plus Band. With the centre 3 ahead
            // of the lip, points just past 0 up to 4 qualify, within halfWidth + SideSlack either
            // side of the centre.
            float downhill = (x - lip.X) * direction.X + (z - lip.Z) * direction.Z;
            float reach = (centre.X - lip.X) * direction.X + (centre.Z - lip.Z) * direction.Z
                + Band;
            float across1 = (x - centre.X) * across.X + (z - centre.Z) * across.Z;
            return downhill > 0f && downhill <= reach
                && Math.Abs(across1) <= halfWidth + SideSlack;
        }

        /// <summary>
        /// True where an agent standing at <paramref name="level"/> stands on water of the pose's
        /// lake: the emitter's own pool — its deepest reach below its line, over the span's
        /// channel run, at its own levels. A side at another level within a column's footprint —
        /// the side capped past the pour's own level, or past the foot's end, where the kernel's
        /// stations run on off the line the terrain found the fall its own way through — is not
        /// the pool's water: those agents stand on their own ground, already settled, and the
        /// bound's scale with the bound's field says where a drifter headed for the pool —
        /// already settled there.
        /// </summary>
        public bool IsPool(float level)
        {
            // The pool runs from the lowest to the highest clear column level, widened by
            // PoolTolerance each way: levels 10 and 12 accept 9.5 through 12.5 inclusive.
            return level >= minLevel - PoolTolerance && level <= maxLevel + PoolTolerance;
        }
    }
}
