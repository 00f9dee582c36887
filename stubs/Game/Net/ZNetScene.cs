// Stand-in for the game's network scene: the prefabs by name, and a live object for every ZDO near the reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempDistant = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the lists after start are found and filed on first use.
        foreach (GameObject candidate in m_prefabs)
        {
            if (candidate == null || candidate.name.GetStableHashCode() != hash) continue;
            m_namedPrefabs[hash] = candidate;
            return candidate;
        }
        return null;
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.ContainsKey(zdo);

    /// <summary>True when the zone of a point is loaded and its objects exist.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || !zones.IsZoneLoaded(point)) return false;
        ZDOMan man = ZDOMan.instance;
        if (man == null) return true;
        m_tempNear.Clear();
        man.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(0, 0, false), m_tempNear, null);
        foreach (ZDO zdo in m_tempNear)
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) != null) return false;
        return true;
    }

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        m_tempNear.Clear();
        m_tempDistant.Clear();
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempNear, m_tempDistant);
        CreateObjects(m_tempNear);
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    /// <summary>Makes a live object for every near ZDO on loaded ground that has none.</summary>
    private void CreateObjects(List<ZDO> near)
    {
        foreach (ZDO zdo in near)
        {
            if (m_instances.ContainsKey(zdo) || !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            // A record nobody owns is taken by the side that makes it live.
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView.s_initZDO = zdo;
            try
            {
                GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                go.name = GetPrefabName(prefab);
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
        }
    }

    /// <summary>Removes the live objects whose ZDO is no longer near; the ZDOs themselves stay, and those this side
    /// owned are let go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        List<ZNetView> remove = null;
        foreach (var pair in m_instances)
        {
            if (keep.Contains(pair.Key)) continue;
            (remove ??= new List<ZNetView>()).Add(pair.Value);
        }
        if (remove == null) return;
        foreach (ZNetView view in remove)
        {
            if (view != null)
            {
                ZDO zdo = view.GetZDO();
                m_instances.Remove(zdo);
                if (zdo != null && zdo.IsOwner()) zdo.SetOwner(0L);
                view.ResetZDO();
                Destroy(view.gameObject);
            }
        }
        // Entries whose object went away on its own are dropped as well.
        var dead = new List<ZDO>();
        foreach (var pair in m_instances) if (pair.Value == null) dead.Add(pair.Key);
        foreach (ZDO zdo in dead) m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null)
        {
            view.ResetZDO();
            Destroy(view.gameObject);
        }
    }

    /// <summary>A record received from a peer replaces the local copy; the live object follows it.</summary>
    internal void OnZDOReplaced(ZDO old, ZDO replacement)
    {
        if (old == null || !m_instances.TryGetValue(old, out ZNetView view)) return;
        m_instances.Remove(old);
        if (view == null) return;
        m_instances[replacement] = view;
        view.SetZDO(replacement);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}
