using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;

namespace RiversAndLakes.Terrain
{
    // Bounded LRU of shoreline carve tiles. Two bounds, whichever bites first:
    //   - a soft size of 512 tiles;
    //   - an idle threshold: only a tile untouched for at least MinIdleSeconds may be evicted. Past the
    //     soft size, if every tile is too recent to evict, the cache grows.
    internal sealed class ShoreTileCache
    {
        internal const int SoftBound = 512;
        internal const double MinIdleSeconds = 10.0;

        /// <summary>
        /// Stopwatch ticks, not TimeSpan ticks: 10 s at a 10 MHz frequency is 100,000,000 ticks.
        /// </summary>
        private static readonly long MinIdleTicks = (long)(MinIdleSeconds * Stopwatch.Frequency);

        // The map finds a tile's node; the list keeps the recency order, most recently used first.
        // Both TryGet and an Add of an existing key count as a use and move the tile to the front.
        private readonly object gate = new object();
        private readonly Dictionary<ShoreTileKey, LinkedListNode<Slot>> map = new Dictionary<ShoreTileKey, LinkedListNode<Slot>>();
        private readonly LinkedList<Slot> order = new LinkedList<Slot>();

        public int Count
        {
            get
            {
                lock (gate)
                {
                    return map.Count;
                }
            }
        }

        public bool TryGet(ShoreTileKey key, out ShoreCarveField tile)
        {
            lock (gate)
            {
                if (map.TryGetValue(key, out LinkedListNode<Slot> node))
                {
                    // A hit refreshes both the timestamp and the position, so reads keep a tile
                    // alive.
                    Touch(node);
                    tile = node.Value.Tile;
                    return true;
                }
            }

            tile = null;
            return false;
        }

        public bool Contains(ShoreTileKey key)
        {
            // Contains goes through TryGet, so checking presence also counts as a use.
            return TryGet(key, out _);
        }

        public ShoreCarveField Add(ShoreTileKey key, ShoreCarveField tile)
        {
            lock (gate)
            {
                if (map.TryGetValue(key, out LinkedListNode<Slot> existing))
                {
                    Touch(existing);
                    // On a duplicate key the new tile is dropped and the cached one is returned,
                    // so callers must use the return value.
                    return existing.Value.Tile;
                }

                long now = Stopwatch.GetTimestamp();
                map.Add(key, order.AddFirst(new Slot { Key = key, Tile = tile, Touched = now }));

                // Evicts from the tail while over the soft bound and the tail tile has been idle long enough.
                while (map.Count > SoftBound && now - order.Last.Value.Touched >= MinIdleTicks)
                {
                    map.Remove(order.Last.Value.Key);
                    order.RemoveLast();
                }

                return tile;
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                map.Clear();
                order.Clear();
            }
        }

        private void Touch(LinkedListNode<Slot> node)
        {
            // The timestamp is refreshed even when the node is already first.
            node.Value.Touched = Stopwatch.GetTimestamp();
            // LinkedList.Remove then AddFirst reuses the same node, so the map entry stays valid.
            if (node != order.First)
            {
                order.Remove(node);
                order.AddFirst(node);
            }
        }

        private sealed class Slot
        {
            public ShoreTileKey Key;
            public ShoreCarveField Tile;
            public long Touched;
        }
    }
}
