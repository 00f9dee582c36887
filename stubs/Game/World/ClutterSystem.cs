// Stand-in for the game's grass and small clutter: instanced patches around the camera, rolled per patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Off,
        Low,
        Med,
        High,
    }

    /// <summary>One kind of clutter and how much of it a patch gets.</summary>
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public bool m_instanced = true;
        public GameObject m_prefab;
        public int m_amount = 20;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_minAlt = 0.5f;
    }

    /// <summary>The objects one patch placed.</summary>
    public class PatchData
    {
        public Vector3 m_center;
        public List<GameObject> m_objects = new List<GameObject>();
        public float m_timer;
        public bool m_reset;
    }

    private static ClutterSystem s_instance;

    public static ClutterSystem instance => s_instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public float m_amountScale = 1f;
    public Quality m_quality = Quality.High;
    public GameObject m_grassRoot;
    private readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    private readonly List<Vector2Int> m_drop = new List<Vector2Int>();

    private void Awake()
    {
        s_instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public Vector3 GetVegPatchCenter(Vector2Int p) => new Vector3(p.x * m_grassPatchSize, 0f, p.y * m_grassPatchSize);

    private Vector2Int GetVegPatch(Vector3 point) =>
        new Vector2Int(Mathf.FloorToInt((point.x + m_grassPatchSize / 2f) / m_grassPatchSize), Mathf.FloorToInt((point.z + m_grassPatchSize / 2f) / m_grassPatchSize));

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || m_quality == Quality.Off) return;
        Vector3 center = camera.transform.position;
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        Vector2Int middle = GetVegPatch(center);
        for (int y = -reach; y <= reach; y++)
        for (int x = -reach; x <= reach; x++)
        {
            Vector2Int id = new Vector2Int(middle.x + x, middle.y + y);
            if (m_patches.ContainsKey(id)) continue;
            Vector3 at = GetVegPatchCenter(id);
            if (Vector2.Distance(new Vector2(at.x, at.z), new Vector2(center.x, center.z)) > m_distance) continue;
            // A patch is rolled on built ground only, not on a map waiting to be rebuilt.
            Heightmap ground = Heightmap.FindHeightmap(at);
            if (ground == null || !ground.HaveGround()) continue;
            PatchData patch = GenerateVegPatch(id, m_grassPatchSize);
            if (patch != null) m_patches[id] = patch;
        }
        m_drop.Clear();
        foreach (var pair in m_patches)
        {
            Vector3 at = pair.Value.m_center;
            if (Vector2.Distance(new Vector2(at.x, at.z), new Vector2(center.x, center.z)) > m_distance + m_grassPatchSize) m_drop.Add(pair.Key);
        }
        foreach (Vector2Int id in m_drop) FreePatch(id);
    }

    private void FreePatch(Vector2Int id)
    {
        if (!m_patches.TryGetValue(id, out PatchData patch)) return;
        foreach (GameObject go in patch.m_objects) if (go != null) Destroy(go);
        m_patches.Remove(id);
    }

    /// <summary>Drops the patches within a radius, so they are rolled again.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        m_drop.Clear();
        foreach (var pair in m_patches)
        {
            Vector3 at = pair.Value.m_center;
            if (Vector2.Distance(new Vector2(at.x, at.z), new Vector2(center.x, center.z)) <= radius + m_grassPatchSize) m_drop.Add(pair.Key);
        }
        foreach (Vector2Int id in m_drop) FreePatch(id);
    }

    /// <summary>The ground under a point: position, normal, patch and biome; false off the loaded ground or under water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        point = p;
        normal = Vector3.up;
        biome = Heightmap.Biome.None;
        hmap = Heightmap.FindHeightmap(p);
        if (hmap == null || !hmap.GetWorldHeight(p, out float height)) return false;
        point.y = height;
        hmap.GetWorldHeight(p + new Vector3(0.5f, 0f, 0f), out float hx);
        hmap.GetWorldHeight(p + new Vector3(0f, 0f, 0.5f), out float hz);
        normal = new Vector3(height - hx, 0.5f, height - hz).normalized;
        biome = hmap.GetBiome(point);
        return height > ZoneSystem.instance.m_waterLevel;
    }

    private float QualityScale() => m_quality == Quality.High ? 1f : m_quality == Quality.Med ? 0.5f : m_quality == Quality.Low ? 0.25f : 0f;

    /// <summary>Rolls one patch: each enabled clutter kind gets its amount of instances on suitable ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        Vector3 center = GetVegPatchCenter(patchID);
        PatchData patch = new PatchData { m_center = center };
        var random = new System.Random(patchID.x * 73856093 ^ patchID.y * 19349663);
        foreach (Clutter clutter in m_clutter)
        {
            if (!clutter.m_enabled || clutter.m_prefab == null) continue;
            GameObject go = Instantiate(clutter.m_prefab, center, Quaternion.identity, m_grassRoot.transform);
            go.name = clutter.m_prefab.name;
            InstanceRenderer renderer = go.GetComponent<InstanceRenderer>();
            int amount = Mathf.RoundToInt(clutter.m_amount * m_amountScale * QualityScale());
            for (int i = 0; i < amount; i++)
            {
                Vector3 p = center + new Vector3((float)(random.NextDouble() - 0.5) * size, 0f, (float)(random.NextDouble() - 0.5) * size);
                if (!GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)) continue;
                if ((biome & clutter.m_biome) == 0) continue;
                float scale = clutter.m_scaleMin + (float)random.NextDouble() * (clutter.m_scaleMax - clutter.m_scaleMin);
                if (renderer != null) renderer.AddInstance(point, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), scale);
            }
            patch.m_objects.Add(go);
        }
        return patch;
    }
}

/// <summary>Stand-in for the game's instanced renderer: holds the instances it would draw.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public float m_lodMaxDistance = 40f;
    public readonly List<Vector3> m_positions = new List<Vector3>();
    public readonly List<Quaternion> m_rotations = new List<Quaternion>();
    public readonly List<float> m_scales = new List<float>();

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        m_positions.Add(pos);
        m_rotations.Add(rot);
        m_scales.Add(scale);
    }

    public void Clear()
    {
        m_positions.Clear();
        m_rotations.Clear();
        m_scales.Clear();
    }
}
