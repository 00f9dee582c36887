using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The visible ground under every waterfall, for the fall that is allowed to flow over
    /// it. It reads the same <see cref="FallEmitter"/> the meshes and pouring particles
    /// read and the sim stores nothing.
    ///
    /// Captured per fall, cached by the fall's geometry, released by zone exactly like the
    /// terrain map. While any terrain zone under a fall is still loading the capture is
    /// PROVISIONAL and re-captured once the area has settled.
    /// </summary>
    internal static class FallGrounds
    {
        // Raster cap: 80 x 80 cells.
        private const int MaxCells = 6400;

        // Vertical probe reach over the upper lip (no fall is taller than this; the deepest
        // are ~20-30 m).
        private const float ProbeHeight = 30f;

        // The free air a floor below the pool level must have above it to count as an open
        // cave pocket the water can reach.
        private const float CavePocket = 1f;

        // The free gap a slab must leave under it for the fall to pass beneath it.
        private const float HangingGap = 0.5f;

        /// <summary>
        /// A slab this thick or thicker stops the water on its top.
        /// </summary>
        private const float HangingThickness = 1f;

        /// <summary>
        /// This is the most stacked slabs one column passes under.
        /// </summary>
        private const int MaxHanging = 4;

        // Main-thread re-capture work per tick.
        private const int RefreshPerTick = 2;

        // An entry untouched this long is released.
        private const float KeepSeconds = 180f;

        // The mask is fixed for the process (layer names never move) - but cached as 0 until
        // the engine is up, so a racing call never poisons it.
        private static int s_mask;

        // -- diagnostics ------------------------------------------------------------------
        private static int s_captures;
        private static int s_refreshes;
        private static int s_changes;
        private static double s_lastCaptureMs;

        // -- config -----------------------------------------------------------------------
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> HitBuildings;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Water", "FallsFollowGround", true,
                "Waterfalls land on the rocks and ledges in their way and run over " +
                "and around them (render-only, this client); off: every fall is a " +
                "free curtain.");
            HitBuildings = config.Bind("Water", "FallsHitBuildings", false,
                "Build pieces under a waterfall count as ground for FallsFollowGround " +
                "(a wall splits the fall).");
            Enabled.SettingChanged += (sender, args) => InvalidateAll();

            // The mask changes the shape of every capture (0 gets rebuilt on next use).
            HitBuildings.SettingChanged += (sender, args) => { s_mask = 0; InvalidateAll(); };
        }

        /// <summary>
        /// Bumped on every cache change, so readers can compare it to notice a change.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Read-only look-up without capture: the cached ground of this fall, if any.
        /// </summary>
        public static bool TryPeek(FallEmitter fall, out FallGround ground)
        {
            fall = FallSheet.SheetOf(fall);
            Entry entry;
            // A peek does not touch LastUsed, so peeks alone never keep an entry from being
            // released.
            ground = fall != null && s_entries.TryGetValue(KeyOf(fall), out entry)
                ? entry.Ground
                : null;
            return ground != null;
        }

        /// <summary>Setting and graphics device on.</summary>
        public static bool Active
        {
            // The capture raycasts the world and the cache answers per frame - both
            // render chores; on a null graphics device there is no visible curtain.
            get { return (Enabled == null || Enabled.Value)
                && SystemInfo.graphicsDeviceType !=
                    UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// The captured ground for this fall, capturing (and caching) on first use. Null
        /// while the setting is off or nothing of the fall is above the pool to cover.
        /// </summary>
        public static FallGround Get(FallEmitter fall)
        {
            // Falls that share a sheet are captured once, as that sheet.
            fall = FallSheet.SheetOf(fall);
            if (fall == null || !Active) return null;

            ulong key = KeyOf(fall);
            // Unscaled time keeps entry ages independent of the time scale.
            float now = Time.unscaledTime;
            Entry entry;
            if (s_entries.TryGetValue(key, out entry))
            {
                // every read refreshes the LRU
                entry.LastUsed = now;
                return entry.Ground;
            }

            bool ready;
            var ground = Capture(fall, out ready);
            // A null ground is not cached.
            if (ground == null) return null;

            entry = new Entry { Ground = ground, Fall = fall,
                Provisional = !ready, LastUsed = now };
            ZoneRange(ground, entry);
            // There is no memo here, because s_versions holds only the current tick's snapshot and
            // may be stale outside Tick. ZoneRange must run first, since this reads the range it
            // sets.
            entry.Terrain = TerrainOf(entry, null);
            s_entries[key] = entry;
            Version++;
            return ground;
        }

        /// <summary>
        /// Releases stale entries and re-captures a bounded few provisional ones whose
        /// area has since settled (main thread, at most <see cref="RefreshPerTick"/> per tick).
        /// </summary>
        public static void Tick()
        {
            if (s_entries.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;

            // -- release what has not been used for a while --
            s_scratch.Clear();
            foreach (var pair in s_entries)
            {
                if (now - pair.Value.LastUsed > KeepSeconds)
                {
                    s_scratch.Add(pair.Key);
                }
            }
            foreach (var key in s_scratch)
            {
                s_entries.Remove(key);
            }
            if (s_scratch.Count > 0)
            {
                Version++;
            }

            // Release runs even while inactive, so stale entries still go.
            if (!Active)
            {
                return;
            }

            // -- terrain under an entry that CHANGED makes it provisional again; while the
            // terrain keeps changing the entry stays provisional.
            s_versions.Clear();
            foreach (var entry in s_entries.Values)
            {
                var terrain = TerrainOf(entry, s_versions);
                if (!SameTerrain(entry.Terrain, terrain))
                {
                    entry.Terrain = terrain;
                    // Every change restarts the settle clock, so an entry whose terrain keeps
                    // changing is never re-captured.
                    entry.Provisional = true;
                    entry.TerrainChangedAt = now;
                }
            }

            // -- bounded re-captures of entries whose area has since settled ---
            int done = 0;
            s_scratch.Clear();
            foreach (var kv in s_entries)
            {
                var entry = kv.Value;
                if (entry.Provisional
                    && now - entry.TerrainChangedAt >= TerrainSettleSeconds
                    && AreaReady(entry.Fall))
                {
                    s_scratch.Add(kv.Key);
                }
            }

            // map iteration order is arbitrary - keep the per-tick work set stable
            s_scratch.Sort();

            foreach (var key in s_scratch)
            {
                // At most RefreshPerTick captures run per tick, and the rest wait for later ticks
                // in key order.
                if (done++ >= RefreshPerTick)
                {
                    return;
                }
                var entry = s_entries[key];
                bool ready;
                var fresh = Capture(entry.Fall, out ready);
                s_refreshes++;
                // This is updated even when the answer did not change, so an identical re-capture
                // in a ready area ends the provisional state.
                entry.Provisional = !ready;

                // An unchanged checksum keeps the old ground, with no version bump and no news. A
                // null result leaves the previous ground in place.
                if (fresh == null || fresh.Checksum == entry.Ground.Checksum)
                {
                    continue;   // still no water to cover, or the same answer
                }
                entry.Ground = fresh;
                ZoneRange(fresh, entry);                    // the area may have grown
                entry.Terrain = TerrainOf(entry, s_versions);
                // This reports the zones of the new range, which ZoneRange just set.
                AddNews(entry);
                s_changes++;
                Version++;      // the curtain rebuilds on the next water tick
            }
        }

        // Seconds a captured entry must see terrain that has not changed before it is
        // re-captured.
        private const float TerrainSettleSeconds = 1.5f;

        private static readonly Dictionary<ulong, Entry> s_entries = new Dictionary<ulong, Entry>();
        private static readonly HashSet<ZoneKey> s_news = new HashSet<ZoneKey>();
        private static readonly List<ulong> s_scratch = new List<ulong>();
        private static readonly Dictionary<long, ulong> s_versions = new Dictionary<long, ulong>();

        private static ulong[] TerrainOf(Entry entry, Dictionary<long, ulong> memo)
        {
            // the heights version of every zone the entry covers, memoised per tick
            int spanZ = entry.MaxZoneZ - entry.MinZoneZ + 1;
            var versions = new ulong[
                (entry.MaxZoneX - entry.MinZoneX + 1) * spanZ];
            for (int x = entry.MinZoneX; x <= entry.MaxZoneX; x++)
            {
                for (int z = entry.MinZoneZ; z <= entry.MaxZoneZ; z++)
                {
                    // x goes into the high 32 bits and z is cast to uint first, so a negative z
                    // cannot sign-extend over x. For example, z = -1 fills only the low word.
                    long zk = ((long)x << 32) ^ (uint)z;
                    ulong v;
                    if (memo == null || !memo.TryGetValue(zk, out v))
                    {
                        v = TerrainRasterCache.HeightsVersion(x, z);
                        memo?.Add(zk, v);
                    }
                    // The layout is x-major. With spanZ 3, zone (MinZoneX + 1, MinZoneZ + 2) lands
                    // at 1 * 3 + 2 = 5.
                    versions[(x - entry.MinZoneX) * spanZ + (z - entry.MinZoneZ)] = v;
                }
            }
            return versions;
        }

        private static bool SameTerrain(ulong[] a, ulong[] b)
        {
            // A missing array or a different length counts as changed, for example when the
            // covered zone range grew.
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        // -- evictions and news -----------------------------------------------------------

        /// <summary>Releases every entry that covers one of these zones.</summary>
        public static void Forget(HashSet<ZoneKey> zones)
        {
            if (zones == null || zones.Count == 0 || s_entries.Count == 0)
            {
                return;
            }
            s_scratch.Clear();
            foreach (var pair in s_entries)
            {
                foreach (var zone in zones)
                {
                    if (Covers(pair.Value, zone))
                    {
                        s_scratch.Add(pair.Key);
                        break;
                    }
                }
            }
            foreach (var key in s_scratch)
            {
                s_entries.Remove(key);
            }
            if (s_scratch.Count > 0)
            {
                Version++;
            }
        }

        /// <summary>
        /// News: the zones whose fall ground changed since the last call, merged into the
        /// given set (or a new one).
        /// </summary>
        public static HashSet<ZoneKey> CollectNews(HashSet<ZoneKey> settled)
        {
            if (s_news.Count == 0)
            {
                return settled;
            }
            // With no news the given set comes back as is, and it may be null.
            var result = settled ?? new HashSet<ZoneKey>();
            result.UnionWith(s_news);
            s_news.Clear();
            return result;
        }

        /// <summary>World swap: everything here belonged to the old world.</summary>
        public static void Clear()
        {
            s_entries.Clear();
            s_news.Clear();
            Version++;
        }

        /// <summary>Every cached ground, ordered by key.</summary>
        public static List<KeyValuePair<FallEmitter, FallGround>> Captures()
        {
            var keys = new List<ulong>(s_entries.Keys);
            keys.Sort();
            var result = new List<KeyValuePair<FallEmitter, FallGround>>(keys.Count);
            foreach (var k in keys)
            {
                var e = s_entries[k];
                result.Add(new KeyValuePair<FallEmitter, FallGround>(e.Fall, e.Ground));
            }
            return result;
        }

        /// <summary>One diagnostics line.</summary>
        public static string Describe()
        {
            int provisional = 0;
            foreach (var entry in s_entries.Values)
            {
                provisional += entry.Provisional ? 1 : 0;
            }
            return "fall grounds: " + (Active ? "on" : "off")
                + ((HitBuildings != null && HitBuildings.Value) ? " (+buildings)" : "")
                + ", " + $"{s_entries.Count} cached ({provisional} provisional), " +
                $"{s_captures} captures (last {s_lastCaptureMs:0.0} ms), " +
                $"{s_refreshes} re-captures, {s_changes} changed";
        }

        // -- releases and news (shared by eviction and settling) --------------------------

        /// <summary>
        /// A settings change drops every capture and reports its zones as news.
        /// </summary>
        private static void InvalidateAll()
        {
            // News is collected before the clear, because the zones come from the entries.
            foreach (var entry in s_entries.Values)
            {
                AddNews(entry);
            }
            s_entries.Clear();
            Version++;
        }

        private static void AddNews(Entry entry)
        {
            for (int x = entry.MinZoneX; x <= entry.MaxZoneX; x++)
            {
                for (int z = entry.MinZoneZ; z <= entry.MaxZoneZ; z++)
                {
                    s_news.Add(new ZoneKey(x, z));
                }
            }
        }

        private static bool Covers(Entry entry, ZoneKey zone)
        {
            return zone.X >= entry.MinZoneX && zone.X <= entry.MaxZoneX
                && zone.Z >= entry.MinZoneZ && zone.Z <= entry.MaxZoneZ;
        }

        private static void ZoneRange(FallGround ground, Entry entry)
        {
            // The range is inclusive, from the first cell's zone to the last cell's zone.
            entry.MinZoneX = TerrainRasterCache.ZoneOfCell(
                Mathf.FloorToInt(ground.X0));
            entry.MinZoneZ = TerrainRasterCache.ZoneOfCell(
                Mathf.FloorToInt(ground.Z0));
            entry.MaxZoneX = TerrainRasterCache.ZoneOfCell(
                Mathf.FloorToInt(ground.CellX(ground.Width - 1)));
            entry.MaxZoneZ = TerrainRasterCache.ZoneOfCell(
                Mathf.FloorToInt(ground.CellZ(ground.Depth - 1)));
        }

        /// <summary>
        /// The fall's geometry, rounded to the cm and FNV-hashed.
        /// </summary>
        private static ulong KeyOf(FallEmitter fall)
        {
            ulong hash = 14695981039346656037UL;

            float[] values =
            {
                fall.LipLeft.X, fall.LipLeft.Y, fall.LipLeft.Z,
                fall.LipRight.X, fall.LipRight.Y, fall.LipRight.Z,
                fall.Foot.X, fall.Foot.Z,
                fall.PoolLevel,
                fall.FootRun,
            };
            foreach (var value in values)
            {
                // This is FNV-1a over centimetre-rounded values, so jitter under half a centimetre
                // keeps the same key. A negative int sign-extends into the ulong.
                hash = (hash ^ (ulong)Mathf.RoundToInt(value * 100f)) * 1099511628211UL;
            }

            // A drape moves the covered rectangle with the same lip/foot, so its frame
            // must decide the key too.
            if (fall.HasDrape)
            {
                // The frame is always hashed at 0.5 m cells, whatever cell size the capture ends
                // up using.
                FrameOf(fall, 0.5f, out float hx, out float hz, out int hw, out int hd);
                foreach (var value in new float[] { hx, hz, hw, hd })
                {
                    hash = (hash ^ (ulong)Mathf.RoundToInt(value * 100f)) * 1099511628211UL;
                }
            }
            return hash;
        }

        // -- capture ----------------------------------------------------------------------

        /// <summary>
        /// The capture's frame over the fall: origin and cell counts at the given cell size.
        /// One seam for the capture below and the zones it reads.
        /// </summary>
        internal static void FrameOf(
            FallEmitter fall, float cell,
            out float x0, out float z0, out int width, out int depth)
        {
            FallGround.Frame(fall, cell, out x0, out z0, out width, out depth);
        }

        /// <summary>Whether any of these falls reads one of these zones.</summary>
        internal static bool ReadsZone(
            IReadOnlyList<FallEmitter> falls, HashSet<ZoneKey> zones)
        {
            if (falls == null || zones == null || zones.Count == 0)
            {
                return false;
            }
            foreach (var fall in falls)
            {
                // Falls spanned by a chain are skipped and never count as readers.
                if (FallSheet.IsSpannedByChain(fall))
                {
                    continue;
                }
                FrameOf(FallSheet.SheetOf(fall), 0.5f,
                    out float x0, out float z0, out int width, out int depth);
                int xMin = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(x0));
                // The far edge is taken at the 0.5 m frame that FrameOf was given.
                int xMax = TerrainRasterCache.ZoneOfCell(
                    Mathf.FloorToInt(x0 + width * 0.5f));
                int zMin = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(z0));
                int zMax = TerrainRasterCache.ZoneOfCell(
                    Mathf.FloorToInt(z0 + depth * 0.5f));
                foreach (var zone in zones)
                {
                    if (zone.X >= xMin && zone.X <= xMax
                        && zone.Z >= zMin && zone.Z <= zMax)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every zone the capture reads is materialised (query, never presume). An unloaded
        /// area's capture is kept provisionally until it can see the ground.
        /// </summary>
        internal static bool AreaReady(FallEmitter fall)
        {
            fall = FallSheet.SheetOf(fall);
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            // the footprint's own extremes stand for every sample inside them
            foreach (var point in new Float3[] { fall.Lip, fall.Foot })
            {
                var world = new Vector3(point.X, point.Y, point.Z);
                if (!scene.IsAreaReady(world)
                    || !TerrainRasterCache.IsZoneReady(
                        TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(point.X)),
                        TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(point.Z))))
                {
                    return false;
                }
            }

            // and the drape, which may reach into other zones
            var drape = fall.Drape;
            // The int.MinValue sentinel forces the first sample to be queried.
            int lastX = int.MinValue;
            int lastZ = int.MinValue;
            // Only every half-row of drape samples is checked, and a zone is queried only when it
            // differs from the last one. DrapeColumns 8 checks every 4th sample, while 1 checks
            // every sample.
            for (int i = 0; i < drape.Count; i += Mathf.Max(1, fall.DrapeColumns / 2))
            {
                int zx = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(drape[i].X));
                int zz = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(drape[i].Z));
                if (zx != lastX || zz != lastZ)
                {
                    if (!TerrainRasterCache.IsZoneReady(zx, zz))
                    {
                        return false;
                    }
                    lastX = zx;
                    lastZ = zz;
                }
            }
            return true;
        }

        internal static int Mask()
        {
            if (s_mask != 0)
            {
                return s_mask;
            }

            var names = new List<string> { "terrain", "Default", "static_solid" };
            if (HitBuildings != null && HitBuildings.Value)
            {
                names.Add("piece");
            }

            int mask = 0;
            foreach (var name in names)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            // If no layer name resolves, the mask stays 0 and is rebuilt on the next call.
            s_mask = mask;
            return mask;
        }

        /// <summary>
        /// The raycast pass itself: a 0.5 m cell raster over the fall's footprint, each cell
        /// asking the world for the surface above the pool level. <paramref name="ready"/>
        /// false means the area was not fully loaded - the caller keeps the ground
        /// PROVISIONAL and tries again later.
        /// </summary>
        private static FallGround Capture(FallEmitter fall, out bool ready)
        {
            ready = AreaReady(fall);
            var stopwatch = Stopwatch.StartNew();

            // outsized footprints get a coarser cell rather than blow the raster cap
            float cell = 0.5f;
            FrameOf(fall, cell,
                out float x0, out float z0, out int width, out int depth);
            // A finer cell gives more cells, so the cell grows by a quarter until the raster fits
            // MaxCells. A frame of 100 x 100 = 10000 at 0.5 m comes to about 80 x 80 = 6400 at
            // 0.625 m, which fits.
            while (width * depth > MaxCells)
            {
                cell *= 1.25f;
                FrameOf(fall, cell,
                    out x0, out z0, out width, out depth);
            }

            int mask = Mask();
            // top sits half a metre over the higher lip and limit 3 m under the pool, and reach
            // makes the cast from top + ProbeHeight end exactly at limit. Lips at 12 and 11 with
            // the pool at 2 give top 12.5, limit -1 and reach 30 + 13.5 = 43.5, so the cast runs
            // from 42.5 down to -1.
            float top = Mathf.Max(fall.LipLeft.Y, fall.LipRight.Y) + 0.5f;
            float limit = fall.PoolLevel - 3f;
            float reach = ProbeHeight + (top - limit);

            int terrainLayer = LayerMask.NameToLayer("terrain");

            // Whether the pour's foot lies under a terrain roof: one cast up from just
            // above the pool level at the foot.
            bool cavePocket =
                terrainLayer >= 0
                && Physics.Raycast(
                    new Vector3(
                        fall.Foot.X, fall.PoolLevel + 0.5f, fall.Foot.Z),
                    Vector3.up,
                    ProbeHeight,
                    1 << terrainLayer,
                    QueryTriggerInteraction.Ignore);

            var raw = new float[width * depth];
            int valid = 0;

            // the terrain is asked zone-wise - a cell off every materialised terrain zone
            // reads the distant ground instead of raycasting
            int zoneX = int.MinValue;
            int zoneZ = int.MinValue;
            bool zoneReady = false;

            for (int row = 0; row < depth; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    float x = x0 + col * cell;
                    float z = z0 + row * cell;
                    float floor = float.NaN;

                    int czx = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(x));
                    int czz = TerrainRasterCache.ZoneOfCell(Mathf.FloorToInt(z));
                    if (czx != zoneX || czz != zoneZ)
                    {
                        zoneX = czx;
                        zoneZ = czz;
                        zoneReady = TerrainRasterCache.IsZoneReady(czx, czz);
                    }

                    // off a materialised terrain zone there is nothing to probe: the
                    // distant ground stands in, capped at the top and a hole below the
                    // probe limit
                    if (!zoneReady)
                    {
                        float guess = ShoreTerrain.DistantGround(x, z);
                        // Distant ground above the lip is clamped to the lip, and ground below the
                        // probe limit is left as a hole.
                        floor = guess > top ? top : (guess < limit ? float.NaN : guess);
                    }
                    else if (Physics.Raycast(
                            new Vector3(x, top + ProbeHeight, z),
                            Vector3.down,
                            out var hit,
                            reach,
                            mask,
                            QueryTriggerInteraction.Ignore))
                    {
                        float y = hit.point.y;
                        // A hit above the lip means the column is blocked at lip height, unless a
                        // roof or a cave pocket opens a way under.
                        if (y > top)
                        {
                            // the highest surface is above the lip (a rock, a cliff face)
                            if (Physics.Raycast(
                                new Vector3(x, top, z),
                                Vector3.up,
                                ProbeHeight,
                                mask,
                                QueryTriggerInteraction.Ignore))
                            {
                                // a roof lies overhead: the floor is re-struck from under
                                // it, so water runs under a gap rather than stopping there
                                floor = Physics.Raycast(
                                    new Vector3(x, top, z),
                                    Vector3.down,
                                    out var above,
                                    top - limit,
                                    mask,
                                    QueryTriggerInteraction.Ignore)
                                    ? UnderHanging(above, limit, mask, terrainLayer)
                                    : float.NaN;
                            }
                            else if (cavePocket
                                && Physics.Raycast(
                                    new Vector3(x, top, z),
                                    Vector3.down,
                                    out var closing,
                                    top - limit,
                                    mask,
                                    QueryTriggerInteraction.Ignore)
                                && Physics.Raycast(
                                    closing.point + Vector3.up * 0.05f,
                                    Vector3.up,
                                    out var pocketSky,
                                    ProbeHeight,
                                    mask,
                                    QueryTriggerInteraction.Ignore)
                                && pocketSky.point.y - closing.point.y
                                    >= CavePocket)
                            {
                                floor = closing.point.y;
                            }
                            else
                            {
                                // With neither a roof nor a pocket, the cell is a wall at lip
                                // height.
                                floor = top;
                            }
                        }
                        else
                        {
                            float under = UnderHanging(hit, limit, mask, terrainLayer);
                            // A floor below the probe limit is a hole.
                            floor = under < limit ? float.NaN : under;
                        }
                    }

                    // NaN marks a cell with nothing to cover, and valid counts the rest.
                    raw[row * width + col] = floor;
                    valid += float.IsNaN(floor) ? 0 : 1;
                }
            }

            s_captures++;
            s_lastCaptureMs = stopwatch.Elapsed.TotalMilliseconds;

            // the capture's cost goes to the perf budget under its own name
            PerfBudget.SampleMs("fall ground capture", s_lastCaptureMs, 8d, true);

            // An all-hole capture is not cached, so Get captures it again on every call.
            if (valid <= 0)
            {
                return null;
            }
            return new FallGround(x0, z0, cell, width, depth, raw);
        }

        /// <summary>
        /// The surface under a hit slab: while the hit is not terrain and a free gap lies
        /// under a thin slab, the floor below that gap answers instead, for up to a few
        /// stacked slabs.
        /// </summary>
        private static float UnderHanging(
            RaycastHit hit, float bottom, int mask, int terrainLayer)
        {
            float cursor = hit.point.y;
            var collider = hit.collider;
            float x = hit.point.x;
            float z = hit.point.z;

            // The loop stops at terrain, which never counts as a slab, and after MaxHanging
            // stacked slabs.
            for (int pass = 0; pass < MaxHanging && collider != null
                && collider.gameObject.layer != terrainLayer; pass++)
            {
                // the next floor: the same column downward from just under the hit
                if (cursor <= bottom || !Physics.Raycast(
                    new Vector3(x, cursor - 0.01f, z),
                    Vector3.down,
                    out var below,
                    cursor - bottom,
                    mask,
                    QueryTriggerInteraction.Ignore)
                    // the slab's underside, cast up from that floor
                    || !Physics.Raycast(
                        below.point + Vector3.up * 0.05f,
                        Vector3.up,
                        out var above,
                        cursor - below.point.y,
                        mask,
                        QueryTriggerInteraction.Ignore))
                {
                    break;
                }

                // only a thin slab with enough free gap beneath it lets the water under
                if (above.point.y - below.point.y < HangingGap
                    || cursor - above.point.y >= HangingThickness)
                {
                    break;
                }

                cursor = below.point.y;
                collider = below.collider;
            }
            return cursor;
        }

        /// <summary>
        /// The zone range is inclusive on both axes, and Terrain holds one heights version per zone
        /// in x-major order.
        /// </summary>
        private sealed class Entry
        {
            public FallGround Ground;
            public FallEmitter Fall;
            public bool Provisional;
            public float LastUsed;
            public int MinZoneX;
            public int MaxZoneX;
            public int MinZoneZ;
            public int MaxZoneZ;
            public ulong[] Terrain;
            /// <summary>
            /// Negative infinity lets a provisional entry whose terrain never changed pass the
            /// settle test at once.
            /// </summary>
            public float TerrainChangedAt = float.NegativeInfinity;
        }
    }
}
