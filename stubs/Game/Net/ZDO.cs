// Stand-in for the game's networked object record: prefab, position, rotation, owner and keyed values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_persistent;
    private bool m_valid = true;
    internal uint m_dataRevision;
    internal Vector2s m_sector;
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Persistent
    {
        get => m_persistent;
        set => m_persistent = value;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public Vector2s GetSector() => m_sector;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        InternalSetPosition(position);
        if (IsOwner()) IncreaseDataRevision();
    }

    /// <summary>Moves the record and files it under its new sector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 position)
    {
        m_position = position;
        Vector2s sector = ZoneSystem.GetZone(position);
        if (sector.x != m_sector.x || sector.y != m_sector.y)
        {
            ZDOMan.instance?.MoveSector(this, m_sector, sector);
            m_sector = sector;
        }
    }

    public long GetOwner() => m_owner;
    /// <summary>Leaves the record without an owner (after a load, or when its owner left); the next to make it live takes it.</summary>
    internal void ResetOwner() => m_owner = 0L;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner)
    {
        if (m_owner == owner) return;
        m_owner = owner;
        IncreaseDataRevision();
    }

    public void IncreaseDataRevision()
    {
        m_dataRevision++;
        ZDOMan.instance?.MarkChanged(this);
    }

    public void Set(int hash, float value) { m_floats[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, int value) { m_ints[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, long value) { m_longs[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; IncreaseDataRevision(); }
    public void Set(int hash, string value) { m_strings[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { m_vec3s[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, byte[] value) { ZDOExtraData.SetByteArray(m_uid, hash, value); IncreaseDataRevision(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3s.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash) ?? defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    /// <summary>Clears the record back to an empty, invalid one.</summary>
    public void Reset()
    {
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_owner = 0L;
        m_persistent = false;
        m_valid = false;
        m_dataRevision = 0;
        m_floats.Clear();
        m_ints.Clear();
        m_longs.Clear();
        m_strings.Clear();
        m_vec3s.Clear();
    }

    /// <summary>A copy for a save in progress; the byte arrays are cloned separately.</summary>
    public ZDO Clone()
    {
        ZDO copy = new ZDO(m_uid, m_position);
        copy.m_prefab = m_prefab;
        copy.m_rotation = m_rotation;
        copy.m_owner = m_owner;
        copy.m_persistent = m_persistent;
        copy.m_dataRevision = m_dataRevision;
        foreach (var p in m_floats) copy.m_floats[p.Key] = p.Value;
        foreach (var p in m_ints) copy.m_ints[p.Key] = p.Value;
        foreach (var p in m_longs) copy.m_longs[p.Key] = p.Value;
        foreach (var p in m_strings) copy.m_strings[p.Key] = p.Value;
        foreach (var p in m_vec3s) copy.m_vec3s[p.Key] = p.Value;
        return copy;
    }

    /// <summary>Writes the record; byte arrays come from the given store (live or save clone).</summary>
    public void Serialize(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> byteArrays)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(m_persistent);
        pkg.Write(m_dataRevision);
        pkg.Write(m_floats.Count);
        foreach (var p in m_floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_ints.Count);
        foreach (var p in m_ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_longs.Count);
        foreach (var p in m_longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_strings.Count);
        foreach (var p in m_strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_vec3s.Count);
        foreach (var p in m_vec3s) { pkg.Write(p.Key); pkg.Write(p.Value); }
        BinarySearchDictionary<int, byte[]> arrays = null;
        byteArrays?.TryGetValue(m_uid, out arrays);
        pkg.Write(arrays?.Count ?? 0);
        if (arrays != null)
            foreach (var p in arrays) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    /// <summary>Reads a record written by <see cref="Serialize"/>; byte arrays go to the live store.</summary>
    public static ZDO Deserialize(ZPackage pkg)
    {
        ZDOID uid = pkg.ReadZDOID();
        int prefab = pkg.ReadInt();
        Vector3 position = pkg.ReadVector3();
        ZDO zdo = new ZDO(uid, position);
        zdo.m_prefab = prefab;
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.m_owner = pkg.ReadLong();
        zdo.m_persistent = pkg.ReadBool();
        zdo.m_dataRevision = pkg.ReadUInt();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_vec3s[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            ZDOExtraData.SetByteArray(uid, key, pkg.ReadByteArray());
        }
        return zdo;
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}
