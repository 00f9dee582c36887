using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class SurfaceLattice
    {
        /// <summary>
        /// A fall in the water's own terms: Lip is its high end and Foot its low end, whichever
        /// way the plan's samples run, with the face's frame (Down from lip to foot, Across from
        /// its left to its right) and the reaches above and below it.
        /// </summary>
        public sealed class FallFrame : FallBreak
        {
            /// This frame's index in Breaks.
            public int Break { get; internal set; }
            public SurfaceContribution.FallSpan Span { get; internal set; }

            /// The water runs against sample order: the lip stands at the span's foot station.
            public bool Uphill { get; internal set; }

            /// The reach at the lip's level and the one at the foot's.
            public int UpperReach { get; internal set; }
            public int LowerReach { get; internal set; }

            /// Unit direction the water falls, on the ground plane.
            public Float2 Down { get; internal set; }

            /// Unit direction across the face, from its left to its right looking down it.
            public Float2 Across { get; internal set; }

            /// The channel's half-width at the foot and the face's.
            public float FootHalfWidth { get; internal set; }
            public float FootFaceHalfWidth { get; internal set; }

            /// The lip across the face, left to right, one point per drape column.
            public Float2[] LipLine { get; internal set; }

            /// Per drape column, the chart holding its lip or foot end; -1 for none.
            public int[] LipOwners { get; internal set; }
            public int[] FootOwners { get; internal set; }

            /// Halfway between the lip's level and the foot's.
            public float Middle => 0.5f * (Lip.Y + Foot.Y);

            /// How far past the lip line a point lies along Down; negative behind it.
            public float Past(float x, float z) => (x - Lip.X) * Down.X + (z - Lip.Z) * Down.Y;

            /// How far right of the lip's centre a point lies along Across.
            public float Lateral(float x, float z) => (x - Lip.X) * Across.X + (z - Lip.Z) * Across.Y;

            /// How far past the foot a point lies along Down.
            public float FootPast(float x, float z) => (x - Foot.X) * Down.X + (z - Foot.Z) * Down.Y;

            /// How far right of the foot's centre a point lies along Across.
            public float FootLateral(float x, float z) => (x - Foot.X) * Across.X + (z - Foot.Z) * Across.Y;
        }

        /// <summary>
        /// A fall's lip as the chart above it sees it: the line where the chart's surface stops,
        /// and the corridor past it (Past 0 to End, Lateral -Reach to Reach) the falling water
        /// takes, which the chart's wet polygons may not enter.
        /// </summary>
        public sealed class LipCut
        {
            internal LipCut(FallFrame frame, float end, Float2[] row)
            {
                Centre = new Float2(frame.Lip.X, frame.Lip.Z);
                Across = frame.Across;
                Down = frame.Down;
                HalfWidth = frame.HalfWidth;
                Reach = frame.HalfWidth;
                Level = frame.Lip.Y;
                End = end;
                Row = row;
                Left = Centre - Across * HalfWidth;
                Right = Centre + Across * HalfWidth;
            }

            public Float2 Centre { get; }

            /// Unit direction from Left to Right.
            public Float2 Across { get; }
            public Float2 Down { get; }
            public float HalfWidth { get; }

            /// The corridor's half-width across.
            public float Reach { get; }

            /// The corridor's length past the lip line.
            public float End { get; }
            public float Level { get; }
            public Float2 Left { get; }
            public Float2 Right { get; }

            /// The break's lip row (LipRowOf), shared by reference.
            public Float2[] Row { get; }

            public float Past(float x, float z) => (x - Centre.X) * Down.X + (z - Centre.Y) * Down.Y;
            public float Lateral(float x, float z) => (x - Centre.X) * Across.X + (z - Centre.Y) * Across.Y;
        }

        public sealed partial class Chart
        {
            /// The lips of falls whose upper water this chart carries.
            public List<LipCut> Lips { get; } = new List<LipCut>();

            /// Points the chart's wet outline must pass through: its lips' ends.
            public IReadOnlyList<Float2> Corners => corners;

            internal readonly List<Float2> corners = new List<Float2>();
        }

        private Float2[][] lipRows;
        private Float2[][] footRows;
        private int[] basins;
        private ColumnTiles columns;

        /// <summary>
        /// The grid's columns within the settings' margin of a cell, tiled, for rasters over the
        /// lattice.
        /// </summary>
        internal ColumnTiles Columns
        {
            get
            {
                if (columns == null)
                {
                    var builder = new ColumnTiles.Builder(MinI, MinJ, GridWidth, GridHeight, Settings.ColumnMargin);
                    for (int cell = 0; cell < cellI.Length; cell++)
                        builder.Add(cellI[cell], cellJ[cell]);
                    columns = builder.Build();
                }
                return columns;
            }
        }

        /// The lip row of a break: the joints between its drape's columns at the lip.
        public Float2[] LipRowOf(int fall) => lipRows != null && fall >= 0 && fall < lipRows.Length ? lipRows[fall] : null;

        /// The foot row of a break.
        public Float2[] FootRowOf(int fall) => footRows != null && fall >= 0 && fall < footRows.Length ? footRows[fall] : null;

        /// <summary>
        /// The water at one end of a fall a cell holds, -1 for none: 2 × break for the water at the
        /// lip, one more for the water at the foot.
        /// </summary>
        public int BasinOf(int cell) => basins != null && cell >= 0 && cell < basins.Length ? basins[cell] : -1;

        /// The fall a basin lies at.
        public int BasinSite(int basin) => basin < 0 ? -1 : basin / 2;

        /// <summary>
        /// Whether a cell carries the water at the lip (or foot) of a fall: a non-drape cell
        /// within reach of that end holding the plan's reach there.
        /// </summary>
        public bool IsEndWater(int cell, FallFrame frame, bool atFoot)
        {
            if (frame == null || cell < 0 || cell >= cellI.Length || (flags[cell] & CellFlags.Drape) != 0)
                return false;
            Float3 end = atFoot ? frame.Foot : frame.Lip;
            float reach = (atFoot ? frame.FootHalfWidth : frame.HalfWidth) + 2 * GutterCells + 1;
            float dx = cellI[cell] + 0.5f - end.X, dz = cellJ[cell] + 0.5f - end.Z;
            if (dx * dx + dz * dz > reach * reach)
                return false;
            int wanted = atFoot ? frame.LowerReach : frame.UpperReach;
            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                if (members[k].Plan == frame.Plan && members[k].Reach == wanted && !members[k].Drape)
                    return true;
            return false;
        }

        /// <summary>
        /// The frame of one fall span: the lip at the high end, with the face's frame turned to the
        /// way the water falls.
        /// </summary>
        private FallFrame Frame(SurfaceContribution contribution, SurfaceContribution.FallSpan span)
        {
            bool uphill = span.LipLevel < span.FootLevel;
            float lipStation = uphill ? span.Foot : span.Lip;
            float footStation = uphill ? span.Lip : span.Foot;
            int upperReach = uphill ? span.Lower : span.Upper;
            int lowerReach = uphill ? span.Upper : span.Lower;
            SurfaceContribution.ReachProfile upper = contribution.Reaches[upperReach];
            SurfaceContribution.ReachProfile lower = contribution.Reaches[lowerReach];
            Float2 lip = contribution.FacePointAt(span, lipStation, 0f);
            Float2 foot = contribution.FacePointAt(span, footStation, 0f);
            contribution.FaceRightAt(span, lipStation, out float rx, out float rz);
            // In sample order the face runs along (-rz, rx); an uphill fall runs the other way.
            var down = new Float2(-rz, rx);
            if (uphill)
                down = new Float2(rz, -rx);
            var frame = new FallFrame
            {
                Plan = contribution.Index,
                Segment = span.Segment,
                Span = span,
                Uphill = uphill,
                LipStation = lipStation,
                FootStation = footStation,
                UpperReach = upperReach,
                LowerReach = lowerReach,
                Lip = new Float3(lip.X, upper.Height(lipStation), lip.Y),
                Foot = new Float3(foot.X, lower.Height(footStation), foot.Y),
                HalfWidth = contribution.FaceHalfWidthAt(span, lipStation),
                FootFaceHalfWidth = contribution.FaceHalfWidthAt(span, footStation),
                FootHalfWidth = contribution.HalfWidthAt(footStation),
                Down = down,
                Across = new Float2(down.Y, -down.X),
            };
            return frame;
        }

        /// <summary>
        /// Once charts exist: each frame's lip and foot rows, its lip line, the basins at its two
        /// ends, the lip cut on the chart carrying its lip water, and the charts owning its drape
        /// columns' ends.
        /// </summary>
        private void AttachFalls()
        {
            lipRows = new Float2[breaks.Count][];
            footRows = new Float2[breaks.Count][];
            basins = new int[cellI.Length];
            for (int c = 0; c < basins.Length; c++)
                basins[c] = -1;
            var lipSettings = new FallSheet.Settings();

            for (int b = 0; b < breaks.Count; b++)
            {
                FallFrame frame = breaks[b];
                frame.Break = b;
                SurfaceContribution river = contributions[frame.Plan];
                lipRows[b] = SurfaceMesher.StripRow(river, frame, false, lipSettings);
                footRows[b] = SurfaceMesher.StripRow(river, frame, true, null);

                int across = DrapeColumns(river, frame.Span);
                var line = new Float2[across];
                for (int r = 0; r < across; r++)
                {
                    // Column r of the face in sample order is column across - 1 - r looking down
                    // an uphill fall.
                    float s = -1f + 2f * r / (across - 1);
                    int column = frame.Uphill ? across - 1 - r : r;
                    line[column] = river.FacePointAt(frame.Span, frame.LipStation, s);
                }
                frame.LipLine = line;

                for (int end = 0; end < 2; end++)
                {
                    Float3 at = end == 0 ? frame.Lip : frame.Foot;
                    int reach = (int)Math.Ceiling(frame.HalfWidth + 2 * GutterCells + 1);
                    int ci = (int)Math.Floor(at.X), cj = (int)Math.Floor(at.Z);
                    for (int dj = -reach; dj <= reach; dj++)
                        for (int di = -reach; di <= reach; di++)
                        {
                            ColumnCells(ci + di, cj + dj, out int first, out int count);
                            for (int cell = first; cell < first + count; cell++)
                                if (basins[cell] < 0 && IsEndWater(cell, frame, end == 1))
                                    basins[cell] = 2 * b + end;
                        }
                }

                int chart = LipChart(frame);
                if (chart >= 0)
                {
                    float run = Math.Max(0f, frame.Past(frame.Foot.X, frame.Foot.Z));
                    var cut = new LipCut(frame, run + 2 * GutterCells, lipRows[b]);
                    charts[chart].Lips.Add(cut);
                    charts[chart].corners.Add(cut.Left);
                    charts[chart].corners.Add(cut.Right);
                }
            }

            // Owners come last: EndChart reads every chart's lips and both rows.
            foreach (FallFrame frame in breaks)
            {
                SurfaceContribution river = contributions[frame.Plan];
                SurfaceContribution.FallSpan span = frame.Span;
                int across = DrapeColumns(river, span);
                var lipOwners = new int[across];
                var footOwners = new int[across];
                for (int r = 0; r < across; r++)
                {
                    float s = -1f + 2f * r / (across - 1);
                    int column = frame.Uphill ? across - 1 - r : r;
                    Float2 lip = river.FacePointAt(span, frame.LipStation, s);
                    Float2 foot = river.FacePointAt(span, frame.FootStation, s);
                    lipOwners[column] = SurfaceMesher.EndChart(this, frame, false, lip.X, lip.Y);
                    footOwners[column] = SurfaceMesher.EndChart(this, frame, true, foot.X, foot.Y);
                }
                frame.LipOwners = lipOwners;
                frame.FootOwners = footOwners;
            }
        }

        /// <summary>
        /// The drape's column count, as SurfaceMesher.DrapeGrid and StripRow count them: one per
        /// block across the wider end of the face, and at least two.
        /// </summary>
        private static int DrapeColumns(SurfaceContribution river, SurfaceContribution.FallSpan span)
        {
            float u0 = span.Lip, u1 = Math.Max(u0, span.Foot);
            float halfWidth = Math.Max(river.FaceHalfWidthAt(span, u0), river.FaceHalfWidthAt(span, u1));
            return Math.Max(2, (int)Math.Ceiling(2f * halfWidth) + 1);
        }

        /// <summary>
        /// The chart carrying a fall's lip water: that of the charted lip-water cell nearest the
        /// lip; -1 when no chart carries it.
        /// </summary>
        private int LipChart(FallFrame frame)
        {
            int reach = (int)Math.Ceiling(frame.HalfWidth + 2 * GutterCells + 1);
            int ci = (int)Math.Floor(frame.Lip.X), cj = (int)Math.Floor(frame.Lip.Z);
            int best = -1;
            float bestD = float.PositiveInfinity;
            for (int dj = -reach; dj <= reach; dj++)
                for (int di = -reach; di <= reach; di++)
                {
                    ColumnCells(ci + di, cj + dj, out int first, out int count);
                    for (int cell = first; cell < first + count; cell++)
                    {
                        if (chartOf[cell] < 0 || !IsEndWater(cell, frame, false))
                            continue;
                        float dx = cellI[cell] + 0.5f - frame.Lip.X, dz = cellJ[cell] + 0.5f - frame.Lip.Z;
                        float d = dx * dx + dz * dz;
                        if (d < bestD)
                        {
                            bestD = d;
                            best = cell;
                        }
                    }
                }
            return best < 0 ? -1 : chartOf[best];
        }
    }
}
