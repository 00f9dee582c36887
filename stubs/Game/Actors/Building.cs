// Stand-in for the game's build pieces: pieces, piece tables, ground edits and wear.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_waterPiece;
    public float m_extraPlacementDistance;
}

/// <summary>The pieces a tool can build, with the selected one.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private Vector2Int m_selected = new Vector2Int(0, 0);

    public Vector2Int GetSelectedIndex() => m_selected;

    public void SetSelected(Vector2Int p) => m_selected = p;

    public Piece GetPiece(Vector2Int p)
    {
        // This stub has a single row, so any y other than 0 gives null. The game's piece table
        // instead lays out each category's pieces in a grid and uses y as the row.
        if (p.y != 0 || p.x < 0 || p.x >= m_pieces.Count || m_pieces[p.x] == null) return null;
        return m_pieces[p.x].GetComponent<Piece>();
    }

    public Piece GetSelectedPiece() => GetPiece(m_selected);
}

/// <summary>A one-shot ground edit: levels or raises the terrain around it, then goes away.</summary>
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (ZNetView.s_ghostInit || ZNet.instance == null) return;
        TerrainModifications.Add(transform.position, m_settings.m_level ? m_settings.m_levelRadius : 0f,
            m_settings.m_raise ? m_settings.m_raiseRadius : 0f, m_settings.m_raiseDelta);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }
}

/// <summary>A lasting ground edit under a built piece.</summary>
public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;

    private void Awake()
    {
        if (ZNetView.s_ghostInit || ZNet.instance == null || !m_level) return;
        TerrainModifications.Add(transform.position, m_levelRadius, 0f, 0f);
    }
}

/// <summary>The ground edits, kept per zone in a persistent "_TerrainCompiler" ZDO (so they are saved and sent
/// to peers) and folded into every patch the game generates.</summary>
public static class TerrainModifications
{
    public const string CompilerName = "_TerrainCompiler";
    private static readonly int s_compilerPrefab = CompilerName.GetStableHashCode();
    private static readonly int s_opsKey = "TerrainOps".GetStableHashCode();
    private static readonly List<ZDO> s_found = new List<ZDO>();

    public static void Add(Vector3 center, float levelRadius, float raiseRadius, float raiseDelta)
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;
        Vector2s zone = ZoneSystem.GetZone(center);
        ZDO compiler = null;
        s_found.Clear();
        man.FindSectorObjects(zone, new SimulationDistance(0, 0, false), s_found, null);
        foreach (ZDO zdo in s_found)
            if (zdo.GetPrefab() == s_compilerPrefab && zdo.IsOwner()) compiler = zdo;
        if (compiler == null)
        {
            compiler = man.CreateNewZDO(ZoneSystem.GetZonePos(zone), s_compilerPrefab);
            compiler.Persistent = true;
        }
        ZPackage ops = new ZPackage(compiler.GetByteArray(s_opsKey) ?? new byte[0]);
        ops.SetPos(ops.Size());
        ops.Write(center);
        ops.Write(levelRadius);
        ops.Write(raiseRadius);
        ops.Write(raiseDelta);
        compiler.Set(s_opsKey, ops.GetArray());
        float reach = Mathf.Max(levelRadius, raiseRadius) + 1f;
        foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            if (map != null && map.IsPointInside(center, reach)) map.Poke(0f, true);
    }

    /// <summary>Applies every edit near a patch to its heights (local to the patch's transform).</summary>
    internal static void Apply(Heightmap map, List<float> heights)
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;
        s_found.Clear();
        man.FindSectorObjects(ZoneSystem.GetZone(map.transform.position), new SimulationDistance(1, 1, false), s_found, null);
        int corners = map.m_width + 1;
        Vector3 origin = map.transform.position;
        float half = map.m_width * map.m_scale * 0.5f;
        foreach (ZDO compiler in s_found)
        {
            if (compiler.GetPrefab() != s_compilerPrefab) continue;
            byte[] bytes = compiler.GetByteArray(s_opsKey);
            if (bytes == null) continue;
            ZPackage ops = new ZPackage(bytes);
            while (ops.GetPos() < bytes.Length)
            {
                Vector3 center = ops.ReadVector3();
                float levelRadius = ops.ReadSingle(), raiseRadius = ops.ReadSingle(), raiseDelta = ops.ReadSingle();
                if (!map.IsPointInside(center, Mathf.Max(levelRadius, raiseRadius))) continue;
                for (int y = 0; y < corners; y++)
                for (int x = 0; x < corners; x++)
                {
                    float wx = origin.x - half + x * map.m_scale, wz = origin.z - half + y * map.m_scale;
                    float d = Mathf.Sqrt((wx - center.x) * (wx - center.x) + (wz - center.z) * (wz - center.z));
                    int i = y * corners + x;
                    if (d < levelRadius) heights[i] = center.y - origin.y;
                    if (d < raiseRadius) heights[i] += raiseDelta;
                }
            }
        }
    }
}

/// <summary>A built piece's health and wear.</summary>
public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public ZNetView m_nview;
    public float m_health = 100f;
    public Heightmap m_heightmap;
    public Heightmap.Biome m_biome;
    public float m_groundDist;
    public bool m_ashDamageImmune;
    public bool m_ashDamageResist;
    public float m_lavaTimer;
    public float m_lavaValue;
    public int m_shieldChangeID;
    private float m_updateTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.5f) return;
        m_updateTimer = 0f;
        UpdateWear(Time.time);
    }

    /// <summary>Reads the ground the piece stands on, and takes lava damage in the Ashlands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        // Unlike the game, whose wear update also handles structural support and rain wear on
        // uncovered pieces, this stub only reads the ground under the piece and applies Ashlands
        // lava damage.
        Vector3 position = transform.position;
        m_heightmap = Heightmap.FindHeightmap(position);
        m_biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.None;
        m_groundDist = m_heightmap != null && m_heightmap.GetWorldHeight(position, out float ground) ? position.y - ground : 1000f;
        if (m_biome != Heightmap.Biome.AshLands || m_heightmap == null || m_ashDamageImmune || !m_nview.IsOwner()) return;
        m_lavaValue = m_heightmap.GetLava(position);
        if (m_lavaValue <= 0.2f || m_groundDist > 1f) { m_lavaTimer = 0f; return; }
        if (m_lavaTimer == 0f) { m_lavaTimer = time; return; }
        if (time - m_lavaTimer < 2f) return;
        m_lavaTimer = time;
        float damage = (ShieldGenerator.IsInsideShieldCached(position, ref m_shieldChangeID) ? 20f : 60f) * m_lavaValue * (m_ashDamageResist ? 0.33f : 1f);
        ApplyDamage(damage / 100f * m_health, null);
    }

    public bool CanBeRemoved() => true;

    /// <summary>Takes damage; the piece is destroyed at zero health.</summary>
    public bool ApplyDamage(float damage, HitData hit)
    {
        if (m_health <= 0f) return false;
        m_health -= damage;
        if (m_health <= 0f)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else Destroy(gameObject);
        }
        return true;
    }
}

/// <summary>A hit's details, and how a target takes each kind of damage.</summary>
public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
    }

    public Vector3 m_point;
}

/// <summary>A shield dome that protects pieces inside its radius.</summary>
public class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> s_shields = new List<ShieldGenerator>();
    private static int s_changeID = 1;

    public float m_radius = 30f;

    private void Awake() { s_shields.Add(this); s_changeID++; }
    private void OnDestroy() { s_shields.Remove(this); s_changeID++; }

    /// <summary>Whether a point is under a shield; the caller's change id says when to look again.</summary>
    public static bool IsInsideShieldCached(Vector3 point, ref int changeID)
    {
        changeID = s_changeID;
        foreach (ShieldGenerator shield in s_shields)
            if (shield != null && Vector3.Distance(shield.transform.position, point) < shield.m_radius) return true;
        return false;
    }
}
