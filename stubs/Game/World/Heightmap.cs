// Stand-in for the game's terrain patch: heights from a build, a paint mask, and collision and render meshes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public Material m_material;
    public Material m_materialInstance;
    public List<float> m_heights = new List<float>();
    public HeightmapBuilder.HMBuildData m_buildData;
    public Texture2D m_paintMask;
    public Mesh m_collisionMesh;
    public Mesh m_renderMesh;
    private bool m_dirty = true;
    private float m_pokeTime;
    private readonly List<Vector3> m_vertices = new List<Vector3>();

    public bool IsDistantLod => m_isDistantLod;

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_materialInstance != null) Destroy(m_materialInstance);
    }

    /// <summary>Asks for a rebuild after a delay.</summary>
    public void Poke(float delay, bool rebuildNow)
    {
        m_dirty = true;
        m_pokeTime = rebuildNow ? 0f : Time.time + delay;
    }

    /// <summary>True once the patch has its ground.</summary>
    public bool HaveGround() => !m_dirty && m_buildData != null;

    private void Update()
    {
        if (m_dirty && Time.time >= m_pokeTime) Regenerate();
    }

    /// <summary>Builds the patch when its terrain is ready: generate, then the collision and render meshes.</summary>
    public bool Regenerate()
    {
        if (HeightmapBuilder.instance == null || WorldGenerator.instance == null) return false;
        if (!HeightmapBuilder.instance.IsTerrainReady(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance)) return false;
        if (!Generate()) return false;
        RebuildCollisionMesh();
        RebuildRenderMesh();
        m_dirty = false;
        return true;
    }

    /// <summary>Takes the finished build into the heights and the paint mask; false while it is not ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Generate()
    {
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrain(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        if (data == null) return false;
        m_buildData = data;
        int count = data.m_baseHeights.Count;
        // Written in place, so holders of the list see the new heights.
        if (m_heights.Count != count)
        {
            m_heights.Clear();
            m_heights.AddRange(data.m_baseHeights);
        }
        else
        {
            for (int i = 0; i < count; i++) m_heights[i] = data.m_baseHeights[i];
        }
        if (!m_isDistantLod) TerrainModifications.Apply(this, m_heights);
        int corners = m_width + 1;
        if (m_paintMask == null)
        {
            m_paintMask = new Texture2D(corners, corners, TextureFormat.RGBA32, false);
            m_paintMask.name = "_PaintMask";
        }
        m_paintMask.SetPixels(data.m_baseMask);
        m_paintMask.Apply();
        return true;
    }

    /// <summary>The local position of grid vertex (x, y).</summary>
    public Vector3 CalcVertex(int x, int y)
    {
        float half = m_width * m_scale * 0.5f;
        return new Vector3(x * m_scale - half, m_heights[y * (m_width + 1) + x], y * m_scale - half);
    }

    private void FillVertices()
    {
        int corners = m_width + 1;
        m_vertices.Clear();
        for (int y = 0; y < corners; y++)
        for (int x = 0; x < corners; x++)
            m_vertices.Add(CalcVertex(x, y));
    }

    private int[] Triangles()
    {
        int corners = m_width + 1;
        int[] triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int y = 0; y < m_width; y++)
        for (int x = 0; x < m_width; x++)
        {
            int i = y * corners + x;
            triangles[t++] = i;
            triangles[t++] = i + corners;
            triangles[t++] = i + 1;
            triangles[t++] = i + 1;
            triangles[t++] = i + corners;
            triangles[t++] = i + corners + 1;
        }
        return triangles;
    }

    /// <summary>Writes the heights into the collision mesh; its triangles are kept once made, so a cut of the
    /// cells' diagonals made beforehand stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null) m_collisionMesh = new Mesh { name = "___Heightmap collision mesh" };
        FillVertices();
        m_collisionMesh.SetVertices(m_vertices);
        if (m_collisionMesh.GetIndexCount(0) == 0) m_collisionMesh.triangles = Triangles();
        m_collisionMesh.RecalculateBounds();
        MeshCollider collider = GetComponent<MeshCollider>();
        if (collider != null) collider.sharedMesh = m_collisionMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "___Heightmap render mesh" };
        FillVertices();
        int corners = m_width + 1;
        var uvs = new List<Vector2>(m_vertices.Count);
        for (int y = 0; y < corners; y++)
        for (int x = 0; x < corners; x++)
            uvs.Add(new Vector2((float)x / m_width, (float)y / m_width));
        m_renderMesh.Clear();
        m_renderMesh.SetVertices(m_vertices);
        m_renderMesh.SetUVs(0, uvs);
        m_renderMesh.triangles = Triangles();
        m_renderMesh.RecalculateNormals();
        m_renderMesh.RecalculateBounds();
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter != null) filter.sharedMesh = m_renderMesh;
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer != null && m_material != null)
        {
            if (m_materialInstance == null) m_materialInstance = new Material(m_material);
            m_materialInstance.SetTexture("_ClearedMaskTex", m_paintMask);
            renderer.sharedMaterial = m_materialInstance;
        }
    }

    // ---- queries -----------------------------------------------------------------------------

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        float half = m_width * m_scale * 0.5f;
        x = Mathf.FloorToInt((local.x + half) / m_scale + 0.5f);
        y = Mathf.FloorToInt((local.z + half) / m_scale + 0.5f);
    }

    private void WorldToNormalized(Vector3 worldPos, out float fx, out float fy)
    {
        Vector3 local = worldPos - transform.position;
        float half = m_width * m_scale * 0.5f;
        fx = Mathf.Clamp((local.x + half) / m_scale, 0f, m_width);
        fy = Mathf.Clamp((local.z + half) / m_scale, 0f, m_width);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half
            && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    /// <summary>The ground height under a world point, interpolated in the grid triangle it lies in.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        int corners = m_width + 1;
        if (m_heights.Count != corners * corners) return false;
        WorldToNormalized(worldPos, out float fx, out float fy);
        int x0 = Mathf.Min((int)fx, m_width - 1);
        int y0 = Mathf.Min((int)fy, m_width - 1);
        float tx = fx - x0, ty = fy - y0;
        float h00 = m_heights[y0 * corners + x0];
        float h10 = m_heights[y0 * corners + x0 + 1];
        float h01 = m_heights[(y0 + 1) * corners + x0];
        float h11 = m_heights[(y0 + 1) * corners + x0 + 1];
        // The same split as the mesh: (x0,y0)-(x0,y0+1)-(x0+1,y0) and the other half.
        if (tx + ty <= 1f) height = h00 + (h10 - h00) * tx + (h01 - h00) * ty;
        else height = h11 + (h01 - h11) * (1f - tx) + (h10 - h11) * (1f - ty);
        height += transform.position.y;
        return true;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map != null && !map.m_isDistantLod && map.m_buildData != null && map.IsPointInside(point)) return map;
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap map = FindHeightmap(worldPos);
        if (map != null && map.GetWorldHeight(worldPos, out height)) return true;
        height = 0f;
        return false;
    }

    public Color GetPaintMask(int x, int y)
    {
        if (m_paintMask == null || x < 0 || y < 0 || x > m_width || y > m_width) return Color.clear;
        return m_paintMask.GetPixel(x, y);
    }

    public Color GetPaintMask(Vector3 worldPos)
    {
        if (m_paintMask == null) return Color.clear;
        WorldToVertex(worldPos, out int x, out int y);
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_paintMask.GetPixel(x, y);
    }

    /// <summary>The lava amount (mask alpha) at a world point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLava(Vector3 worldPos)
    {
        if (m_buildData == null || m_buildData.m_baseMask == null) return 0f;
        WorldToVertex(worldPos, out int x, out int y);
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_buildData.m_baseMask[y * (m_width + 1) + x].a;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => GetLava(worldPos) > lavaValue;

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    /// <summary>Beyond this distance from the camera the near patches give way to the distant ground.</summary>
    public static float GetLodHideDistance()
    {
        int near = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return (near + 0.5f) * ZoneSystem.ZoneSize;
    }
}
