// Stand-in for the game's side store of ZDO byte arrays, with the clone a save in progress writes.
using System.Collections.Generic;

public static class ZDOExtraData
{
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays =
        new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays =
        new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();

    internal static void SetByteArray(ZDOID id, int key, byte[] value)
    {
        if (!s_byteArrays.TryGetValue(id, out var values))
        {
            values = new BinarySearchDictionary<int, byte[]>();
            s_byteArrays[id] = values;
        }
        values[key] = value;
    }

    internal static byte[] GetByteArray(ZDOID id, int key) =>
        s_byteArrays.TryGetValue(id, out var values) && values.TryGetValue(key, out byte[] value) ? value : null;

    internal static void Release(ZDOID id) => s_byteArrays.Remove(id);

    /// <summary>Copies the live store for a save in progress.</summary>
    internal static void PrepareSave()
    {
        s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        foreach (var pair in s_byteArrays)
        {
            var copy = new BinarySearchDictionary<int, byte[]>();
            foreach (var value in pair.Value) copy.Add(value.Key, value.Value);
            s_saveByteArrays[pair.Key] = copy;
        }
    }

    public static void ClearSave() => s_saveByteArrays.Clear();

    internal static void Reset()
    {
        s_byteArrays.Clear();
        s_saveByteArrays.Clear();
    }
}
