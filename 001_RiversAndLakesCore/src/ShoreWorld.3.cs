/*
 * Holds the types that tie shore bodies to zones and lattice components. A tile key compares plan,
 * zone and an inputs value by value. A component carries its lattice, its member plan ids and its
 * leaf zones. A world body adds carve, paint and scatter switches to a shore body. A fold entry
 * records one body tile together with the components of its window. ShoreCellZones.Of is the only
 * real logic: it computes a component's zones and tight cell boxes in one pass over the lattice.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public readonly struct ShoreTileKey : IEquatable<ShoreTileKey>
    {
        public ShoreTileKey(Guid planId, ShoreZone zone, ulong inputs)
        {
            PlanId = planId;
            Zone = zone;
            Inputs = inputs;
        }

        public Guid PlanId { get; }
        public ShoreZone Zone { get; }
        public ulong Inputs { get; }

        public bool Equals(ShoreTileKey other)
        {
            // Keys are equal only when all three parts match, so a changed inputs value gives a
            // new key for the same plan and zone.
            return PlanId == other.PlanId && Zone.Equals(other.Zone) && Inputs == other.Inputs;
        }

        public override bool Equals(object obj)
        {
            return obj is ShoreTileKey && Equals((ShoreTileKey)obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so the three hashes are scaled by 397, 31 and 1 and
            // then combined.
            return PlanId.GetHashCode() * 397 ^ Zone.GetHashCode() * 31 ^ Inputs.GetHashCode();
        }

        public override string ToString()
        {
            // The plan id prints as 32 hex digits without hyphens, and the inputs print as 16
            // lowercase hex digits.
            return string.Format("{0:N} {1} {2:x16}", PlanId, Zone, Inputs);
        }
    }

    public sealed class ShoreComponent
    {
        internal ShoreComponent(ulong key, SurfaceLattice lattice,
            List<Guid> members, ShoreCellZones zones)
        {
            Key = key;
            Lattice = lattice;
            Members = members;
            Zones = zones;
        }

        public ulong Key { get; }
        public SurfaceLattice Lattice { get; }
        public IReadOnlyList<Guid> Members { get; }
        public IReadOnlyList<ShoreZone> CellZones { get { return Zones.Zones; } }
        internal ShoreCellZones Zones { get; }
    }

    /// <summary>A component's distinct leaf zones and their tight owner-cell boxes,
    /// ordered by <see cref="ShoreWorld.CompareZones"/>.</summary>
    internal sealed class ShoreCellZones
    {
        ShoreCellZones(ShoreZone[] zones, int[] boxes)
        {
            Zones = zones;
            Boxes = boxes;
        }

        public ShoreZone[] Zones { get; }

        /// <summary>Four ints per zone, X0 Z0 X1 Z1, in the order of Zones.</summary>
        public int[] Boxes { get; }

        /// <summary>One pass over the lattice's cells, skipping repeats of the
        /// previous cell's column.</summary>
        public static ShoreCellZones Of(SurfaceLattice lattice)
        {
            var boxes = new Dictionary<ShoreZone, int[]>();
            int prevI = int.MinValue, prevJ = int.MinValue;
            for (int c = 0; c < lattice.CellCount; c++)
            {
                int i = lattice.CellI(c), j = lattice.CellJ(c);
                // Only a cell in the same column as the cell just before it is skipped. A repeat
                // further away re-applies the same minimum and maximum and leaves the box
                // unchanged.
                if (i == prevI && j == prevJ) continue;
                prevI = i;
                prevJ = j;
                var owner = ShoreZone.Of(i, j);
                int[] box;
                // The first cell of a zone starts a one-cell box, which later cells of that zone
                // widen.
                if (!boxes.TryGetValue(owner, out box))
                    boxes.Add(owner, new[] { i, j, i, j });
                else
                {
                    if (i < box[0]) box[0] = i;
                    if (j < box[1]) box[1] = j;
                    if (i > box[2]) box[2] = i;
                    if (j > box[3]) box[3] = j;
                }
            }
            var zones = new List<ShoreZone>(boxes.Keys);
            // Sorting gives Zones and Boxes one shared order that does not depend on dictionary
            // enumeration.
            zones.Sort(ShoreWorld.CompareZones);
            var packed = new int[zones.Count * 4];
            // Example: the second zone's box lands in packed[4] through packed[7].
            for (int z = 0; z < zones.Count; z++) Array.Copy(boxes[zones[z]], 0, packed, z * 4, 4);
            return new ShoreCellZones(zones.ToArray(), packed);
        }

        /// <summary>
        /// This is a shared empty instance with no zones and no boxes.
        /// </summary>
        public static readonly ShoreCellZones None =
            new ShoreCellZones(new ShoreZone[0], new int[0]);
    }

    /// <summary>A body instance plus whether it carves, paints and scatters.</summary>
    public sealed class ShoreWorldBody
    {
        /// <summary>
        /// When no value is passed, scatters is true.
        /// </summary>
        internal ShoreWorldBody(ShoreBody body, ShoreComponent component,
            ShoreZone[] reach, bool carves, bool paints, bool scatters = true)
        {
            Body = body;
            Component = component;
            Reach = reach;
            Carves = carves;
            Paints = paints;
            Scatters = scatters;
        }

        /// <summary>Whether this body scatters.</summary>
        public bool Scatters { get; }
        public ShoreBody Body { get; }
        public ShoreComponent Component { get; }
        public bool Carves { get; }
        public bool Paints { get; }
        public IReadOnlyList<ShoreZone> Reach { get; }
    }

    /// <summary>One body's tile over one zone, with the components of its window.</summary>
    public sealed class ShoreFoldEntry
    {
        internal ShoreFoldEntry(ShoreWorldBody body, ShoreZone zone,
            ShoreTileKey tile, ShoreComponent[] window)
        {
            Body = body;
            Zone = zone;
            Tile = tile;
            Window = window;
        }

        public ShoreWorldBody Body { get; }
        public ShoreZone Zone { get; }
        public ShoreTileKey Tile { get; }
        public IReadOnlyList<ShoreComponent> Window { get; }
    }
}
