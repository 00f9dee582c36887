// Stand-in for the game's world generator: a seeded height function of hills, valleys and sea, and biomes by place.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public const float WaterLevel = 30f;
    public const float WorldRadius = 10000f;

    public static WorldGenerator instance;

    /// <summary>A vanilla river or stream: a curved band from p0 to p1 around a centre.</summary>
    public class River
    {
        public Vector2 p0;
        public Vector2 p1;
        public Vector2 center;
        public float widthMax;
        public float widthMin;
        public float curveWidth;
        public float curveWavelength;
    }

    public World m_world;
    private readonly float[] m_phase = new float[8];
    private readonly List<Vector2> m_lakes = new List<Vector2>();
    private readonly List<River> m_rivers = new List<River>();
    private readonly List<River> m_streams = new List<River>();

    public WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        for (int i = 0; i < m_phase.Length; i++) m_phase[i] = (float)(random.NextDouble() * Math.PI * 2.0);
        FindLakes();
        instance = this;
    }

    /// <summary>Ground height at a world point: rolling hills, a winding valley and sea at the rim.</summary>
    public float GetHeight(float wx, float wy)
    {
        float h = 34f
            + 16f * Mathf.Sin(wx * 0.0040f + m_phase[0]) * Mathf.Cos(wy * 0.0037f + m_phase[1])
            + 8f * Mathf.Sin(wx * 0.0130f + wy * 0.0070f + m_phase[2])
            + 4f * Mathf.Sin(wx * 0.0410f - wy * 0.0330f + m_phase[3])
            + 1.5f * Mathf.Sin(wx * 0.1100f + m_phase[4]) * Mathf.Sin(wy * 0.0900f + m_phase[5]);
        // A valley winds along x; its floor dips towards the water level.
        float valley = wy - 220f * Mathf.Sin(wx * 0.0025f + m_phase[6]) - 150f;
        h -= 10f * Mathf.Exp(-(valley * valley) / (2f * 60f * 60f));
        // The start area stays above the sea.
        float r2 = wx * wx + wy * wy;
        h += 8f * Mathf.Exp(-r2 / (2f * 150f * 150f));
        // The edge of the world falls into deep sea.
        float r = Mathf.Sqrt(r2);
        if (r > WorldRadius - 1000f) h -= (r - (WorldRadius - 1000f)) * 0.05f;
        return h;
    }

    /// <summary>Ground height and the biome mask colour (r = dirt, g = cultivated, b = paved, a = lava).</summary>
    public float GetHeight(float wx, float wy, out Color mask)
    {
        float h = GetHeight(wx, wy);
        float lava = IsAshlands(wx, wy) ? Mathf.Clamp01(Mathf.Sin(wx * 0.05f) * Mathf.Sin(wy * 0.05f)) : 0f;
        mask = new Color(Mathf.Clamp01((h - 60f) / 20f), 0f, 0f, lava);
        return h;
    }

    /// <summary>The height a given biome would have at a point; the stand-in's biomes share one ground.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        return GetHeight(wx, wy, out mask);
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = GetHeight(wx, wy);
        if (waterAlwaysOcean ? h < WaterLevel : h < WaterLevel - oceanLevel * 100f) return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepNorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (h > 70f) return Heightmap.Biome.Mountain;
        if (r < 1200f) return Heightmap.Biome.Meadows;
        if (r < 3000f) return h < WaterLevel + 3f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (r < 5500f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    public static bool IsAshlands(float x, float y) => y < -WorldRadius * 0.7f;

    public static bool IsDeepNorth(float x, float y) => y > WorldRadius * 0.7f;

    /// <summary>0 away from the far north, rising to 1 towards the world's northern rim.</summary>
    public static double DeepNorthWaveFade(float x, float y)
    {
        return Math.Min(1.0, Math.Max(0.0, (y - WorldRadius * 0.7) / (WorldRadius * 0.2)));
    }

    public List<Vector2> GetLakes() => m_lakes;
    public List<River> GetRivers() => m_rivers;
    public List<River> GetStreams() => m_streams;

    /// <summary>Lakes are the low points below the water level on a coarse grid near the start.</summary>
    private void FindLakes()
    {
        const float step = 256f;
        for (float x = -2048f; x <= 2048f; x += step)
        for (float z = -2048f; z <= 2048f; z += step)
        {
            float h = GetHeight(x, z);
            if (h >= WaterLevel) continue;
            bool lowest = true;
            for (int dx = -1; dx <= 1 && lowest; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if ((dx != 0 || dz != 0) && GetHeight(x + dx * step, z + dz * step) < h) { lowest = false; break; }
            }
            if (lowest) m_lakes.Add(new Vector2(x, z));
        }
        // A river joins consecutive lakes that are not too far apart.
        for (int i = 0; i + 1 < m_lakes.Count; i++)
        {
            Vector2 a = m_lakes[i], b = m_lakes[i + 1];
            if ((a - b).magnitude > 1500f) continue;
            m_rivers.Add(new River
            {
                p0 = a, p1 = b, center = (a + b) * 0.5f,
                widthMin = 20f, widthMax = 40f, curveWidth = 30f, curveWavelength = 200f,
            });
        }
    }
}
