// Stand-in for the game's spawner: per zone, spawns the listed creatures near players at intervals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A list of spawn entries a spawn system draws from.</summary>
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>One kind of creature and the rules for spawning it.</summary>
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 90f;
        public float m_spawnChance = 100f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public bool m_inWater;
    }

    public static bool m_nospawn;
    private static readonly List<SpawnSystem> s_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 4f) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    /// <summary>The players standing in this spawner's zone.</summary>
    public void GetPlayersInZone(List<Player> players)
    {
        Vector2s zone = ZoneSystem.GetZone(transform.position);
        foreach (Player player in Player.s_players)
            if (player != null && ZoneSystem.GetZone(player.transform.position) == zone) players.Add(player);
    }

    /// <summary>The chance in percent that a spawn gains a level, growing with distance from the centre.</summary>
    public static float GetLevelUpChance(Vector3 position, SpawnData data)
    {
        float distance = new Vector2(position.x, position.z).magnitude;
        return Mathf.Clamp(10f + distance / 1000f, 0f, 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        if (m_nospawn || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || WorldGenerator.instance == null) return;
        var players = new List<Player>();
        GetPlayersInZone(players);
        if (players.Count == 0) return;
        DateTime now = ZNet.instance.GetTime();
        ZDO zdo = m_nview.GetZDO();
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list == null) continue;
            for (int i = 0; i < list.m_spawners.Count; i++)
            {
                SpawnData data = list.m_spawners[i];
                if (!data.m_enabled || data.m_devDisabled || data.m_prefab == null) continue;
                int key = ("b_" + data.m_prefab.name + i).GetStableHashCode();
                DateTime last = new DateTime(zdo.GetLong(key, 0L));
                if ((now - last).TotalSeconds < data.m_spawnInterval) continue;
                zdo.Set(key, now.Ticks);
                if (CountNear(data.m_prefab, transform.position) >= data.m_maxSpawned) continue;
                if (UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance) continue;
                Vector3 at = players[0].transform.position + new Vector3(UnityEngine.Random.Range(-20f, 20f), 0f, UnityEngine.Random.Range(-20f, 20f));
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                if ((WorldGenerator.instance.GetBiome(at) & data.m_biome) == 0) continue;
                if (!data.m_inWater && at.y < ZoneSystem.instance.m_waterLevel) continue;
                // Each entry that passes these checks spawns one creature at the prefab's own
                // level. The group size range, the level range and the day, night, environment and
                // global-key fields are never read here. The game's spawner honours those fields,
                // spawning a group within the size range and possibly raising levels.
                GameObject spawned = Instantiate(data.m_prefab, at, Quaternion.identity);
                spawned.name = data.m_prefab.name;
            }
        }
    }

    private static int CountNear(GameObject prefab, Vector3 point)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && ZNetScene.GetPrefabName(character.gameObject) == prefab.name && Vector3.Distance(character.transform.position, point) < 64f) count++;
        return count;
    }
}
