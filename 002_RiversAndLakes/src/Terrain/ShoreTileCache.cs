/*
 * A least-recently-used cache of carve fields, guarded by a single lock. The dictionary finds a
 * tile's node, and the linked list keeps recency order with the newest entry first. Lookups and
 * repeat adds move a node to the front. Adds evict from the tail only while the cache is over
 * SoftBound and the tail has idled long enough, so the count can exceed 512 when every entry is
 * recent.
 */
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;

namespace RiversAndLakes.Terrain
{
    /// <summary>
    /// Carve fields by tile, most recently used first. Past the soft bound, tiles idle for at
    /// least the minimum idle time are evicted from the cold end.
    /// </summary>
    internal sealed class ShoreTileCache
    {
        internal const int SoftBound = 512;
        internal const double MinIdleSeconds = 10d;

        /// <summary>
        /// Seconds are converted to Stopwatch ticks. At a 10 MHz frequency this is 100,000,000
        /// ticks.
        /// </summary>
        private static readonly long MinIdleTicks = (long)(MinIdleSeconds * Stopwatch.Frequency);

        private readonly object gate = new object();
        private readonly Dictionary<ShoreTileKey, LinkedListNode<Slot>> map
            = new Dictionary<ShoreTileKey, LinkedListNode<Slot>>();
        private readonly LinkedList<Slot> order = new LinkedList<Slot>();

        private sealed class Slot
        {
            public ShoreTileKey Key;
            public ShoreCarveField Tile;
            public long Touched;
        }

        public int Count
        {
            get { lock (gate) return map.Count; }
        }

        public bool TryGet(ShoreTileKey key, out ShoreCarveField tile)
        {
            lock (gate)
            {
                if (map.TryGetValue(key, out var node))
                {
                    Touch(node);
                    tile = node.Value.Tile;
                    return true;
                }
            }
            tile = null;
            return false;
        }

        /// <summary>
        /// Contains also refreshes the entry's recency, because it goes through TryGet.
        /// </summary>
        public bool Contains(ShoreTileKey key) => TryGet(key, out _);

        // Keeps the first tile stored under a key: a later add returns that one instead.
        public ShoreCarveField Add(ShoreTileKey key, ShoreCarveField tile)
        {
            lock (gate)
            {
                // For a duplicate key, the new tile is discarded and the stored one is refreshed
                // and returned.
                if (map.TryGetValue(key, out var node))
                {
                    Touch(node);
                    return node.Value.Tile;
                }
                long now = Stopwatch.GetTimestamp();
                map.Add(key, order.AddFirst(new Slot { Key = key, Tile = tile, Touched = now }));
                // Touch timestamps match list order, so if the tail has not idled long enough, no
                // entry has. With 513 entries and a tail idle for 12 s, one entry is evicted; with
                // the tail idle for 3 s, all 513 stay.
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
            node.Value.Touched = Stopwatch.GetTimestamp();
            // A node that is already first needs only its timestamp updated.
            if (node != order.First)
            {
                order.Remove(node);
                order.AddFirst(node);
            }
        }
    }
}
