using HarmonyLib;
using RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Terrain;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>The zone and cache version of one distant-height read.</summary>
    internal readonly struct DistantRead
    {
        /// <summary>The zone whose water consumes the fallback.</summary>
        public readonly ZoneKey Zone;
        /// <summary>The distant cache version the read returned.</summary>
        public readonly long Version;

        /// <summary>Names the read's zone and the cache version it settled at.</summary>
        public DistantRead(ZoneKey zone, long version)
        {
            Zone = zone;
            Version = version;
        }
    }

    /// <summary>
    /// Caches 64x64 ground-height tiles, one per zone, bilinearly resampled
    /// from the loaded heightmaps, for the shore field raster and point
    /// ground samples.
    /// </summary>
    internal static class TerrainRasterCache
    {
        /// <summary>Owned cells per fallback tile edge.</summary>
        public const int ZoneCells = 64;
        /// <summary>
        /// Half a zone in cells. It is also used as the 32-bit shift that packs and unpacks keys.
        /// </summary>
        private const int HalfZone = ZoneCells / 2;
        private const int MaxTiles = 512;
        /// <summary>
        /// Keyed by Key(zone x, zone z); holds at most MaxTiles entries, enforced through Prune.
        /// </summary>
        private static readonly Dictionary<long, Tile> s_tiles = new Dictionary<long, Tile>();
        /// <summary>The memo behind <see cref="CaveProbeEnabled"/>; null until first read.</summary>
        private static bool? s_caveProbe;
        /// <summary>
        /// One-entry lookup cache for Cell; every removal path resets it so a dropped tile is never
        /// served.
        /// </summary>
        private static long s_lastKey = long.MinValue;
        private static Tile s_lastTile;

        /// <summary>Computes the zone coordinate that owns a fine cell on the
        /// shared 64-cell grid, giving the cache and its consumers one mapping.</summary>
        /// <param name="cell">The fine cell ordinate.</param>
        /// <returns>The zone coordinate on this axis.</returns>
        public static int ZoneOfCell(int cell) => FloorDiv(cell + HalfZone, ZoneCells);

        /// <summary>
        /// Discards every tile and resets the cave-floor memo when heightmaps are
        /// rebuilt or the session switches, returning the cache to empty.
        /// </summary>
        public static void Clear()
        { s_tiles.Clear(); s_caveFloors.Clear(); s_lastKey = long.MinValue; s_lastTile = null; s_caveProbe = null; }

        /// <summary>Whether a loaded heightmap with a complete height array
        /// covers the zone.</summary>
        public static bool IsZoneReady(int zx, int zz)
            => FindReadyHeightmap(zx, zz) != null;

        /// <summary>Adds to <paramref name="changed"/> every cached zone whose heights checksum or serving heightmap changed since the tile was read.</summary>
        /// <remarks>Tiles whose heightmap is gone are dropped together with their cave-floor memos.</remarks>
        public static void CollectChangedZones(ICollection<ZoneKey> changed)
        {
            if (changed == null)
            {
                throw new ArgumentNullException(nameof(changed));
            }
            List<long> removedNull = null;
            // Tiles cannot be removed while the dictionary is being enumerated, so dead ones are
            // collected first and removed after the loop.
            foreach (var pair in s_tiles)
            {
                var tile = pair.Value;
                // Unity's null check also holds for a destroyed heightmap, so this catches
                // unloaded tiles.
                if (tile.Map == null)
                {
                    (removedNull ?? (removedNull = new List<long>())).Add(pair.Key);
                    continue;
                }
                uint checksum = Checksum(tile.Map.m_heights);
                bool heightmapChanged = FindReadyHeightmap(tile.ZoneX, tile.ZoneZ) != tile.Map;
                // The checksum is updated but the heights are not: the zone is only reported, and
                // its tile stays stale until GetTile sees a different heightmap.
                if (checksum != tile.Checksum || heightmapChanged)
                {
                    tile.Checksum = checksum;
                    changed.Add(new ZoneKey(tile.ZoneX, tile.ZoneZ));
                }
            }
            if (removedNull != null)
            {
                foreach (long key in removedNull)
                {
                    var tile = s_tiles[key];
                    s_tiles.Remove(key);
                    ForgetCaveFloors(tile.ZoneX, tile.ZoneZ);
                }
                // Removed tiles may be the one Cell remembers, so its cache is reset.
                s_lastKey = long.MinValue;
                s_lastTile = null;
            }
        }

        /// <summary>Retires one tile from the cache and forgets its cached cave-floor levels.</summary>
        /// <param name="zx">The zone coordinate on the world X axis.</param>
        /// <param name="zz">The zone coordinate on the world Z axis.</param>
        public static void ForgetZone(int zx, int zz)
        { s_tiles.Remove(Key(zx, zz)); s_lastKey = long.MinValue; s_lastTile = null; ForgetCaveFloors(zx, zz); }

        /// <summary>Removes every cached cave-floor level belonging to <paramref name="zx"/>,<paramref name="zz"/>'s zone, leaving the remaining keys intact.</summary>
        private static void ForgetCaveFloors(int zx, int zz)
        {
            if (s_caveFloors.Count == 0) { return; }
            List<long> stale = null;
            foreach (long key in s_caveFloors.Keys)
            {
                // Unpacks the two halves of a Key. Example: Key(1, -1) = 0x1_FFFFFFFF, which gives
                // ci = 1 and cj = -1; the arithmetic shift keeps a negative ci.
                int ci = (int)(key >> HalfZone);
                int cj = (int)(key & 0xFFFFFFFFu);
                // Cave keys are per cell, so each one is mapped back to its zone before comparing.
                if (ZoneOfCell(ci) == zx && ZoneOfCell(cj) == zz)
                { (stale ?? (stale = new List<long>())).Add(key); }
            }
            if (stale != null)
            {
                foreach (long key in stale) { s_caveFloors.Remove(key); }
            }
        }

        /// <summary>
        /// Fills the shore field's ground raster from the cached zone tiles;
        /// cells of zones without a ready heightmap are NaN.
        /// </summary>
        public static void FillGround(ShoreFieldInput input)
        {
            FillGround(input, null, Vector3.zero);
        }

        /// <summary>
        /// Fills the shore field's ground raster from the cached zone tiles.
        /// When <paramref name="distant"/> is given, zones without a ready
        /// heightmap are read from the distant terrain cache (prioritised by
        /// distance from <paramref name="focus"/>) and each such read is
        /// recorded; cells with no data are NaN.
        /// </summary>
        public static void FillGround(ShoreFieldInput input, List<DistantRead> distant, Vector3 focus)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            const int half = HalfZone;
            const int stride = ZoneCells;
            int minX = input.OriginI;
            int minZ = input.OriginJ;
            int maxX = minX + input.Width - 1;
            int maxZ = minZ + input.Height - 1;
            int field = input.Width;
            // Visits every zone overlapping the field, and within each zone only the overlapping
            // cell rectangle.
            for (int zz = ZoneOfCell(minZ); zz <= ZoneOfCell(maxZ); zz++)
            {
            for (int zx = ZoneOfCell(minX); zx <= ZoneOfCell(maxX); zx++)
            {
                Tile tile = GetTile(zx, zz);
                float[] heights = tile?.Heights;
                // Only zones without a ready local heightmap fall back to the distant cache. The
                // priority passed is the squared distance from the focus to the zone centre.
                if (tile == null && distant != null)
                {
                    float dx = zx * stride - focus.x, dz = zz * stride - focus.z;
                    long version;
                    heights = ShoreTerrain.DistantCells(zx, zz, dx * dx + dz * dz, out version);
                    // Recorded even when no heights come back, so the caller learns which zones
                    // and versions the fill depended on.
                    distant.Add(new DistantRead(new ZoneKey(zx, zz), version));
                }
                // A zone spans zx*64-32 through zx*64+31; this clips that span to the field
                // bounds.
                int i0 = Math.Max(minX, zx * stride - half);
                int i1 = Math.Min(maxX, zx * stride - half + stride - 1);
                int j0 = Math.Max(minZ, zz * stride - half);
                int j1 = Math.Min(maxZ, zz * stride - half + stride - 1);
                for (int cj = j0; cj <= j1; cj++)
                {
                    int cell = (cj - minZ) * field;
                    int locj = (cj - (zz * stride - half)) * stride;
                    for (int ci = i0; ci <= i1; ci++)
                    {
                        // A null height array leaves the zone's cells NaN, meaning no data.
                        input.Ground[cell + (ci - minX)] = heights == null
                            ? float.NaN
                            : heights[locj + (ci - (zx * stride - half))];
                    }
                }
            }
            }
        }

        /// <summary>Reads one cell's height through the shared zone tiles, reusing the last tile when the zone repeats.</summary>
        /// <param name="ci">The cell's fine-grid X ordinate.</param>
        /// <param name="cj">The cell's fine-grid Z ordinate.</param>
        /// <returns>The terrain height at the cell, or NaN when no ready heightmap covers it.</returns>
        public static float Cell(int ci, int cj)
        {
            int zx = ZoneOfCell(ci);
            int zz = ZoneOfCell(cj);
            long key = Key(zx, zz);
            Tile tile;
            // The Map check keeps a remembered tile from being served after its heightmap has been
            // destroyed.
            if (key == s_lastKey && s_lastTile != null && s_lastTile.Map != null)
            { tile = s_lastTile; }
            else
            {
                tile = GetTile(zx, zz);
                // A null tile is remembered too. The Map check above sends such a lookup back to
                // GetTile, so readiness is re-checked.
                s_lastKey = key; s_lastTile = tile;
            }
            if (tile == null) { return float.NaN; }
            // Local index, row-major by Z then X. Example: zone (0,0) with ci = -32 and cj = -31
            // gives index 64.
            return tile.Heights[(cj - (zz * ZoneCells - HalfZone)) * ZoneCells +
                                (ci - (zx * ZoneCells - HalfZone))];
        }

        /// <summary>
        /// Samples the terrain at a world position: world to cells through
        /// GroundRaster.Locate, then GroundRaster.Bilinear over the four
        /// neighbour cells read through <see cref="Cell"/>.
        /// </summary>
        /// <param name="x">The query world X.</param>
        /// <param name="z">The query world Z.</param>
        /// <returns>The sampled ground height, or NaN when the neighbour cells hold no read.</returns>
        public static float SampleGround(float x, float z)
        {
            int ci = GroundRaster.Locate(x, out float tx);
            int cj = GroundRaster.Locate(z, out float tz);
            return GroundRaster.Bilinear(Cell(ci, cj), Cell(ci + 1, cj), Cell(ci, cj + 1), Cell(ci + 1, cj + 1), tx, tz);
        }

        /// <summary>
        /// Whether ZoneSystem.GetGroundHeight(Vector3) carries any Harmony
        /// patch this session (true also when the check fails). Read once and
        /// cached until <see cref="Clear"/>.
        /// </summary>
        public static bool CaveProbeEnabled
        {
            get
            {
                if (s_caveProbe.HasValue) { return s_caveProbe.Value; }
                // Defaults to true, so if inspecting the patches fails, the cave probe is still
                // used.
                bool probe = true;
                try
                {
                    var method = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetGroundHeight),
                        new Type[] { typeof(Vector3) });
                    var info = method != null ? Harmony.GetPatchInfo(method) : null;
                    probe = info != null && info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count > 0;
                }
                catch (Exception) { probe = true; }
                s_caveProbe = probe;
                return probe;
            }
        }

        /// <summary>
        /// The ground surface strictly below <paramref name="level"/> at the
        /// cell, or NaN when there is none or the query fails. Memoised per
        /// cell for the last level asked.
        /// </summary>
        /// <param name="ci">The cell's fine-grid X ordinate.</param>
        /// <param name="cj">The cell's fine-grid Z ordinate.</param>
        /// <param name="level">The water surface bounding the query above.</param>
        /// <returns>The ground surface strictly below <paramref name="level"/>, or NaN when none exists.</returns>
        public static float CaveFloor(int ci, int cj, float level)
        {
            long key = Key(ci, cj);
            // Only one level is kept per cell, so asking the same cell at a new level replaces the
            // cached result.
            if (s_caveFloors.TryGetValue(key, out Vector2 cached) && cached.x == level)
            {
                return cached.y;
            }
            float floor = float.NaN;
            try
            {
                float surface = TerrainSampler.SampleGroundBelow(
                    new Vector3(ci + 0.5f, level, cj + 0.5f));
                // A NaN surface fails this test, and a surface at or above the level is rejected,
                // so both leave the floor NaN.
                if (surface < level) { floor = surface; }
            }
            catch (Exception) { floor = float.NaN; }
            // Failures and NaN results are memoised as well, so a failing query is not repeated at
            // the same level.
            s_caveFloors[key] = new Vector2(level, floor);
            return floor;
        }

        /// <summary>The cave-floor memo per cell: x holds the level asked, y the floor.</summary>
        private static readonly Dictionary<long, Vector2> s_caveFloors = new Dictionary<long, Vector2>();

        /// <summary>
        /// One zone's 64x64 resampled heights, the heightmap they were read
        /// from, and that heightmap's height checksum at the time.
        /// </summary>
        private sealed class Tile
        {
            /// <summary>
            /// The heightmap the tile was read from; compared by identity.
            /// </summary>
            public Heightmap Map;
            /// <summary>
            /// The 64x64 heights, row-major by Z then X.
            /// </summary>
            public float[] Heights;
            /// <summary>
            /// The zone coordinate on the world X axis the tile covers.
            /// </summary>
            public int ZoneX;
            /// <summary>
            /// The zone coordinate on the world Z axis the tile covers.
            /// </summary>
            public int ZoneZ;
            /// <summary>
            /// The height list's checksum when the tile was read.
            /// </summary>
            public uint Checksum;
        }

        /// <summary>
        /// Reinterprets a float's bits as a uint for the checksum.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            /// <summary>
            /// Both fields share one offset, so Bits is the raw bit pattern of Value; 0 and -0 hash
            /// differently.
            /// </summary>
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }

        private static Tile GetTile(int zx, int zz)
        {
            long key = Key(zx, zz);
            Heightmap map = FindReadyHeightmap(zx, zz);
            if (map == null)
            {
                // A zone that lost its heightmap loses its tile and its cave floors together.
                if (s_tiles.Remove(key)) { ForgetCaveFloors(zx, zz); }
                return null;
            }
            if (s_tiles.TryGetValue(key, out Tile tile))
            {
                // Reference comparison skips Unity's overloaded equality; a different heightmap
                // means the tile and cave floors are rebuilt.
                if ((object)tile.Map == map) { return tile; }
                ForgetCaveFloors(zx, zz);
            }
            // Making room happens before insertion. Prune may clear everything when no tile is
            // dead.
            if (s_tiles.Count >= MaxTiles) { Prune(); }
            tile = new Tile { Map = map, Heights = new float[ZoneCells * ZoneCells], ZoneX = zx, ZoneZ = zz };
            if (!Sample(map, zx, zz, tile.Heights))
            {
                // Removes any old tile under this key, so a rebuild that fails leaves no stale
                // heights behind.
                s_tiles.Remove(key); return null;
            }
            tile.Checksum = Checksum(map.m_heights);
            s_tiles[key] = tile;
            return tile;
        }

        /// <summary>
        /// Drops every tile whose heightmap is gone, and clears the whole
        /// table if it is still full.
        /// </summary>
        private static void Prune()
        {
            var stale = new List<long>();
            foreach (var pair in s_tiles)
            {
                if (pair.Value.Map == null) { stale.Add(pair.Key); }
            }
            foreach (long key in stale)
            {
                var tile = s_tiles[key];
                s_tiles.Remove(key);
                ForgetCaveFloors(tile.ZoneX, tile.ZoneZ);
            }
            // Still full after dropping dead tiles: everything is cleared, and live zones are read
            // again on demand.
            if (s_tiles.Count >= MaxTiles) { s_tiles.Clear(); }
            // Any remembered tile may have just been removed.
            s_lastKey = long.MinValue; s_lastTile = null;
        }

        /// <summary>
        /// Bilinearly resamples the heightmap's grid at the centres of the
        /// zone's 64x64 cells, mapping world to grid as
        /// (world - transform.position) / scale + width / 2 and clamping at
        /// the edges. Returns false when the heightmap has no usable grid.
        /// </summary>
        private static bool Sample(Heightmap map, int zx, int zz, float[] heights)
        {
            var src = map.m_heights;
            int width = map.m_width;
            float scale = map.m_scale;
            int field = width + 1;
            // The grid is (width+1)^2 heights; a shorter list or a non-positive or NaN scale is
            // rejected.
            if (src == null || width <= 0 || !(scale > 0) || src.Count < field * field) { return false; }
            Vector3 origin = map.transform.position;
            int half = width / 2;
            int baseX = zx * ZoneCells - HalfZone;
            int baseZ = zz * ZoneCells - HalfZone;
            for (int j = 0; j < ZoneCells; j++)
            {
                // World to grid, measured from the heightmap's centre. Example: width 64, scale 1
                // and origin.z = zz*64 give ai = j + 0.5.
                float ai = (baseZ + j + 0.5f - origin.z) / scale + half;
                // Clamping to width-1 keeps index i0+1 within the field of width+1, and Clamp01
                // stops extrapolation past the edge.
                int i0 = Mathf.Clamp(Mathf.FloorToInt(ai), 0, width - 1);
                float ti = Mathf.Clamp01(ai - i0);
                for (int k = 0; k < ZoneCells; k++)
                {
                    float aj = (baseX + k + 0.5f - origin.x) / scale + half;
                    int j0 = Mathf.Clamp(Mathf.FloorToInt(aj), 0, width - 1);
                    float tj = Mathf.Clamp01(aj - j0);
                    float ha = src[i0 * field + j0];
                    float hb = src[i0 * field + j0 + 1];
                    float hc = src[(i0 + 1) * field + j0];
                    float hd = src[(i0 + 1) * field + j0 + 1];
                    float top = ha + (hb - ha) * tj;
                    float bottom = hc + (hd - hc) * tj;
                    // Heights are relative to the heightmap, so origin.y is added back.
                    heights[j * ZoneCells + k] = origin.y + top + (bottom - top) * ti;
                }
            }
            return true;
        }

        /// <summary>
        /// The first loaded, non-distant heightmap containing the zone's
        /// centre whose height array is complete, or null.
        /// </summary>
        private static Heightmap FindReadyHeightmap(int zx, int zz)
        {
            var list = Heightmap.s_heightmaps;
            if (list == null) { return null; }
            // The zone centre is tested, so the first heightmap covering it serves the whole zone.
            var point = new Vector3(zx * ZoneCells, 0, zz * ZoneCells);
            for (int n = 0; n < list.Count; n++)
            {
                Heightmap candidate = list[n];
                if (candidate == null) { continue; }
                // The coarse distant heightmaps are skipped, so only full-detail heightmaps serve
                // tiles.
                if (candidate.IsDistantLod || !candidate.IsPointInside(point, 0)) { continue; }
                int field = candidate.m_width + 1;
                if (candidate.m_heights != null && candidate.m_width > 0 && candidate.m_heights.Count >= field * field) { return candidate; }
            }
            return null;
        }

        private static uint Checksum(System.Collections.Generic.List<float> heights)
        {
            if (heights == null) { return 0u; }
            // 32-bit FNV-1a, using the standard offset basis and prime; unsigned arithmetic wraps
            // silently.
            uint hash = 2166136261u;
            var bits = new FloatBits();
            for (int i = 0; i < heights.Count; i++)
            {
                bits.Value = heights[i];
                hash = (hash ^ bits.Bits) * 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// x fills the high 32 bits and z the low 32 through the uint cast, so negative coordinates
        /// do not collide. Example: Key(0, -1) = 0xFFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << HalfZone) ^ (uint)z;
        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor;
            // C# division truncates toward zero, so a remainder with a different sign steps the
            // quotient down. Example: -1 / 64 gives 0, corrected to -1.
            return (value % divisor != 0 && (value < 0) != (divisor < 0)) ? q - 1 : q;
        }
    }
}
