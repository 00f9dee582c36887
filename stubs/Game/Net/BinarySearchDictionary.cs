// Stand-in for the game's sorted small dictionary: keys kept in order, looked up by binary search.
using System;
using System.Collections;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
{
    private readonly List<TKey> m_keys = new List<TKey>();
    private readonly List<TValue> m_values = new List<TValue>();

    public int Count => m_keys.Count;

    private int Find(TKey key)
    {
        int lo = 0, hi = m_keys.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int c = m_keys[mid].CompareTo(key);
            if (c == 0) return mid;
            if (c < 0) lo = mid + 1;
            else hi = mid - 1;
        }
        return ~lo;
    }

    public TValue this[TKey key]
    {
        get
        {
            int i = Find(key);
            if (i < 0) throw new KeyNotFoundException(key.ToString());
            return m_values[i];
        }
        set
        {
            int i = Find(key);
            if (i >= 0) m_values[i] = value;
            else
            {
                m_keys.Insert(~i, key);
                m_values.Insert(~i, value);
            }
        }
    }

    public void Add(TKey key, TValue value)
    {
        int i = Find(key);
        if (i >= 0) throw new ArgumentException("key already present: " + key);
        m_keys.Insert(~i, key);
        m_values.Insert(~i, value);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = Find(key);
        value = i >= 0 ? m_values[i] : default;
        return i >= 0;
    }

    public bool ContainsKey(TKey key) => Find(key) >= 0;

    public bool Remove(TKey key)
    {
        int i = Find(key);
        if (i < 0) return false;
        m_keys.RemoveAt(i);
        m_values.RemoveAt(i);
        return true;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_keys.Count; i++)
            yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
