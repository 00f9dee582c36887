/*
 * Keeps far terrain in step with carved rivers and lakes, and runs the upkeep after each
 * publication and on each tick. StepDistant builds a zone's distant ground one stage per step: raw
 * base, missing fold tiles, then the fold. It caches the result under s_distantLock with a use
 * clock, trims the oldest entries and announces a changed version for the committed world.
 * FoldDistantLod adds the covered zones' deltas to distant meshes, while TickDistant pokes meshes
 * whose covered keys changed and ScheduleRewrites refolds loaded zone builds with stale stamps.
 * OnPublished and TickLive run their stages in a fixed order, each in its own try so one failure
 * does not stop the rest. The preview-only nature highlight rescans a zone only when its inputs
 * change, and bumps a version whenever the flat mark list changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;

namespace RiversAndLakes.Terrain
{
    internal static partial class ShoreTerrain
    {
        // Computes one zone's distant ground step by step, requeueing itself until the raw base and every
        // tile it folds are ready. The result is announced only when its version changed for the
        // committed world.
        private static void StepDistant(ShoreWorld world, ShoreZone zone, float order, double ttlSeconds)
        {
            // Without a world generator nothing can be built, so the step ends and does not
            // requeue itself.
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                return;
            }
            DistantWork work;
            // Work in progress is kept per zone and belongs to one world; work started for another
            // world is discarded and this zone starts over.
            if (!s_distantWork.TryGetValue(zone, out work) || !ReferenceEquals(work.World, world))
            {
                // Once more than 256 zones have work in progress, all of it is dropped, and a
                // dropped zone starts again from its raw base the next time it is stepped.
                if (s_distantWork.Count > 256)
                {
                    s_distantWork.Clear();
                }
                work = new DistantWork { World = world };
                s_distantWork[zone] = work;
            }
            // The raw base is computed in a step of its own and the zone is then requeued, so each
            // step does one stage. When RawBase yields null, the work is removed and nothing is
            // cached or requeued.
            if (work.Raw == null)
            {
                work.Raw = RawBase(zone);
                if (work.Raw != null)
                {
                    QueueDistant(world, zone, order, ttlSeconds);
                    return;
                }
                s_distantWork.Remove(zone);
                return;
            }
            // A key of 0 skips folding entirely: the distant zone is built from raw heights with a
            // null delta.
            ulong key = world.ZoneKey(zone);
            float[] delta = null;
            if (key != 0)
            {
                IReadOnlyList<ShoreFoldEntry> folds = world.FoldList(zone);
                // Each missing fold tile takes its own step, and the zone requeues after one tile,
                // so a zone with three missing tiles needs three extra steps before the fold is
                // tried.
                for (int i = 0; i < folds.Count; ++i)
                {
                    if (!Tiles.Contains(folds[i].Tile))
                    {
                        ComputeTile(world, folds[i]);
                        QueueDistant(world, zone, order, ttlSeconds);
                        return;
                    }
                }
                try
                {
                    // Fold gets null in the mask slot. An unfolded stamp means the fold cannot
                    // finish yet, so the zone tries again later instead of caching partial
                    // carving.
                    BuildStamp stamp = Fold(world, zone, work.Raw, null, true);
                    if (!stamp.Folded)
                    {
                        QueueDistant(world, zone, order, ttlSeconds);
                        return;
                    }
                    delta = stamp.Delta;
                }
                catch (Exception e)
                {
                    // A failing fold is warned once per zone and still yields a cached entry with
                    // raw heights and no delta, so the zone does not loop on the same error.
                    WarnOnce("distant ground " + zone, e);
                    delta = null;
                }
            }
            // The work entry is removed before the result is built. Heights combines raw and
            // delta, and CellCentres turns the result into the cells stored with the zone.
            float[] raw = work.Raw;
            s_distantWork.Remove(zone);
            DistantZone distant = new DistantZone
            {
                Key = key,
                Generator = generator,
                Delta = delta,
                Cells = DistantTerrain.CellCentres(DistantTerrain.Heights(raw, delta)),
                Version = VersionOf(key)
            };
            bool announce;
            // The clock, the cache and the announced versions change together under the lock. The
            // Used stamp taken from the clock is what TrimDistant sorts by.
            lock (s_distantLock)
            {
                distant.Used = ++s_distantClock;
                s_distant[zone] = distant;
                // Trimming starts only once the soft bound is passed.
                if (s_distant.Count > DistantSoftBound)
                {
                    TrimDistant();
                }
                long announced;
                // Only results for the committed world are announced, and only when the version
                // differs from the last one announced for that zone, so recomputing a zone with an
                // unchanged key stays quiet.
                announce = ReferenceEquals(world, Committed)
                    && (!s_distantAnnounced.TryGetValue(zone, out announced) || announced != distant.Version);
                if (announce)
                {
                    s_distantAnnounced[zone] = distant.Version;
                }
            }
            Interlocked.Increment(ref s_distantComputed);
            if (announce)
            {
                // The zone is enqueued as news outside the lock, after the computed counter is
                // raised.
                s_distantNews.Enqueue(zone);
            }
        }

        /// <summary>
        /// The multiply spreads the key's bits and the OR sets the low bit, so a version is never
        /// 0: a key of 0 gives version 1, and equal keys always give equal versions.
        /// </summary>
        private static long VersionOf(ulong key)
        {
            return unchecked((long)key * -7046029254386353131L) | 1L;
        }

        // Drops the least recently used distant zones. Called under the distant lock.
        private static void TrimDistant()
        {
            // Sorting a copy lets entries be removed while walking it, with the least recently
            // stored first.
            List<KeyValuePair<ShoreZone, DistantZone>> byUse = new List<KeyValuePair<ShoreZone, DistantZone>>(s_distant);
            byUse.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
            // The excess is taken once, before any removal, so with 1200 entries 48 are removed
            // and 1152 remain.
            for (int excess = s_distant.Count - 1152, i = 0; i < excess && i < byUse.Count; ++i)
            {
                s_distant.Remove(byUse[i].Key);
            }
        }

        private static void OnPublishedDistant(ShoreWorld world)
        {
            // Stale zones are those whose cached key no longer matches the newly published world.
            // They are gathered under the lock and requeued after it is released, while their old
            // entries stay cached until replaced.
            List<ShoreZone> stale = new List<ShoreZone>();
            lock (s_distantLock)
            {
                foreach (KeyValuePair<ShoreZone, DistantZone> held in s_distant)
                {
                    if (held.Value.Key != world.ZoneKey(held.Key))
                    {
                        stale.Add(held.Key);
                    }
                }
            }
            // The asked set is reset for the new world.
            s_distantAsked.Clear();
            Dictionary<ShoreZone, Heightmap> loaded = LoadedZoneMaps();
            Vector3 eye = DistantEye();
            foreach (ShoreZone zone in stale)
            {
                // Zones loaded as full heightmaps are skipped, since ScheduleRewrites refolds
                // those builds; unsettled zones wait until they settle.
                if (loaded.ContainsKey(zone) || !world.IsSettled(zone))
                {
                    continue;
                }
                // Each stale zone is requeued with its squared distance from the eye as its order.
                QueueDistant(world, zone, DistantOrder(zone, eye), 0);
            }
        }

        private static Vector3 DistantEye()
        {
            // The main camera is the preferred eye, then the local player, then the world origin
            // when neither exists.
            Camera camera = Camera.main;
            if (camera != null)
            {
                return camera.transform.position;
            }
            Player player = Player.m_localPlayer;
            return player != null ? player.transform.position : Vector3.zero;
        }

        private static float DistantOrder(ShoreZone zone, Vector3 eye)
        {
            // Squared distance from the eye to the zone centre, skipping the square root without
            // changing the ordering. With the eye at the origin, zone (1, 2) gives 5 times
            // 64 squared.
            float dx = zone.X * ShoreTiles.ZoneSize - eye.x;
            float dz = zone.Z * ShoreTiles.ZoneSize - eye.z;
            return dx * dx + dz * dz;
        }

        // Adds the carved delta of every zone under a distant mesh to its heights, refolding whenever the
        // covered zones' keys change.
        private static void FoldDistantLod(Heightmap map)
        {
            // Each mesh keeps a LodState keyed by its map. Its Key hashes the placement and the
            // covered zones' keys, so a mesh that moves, or whose zones change, is refolded. With
            // no settled area, zones is null and the key is 0.
            Vector3 centre = map.transform.position;
            int width = map.m_width;
            float scale = map.m_scale;
            ShoreWorld world = Committed;
            List<ShoreZone> zones = LodZones(world, centre, width, scale);
            ulong key = zones == null ? 0 : LodKey(world, zones, centre, width, scale);
            LodState state;
            if (!s_lods.TryGetValue(map, out state))
            {
                state = new LodState();
                s_lods.Add(map, state);
            }
            if (!state.Folded || state.Key != key)
            {
                // reading is true when the mesh sits exactly where it was last folded.
                bool reading = state.Centre == centre && state.Width == width && state.Scale == scale;
                Dictionary<ShoreZone, float[]> deltas = zones == null ? null : LodZoneDeltas(world, zones, true);
                // When all deltas are ready, the state is updated and marked folded before
                // LodDeltas runs. An exception therefore leaves a folded state with no delta: the
                // mesh shows raw heights and is not refolded until its key changes.
                if (deltas != null)
                {
                    state.Centre = centre;
                    state.Width = width;
                    state.Scale = scale;
                    state.Key = key;
                    state.Folded = true;
                    state.Delta = null;
                    s_lodFolds++;
                    try
                    {
                        // With no covered zones there is nothing to add and the delta stays null.
                        state.Delta = zones.Count == 0
                            ? null
                            : DistantTerrain.LodDeltas(
                                  centre.x, centre.z, width, scale,
                                  zone => { float[] delta; return deltas.TryGetValue(zone, out delta) ? delta : null; });
                    }
                    catch (Exception e)
                    {
                        WarnOnce("distant terrain fold", e);
                    }
                }
                else if (!reading || !state.Folded)
                {
                    state.Centre = centre;
                    state.Width = width;
                    state.Scale = scale;
                    state.Key = key;
                    state.Folded = false;
                    state.Delta = null;
                }
            }
            // The delta is added in place, so running this twice on the same heights would add it
            // twice. A length mismatch means the delta was made for another mesh size, so it is
            // skipped.
            float[] applied = state.Folded ? state.Delta : null;
            List<float> heights = map.m_heights;
            if (applied == null || heights == null || heights.Count != applied.Length)
            {
                return;
            }
            for (int i = 0; i < applied.Length; ++i)
            {
                // Zero entries are skipped, leaving those heights untouched.
                if (applied[i] != 0)
                {
                    heights[i] += applied[i];
                }
            }
        }

        private static void TickDistant()
        {
            WorldGenerator generator = WorldGenerator.instance;
            // A different generator drops every cached distant zone, announced version and asked
            // zone.
            if (!ReferenceEquals(generator, s_distantGenerator))
            {
                s_distantGenerator = generator;
                s_distantAsked.Clear();
                lock (s_distantLock)
                {
                    s_distant.Clear();
                    s_distantAnnounced.Clear();
                }
            }
            // With no meshes, or before the next tick time, nothing is checked; unscaled time
            // keeps the interval independent of the time scale.
            if (s_lods.Count == 0 || Time.unscaledTime < s_nextDistantTick)
            {
                return;
            }
            s_nextDistantTick = Time.unscaledTime + DistantTickSeconds;
            ShoreWorld world = Committed;
            s_lodScratch.Clear();
            int refreshes = 0;
            foreach (KeyValuePair<Heightmap, LodState> entry in s_lods)
            {
                Heightmap map = entry.Key;
                // A destroyed Heightmap compares equal to null in Unity. Such maps are collected
                // and removed after the loop, since the dictionary cannot change while it is being
                // enumerated.
                if (map == null)
                {
                    s_lodScratch.Add(map);
                    continue;
                }
                LodState state = entry.Value;
                Vector3 centre = map.transform.position;
                HeightmapBuilder.HMBuildData build = map.m_buildData;
                int corners = map.m_width + 1;
                // Past the per-tick poke limit, the remaining live maps wait for a later tick,
                // while destroyed maps are still collected.
                if (refreshes >= MaxLodPokesPerTick)
                {
                    continue;
                }
                // A mesh that moved or changed size since its last fold is left alone here.
                if (centre != state.Centre || map.m_width != state.Width || map.m_scale != state.Scale)
                {
                    continue;
                }
                // The build data must match the mesh's current centre, scale and generator and
                // hold one base height per corner, for example 65 by 65 = 4225 for a width of 64.
                if (build == null || build.m_center != centre || build.m_scale != map.m_scale
                    || !ReferenceEquals(build.m_worldGen, generator) || build.m_baseHeights == null
                    || build.m_baseHeights.Count != corners * corners)
                {
                    continue;
                }
                List<ShoreZone> zones = LodZones(world, centre, state.Width, state.Scale);
                // Nothing is done while the area is unsettled, or when the key is unchanged and
                // the state is already folded.
                if (zones == null || (LodKey(world, zones, centre, state.Width, state.Scale) == state.Key && state.Folded))
                {
                    continue;
                }
                // Poking waits until every covered zone's delta is ready. This call queues any
                // missing distant ground, and the map is checked again on a later tick.
                if (LodZoneDeltas(world, zones, true) == null)
                {
                    continue;
                }
                s_lodRefreshes++;
                ++refreshes;
                map.Poke(0, false);
            }
            foreach (Heightmap stale in s_lodScratch)
            {
                s_lods.Remove(stale);
            }
        }

        // The settled zones a distant mesh of this centre, width and scale overlaps, or null while that
        // area is not settled yet.
        private static List<ShoreZone> LodZones(ShoreWorld world, Vector3 centre, int width, float scale)
        {
            // The box reaches one cell beyond the mesh on each side. Width 64 at scale 1 gives
            // half 33, so a mesh centred at x 100 covers x from 67 to 133.
            float half = width * scale * 0.5f + scale;
            float minX = centre.x - half, maxX = centre.x + half, minZ = centre.z - half, maxZ = centre.z + half;
            if (!world.IsSettledArea(new ReachBox(minX, minZ, maxX, maxZ)))
            {
                return null;
            }
            List<ShoreZone> zones = new List<ShoreZone>();
            // Every settled zone is tested against the box. The result follows the order of
            // world.Zones, and LodKey's hash depends on that order.
            IReadOnlyList<ShoreZone> settled = world.Zones;
            for (int i = 0; i < settled.Count; ++i)
            {
                ShoreZone zone = settled[i];
                // A zone extends ShoreTiles.ZoneSize from its minimum corner.
                // Both ends are inclusive, so a zone touching the box counts.
                if (zone.MinX + ShoreTiles.ZoneSize >= minX && zone.MinX <= maxX
                    && zone.MinZ + ShoreTiles.ZoneSize >= minZ && zone.MinZ <= maxZ)
                {
                    zones.Add(zone);
                }
            }
            return zones;
        }

        // FNV-1a over the mesh placement and the key of every zone it covers.
        private static ulong LodKey(ShoreWorld world, List<ShoreZone> zones, Vector3 centre, int width, float scale)
        {
            ulong hash = 14695981039346656037UL;
            void Mix(ulong value) { hash = (hash ^ value) * 1099511628211UL; }
            // Coordinates and scale are widened to double and mixed as their bit patterns, so any
            // change in centre or scale changes the key.
            Mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(centre.x)));
            Mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(centre.z)));
            Mix(unchecked((ulong)width));
            Mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(scale)));
            foreach (ShoreZone zone in zones)
            {
                // X fills the high 32 bits and Z the low 32. Casting Z through uint keeps a
                // negative Z from filling the high bits, so zone (1, -1) mixes as
                // 0x00000001FFFFFFFF.
                Mix(unchecked(((ulong)(uint)zone.X << 32) | (uint)zone.Z));
                // Each zone's key is mixed right after its coordinates, so the same keys spread
                // over different zones give a different hash.
                Mix(world.ZoneKey(zone));
            }
            return hash;
        }

        // Every zone's delta, from its loaded build or from its distant ground, or null while any of them
        // is not ready. Missing distant ground is queued when asked to.
        private static Dictionary<ShoreZone, float[]> LodZoneDeltas(ShoreWorld world, List<ShoreZone> zones, bool queue)
        {
            Dictionary<ShoreZone, float[]> deltas = new Dictionary<ShoreZone, float[]>(zones.Count);
            // An empty zone list counts as ready and yields an empty dictionary.
            if (zones.Count == 0)
            {
                return deltas;
            }
            Dictionary<ShoreZone, Heightmap> loaded = LoadedZoneMaps();
            bool settled = true;
            // The eye is looked up only when queueing, since it is needed only to order queued
            // work.
            Vector3 eye = queue ? DistantEye() : Vector3.zero;
            foreach (ShoreZone zone in zones)
            {
                Heightmap map;
                // A loaded zone takes its delta from its build stamp, but only when the stamp
                // holds the current key. A stale stamp means the zone still awaits its rewrite, so
                // the whole set is not ready.
                if (loaded.TryGetValue(zone, out map))
                {
                    BuildStamp stamp = StampOf(map.m_buildData);
                    if (stamp != null && stamp.Holds(world.ZoneKey(zone)))
                    {
                        deltas[zone] = stamp.Delta;
                    }
                    else
                    {
                        settled = false;
                    }
                    continue;
                }
                // Other zones use the distant cache, with NaN passed as the order when not
                // queueing. A null result marks the set not ready, but the loop goes on, so with
                // queueing on every missing zone is asked for in one pass.
                DistantZone held = Distant(zone, queue ? DistantOrder(zone, eye) : float.NaN);
                if (held == null)
                {
                    settled = false;
                    continue;
                }
                // A stored null delta means the zone has no carving; it still counts as ready.
                deltas[zone] = held.Delta;
            }
            return settled ? deltas : null;
        }

        private static Dictionary<ShoreZone, Heightmap> LoadedZoneMaps()
        {
            Dictionary<ShoreZone, Heightmap> found = new Dictionary<ShoreZone, Heightmap>();
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            {
                // Only full zone meshes count: not distant LODs, exactly ZoneSize wide and at
                // scale 1.
                if (map == null || map.IsDistantLod || map.m_width != ShoreTiles.ZoneSize || map.m_scale != 1f)
                {
                    continue;
                }
                Vector3 centre = map.transform.position;
                ShoreZone zone = ShoreZone.Of(centre.x, centre.z);
                // ShoreZone.Of picks the zone, and the check keeps the map only when its centre
                // lies exactly on that zone's grid point.
                if (centre.x == zone.X * ShoreTiles.ZoneSize && centre.z == zone.Z * ShoreTiles.ZoneSize)
                {
                    found[zone] = map;
                }
            }
            return found;
        }

        // Integer division rounding toward negative infinity.
        private static int FloorDiv(int value, int divisor)
        {
            // FloorDiv(-3, 2): C# truncates to -1 with remainder -1; the signs differ and the
            // remainder is not zero, so the result is -2. FloorDiv(-4, 2) stays -2 because the
            // remainder is 0.
            int quotient = value / divisor;
            return (value % divisor == 0 || (value < 0) == (divisor < 0)) ? quotient : quotient - 1;
        }

        // One status line about the distant ground cache and the distant meshes.
        private static void AppendDistantStatus(StringBuilder text)
        {
            int carved = 0;
            int held;
            // Cache counts are read under the lock, and a zone counts as carved when its delta is
            // not null.
            lock (s_distantLock)
            {
                held = s_distant.Count;
                foreach (DistantZone distant in s_distant.Values)
                {
                    carved += distant.Delta == null ? 0 : 1;
                }
            }
            int folded = 0;
            int waiting = 0;
            // Destroyed maps are skipped; each live mesh counts as folded or waiting.
            foreach (KeyValuePair<Heightmap, LodState> lod in s_lods)
            {
                if (lod.Key == null)
                {
                    continue;
                }
                if (lod.Value.Folded)
                {
                    ++folded;
                }
                else
                {
                    ++waiting;
                }
            }
            text.Append($"  distant ground: {held} zone(s) cached ({carved} carved; soft bound {DistantSoftBound}), ")
                .Append($"{Volatile.Read(ref s_distantComputed)} computed; distant terrain: {folded} mesh(es) folded, {waiting} waiting, ")
                .Append($"{s_lodFolds} fold(s), {s_lodRefreshes} refresh(es)\n");
        }

        // ----- Nature highlight, preview mode only -----
        //
        // The nature this client would remove, for the overlay to draw. A zone is rescanned only when its
        // overlay, its applied build, its object count or the location count changed.
        internal static IReadOnlyList<NatureMark> NatureHighlight => s_natureMarks;
        /// <summary>
        /// The version rises whenever the mark list changes or is cleared, so a reader can compare
        /// it with the value it last saw instead of comparing the marks.
        /// </summary>
        internal static int NatureHighlightCount => s_natureMarks.Count;
        internal static int NatureHighlightMoved => s_natureMovedCount;
        internal static int NatureHighlightVersion => s_natureMarksVersion;

        internal static void RefreshNatureHighlight()
        {
            ZDOMan zdos = ZDOMan.instance;
            // Without preview zones, or without the object, scene and zone systems, there is
            // nothing to scan and any existing highlight is cleared.
            if (s_previewSet.Count == 0 || zdos == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                ClearNatureHighlight();
                return;
            }
            bool server = IsServer;
            // A server counts no locations here and checks against NearLocations. A client counts
            // every location, so a change in that count rescans every zone.
            int locations = server ? 0 : HighlightScratch.AllLocations().Count;
            // Mark and sweep: every scan is marked unseen, each scanned zone marks its own seen,
            // and unseen scans are dropped after the loop.
            foreach (NatureScan held in s_natureScans.Values)
            {
                held.Seen = false;
            }
            bool changed = false;
            List<ZDO> loaded = ZdoScratch.Objects;
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            {
                ShoreZone zone;
                Overlay overlay;
                BuildStamp applied;
                // Only loaded zone meshes passing IsZoneBuild and ShowingCurrent are scanned,
                // using the zone, overlay and applied stamp those report.
                if (map == null || map.IsDistantLod || !IsZoneBuild(map.m_buildData, out zone)
                    || !ShowingCurrent(map, zone, out overlay, out applied))
                {
                    continue;
                }
                loaded.Clear();
                ZdoScratch.Sectors.Clear();
                // Objects are fetched per zone into shared scratch lists, which are cleared first.
                zdos.FindObjects(new Vector2s(zone.X, zone.Z), loaded, ZdoScratch.Sectors);
                NatureScan scan;
                if (!s_natureScans.TryGetValue(zone, out scan))
                {
                    scan = new NatureScan();
                    s_natureScans[zone] = scan;
                }
                scan.Seen = true;
                // A rescan happens only when the overlay or applied stamp is a different instance,
                // or the object or location count changed. The previous marks are copied first, so
                // a rescan that gives the same marks does not count as a change.
                if (!ReferenceEquals(scan.Overlay, overlay) || !ReferenceEquals(scan.Applied, applied)
                    || scan.Objects != loaded.Count || scan.Locations != locations)
                {
                    scan.Overlay = overlay;
                    scan.Applied = applied;
                    scan.Objects = loaded.Count;
                    scan.Locations = locations;
                    s_natureMarksBefore.Clear();
                    s_natureMarksBefore.AddRange(scan.Marks);
                    ScanNature(zone, overlay, applied, loaded, server, scan);
                    s_natureRescans++;
                    changed |= !SameMarks(s_natureMarksBefore, scan.Marks);
                }
                else if (scan.PendingMark.Count > 0 && ResolvePendingMarks(scan, zdos))
                {
                    // A mark sized before its object had an instance is resized once it has one.
                    changed = true;
                }
            }
            // The scratch lists are cleared so they hold no objects between calls.
            loaded.Clear();
            s_natureScanDrop.Clear();
            foreach (KeyValuePair<ShoreZone, NatureScan> entry in s_natureScans)
            {
                if (!entry.Value.Seen)
                {
                    s_natureScanDrop.Add(entry.Key);
                }
            }
            foreach (ShoreZone zone in s_natureScanDrop)
            {
                // Dropping a scan changes the highlight only if it held marks.
                changed |= s_natureScans[zone].Marks.Count > 0;
                s_natureScans.Remove(zone);
            }
            s_natureMarksBefore.Clear();
            // The flat list is rebuilt from every scan, and the version bumped, only when
            // something changed; the moved total is summed on every call.
            if (changed)
            {
                s_natureMarks.Clear();
                foreach (NatureScan scan in s_natureScans.Values)
                {
                    s_natureMarks.AddRange(scan.Marks);
                }
                ++s_natureMarksVersion;
            }
            int moved = 0;
            foreach (NatureScan scan in s_natureScans.Values)
            {
                moved += scan.Moved;
            }
            s_natureMovedCount = moved;
        }

        private static void ClearNatureHighlight()
        {
            // Returns early when already empty, so repeated clears bump the version once.
            if (s_natureScans.Count == 0 && s_natureMarks.Count == 0)
            {
                return;
            }
            s_natureScans.Clear();
            s_natureMarks.Clear();
            s_natureMovedCount = 0;
            ++s_natureMarksVersion;
        }

        private static void ScanNature(ShoreZone zone, Overlay overlay, BuildStamp applied, List<ZDO> objects, bool server, NatureScan scan)
        {
            // The scan is rebuilt from scratch: marks, the pending lists and the moved count are
            // reset.
            List<NatureMark> marks = scan.Marks;
            marks.Clear();
            scan.PendingUser.Clear();
            scan.PendingId.Clear();
            scan.PendingMark.Clear();
            scan.Moved = 0;
            float[] raw = applied.Raw;
            float[] delta = applied.Delta;
            float[] overlayDelta = overlay.Delta;
            // A server checks nearby locations through NearLocations; a client uses the loaded
            // location objects near the zone.
            List<Vector4> locations = server ? NearLocations(zone) : LoadedLocations(zone);
            ZNetScene scene = ZNetScene.instance;
            foreach (ZDO zdo in objects)
            {
                Vector3 position;
                float reach;
                NatureFate fate = NatureFateOf(zdo, zone, raw, delta, overlayDelta, overlay.Water, locations,
                    out position, out reach, applied.Splits, overlay.Splits);
                // Moved objects are only counted; only removed ones get a mark.
                if (fate == NatureFate.Move)
                {
                    scan.Moved++;
                }
                if (fate != NatureFate.Remove)
                {
                    continue;
                }
                float x = position.x;
                float z = position.z;
                // A mark starts at the object's position with the default radius.
                float radius = MarkRadiusDefault;
                ZNetView view = scene.FindInstance(zdo);
                // With no instance yet, the object's id and the mark's index go into three
                // parallel lists so ResolvePendingMarks can size the mark later; with an instance
                // it is sized now.
                if (view == null)
                {
                    scan.PendingUser.Add(zdo.m_uid.UserID);
                    scan.PendingId.Add(zdo.m_uid.ID);
                    scan.PendingMark.Add(marks.Count);
                }
                else
                {
                    SizeMark(view, ref x, ref z, ref radius);
                }
                // The mark spans from below the lower of the object's height and the overlay
                // ground at its vertex to above the higher, so it covers objects left above or
                // below the new ground.
                float ground = overlay.Heights[ShoreTiles.NatureVertex(zone, position.x, position.z)];
                marks.Add(new NatureMark
                {
                    X = x,
                    Z = z,
                    Radius = radius,
                    Low = Mathf.Min(position.y, ground) - MarkBelow,
                    High = Mathf.Max(position.y, ground) + MarkAbove
                });
            }
        }

        private static bool SameMarks(List<NatureMark> a, List<NatureMark> b)
        {
            // Marks are compared in order with exact float equality, so the same marks in another
            // order count as a change.
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; ++i)
            {
                NatureMark left = a[i];
                NatureMark right = b[i];
                if (left.X != right.X || left.Z != right.Z || left.Radius != right.Radius
                    || left.Low != right.Low || left.High != right.High)
                {
                    return false;
                }
            }
            return true;
        }

        private static void SizeMark(ZNetView view, ref float x, ref float z, ref float radius)
        {
            Bounds bounds;
            // The mark takes the centre of the solid bounds and the larger horizontal half-extent
            // plus a margin, clamped between the minimum and maximum radius. Without solid
            // colliders, x, z and radius stay as they were.
            if (SolidBounds(view, out bounds))
            {
                x = bounds.center.x;
                z = bounds.center.z;
                radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + MarkMargin, MarkRadiusMin, MarkRadiusMax);
            }
        }

        private static bool ResolvePendingMarks(NatureScan scan, ZDOMan zdos)
        {
            ZNetScene scene = ZNetScene.instance;
            bool resized = false;
            // Walking backwards allows swap-removal: the last entry, already visited, moves into
            // slot i and all three lists shrink together, so they stay aligned.
            for (int i = scan.PendingMark.Count - 1; i >= 0; --i)
            {
                ZDO zdo = zdos.GetZDO(new ZDOID(scan.PendingUser[i], scan.PendingId[i]));
                ZNetView view = zdo != null ? scene.FindInstance(zdo) : null;
                // An object that exists but still has no instance stays pending. One that no
                // longer exists is dropped without resizing its mark.
                if (zdo != null && view == null)
                {
                    continue;
                }
                if (view != null)
                {
                    int index = scan.PendingMark[i];
                    NatureMark mark = scan.Marks[index];
                    SizeMark(view, ref mark.X, ref mark.Z, ref mark.Radius);
                    scan.Marks[index] = mark;
                    resized = true;
                }
                int last = scan.PendingMark.Count - 1;
                scan.PendingUser[i] = scan.PendingUser[last];
                scan.PendingId[i] = scan.PendingId[last];
                scan.PendingMark[i] = scan.PendingMark[last];
                scan.PendingUser.RemoveAt(last);
                scan.PendingId.RemoveAt(last);
                scan.PendingMark.RemoveAt(last);
            }
            return resized;
        }

        private static bool SolidBounds(ZNetView view, out Bounds bounds)
        {
            // When no collider qualifies, the bounds stay default and the result is false.
            bounds = default(Bounds);
            List<Collider> colliders = HighlightScratch.Colliders;
            colliders.Clear();
            // Inactive children are excluded, disabled colliders and triggers are skipped, and the
            // rest are merged into one box.
            view.GetComponentsInChildren(false, colliders);
            bool found = false;
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                if (found)
                {
                    bounds.Encapsulate(collider.bounds);
                }
                else
                {
                    bounds = collider.bounds;
                    found = true;
                }
            }
            // The shared scratch list is cleared so it holds no colliders between calls.
            colliders.Clear();
            return found;
        }

        private static List<Vector4> LoadedLocations(ShoreZone zone)
        {
            // Results go into a shared scratch list that each call overwrites.
            List<Vector4> near = NatureScratch.Locations;
            near.Clear();
            foreach (Location location in HighlightScratch.AllLocations())
            {
                if (location == null)
                {
                    continue;
                }
                Vector3 position = location.transform.position;
                ShoreZone at = ShoreZone.Of(position.x, position.z);
                // A location counts as near when its zone lies within LocationZoneReach zones on
                // both axes, which makes a square, not a circle.
                if (Math.Abs(at.X - zone.X) <= LocationZoneReach && Math.Abs(at.Z - zone.Z) <= LocationZoneReach)
                {
                    float radius = location.m_exteriorRadius;
                    // The radius is stored squared so it can be compared with squared distances; w
                    // is 0.
                    near.Add(new Vector4(position.x, position.z, radius * radius, 0f));
                }
            }
            return near;
        }

        private static void AppendHighlightStatus(StringBuilder text)
        {
            text.Append($"\n  nature highlight (this client): {s_natureMarks.Count} plant(s) removed, {s_natureMovedCount} ")
                .Append($"tree(s)/rock(s)/plant(s) moved in {s_natureScans.Count} zone(s), {s_natureRescans} zone scan(s)");
        }

        private static double MsSince(long start)
        {
            // Stopwatch ticks are converted with its frequency: 25000 ticks at a frequency of
            // 10000000 per second are 2.5 ms.
            return (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static void OnPublished(Publication publication, double deriveMs, long start)
        {
            ShoreWorld world = publication.World;
            // Timings are recorded even when disabled.
            s_lastDeriveMs = deriveMs;
            s_lastSnapshotMs = MsSince(start);
            if (!s_enabled)
            {
                return;
            }
            long scanStart = Stopwatch.GetTimestamp();
            // Each stage has its own try, so a failing stage is warned once and the later stages
            // still run. Distant ground is refreshed last, after rewrites are scheduled.
            try
            {
                ScheduleRewrites();
            }
            catch (Exception e)
            {
                WarnOnce("terrain rewrite scan", e);
            }
            try
            {
                NoteVoxheimChanges(publication);
            }
            catch (Exception e)
            {
                WarnOnce("voxheim trigger", e);
            }
            try
            {
                NoteNatureChange(publication);
            }
            catch (Exception e)
            {
                WarnOnce("nature removal", e);
            }
            try
            {
                OnPublishedDistant(world);
            }
            catch (Exception e)
            {
                WarnOnce("distant ground refresh", e);
            }
            s_lastScanMs = MsSince(scanStart);
        }

        private static void TickLive()
        {
            if (!s_enabled)
            {
                return;
            }
            // The same pattern runs on each tick, with TickDistant last.
            try
            {
                ApplyRewrites();
            }
            catch (Exception e)
            {
                WarnOnce("terrain rewrite", e);
            }
            try
            {
                TickVoxheim();
            }
            catch (Exception e)
            {
                WarnOnce("voxheim trigger", e);
            }
            try
            {
                WarnIfGaveUp();
            }
            catch (Exception e)
            {
                WarnOnce("registry give-up warning", e);
            }
            try
            {
                TickNature();
            }
            catch (Exception e)
            {
                WarnOnce("nature removal", e);
            }
            try
            {
                TickPreviewMesh();
            }
            catch (Exception e)
            {
                WarnOnce("terrain preview mesh", e);
            }
            try
            {
                TickDistant();
            }
            catch (Exception e)
            {
                WarnOnce("distant terrain", e);
            }
        }

        // Schedules a rewrite for every loaded zone build whose stamp no longer holds the committed key.
        // Builds without a stamp wait for the main thread; the others fold on a worker.
        private static void ScheduleRewrites()
        {
            // Bumping the generation turns false the condition that every earlier queued rewrite
            // was given. Finished results are drained first, ready jobs for builds no longer valid
            // are dropped, and maps still on the ready list are not scheduled twice.
            int generation = Interlocked.Increment(ref s_rewriteGeneration);
            s_worstRewriteFrameMs = 0;
            DrainRewriteResults();
            HashSet<Heightmap> waiting = new HashSet<Heightmap>();
            s_rewriteReady.RemoveAll(job => !StillValid(job));
            foreach (Rewrite job in s_rewriteReady)
            {
                waiting.Add(job.Map);
            }
            ShoreWorld world = Committed;
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            {
                if (map == null || map.IsDistantLod || waiting.Contains(map))
                {
                    continue;
                }
                HeightmapBuilder.HMBuildData build = map.m_buildData;
                ShoreZone zone;
                if (!IsZoneBuild(build, out zone))
                {
                    continue;
                }
                ulong key = world.ZoneKey(zone);
                BuildStamp stamp = StampOf(build);
                // A stamp that holds the committed key is already current.
                if (stamp != null && stamp.Holds(key))
                {
                    continue;
                }
                // Unsettled zones are counted and left for a later publication.
                if (!world.IsSettled(zone))
                {
                    s_unsettledMaps++;
                    continue;
                }
                Rewrite rewrite = new Rewrite
                {
                    Map = map,
                    Data = build,
                    From = stamp,
                    Zone = zone,
                    World = world,
                    Key = key,
                    Generation = generation,
                    Order = DistanceOrder(build.m_center)
                };
                s_rewriteScheduled++;
                // With a null stamp, RunRewrite would have no raw heights to fold from, so such
                // jobs go on the ready list, flagged for resorting.
                if (stamp == null)
                {
                    s_rewriteReady.Add(rewrite);
                    s_rewriteSorted = false;
                }
                else
                {
                    QueueRewrite(rewrite);
                }
            }
        }

        private static void QueueRewrite(Rewrite job)
        {
            // The job runs only while its generation is still the latest, with DistanceOrder of
            // the build centre as its order within the rewrite priority.
            CarveWorker.Enqueue(job, CarveWorker.Priority.Rewrite, job.Order, 0,
                () => job.Generation == Volatile.Read(ref s_rewriteGeneration),
                () => RunRewrite(job));
        }

        private static void RunRewrite(Rewrite job)
        {
            // One missing tile is handled per pass. When ComputeMissingTile reports true, the job
            // is requeued with the same generation, so a newer schedule still cancels it.
            if (ComputeMissingTile(job.World, job.Zone))
            {
                QueueRewrite(job);
                return;
            }
            BuildStamp result;
            try
            {
                // The fold starts from the old stamp's raw heights and mask. An unfolded result
                // means it cannot finish yet, so the job is queued again.
                result = Fold(job.World, job.Zone, job.From.Raw, job.From.RawMask, true);
                if (!result.Folded)
                {
                    QueueRewrite(job);
                    return;
                }
            }
            catch (Exception e)
            {
                WarnOnce("terrain rewrite fold", e);
                // On failure, the result is a stamp of the raw heights marked not folded, so the
                // map still gets a result instead of retrying the same error.
                result = new BuildStamp(job.From.Raw, job.From.RawMask, false, 0, null, null, null);
            }
            job.Result = result;
            // The job carries its result into the done queue, and ScheduleRewrites drains finished
            // results before it schedules.
            s_rewriteDone.Enqueue(job);
        }
    }
}
