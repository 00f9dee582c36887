using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One lattice the world folds from: its members, its pending key while a build is landing, and
    /// the zones its cells lie in.</summary>
    public sealed class ShoreComponent
    {
        internal ShoreComponent(ulong key, SurfaceLattice lattice, List<Guid> members, ShoreCellZones zones, ulong pendingKey = 0)
        {
            Key = key;
            Lattice = lattice;
            Members = members;
            Zones = zones;
            PendingKey = pendingKey;
        }

        public ulong Key { get; }

        /// <summary>
        /// A pending key of zero reads as not pending, so zero can never name a pending build.
        /// </summary>
        public bool Pending => PendingKey != 0;

        public ulong PendingKey { get; }

        public SurfaceLattice Lattice { get; }

        public IReadOnlyList<Guid> Members { get; }

        public IReadOnlyList<ShoreZone> CellZones => Zones.Zones;

        internal ShoreCellZones Zones { get; }
    }

    /// <summary>
    /// The zones a lattice's cells lie in, each with the bounding box of its cells and one bit row per
    /// grid row of that box marking which columns hold cells.
    /// </summary>
    internal sealed class ShoreCellZones
    {
        private readonly int[] rowStart;
        private readonly ulong[] rows;

        private ShoreCellZones(ShoreZone[] zones, int[] boxes, int[] rowStart, ulong[] rows)
        {
            Zones = zones;
            Boxes = boxes;
            this.rowStart = rowStart;
            this.rows = rows;
        }

        public ShoreZone[] Zones { get; }

        public int[] Boxes { get; }

        /// <summary>
        /// Whether any cell lies in columns i0..i1 of rows j0..j1 at this slot. Columns count from
        /// the zone's MinX, and rows must lie inside the slot's box. For example, i0 = MinX + 2 and
        /// i1 = MinX + 4 give the span 0b11100.
        /// </summary>
        public bool AnyColumn(int slot, int i0, int j0, int i1, int j1)
        {
            int shift = Zones[slot].MinX, bit = i0 - shift, top = i1 - shift;
            ulong span = (top >= 63 ? ulong.MaxValue : (1UL << (top + 1)) - 1UL) & ~((1UL << bit) - 1UL);
            // Offsets by the box's first row, so rows[at + j] is row j of this slot.
            int at = rowStart[slot] - Boxes[slot * 4 + 1];
            for (int j = j0; j <= j1; j++)
            {
                if ((rows[at + j] & span) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two passes over the cells: one finds the zones and their boxes, the next sets the bits.
        /// A cell in the same column as the one just before it is skipped.
        /// </summary>
        public static ShoreCellZones Of(SurfaceLattice lattice)
        {
            // One pass learns every zone any cell lies in, and the bounding box of its cells in it.
            var spans = new Dictionary<ShoreZone, int[]>();
            int lastI = int.MinValue, lastJ = int.MinValue;
            for (int g = 0; g < lattice.CellCount; g++)
            {
                int i = lattice.CellI(g), j = lattice.CellJ(g);
                if (i == lastI && j == lastJ)
                {
                    continue;
                }

                lastI = i;
                lastJ = j;
                ShoreZone zone = ShoreZone.Of(i, j);
                if (!spans.TryGetValue(zone, out int[] box))
                {
                    spans.Add(zone, new[] { i, j, i, j });
                }
                else
                {
                    if (i < box[0]) { box[0] = i; }
                    if (j < box[1]) { box[1] = j; }
                    if (i > box[2]) { box[2] = i; }
                    if (j > box[3]) { box[3] = j; }
                }
            }

            // The zones in a fixed order, with their boxes and where each zone's rows start.
            var zoneList = new List<ShoreZone>(spans.Keys);
            // Sorting fixes the slot order, since a dictionary's key order is not fixed.
            zoneList.Sort(ShoreWorld.CompareZones);
            var boxes = new int[zoneList.Count * 4];
            var rowStart = new int[zoneList.Count];
            var index = new Dictionary<ShoreZone, int>();
            int total = 0;
            for (int k = 0; k < zoneList.Count; k++)
            {
                int[] box = spans[zoneList[k]];
                Array.Copy(box, 0, boxes, k * 4, 4);
                rowStart[k] = total;
                // One row per row of the box. A box over rows 10..14 takes 5 rows.
                total += box[3] - box[1] + 1;
                index.Add(zoneList[k], k);
            }

            // One bit row per row of every zone's box.
            var rows = new ulong[total];
            lastI = int.MinValue;
            lastJ = int.MinValue;
            for (int g = 0; g < lattice.CellCount; g++)
            {
                int i = lattice.CellI(g), j = lattice.CellJ(g);
                if (i == lastI && j == lastJ)
                {
                    continue;
                }

                lastI = i;
                lastJ = j;
                ShoreZone zone = ShoreZone.Of(i, j);
                int slot = index[zone];
                // The bit is the column's offset from the zone's MinX.
                rows[rowStart[slot] + j - boxes[slot * 4 + 1]] |= 1UL << (i - zone.MinX);
            }

            return new ShoreCellZones(zoneList.ToArray(), boxes, rowStart, rows);
        }

        /// <summary>
        /// A lattice with no zones.
        /// </summary>
        public static readonly ShoreCellZones None = new ShoreCellZones(new ShoreZone[0], new int[0], new int[0], new ulong[0]);
    }
}
