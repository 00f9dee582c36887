using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core {
  /// <summary>
  /// An LRU cache for shore SDF results. The cache may grow beyond its nominal
  /// capacity while a larger floor has been reserved; the nominal capacity
  /// applies again once the reserved floor drops below it.
  /// </summary>
  internal sealed class ShoreLru<TKey, TValue> {
    private readonly int capacity;
    private readonly object gate = new object();
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> map =
        new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
    private readonly LinkedList<KeyValuePair<TKey, TValue>> order =
        new LinkedList<KeyValuePair<TKey, TValue>>();
    private int floor;

    /// <summary>
    /// Capacity below one is raised to one.
    /// </summary>
    public ShoreLru(int capacity) { this.capacity = Math.Max(1, capacity); }

    /// Sets the minimum admission headroom; entries beyond the effective limit
    /// are evicted in LRU order on the next insertion.
    public void Reserve(int count) {
      lock (gate) floor = Math.Max(0, count);
    }

    public int Count {
      get { lock (gate) return map.Count; }
    }

    public void Clear() {
      lock (gate) { map.Clear(); order.Clear(); }
    }

    public TValue GetOrAdd(TKey key, Func<TValue> make) {
      lock (gate) {
        if (map.TryGetValue(key, out var node)) {
          order.Remove(node);
          order.AddFirst(node);
          return node.Value.Value;
        }
      }

      // Runs outside the lock so a slow make does not block other callers; two threads may both
      // compute the same missing key.
      var made = make();
      lock (gate) {
        // Another thread may have inserted this key while make ran; its value wins and this result
        // is dropped.
        if (map.TryGetValue(key, out var node))
          return node.Value.Value;
        map.Add(key, order.AddFirst(new KeyValuePair<TKey, TValue>(key, made)));
        // The limit is the larger of capacity and floor, so lowering the floor only trims entries
        // on the next insertion.
        while (map.Count > Math.Max(capacity, floor)) {
          map.Remove(order.Last.Value.Key);
          order.RemoveLast();
        }
        return made;
      }
    }
  }
}
