// Stand-in for the game's birds: fly between random waypoints in an altitude band, land away from danger.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour, IMonoUpdater
{
    /// <summary>A step of at most maxDelta from a point towards a target.</summary>
    private static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
    {
        Vector3 to = target - current;
        float distance = to.magnitude;
        return distance <= maxDelta || distance == 0f ? target : current + to / distance * maxDelta;
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public float m_flyRange = 20f;
    public float m_minAlt = 5f;
    public float m_maxAlt = 20f;
    public float m_speed = 10f;
    public float m_dangerRadius = 8f;
    public float m_landChance = 0.5f;
    public Vector3 m_waypoint;
    public bool m_groundwp;
    private Vector3 m_spawnPoint;
    private bool m_landed;
    private float m_timer;

    private void Awake()
    {
        m_spawnPoint = transform.position;
        Instances.Add(this);
        MonoUpdaters.Register(Instances);
        RandomizeWaypoint(false);
    }

    private void OnDestroy() => Instances.Remove(this);

    /// <summary>True when a player is within the danger radius of a point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DangerNearby(Vector3 p) => Player.IsPlayerInRange(p, m_dangerRadius);

    /// <summary>Picks the next flight target around the spawn point, on the ground or in the altitude band.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomizeWaypoint(bool ground)
    {
        Vector2 offset = Random.insideUnitCircle * m_flyRange;
        Vector3 point = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        float floor = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        if (ZoneSystem.instance != null) floor = Mathf.Max(floor, ZoneSystem.instance.m_waterLevel);
        m_groundwp = ground;
        point.y = ground ? floor : floor + Random.Range(m_minAlt, m_maxAlt);
        m_waypoint = point;
    }

    /// <summary>A ground point free of danger to land on, if one is found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindLandingPoint(out Vector3 point)
    {
        Vector2 offset = Random.insideUnitCircle * m_flyRange;
        point = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        if (ZoneSystem.instance == null) return false;
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        return point.y > ZoneSystem.instance.m_waterLevel && !DangerNearby(point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_timer += fixedDeltaTime;
        if (m_landed)
        {
            // A landed bird takes off when danger comes near, or after a rest.
            if (m_timer > 10f || DangerNearby(transform.position))
            {
                m_landed = false;
                m_timer = 0f;
                RandomizeWaypoint(false);
            }
            return;
        }
        transform.position = MoveTowards(transform.position, m_waypoint, m_speed * fixedDeltaTime);
        if (Vector3.Distance(transform.position, m_waypoint) > 0.1f) return;
        if (m_groundwp)
        {
            m_landed = true;
            m_timer = 0f;
        }
        else if (Random.value < m_landChance && FindLandingPoint(out Vector3 landing))
        {
            m_waypoint = landing;
            m_groundwp = true;
        }
        else
        {
            RandomizeWaypoint(false);
        }
    }
}

/// <summary>Stand-in for the game's attacks; only the hit on the ground is modelled.</summary>
public class Attack
{
    /// <summary>Spawns a weapon's ground effect (such as a ground edit) where it hit the terrain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (prefab == null) return null;
        GameObject spawned = Object.Instantiate(prefab, hitPoint, Quaternion.identity);
        spawned.name = prefab.name;
        return spawned;
    }
}
