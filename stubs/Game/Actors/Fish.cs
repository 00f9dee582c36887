// Stand-in for the game's fish: swims towards random points below the surface of the water it is in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fish : MonoBehaviour, IWaterInteractable, IMonoUpdater
{
    /// <summary>A step of at most maxDelta from a point towards a target.</summary>
    private static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
    {
        Vector3 to = target - current;
        float distance = to.magnitude;
        return distance <= maxDelta || distance == 0f ? target : current + to / distance * maxDelta;
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public ZNetView m_nview;
    public float m_minDepth = 1f;
    public float m_speed = 1.5f;
    public float m_swimRange = 10f;
    public WaterVolume m_waterVolume;
    public float m_inWater = -10000f;
    private Vector3 m_spawnPoint;
    private Vector3 m_target;
    private int m_liquidCount;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
        MonoUpdaters.Register(Instances);
        m_spawnPoint = transform.position;
        m_target = m_spawnPoint;
    }

    private void OnDestroy() => Instances.Remove(this);

    public int Increment(LiquidType type) => ++m_liquidCount;
    public int Decrement(LiquidType type) => --m_liquidCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type != LiquidType.Water) return;
        m_inWater = level;
        m_waterVolume = level > -9999f ? liquidObj as WaterVolume : null;
    }

    /// <summary>The surface above a point: its volume's, or the level it was last given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterLevel(Vector3 point)
    {
        return m_waterVolume != null ? m_waterVolume.GetWaterSurface(point) : m_inWater;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        Vector3 position = transform.position;
        float surface = GetWaterLevel(position);
        if (surface < -9999f)
        {
            // Out of water: the fish drops to the ground.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
            position.y = Mathf.MoveTowards(position.y, ground, 9.81f * fixedDeltaTime);
            transform.position = position;
            return;
        }
        if (Vector3.Distance(position, m_target) < 0.5f)
        {
            Vector2 offset = Random.insideUnitCircle * m_swimRange;
            m_target = new Vector3(m_spawnPoint.x + offset.x, 0f, m_spawnPoint.z + offset.y);
        }
        float floor = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(m_target) : surface - 2f;
        float depth = surface - floor;
        if (depth < m_minDepth)
        {
            m_target = m_spawnPoint;
            return;
        }
        m_target.y = Mathf.Clamp(surface - m_minDepth * 0.5f, floor + 0.2f, surface - 0.2f);
        transform.position = MoveTowards(position, m_target, m_speed * fixedDeltaTime);
        Vector3 heading = m_target - position;
        if (heading.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(heading);
    }
}
