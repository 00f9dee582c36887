/*
 * Keeps three bounded ShoreLru caches keyed by a ulong component key: one for zone sets, one for
 * bodies with their reach zones, and one for sampled layer blocks. Each lookup method hands its
 * ShoreLru a delegate that builds the value from the given lattice. Clear empties all three caches
 * together.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Bounded caches of component zone sets, bodies and layer blocks.</summary>
    public sealed class ShoreCache
    {
        /// <summary>
        /// Keyed only by the component key, so one key must always stand for the same lattice.
        /// </summary>
        readonly ShoreLru<ulong, ShoreCellZones> zones;
        readonly ShoreLru<BodyKey, BodyPart> bodies;
        /// <summary>
        /// Keyed by component and zone, so one component can hold a separate block for each zone.
        /// </summary>
        readonly ShoreLru<ValueTuple<ulong, ShoreZone>, ShoreLayerBlock> blocks;

        /// <summary>
        /// The capacities go straight to the three caches; the defaults give blocks the most room.
        /// </summary>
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
            // Doubles each count, so Fit(100, 40) reserves 200 zone entries and 80 body entries;
            // the block cache is left as it is.
            zones.Reserve(2 * components);
            this.bodies.Reserve(2 * bodies);
        }

        /// <summary>
        /// The lattice is only read by the delegate that builds the entry; it plays no part in the
        /// key.
        /// </summary>
        internal ShoreCellZones Zones(ulong key, SurfaceLattice lattice)
        {
            return zones.GetOrAdd(key, delegate
            {
                return ShoreCellZones.Of(lattice);
            });
        }

        internal BodyPart Body(ulong key, SurfaceLattice lattice, int planIndex, ShoreSettings settings)
        {
            // The key also takes the plan's id and every setting, so changing a setting or a plan
            // yields a new entry instead of a stale body.
            var tile = new BodyKey(key, lattice.Plans[planIndex].PlanId, settings);
            return bodies.GetOrAdd(tile, delegate
            {
                var body = ShoreBody.Of(lattice, planIndex, settings);
                // Reach zones are worked out together with the body and stored with it, so a cache
                // hit returns both.
                return new BodyPart(body, ShoreWorld.ReachZones(lattice, body));
            });
        }

        /// <summary>
        /// Callers must be ready for a null result, since a dry block comes back as null.
        /// </summary>
        internal ShoreLayerBlock Block(ulong key, SurfaceLattice lattice, ShoreZone zone)
        {
            return blocks.GetOrAdd(new ValueTuple<ulong, ShoreZone>(key, zone), delegate
            {
                // A dry block is returned as null.
                var block = ShoreLayerBlock.Sample(lattice, zone);
                return block.Dry ? null : block;
            });
        }

        /// <summary>
        /// Pairs a body with the zones it reaches, as one cached value.
        /// </summary>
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

        /// <summary>
        /// Equal keys need the same component, plan id, float setting bits and seed.
        /// </summary>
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
                // Float settings are kept as the ints from ShoreWorld.FloatBits, so Equals
                // compares those ints rather than float values.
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

            /// <summary>
            /// Leaves out paintWidth, reeds and pebbles, which Equals still compares; keys that
            /// differ only in those share a hash but stay distinct.
            /// </summary>
            public override int GetHashCode()
            {
                return (((((((component.GetHashCode() * 397 ^ plan.GetHashCode()) * 397 ^ depth) * 397 ^ jitter)
                    * 397 ^ slope) * 397 ^ bankHeight) * 397 ^ bankVariation) * 397 ^ bends) * 397 ^ seed;
            }
        }
    }
}
