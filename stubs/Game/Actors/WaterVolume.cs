// Stand-in for the game's water volume: a square of water at a level, with waves, pushing its level to what floats in it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();
    public static float s_waterTime;
    /// <summary>The sea around the start area.</summary>
    public static WaterVolume s_ocean;
    /// <summary>How far above its level the ocean still holds a point: past its wave crests.</summary>
    private const float OceanHeadroom = 1f;

    public float m_level = WorldGenerator.WaterLevel;
    public float m_size = 64f;
    public float m_waveHeight = 0.5f;
    public LiquidType m_liquidType = LiquidType.Water;
    private readonly HashSet<IWaterInteractable> m_inside = new HashSet<IWaterInteractable>();
    private readonly List<IWaterInteractable> m_gone = new List<IWaterInteractable>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy()
    {
        Instances.Remove(this);
        foreach (IWaterInteractable body in m_inside)
        {
            if (body is Object unityObject && unityObject == null) continue;
            body.SetLiquidLevel(-10000f, m_liquidType, this);
            body.Decrement(m_liquidType);
        }
        m_inside.Clear();
        if (s_ocean == this) s_ocean = null;
    }

    public LiquidType GetLiquidType() => m_liquidType;

    /// <summary>True when a point lies within the volume's square (the ocean: anywhere up to a little above its surface).</summary>
    public bool Contains(Vector3 point)
    {
        if (this == s_ocean) return point.y <= m_level + OceanHeadroom;
        Vector3 center = transform.position;
        float half = m_size * 0.5f;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }

    /// <summary>The wave offset at a point: travelling sines scaled by the wave factor and a fade.</summary>
    public float CalcWave(Vector3 worldPos, float depth, float waterTime, float waveFactor, float fade = 1f)
    {
        float amplitude = m_waveHeight * waveFactor * fade * Mathf.Clamp01(depth / 4f + 0.25f);
        return amplitude * (Mathf.Sin(worldPos.x * 0.15f + waterTime * 1.3f) * 0.6f + Mathf.Sin(worldPos.z * 0.11f - waterTime * 0.9f) * 0.4f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : m_level - 10f;
        float fade = 1f - (float)WorldGenerator.DeepNorthWaveFade(point.x, point.z);
        return m_level + CalcWave(point, m_level - ground, s_waterTime, waveFactor, fade);
    }

    private void Update()
    {
        if (this == s_ocean || Instances.Count > 0 && Instances[0] == this) s_waterTime += Time.deltaTime;
        foreach (IWaterInteractable body in m_inside)
            if (body is Component component && (component == null || !Contains(component.transform.position))) m_gone.Add(body);
        foreach (IWaterInteractable body in m_gone)
        {
            m_inside.Remove(body);
            if (body is Object unityObject && unityObject == null) continue;
            body.SetLiquidLevel(-10000f, m_liquidType, this);
            body.Decrement(m_liquidType);
        }
        m_gone.Clear();
        Push(Character.Instances);
        Push(Floating.Instances);
        Push(Fish.Instances);
    }

    /// <summary>Every body inside takes the surface level at its position.</summary>
    private void Push(List<IMonoUpdater> bodies)
    {
        foreach (IMonoUpdater updater in bodies)
        {
            if (!(updater is IWaterInteractable body) || !(updater is Component component) || component == null) continue;
            Vector3 position = component.transform.position;
            if (!Contains(position)) continue;
            if (m_inside.Add(body)) body.Increment(m_liquidType);
            body.SetLiquidLevel(GetWaterSurface(position), m_liquidType, this);
        }
    }
}
