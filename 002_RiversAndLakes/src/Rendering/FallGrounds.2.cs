using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Rendering;

/// <summary>What a waterfall lands on. Every fall is a render-only ribbon in this client, open over its whole run;
/// this captures what is there (terrain, default geometry and static rocks, plus build pieces when asked), and the
/// shader stops the curtain at its lowest queried point there — a fall ends flat on what it met. A column with
/// nothing under it keeps the whole fall; off, every fall is a free curtain as shipped.
///
/// A capture that ran before its terrain is ready is provisional: the board refreshes those, two a pass, so the
/// ribbon's bottom settles late and quietly; a re-capture that differs reports its zones as news.</summary>
internal static class FallGrounds
{
    /// <summary>
    /// Grid cap for one capture; Capture widens the step by 1.25x until width times depth fits, so
    /// a long fall trades resolution for a bounded ray count.
    /// </summary>
    private const int MaxCells = 6400; // 80x80
    /// <summary>
    /// Height above the lip the downward rays start from, and the reach of every upward probe.
    /// </summary>
    private const float ProbeHeight = 30f;
    private const float CavePocket = 1f;
    /// <summary>
    /// At most this many provisional captures are redone per Tick, whatever the backlog.
    /// </summary>
    private const int RefreshPerTick = 2;
    /// <summary>
    /// An entry nobody has asked for in this many unscaled seconds is dropped by Tick.
    /// </summary>
    private const float KeepSeconds = 180f;
    /// <summary>
    /// Cached layer mask; zero means not yet built, so flipping HitBuildings resets it to force a
    /// rebuild with or without "piece".
    /// </summary>
    private static int s_mask;
    private static int s_captures, s_refreshes, s_changes;
    private static double s_lastCaptureMs;

    private sealed class Entry
    {
        public FallGround Ground;
        public FallEmitter Fall;
        public bool Provisional;
        public float LastUsed;
        public int MinZoneX, MaxZoneX, MinZoneZ, MaxZoneZ;
    }

    /// <summary>
    /// Keyed by KeyOf, a content hash, so a fall whose geometry moves lands in a new slot and the
    /// old one ages out after KeepSeconds.
    /// </summary>
    private static readonly Dictionary<ulong, Entry> s_entries = new Dictionary<ulong, Entry>();
    /// <summary>
    /// Zones whose captured ground changed or was dropped; drained by CollectNews.
    /// </summary>
    private static readonly HashSet<ZoneKey> s_news = new HashSet<ZoneKey>();
    /// <summary>
    /// Shared by Tick, Forget and the expiry pass; all run on the main thread, and each clears it
    /// before use.
    /// </summary>
    private static readonly List<ulong> s_scratch = new List<ulong>();
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> HitBuildings;

    /// <summary>Binds the client config: grounds on by default, build pieces a ground only when asked. Changing
    /// either setting drops every capture.</summary>
    public static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind("Water", "FallsFollowGround", true,
            "Waterfalls land on the rocks and ledges in their way and run over and around them (render-only, this client); off: every fall is a free curtain.");
        HitBuildings = config.Bind("Water", "FallsHitBuildings", false, "Build pieces under a waterfall count as ground for FallsFollowGround (a wall splits the fall).");
        // Dropped captures report their zones as news first, so holders redraw those areas.
        Enabled.SettingChanged += (sender, args) => InvalidateAll();
        // The mask must be rebuilt before any new capture, or build pieces would still count (or
        // not) under the old setting.
        HitBuildings.SettingChanged += (sender, args) => { s_mask = 0; InvalidateAll(); };
    }

    /// <summary>Bumps when the board changes: holders compare before they rebuild.</summary>
    public static int Version { get; private set; }

    /// <summary>Peek at a cached ground without capturing.</summary>
    public static bool TryPeek(FallEmitter fall, out FallGround ground)
    {
        Entry entry;
        // A null fall yields null and false, not an exception.
        ground = fall != null && s_entries.TryGetValue(KeyOf(fall), out entry) ? entry.Ground : null;
        return ground != null;
    }

    /// <summary>
    /// With no graphics device (a headless process) nothing is captured.
    /// </summary>
    public static bool Active => (Enabled == null || Enabled.Value) && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    /// <summary>The capture for a fall, building on first use; null when grounds are off or nothing was found. A
    /// first capture where the area is not ready yet goes out too — provisional — and settles over the next few
    /// ticks.</summary>
    public static FallGround Get(FallEmitter fall)
    {
        if (fall == null || !Active) return null;
        ulong key = KeyOf(fall);
        float now = Time.unscaledTime;
        Entry entry;
        if (s_entries.TryGetValue(key, out entry))
        {
            entry.LastUsed = now;
            return entry.Ground;
        }
        // A capture that finds no ground is not cached, so each later Get on that fall captures
        // again.
        bool ready;
        FallGround ground = Capture(fall, out ready);
        if (ground == null) return null;
        // Captured before the area was ready: kept, but marked for refresh by Tick.
        entry = new Entry { Ground = ground, Fall = fall, Provisional = !ready, LastUsed = now };
        ZoneRange(ground, entry);
        s_entries[key] = entry;
        Version++;
        return ground;
    }

    /// <summary>Once per main-thread frame: drop what nothing has asked for in a while, then refresh a couple of
    /// provisional captures whose area has become ready.</summary>
    public static void Tick()
    {
        if (s_entries.Count == 0) return;
        float now = Time.unscaledTime;
        s_scratch.Clear();
        int refreshed;
        foreach (KeyValuePair<ulong, Entry> pair in s_entries)
        {
            // Expire first, so stale entries are neither refreshed nor counted below.
            if (now - pair.Value.LastUsed > KeepSeconds) s_scratch.Add(pair.Key);
        }
        foreach (ulong key in s_scratch) s_entries.Remove(key);
        if (s_scratch.Count > 0) Version++;
        // Expiry still runs while grounds are off; refreshes do not.
        if (!Active) return;

        refreshed = 0;
        s_scratch.Clear();
        foreach (KeyValuePair<ulong, Entry> pair in s_entries)
        {
            if (pair.Value.Provisional && AreaReady(pair.Value.Fall)) s_scratch.Add(pair.Key);
        }
        // Stable order, bounded: many provisional falls must not turn a frame into as many captures.
        s_scratch.Sort();
        foreach (ulong key in s_scratch)
        {
            // The post-increment lets exactly RefreshPerTick captures run, then stops.
            if (refreshed++ >= RefreshPerTick) break;
            Entry entry = s_entries[key];
            bool ready;
            FallGround ground = Capture(entry.Fall, out ready);
            s_refreshes++;
            // The entry can stay provisional if the area stopped being ready during the capture.
            entry.Provisional = !ready;
            // A null re-capture keeps the old ground; an identical checksum changes nothing and
            // raises no news or Version bump.
            if (ground != null && ground.Checksum != entry.Ground.Checksum)
            {
                entry.Ground = ground;
                // Old zones are not reported; news covers the new ground's zone range only.
                ZoneRange(ground, entry);
                AddNews(entry);
                s_changes++;
                Version++;
            }
        }
    }

    /// <summary>Drop captures whose ground square was just edited: the next use re-captures against what is
    /// there now.</summary>
    public static void Forget(HashSet<ZoneKey> zones)
    {
        if (zones == null || zones.Count == 0 || s_entries.Count == 0) return;
        s_scratch.Clear();
        foreach (KeyValuePair<ulong, Entry> pair in s_entries)
        {
            foreach (ZoneKey zone in zones)
            {
                // One matching zone is enough; break avoids adding the same key twice.
                if (Covers(pair.Value, zone)) { s_scratch.Add(pair.Key); break; }
            }
        }
        foreach (ulong key in s_scratch) s_entries.Remove(key);
        if (s_scratch.Count > 0) Version++;
    }

    /// <summary>Adds the zones whose grounds changed since the last call to the given set (a new one when null)
    /// and clears them.</summary>
    public static HashSet<ZoneKey> CollectNews(HashSet<ZoneKey> settled)
    {
        if (s_news.Count == 0) return settled;
        // The caller's set is filled in place and returned; null only gets a fresh set when there
        // is news.
        HashSet<ZoneKey> raster = settled ?? new HashSet<ZoneKey>();
        raster.UnionWith(s_news);
        s_news.Clear();
        return raster;
    }

    public static void Clear()
    {
        s_entries.Clear();
        s_news.Clear();
        Version++;
    }

    /// <summary>Every capture with its fall, in stable key order.</summary>
    public static List<KeyValuePair<FallEmitter, FallGround>> Captures()
    {
        List<ulong> keys = new List<ulong>(s_entries.Keys);
        keys.Sort();
        List<KeyValuePair<FallEmitter, FallGround>> result = new List<KeyValuePair<FallEmitter, FallGround>>(keys.Count);
        foreach (ulong key in keys)
        {
            Entry entry = s_entries[key];
            result.Add(new KeyValuePair<FallEmitter, FallGround>(entry.Fall, entry.Ground));
        }
        return result;
    }

    public static string Describe()
    {
        int provisional = 0;
        foreach (Entry entry in s_entries.Values) provisional += entry.Provisional ? 1 : 0;
        return "fall grounds: " + (Active ? "on" : "off") + (HitBuildings != null && HitBuildings.Value ? " (+buildings)" : string.Empty)
            + string.Format(", {0} cached ({1} provisional), {2} captures (last {3:0.0} ms), ", s_entries.Count, provisional, s_captures, s_lastCaptureMs)
            + string.Format("{0} re-captures, {1} changed", s_refreshes, s_changes);
    }

    private static void InvalidateAll()
    {
        // Record zones before clearing, or the news would be lost along with the entries.
        foreach (Entry entry in s_entries.Values) AddNews(entry);
        s_entries.Clear();
        Version++;
    }

    private static void AddNews(Entry entry)
    {
        for (int x = entry.MinZoneX; x <= entry.MaxZoneX; x++)
            for (int z = entry.MinZoneZ; z <= entry.MaxZoneZ; z++) s_news.Add(new ZoneKey(x, z));
    }

    private static bool Covers(Entry entry, ZoneKey zone)
    {
        return zone.X >= entry.MinZoneX && zone.X <= entry.MaxZoneX && zone.Z >= entry.MinZoneZ && zone.Z <= entry.MaxZoneZ;
    }

    private static void ZoneRange(FallGround g, Entry entry)
    {
        // Zone bounds come from the first and last grid cells, so Forget and AddNews cover every
        // zone the capture touched.
        entry.MinZoneX = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(g.X0));
        entry.MinZoneZ = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(g.Z0));
        entry.MaxZoneX = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(g.CellX(g.Width - 1)));
        entry.MaxZoneZ = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(g.CellZ(g.Depth - 1)));
    }

    /// <summary>Content key: a hash over the fall's lip, foot, pool level and run at centimetre steps; a moved fall
    /// gets its own cache slot and the old one ages out.</summary>
    private static ulong KeyOf(FallEmitter fall)
    {
        // FNV-1a 64-bit offset basis and prime below; inputs round to whole centimetres, so
        // sub-centimetre jitter maps to the same key.
        ulong hash = 14695981039346656037UL;
        float[] values = { fall.LipLeft.X, fall.LipLeft.Y, fall.LipLeft.Z, fall.LipRight.X, fall.LipRight.Y, fall.LipRight.Z, fall.Foot.X, fall.Foot.Z, fall.PoolLevel, fall.FootRun };
        foreach (float value in values) hash = (hash ^ (ulong)Mathf.RoundToInt(value * 100f)) * 1099511628211UL;
        return hash;
    }

    // ---- the capture ---------------------------------------------------------------------------------

    /// <summary>Area ready at the lip and the foot: the scene reports the area ready and the terrain raster for
    /// both zones is loaded.</summary>
    internal static bool AreaReady(FallEmitter fall)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return false;
        // Both ends must be ready; a fall is provisional while either is not.
        Float3[] points = { fall.Lip, fall.Foot };
        foreach (Float3 p in points)
        {
            if (!scene.IsAreaReady(new Vector3(p.X, p.Y, p.Z))
                || !TerrainRasterCache.IsZoneReady(TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(p.X)), TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(p.Z)))) return false;
        }
        return true;
    }

    internal static int Mask()
    {
        if (s_mask != 0) return s_mask;
        // terrain for the fall face, Default for its ledges and cliffs, static_solid for rocks.
        List<string> names = new List<string> { "terrain", "Default", "static_solid" };
        if (HitBuildings != null && HitBuildings.Value) names.Add("piece");
        int mask = 0;
        foreach (string name in names)
        {
            int layer = LayerMask.NameToLayer(name);
            // A layer name missing in this game build is skipped instead of setting bit -1.
            if (layer >= 0) mask |= 1 << layer;
        }
        s_mask = mask;
        return mask;
    }

    private static FallGround Capture(FallEmitter fall, out bool ready)
    {
        ready = AreaReady(fall);
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Half-metre grid to start; an 80x80 cap at this step covers 40 m by 40 m.
        float step = 0.5f;
        float originX, originZ;
        int width, depth;
        FallGround.Frame(fall, step, out originX, out originZ, out width, out depth);
        while (width * depth > MaxCells)
        {
            // Example: 100x100 cells at 0.5 m is over the cap; 1.25x gives 0.625 m, roughly 80x80,
            // which fits.
            step *= 1.25f;
            FallGround.Frame(fall, step, out originX, out originZ, out width, out depth);
        }
        int mask = Mask();
        // Half a metre above the higher lip end, so the lip's own surface counts as below the top.
        float lipTop = Mathf.Max(fall.LipLeft.Y, fall.LipRight.Y) + 0.5f;
        // Anything more than 3 m under the pool level is not ground; those columns stay open.
        float floorY = fall.PoolLevel - 3f;
        // A downward ray starts ProbeHeight above lipTop and so reaches exactly down to floorY.
        float span = ProbeHeight + (lipTop - floorY);
        int terrainLayer = LayerMask.NameToLayer("terrain");
        // True when terrain lies overhead of the foot just above the pool, i.e. the foot sits in a
        // pocket under the ground; this allows the floor case below.
        bool upProbe = terrainLayer >= 0 && Physics.Raycast(new Vector3(fall.Foot.X, fall.PoolLevel + 0.5f, fall.Foot.Z), Vector3.up, ProbeHeight, 1 << terrainLayer, QueryTriggerInteraction.Ignore);
        float[] heights = new float[width * depth];
        int known = 0;
        // Zone readiness is looked up only when the sample crosses into another zone, not per
        // cell.
        int tileX = int.MinValue, tileZ = int.MinValue;
        bool tileReady = false;

        for (int vz = 0; vz < depth; ++vz)
        {
            for (int vx = 0; vx < width; ++vx)
            {
                float x = originX + vx * step;
                float z = originZ + vz * step;
                float y = float.NaN;
                int tx = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(x));
                int tz = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(z));
                if (tx != tileX || tz != tileZ)
                {
                    tileX = tx;
                    tileZ = tz;
                    tileReady = TerrainRasterCache.IsZoneReady(tx, tz);
                }
                if (!tileReady)
                {
                    // Until the terrain raster arrives, the distant ground stands in for what is there.
                    y = ShoreTerrain.DistantGround(x, z);
                    // Clamp to the lip; below the floor means an open column (NaN), matching the
                    // raycast path.
                    y = y > lipTop ? lipTop : y < floorY ? float.NaN : y;
                }
                else
                {
                    RaycastHit hit;
                    // Look down from above the lip. A hit above the lip with solid overhead is an overhang: look again
                    // from the lip down. A hit above the lip with nothing overhead holds the fall at the lip, unless
                    // the foot lies under terrain and a floor below the lip has at least a metre of room over it.
                    if (Physics.Raycast(new Vector3(x, lipTop + ProbeHeight, z), Vector3.down, out hit, span, mask, QueryTriggerInteraction.Ignore))
                    {
                        y = hit.point.y;
                        if (y > lipTop)
                        {
                            if (Physics.Raycast(new Vector3(x, lipTop, z), Vector3.up, ProbeHeight, mask, QueryTriggerInteraction.Ignore))
                            {
                                RaycastHit above;
                                y = Physics.Raycast(new Vector3(x, lipTop, z), Vector3.down, out above, lipTop - floorY, mask, QueryTriggerInteraction.Ignore)
                                    ? above.point.y : float.NaN;
                            }
                            else
                            {
                                RaycastHit floor;
                                RaycastHit roof;
                                if (upProbe
                                    && Physics.Raycast(new Vector3(x, lipTop, z), Vector3.down, out floor, lipTop - floorY, mask, QueryTriggerInteraction.Ignore)
                                    && Physics.Raycast(floor.point + Vector3.up * 0.05f, Vector3.up, out roof, ProbeHeight, mask, QueryTriggerInteraction.Ignore)
                                    && roof.point.y - floor.point.y >= 1f) y = floor.point.y;
                                else y = lipTop;
                            }
                        }
                        else if (y < floorY) y = float.NaN;
                    }
                }
                // NaN marks a column with nothing under it; the fall keeps its whole height there.
                heights[vz * width + vx] = y;
                known += float.IsNaN(y) ? 0 : 1;
            }
        }
        s_captures++;
        s_lastCaptureMs = stopwatch.Elapsed.TotalMilliseconds;
        PerfBudget.SampleMs("fall ground capture", s_lastCaptureMs, 8.0);
        // All-NaN grids return null, and Get caches nothing.
        return known > 0 ? new FallGround(originX, originZ, step, width, depth, heights) : null;
    }
}
