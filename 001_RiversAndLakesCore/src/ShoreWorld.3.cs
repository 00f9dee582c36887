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
            return PlanId == other.PlanId && Zone.Equals(other.Zone) && Inputs == other.Inputs;
        }

        public override bool Equals(object obj)
        {
            return obj is ShoreTileKey && Equals((ShoreTileKey)obj);
        }

        public override int GetHashCode()
        {
            // Only plan, zone and inputs feed the hash, matching Equals.
            return PlanId.GetHashCode() * 397 ^ Zone.GetHashCode() * 31 ^ Inputs.GetHashCode();
        }

        public override string ToString()
        {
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
        /// <summary>
        /// Zones and Boxes are parallel: zone k's box is Boxes[4k..4k+3].
        /// </summary>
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
                // Cells of one column can sit next to each other, and skipping repeats of the
                // previous column avoids redoing the same box update; a column that comes back
                // later is simply folded in again.
                if (i == prevI && j == prevJ) continue;
                prevI = i;
                prevJ = j;
                var owner = ShoreZone.Of(i, j);
                int[] box;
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
            // Sorting with CompareZones makes the zone order independent of dictionary order.
            zones.Sort(ShoreWorld.CompareZones);
            var packed = new int[zones.Count * 4];
            for (int z = 0; z < zones.Count; z++) Array.Copy(boxes[zones[z]], 0, packed, z * 4, 4);
            return new ShoreCellZones(zones.ToArray(), packed);
        }

        public static readonly ShoreCellZones None =
            new ShoreCellZones(new ShoreZone[0], new int[0]);
    }

    /// <summary>A body instance plus whether it carves, paints and scatters.</summary>
    public sealed class ShoreWorldBody
    {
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

    /// <summary>Bounded caches of component zone sets, bodies and layer blocks.</summary>
    public sealed class ShoreCache
    {
        readonly ShoreLru<ulong, ShoreCellZones> zones;
        readonly ShoreLru<BodyKey, BodyPart> bodies;
        readonly ShoreLru<ValueTuple<ulong, ShoreZone>, ShoreLayerBlock> blocks;

        public ShoreCache(int blockCapacity = 1024, int componentCapacity = 256,
            int bodyCapacity = 512)
        {
            zones = new ShoreLru<ulong, ShoreCellZones>(componentCapacity);
            bodies = new ShoreLru<BodyKey, BodyPart>(bodyCapacity);
            blocks = new ShoreLru<ValueTuple<ulong, ShoreZone>, ShoreLayerBlock>(blockCapacity);
        }

        public int BlockCount { get { return blocks.Count; } }
        public int ComponentCount { get { return zones.Count; } }
        public int BodyCount { get { return bodies.Count; } }

        public void Clear()
        {
            zones.Clear();
            bodies.Clear();
            blocks.Clear();
        }

        /// <summary>Give the component and body caches room for twice the given counts.</summary>
        internal void Fit(int components, int bodies)
        {
            zones.Reserve(2 * components);
            this.bodies.Reserve(2 * bodies);
        }

        internal ShoreCellZones Zones(ulong key, SurfaceLattice lattice)
        {
            return zones.GetOrAdd(key, delegate
            {
                return ShoreCellZones.Of(lattice);
            });
        }

        internal BodyPart Body(ulong key, SurfaceLattice lattice, int planIndex, ShoreSettings settings)
        {
            // A body is cached per component key, plan id and settings, so a change to any setting
            // builds a new body.
            var tile = new BodyKey(key, lattice.Plans[planIndex].PlanId, settings);
            return bodies.GetOrAdd(tile, delegate
            {
                var body = ShoreBody.Of(lattice, planIndex, settings);
                return new BodyPart(body, ShoreWorld.ReachZones(lattice, body));
            });
        }

        internal ShoreLayerBlock Block(ulong key, SurfaceLattice lattice, ShoreZone zone)
        {
            return blocks.GetOrAdd(new ValueTuple<ulong, ShoreZone>(key, zone), delegate
            {
                // A dry block is returned as null.
                var block = ShoreLayerBlock.Sample(lattice, zone);
                // A dry block is stored as null, so later lookups of that zone return null and
                // skip sampling again.
                return block.Dry ? null : block;
            });
        }

        internal sealed class BodyPart
        {
            public BodyPart(ShoreBody body, ShoreZone[] reach)
            {
                Body = body;
                Reach = reach;
            }

            public ShoreBody Body { get; }
            public ShoreZone[] Reach { get; }
        }

        readonly struct BodyKey : IEquatable<BodyKey>
        {
            readonly ulong component;
            readonly Guid plan;
            readonly int depth, jitter, slope, bankHeight, bankVariation,
                bends, paintWidth, reeds, pebbles, seed;

            public BodyKey(ulong component, Guid plan, ShoreSettings settings)
            {
                this.component = component;
                this.plan = plan;
                // Floats are compared by their bits, so settings that differ in any bit give
                // different keys.
                depth = ShoreWorld.FloatBits(settings.Depth);
                jitter = ShoreWorld.FloatBits(settings.Jitter);
                slope = ShoreWorld.FloatBits(settings.Slope);
                bankHeight = ShoreWorld.FloatBits(settings.BankHeight);
                bankVariation = ShoreWorld.FloatBits(settings.BankVariation);
                bends = ShoreWorld.FloatBits(settings.Bends);
                paintWidth = ShoreWorld.FloatBits(settings.PaintWidth);
                reeds = ShoreWorld.FloatBits(settings.Reeds);
                pebbles = ShoreWorld.FloatBits(settings.Pebbles);
                seed = settings.Seed;
            }

            public bool Equals(BodyKey other)
            {
                return component == other.component && plan == other.plan
                    && depth == other.depth && jitter == other.jitter
                    && slope == other.slope && bankHeight == other.bankHeight
                    && bankVariation == other.bankVariation && bends == other.bends
                    && paintWidth == other.paintWidth && reeds == other.reeds
                    && pebbles == other.pebbles && seed == other.seed;
            }

            public override bool Equals(object obj)
            {
                return obj is BodyKey && Equals((BodyKey)obj);
            }

            public override int GetHashCode()
            {
                // Paint width, reeds and pebbles are left out of the hash but still checked by
                // Equals, so keys that differ only there share a bucket but stay distinct.
                return (((((((component.GetHashCode() * 397 ^ plan.GetHashCode()) * 397 ^ depth) * 397 ^ jitter)
                    * 397 ^ slope) * 397 ^ bankHeight) * 397 ^ bankVariation) * 397 ^ bends) * 397 ^ seed;
            }
        }
    }
}
