using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// A raster of the terrain heights under the field, one tile of
    /// ZoneCells x ZoneCells cells per zone, sampled from the heightmaps
    /// the engine has already built. The field's inner loops read these
    /// tiles instead of resolving a heightmap per sample.
    ///
    /// A tile remembers the Heightmap it was sampled from; when the zone's
    /// ready map is a different one, or the map is gone, the tile is
    /// rebuilt or dropped instead of served stale.
    /// </summary>
    internal static class TerrainRasterCache
    {
        public const int ZoneCells = 64;
        private const int HalfZone = ZoneCells / 2;
        private const int MaxTiles = 512;

        private static readonly Dictionary<long, Tile> s_tiles
            = new Dictionary<long, Tile>(128);

        /// <summary>The cave floor found below a cell, keyed by cell, with
        /// the level it was probed at in x and the floor (or NaN) in y.
        /// A lookup at another level probes again. Entries of a zone are
        /// dropped together with its tile.</summary>
        private static readonly Dictionary<long, Vector2> s_caveFloors
            = new Dictionary<long, Vector2>(512);

        private sealed class Tile
        {
            public Heightmap Map;
            public float[] Heights;
            public int ZoneX;
            public int ZoneZ;
            public uint Checksum;
        }

        /// <summary>
        /// Reads a float's bits in place, with no unsafe code and no byte array.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }

        public static void Clear()
        {
            s_tiles.Clear();
            s_caveFloors.Clear();
            // Also resets the last-tile shortcut and the cached patch check.
            s_lastKey = long.MinValue;
            s_lastTile = null;
            s_caveProbe = null;
        }

        /// <summary>Whether a ready heightmap covers the zone. Cheap, used
        /// to know when a promised zone has arrived.</summary>
        public static bool IsZoneReady(int zx, int zz)
        {
            return FindReadyHeightmap(zx, zz) != null;
        }

        /// <summary>Identity and a content checksum of the map covering a
        /// zone, or 0 when none is ready. The instance id sits in the high
        /// 32 bits, the checksum in the low 32 bits.</summary>
        public static ulong HeightsVersion(int zx, int zz)
        {
            var map = FindReadyHeightmap(zx, zz);
            // A zone without a ready map reads 0.
            return map == null
                ? 0UL
                : ((ulong)(uint)map.GetInstanceID() << 32) | Checksum(map);
        }

        /// <summary>
        /// Zones whose heights changed, or whose cached map is no longer
        /// the zone's ready map, since their tile was built. Tiles whose
        /// map was destroyed are dropped.
        /// </summary>
        public static void CollectChangedZones(ICollection<ZoneKey> changed)
        {
            if (changed == null) throw new ArgumentNullException("changed");
            List<long> dead = null;
            foreach (var kv in s_tiles)
            {
                var tile = kv.Value;
                // Unity's == treats a destroyed map as null. Its removal waits until the
                // enumeration ends.
                if (tile.Map == null)
                {
                    if (dead == null) dead = new List<long>();
                    dead.Add(kv.Key);
                    continue;
                }

                // Storing the new checksum reports a content change only once. The tile's heights
                // stay as first sampled until the zone is forgotten or its map replaced. A
                // replaced map is reported on every call until GetTile rebuilds the tile.
                var checksum = Checksum(tile.Map);
                var replaced = FindReadyHeightmap(tile.ZoneX, tile.ZoneZ) != tile.Map;
                if (checksum != tile.Checksum || replaced)
                {
                    tile.Checksum = checksum;
                    changed.Add(new ZoneKey(tile.ZoneX, tile.ZoneZ));
                }
            }

            if (dead != null)
            {
                foreach (var key in dead)
                {
                    var tile = s_tiles[key];
                    s_tiles.Remove(key);
                    ForgetCaveFloors(tile.ZoneX, tile.ZoneZ);
                }
                // The last-tile shortcut may point at a removed tile.
                s_lastKey = long.MinValue;
                s_lastTile = null;
            }
        }

        /// <summary>Drop a zone's tile and its cave floors.</summary>
        public static void ForgetZone(int zx, int zz)
        {
            s_tiles.Remove(Key(zx, zz));
            s_lastKey = long.MinValue;
            s_lastTile = null;
            ForgetCaveFloors(zx, zz);
        }

        private static void ForgetCaveFloors(int zx, int zz)
        {
            if (s_caveFloors.Count == 0) return;
            List<long> doomed = null;
            // Keys are gathered first because a Dictionary cannot be modified while it is being
            // enumerated.
            foreach (var key in s_caveFloors.Keys)
            {
                // Undoes Key. The arithmetic shift restores a negative ci, and the int cast of the
                // low word restores a negative cj.
                var ci = (int)(key >> 32);
                var cj = (int)(key & 0xFFFFFFFFL);
                if (ZoneOfCell(ci) != zx || ZoneOfCell(cj) != zz) continue;
                if (doomed == null) doomed = new List<long>();
                doomed.Add(key);
            }
            if (doomed != null)
                foreach (var key in doomed) s_caveFloors.Remove(key);
        }

        /// <summary>
        /// Scatter the covering tiles into the input's ground matrix.
        /// A zone without a ready map leaves NaN.
        /// </summary>
        public static void FillGround(ShoreFieldInput input)
        {
            FillGround(input, null, Vector3.zero);
        }

        /// <summary>
        /// Scatter the covering tiles, and for zones without a ready map
        /// take the distant cells instead when a list is given, recording
        /// each such zone with the version of what was read. The squared
        /// distance from the zone to the focus is passed along.
        /// </summary>
        public static void FillGround(ShoreFieldInput input,
            List<DistantRead> distant, Vector3 focus)
        {
            if (input == null) throw new ArgumentNullException("input");
            var i0 = input.OriginI;
            var j0 = input.OriginJ;
            var i1 = i0 + input.Width - 1;
            var j1 = j0 + input.Height - 1;

            var t = HitchMonitor.Stamp();
            for (var zz = ZoneOfCell(j0); zz <= ZoneOfCell(j1); zz++)
            for (var zx = ZoneOfCell(i0); zx <= ZoneOfCell(i1); zx++)
            {
                var tile = GetTile(zx, zz);
                t = HitchMonitor.Checkpoint("ground: loaded tiles", t);
                var heights = tile?.Heights;
                if (tile == null && distant != null)
                {
                    // This is the horizontal offset from the zone's centre at (zx*64, zz*64) to
                    // the focus, squared below.
                    float fx = zx * ZoneCells - focus.x;
                    float fz = zz * ZoneCells - focus.z;
                    long ver;
                    heights = ShoreTerrain.DistantCells(
                        zx, zz, fx * fx + fz * fz, out ver);
                    distant.Add(new DistantRead(new ZoneKey(zx, zz), ver));
                    t = HitchMonitor.Checkpoint("ground: distant cells", t);
                }

                // Clips the zone's cells to the input rectangle. With OriginI -40 and Width 100,
                // zones -1 to 1 are visited, and zone -1 copies cells -40 to -33.
                var i0z = Math.Max(i0, zx * ZoneCells - HalfZone);
                var i1z = Math.Min(i1, zx * ZoneCells - HalfZone + ZoneCells - 1);
                var j0z = Math.Max(j0, zz * ZoneCells - HalfZone);
                var j1z = Math.Min(j1, zz * ZoneCells - HalfZone + ZoneCells - 1);

                for (var j = j0z; j <= j1z; j++)
                {
                    var row = (j - j0) * input.Width;
                    // cj and the column offset are local to the tile, in 0..63.
                    var cj = j - (zz * ZoneCells - HalfZone);
                    for (var i = i0z; i <= i1z; i++)
                    {
                        // NaN marks cells with no heights available.
                        input.Ground[row + (i - i0)] = heights == null
                            ? float.NaN
                            : heights[cj * ZoneCells + (i - (zx * ZoneCells - HalfZone))];
                    }
                }

                t = HitchMonitor.Checkpoint("ground: copy", t);
            }
        }

        /// <summary>The cell at absolute grid (ci, cj), or NaN where no
        /// ready heightmap covers it.</summary>
        public static float Cell(int ci, int cj)
        {
            var zx = ZoneOfCell(ci);
            var zz = ZoneOfCell(cj);
            var key = Key(zx, zz);
            Tile tile;
            // The shortcut skips the heightmap search, and only a destroyed map forces a new one.
            // A null tile is never kept, so an uncovered zone is searched on every call.
            if (key == s_lastKey && s_lastTile != null && s_lastTile.Map != null)
                tile = s_lastTile;
            else
            {
                tile = GetTile(zx, zz);
                s_lastKey = key;
                s_lastTile = tile;
            }
            return tile == null
                ? float.NaN
                : tile.Heights[(cj - (zz * ZoneCells - HalfZone)) * ZoneCells
                    + (ci - (zx * ZoneCells - HalfZone))];
        }

        private static long s_lastKey = long.MinValue;
        private static Tile s_lastTile;

        /// <summary>The ground height at a world position, bilinear over
        /// the four surrounding cells, or NaN where they are not all
        /// covered.</summary>
        public static float SampleGround(float x, float z)
        {
            float fx;
            var i = GroundRaster.Locate(x, out fx);
            float fz;
            var j = GroundRaster.Locate(z, out fz);
            return GroundRaster.Bilinear(Cell(i, j), Cell(i + 1, j),
                Cell(i, j + 1), Cell(i + 1, j + 1), fx, fz);
        }

        /// <summary>Whether any Harmony patch is applied to
        /// ZoneSystem.GetGroundHeight. Patch info that cannot be read
        /// counts as patched. The answer is cached until Clear.</summary>
        public static bool CaveProbeEnabled
        {
            get
            {
                // Patches applied after the first read are not seen until Clear.
                if (s_caveProbe.HasValue) return s_caveProbe.Value;
                bool overlay;
                try
                {
                    var method = AccessTools.Method(typeof(ZoneSystem),
                        "GetGroundHeight", new[] { typeof(Vector3) });
                    var info = method != null ? Harmony.GetPatchInfo(method) : null;
                    overlay = info != null && (info.Prefixes.Count
                        + info.Postfixes.Count + info.Transpilers.Count) > 0;
                }
                catch (Exception)
                {
                    // A patch state that cannot be read is treated as patched.
                    overlay = true;
                }
                s_caveProbe = overlay;
                return overlay;
            }
        }
        private static bool? s_caveProbe;

        /// <summary>The ground found below the cell's centre at a level,
        /// or NaN where none lies below it or the probe fails. The answer
        /// is cached per cell for the last level probed.</summary>
        public static float CaveFloor(int ci, int cj, float level)
        {
            var key = Key(ci, cj);
            Vector2 seen;
            // The level must match exactly. Any other level probes again and replaces the entry.
            if (s_caveFloors.TryGetValue(key, out seen) && seen.x == level)
                return seen.y;
            var floor = float.NaN;
            try
            {
                // Cells are one world unit wide, so ci + 0.5 is the cell's centre.
                var below = TerrainSampler.SampleGroundBelow(
                    new Vector3(ci + 0.5f, level, cj + 0.5f));
                // Only ground strictly below the level counts. A NaN result fails the comparison
                // and stays NaN.
                if (below < level) floor = below;
            }
            catch (Exception)
            {
                floor = float.NaN;
            }
            // Failed probes are cached as NaN too, so they are not retried at the same level.
            s_caveFloors[key] = new Vector2(level, floor);
            return floor;
        }

        private static Tile GetTile(int zx, int zz)
        {
            var key = Key(zx, zz);
            var map = FindReadyHeightmap(zx, zz);
            if (map == null)
            {
                // No ready map: drop any tile held for the zone.
                if (s_tiles.Remove(key)) ForgetCaveFloors(zx, zz);
                return null;
            }

            Tile tile;
            if (s_tiles.TryGetValue(key, out tile))
            {
                // With the same map the tile is served as is, even if that map's heights have
                // changed since.
                if (tile.Map == map) return tile;
                // The zone's map was replaced: its cave floors are stale.
                ForgetCaveFloors(zx, zz);
            }

            // Pruning happens before the insert, so the tile count never exceeds MaxTiles.
            if (s_tiles.Count >= MaxTiles) Prune();

            tile = new Tile
            {
                Map = map,
                Heights = new float[ZoneCells * ZoneCells],
                ZoneX = zx,
                ZoneZ = zz,
            };
            if (!Sample(map, zx, zz, tile.Heights))
            {
                // This also drops the tile of a replaced map, so the zone is never served from the
                // old one.
                s_tiles.Remove(key);
                return null;
            }
            tile.Checksum = Checksum(map);
            s_tiles[key] = tile;
            return tile;
        }

        /// <summary>Checksum of a map's heights, folding in the mesh's
        /// split pattern for maps of zone width.</summary>
        private static uint Checksum(Heightmap map)
        {
            uint h = Checksum(map.m_heights);
            var splits = map.m_width == ZoneCells ? ShoreTerrain.MeshSplits(map) : null;
            if (splits != null)
                foreach (var one in splits)
                {
                    // Each split value is folded in as two 32-bit halves, low then high, with the
                    // FNV prime.
                    h = (h ^ (uint)one) * 16777619u;
                    h = (h ^ (uint)(one >> 32)) * 16777619u;
                }
            return h;
        }

        /// <summary>
        /// FNV-1a over the exact float bits, so -0f and 0f differ.
        /// </summary>
        private static uint Checksum(List<float> heights)
        {
            // A missing buffer hashes to 0.
            if (heights == null) return 0;
            uint h = 2166136261;
            var bits = new FloatBits();
            for (var n = 0; n < heights.Count; n++)
            {
                bits.Value = heights[n];
                h = (h ^ bits.Bits) * 16777619u;
            }
            return h;
        }

        private static void Prune()
        {
            var dead = new List<long>();
            foreach (var kv in s_tiles)
                if (kv.Value.Map == null) dead.Add(kv.Key);
            foreach (var key in dead)
            {
                var tile = s_tiles[key];
                s_tiles.Remove(key);
                ForgetCaveFloors(tile.ZoneX, tile.ZoneZ);
            }
            // Still over the cap: drop everything.
            if (s_tiles.Count >= MaxTiles) s_tiles.Clear();
            // The shortcut may point at a removed tile.
            s_lastKey = long.MinValue;
            s_lastTile = null;
        }

        /// <summary>Evaluate the terrain at the centre of every cell of the
        /// zone from the map's height buffer, on the same triangles the
        /// mesh uses. Values are written row-major by z.</summary>
        private static bool Sample(Heightmap map, int zx, int zz, float[] heights)
        {
            var h = map.m_heights;
            var w = map.m_width;
            var scale = map.m_scale;
            var side = w + 1;
            // side x side vertices bound the w x w quads. !(scale > 0f) also rejects a NaN scale.
            if (h == null || w <= 0 || !(scale > 0f) || h.Count < side * side)
                return false;

            var center = map.transform.position;
            var center_i = w / 2;
            // Split patterns are only read for maps of zone width.
            var splits = w == ZoneCells ? ShoreTerrain.MeshSplits(map) : null;
            var z0 = zz * ZoneCells - HalfZone;
            var x0 = zx * ZoneCells - HalfZone;

            for (var j = 0; j < ZoneCells; j++)
            {
                // The vertex grid is centred on the transform. With w 64, scale 1 and the map
                // centred on the zone, j 0 gives fz 0.5 and j 63 gives 63.5.
                var fz = (z0 + j + 0.5f - center.z) / scale + center_i;
                // Clamping the index to w-1 keeps the +1 neighbours inside the buffer. Clamping t
                // to 0..1 holds points beyond the edge at the edge's height.
                var zi = Mathf.Clamp(Mathf.FloorToInt(fz), 0, w - 1);
                var tz = Mathf.Clamp01(fz - zi);

                for (var i = 0; i < ZoneCells; i++)
                {
                    var fx = (x0 + i + 0.5f - center.x) / scale + center_i;
                    var xi = Mathf.Clamp(Mathf.FloorToInt(fx), 0, w - 1);
                    var tx = Mathf.Clamp01(fx - xi);

                    // The cell's split direction decides which triangle
                    // the sample falls on.
                    var a = h[zi * side + xi];
                    var b = h[zi * side + xi + 1];
                    var c = h[(zi + 1) * side + xi];
                    var d = h[(zi + 1) * side + xi + 1];
                    float local;
                    // a, b, c and d are the corners at (xi, zi), (xi+1, zi), (xi, zi+1) and (xi+1,
                    // zi+1). Along means the diagonal runs a to d, giving halves abd and acd.
                    // Otherwise the diagonal runs b to c, giving halves abc and bcd.
                    if (ShoreSplits.IsAlong(splits, xi, zi))
                        local = tx >= tz
                            ? a + (b - a) * tx + (d - b) * tz
                            : a + (d - c) * tx + (c - a) * tz;
                    else
                        local = tx + tz <= 1f
                            ? a + (b - a) * tx + (c - a) * tz
                            : d + (c - d) * (1f - tx) + (b - d) * (1f - tz);
                    // The interpolated height is relative to the map transform's height.
                    heights[j * ZoneCells + i] = center.y + local;
                }
            }
            return true;
        }

        /// <summary>
        /// The first heightmap that is not distant LOD, contains the
        /// zone's centre, and has a complete height buffer.
        /// </summary>
        private static Heightmap FindReadyHeightmap(int zx, int zz)
        {
            var list = Heightmap.s_heightmaps;
            if (list == null) return null;
            // Coverage is decided at the zone's centre, and the first qualifying map in list order
            // wins.
            var point = new Vector3(zx * ZoneCells, 0f, zz * ZoneCells);
            for (var n = 0; n < list.Count; n++)
            {
                var map = list[n];
                if (map == null || map.IsDistantLod) continue;
                if (!map.IsPointInside(point, 0f)) continue;
                var side = map.m_width + 1;
                // Sample repeats this completeness test and also requires a positive scale.
                if (map.m_heights == null || map.m_width <= 0
                    || map.m_heights.Count < side * side) continue;
                return map;
            }
            return null;
        }

        private static long Key(int x, int z)
        {
            // x fills the high 32 bits and z, widened as unsigned, the low 32 bits, so both come
            // back exactly. Key(-1, -2) is 0xFFFFFFFFFFFFFFFE, which splits back to -1 and -2.
            // s_tiles uses it for zones and s_caveFloors for cells.
            return ((long)x << 32) ^ (uint)z;
        }

        /// <summary>
        /// Rounds toward negative infinity. FloorDiv(-1, 64) is -1, where C# division gives 0.
        /// </summary>
        private static int FloorDiv(int value, int divisor)
        {
            var quotient = value / divisor;
            if (value % divisor != 0 && (value < 0) != (divisor < 0))
                return quotient - 1;
            return quotient;
        }

        /// <summary>The zone a cell index belongs to.</summary>
        public static int ZoneOfCell(int cell)
        {
            // Zone zx holds cells zx*64-32 through zx*64+31, so its centre cell sits at zx*64.
            // Cell -33 gives FloorDiv(-1, 64) = -1, and cell 32 gives 1.
            return FloorDiv(cell + HalfZone, ZoneCells);
        }
    }

    /// <summary>One zone a field evaluation read from distant cells,
    /// stamped with the version of that read.</summary>
    internal readonly struct DistantRead
    {
        public readonly ZoneKey Zone;
        public readonly long Version;

        public DistantRead(ZoneKey zone, long version)
        {
            Zone = zone;
            Version = version;
        }
    }
}
