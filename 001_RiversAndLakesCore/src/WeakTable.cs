using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// One value per key, the key held weakly, its entry dying sometime after (never before)
    /// its key does. First writer wins under the table's lock; keys match by reference.
    /// </summary>
    public sealed class WeakTable<TKey, TValue> where TKey : class where TValue : class
    {
        /// <summary>
        /// Buckets are keyed by identity hash. A bucket may hold several keys sharing a hash, plus
        /// dead ones until a sweep.
        /// </summary>
        private readonly Dictionary<int, List<Slot>> byHash = new Dictionary<int, List<Slot>>();
        private readonly object gate = new object();

        /// <summary>Entries held (dead keys count until the next sweep).</summary>
        public int Count
        {
            get
            {
                lock (gate)
                {
                    return count;
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (gate)
            {
                return Find(key, out _, out value);
            }
        }

        /// <summary>The key's value, stored once under the lock; two callers racing both
        /// receive the first stored one.</summary>
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> create)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // create runs outside the lock, so racing callers may each call it for the same key.
            // Only the first stored value is kept, and the others are dropped.
            if (TryGetValue(key, out TValue existing))
            {
                return existing;
            }

            TValue made = create(key);
            lock (gate)
            {
                // Checks again under the lock, because another caller may have stored a value
                // since the unlocked lookup.
                if (Find(key, out _, out TValue winner))
                {
                    return winner;
                }

                AddLocked(key, made);
                return made;
            }
        }

        /// <summary>Bind (or overwrite) the key's value.</summary>
        public void Set(TKey key, TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (gate)
            {
                if (Find(key, out SlotRef at, out _))
                {
                    List<Slot> bucket = byHash[at.Hash];
                    // An overwrite keeps the existing weak reference.
                    bucket[at.Index] = new Slot { Key = bucket[at.Index].Key, Value = value };
                    return;
                }

                AddLocked(key, value);
            }
        }

        /// <summary>
        /// Under the lock. Matches by reference identity only: <see cref="RuntimeHelpers.GetHashCode" />
        /// is the identity hash (never affected by a custom <c>Equals</c>), and equal hashes are
        /// candidates to prove identity on.
        /// </summary>
        private bool Find(TKey key, out SlotRef at, out TValue value)
        {
            at = default;
            value = default;
            if (key == null)
            {
                return false;
            }

            int hash = RuntimeHelpers.GetHashCode(key);
            if (byHash.TryGetValue(hash, out List<Slot> bucket))
            {
                for (int i = 0; i < bucket.Count; i++)
                {
                    // Dead references never match. A live match must be the very object, not just
                    // one with the same identity hash.
                    if (bucket[i].Key.TryGetTarget(out TKey live) && ReferenceEquals(live, key))
                    {
                        at = new SlotRef { Hash = hash, Index = i };
                        value = bucket[i].Value;
                        return true;
                    }
                }
            }

            return false;
        }

        private void AddLocked(TKey key, TValue value)
        {
            // Sweeping when the threshold is reached keeps dead entries from piling up without
            // bound.
            if (count >= sweepAt)
            {
                SweepLocked();
            }

            int hash = RuntimeHelpers.GetHashCode(key);
            if (!byHash.TryGetValue(hash, out List<Slot> bucket))
            {
                bucket = new List<Slot>(1);
                byHash[hash] = bucket;
            }

            bucket.Add(new Slot { Key = new WeakReference<TKey>(key), Value = value });
            count++;
        }

        private struct Slot
        {
            public WeakReference<TKey> Key;
            public TValue Value;
        }

        private struct SlotRef
        {
            public int Hash;
            public int Index;
        }

        private int count;

        /// <summary>Lowest sweep threshold; after a sweep the threshold is twice the live count, at least this.</summary>
        private const int MinSweepAt = 32;

        private int sweepAt = MinSweepAt;

        /// <summary>Drop dead entries and reset the sweep threshold (adds also do it when the threshold is reached).</summary>
        public void Sweep()
        {
            lock (gate)
            {
                SweepLocked();
            }
        }

        private void SweepLocked()
        {
            var deadHashes = new List<int>();
            // The count is rebuilt from live entries only.
            count = 0;
            foreach (KeyValuePair<int, List<Slot>> entry in byHash)
            {
                entry.Value.RemoveAll(slot => !slot.Key.TryGetTarget(out _));
                if (entry.Value.Count == 0)
                {
                    deadHashes.Add(entry.Key);
                }

                count += entry.Value.Count;
            }

            foreach (int hash in deadHashes)
            {
                // Empty buckets are removed after the loop, because removing while enumerating the
                // dictionary would throw.
                byHash.Remove(hash);
            }

            // Example: 50 live entries after a sweep set the next sweep at 100 entries, and 10
            // live entries set it at 32.
            sweepAt = Math.Max(MinSweepAt, 2 * count);
        }
    }
}
