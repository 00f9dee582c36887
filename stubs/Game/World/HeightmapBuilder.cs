// Stand-in for the game's terrain builder: base heights and masks built on a worker thread, picked up when ready.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class HeightmapBuilder
{
    /// <summary>The inputs and the result of one build.</summary>
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public Color[] m_baseMask;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    private const int MaxReady = 64;
    private static HeightmapBuilder s_instance;

    public static HeightmapBuilder instance => s_instance;

    public Thread m_builder;
    private readonly object m_lock = new object();
    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();
    private volatile bool m_stop;

    public static void Initialize()
    {
        if (s_instance != null) return;
        s_instance = new HeightmapBuilder();
    }

    public static void Cleanup()
    {
        if (s_instance == null) return;
        s_instance.Dispose();
        s_instance = null;
    }

    public HeightmapBuilder()
    {
        m_builder = new Thread(BuildLoop) { IsBackground = true, Name = "HeightmapBuilder" };
        m_builder.Start();
    }

    private void Dispose()
    {
        m_stop = true;
        lock (m_lock) Monitor.PulseAll(m_lock);
        m_builder.Join(1000);
    }

    private void BuildLoop()
    {
        while (!m_stop)
        {
            HMBuildData data;
            lock (m_lock)
            {
                while (m_toBuild.Count == 0 && !m_stop) Monitor.Wait(m_lock);
                if (m_stop) return;
                data = m_toBuild[0];
            }
            try
            {
                Build(data);
            }
            catch (System.Exception e)
            {
                ZLog.LogError("terrain build failed: " + e);
            }
            lock (m_lock)
            {
                m_toBuild.Remove(data);
                m_ready.Add(data);
                if (m_ready.Count > MaxReady) m_ready.RemoveAt(0);
            }
        }
    }

    /// <summary>Fills the base heights and mask of one build from the world generator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Build(HMBuildData data)
    {
        int corners = data.m_width + 1;
        data.m_baseHeights = new List<float>(corners * corners);
        data.m_baseMask = new Color[corners * corners];
        float half = data.m_width * data.m_scale * 0.5f;
        for (int y = 0; y < corners; y++)
        for (int x = 0; x < corners; x++)
        {
            float wx = data.m_center.x - half + x * data.m_scale;
            float wz = data.m_center.z - half + y * data.m_scale;
            float h = data.m_worldGen.GetHeight(wx, wz, out Color mask);
            data.m_baseHeights.Add(h - data.m_center.y);
            data.m_baseMask[y * corners + x] = mask;
        }
    }

    /// <summary>True when a build for these inputs is ready; otherwise queues one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (m_ready.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen))) return true;
            if (!m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
            {
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
                Monitor.PulseAll(m_lock);
            }
            return false;
        }
    }

    /// <summary>Takes a finished build for these inputs; null (and a queued build) when none is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            HMBuildData ready = m_ready.Find(d => d.IsEqual(center, width, scale, distantLod, worldGen));
            if (ready != null) return ready;
        }
        IsTerrainReady(center, width, scale, distantLod, worldGen);
        return null;
    }
}
