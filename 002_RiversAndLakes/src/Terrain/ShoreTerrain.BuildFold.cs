/*
 * Shapes vanilla zone heightmaps with the committed plan bodies by hooking the heightmap builder.
 * Each base build copies the raw heights and mask, folds the carve deltas and dirt paint over
 * them, and records the result as a stamp keyed by the build buffer. On the builder thread only
 * cached tiles are used, and an unsettled zone ships its raw base; the main-thread pickup then
 * re-folds any stamp that does not hold the current zone key, always from the saved raw copy. When
 * a heightmap finishes generating, its stamp is recorded against the map, and the live helpers
 * read it back for deltas, natural heights and plan-water tests. Far LOD zones get shaped cells
 * from a cache that worker jobs fill, and the diagnostics report counters and per-vertex detail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using RiversAndLakes.WorldGen;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    /// <summary>
    /// Bank and beach shaping, exact and in place: the body carve and the
    /// shore paint of the committed plans are folded into every vanilla base
    /// build of a zone.
    ///
    /// Every build keeps the raw input and assigns the deltas over it, once,
    /// so the result is a function of the committed world and the raw input,
    /// not of what was written before. A zone whose plans are not settled yet
    /// keeps its raw base and is re-folded at pickup on the main thread.
    /// </summary>
    internal static partial class ShoreTerrain
    {
        /// <summary>
        /// Records the stamp for a build buffer. The stored box for each buffer is reused, and the
        /// volatile write lets a reader on another thread see the whole stamp once it sees the
        /// reference.
        /// </summary>
        private static void SetStamp(HeightmapBuilder.HMBuildData data, BuildStamp stamp)
        {
            Volatile.Write(ref s_stamps.GetOrAdd(data, s_newBuildBox).Stamp, stamp);
        }

        /// <summary>
        /// The deltas for the committed snapshot over one raw base. With
        /// <paramref name="cachedOnly"/> the tiles come from the cache alone;
        /// otherwise a missing tile is computed inline.
        /// </summary>
        private static BuildStamp Fold(ShoreWorld world, ShoreZone zone,
            float[] raw, Color[] rawMask, bool cachedOnly)
        {
            // Key 0 means nothing is committed in the zone. The stamp keeps the raw input, counts
            // as folded and carries no deltas, so Write leaves the raw base as it is.
            ulong key = world.ZoneKey(zone);
            if (key == 0) return new BuildStamp(raw, rawMask, true, 0, null, null, null);

            // The tile source decides what a missing tile means: CachedTile is a cache lookup,
            // while TileInline computes the tile on the calling thread.
            Func<ShoreFoldEntry, ShoreCarveField> tileOf = cachedOnly
                ? (Func<ShoreFoldEntry, ShoreCarveField>)CachedTile
                : (entry => TileInline(world, entry));
            // CarveZone gives the height deltas over raw, or null when it cannot produce them. The
            // paint pass runs only when the build has a mask to raise.
            var ground = world.CarveZone(zone, raw, out ulong[] splits, tileOf, Hill);
            float[] delta = null;
            // If either pass fails, the stamp is unfolded, records the current key and has no
            // deltas, so a Write of it restores the raw base.
            if (ground == null || (rawMask != null && !world.PaintZone(zone, tileOf, out delta)))
                return new BuildStamp(raw, rawMask, false, key, null, null, null);
            // ground becomes the stamp's height delta and the paint pass output becomes its dirt
            // paint. Splits are kept only while s_splitsLive is set.
            return new BuildStamp(raw, rawMask, true, key, ground, delta,
                ShoreTerrain.s_splitsLive ? splits : null);
        }

        private static void Write(HeightmapBuilder.HMBuildData data, BuildStamp stamp)
        {
            // Every vertex is assigned from the saved raw copy rather than adjusted in place.
            // Writing the same stamp twice, or a new stamp over an old one, therefore gives the
            // same heights. The loops need at least 65 by 65 entries: the 64-cell zone plus its
            // closing row and column.
            List<float> heights = data.m_baseHeights;
            if (stamp.Delta == null)
            {
                var raw = stamp.Raw;
                for (int k = 0; k < 65 * 65; k++) heights[k] = raw[k];
            }
            else
            {
                var raw = stamp.Raw;
                var delta = stamp.Delta;
                // For example, raw 12.0 with delta -1.5 writes 10.5, whatever the buffer held
                // before.
                for (int k = 0; k < 65 * 65; k++) heights[k] = raw[k] + delta[k];
            }
            WriteMask(data.m_baseMask, stamp.RawMask, stamp.Paint);
        }

        /// <summary>
        /// The raw vanilla mask with dirt raised by what the committed pass
        /// painted (never lowered, which is what keeps a build idempotent).
        /// Either mask null is a no-op.
        /// </summary>
        private static void WriteMask(Color[] mask, Color[] raw, float[] paint)
        {
            if (raw == null || mask == null) return;
            // A mask of any other size is left untouched.
            if (mask.Length != 65 * 65 || raw.Length != 65 * 65) return;
            for (int k = 0; k < 65 * 65; k++)
            {
                var c = raw[k];
                // Only the red, dirt channel changes, and it is raised to the larger of the two
                // values. Raw r 0.2 with paint 0.7 gives 0.7, while paint 0.1 keeps 0.2. The other
                // channels come from raw unchanged.
                if (paint != null && paint[k] > c.r) c.r = paint[k];
                mask[k] = c;
            }
        }

        private static Color[] CopyMask(HeightmapBuilder.HMBuildData data)
        {
            Color[] mask = data.m_baseMask;
            // The clone keeps the vanilla colours apart from the buffer that WriteMask later
            // overwrites, so a re-fold starts from the unpainted mask. A missing or wrongly sized
            // mask gives null, which turns painting off for that stamp.
            return mask != null && mask.Length == 65 * 65 ? (Color[])mask.Clone() : null;
        }

        #region build patches

        /// <summary>
        /// The base build: fold the committed shaping into the vanilla inputs
        /// of a settled zone; an unsettled zone keeps its raw base in the
        /// stamp and waits for the pickup.
        /// </summary>
        private static void BuildPostfix(HeightmapBuilder __instance, HeightmapBuilder.HMBuildData data)
        {
            // t_raw is set while RawBase runs its own build, so that build stays vanilla. Non-zone
            // builds and a disabled carve are left alone.
            if (t_raw || !s_enabled || !IsZoneBuild(data, out ShoreZone zone)) return;
            try
            {
                // The raw copy is taken before any write, so every later fold of this buffer
                // starts from vanilla heights and not from already shaped ones.
                var raw = new float[65 * 65];
                data.m_baseHeights.CopyTo(raw, 0);
                var world = Committed;
                if (!world.IsSettled(zone))
                {
                    // The hold gate: the raw base ships unshaped while the
                    // zone is not settled; the pickup re-folds it later.
                    SetStamp(data, new BuildStamp(raw, CopyMask(data), false, world.ZoneKey(zone), null, null, null));
                    // Counts the builds that shipped unshaped because the zone was not settled
                    // yet.
                    Interlocked.Increment(ref s_unsettledBuilds);
                    return;
                }
                // On the builder thread only cached tiles are used.
                bool cachedOnly = Thread.CurrentThread == __instance.m_builder;
                // cachedOnly is true only on the builder's own thread. On any other thread a
                // missing tile is computed inline.
                var st = Fold(world, zone, raw, CopyMask(data), cachedOnly);
                // Write runs only when there is something to add. Otherwise the buffer still holds
                // exactly the raw base it was copied from.
                if (st.Delta != null || st.Paint != null) Write(data, st);
                // The stamp is recorded even when nothing was written, so the pickup can compare
                // its key with the committed one.
                SetStamp(data, st);
                if (st.Folded) Interlocked.Increment(ref s_folded);
                else
                {
                    Interlocked.Increment(ref s_unfolded);
                    // Ask the worker for the tiles the build was missing.
                    var fold = world.FoldList(zone);
                    for (int q = 0; q < fold.Count; q++)
                        if (!Tiles.Contains(fold[q].Tile)) QueueTile(world, fold[q], CarveWorker.Priority.Gate, 0f, GateJobSeconds);
                }
            }
            catch (Exception e) { WarnOnce("terrain build", e); }
        }

        /// <summary>
        /// The pickup and the re-fold in one: a stamp current against the
        /// committed world is left as it is; anything else is folded again
        /// against the committed world.
        /// </summary>
        private static void RequestTerrainPostfix(HeightmapBuilder.HMBuildData __result)
        {
            // The timing wraps the work, so HitchMonitor records the heightmap phase even when the
            // work returns early or throws.
            long t0 = HitchMonitor.Enter();
            try { RequestTerrainPostfixWork(__result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Heightmap, t0); }
        }

        private static void RequestTerrainPostfixWork(HeightmapBuilder.HMBuildData __result)
        {
            if (!s_enabled || !IsZoneBuild(__result, out ShoreZone zone)) return;
            // As in vanilla: terrain only applies on the main thread.
            if (Thread.CurrentThread.ManagedThreadId != s_mainThread) return;

            float[] raw = null;
            Color[] rawMask = null;
            try
            {
                var prior = StampOf(__result);
                var world = Committed;
                if (prior != null && prior.Holds(world.ZoneKey(zone))) return;
                // For an unsettled zone, a folded prior stamp is kept as shipped. An unfolded or
                // missing prior stamp falls through and is folded with inline tiles.
                if (!world.IsSettled(zone))
                {
                    Interlocked.Increment(ref s_unsettledPickups);
                    if (prior != null && prior.Folded) return;
                }
                // The re-fold starts from the raw copy saved at build time and not from the
                // buffer, which may hold an earlier fold. The buffer itself is copied only when
                // there is no prior stamp.
                raw = prior?.Raw;
                rawMask = prior?.RawMask;
                if (raw == null)
                {
                    raw = new float[65 * 65];
                    __result.m_baseHeights.CopyTo(raw, 0);
                    rawMask = CopyMask(__result);
                }
                // With cachedOnly false, missing tiles are computed on the main thread, so the
                // fold can finish unless a pass fails.
                var st = Fold(world, zone, raw, rawMask, false);
                // Write also runs for a key-0 or unfolded stamp, which puts the raw heights and
                // mask back over anything an earlier fold left in the buffer.
                Write(__result, st);
                SetStamp(__result, st);
                Interlocked.Increment(ref s_refolded);
            }
            catch (Exception e)
            {
                WarnOnce("terrain pickup", e);
                // On failure the buffer is reset to the raw copy under an unfolded key-0 stamp, so
                // a partly written fold does not ship. Errors in this fallback are ignored.
                if (raw != null)
                {
                    try { var st = new BuildStamp(raw, rawMask, false, 0, null, null, null); Write(__result, st); SetStamp(__result, st); }
                    catch (Exception) { }
                }
            }
        }

        private static void GeneratePostfix(Heightmap __instance, bool __result)
        {
            long t0 = HitchMonitor.Enter();
            try { GeneratePostfixWork(__instance, __result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.Heightmap, t0); }
        }

        private static void GeneratePostfixWork(Heightmap __instance, bool __result)
        {
            // Nothing is recorded when generation failed, when there is no map, or while
            // t_previewGenerate is set.
            if (!__result || !s_enabled || __instance == null || t_previewGenerate) return;

            // Far-zone LOD mesh: folded on its own path.
            if (__instance.IsDistantLod)
            {
                try { FoldDistantLod(__instance); }
                catch (Exception e) { WarnOnce("distant terrain", e); }
                return;
            }

            // Our finished build, recorded against the map itself rather
            // than the buffer it came from.
            try
            {
                var data = __instance.m_buildData;
                // A null stamp is recorded too, which replaces an earlier record for a reused map.
                if (IsZoneBuild(data, out ShoreZone zone)) SetApplied(__instance, StampOf(data));
            }
            catch (Exception e) { WarnOnce("applied record", e); }
        }

        #endregion

        #region live-map helpers

        /// <summary>
        /// The stamp recorded for a map's finished build, or null.
        /// </summary>
        internal static BuildStamp AppliedStamp(Heightmap map)
        {
            // The volatile read pairs with the write in SetApplied, so a stamp seen here is seen
            // whole.
            return map != null && s_applied.TryGetValue(map, out var box)
                ? Volatile.Read(ref box.Stamp) : null;
        }

        private static void SetApplied(Heightmap map, BuildStamp stamp)
        {
            Volatile.Write(ref s_applied.GetOrAdd(map, s_newMapBox).Stamp, stamp);
        }

        internal static float AppliedDelta(Heightmap map, int k)
        {
            var delta = AppliedStamp(map)?.Delta;
            // An index outside the delta array, or a map without our deltas, reads as no change.
            return delta != null && k >= 0 && k < delta.Length ? delta[k] : 0f;
        }

        internal static System.Func<float, float, float> Hill
        {
            get
            {
                var gen = WorldGenerator.instance;
                // Without a world generator there is nothing to sample, and callers get null.
                if (gen == null) return null;
                var snap = Volatile.Read(ref s_hill);
                // The sampler is cached per WorldGenerator instance and rebuilt when a different
                // generator appears. Concurrent callers may each build one, and the last one
                // written is the one kept.
                if (snap == null || snap.Item1 != gen)
                {
                    var biomeAt = GeneratorFunctions.BiomeAt(gen);
                    var biomeHeight = GeneratorFunctions.BiomeHeight(gen);
                    snap = Tuple.Create<WorldGenerator, System.Func<float, float, float>>(gen,
                        (x, z) => Core.WorldBaseHeight.Sample(x, z, biomeAt, biomeHeight));
                    Volatile.Write(ref s_hill, snap);
                }
                return snap.Item2;
            }
        }

        #endregion

        #region shared approximations

        /// <summary>
        /// The raw vanilla base heights of a zone, built on the spot with our
        /// shaping suppressed; null without a builder or world generator.
        /// </summary>
        internal static float[] RawBase(Core.ShoreZone zone)
        {
            // Off the main thread, only the builder captured in s_builder can be used. The main
            // thread falls back to HeightmapBuilder.instance.
            var builder = s_builder ?? (Thread.CurrentThread.ManagedThreadId == s_mainThread
                ? HeightmapBuilder.instance : null);
            var gen = WorldGenerator.instance;
            if (builder == null || gen == null) return null;
            // Width 64 and scale 1 match the maps that ZoneMap accepts, which gives the same 65 by
            // 65 base grid as a real zone build.
            var data = new HeightmapBuilder.HMBuildData(ZoneSystem.GetZonePos(new Vector2s(zone.X, zone.Z)),
                64, 1f, false, gen);
            // t_raw makes BuildPostfix skip this build. The finally clears it even if Build
            // throws, so later builds on this thread are shaped again.
            t_raw = true;
            try { builder.Build(data); }
            finally { t_raw = false; }
            var raw = new float[65 * 65];
            data.m_baseHeights.CopyTo(raw, 0);
            return raw;
        }

        /// <summary>
        /// The zone's loaded vanilla terrain, null if it is not on the
        /// ground.
        /// </summary>
        internal static Heightmap ZoneMap(Core.ShoreZone zone)
        {
            // Zone X matches a map positioned at X times 64. For example, zone (2, -1) matches a
            // map at x 128, z -64. The position test is exact.
            float cx = zone.X * 64f, cz = zone.Z * 64f;
            foreach (var heightmap in Heightmap.GetAllHeightmaps())
            {
                // Distant LOD maps and maps of another width or scale are skipped, so only a
                // zone-sized vanilla map can match.
                if (heightmap == null || heightmap.IsDistantLod || heightmap.m_width != 64 || heightmap.m_scale != 1f) continue;
                var p = heightmap.transform.position;
                if (p.x == cx && p.z == cz) return heightmap;
            }
            return null;
        }

        /// <summary>Whether a world point lies under committed plan water.
        /// The zone's ground is memoized until the committed world or the
        /// zone changes.</summary>
        internal static bool InPlanWater(float x, float z)
        {
            var world = Committed;
            var zone = ShoreZone.Of(x, z);
            ulong key = world.ZoneKey(zone);
            // With key 0 nothing is committed in the zone, so no point there is plan water, and
            // the memo is not touched.
            if (key == 0) return false;
            // The memo holds one zone for one committed world. A query in another zone, or after a
            // new commit, rebuilds it, so alternating between two zones rebuilds on every call.
            if (!ReferenceEquals(s_clearWorld, world) || !s_clearZone.Equals(zone)) CommittedGround(world, zone, key);
            return s_clearWater != null && s_clearRaw != null
                && ShoreTiles.UnderPlanWater(zone, x, z, s_clearRaw, s_clearDelta, s_clearWater, s_clearSplits);
        }

        private static void CommittedGround(ShoreWorld world, ShoreZone zone, ulong key)
        {
            float[] raw = null, delta = null, water = null;
            ulong[] splits = null;
            try
            {
                // The loaded map's build stamp supplies the raw base when it exists. Otherwise the
                // zone is built raw on the spot.
                var stamp = StampOf(ZoneMap(zone)?.m_buildData);
                raw = stamp?.Raw ?? RawBase(zone);
                if (raw != null)
                {
                    // A stamp that holds the current key already carries the carve, so its deltas
                    // and splits are reused instead of carving again.
                    if (stamp != null && stamp.Holds(key))
                    {
                        delta = stamp.Delta;
                        splits = stamp.Splits;
                    }
                    else
                    {
                        // Otherwise the carve is computed inline over raw, and splits are dropped
                        // unless s_splitsLive is set.
                        delta = world.CarveZone(zone, raw, out splits,
                            entry => TileInline(world, entry), ShoreTerrain.Hill);
                        splits = ShoreTerrain.s_splitsLive ? splits : null;
                    }
                    // The water layer is always computed with inline tiles; it is the layer that
                    // InPlanWater needs to answer true.
                    world.WaterZone(zone, entry => TileInline(world, entry), out water);
                }
            }
            catch (Exception e) { WarnOnce("plan water ground", e); water = null; }
            // The memo is stored even after a failure, so a failing zone is not recomputed until
            // the world or the zone changes.
            s_clearWorld = world;
            s_clearZone = zone;
            s_clearRaw = raw;
            s_clearDelta = delta;
            s_clearSplits = splits;
            s_clearWater = water;
        }

        private static void InsideClearAreaPostfix(Vector3 point, ref bool __result)
        {
            long t0 = HitchMonitor.Enter();
            try { InsideClearAreaPostfixWork(point, ref __result); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.ClearArea, t0); }
        }

        private static void InsideClearAreaPostfixWork(Vector3 point, ref bool __result)
        {
            // A point already inside a clear area stays inside. This only widens the area to
            // committed plan water, and a failure keeps the vanilla answer.
            if (__result || !s_enabled) return;
            try { if (InPlanWater(point.x, point.z)) __result = true; }
            catch (Exception e) { WarnOnce("vegetation clear test", e); }
        }

        /// <summary>
        /// The deltas the finished build actually shipped, if it shipped
        /// ours; null otherwise.
        /// </summary>
        internal static float[] AppliedDeltas(Heightmap map)
        {
            return AppliedStamp(map)?.Delta;
        }

        /// <summary>
        /// The ground height at a point with the given delta taken back out
        /// (and the kept layer added back).
        /// </summary>
        internal static bool NaturalWorldHeight(Heightmap map, Vector3 point, float[] delta, out float height,
            float[] kept = null)
        {
            map.WorldToVertex(point, out int hx, out int hz);
            // width counts vertices per side, which is m_width plus one. A point off the grid, or
            // a heights list that is too short, gives false with height 0.
            int width = map.m_width + 1;
            var heights = map.m_heights;
            if (hx < 0 || hz < 0 || hx >= width || hz >= width || heights.Count < width * width)
            {
                height = 0f;
                return false;
            }
            int e = hz * width + hx;
            // Taking out the applied delta recovers the unshaped height. A height of 10 with delta
            // -2 gives 12; kept then adds its own layer, and the map's y turns the result into a
            // world height.
            float natural = delta != null && e < delta.Length ? heights[e] - delta[e] : heights[e];
            if (kept != null && e < kept.Length) natural += kept[e];
            height = natural + map.transform.position.y;
            return true;
        }

        #endregion

        #region diagnostics

        internal static string Status()
        {
            var world = Committed;
            var text = new StringBuilder();
            text.Append("[riversandlakes] shoreline carve: ").Append(s_enabled ? "on" : "OFF (a terrain method changed)")
                .Append(", registry ").Append(!PlanNetwork.RegistrySynced ? "not synced yet (zones held)"
                    : PlanSurfaces.Instance.Current ? "current" : "deriving (zones held)")
                .Append('\n');
            // The snapshot line counts bodies, zones and tiles of the committed world, along with
            // failures and the components not derived on this machine.
            text.Append(string.Format("  snapshot: {0} carving / painting bodies, {1} zones, {2} tiles, ",
                    world.Bodies.Count, world.Zones.Count, world.TileCount)
                + string.Format("{0} failure(s), {1} component(s) underived here (their zones unsettled)\n",
                    world.Failures.Count, world.PendingComponents));
            text.Append(string.Format("  tiles cached: {0} (soft bound {1}); worker: {2} queued, ",
                    Tiles.Count, ShoreTileCache.SoftBound, CarveWorker.Pending)
                + string.Format("{0} run, {1} dropped\n", CarveWorker.Ran, CarveWorker.Dropped));
            text.Append(string.Format("  core cache: {0} layer blocks, {1} components, {2} bodies\n",
                s_cache.BlockCount, s_cache.ComponentCount, s_cache.BodyCount));
            // Counters that builder threads raise with Interlocked are read with Volatile.Read.
            // The gate hold counts are read plainly.
            text.Append(string.Format("  builds: {0} folded, {1} left unfolded on the builder thread, ",
                    Volatile.Read(ref s_folded), Volatile.Read(ref s_unfolded))
                + string.Format("{0} re-folded at pickup, {1} tile(s) computed inline, ",
                    Volatile.Read(ref s_refolded), Volatile.Read(ref s_inlineTiles))
                + string.Format("{0} gate hold(s), {1} of them unsettled; unsettled at build {2}, ",
                    s_gateHolds, s_unsettledHolds, Volatile.Read(ref s_unsettledBuilds))
                + string.Format("at pickup {0}\n", Volatile.Read(ref s_unsettledPickups)));
            AppendLiveStatus(text);
            AppendDistantStatus(text);
            AppendPreviewStatus(text);
            AppendNatureStatus(text);
            return text.ToString();
        }

        internal static string Describe(Vector3 point)
        {
            var world = Committed;
            var zone = ShoreZone.Of(point.x, point.z);
            // The point is rounded to the nearest vertex and clamped to 0..64. With a whole MinX,
            // a point 10.6 m past MinX gives floor(10.6 + 0.5) = 11, and points just outside the
            // zone snap to its edge.
            int vx = Mathf.Clamp((int)Math.Floor(point.x + 0.5f) - zone.MinX, 0, 64);
            int vz = Mathf.Clamp((int)Math.Floor(point.z + 0.5f) - zone.MinZ, 0, 64);
            // k indexes the same 65 by 65 row-major grid as the stamp arrays.
            int k = vz * 65 + vx;
            ulong key = world.ZoneKey(zone);
            var fold = world.FoldList(zone);
            var text = new StringBuilder();
            text.Append(string.Format("[riversandlakes] carve at vertex ({0}, {1}) of zone {2} [{3}, {4}]\n",
                zone.MinX + vx, zone.MinZ + vz, zone, vx, vz));
            text.Append(string.Format("  committed key {0}, {1} bod{2}", Hex(key), fold.Count, fold.Count == 1 ? "y" : "ies"));
            int cached = 0;
            for (int q = 0; q < fold.Count; q++)
            {
                var body = fold[q];
                // A body is named by its plan document, or by the first eight hex digits of its
                // plan id when that name is empty.
                string name = PlanSurfaces.Instance.EntryOf(body.Body.Body.PlanId)?.Document?.Name;
                text.Append(q == 0 ? ": " : ", ")
                    .Append(!string.IsNullOrEmpty(name) ? name : body.Body.Body.PlanId.ToString("N").Substring(0, 8));
                // Cached tiles are counted by lookup alone; no tile is computed for the report.
                if (Tiles.TryGet(body.Tile, out ShoreCarveField _)) cached++;
            }
            text.Append(string.Format(" ({0}/{1} tiles cached)\n", cached, fold.Count));
            AppendJut(text, fold, k);
            var map = ZoneMap(zone);
            DescribePreview(text, zone, map, k);
            // With no loaded map, the report builds the raw base on the spot and carves it with
            // inline tiles, skipping the carve when the key is 0.
            if (map == null)
            {
                var raw = RawBase(zone);
                var carved = raw != null && key != 0
                    ? world.CarveZone(zone, raw, entry => TileInline(world, entry), Hill)
                    : null;
                text.Append(raw == null ? "  zone not loaded, no world" : string.Format(CultureInfo.InvariantCulture,
                    "  zone not loaded: raw {0:F3} m, carved {1:F3} m (delta {2:+0.000;-0.000;0})",
                    raw[k], carved != null ? raw[k] + carved[k] : raw[k], carved != null ? carved[k] : 0f));
                return text.ToString();
            }
            var build = StampOf(map.m_buildData);
            var applied = AppliedStamp(map);
            text.Append("  build stamp ").Append(Describe(build, zone)).Append(", applied ").Append(Describe(applied, zone)).Append('\n');
            float y = map.transform.position.y;
            // Base is the buffer height, which differs from raw by the delta written at build or
            // pickup. NaN marks a value that has no source.
            float baseHeight = map.m_buildData != null ? map.m_buildData.m_baseHeights[k] + y : float.NaN;
            float natural = NaturalWorldHeight(map, point, AppliedDeltas(map), out float height) ? height : float.NaN;
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "  raw {0:F3} m, base {1:F3} m (delta {2:+0.000;-0.000;0}), applied delta {3:+0.000;-0.000;0}, ground {4:F3} m, natural (plan mode) {5:F3} m",
                build != null ? build.Raw[k] + y : float.NaN,
                baseHeight,
                build?.Delta?[k] ?? 0f,
                AppliedDelta(map, k),
                map.m_heights.Count > k ? map.m_heights[k] + y : float.NaN,
                natural));
            var hill = Hill;
            // k % 65 and k / 65 recover the vertex column and row, so the hill sampler is read at
            // the same world vertex.
            float hillHeight = hill != null ? hill(zone.MinX + k % 65, zone.MinZ + k / 65) : float.NaN;
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  hill sampler {0:F3} m (raw − hill {1:+0.000;-0.000;0})",
                hillHeight, build != null ? build.Raw[k] - hillHeight : float.NaN));
            // The live mask also carries the players' paint, so its dirt can exceed both the raw
            // dirt and the ground paint.
            var paint = map.GetPaintMask(k % 65, k / 65);
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  paint: ground paint {0:F2}, raw dirt {1:F2}, mask dirt {2:F2} (with the players' paint)",
                build?.Paint?[k] ?? 0f, build?.RawMask?[k].r ?? float.NaN, paint.r));
            return text.ToString();
        }

        private static void AppendJut(StringBuilder text, IReadOnlyList<ShoreFoldEntry> fold, int k)
        {
            // tongue is an out value of ShoreCarve.Jut and is overwritten by each carving body in
            // turn.
            float tongue = 0f;
            foreach (var entry in fold)
            {
                string id = entry.Body.Body.PlanId.ToString("N").Substring(0, 8);
                if (!Tiles.TryGet(entry.Tile, out ShoreCarveField field))
                {
                    text.Append("    ").Append(id).Append(": tile not cached\n");
                    continue;
                }
                var settings = entry.Body.Body.Settings;
                float bend = field.Bend != null ? settings.Bends * field.Bend[k] : 0f;
                // The side is decided in order: own water, then foreign, then no water where Water
                // is NaN, and otherwise bank.
                string side = field.Own[k] ? "own water"
                    : field.Foreign[k] ? "foreign"
                    : float.IsNaN(field.Water[k]) ? "no water" : "bank";
                float seam = field.Seam != null ? field.Seam[k] : 1f;
                // A body that only paints has no jut, so its line ends after the signed distance,
                // bend and seam.
                if (!entry.Body.Carves)
                {
                    text.Append(string.Format(CultureInfo.InvariantCulture,
                        "    {0}: {1}, signed {2:F2} m, b {3:+0.00;-0.00;0}, paint only (no carve): jut n/a, seam {4:F2}\n",
                        id, side, field.Signed[k], bend, seam));
                    continue;
                }
                float jut = ShoreCarve.Jut(field, k, settings, bend, out tongue);
                float inset = entry.Body.Body.Profile.Inset;
                // The effective signed distance takes off the jut and the profile inset. Signed
                // 3.0 with jut 1.2 and inset 0.5 gives 1.3. Only a positive value off a fall face
                // gets a riffle.
                float effective = field.Signed[k] - jut - inset;
                string riffle = effective > 0f && !field.FallFace[k]
                    ? ShoreCarve.Riffle(field, k, settings).ToString("+0.00;-0.00;0", CultureInfo.InvariantCulture)
                    : field.FallFace[k] ? "n/a (fall face)" : "n/a (above the waterline)";
                text.Append(string.Format(CultureInfo.InvariantCulture,
                    "    {0}: {1}, signed {2:F2} m, b {3:+0.00;-0.00;0}, jut W {4:F2} m, tongue {5:F2}, sEff {6:+0.00;-0.00;0} m, seam {7:F2}, riffle r {8} (apex {9})\n",
                    new object[]
                    {
                        id, side, field.Signed[k], bend, jut, tongue, effective, seam, riffle,
                        field.Apex != null ? field.Apex[k].ToString("F2", CultureInfo.InvariantCulture) : "n/a"
                    }));
            }
        }

        private static string Describe(BuildStamp stamp, Core.ShoreZone zone)
        {
            if (stamp == null) return "none";
            // A stamp that does not hold the committed zone key is marked STALE, whether or not it
            // was folded.
            return Hex(stamp.Key) + (stamp.Folded ? "" : " unfolded") + (stamp.Holds(Committed.ZoneKey(zone)) ? " (current)" : " (STALE)");
        }

        /// <summary>
        /// Key 0 prints as uncarved, the key that Fold gives zones with nothing committed.
        /// </summary>
        private static string Hex(ulong key) => key != 0 ? key.ToString("x16") : "0 (uncarved)";

        #endregion

        #region distant LOD

        /// <summary>
        /// The shaped ground cells of a far zone, or null when none are
        /// current; a main-thread caller with an order asks the worker for
        /// them.
        /// </summary>
        internal static float[] DistantCells(int zx, int zz, float order, out long version)
        {
            // With a real order, a main-thread miss queues a worker job. The caller gets the
            // cached entry's cells and version, or null with version 0.
            var distant = Distant(new ShoreZone(zx, zz), order);
            version = distant != null ? distant.Version : 0L;
            return distant?.Cells;
        }

        internal static long DistantVersion(int zx, int zz)
        {
            // A NaN order makes this a pure lookup that never queues a job.
            return Distant(new ShoreZone(zx, zz), float.NaN)?.Version ?? 0L;
        }

        /// <summary>One far ground cell, memoized per frame and zone; NaN
        /// when the zone has no current cells.</summary>
        internal static float DistantCell(int ci, int cj)
        {
            // Cell indices map to zones with an offset of 32: ci 95 gives FloorDiv(127, 64) = 1
            // and ci 96 gives 2, so each zone spans 64 cells per axis.
            var zone = new ShoreZone(FloorDiv(ci + 32, 64), FloorDiv(cj + 32, 64));
            var world = Committed;
            // The memo lasts one frame and is also refreshed when the world or the zone changes,
            // so newly cached cells are picked up by the next frame at the latest.
            if (s_cellFrame != Time.frameCount || !ReferenceEquals(s_cellWorld, world) || !s_cellZone.Equals(zone))
            {
                s_cellFrame = Time.frameCount;
                s_cellWorld = world;
                s_cellZone = zone;
                s_cellCells = Distant(zone, float.NaN)?.Cells;
            }
            // The 64 by 64 row-major index relies on ci and cj lying in the zone just derived from
            // them.
            return s_cellCells != null
                ? s_cellCells[(cj - zone.MinZ) * 64 + (ci - zone.MinX)]
                : float.NaN;
        }

        internal static float DistantGround(float x, float z)
        {
            int ci = GroundRaster.Locate(x, out float fx);
            int cj = GroundRaster.Locate(z, out float fz);
            // The four cells around the point, which may belong to different zones, are blended by
            // the fractions that Locate returned.
            return GroundRaster.Bilinear(DistantCell(ci, cj), DistantCell(ci + 1, cj),
                DistantCell(ci, cj + 1), DistantCell(ci + 1, cj + 1), fx, fz);
        }

        /// <summary>The far zones whose cells changed since the last call,
        /// or null when none did.</summary>
        internal static HashSet<Core.PlanChunks.ZoneKey> CollectDistantNews()
        {
            HashSet<Core.PlanChunks.ZoneKey> news = null;
            // Draining empties the queue for the next caller. Repeated news for one zone collapses
            // to one key, and with no news nothing is allocated.
            while (s_distantNews.TryDequeue(out ShoreZone zone))
            {
                if (news == null) news = new HashSet<Core.PlanChunks.ZoneKey>();
                news.Add(new Core.PlanChunks.ZoneKey(zone.X, zone.Z));
            }
            return news;
        }

        private static DistantZone Distant(ShoreZone zone, float order)
        {
            var gen = WorldGenerator.instance;
            // When the carve is disabled, there is no generator or the zone is unsettled, the
            // result is null and no job is queued.
            if (!s_enabled || gen == null) return null;
            var world = Committed;
            if (!world.IsSettled(zone)) return null;
            ulong key = world.ZoneKey(zone);
            lock (s_distantLock)
            {
                // A cached entry counts only while both its key and its generator match. A hit
                // stamps Used with the next clock tick.
                if (s_distant.TryGetValue(zone, out var cached) && cached.Key == key && ReferenceEquals(cached.Generator, gen))
                {
                    cached.Used = ++s_distantClock;
                    return cached;
                }
            }
            // Asks come only from the main thread with a real order, and a zone is asked again
            // only after DistantAskSeconds have passed.
            if (!float.IsNaN(order) && Thread.CurrentThread.ManagedThreadId == s_mainThread)
            {
                float now = Time.unscaledTime;
                if (!s_distantAsked.TryGetValue(zone, out float asked) || now - asked > DistantAskSeconds)
                {
                    s_distantAsked[zone] = now;
                    // Past 3072 zones the ask table is cleared wholesale. This bounds its size,
                    // though some zones may then be asked again early.
                    if (s_distantAsked.Count > 3072) s_distantAsked.Clear();
                    QueueDistant(world, zone, order, DistantJobSeconds);
                }
            }
            // A miss returns null here, whether or not a job was queued.
            return null;
        }

        private static void QueueDistant(ShoreWorld world, ShoreZone zone, float order, double ttlSeconds)
        {
            // The builder is captured on the main thread so that worker code can reach it through
            // s_builder, as RawBase does off the main thread.
            if (s_builder == null && Thread.CurrentThread.ManagedThreadId == s_mainThread)
                s_builder = HeightmapBuilder.instance;
            // The first delegate decides whether the job is still wanted: only while this world is
            // still the committed one and the zone's cells are not current.
            CarveWorker.Enqueue(new DistantJobKey(zone), CarveWorker.Priority.Distant, order, ttlSeconds,
                () => ReferenceEquals(world, Committed) && !IsDistantCurrent(world, zone),
                () => StepDistant(world, zone, order, ttlSeconds));
        }

        private static bool IsDistantCurrent(ShoreWorld world, ShoreZone zone)
        {
            var gen = WorldGenerator.instance;
            ulong key = world.ZoneKey(zone);
            lock (s_distantLock)
            {
                // This is the same test as the cache hit in Distant, under the same lock, but it
                // leaves Used untouched.
                return s_distant.TryGetValue(zone, out var cached) && cached.Key == key && ReferenceEquals(cached.Generator, gen);
            }
        }

        #endregion
    }
}
