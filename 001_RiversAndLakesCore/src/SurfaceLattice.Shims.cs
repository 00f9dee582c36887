using System;

namespace RiversAndLakes.Core
{
    public sealed partial class SurfaceLattice
    {
        public const float TearStationGap = 3f;
        public const float TearLevelStep = 0.05f;
        public const float TearTurnFactor = 1.5f;

        /// A cell the fill may solve: no drape and no fixed member.
        private bool Fillable(int cell)
        {
            if ((flags[cell] & CellFlags.Drape) != 0)
                return false;
            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                if (members[k].Fixed)
                    return false;
            return true;
        }

        /// A fillable cell of the reach not yet taken, in a free column, whose station offset lies
        /// in [lo, hi] and, on an open river, at least FillEndAnchor inside the reach's ends.
        private bool InBend(int cell, int plan, int reach, float origin, float lo, float hi, bool[] unknown, bool[] columnTaken)
        {
            if (unknown[cell] || !Fillable(cell) || columnTaken[ColumnIndex(cellI[cell], cellJ[cell])])
                return false;
            float station = StationOf(cell, plan, reach);
            if (float.IsNaN(station))
                return false;
            SurfaceContribution river = contributions[plan];
            float offset = Offset(river, station, origin);
            if (offset < lo || offset > hi)
                return false;
            if (river.Closed)
                return true;
            SurfaceContribution.ReachProfile profile = river.Reaches[reach];
            // Open rivers keep a cell of FillEndAnchor at each reach end out of the fill.
            return station >= profile.Start + FillEndAnchor && station <= profile.End - FillEndAnchor;
        }

        /// The station of the cell's footprint member on the reach; NaN without one.
        private float StationOf(int cell, int plan, int reach)
        {
            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
                if (members[k].Footprint && members[k].Plan == plan && members[k].Reach == reach)
                    return members[k].Station;
            return float.NaN;
        }

        /// Station minus origin, wrapped into half a length either way on a closed river.
        private static float Offset(SurfaceContribution river, float station, float origin)
        {
            float offset = station - origin;
            if (river.Closed)
            {
                float half = 0.5f * river.Length;
                // Example: on a loop of length 40 an offset of 25 wraps to -15.
                if (offset > half)
                    offset -= river.Length;
                else if (offset <= -half)
                    offset += river.Length;
            }
            return offset;
        }

        /// Two fillable cells at different levels carrying one river reach whose stations lie
        /// more than TearStationGap apart but within a half turn around the narrower half-width,
        /// and which do not stand in separate columns as plain neighbours.
        private bool Tear(int cell, int other, out int plan, out int reach)
        {
            plan = -1;
            reach = -1;
            if (Math.Abs(height[cell] - height[other]) <= TearLevelStep || !Fillable(cell) || !Fillable(other))
                return false;

            for (int k = memberStart[cell]; k < memberStart[cell] + memberCount[cell]; k++)
            {
                CellMember first = members[k];
                if (!first.Footprint || contributions[first.Plan].IsLake)
                    continue;
                for (int l = memberStart[other]; l < memberStart[other] + memberCount[other]; l++)
                {
                    CellMember second = members[l];
                    if (!second.Footprint || second.Plan != first.Plan || second.Reach != first.Reach)
                        continue;
                    SurfaceContribution river = contributions[first.Plan];
                    float gap = river.StationGap(first.Station, second.Station);
                    // Example: half-widths 2 and 3 give turn 1.5 · π · 2 ≈ 9.4, so station gaps
                    // above 3 and below 9.4 are tears.
                    float turn = TearTurnFactor * (float)Math.PI *
                                 Math.Min(river.HalfWidthAt(first.Station), river.HalfWidthAt(second.Station));
                    if (gap > TearStationGap && gap < turn && !Stacked(cell, other, first, second))
                    {
                        plan = first.Plan;
                        reach = first.Reach;
                        return true;
                    }
                }
            }
            return false;
        }

        /// Whether, near the two cells, some column holds the two stations in different cells.
        private bool Stacked(int cell, int other, CellMember first, CellMember second)
        {
            SurfaceContribution river = contributions[first.Plan];
            // Linked stations are never a stack.
            if (LatticeRules.StationLinked(river.StationGap(first.Station, second.Station)))
                return false;

            // Scans four columns beyond both cells.
            int minI = Math.Min(cellI[cell], cellI[other]) - 4;
            int maxI = Math.Max(cellI[cell], cellI[other]) + 4;
            int minJ = Math.Min(cellJ[cell], cellJ[other]) - 4;
            int maxJ = Math.Max(cellJ[cell], cellJ[other]) + 4;
            for (int j = minJ; j <= maxJ; j++)
                for (int i = minI; i <= maxI; i++)
                {
                    ColumnCells(i, j, out int firstCell, out int count);
                    int nearFirst = -1, nearSecond = -1;
                    for (int c = firstCell; c < firstCell + count; c++)
                        for (int k = memberStart[c]; k < memberStart[c] + memberCount[c]; k++)
                        {
                            CellMember member = members[k];
                            if (member.Plan != first.Plan || member.Reach != first.Reach)
                                continue;
                            if (LatticeRules.StationLinked(river.StationGap(member.Station, first.Station)))
                                nearFirst = c;
                            if (LatticeRules.StationLinked(river.StationGap(member.Station, second.Station)))
                                nearSecond = c;
                        }
                    if (nearFirst >= 0 && nearSecond >= 0 && nearFirst != nearSecond)
                        return true;
                }
            return false;
        }
    }
}
