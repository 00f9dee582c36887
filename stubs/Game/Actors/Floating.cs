// Stand-in for the game's floating bodies: buoyancy from the liquid level at the body, and the static water queries.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Floating : MonoBehaviour, IWaterInteractable, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    private int m_liquidCount;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
        MonoUpdaters.Register(Instances);
    }

    private void OnDestroy() => Instances.Remove(this);

    public int Increment(LiquidType type) => ++m_liquidCount;
    public int Decrement(LiquidType type) => --m_liquidCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else if (type == LiquidType.Tar) m_tarLevel = level;
    }

    public bool HaveLiquidLevel() => m_waterLevel > -9999f || m_tarLevel > -9999f;

    /// <summary>The body's height above the surface it floats at (negative when under).</summary>
    public float GetFloatDepth() => transform.position.y - (Mathf.Max(m_waterLevel, m_tarLevel) - m_waterLevelOffset);

    /// <summary>Pushes the body up towards the surface, damped, and lets it fall where there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        if (m_body == null || m_body.isKinematic) return;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 position = transform.position;
        if (HaveLiquidLevel())
        {
            float depth = GetFloatDepth();
            float submerged = Mathf.Clamp01(-depth / Mathf.Max(m_forceDistance, 0.0001f));
            velocity.y += (submerged * 20f * m_force - 9.81f * (depth > 0f ? 1f : 0.5f)) * fixedDeltaTime;
            velocity -= velocity * Mathf.Clamp01(m_damping * submerged * 10f * fixedDeltaTime);
        }
        else
        {
            velocity.y -= 9.81f * fixedDeltaTime;
        }
        position += velocity * fixedDeltaTime;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
        if (position.y < ground)
        {
            position.y = ground;
            velocity = new Vector3(velocity.x * 0.5f, 0f, velocity.z * 0.5f);
        }
        m_body.linearVelocity = velocity;
        transform.position = position;
    }

    /// <summary>The water level at a point from the volumes that hold it; -10000 where there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut != null && previousAndOut.Contains(p) && previousAndOut.GetLiquidType() == LiquidType.Water)
            return previousAndOut.GetWaterSurface(p);
        previousAndOut = null;
        float best = -10000f;
        foreach (WaterVolume volume in WaterVolume.Instances)
        {
            if (volume == null || volume.GetLiquidType() != LiquidType.Water || !volume.Contains(p)) continue;
            float level = volume.GetWaterSurface(p);
            if (level > best)
            {
                best = level;
                previousAndOut = volume;
            }
        }
        return best;
    }

    /// <summary>The level of a liquid kind at a point, with the waves scaled by the wave factor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        float best = -10000f;
        foreach (WaterVolume volume in WaterVolume.Instances)
            if (volume != null && volume.GetLiquidType() == type && volume.Contains(p)) best = Mathf.Max(best, volume.GetWaterSurface(p, waveFactor));
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut)
    {
        return p.y < GetWaterLevel(p, ref previousAndOut);
    }
}
