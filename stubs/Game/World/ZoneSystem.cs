// Stand-in for the game's zone system: zones of 64 m spawned around the reference position, their generation and the global keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// This stub defines only five keys; the game's enum has many more.
/// </summary>
public enum GlobalKeys
{
    NoMap,
    NoPortals,
    NoBuildCost,
    PlayerDamage,
    EnemyDamage,
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public const int ActiveArea = 2;

    public static ZoneSystem instance;

    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    /// <summary>A sector's index in the ZDO manager's grid.</summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int m_index;
        public SectorIndex(int index) { m_index = index; }
        public bool Equals(SectorIndex other) => m_index == other.m_index;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => m_index;
    }

    /// <summary>A kind of vegetation a zone is strewn with.</summary>
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 3f;
        public float m_minAltitude = 1f;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    }

    /// <summary>A placed location of a zone.</summary>
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public float m_waterLevel = WorldGenerator.WaterLevel;
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public event Action GenerateLocationsCompleted;

    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private bool m_locationsGenerated;
    private List<Vector2s> m_savedGeneratedZones;

    private void Awake()
    {
        instance = this;
        HeightmapBuilder.Initialize();
    }

    private void OnDestroy()
    {
        foreach (GameObject zone in m_zones.Values) if (zone != null) Destroy(zone);
        m_zones.Clear();
        HeightmapBuilder.Cleanup();
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    private void Update()
    {
        if (WorldGenerator.instance == null || ZNet.instance == null) return;
        if (!m_locationsGenerated && ZNet.instance.IsServer())
        {
            m_locationsGenerated = true;
            GenerateLocations();
        }
        Vector3 center = ZNet.instance.GetReferencePosition();
        Vector2s middle = GetZone(center);
        // Nearest zones first.
        for (int ring = 0; ring <= ActiveArea; ring++)
        for (int dy = -ring; dy <= ring; dy++)
        for (int dx = -ring; dx <= ring; dx++)
        {
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
            Vector2s zone = new Vector2s(middle.x + dx, middle.y + dy);
            if (m_zones.ContainsKey(zone)) continue;
            if (SpawnZone(zone, ZNet.instance.IsServer() ? SpawnMode.Full : SpawnMode.Client, out GameObject root))
                m_zones[zone] = root;
        }
        DequeueOutsideActiveArea(center);
    }

    /// <summary>Unloads the zones beyond the active area (plus one) around a point.</summary>
    public void DequeueOutsideActiveArea(Vector3 point)
    {
        Vector2s middle = GetZone(point);
        List<Vector2s> far = null;
        foreach (var zone in m_zones)
        {
            if (Math.Abs(zone.Key.x - middle.x) <= ActiveArea + 1 && Math.Abs(zone.Key.y - middle.y) <= ActiveArea + 1) continue;
            (far ??= new List<Vector2s>()).Add(zone.Key);
        }
        if (far == null) return;
        foreach (Vector2s zone in far)
        {
            if (m_zones[zone] != null) Destroy(m_zones[zone]);
            m_zones.Remove(zone);
        }
    }

    /// <summary>Puts a zone's ground in place once its terrain is built, and generates its content the first time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 position = GetZonePos(zoneID);
        root = null;
        if (!HeightmapBuilder.instance.IsTerrainReady(position, 64, 1f, false, WorldGenerator.instance)) return false;
        root = m_zonePrefab != null ? Instantiate(m_zonePrefab, position, Quaternion.identity) : new GameObject();
        root.transform.position = position;
        root.name = "Zone";
        Heightmap heightmap = root.GetComponentInChildren<Heightmap>();
        if (heightmap != null) heightmap.Regenerate();
        if (m_locationInstances.TryGetValue(zoneID, out LocationInstance placed) && placed.m_placed && placed.m_location != null)
        {
            GameObject site = new GameObject(placed.m_location.m_prefabName);
            site.transform.SetParent(root.transform, false);
            site.transform.position = placed.m_position;
            site.AddComponent<Location>().m_exteriorRadius = placed.m_location.m_exteriorRadius;
        }
        if (mode == SpawnMode.Full && !IsZoneGenerated(zoneID))
        {
            if (m_zoneCtrlPrefab != null && ZDOMan.instance != null)
                ZDOMan.instance.CreateNewZDO(position, m_zoneCtrlPrefab.name.GetStableHashCode()).Persistent = true;
            PlaceVegetation(zoneID);
            m_generatedZones.Add(zoneID);
        }
        return true;
    }

    /// <summary>Strews a new zone with the vegetation rows, seeded by the world and the zone.</summary>
    private void PlaceVegetation(Vector2s zoneID)
    {
        if (ZDOMan.instance == null || m_vegetation.Count == 0) return;
        Vector3 center = GetZonePos(zoneID);
        var random = new System.Random(WorldGenerator.instance.m_world.m_seed ^ (zoneID.x * 73856093) ^ (zoneID.y * 19349663));
        foreach (ZoneVegetation row in m_vegetation)
        {
            if (!row.m_enable || row.m_prefab == null) continue;
            int count = (int)Math.Round(row.m_min + random.NextDouble() * (row.m_max - row.m_min));
            for (int i = 0; i < count; i++)
            {
                float x = center.x + (float)(random.NextDouble() - 0.5) * ZoneSize;
                float z = center.z + (float)(random.NextDouble() - 0.5) * ZoneSize;
                float y = WorldGenerator.instance.GetHeight(x, z);
                Vector3 point = new Vector3(x, y, z);
                if (y < m_waterLevel + row.m_minAltitude || (WorldGenerator.instance.GetBiome(point) & row.m_biome) == 0) continue;
                if (InsideClearArea(point)) continue;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(point, row.m_prefab.name.GetStableHashCode());
                zdo.Persistent = true;
                zdo.SetRotation(Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f));
            }
        }
    }

    /// <summary>True inside the cleared ground of a placed location.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InsideClearArea(Vector3 point)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (!location.m_placed || location.m_location == null || !location.m_location.m_clearArea) continue;
            float dx = point.x - location.m_position.x, dz = point.z - location.m_position.z;
            if (dx * dx + dz * dz < location.m_location.m_exteriorRadius * location.m_location.m_exteriorRadius) return true;
        }
        return false;
    }

    /// <summary>Places the start location near the world's centre, then tells the listeners.</summary>
    private void GenerateLocations()
    {
        Vector2s start = GetZone(Vector3.zero);
        if (!m_locationInstances.ContainsKey(start))
        {
            ZoneLocation location = new ZoneLocation { m_name = "StartTemple", m_prefabName = "StartTemple", m_exteriorRadius = 12f };
            float y = WorldGenerator.instance.GetHeight(0f, 0f);
            m_locationInstances[start] = new LocationInstance { m_location = location, m_position = new Vector3(0f, y, 0f), m_placed = true };
        }
        GenerateLocationsCompleted?.Invoke();
    }

    // ---- heights -----------------------------------------------------------------------------

    /// <summary>The ground under a point: the loaded patch, else the world generator.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        // This stub reads the loaded patch's stored heights and falls back to the world generator.
        // The game's version casts a ray down onto the terrain and returns the point's own height
        // when nothing is hit.
        if (Heightmap.GetHeight(p, out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (Heightmap.GetHeight(p, out height)) return true;
        height = 0f;
        return false;
    }

    /// <summary>The highest solid surface under a point: the ground, or a piece standing on it.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        if (!GetGroundHeight(p, out height)) return false;
        // Only the ground and the pivot positions of building pieces within 1 m count as solid
        // here. The game's version casts a ray down onto any solid collider.
        foreach (WearNTear piece in WearNTear.s_allInstances)
        {
            if (piece == null) continue;
            Vector3 at = piece.transform.position;
            if (Mathf.Abs(at.x - p.x) < 1f && Mathf.Abs(at.z - p.z) < 1f && at.y > height && at.y <= p.y + heightMargin) height = at.y;
        }
        return true;
    }

    /// <summary>A floor under a point on loaded ground.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        if (GetSolidHeight(p, out height)) return true;
        height = 0f;
        return false;
    }

    // ---- global keys -------------------------------------------------------------------------

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    // ---- save --------------------------------------------------------------------------------

    public void PrepareSave() => m_savedGeneratedZones = new List<Vector2s>(m_generatedZones);

    public void SaveAsync(BinaryWriter writer)
    {
        List<Vector2s> zones = m_savedGeneratedZones ?? new List<Vector2s>(m_generatedZones);
        writer.Write(zones.Count);
        foreach (Vector2s zone in zones)
        {
            writer.Write(zone.x);
            writer.Write(zone.y);
        }
        writer.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) writer.Write(key);
        m_savedGeneratedZones = null;
    }

    public void Load(BinaryReader reader, Version.World version)
    {
        m_generatedZones.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--) m_generatedZones.Add(new Vector2s(reader.ReadInt16(), reader.ReadInt16()));
        m_globalKeys.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--) m_globalKeys.Add(reader.ReadString());
    }
}

/// <summary>A kind of location the world places: its name, prefab and cleared radius.</summary>
public class ZoneLocation
{
    public string m_name = "";
    public string m_prefabName = "";
    public float m_exteriorRadius = 20f;
    public bool m_clearArea = true;
}

/// <summary>A location standing in a loaded zone.</summary>
public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);
}
