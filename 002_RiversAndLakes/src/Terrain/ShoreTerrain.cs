/*
 * Shapes zone terrain from a committed shoreline carve world by patching the game's heightmap
 * builder. A zone build is held until that world has settled the zone and every fold tile it needs
 * is in Tiles. Missing tiles go to a background carve worker, ordered by squared distance to the
 * reference positions. Two alternate grounds are also made lazily, kept in bounded dictionaries
 * and finished on the worker: a map's applied carve with one plan's carve left out (authoring),
 * and a zone's ground under its current zone key (clearing). Worker results reach the game thread
 * through a posted-action queue that Tick drains. Apply must run first on the game thread, and
 * PublishCommitted swaps the committed world.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    // Zone terrain builds (game thread): the gate holds a zone's build until the committed
    // world has settled the zone and every fold tile it needs is present; missing tiles are
    // enqueued on the carve worker and the build is polled again.
    static partial class ShoreTerrain
    {
        // ---- Shoreline authoring ground --------------------------------------------------
        // The applied carve of a map with one plan's own carve left out, folded on a worker.
        const int AuthoringFoldBound = 512; // distinct maps x bodies; swept before growth
        /// <summary>
        /// The committed world the authoring cache was filled under; when Committed no longer
        /// matches it, KeptCarve empties the cache first, so no fold from an earlier world is
        /// returned.
        /// </summary>
        static ShoreWorld s_authoringWorld;
        /// <summary>
        /// Bumped on the game thread each time an authoring fold finishes, so a caller that got
        /// null from KeptCarve can tell when asking again may now yield a value.
        /// </summary>
        static int s_authoringVersion;
        const int MaxClearingGrounds = 32; // bounded like the cache; swept when a NEW zone is asked for
        /// <summary>
        /// Time-to-live handed to the carve worker with each tile the build gate queues
        /// (QueueTile's default as well).
        /// </summary>
        const double GateJobSeconds = 5d;
        /// <summary>
        /// Captured from the patched IsTerrainReady instance, or taken from
        /// HeightmapBuilder.instance when a clearing ground is queued first.
        /// </summary>
        static HeightmapBuilder s_builder;
        static bool s_enabled;
        [ThreadStatic]
        static bool t_raw;
        /// <summary>
        /// Clear-state cache for one zone; PublishCommitted nulls the world and all four arrays on
        /// every publish (not s_clearZone), so they never outlive the world they came from.
        /// </summary>
        static ShoreWorld s_clearWorld;
        static ShoreZone s_clearZone;
        static float[] s_clearRaw;
        static float[] s_clearDelta;
        static float[] s_clearWater;
        static ulong[] s_clearSplits;
        static int s_folded;
        static int s_unfolded;
        static int s_refolded;
        /// <summary>
        /// Advanced with Interlocked, so it can be counted from more than one thread; s_gateHolds
        /// and s_unsettledHolds below count game-thread gate refusals.
        /// </summary>
        static int s_inlineTiles;
        static int s_gateHolds;
        static int s_unsettledHolds;
        static int s_unsettledBuilds;
        static int s_unsettledPickups;

        // The unsettled gate holds a build no longer than this, then builds on what is derived.
        const float SettleHoldSeconds = 60f; // bounded-wait safety valve
        /// <summary>
        /// Makes the settle-timeout warning in HeldTooLong log once in total, not once per zone.
        /// </summary>
        static bool s_heldTooLongWarned;

        static Tuple<WorldGenerator, Func<float, float, float>> s_hill;

        const double DistantJobSeconds = 10d;
        const int DistantSoftBound = 1536;
        const float DistantTickSeconds = 0.5f;
        const float DistantAskSeconds = 4f;
        static long s_distantClock;
        static int s_distantComputed;
        static int s_lodFolds;
        static int s_lodRefreshes;
        static float s_nextDistantTick;
        static WorldGenerator s_distantGenerator;
        static ShoreZone s_cellZone;
        static float[] s_cellCells;
        static ShoreWorld s_cellWorld;
        const int MaxLodPokesPerTick = 2;

        const float MarkRadiusDefault = 1.2f;
        const float MarkRadiusMin = 0.6f;
        const float MarkRadiusMax = 12f;
        const float MarkMargin = 0.3f;
        const float MarkBelow = 0.3f;
        const float MarkAbove = 2f;
        static int s_natureMarksVersion;
        static int s_natureRescans;
        static int s_natureMovedCount;

        const int MaxRewritesPerFrame = 4;
        const double RewriteFrameBudgetMs = 6.0;
        const float GrassResetRadius = 32f;

        const float VoxheimPassSeconds = 0.25f;
        const int VoxheimZonesPerPass = 16;
        const float PrewarmPassSeconds = 1f;
        const double PrewarmJobSeconds = 5d;
        static int s_rewriteGeneration;
        static bool s_rewriteSorted;
        static int s_rewritten;
        static int s_restamped;
        static int s_reloaded;
        static int s_rewriteScheduled;
        static int s_unsettledMaps;
        static double s_lastSnapshotMs;
        static double s_lastScanMs;
        static double s_worstRewriteFrameMs;
        static bool s_voxheimResolved;
        static Action<int, int> s_voxheimObserveBase;
        static Action<ZDO> s_voxheimObserve;
        static PropertyInfo s_voxheimService;
        static PropertyInfo s_voxheimPhase;
        static Type s_voxheimServiceType;
        static float s_nextVoxheimPass;
        static float s_nextPrewarm;
        static int s_voxheimTriggered;
        static bool s_giveUpWarned;

        const float NatureSettleSeconds = 2f;
        const int MaxNatureEditsPerFrame = 64;
        const double NatureFrameBudgetMs = 2.0;
        static bool s_naturePending;
        static float s_natureDue;
        static int s_naturePass;
        static ShoreWorld s_natureLatest;
        static int s_natureLeft;
        static int s_natureZones;
        static int s_natureMovedThisPass;
        static int s_natureRemovedThisPass;
        static int s_natureStamp;
        static int s_latestStamp;
        static int s_natureUnsettled;
        static bool s_natureFollow = true;
        static bool s_natureFollowPatched;
        static int s_natureRemoved, s_natureMoved, s_natureSettled, s_naturePasses, s_natureAborted, s_natureFollowed;
        const int LocationZoneReach = 2;
        static HashSet<int> s_plantedCrops;
        static HashSet<int> s_oreItems;
        static int s_natureSceneId = int.MinValue;
        static HashSet<int> s_vegetation;
        static int s_vegetationSystemId = int.MinValue;

        static ShoreWorld s_preview;
        static int s_previewPublishes;
        static double s_previewMs;

        const double RenderFrameBudgetMs = 4d;
        static int s_overlayGeneration;
        [ThreadStatic]
        static bool t_previewGenerate;
        static bool s_previewMesh;
        static int s_overlayRenders;
        static int s_overlayFailures;
        static double s_overlayRenderMs;

        const float PickMargin = 0.5f;
        const float PickMinSlope = 0.05f;
        const float PickMaxReach = 64f;
        static Heightmap s_pickMap;
        static Guid s_pickBody;
        static float[] s_maxAbsOf;
        static float[] s_maxAbsLess;
        static float s_maxAbs;

        const string CollisionMeshName = "___Heightmap m_collisionMesh";
        static bool s_splitsLive;
        static AccessTools.FieldRef<Heightmap, Mesh> s_collisionMesh;
        static Vector3[] s_placeholder;

        /// <summary>
        /// Read by callers to notice finished authoring folds; only RunAuthoringFold's posted
        /// action changes it.
        /// </summary>
        internal static int AuthoringVersion => s_authoringVersion;

        // The applied carve of a map WITHOUT the given plan's own carve; null while that fold is
        // still pending. A body that does not carve in the map's zone keeps the applied carve.
        internal static float[] KeptCarve(Heightmap map, Guid body)
        {
            BuildStamp applied = AppliedStamp(map);
            float[] delta = applied?.Delta;
            // Without an applied delta there is nothing to take apart, and an empty body excludes
            // no plan, so the applied delta (null included) is returned as is.
            if (delta == null || body == Guid.Empty)
                return delta;

            ShoreWorld world = Committed;
            // The cache lives for one committed world: a new world, or more than
            // AuthoringFoldBound entries, empties it; a fold already queued still runs, but its
            // result is no longer found.
            if ((object)world != (object)s_authoringWorld || s_authoring.Count > AuthoringFoldBound)
            {
                s_authoring.Clear();
                s_authoringWorld = world;
            }
            Vector3 position = map.transform.position;
            ShoreZone zone = ShoreZone.Of(position.x, position.z);
            // Only a body with a carving fold entry in this zone changes the ground; for any other
            // body the applied delta already is the kept carve.
            if (!CarvesIn(world, zone, body))
                return delta;
            // The fold is recomputed from the stamp's raw base, so without one the caller gets
            // null (pending) instead of a surface.
            if (applied.Raw == null)
                return null;

            // A cached fold is used only if it began from this exact stamp; a rebuilt map has a
            // new stamp, misses here and starts over. Done is read with Volatile because the
            // worker writes Kept before it.
            if (s_authoring.TryGetValue((map, body), out AuthoringFold fold) && (object)fold.Applied == (object)applied)
                return Volatile.Read(ref fold.Done) ? fold.Kept : null;

            // The entry is stored before queuing, so later calls for the same map and body return
            // null while the fold runs instead of enqueuing it again.
            fold = new AuthoringFold { Applied = applied };
            s_authoring[(map, body)] = fold;
            QueueAuthoringFold(fold, world, zone, body, DistanceOrder(position));
            return null;
        }

        static bool CarvesIn(ShoreWorld world, ShoreZone zone, Guid body)
        {
            // Linear scan of the zone's fold list; the first carving entry whose plan id equals
            // body decides.
            IReadOnlyList<ShoreFoldEntry> folds = world.FoldList(zone);
            for (int i = 0; i < folds.Count; i++)
            {
                if (folds[i].Body.Carves && folds[i].Body.Body.PlanId == body)
                    return true;
            }
            return false;
        }

        static void QueueAuthoringFold(AuthoringFold fold, ShoreWorld world, ShoreZone zone, Guid body, float order)
        {
            // The validity check drops the job once another world has been committed; priority is
            // Overlay and the order is the squared distance passed in.
            CarveWorker.Enqueue(fold, CarveWorker.Priority.Overlay, order, 0d,
                () => (object)world == (object)Committed,
                () => RunAuthoringFold(fold, world, zone, body, order));
        }

        static void RunAuthoringFold(AuthoringFold fold, ShoreWorld world, ShoreZone zone, Guid body, float order)
        {
            try
            {
                // When ComputeMissingTile reports work done for this zone, the fold is queued
                // again rather than folded now, and waits for a later run.
                if (ComputeMissingTile(world, zone))
                {
                    QueueAuthoringFold(fold, world, zone, body, order);
                    return;
                }
                ShoreCarveField empty = ShoreWorld.EmptyTile(zone);
                // Entries of the excluded plan fold as an empty tile of the zone and all others
                // use the cached tile; a null result means the fold is not possible yet, so the
                // job is queued again.
                float[] kept = world.CarveZone(zone, fold.Applied.Raw,
                    entry => entry.Body.Body.PlanId == body ? empty : CachedTile(entry), Hill);
                if (kept == null)
                {
                    QueueAuthoringFold(fold, world, zone, body, order);
                    return;
                }
                fold.Kept = kept;
            }
            catch (Exception ex)
            {
                // A failure falls through to mark the fold done with Kept still null, so KeptCarve
                // keeps returning null for this stamp without queuing it again.
                WarnOnce("authoring ground fold", ex);
            }
            Volatile.Write(ref fold.Done, true);
            // The version bump is posted so it happens on the game thread, after Done is already
            // visible.
            PostToMain(() => s_authoringVersion++);
        }

        // How far the applied surface at a point stands from the surface without the plan's own carve.
        internal static float AuthoringOffsetAt(Heightmap map, Vector3 point, Guid body)
        {
            float[] deltas = AppliedDeltas(map);
            // 4225 is 65 × 65, the height count IsZoneBuild requires of a 64-wide zone build; a
            // shorter delta array gives no offset.
            if (deltas == null || deltas.Length < 4225)
                return 0f;
            Vector3 position = map.transform.position;
            // The map's position is its center, so adding 32 gives grid coordinates from 0 to 64;
            // a point at center plus (10, −5) gives u = 42, v = 27.
            float u = point.x - position.x + 32f;
            float v = point.z - position.z + 32f;
            // Both surfaces are sampled with the map's mesh splits; while the kept carve is
            // pending KeptAt gives 0, so the offset is then the full applied delta.
            return ShoreTiles.TriangleHeight(deltas, u, v, MeshSplits(map)) - KeptAt(map, u, v, body);
        }

        static float KeptAt(Heightmap map, float u, float v, Guid body)
        {
            float[] kept = KeptCarve(map, body);
            if (kept != null && kept.Length >= 4225)
                return ShoreTiles.TriangleHeight(kept, u, v, MeshSplits(map));
            return 0f;
        }

        internal static bool AuthoringHeight(Vector3 point, Guid body, out float height)
        {
            Heightmap map = Heightmap.FindHeightmap(point);
            // Fails when no heightmap covers the point or NaturalWorldHeight fails; a kept carve
            // still pending is passed on as null.
            if (map != null && NaturalWorldHeight(map, point, AppliedDeltas(map), out height, KeptCarve(map, body)))
                return true;
            height = 0f;
            return false;
        }

        // ---- Clearing grounds ------------------------------------------------------------
        // A zone's ground under the committed world, taken from the zone's build stamp when it
        // holds the current key, otherwise folded on a worker from the zone's raw base.
        internal static bool TryClearingGround(ShoreZone zone, out ZoneGround ground)
        {
            ShoreWorld world = Committed;
            ulong key = world.ZoneKey(zone);
            // A cached ground under the same key is reused and reports whether it has finished; a
            // changed key replaces it below.
            if (s_clearingGrounds.TryGetValue(zone, out ground) && ground.Key == key)
                return ground.Done;

            // The sweep runs only when the cache is full and a new or rekeyed zone needs an entry;
            // it removes finished and stale grounds and keeps pending ones under the current key.
            if (s_clearingGrounds.Count >= MaxClearingGrounds)
                PruneClearingGrounds();
            ground = new ZoneGround { Zone = zone, World = world, Key = key };
            s_clearingGrounds[zone] = ground;
            BuildStamp stamp = StampOf(ZoneMap(zone)?.m_buildData);
            // The zone's live build stamp gives the ground at once when it has a raw base and
            // either no carve applies (key 0: raw only) or the stamp already holds this key (raw,
            // delta and splits).
            if (stamp?.Raw != null &&
                (key == 0UL || stamp.Holds(key)))
            {
                ground.Finish(stamp.Raw, key == 0UL ? null : stamp.Delta, stamp.Splits);
                return true;
            }

            if ((object)s_builder == null)
                s_builder = HeightmapBuilder.instance;
            // zone.X * 64 is the zone center as IsZoneShaped defines it.
            // A stamp without a raw base passes null, and the job then derives the base itself.
            QueueClearingGround(ground, stamp?.Raw, DistanceOrder(
                new Vector3(zone.X * ShoreTiles.ZoneSize, 0f, zone.Z * ShoreTiles.ZoneSize)));
            return false;
        }

        static void PruneClearingGrounds()
        {
            ShoreWorld world = Committed;
            List<ShoreZone> drop = new List<ShoreZone>();
            foreach (KeyValuePair<ShoreZone, ZoneGround> entry in s_clearingGrounds)
            {
                if (entry.Value.Done || entry.Value.Key != world.ZoneKey(entry.Key))
                    drop.Add(entry.Key);
            }
            foreach (ShoreZone zone in drop)
                s_clearingGrounds.Remove(zone);
        }

        static void QueueClearingGround(ZoneGround ground, float[] raw, float order)
        {
            // Nature priority, time-to-live 0 and no validity predicate, unlike tile and authoring
            // jobs; the ground carries its own world and key.
            CarveWorker.Enqueue(ground, CarveWorker.Priority.Nature, order, 0d, null,
                () => RunClearingGround(ground, raw, order));
        }

        static void RunClearingGround(ZoneGround ground, float[] raw, float order)
        {
            try
            {
                // A missing raw base is derived in one run and the ground queued again to fold in
                // a later run; if none can be derived the ground finishes with no data.
                if (raw == null)
                {
                    raw = RawBase(ground.Zone);
                    if (raw == null)
                    {
                        ground.Finish(null, null, null);
                        return;
                    }
                    QueueClearingGround(ground, raw, order);
                    return;
                }
                // Key 0 means no carve applies to the zone, so the raw base alone is the ground.
                if (ground.Key == 0UL)
                {
                    ground.Finish(raw, null, null);
                    return;
                }
                // Folding waits while a tile of the zone is computed in this run or the cached
                // fold is not possible yet; both cases queue the ground again.
                if (ComputeOneMissingTile(ground.World, ground.Zone) ||
                    !TryFoldCached(ground.World, ground.Zone, raw, out float[] kept, out ulong[] splits))
                {
                    QueueClearingGround(ground, raw, order);
                    return;
                }
                ground.Finish(raw, kept, splits);
            }
            catch (Exception ex)
            {
                WarnOnce("clearing ground", ex);
                // Finished with no data, the same as when no raw base can be derived.
                ground.Finish(null, null, null);
            }
        }

        internal static void ResetClearingGrounds()
        {
            s_clearingGrounds.Clear();
        }

        // ---- Committed world -------------------------------------------------------------
        internal static ShoreWorld Committed => Volatile.Read(ref s_world);

        internal static bool Enabled => s_enabled;

        internal static void Apply(Harmony harmony)
        {
            // The build gate compares the current thread against this id and lets builds on any
            // other thread through untouched.
            s_mainThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                (MethodBase Target, HarmonyMethod Prefix, HarmonyMethod Postfix)[] patches =
                {
                    (AccessTools.Method(typeof(HeightmapBuilder), "IsTerrainReady"),
                        new HarmonyMethod(typeof(ShoreTerrain), "IsTerrainReadyPrefix"), null),
                    (AccessTools.Method(typeof(HeightmapBuilder), "Build"),
                        null, new HarmonyMethod(typeof(ShoreTerrain), "BuildPostfix")),
                    (AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrain"),
                        null, new HarmonyMethod(typeof(ShoreTerrain), "RequestTerrainPostfix")),
                    (AccessTools.Method(typeof(Heightmap), "Generate"),
                        null, new HarmonyMethod(typeof(ShoreTerrain), "GeneratePostfix")),
                    (AccessTools.Method(typeof(ZoneSystem), "InsideClearArea"),
                        null, new HarmonyMethod(typeof(ShoreTerrain), "InsideClearAreaPostfix")),
                    (AccessTools.Method(typeof(ZoneSystem), "SpawnZone"),
                        new HarmonyMethod(typeof(ShoreTerrain), "SpawnZonePrefix"),
                        new HarmonyMethod(typeof(ShoreTerrain), "SpawnZonePostfix")),
                };
                // All patch targets and required members are checked before any patch is
                // installed, so a changed game method leaves the terrain entirely unpatched, never
                // half-patched.
                foreach (var patch in patches)
                {
                    if (patch.Target == null)
                        throw new MissingMethodException("a HeightmapBuilder / Heightmap / ZoneSystem method is missing");
                }

                // These members are only checked for presence here; a null from AccessTools aborts
                // the whole setup the same way a missing target does.
                MemberInfo[] required =
                {
                    AccessTools.Field(typeof(HeightmapBuilder), "m_builder"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_center"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_width"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_scale"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_distantLod"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_baseHeights"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_baseMask"),
                    AccessTools.Field(typeof(Heightmap), "m_buildData"),
                    AccessTools.Property(typeof(Heightmap), "IsDistantLod"),
                    AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated"),
                    AccessTools.Method(typeof(Heightmap), "Poke"),
                    AccessTools.Method(typeof(ClutterSystem), "ResetGrass"),
                    AccessTools.Property(typeof(ClutterSystem), "instance"),
                };
                foreach (MemberInfo member in required)
                {
                    if (member == null)
                        throw new MissingFieldException("a HeightmapBuilder / HMBuildData / Heightmap / ZoneSystem member is missing");
                }

                foreach (var patch in patches)
                    harmony.Patch(patch.Target, patch.Prefix, patch.Postfix);
                s_enabled = true;
            }
            catch (Exception ex)
            {
                s_enabled = false;
                Plugin.Log.LogWarning("[RiversAndLakes] shoreline terrain disabled (a terrain method changed): " + ex.Message);
            }
            // The split, preview-mesh and nature-follow patches are added only after the core
            // patches went in.
            if (s_enabled)
            {
                ApplySplits(harmony);
                ApplyPreviewMesh(harmony);
                ApplyNatureFollow(harmony);
            }
        }

        internal static ShoreWorld BuildCommitted(IReadOnlyList<PlanDocument> documents, Func<Guid, SurfaceLattice> latticeOf,
            float ocean, Func<float, float, float> hill, IReadOnlyList<LiquidContact> contacts, ShoreWorld previous,
            ICollection<Guid> pending, out Exception error)
        {
            error = null;
            try
            {
                // Any exception comes back through error with ShoreWorld.Empty, so the caller
                // always has a world to publish.
                return ShoreWorld.Build(documents, latticeOf, ocean, s_cache, hill, contacts, previous, pending);
            }
            catch (Exception ex)
            {
                error = ex;
                return ShoreWorld.Empty;
            }
        }

        internal static void PublishCommitted(ShoreWorld world, Exception error, PlanNetwork.RegistryChange change,
            double deriveMs = double.NaN, bool scopeOnly = false, ShoreWorld commitBefore = null,
            List<ReachBox> commitAreas = null, int stamp = 0)
        {
            long started = Stopwatch.GetTimestamp();
            // The outgoing world is captured before the swap and handed to OnPublished as Before.
            ShoreWorld before = Committed;
            if (error != null)
                Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve snapshot failed (terrain uncarved): {error}");
            foreach (PlanVolumes.ComponentFailure failure in world.Failures)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve failed for {failure.Plans.Count} plan(s) " +
                    "(" + string.Join(", ", failure.Plans.ConvertAll(id => id.ToString("N"))) + "): " + failure.Error?.Message);
            }
            // Pairs with the Volatile.Read in Committed, so worker validity checks and gate reads
            // see the new world whole.
            Volatile.Write(ref s_world, world);
            // The clear-state arrays belong to the previous world and are dropped with it.
            s_clearWorld = null;
            s_clearRaw = null;
            s_clearDelta = null;
            s_clearSplits = null;
            s_clearWater = null;
            OnCommittedForPreview(change);
            OnPublished(new Publication
            {
                Before = before,
                World = world,
                Change = change,
                ScopeOnly = scopeOnly,
                CommitBefore = commitBefore,
                CommitAreas = commitAreas,
                Stamp = stamp,
            }, deriveMs, started);
        }

        // Game thread: runs a bounded number of posted actions, then the live work.
        internal static void Tick()
        {
            int ran = 0;
            // At most 64 posted actions run per call, and the rest wait for later ticks; a
            // throwing action is logged and does not stop the others.
            while (ran < 64 && s_main.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] shoreline carve: " + ex.Message);
                }
                ran++;
            }
            // Live work runs after the posted actions, so it sees results finished in this tick.
            TickLive();
        }

        internal static void PostToMain(Action action)
        {
            s_main.Enqueue(action);
        }

        internal static void Shutdown()
        {
            CarveWorker.Stop();
        }

        static void WarnOnce(string context, Exception error)
        {
            lock (s_logged)
            {
                // Each context logs only its first failure; the lock is needed because worker jobs
                // call this, and the message is posted to the game thread.
                if (!s_logged.Add(context))
                    return;
            }
            PostToMain(() => Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve: {context} failed: {error}"));
        }

        // ---- Fold tiles ------------------------------------------------------------------
        static ShoreCarveField ComputeTile(ShoreWorld world, ShoreFoldEntry entry)
        {
            ShoreCarveField tile;
            try
            {
                // A null or throwing computation is replaced by an empty tile of the zone, so
                // Tiles gains an entry either way and gates waiting on it can pass.
                tile = world.Tile(entry) ?? throw new InvalidOperationException("no tile computed");
            }
            catch (Exception ex)
            {
                tile = ShoreWorld.EmptyTile(entry.Zone);
                WarnOnce("tile " + entry.Tile.ToString(), ex);
            }
            return Tiles.Add(entry.Tile, tile);
        }

        static ShoreCarveField TileInline(ShoreWorld world, ShoreFoldEntry entry)
        {
            if (Tiles.TryGet(entry.Tile, out ShoreCarveField tile))
                return tile;
            // Counts tiles that had to be computed on the calling thread because none was cached.
            Interlocked.Increment(ref s_inlineTiles);
            return ComputeTile(world, entry);
        }

        static ShoreCarveField CachedTile(ShoreFoldEntry entry)
        {
            // Never computes; null means the tile is not cached yet.
            return Tiles.TryGet(entry.Tile, out ShoreCarveField tile) ? tile : null;
        }

        static void QueueTile(ShoreWorld world, ShoreFoldEntry entry, CarveWorker.Priority priority, float order, double ttlSeconds = GateJobSeconds)
        {
            // The job is dropped once its world is no longer committed or the tile has appeared in
            // Tiles.
            CarveWorker.Enqueue(entry.Tile, priority, order, ttlSeconds,
                () => (object)world == (object)Committed && !Tiles.Contains(entry.Tile),
                () => ComputeTile(world, entry));
        }

        internal static ShoreCarveField ScatterTile(ShoreWorld world, ShoreFoldEntry entry, float order, double ttlSeconds)
        {
            if (Tiles.TryGet(entry.Tile, out ShoreCarveField tile))
                return tile;
            // Null means not ready yet; a tile already queued is not enqueued a second time, and
            // scatter jobs stay valid for the preview world as well as the committed one.
            if (CarveWorker.IsQueued(entry.Tile))
                return null;
            CarveWorker.Enqueue(entry.Tile, CarveWorker.Priority.Scatter, order, ttlSeconds,
                () => ((object)world == (object)Committed || (object)world == (object)Preview) && !Tiles.Contains(entry.Tile),
                () => ComputeTile(world, entry));
            return null;
        }

        internal static bool HasTile(ShoreFoldEntry entry)
        {
            return Tiles.Contains(entry.Tile);
        }

        // True when every fold tile of the zone is present; a missing one is enqueued.
        static bool GateTiles(ShoreWorld world, ShoreZone zone, Vector3 center, ref float order)
        {
            // The loop does not stop at the first miss: every missing tile is queued in one pass,
            // and the distance order is computed once, at the first miss (NaN marks it as not yet
            // computed).
            bool ready = true;
            IReadOnlyList<ShoreFoldEntry> folds = world.FoldList(zone);
            for (int i = 0; i < folds.Count; i++)
            {
                ShoreFoldEntry entry = folds[i];
                if (Tiles.Contains(entry.Tile))
                    continue;
                ready = false;
                if (float.IsNaN(order))
                    order = DistanceOrder(center);
                QueueTile(world, entry, CarveWorker.Priority.Gate, order, GateJobSeconds);
            }
            return ready;
        }

        // ---- Build gate ------------------------------------------------------------------
        static bool IsTerrainReadyPrefix(HeightmapBuilder __instance, Vector3 center, int width, float scale, bool distantLod, ref bool __result)
        {
            // The gate's time is measured as heightmap work even when it throws.
            long entered = HitchMonitor.Enter();
            try
            {
                return IsTerrainReadyPrefixWork(__instance, center, width, scale, distantLod, ref __result);
            }
            finally
            {
                HitchMonitor.Exit(HitchMonitor.Phase.Heightmap, entered);
            }
        }

        static bool IsTerrainReadyPrefixWork(HeightmapBuilder __instance, Vector3 center, int width, float scale, bool distantLod, ref bool __result)
        {
            // Returning true lets the game's own check run; the gate acts only on full-zone,
            // non-distant builds on the game thread.
            if (!s_enabled || distantLod || !IsZoneShaped(center, width, scale, out ShoreZone zone) ||
                Thread.CurrentThread.ManagedThreadId != s_mainThread)
                return true;
            try
            {
                s_builder = __instance;
                // Nothing is gated until the plan registry is synced and the plan surfaces are
                // current; before that the build goes ahead uncarved.
                bool ready = PlanNetwork.RegistrySynced && PlanSurfaces.Instance.Current;
                ShoreWorld world = Committed;
                // An unsettled zone is held and requested from PlanSurfaces until HeldTooLong
                // reports that its wait passed SettleHoldSeconds; then the build proceeds on what
                // is derived.
                if (ready && !world.IsSettled(zone))
                {
                    if (!HeldTooLong(zone))
                    {
                        PlanSurfaces.Instance.WantZone(zone);
                        s_unsettledHolds++;
                        ready = false;
                    }
                }
                else if (ready && s_heldSince.Count > 0)
                {
                    // A zone that has settled has its hold time dropped, so a later unsettled
                    // spell starts a fresh wait.
                    s_heldSince.Remove(zone);
                }

                if (ready)
                {
                    float order = float.NaN;
                    // Runs only when not held; it queues every missing tile of the zone at Gate
                    // priority.
                    ready = GateTiles(world, zone, center, ref order);
                }
                if (ready)
                {
                    if (s_heldSince.Count > 0)
                        s_heldSince.Remove(zone);
                    return true;
                }
                s_gateHolds++;
                // Setting the result to false and returning false skips the original, so the game
                // sees the terrain as not ready and polls the build again.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                WarnOnce("terrain gate", ex);
                // A failing gate lets the build go ahead rather than hold it.
                return true;
            }
        }

        static bool HeldTooLong(ShoreZone zone)
        {
            float now = Time.unscaledTime;
            // Above 4096 tracked zones the map is cleared wholesale, which restarts every zone's
            // wait.
            if (s_heldSince.Count > 4096)
                s_heldSince.Clear();
            if (!s_heldSince.TryGetValue(zone, out float since))
            {
                s_heldSince[zone] = now;
                return false;
            }
            // A zone first held at 10 s gives 69 − 10 = 59 < 60 at 69 s and is still held; at 70 s
            // it is built.
            if (now - since < SettleHoldSeconds)
                return false;
            if (!s_heldTooLongWarned)
            {
                s_heldTooLongWarned = true;
                Plugin.Log.LogWarning(string.Format("[RiversAndLakes] shoreline carve: zone {0} did not settle within {1:0} s ", zone, SettleHoldSeconds) +
                    "(lazy derivation); built on what is derived, rewritten once it settles");
            }
            return true;
        }

        // Squared horizontal distance to the nearest reference position (the server also
        // counts its peers'); 0 without a network.
        static float DistanceOrder(Vector3 center)
        {
            ZNet net = ZNet.instance;
            // Without a network every build gets order 0, so distance gives no priority.
            if (net == null)
                return 0f;
            float order = SquaredXZ(center, net.GetReferencePosition());
            // A server orders work by whichever of its own or any peer's reference position is
            // nearest.
            if (net.IsServer())
            {
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (peer != null)
                        order = Math.Min(order, SquaredXZ(center, peer.m_refPos));
                }
            }
            return order;
        }

        static float SquaredXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        static bool IsZoneShaped(Vector3 center, int width, float scale, out ShoreZone zone)
        {
            zone = ShoreZone.Of(center.x, center.z);
            // Only a 64-wide build at scale 1 centered exactly on zone.X × 64, zone.Z × 64 counts;
            // a center (128, 0, −64) with zone (2, −1) passes, and any offset from that center
            // fails.
            return width == 64 && scale == 1f && center.x == zone.X * 64f && center.z == zone.Z * 64f;
        }

        static bool IsZoneBuild(HeightmapBuilder.HMBuildData data, out ShoreZone zone)
        {
            zone = default(ShoreZone);
            // A zone build must also be non-distant and carry exactly 4225 base heights.
            return data != null && !data.m_distantLod && data.m_baseHeights != null &&
                data.m_baseHeights.Count == 4225 && IsZoneShaped(data.m_center, data.m_width, data.m_scale, out zone);
        }

        internal static BuildStamp StampOf(HeightmapBuilder.HMBuildData data)
        {
            // Builds without a registered stamp box give null; the box's stamp is read with
            // Volatile so a stamp stored by another thread is seen whole.
            if (data == null || !s_stamps.TryGetValue(data, out StampBox box))
                return null;
            return Volatile.Read(ref box.Stamp);
        }
    }
}
