namespace RiversAndLakes.Core
{
    /// <summary>
    /// A fall's landing: the band around the solved sheet's landing point, the axis
    /// and the level there, and which of the sheet's columns reach it clear of the
    /// ground. A traced sheet hands over each column's own landing; any other sheet
    /// keeps each column's path from the lip down to the row where the whole drop is
    /// reached, for Occlude to test against the ground.
    /// </summary>
    public sealed class FallLanding
    {
        /// <summary>How far along the fall the landing's band runs, either way from
        /// its centre.</summary>
        public const float Band = 1f;

        /// <summary>How far sideways past the landing's half width, or a traced
        /// column's half spacing, the band runs.</summary>
        public const float SideSlack = 0.5f;

        /// <summary>The share of the free-fall plunge speed the landing carries.</summary>
        public const float ImpactSpeedShare = 0.5f;

        /// <summary>The reach handed to the emitter's drape test.</summary>
        public const float DrapeReach = 1f;

        /// <summary>The least fall mask that still counts as drape.</summary>
        public const float DrapeMask = 0.5f;

        /// <summary>How far above or below the landing's centre a level still counts
        /// as its pool.</summary>
        public const float PoolTolerance = 0.5f;

        /// <summary>How far the ground must stand above a column's path to block it.</summary>
        public const float OcclusionDepth = 0f;

        /// <summary>Path points no higher than this above the landing's centre are not
        /// tested for occlusion.</summary>
        public const float OcclusionClearance = 0.25f;

        /// <summary>
        /// The plan unit vector from lip to foot that IsDrape measures positions along.
        /// </summary>
        private readonly Float3 drapeAxis;
        private readonly float[] columnSide;
        private readonly bool[] columnClear;
        /// <summary>
        /// Null for a traced sheet, which lands each column itself and has no paths to test.
        /// </summary>
        private readonly Float3[][] columnPath;
        private readonly bool traced;

        // Half the spacing between a traced sheet's columns: the sideways reach each
        // clear column's landing covers.
        private readonly float halfSpacing;

        // Each traced column's landing along the fall's direction, alongside
        // `columnSide`'s across-axis placement.
        private readonly float[] columnAlong;

        private FallLanding(PlanVolumes.FallEmitter emitter, FallSheet.Result sheet, bool inLake)
        {
            Emitter = emitter;
            InLake = inLake;

            Centre = sheet.Landing;
            Direction = sheet.Direction;
            Across = sheet.Across;
            HalfWidth = sheet.LandingHalfWidth;
            Drop = sheet.TotalDrop;
            // Half the free-fall speed over the whole drop, never below the lip
            // speed, capped.
            float legacy_speed = System.Math.Max(0f, sheet.LipSpeed);
            // Free-fall speed at the foot from v² = v0² + 2gh; a 2 m/s lip over a 5 m drop gives
            // √(4 + 98.1) ≈ 10.1.
            float plunge_speed = (float)System.Math.Sqrt(legacy_speed * legacy_speed + 2f * 9.81f * System.Math.Max(0f, Drop));
            // Half of that, but never under the lip speed and never over 5: the 10.1 example lands
            // at 5.
            Speed = System.Math.Min(5f, System.Math.Max(legacy_speed, 0.5f * plunge_speed));

            // The fall's own axis across the ground plane, lip to foot; where the
            // two coincide, the emitter's planned direction instead.
            float axis_x = emitter.Foot.X - emitter.Lip.X;
            float axis_z = emitter.Foot.Z - emitter.Lip.Z;
            float axis_length = (float)System.Math.Sqrt(axis_x * axis_x + axis_z * axis_z);
            // A lip and foot closer than a millimetre in plan give no reliable direction.
            if (axis_length > 1e-3f)
            {
                drapeAxis = new Float3(axis_x / axis_length, 0f, axis_z / axis_length);
            }
            else
            {
                drapeAxis = new Float3(emitter.Direction.X, 0f, emitter.Direction.Z).Normalized();
            }

            // A traced sheet gives one landing per column; a NaN landing is a
            // column that does not land clear.
            if (sheet.Traced && sheet.ColumnLandings != null && sheet.ColumnLandings.Length == sheet.Columns)
            {
                traced = true;
                halfSpacing = 0.5f * sheet.ColumnSpacing;
                columnSide = new float[sheet.Columns];
                columnAlong = new float[sheet.Columns];
                columnClear = new bool[sheet.Columns];
                for (int column = 0; column < sheet.Columns; column++)
                {
                    var landing = sheet.ColumnLandings[column];
                    bool clear = !float.IsNaN(landing.X);
                    columnClear[column] = clear;
                    columnSide[column] = clear
                        ? (landing.X - Centre.X) * Across.X + (landing.Z - Centre.Z) * Across.Z
                        : float.NaN;
                    columnAlong[column] = clear
                        ? (landing.X - Centre.X) * Direction.X + (landing.Z - Centre.Z) * Direction.Z
                        : float.NaN;
                }
                return;
            }

            // The first row past the lip that has fallen the whole drop, or the last row.
            int drapeRow = sheet.Rows - 1;
            for (int row = sheet.LipRow; row < sheet.Rows; row++)
            {
                if (sheet.RowDrops[row] >= Drop)
                {
                    drapeRow = row;
                    break;
                }
            }

            columnSide = new float[sheet.Columns];
            columnClear = new bool[sheet.Columns];
            columnPath = new Float3[sheet.Columns][];
            for (int column = 0; column < sheet.Columns; column++)
            {
                var point = sheet.Positions[drapeRow * sheet.Columns + column];
                // Signed distance from the centre along the sheet's Across direction.
                columnSide[column] = (point.X - Centre.X) * Across.X + (point.Z - Centre.Z) * Across.Z;
                // The columns start clear until Occlude tests them.
                columnClear[column] = true;

                // Lip-to-landing order, top to bottom — the track Occlude walks.
                var track = new Float3[drapeRow - sheet.LipRow + 1];
                for (int row = sheet.LipRow; row <= drapeRow; row++)
                    track[row - sheet.LipRow] = sheet.Positions[row * sheet.Columns + column];
                columnPath[column] = track;
            }
        }

        /// <summary>
        /// Set from the caller and kept only as given; nothing here derives it.
        /// </summary>
        public bool InLake { get; }

        /// <summary>How many columns the landing holds.</summary>
        public int Columns => columnClear.Length;

        /// <summary>How many columns reach the landing clear.</summary>
        public int ClearColumns
        {
            get
            {
                int count = 0;
                for (int column = 0; column < columnClear.Length; column++)
                    count += columnClear[column] ? 1 : 0;
                return count;
            }
        }

        /// <summary>Marks each untraced column whose path from the lip has ground
        /// standing above it as blocked; traced columns keep their own answer.</summary>
        public void Occlude(System.Func<float, float, float> ground)
        {
            if (ground == null) throw new System.ArgumentNullException(nameof(ground));
            if (traced) return;
            // Reset first so Occlude can be run again against different ground without earlier
            // blocks carrying over.
            for (int column = 0; column < columnPath.Length; column++)
                columnClear[column] = true;
            for (int column = 0; column < columnPath.Length; column++)
            {
                foreach (var point in columnPath[column])
                {
                    // Points near the landing's level sit at the pool's own ground and would
                    // always read as blocked.
                    if (point.Y <= Centre.Y + OcclusionClearance) continue;
                    float groundHeight = ground(point.X, point.Z);
                    // NaN ground, meaning no sample there, never blocks a column.
                    if (!float.IsNaN(groundHeight) && groundHeight > point.Y + OcclusionDepth)
                    {
                        columnClear[column] = false;
                        break;
                    }
                }
            }
        }

        /// <summary>Appends every value the landing holds, for comparing landings.</summary>
        public void AppendSignature(System.Collections.Generic.List<float> into)
        {
            if (into == null) throw new System.ArgumentNullException(nameof(into));
            into.Add(InLake ? 1f : 0f);
            into.Add(traced ? 1f : 0f);
            AppendSignature(into, Centre);
            AppendSignature(into, Direction);
            AppendSignature(into, Across);
            AppendSignature(into, drapeAxis);
            into.Add(HalfWidth);
            into.Add(Drop);
            into.Add(Speed);
            into.Add(halfSpacing);
            // The column count is written before the per-column data so landings with different
            // counts cannot read alike.
            into.Add(columnClear.Length);
            for (int column = 0; column < columnClear.Length; column++)
            {
                into.Add(columnClear[column] ? 1f : 0f);
                into.Add(columnSide[column]);
                // Zeros stand in for arrays a landing lacks, keeping the layout the same length
                // per column in both kinds.
                into.Add(columnAlong != null ? columnAlong[column] : 0f);
                Float3[] path = columnPath != null ? columnPath[column] : null;
                into.Add(path != null ? path.Length : 0);
                if (path != null)
                {
                    for (int point = 0; point < path.Length; point++)
                        AppendSignature(into, path[point]);
                }
            }
        }

        private static void AppendSignature(System.Collections.Generic.List<float> into, Float3 v)
        {
            into.Add(v.X);
            into.Add(v.Y);
            into.Add(v.Z);
        }

        /// <summary>Whether the column nearest this sideways offset is clear.</summary>
        private bool ClearAt(float side)
        {
            int nearest = -1;
            float best = float.MaxValue;
            for (int column = 0; column < columnSide.Length; column++)
            {
                float distance = System.Math.Abs(side - columnSide[column]);
                if (distance < best)
                {
                    best = distance;
                    nearest = column;
                }
            }
            // With no columns every offset reads as clear.
            return nearest < 0 || columnClear[nearest];
        }

        public PlanVolumes.FallEmitter Emitter { get; }
        public Float3 Centre { get; }
        public Float3 Direction { get; }
        public Float3 Across { get; }
        public float HalfWidth { get; }
        public float Drop { get; }
        public float Speed { get; }

        /// <summary>The landing of the emitter's sheet built with default settings.</summary>
        public static FallLanding Of(PlanVolumes.FallEmitter emitter, bool inLake = false)
        {
            if (emitter == null) throw new System.ArgumentNullException(nameof(emitter));
            return Of(emitter, FallSheet.Build(emitter, (FallSheet.Settings)null), inLake);
        }

        /// <summary>The landing of a solved sheet; null where the sheet is empty.</summary>
        public static FallLanding Of(PlanVolumes.FallEmitter emitter, FallSheet.Result sheet, bool inLake = false)
        {
            if (emitter == null) throw new System.ArgumentNullException(nameof(emitter));
            // A sheet with no positions or no core indices gives no landing, so callers must
            // handle null.
            if (sheet == null || sheet.Positions.Count == 0 || sheet.CoreIndices.Count == 0) return null;
            return new FallLanding(emitter, sheet, inLake);
        }

        /// <summary>Whether a point in the plane lies in the landing's band over a
        /// clear column.</summary>
        public bool Covers(float x, float z)
        {
            float dx = x - Centre.X;
            float dz = z - Centre.Z;
            float along = dx * Direction.X + dz * Direction.Z;
            float side = dx * Across.X + dz * Across.Z;
            if (traced)
            {
                for (int column = 0; column < columnClear.Length; column++)
                {
                    // Each clear traced column covers its own patch: the band either way along,
                    // half a spacing plus the slack sideways.
                    if (columnClear[column]
                        && System.Math.Abs(along - columnAlong[column]) <= Band
                        && System.Math.Abs(side - columnSide[column]) <= halfSpacing + SideSlack)
                        return true;
                }
                return false;
            }
            // An untraced landing is one box about the centre, then narrowed to the nearest
            // column's clear flag.
            return along >= -Band && along <= Band && System.Math.Abs(side) <= HalfWidth + SideSlack && ClearAt(side);
        }

        /// <summary>An axis-aligned box around the landing's band.</summary>
        public void BandBounds(out float minX, out float minZ, out float maxX, out float maxZ)
        {
            if (traced)
            {
                float reach = Band + halfSpacing + SideSlack;
                minX = minZ = float.MaxValue;
                maxX = maxZ = float.MinValue;
                for (int column = 0; column < columnClear.Length; column++)
                {
                    if (!columnClear[column]) continue;
                    float x = Centre.X + Direction.X * columnAlong[column] + Across.X * columnSide[column];
                    float z = Centre.Z + Direction.Z * columnAlong[column] + Across.Z * columnSide[column];
                    minX = System.Math.Min(minX, x - reach);
                    minZ = System.Math.Min(minZ, z - reach);
                    maxX = System.Math.Max(maxX, x + reach);
                    maxZ = System.Math.Max(maxZ, z + reach);
                }
                // With no clear column the box is left inverted, so it is collapsed to the
                // centre's point.
                if (minX > maxX)
                {
                    minX = maxX = Centre.X;
                    minZ = maxZ = Centre.Z;
                }
                return;
            }
            // The same half size on both axes keeps the box wide enough whatever way the fall
            // faces.
            float half = Band + HalfWidth + SideSlack;
            minX = Centre.X - half;
            minZ = Centre.Z - half;
            maxX = Centre.X + half;
            maxZ = Centre.Z + half;
        }

        /// <summary>Whether a point is on the fall's drape, strictly between the lip
        /// and the foot along the fall's axis.</summary>
        public bool IsDrape(float x, float level, float z, float fallMask)
        {
            // The negated test also rejects a NaN mask.
            if (!(fallMask >= DrapeMask) || !Emitter.IsOnDrape(new Float3(x, level, z), DrapeReach)) return false;
            float fromLip = (x - Emitter.Lip.X) * drapeAxis.X + (z - Emitter.Lip.Z) * drapeAxis.Z;
            float toFoot = (Emitter.Foot.X - x) * drapeAxis.X + (Emitter.Foot.Z - z) * drapeAxis.Z;
            return fromLip > 0f && toFoot > 0f;
        }

        public bool IsPastLip(float x, float z, float level)
            => IsPastLip(Emitter.Lip, Centre, Direction, Across, HalfWidth, x, z, level);

        /// <summary>Whether a point above the landing's level lies past the lip, no
        /// farther than the band past the landing's centre, and within the band's
        /// sideways reach.</summary>
        public static bool IsPastLip(Float3 lip, Float3 centre, Float3 direction, Float3 across, float halfWidth, float x, float z, float level)
        {
            // Levels at or near the pool, within the tolerance, are never counted as past the lip.
            if (!(level > centre.Y + PoolTolerance)) return false;
            float along = (x - lip.X) * direction.X + (z - lip.Z) * direction.Z;
            // The limit is the landing's centre distance from the lip along the fall, plus the
            // band.
            float limit = (centre.X - lip.X) * direction.X + (centre.Z - lip.Z) * direction.Z + Band;
            float side = (x - centre.X) * across.X + (z - centre.Z) * across.Z;
            return along > 0f && along <= limit && System.Math.Abs(side) <= halfWidth + SideSlack;
        }

        /// <summary>Whether a level reads as the landing's pool.</summary>
        public bool IsPool(float level)
            => level >= Centre.Y - PoolTolerance && level <= Centre.Y + PoolTolerance;
    }
}
