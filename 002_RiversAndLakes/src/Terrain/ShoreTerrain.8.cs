/*
 * Folds the shoreline carve of plan bodies into the game's zone terrain through Harmony patches. A
 * zone build gets its raw base heights plus a per-zone delta and paint, which come from per-tile
 * carve fields that background CarveWorker jobs store in a shared tile cache. PublishCommitted
 * swaps in a new ShoreWorld snapshot with a volatile write, and every queued job checks that its
 * snapshot, generation or pass is still current before it runs. A BuildStamp attached to each
 * build records the raw terrain and the zone key it was folded at, so a stale zone is refolded
 * when the game picks it up, rewritten live after a publish, or rebuilt by the game. Worker
 * results come back through main-thread queues drained in Tick, which also keeps distant meshes in
 * step, moves or removes trees, rocks and plants on the server, notifies an external terrain mod,
 * and renders a client-only preview of staged plans without touching the committed build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    // Shoreline bank carve of the plan bodies, folded into the game's own zone builds.
    // The heavy part (sampling the plan and deriving the bank offsets) runs on a background
    // worker into immutable per-tile fields; writing the terrain itself stays on the game's
    // own thread.
    internal static partial class ShoreTerrain
    {
        /// <summary>
        /// Once s_authoring holds more than this many (map, body) folds, KeptCarve clears all of
        /// them before adding another, so the cache stays bounded.
        /// </summary>
        private const int AuthoringFoldBound = 512;
        /// <summary>
        /// Used only in Status, printed as the soft bound beside the tile cache's count.
        /// </summary>
        private const int TileSoftBound = 512;
        /// <summary>
        /// A zone build must be exactly this many vertex spacings wide at scale 1, or IsZoneShaped
        /// rejects it.
        /// </summary>
        private const int ZoneSize = 64;
        /// <summary>
        /// ZoneMetres (64 m) turns zone indices into world positions. HalfZone (32 m) turns a
        /// position measured from a map's centre into one measured from its corner. ZoneVertices ×
        /// ZoneVertices = 65 × 65 = 4225 = ZoneArea heights per zone.
        /// </summary>
        private const float ZoneMetres = 64f;
        private const float HalfZone = 32f;
        private const int ZoneVertices = 65;
        private const int ZoneArea = 4225;
        /// <summary>
        /// Tick runs at most this many posted actions per call, and anything left waits for the
        /// next frame.
        /// </summary>
        private const int MaxMainActionsPerFrame = 64;
        /// <summary>
        /// Default lifetime of the tile jobs that QueueTile queues, which covers the gate and
        /// BuildPostfix.
        /// </summary>
        private const double GateJobSeconds = 5d;
        /// <summary>
        /// Lifetime of a distant-ground job queued from Distant. Jobs queued from
        /// OnPublishedDistant pass 0 instead.
        /// </summary>
        private const double DistantJobSeconds = 10d;
        /// <summary>
        /// Soft cap on cached distant answers. TrimDistant cuts them back to three quarters of it
        /// (1152), and the per-zone ask times are dropped once they pass twice it (3072).
        /// </summary>
        private const int DistantSoftBound = 1536;
        /// <summary>
        /// StepDistant clears all in-progress distant work once more than this many zones hold
        /// partial state.
        /// </summary>
        private const int DistantWorkRetain = 256;
        /// <summary>
        /// TickDistant looks at loaded distant meshes at most every half second of unscaled time,
        /// and pokes at most MaxLodPokesPerTick of them.
        /// </summary>
        private const float DistantTickSeconds = 0.5f;
        /// <summary>
        /// A zone's distant answer is asked for again only after this many seconds have passed
        /// since the last ask.
        /// </summary>
        private const float DistantAskSeconds = 4f;
        private const int MaxLodPokesPerTick = 2;
        /// <summary>
        /// A removal mark starts at 1.2 m until its instance's colliders are known. SizeMark then
        /// uses the larger horizontal extent plus MarkMargin, clamped to 0.6–12 m. MarkBelow and
        /// MarkAbove widen its vertical span.
        /// </summary>
        private const float MarkRadiusDefault = 1.2f;
        private const float MarkRadiusMin = 0.6f;
        private const float MarkRadiusMax = 12f;
        private const float MarkMargin = 0.3f;
        private const float MarkBelow = 0.3f;
        private const float MarkAbove = 2f;
        /// <summary>
        /// ApplyRewrites stops after four rewrites that change the shown ground, or after six
        /// milliseconds in one frame, whichever comes first.
        /// </summary>
        private const int MaxRewritesPerFrame = 4;
        private const double RewriteFrameBudgetMs = 6d;
        /// <summary>
        /// Radius in metres around a map's position whose grass is reset after the shown ground
        /// there changes.
        /// </summary>
        private const float GrassResetRadius = 32f;
        /// <summary>
        /// Trigger passes run every 0.25 s and take at most 16 zones each. Prewarm passes run every
        /// second and queue tile jobs with a five-second lifetime.
        /// </summary>
        private const float VoxheimPassSeconds = 0.25f;
        private const int VoxheimZonesPerPass = 16;
        private const float PrewarmPassSeconds = 1f;
        private const double PrewarmJobSeconds = 5d;
        /// <summary>
        /// The nature pass starts two seconds after the last plan edit. Its edits and worker
        /// results are applied within the per-frame count and time limits.
        /// </summary>
        private const float NatureSettleSeconds = 2f;
        private const int MaxNatureEditsPerFrame = 64;
        private const double NatureFrameBudgetMs = 2d;
        /// <summary>
        /// Locations up to this many zones away on each axis (a 5 × 5 block) are searched for
        /// exterior radii that shield objects from nature edits.
        /// </summary>
        private const int LocationZoneReach = 2;
        /// <summary>
        /// RefreshRenders stops rebuilding meshes once this many milliseconds of a frame are spent.
        /// </summary>
        private const double RenderFrameBudgetMs = 4d;
        /// <summary>
        /// Picking window: reach = (shift + PickMargin) / max(|direction.y|, PickMinSlope), capped
        /// at PickMaxReach. A near-flat ray divides by 0.05, so the reach is never infinite.
        /// </summary>
        private const float PickMargin = 0.5f;
        private const float PickMinSlope = 0.05f;
        private const float PickMaxReach = 64f;
        /// <summary>
        /// Shown once in the log, the chat and the HUD by WarnIfGaveUp when the registry sync gives
        /// up.
        /// </summary>
        private const string GaveUpMessage = "[RiversAndLakes] No plan registry from the server: the terrain shows no shoreline carve, and terrain edits made now will be offset once it arrives.";

        /// <summary>
        /// s_authoringWorld is the snapshot the s_authoring folds belong to. s_authoringVersion
        /// counts finished folds so readers can tell when KeptCarve's answers changed.
        /// </summary>
        private static ShoreWorld s_authoringWorld;
        private static int s_authoringVersion;
        private static readonly Dictionary<(Heightmap, Guid), AuthoringFold> s_authoring = new();

        /// <summary>
        /// Core cache shared by every ShoreWorld.Build, for the committed snapshot and for the
        /// preview alike. Status reports its block, component and body counts.
        /// </summary>
        private static readonly ShoreCache s_cache = new(1024, 256, 512);

        /// <summary>
        /// Carve fields by tile, shared by all snapshots. A tile gets its field from a worker job,
        /// from an inline computation, or as an empty field when its computation fails.
        /// </summary>
        internal static readonly ShoreTileCache Tiles = new();

        /// <summary>
        /// The game's builder, captured on the main thread. RawBase uses it to build raw zones on
        /// worker threads, where it does not read HeightmapBuilder.instance.
        /// </summary>
        private static HeightmapBuilder s_builder;
        private static bool s_enabled;
        /// <summary>
        /// Per-thread flag, set only while RawBase runs Build, so that BuildPostfix leaves that
        /// build raw instead of folding it.
        /// </summary>
        [ThreadStatic] private static bool t_raw;
        /// <summary>
        /// One-zone ground cache for InPlanWater: the world and zone it was built for, plus that
        /// zone's raw heights, delta and water. PublishCommitted drops the arrays.
        /// </summary>
        private static ShoreWorld s_clearWorld;
        private static ShoreZone s_clearZone;
        private static float[] s_clearRaw;
        private static float[] s_clearDelta;
        private static float[] s_clearWater;
        /// <summary>
        /// Counters shown by Status. The ones changed from builder or worker threads go through
        /// Interlocked.
        /// </summary>
        private static int s_folded;
        private static int s_unfolded;
        private static int s_refolded;
        private static int s_inlineTiles;
        private static int s_gateHolds;
        /// <summary>
        /// The generator and its height sampler kept in one tuple, so a single volatile read gets a
        /// pair that belongs together.
        /// </summary>
        private static Tuple<WorldGenerator, Func<float, float, float>> s_hill;
        /// <summary>
        /// Build stamp per build-data object. The weak table lets an entry go away with its build
        /// data, and the box lets the stamp be replaced with a volatile write.
        /// </summary>
        private static readonly ConditionalWeakTable<HeightmapBuilder.HMBuildData, StampBox> s_stamps = new();
        /// <summary>
        /// The stamp each heightmap actually generated from, recorded in GeneratePostfix. It can
        /// lag behind the build's own stamp until the map generates again.
        /// </summary>
        private static readonly ConditionalWeakTable<Heightmap, StampBox> s_applied = new();
        /// <summary>
        /// Work posted from other threads, run on the main thread by Tick.
        /// </summary>
        private static readonly ConcurrentQueue<Action> s_main = new();
        /// <summary>
        /// Contexts already warned about. WarnOnce locks it because worker threads call it too.
        /// </summary>
        private static readonly HashSet<string> s_logged = new();
        /// <summary>
        /// Starts as ShoreWorld.Empty so Committed is never null before the first publish.
        /// </summary>
        private static ShoreWorld s_world = ShoreWorld.Empty;
        /// <summary>
        /// Main thread id, -1 until Apply records it. Every main-thread-only path compares the
        /// current thread against it.
        /// </summary>
        private static int s_mainThread = -1;

        /// <summary>
        /// Raised on the main thread after each authoring fold finishes, so a caller can compare it
        /// to know that KeptCarve answers may have changed.
        /// </summary>
        internal static int AuthoringVersion => s_authoringVersion;

        /// <summary>
        /// Applied carve of a map with the given body's own share taken out. It returns the applied
        /// delta unchanged when no body is named or the body does not carve this zone. It returns
        /// null when there is no delta, no raw terrain, or a fold is still running. Results are
        /// cached per (map, body) and reused only while the map's applied stamp is the one they
        /// were folded from; a new fold is queued on the worker, and AuthoringVersion rises once it
        /// ends.
        /// </summary>
        internal static float[] KeptCarve(Heightmap map, Guid body)
        {
            var stamp = AppliedStamp(map);
            var applied = stamp?.Delta;
            // Guid.Empty names no body, so nothing is taken out.
            if (applied == null || body == Guid.Empty) return applied;
            var world = Committed;
            // Folds made for an older snapshot no longer apply, so the whole cache is cleared. The
            // size check keeps the cache bounded.
            if (!ReferenceEquals(world, s_authoringWorld) || s_authoring.Count > AuthoringFoldBound)
            {
                s_authoring.Clear();
                s_authoringWorld = world;
            }
            // A zone map's transform sits at the zone centre, so this names the zone the map
            // covers.
            var centre = map.transform.position;
            var zone = ShoreZone.Of(centre.x, centre.z);
            if (!CarvesIn(world, zone, body)) return applied;
            // Without the raw terrain, the other bodies' carve cannot be folded again.
            if (stamp.Raw == null) return null;
            var key = (map, body);
            // Done is read volatile to pair with the write in RunAuthoringFold, so a true Done
            // means Kept is visible. A finished fold that failed answers null.
            if (s_authoring.TryGetValue(key, out var fold) && ReferenceEquals(fold.Applied, stamp))
                return Volatile.Read(ref fold.Done) ? fold.Kept : null;
            // A new stamp replaces the old record, so a fold made for older terrain is never
            // returned for the new one.
            s_authoring[key] = fold = new AuthoringFold { Applied = stamp };
            QueueAuthoringFold(fold, world, zone, body, DistanceOrder(centre));
            return null;
        }

        /// <summary>
        /// True when some carving entry in the zone's fold list belongs to this plan. Entries that
        /// only paint do not count.
        /// </summary>
        private static bool CarvesIn(ShoreWorld world, ShoreZone zone, Guid body)
        {
            var fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
                if (fold[i].Body.Carves && fold[i].Body.Body.PlanId == body) return true;
            return false;
        }

        /// <summary>
        /// Authoring folds share the overlay priority and are ordered by the given distance. The
        /// check drops a fold once its snapshot is no longer committed.
        /// </summary>
        private static void QueueAuthoringFold(AuthoringFold fold,
            ShoreWorld world, ShoreZone zone, Guid body, float order)
            => CarveWorker.Enqueue(fold, CarveWorker.Priority.Overlay, order, 0d,
                () => ReferenceEquals(world, Committed),
                () => RunAuthoringFold(fold, world, zone, body, order));

        /// <summary>
        /// Worker side of an authoring fold, written as a job that re-queues itself. Each run
        /// computes at most one missing tile and queues itself again; only when every tile is
        /// cached does it carve the zone.
        /// </summary>
        private static void RunAuthoringFold(AuthoringFold fold,
            ShoreWorld world, ShoreZone zone, Guid body, float order)
        {
            try
            {
                // One tile per run keeps each worker run short; the next run takes the next
                // missing tile.
                if (ComputeMissingTile(world, zone)) { QueueAuthoringFold(fold, world, zone, body, order); return; }
                // The body's own tiles are withheld, so the fold keeps only what the other bodies carve.
                var empty = ShoreWorld.EmptyTile(zone);
                // The body's entries get the empty tile, so CarveZone sees the body as carving
                // nothing here. CachedTile gives null for any other tile not yet cached, and
                // CarveZone's null result then sends the fold around again.
                var kept = world.CarveZone(zone, fold.Applied.Raw,
                    entry => entry.Body.Body.PlanId == body ? empty : CachedTile(entry), Hill);
                if (kept == null) { QueueAuthoringFold(fold, world, zone, body, order); return; }
                fold.Kept = kept;
            }
            catch (Exception e) { WarnOnce("authoring ground fold", e); }
            // Done is set even after an exception, with Kept left null, so KeptCarve stops
            // re-queuing and answers null for this stamp.
            Volatile.Write(ref fold.Done, true);
            // The version is raised on the main thread, where readers poll it.
            PostToMain(() => s_authoringVersion++);
        }

        // Surface offset a plan body contributes at a point: the applied carve less what the
        // other bodies keep there.
        internal static float AuthoringOffsetAt(Heightmap map, Vector3 point, Guid body)
        {
            // A map without a full applied delta has no carve to take off, so the body contributes
            // nothing.
            var applied = AppliedDeltas(map);
            if (applied == null || applied.Length < ZoneArea) return 0f;
            var centre = map.transform.position;
            // u and v are measured from the zone's corner: a point 10 m west of the map centre
            // gives u = 22.
            float u = point.x - centre.x + HalfZone;
            float v = point.z - centre.z + HalfZone;
            float keptHere = KeptAt(map, u, v, body);
            // TriangleHeight interpolates inside the mesh triangle. The result is the applied
            // carve minus what the other bodies alone would carve at that point.
            return ShoreTiles.TriangleHeight(applied, u, v) - keptHere;
        }

        private static float KeptAt(Heightmap map, float u, float v, Guid body)
        {
            // A null from KeptCarve (fold pending, or no delta) counts as no kept carve.
            var kept = KeptCarve(map, body);
            return kept != null && kept.Length >= ZoneArea
                ? ShoreTiles.TriangleHeight(kept, u, v) : 0f;
        }

        // Returns false when the zone has no usable Heightmap object.
        internal static bool AuthoringHeight(Vector3 point, Guid body, out float height)
        {
            // The result is the shown height with the applied delta taken off and the other
            // bodies' kept carve put back. That is the ground as if only this body were left
            // uncarved.
            var map = Heightmap.FindHeightmap(point);
            if (map != null && NaturalWorldHeight(map, point, AppliedDeltas(map), out height,
                KeptCarve(map, body))) return true;
            height = 0f;
            return false;
        }

        // Lock-free reads of the published snapshot, on any thread.
        internal static ShoreWorld Committed => Volatile.Read(ref s_world);
        /// <summary>
        /// False until Apply has found every member it needs and has patched them.
        /// </summary>
        internal static bool Enabled => s_enabled;

        /// <summary>
        /// Must run on the main thread, because it records that thread's id for every later thread
        /// check. All target methods are looked up and the members the fold path reads are probed
        /// first, so a missing one turns the feature off before any patch goes in. The preview mesh
        /// and nature-follow patches come afterwards, only on success, and each can fail on its
        /// own.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            s_mainThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                (MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix)[] patches =
                {
                    (AccessTools.Method(typeof(HeightmapBuilder), nameof(HeightmapBuilder.IsTerrainReady)),
                        new HarmonyMethod(typeof(ShoreTerrain), nameof(IsTerrainReadyPrefix)), null),
                    (AccessTools.Method(typeof(HeightmapBuilder), nameof(HeightmapBuilder.Build)),
                        null, new HarmonyMethod(typeof(ShoreTerrain), nameof(BuildPostfix))),
                    (AccessTools.Method(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrain)),
                        null, new HarmonyMethod(typeof(ShoreTerrain), nameof(RequestTerrainPostfix))),
                    // Most zones load by receiving their stored terrain, which never goes
                    // through HeightmapBuilder.Build.
                    (AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Generate)),
                        null, new HarmonyMethod(typeof(ShoreTerrain), nameof(GeneratePostfix))),
                    (AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.InsideClearArea)),
                        null, new HarmonyMethod(typeof(ShoreTerrain), nameof(InsideClearAreaPostfix))),
                    (AccessTools.Method(typeof(ZoneSystem), "SpawnZone"),
                        new HarmonyMethod(typeof(ShoreTerrain), nameof(SpawnZonePrefix)),
                        new HarmonyMethod(typeof(ShoreTerrain), nameof(SpawnZonePostfix))),
                };
                // A null target means the game no longer has that method, so nothing is patched.
                if (patches.Any(p => p.target == null))
                    throw new MissingMethodException("a HeightmapBuilder / Heightmap / ZoneSystem method is missing");
                foreach (var member in new MemberInfo[]
                {
                    // Everything the fold path touches, probed together so a game change that
                    // removes one of them retires the feature instead of breaking generation.
                    AccessTools.Field(typeof(HeightmapBuilder), nameof(HeightmapBuilder.m_builder)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_center)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_width)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_scale)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_distantLod)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_baseHeights)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_baseMask)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_buildData)),
                    AccessTools.Property(typeof(Heightmap), nameof(Heightmap.IsDistantLod)),
                    AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneGenerated)),
                    AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Poke)),
                    AccessTools.Method(typeof(ClutterSystem), nameof(ClutterSystem.ResetGrass)),
                    AccessTools.Property(typeof(ClutterSystem), nameof(ClutterSystem.instance)),
                })
                    if (member == null) throw new MissingFieldException("a HeightmapBuilder / HMBuildData / Heightmap / ZoneSystem member is missing");
                foreach (var (target, prefix, postfix) in patches)
                    harmony.Patch(target, prefix, postfix);
                // Set only after every patch has gone in.
                s_enabled = true;
            }
            catch (Exception e)
            {
                s_enabled = false; // the game behaves exactly as without this feature
                Plugin.Log.LogWarning("[RiversAndLakes] shoreline terrain disabled (a terrain method changed): " + e.Message);
            }
            // These two extras can switch themselves off without affecting the carve.
            if (s_enabled)
            {
                ApplyPreviewMesh(harmony);
                ApplyNatureFollow(harmony);
            }
        }

        // Fold the live registry into a new snapshot (main thread).
        internal static void PublishCommitted(double deriveMs = double.NaN)
        {
            // Builds the committed snapshot from a copy of the registry's documents and publishes
            // it with a volatile write. A failing plan group is logged while the rest still carve.
            // If the whole build fails, ShoreWorld.Empty is published and the terrain stays
            // uncarved. Afterwards the preview and the live hooks react, given both the old and
            // the new snapshot.
            var start = Stopwatch.GetTimestamp();
            var before = Committed;
            ShoreWorld world;
            try
            {
                world = ShoreWorld.Build(new List<PlanDocument>(PlanNetwork.Registry.Documents),
                    PlanSurfaces.Instance.LatticeOf, PlanSurfaces.OceanLevel, s_cache, Hill);
                foreach (var f in world.Failures)
                    Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve failed for {f.Plans.Count} plan(s) " +
                        $"({string.Join(", ", f.Plans.ConvertAll(id => id.ToString("N")))}): {f.Error?.Message}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve snapshot failed (terrain uncarved): {e}");
                world = ShoreWorld.Empty;
            }
            // From here on, queued jobs holding the previous snapshot fail their ReferenceEquals
            // check and are dropped.
            Volatile.Write(ref s_world, world);
            // The InPlanWater ground was built for the old snapshot, and dropping it frees its
            // arrays.
            s_clearWorld = null;
            s_clearRaw = null;
            s_clearDelta = null;
            s_clearWater = null;
            OnCommittedForPreview();
            // Both snapshots are passed so that changed zones can be found by comparing them.
            OnPublished(before, world, deriveMs, start);
        }

        /// <summary>
        /// Called each frame on the main thread. It runs up to 64 posted actions, logging any that
        /// throws without stopping the rest, then runs the live tick.
        /// </summary>
        internal static void Tick()
        {
            for (int i = 0; i < MaxMainActionsPerFrame && s_main.TryDequeue(out var work); i++)
            {
                try { work(); }
                catch (Exception e) { Plugin.Log.LogWarning("[RiversAndLakes] shoreline carve: " + e.Message); }
            }
            TickLive();
        }

        /// <summary>
        /// Can be called from any thread; the action runs in a later Tick.
        /// </summary>
        internal static void PostToMain(Action action) => s_main.Enqueue(action);

        /// <summary>
        /// Stops the background worker.
        /// </summary>
        internal static void Shutdown() => CarveWorker.Stop();

        /// <summary>
        /// Logs each context at most once per session. Contexts that include a tile or zone
        /// therefore give one warning per tile or zone. The log call itself is posted to the main
        /// thread.
        /// </summary>
        private static void WarnOnce(string context, Exception error)
        {
            lock (s_logged) if (!s_logged.Add(context)) return;
            PostToMain(() => Plugin.Log.LogWarning($"[RiversAndLakes] shoreline carve: {context} failed: {error}"));
        }

        /// <summary>
        /// A failed or null computation is replaced by an empty field for the zone. The tile then
        /// counts as cached, and folds go on without its carve instead of retrying forever. The
        /// field returned is whatever Tiles.Add returns.
        /// </summary>
        private static ShoreCarveField ComputeTile(ShoreWorld world, ShoreFoldEntry entry)
        {
            ShoreCarveField field;
            try { field = world.Tile(entry) ?? throw new InvalidOperationException("no tile computed"); }
            catch (Exception e) { field = ShoreWorld.EmptyTile(entry.Zone); WarnOnce($"tile {entry.Tile}", e); }
            return Tiles.Add(entry.Tile, field);
        }

        /// <summary>
        /// Computes the tile on the calling thread when it is not cached yet. Status counts these
        /// inline computations.
        /// </summary>
        private static ShoreCarveField TileInline(ShoreWorld world, ShoreFoldEntry entry)
        {
            if (Tiles.TryGet(entry.Tile, out var field)) return field;
            Interlocked.Increment(ref s_inlineTiles);
            return ComputeTile(world, entry);
        }

        private static ShoreCarveField CachedTile(ShoreFoldEntry entry)
            => Tiles.TryGet(entry.Tile, out var field) ? field : null;

        /// <summary>
        /// The check runs just before the job, so a tile cached in the meantime, or one whose
        /// snapshot is no longer committed, is skipped.
        /// </summary>
        private static void QueueTile(ShoreWorld world, ShoreFoldEntry entry,
            CarveWorker.Priority priority, float order, double ttlSeconds = GateJobSeconds)
            => CarveWorker.Enqueue(entry.Tile, priority, order, ttlSeconds,
                () => ReferenceEquals(world, Committed) && !Tiles.Contains(entry.Tile),
                () => ComputeTile(world, entry));

        /// <summary>
        /// Tile lookup that never waits: it returns the cached field, or null while a
        /// scatter-priority job is queued or already waiting. That job stays valid while its
        /// snapshot is either the committed one or the preview.
        /// </summary>
        internal static ShoreCarveField ScatterTile(ShoreWorld world, ShoreFoldEntry entry,
            float order, double ttlSeconds)
        {
            if (Tiles.TryGet(entry.Tile, out var field)) return field;
            if (CarveWorker.IsQueued(entry.Tile)) return null;
            CarveWorker.Enqueue(entry.Tile, CarveWorker.Priority.Scatter, order, ttlSeconds,
                () => (ReferenceEquals(world, Committed) || ReferenceEquals(world, Preview))
                    && !Tiles.Contains(entry.Tile),
                () => ComputeTile(world, entry));
            return null;
        }

        internal static bool HasTile(ShoreFoldEntry entry) => Tiles.Contains(entry.Tile);

        /// <summary>
        /// Queues every uncached tile of the zone's fold at gate priority, and returns true only
        /// when none was missing. The distance order is computed once, at the first missing tile;
        /// NaN marks "not computed yet".
        /// </summary>
        private static bool GateTiles(ShoreWorld world, ShoreZone zone, Vector3 center, ref float order)
        {
            bool all = true;
            var fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
            {
                var entry = fold[i];
                if (Tiles.Contains(entry.Tile)) continue;
                all = false;
                if (float.IsNaN(order)) order = DistanceOrder(center);
                QueueTile(world, entry, CarveWorker.Priority.Gate, order);
            }
            return all;
        }

        /// <summary>
        /// Holds the game's build of a zone until the plan registry has synced and every tile the
        /// zone folds is cached, so the build can fold fully. Only main-thread calls for
        /// non-distant, zone-shaped builds are gated. Returning false with __result false skips the
        /// game's own check and reports "not ready". An exception lets the game go on.
        /// </summary>
        private static bool IsTerrainReadyPrefix(HeightmapBuilder __instance, Vector3 center,
            int width, float scale, bool distantLod, ref bool __result)
        {
            if (!s_enabled | distantLod || !IsZoneShaped(center, width, scale, out var zone)
                || Thread.CurrentThread.ManagedThreadId != s_mainThread) return true;
            try
            {
                // Captured here, on the main thread, for use by RawBase on worker threads.
                s_builder = __instance;
                // Until the registry has synced, every zone build is held.
                bool proceed = PlanNetwork.RegistrySynced;
                if (proceed)
                {
                    float order = float.NaN;
                    proceed = GateTiles(Committed, zone, center, ref order);
                }
                if (proceed) return true;
                s_gateHolds++;
                __result = false;
                return false; // not ready; the game asks again later
            }
            catch (Exception e) { WarnOnce("terrain gate", e); return true; }
        }

        // Squared distance from a point to the nearest player reference position.
        private static float DistanceOrder(Vector3 center)
        {
            // Without a network instance, every job gets order 0.
            var zNet = ZNet.instance;
            if (zNet == null) return 0f;
            // Squared horizontal distance to the local reference position; on a server each peer's
            // reference position counts too, and the nearest wins. A zone 30 m east and 40 m north
            // of the nearest one gets 2500.
            float best = SquaredXZ(center, zNet.GetReferencePosition());
            if (zNet.IsServer())
            {
                foreach (ZNetPeer peer in zNet.GetPeers())
                    if (peer != null) best = Math.Min(best, SquaredXZ(center, peer.m_refPos));
            }
            return best;
        }

        private static float SquaredXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// A build is zone-shaped when it is 64 wide at scale 1 and its centre lies exactly on zone
        /// index × 64 on both axes. A build centred even 1 m off is not treated as a zone.
        /// </summary>
        private static bool IsZoneShaped(Vector3 center, int width, float scale, out ShoreZone zone)
        {
            zone = ShoreZone.Of(center.x, center.z);
            return width == ZoneSize && scale == 1f
                && center.x == zone.X * ZoneMetres && center.z == zone.Z * ZoneMetres;
        }

        /// <summary>
        /// Adds the checks the fold path relies on: not a distant LOD build, and exactly 4225 base
        /// heights.
        /// </summary>
        private static bool IsZoneBuild(HeightmapBuilder.HMBuildData data, out ShoreZone zone)
        {
            zone = default;
            return data != null && !data.m_distantLod && data.m_baseHeights != null
                && data.m_baseHeights.Count == ZoneArea
                && IsZoneShaped(data.m_center, data.m_width, data.m_scale, out zone);
        }

        // The terrain a zone has been folded from, and the shoreline it was folded at.
        internal static BuildStamp StampOf(HeightmapBuilder.HMBuildData data)
            => data != null && s_stamps.TryGetValue(data, out var box) ? Volatile.Read(ref box.Stamp) : null;

        /// <summary>
        /// GetOrCreateValue makes the box on first use; later writes only swap the stamp inside it.
        /// </summary>
        private static void SetStamp(HeightmapBuilder.HMBuildData data, BuildStamp stamp)
            => Volatile.Write(ref s_stamps.GetOrCreateValue(data).Stamp, stamp);

        /// <summary>
        /// Folds a zone's raw heights and mask against a snapshot. Zone key 0 (no body reaches the
        /// zone) gives a folded stamp with no delta. With cachedOnly set, only cached tiles are
        /// read; otherwise missing tiles are computed inline. Paint is folded only when a raw mask
        /// is given. A null carve or a failed paint gives an unfolded stamp, whose Holds is always
        /// false.
        /// </summary>
        private static BuildStamp Fold(ShoreWorld world, ShoreZone zone, float[] raw, Color[] rawMask, bool cachedOnly)
        {
            var key = world.ZoneKey(zone);
            if (key == 0) return new BuildStamp(raw, rawMask, true, 0, null, null);
            // The cached-only source makes CarveZone return null instead of computing tiles on
            // this thread.
            Func<ShoreFoldEntry, ShoreCarveField> source = cachedOnly
                ? new Func<ShoreFoldEntry, ShoreCarveField>(CachedTile)
                : entry => TileInline(world, entry);
            var delta = world.CarveZone(zone, raw, source, Hill);
            // A failed carve or paint leaves the zone at its raw terrain, unfolded.
            float[] paint = null;
            if (delta == null || rawMask != null && !world.PaintZone(zone, source, ref paint))
                return new BuildStamp(raw, rawMask, false, key, null, null);
            return new BuildStamp(raw, rawMask, true, key, delta, paint);
        }

        // A zone is the game's own raw heights plus its delta, copied into the build's
        // height array ...
        private static void Write(HeightmapBuilder.HMBuildData data, BuildStamp stamp)
        {
            // Every base height is overwritten from the saved raw heights, so a second Write with
            // the same stamp gives the same heights.
            var heights = data.m_baseHeights;
            var raw = stamp.Raw;
            var applied = stamp.Delta;
            for (int i = 0; i < ZoneArea; i++)
                heights[i] = applied == null ? raw[i] : raw[i] + applied[i];
            WriteMask(data.m_baseMask, stamp.RawMask, stamp.Paint);
        }

        // ... and the paint mask: the raw material mask with the carve's paint raised into
        // its red channel.
        private static void WriteMask(Color[] mask, Color[] raw, float[] paint)
        {
            // Both masks must have exactly 4225 entries; otherwise the mask is left as it is.
            if (raw == null || mask == null || mask.Length != ZoneArea || raw.Length != ZoneArea)
                return;
            for (int i = 0; i < ZoneArea; i++)
            {
                var c = raw[i];
                // Paint can only raise red: raw red 0.2 with paint 0.7 becomes 0.7, while paint
                // 0.1 leaves 0.2.
                if (paint != null && paint[i] > c.r) c.r = paint[i];
                mask[i] = c;
            }
        }

        /// <summary>
        /// A clone, so a later Write can overwrite the build's mask without changing the saved raw
        /// mask.
        /// </summary>
        private static Color[] CopyMask(HeightmapBuilder.HMBuildData data)
        {
            var mask = data.m_baseMask;
            return mask != null && mask.Length == ZoneArea ? (Color[])mask.Clone() : null;
        }

        /// <summary>
        /// Folds each zone build the game makes. The raw heights are copied first, because the fold
        /// must start from the build's own unaltered base. On the builder thread only cached tiles
        /// are used. A zone that cannot fold there keeps its raw terrain, is stamped unfolded, and
        /// has its missing tiles queued so they are cached when it is refolded.
        /// </summary>
        private static void BuildPostfix(HeightmapBuilder __instance, HeightmapBuilder.HMBuildData data)
        {
            // RawBase's own builds stay raw.
            if (t_raw || !s_enabled || !IsZoneBuild(data, out var zone)) return;
            try
            {
                var raw = new float[ZoneArea];
                data.m_baseHeights.CopyTo(raw, 0); // exactly this build's computed base heights
                var world = Committed;
                // m_builder is the builder's thread. Callers on any other thread may compute tiles
                // inline.
                bool onBuilder = Thread.CurrentThread == __instance.m_builder;
                var stamp = Fold(world, zone, raw, CopyMask(data), onBuilder);
                // A key-0 fold with no delta and no paint leaves the build untouched.
                if (stamp.Delta != null || stamp.Paint != null) Write(data, stamp);
                // The build is stamped even when unfolded, which keeps its raw heights for
                // RequestTerrainPostfix.
                SetStamp(data, stamp);
                if (stamp.Folded) Interlocked.Increment(ref s_folded);
                else
                {
                    Interlocked.Increment(ref s_unfolded);
                    var fold = world.FoldList(zone);
                    for (int i = 0; i < fold.Count; i++)
                        if (!Tiles.Contains(fold[i].Tile)) QueueTile(world, fold[i], CarveWorker.Priority.Gate, 0f);
                }
            }
            catch (Exception e) { WarnOnce("terrain build", e); }
        }

        // The builder's returned data is the ground in effect, so one that kept an older
        // shoreline is brought to the current one right there.
        private static void RequestTerrainPostfix(HeightmapBuilder.HMBuildData __result)
        {
            // Runs when the game hands a build back on the main thread. A build whose stamp
            // already holds the zone's current key passes as it is. Any other build is refolded
            // here, inline, from the stamp's saved raw terrain (or from its current heights when
            // it has no stamp), then restamped.
            if (!s_enabled || !IsZoneBuild(__result, out var zone)
                || Thread.CurrentThread.ManagedThreadId != s_mainThread) return;
            float[] raw = null;
            Color[] rawMask = null;
            try
            {
                var applied = StampOf(__result);
                // Holds is false for unfolded stamps, so those are always refolded here.
                if (applied != null && applied.Holds(Committed.ZoneKey(zone))) return;
                raw = applied?.Raw;
                rawMask = applied?.RawMask;
                // A build with no stamp has not been folded, so its base heights are taken as raw.
                if (raw == null)
                {
                    raw = new float[ZoneArea];
                    __result.m_baseHeights.CopyTo(raw, 0);
                    rawMask = CopyMask(__result);
                }
                // Not cached-only: missing tiles are computed on the main thread so the returned
                // ground is current.
                var stamp = Fold(Committed, zone, raw, rawMask, false);
                Write(__result, stamp);
                SetStamp(__result, stamp);
                Interlocked.Increment(ref s_refolded);
            }
            catch (Exception e)
            {
                WarnOnce("terrain pickup", e);
                // The raw terrain goes in instead, unfolded, so the next request re-folds it.
                if (raw != null)
                {
                    try
                    {
                        // Key 0 and unfolded, so Holds stays false and the next request tries
                        // again.
                        var stamp = new BuildStamp(raw, rawMask, false, 0, null, null);
                        Write(__result, stamp);
                        SetStamp(__result, stamp);
                    }
                    catch (Exception) { }
                }
            }
        }

        private static void GeneratePostfix(Heightmap __instance, bool __result)
        {
            // t_previewGenerate is set only while WritePreviewMesh runs Generate.
            if (t_previewGenerate) return; // the overlay's own Generate must not double its edit
            if (!__result || !s_enabled || __instance == null) return;
            // Distant LOD meshes get the folded far ground instead of a stamp.
            if (__instance.IsDistantLod)
            {
                try { FoldDistantLod(__instance); }
                catch (Exception e) { WarnOnce("distant terrain", e); }
                return;
            }
            try
            {
                var data = __instance.m_buildData;
                // The map now shows this build, so the build's stamp becomes the map's applied
                // record.
                if (IsZoneBuild(data, out _))
                    SetApplied(__instance, StampOf(data));
            }
            catch (Exception e) { WarnOnce("applied record", e); }
        }

        internal static BuildStamp AppliedStamp(Heightmap map)
            => map != null && s_applied.TryGetValue(map, out var box) ? Volatile.Read(ref box.Stamp) : null;

        private static void SetApplied(Heightmap map, BuildStamp stamp)
            => Volatile.Write(ref s_applied.GetOrCreateValue(map).Stamp, stamp);

        /// <summary>
        /// Indices out of range, and maps with no applied delta, give 0.
        /// </summary>
        internal static float AppliedDelta(Heightmap map, int k)
        {
            var applied = AppliedStamp(map)?.Delta;
            return applied == null || k < 0 || k >= applied.Length ? 0f : applied[k];
        }

        // The base-height sampler with no heightmap, cached per world generator.
        internal static Func<float, float, float> Hill
        {
            // Returns null until a world generator exists. A new generator instance replaces the
            // cached sampler.
            get
            {
                var generator = WorldGenerator.instance;
                if (generator == null) return null;
                var hill = Volatile.Read(ref s_hill);
                if (hill == null || !ReferenceEquals(hill.Item1, generator))
                    Volatile.Write(ref s_hill, hill = Tuple.Create(generator,
                        new Func<float, float, float>((x, z) => BaseHeight(generator, x, z))));
                return hill.Item2;
            }
        }

        /// <summary>
        /// Blends biome heights across a zone. It samples the biome at the four corners of the 64 m
        /// zone around (x, z). When all four agree, one biome height is used; otherwise the four
        /// heights are blended by smoothed fractions across the zone. z0 and z2 hold the corner x
        /// coordinates, and z1 and z3 the corner z coordinates.
        /// </summary>
        private static float BaseHeight(WorldGenerator generator, float x, float z)
        {
            var z0Cell = ShoreZone.Of(x, z);
            float z0 = z0Cell.MinX;
            float z1 = z0Cell.MinZ;
            float z2 = (float)(z0 + 64d);
            float z3 = (float)(z1 + 64d);
            var biome = generator.GetBiome(z0, z1, 0.02f, false);
            var biome2 = generator.GetBiome(z2, z1, 0.02f, false);
            var biome3 = generator.GetBiome(z0, z3, 0.02f, false);
            var biome4 = generator.GetBiome(z2, z3, 0.02f, false);
            Color mask;
            if (biome3 == biome && biome2 == biome && biome4 == biome)
                return generator.GetBiomeHeight(biome, x, z, out mask, false, true);
            // A point 16 m east of the zone's corner gives the fraction 16 / 64 = 0.25 before
            // smoothing.
            float x2 = DUtils.SmoothStep(0.0f, 1f, (float)((x - z0) / 64d));
            float t = DUtils.SmoothStep(0.0f, 1f, (float)((z - z1) / 64d));
            float a = generator.GetBiomeHeight(biome, x, z, out mask, false, true);
            float b = generator.GetBiomeHeight(biome2, x, z, out mask, false, true);
            float c = generator.GetBiomeHeight(biome3, x, z, out mask, false, true);
            float d = generator.GetBiomeHeight(biome4, x, z, out mask, false, true);
            // Blends first along x for the near and far rows, then between the two rows along z.
            return DUtils.Lerp(DUtils.Lerp(a, b, x2), DUtils.Lerp(c, d, x2), t);
        }

        // A zone's raw (unfolded) base terrain, built afresh by the game's own builder.
        // The returned array is caller-owned.
        internal static float[] RawBase(ShoreZone zone)
        {
            // On a worker thread only the builder captured earlier can be used; without it, or
            // without a generator, the result is null.
            var builder = s_builder ?? (Thread.CurrentThread.ManagedThreadId == s_mainThread
                ? HeightmapBuilder.instance : null);
            var generator = WorldGenerator.instance;
            if (builder == null || generator == null) return null;
            var data = new HeightmapBuilder.HMBuildData(
                ZoneSystem.GetZonePos(new Vector2s(zone.X, zone.Z)),
                ZoneSize, 1f, false, generator);
            // t_raw keeps BuildPostfix off this build, and the finally clears it even if Build
            // throws.
            t_raw = true;
            try { builder.Build(data); }
            finally { t_raw = false; }
            var raw = new float[ZoneArea];
            // Returns a copy, so the caller owns it.
            data.m_baseHeights.CopyTo(raw, 0);
            return raw;
        }

        // The loaded, shaped heightmap object a zone's coordinates name, if any.
        internal static Heightmap ZoneMap(ShoreZone zone)
        {
            // Scans all heightmaps and matches only non-distant, 64-wide, scale-1 maps centred on
            // the zone.
            float cx = zone.X * ZoneMetres, cz = zone.Z * ZoneMetres;
            foreach (var map in Heightmap.GetAllHeightmaps())
                if (map != null && !map.IsDistantLod && map.m_width == ZoneSize
                    && map.m_scale == 1f)
                {
                    var p = map.transform.position;
                    if (p.x == cx && p.z == cz) return map;
                }
            return null;
        }

        // Is this world point under the committed world's plan water? The answer comes from
        // a small cached ground for the zone the point falls in.
        internal static bool InPlanWater(float x, float z)
        {
            // Only zones with a non-zero key have plan water. The cached ground is rebuilt
            // whenever the world or zone differs from the last call, so repeated calls in one zone
            // reuse it.
            var world = Committed;
            var zone = ShoreZone.Of(x, z);
            var key = world.ZoneKey(zone);
            if (key == 0) return false;
            if (!ReferenceEquals(s_clearWorld, world) || !s_clearZone.Equals(zone))
                CommittedGround(world, zone, key);
            return s_clearWater != null && s_clearRaw != null
                && ShoreTiles.UnderPlanWater(zone, x, z, s_clearRaw, s_clearDelta, s_clearWater);
        }

        /// <summary>
        /// Builds the InPlanWater ground. Raw heights come from the loaded map's stamp or from a
        /// fresh RawBase. The delta comes from that stamp when it holds the key, and is otherwise
        /// carved inline. The water comes from WaterZone. The result is stored even when it failed,
        /// so the same zone is not retried until the world or zone changes.
        /// </summary>
        private static void CommittedGround(ShoreWorld world, ShoreZone zone, ulong key)
        {
            float[] raw = null, delta = null, water = null;
            try
            {
                var applied = StampOf(ZoneMap(zone)?.m_buildData);
                raw = applied?.Raw ?? RawBase(zone);
                if (raw != null)
                {
                    delta = applied != null && applied.Holds(key)
                        ? applied.Delta
                        : world.CarveZone(zone, raw, entry => TileInline(world, entry), Hill);
                    world.WaterZone(zone, entry => TileInline(world, entry), out water);
                }
            }
            catch (Exception e)
            {
                WarnOnce("plan water ground", e);
                // Without water, no point counts as under plan water.
                water = null; // a failed ground never paints water
            }
            s_clearWorld = world;
            s_clearZone = zone;
            s_clearRaw = raw;
            s_clearDelta = delta;
            s_clearWater = water;
        }

        /// <summary>
        /// Adds plan water to the game's clear-area test, and only ever turns false into true.
        /// </summary>
        private static void InsideClearAreaPostfix(Vector3 point, ref bool __result)
        {
            if (__result || !s_enabled) return;
            try
            {
                if (InPlanWater(point.x, point.z))
                    __result = true;
            }
            catch (Exception e) { WarnOnce("vegetation clear test", e); }
        }

        internal static float[] AppliedDeltas(Heightmap map) => AppliedStamp(map)?.Delta;

        // World height at a point in a zone with the zone's applied delta taken off again
        // (and, when given, another field's kept carve added).
        internal static bool NaturalWorldHeight(Heightmap map, Vector3 point,
            float[] delta, out float height, float[] kept = null)
        {
            // Maps the point to its nearest vertex. Outside the grid, or when the heights list is
            // too short, the answer is false with height 0.
            map.WorldToVertex(point, out int x, out int z);
            int n = map.m_width + 1;
            var heights = map.m_heights;
            if (x < 0 || z < 0 || x >= n || z >= n || heights.Count < n * n) { height = 0f; return false; }
            int k = z * n + x;
            // The delta is taken off only where it has an entry, and kept is added the same way.
            float local = delta != null && k < delta.Length
                ? heights[k] - delta[k] : heights[k];
            if (kept != null && k < kept.Length) local += kept[k];
            // The map's y is added in double before converting back to float.
            height = (float)((double)local + map.transform.position.y);
            return true;
        }

        /// <summary>
        /// Multi-line report for the console, covering the snapshot, caches, build counters and
        /// every live subsystem.
        /// </summary>
        internal static string Status()
        {
            var world = Committed;
            var sb = new StringBuilder();
            sb.Append("[riversandlakes] shoreline carve: ").Append(s_enabled
                ? "on" : "OFF (a terrain method changed)")
                .Append(", registry ").Append(PlanNetwork.RegistrySynced
                    ? "current" : "not synced yet (zones held)").Append('\n');
            sb.Append($"  snapshot: {world.Bodies.Count} carving / painting bodies, {world.Zones.Count} zones, {world.TileCount} tiles, " +
                $"{world.Failures.Count} failure(s)\n");
            sb.Append($"  tiles cached: {Tiles.Count} (soft bound {TileSoftBound}); worker: {CarveWorker.Pending} queued, " +
                $"{CarveWorker.Ran} run, {CarveWorker.Dropped} dropped\n");
            sb.Append($"  core cache: {s_cache.BlockCount} layer blocks, {s_cache.ComponentCount} components, {s_cache.BodyCount} bodies\n");
            sb.Append($"  builds: {Volatile.Read(ref s_folded)} folded, {Volatile.Read(ref s_unfolded)} left unfolded on the builder thread, " +
                $"{Volatile.Read(ref s_refolded)} re-folded at pickup, {Volatile.Read(ref s_inlineTiles)} tile(s) computed inline, " +
                $"{s_gateHolds} gate hold(s)\n");
            AppendLiveStatus(sb);
            AppendDistantStatus(sb);
            AppendPreviewStatus(sb);
            AppendNatureStatus(sb);
            return sb.ToString();
        }

        // What this client's world says about one point: zone, stamps, tiles, heights and paint.
        internal static string Describe(Vector3 point)
        {
            // Diagnostic for one point. With no loaded map, it builds raw terrain and carves it
            // inline on the calling thread.
            var world = Committed;
            var zone = ShoreZone.Of(point.x, point.z);
            // The point snaps to the nearest vertex: a point 10.6 m past the zone's MinX gives x =
            // 11, clamped to 0–64.
            int x = Mathf.Clamp((int)Math.Floor(point.x + 0.5f) - zone.MinX, 0, ZoneSize);
            int z = Mathf.Clamp((int)Math.Floor(point.z + 0.5f) - zone.MinZ, 0, ZoneSize);
            int k = z * ZoneVertices + x;
            ulong key = world.ZoneKey(zone);
            var fold = world.FoldList(zone);
            var sb = new StringBuilder();
            sb.Append($"[riversandlakes] carve at vertex ({zone.MinX + x}, {zone.MinZ + z}) of zone {zone} [{x}, {z}]\n");
            sb.Append($"  committed key {Hex(key)}, {fold.Count} bod{(fold.Count == 1 ? "y" : "ies")}");
            int cached = 0;
            for (int i = 0; i < fold.Count; i++)
            {
                var entry = fold[i];
                var name = PlanSurfaces.Instance.EntryOf(entry.Body.Body.PlanId)?.Document?.Name;
                sb.Append(i == 0 ? ": " : ", ").Append(string.IsNullOrEmpty(name)
                    ? entry.Body.Body.PlanId.ToString("N").Substring(0, 8) : name);
                if (Tiles.TryGet(entry.Tile, out _)) cached++;
            }
            sb.Append($" ({cached}/{fold.Count} tiles cached)\n");
            AppendJut(sb, fold, k);
            var map = ZoneMap(zone);
            DescribePreview(sb, zone, map, k);
            if (map == null)
            {
                // Computed on the spot here; nothing is cached.
                var raw = RawBase(zone);
                float[] delta = raw != null && key != 0
                    ? world.CarveZone(zone, raw, entry => TileInline(world, entry), Hill)
                    : null;
                sb.Append(raw == null ? "  zone not loaded, no world"
                    : string.Format(CultureInfo.InvariantCulture,
                        "  zone not loaded: raw {0:F3} m, carved {1:F3} m (delta {2:+0.000;-0.000;0})",
                        raw[k], delta != null ? raw[k] + delta[k] : raw[k], delta != null ? delta[k] : 0f));
                return sb.ToString();
            }
            var built = StampOf(map.m_buildData);
            var appliedStamp = AppliedStamp(map);
            sb.Append("  build stamp ").Append(Describe(built, zone)).Append(", applied ").Append(Describe(appliedStamp, zone)).Append('\n');
            float baseY = map.transform.position.y;
            float rawY = built != null ? built.Raw[k] + baseY : float.NaN;
            var builtDelta = built?.Delta;
            float env = map.m_buildData != null ? map.m_buildData.m_baseHeights[k] + baseY : float.NaN;
            // The natural height here takes off the whole applied delta and adds no kept carve
            // back.
            float natural = NaturalWorldHeight(map, point, AppliedDeltas(map), out float naturalAlone) ? naturalAlone : float.NaN;
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "  raw {0:F3} m, base {1:F3} m (delta {2:+0.000;-0.000;0}), applied delta {3:+0.000;-0.000;0}, ground {4:F3} m, natural (plan mode) {5:F3} m",
                rawY, env, builtDelta?[k] ?? 0f, AppliedDelta(map, k),
                map.m_heights.Count > k ? map.m_heights[k] + baseY : float.NaN, natural));
            var hill = Hill;
            float hillRaw = hill?.Invoke(zone.MinX + x, zone.MinZ + z) ?? float.NaN;
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  hill sampler {0:F3} m (raw − hill {1:+0.000;-0.000;0})",
                hillRaw, built != null ? built.Raw[k] - hillRaw : float.NaN));
            var paint = map.GetPaintMask(x, z);
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  paint: ground paint {0:F2}, raw dirt {1:F2}, mask dirt {2:F2} (with the players' paint)",
                built?.Paint?[k] ?? 0f, built?.RawMask?[k].r ?? float.NaN, paint.r));
            return sb.ToString();
        }

        /// <summary>
        /// Per-body breakdown at vertex k, for bodies whose tile is cached. sEff is the signed
        /// distance minus the jut and the body's profile inset. The riffle value is shown only
        /// where sEff is positive and the vertex is not a fall face.
        /// </summary>
        private static void AppendJut(StringBuilder text, IReadOnlyList<ShoreFoldEntry> fold, int k)
        {
            foreach (var entry in fold)
            {
                string name = entry.Body.Body.PlanId.ToString("N").Substring(0, 8);
                if (!Tiles.TryGet(entry.Tile, out var tile))
                {
                    text.Append("    ").Append(name).Append(": tile not cached\n");
                    continue;
                }
                var settings = entry.Body.Body.Settings;
                // The bend is scaled by the body's Bends setting; a tile without bend data gives
                // 0.
                float b = tile.Bend != null ? settings.Bends * tile.Bend[k] : 0f;
                string relation = tile.Own[k] ? "own water" : tile.Foreign[k] ? "foreign"
                    : float.IsNaN(tile.Water[k]) ? "no water" : "bank";
                // A tile without seam data shows a seam of 1.
                float seam = tile.Seam != null ? tile.Seam[k] : 1f;
                if (!entry.Body.Carves)
                {
                    text.Append(string.Format(CultureInfo.InvariantCulture,
                        "    {0}: {1}, signed {2:F2} m, b {3:+0.00;-0.00;0}, paint only (no carve): jut n/a, seam {4:F2}\n",
                        name, relation, tile.Signed[k], b, seam));
                    continue;
                }
                float tongue = 0f;
                float jut = ShoreCarve.Jut(tile, k, settings, b, ref tongue);
                float inset = entry.Body.Body.Profile.Inset;
                float sEff = tile.Signed[k] - jut - inset;
                string riffle = sEff > 0f && !tile.FallFace[k]
                    ? ShoreCarve.Riffle(tile, k, settings).ToString("+0.00;-0.00;0", CultureInfo.InvariantCulture)
                    : tile.FallFace[k] ? "n/a (fall face)" : "n/a (above the waterline)";
                text.Append(string.Format(CultureInfo.InvariantCulture,
                    "    {0}: {1}, signed {2:F2} m, b {3:+0.00;-0.00;0}, jut W {4:F2} m, tongue {5:F2}, sEff {6:+0.00;-0.00;0} m, seam {7:F2}, riffle r {8} (apex {9})\n",
                    name, relation, tile.Signed[k], b, jut, tongue, sEff, seam, riffle,
                    tile.Apex != null ? tile.Apex[k].ToString("F2", CultureInfo.InvariantCulture) : "n/a"));
            }
        }

        /// <summary>
        /// STALE marks a stamp that does not hold the current key, which includes every unfolded
        /// stamp.
        /// </summary>
        private static string Describe(BuildStamp stamp, ShoreZone zone)
        {
            if (stamp == null) return "none";
            return Hex(stamp.Key) + (stamp.Folded ? "" : " unfolded")
                + (stamp.Holds(Committed.ZoneKey(zone)) ? " (current)" : " (STALE)");
        }

        /// <summary>
        /// Key 0 names a zone no body reaches.
        /// </summary>
        private static string Hex(ulong key) => key == 0 ? "0 (uncarved)" : key.ToString("x16");

        // ---- Distant ground ----

        private static long s_distantClock;
        /// <summary>
        /// s_distantComputed counts finished distant answers; s_lodFolds and s_lodRefreshes count
        /// LOD folds and pokes. All three are for Status.
        /// </summary>
        private static int s_distantComputed;
        private static int s_lodFolds;
        private static int s_lodRefreshes;
        private static float s_nextDistantTick;
        /// <summary>
        /// The generator the distant caches belong to. TickDistant clears the caches when it
        /// changes.
        /// </summary>
        private static WorldGenerator s_distantGenerator;
        /// <summary>
        /// Per-frame memo for DistantCell: the zone, its cells and the snapshot, valid only during
        /// frame s_cellFrame.
        /// </summary>
        private static ShoreZone s_cellZone;
        private static float[] s_cellCells;
        private static ShoreWorld s_cellWorld;
        private static int s_cellFrame = -1;

        /// <summary>
        /// Guards s_distant and s_distantAnnounced. The worker writes them in StepDistant, and any
        /// thread reads them through Distant.
        /// </summary>
        private static readonly object s_distantLock = new();
        /// <summary>
        /// Folded far ground per zone, each with a use tick for least-recently-used trimming.
        /// </summary>
        private static readonly Dictionary<ShoreZone, DistantZone> s_distant = new();
        /// <summary>
        /// Zones whose announced answer changed, drained by CollectDistantNews.
        /// </summary>
        private static readonly ConcurrentQueue<ShoreZone> s_distantNews = new();
        /// <summary>
        /// The version last announced per zone, so an unchanged answer is not announced twice.
        /// </summary>
        private static readonly Dictionary<ShoreZone, long> s_distantAnnounced = new();
        /// <summary>
        /// Main-thread throttle recording when each zone was last asked for.
        /// </summary>
        private static readonly Dictionary<ShoreZone, float> s_distantAsked = new();
        /// <summary>
        /// State per distant LOD mesh, used on the main thread from GeneratePostfix and
        /// TickDistant.
        /// </summary>
        private static readonly Dictionary<Heightmap, LodState> s_lods = new();
        private static readonly List<Heightmap> s_lodScratch = new();
        /// <summary>
        /// Partial progress of a zone's distant job between its re-queued steps.
        /// </summary>
        private static readonly Dictionary<ShoreZone, DistantWork> s_distantWork = new();

        // The folded far ground of a zone when it is current, else null (with a job queued).
        internal static float[] DistantCells(int zx, int zz, float order, out long version)
        {
            // The version is 0 when there is no current answer.
            var zone = Distant(new ShoreZone(zx, zz), order);
            version = zone != null ? zone.Version : 0;
            return zone?.Cells;
        }

        /// <summary>
        /// Reads the cache only; a NaN order never queues a job.
        /// </summary>
        internal static long DistantVersion(int zx, int zz)
            => Distant(new ShoreZone(zx, zz), float.NaN)?.Version ?? 0;

        // The committed world's folded far ground at one distant-grid cell, memoised per frame.
        internal static float DistantCell(int ci, int cj)
        {
            // Cells are grouped by zone with a half-zone shift: cell index ci belongs to zone
            // FloorDiv(ci + 32, 64), so ci = 31 falls in zone 0 and ci = 32 in zone 1.
            const int A = ZoneSize;
            var zone = new ShoreZone(FloorDiv(ci + A / 2, A), FloorDiv(cj + A / 2, A));
            var world = Committed;
            // The memo is keyed on frame, snapshot and zone, so many lookups in one zone within a
            // frame take a single locked read.
            if (Time.frameCount != s_cellFrame || !ReferenceEquals(s_cellWorld, world)
                || !s_cellZone.Equals(zone))
            {
                s_cellFrame = Time.frameCount;
                s_cellWorld = world;
                s_cellZone = zone;
                // Never queues. A zone without a current answer gives NaN for all its cells.
                s_cellCells = Distant(zone, float.NaN)?.Cells;
            }
            return s_cellCells != null
                ? s_cellCells[(cj - zone.MinZ) * A + (ci - zone.MinX)]
                : float.NaN;
        }

        // The committed world's folded far ground at a world point, bilinear over the four
        // cells that bound it.
        internal static float DistantGround(float x, float z)
        {
            // Locate gives the lower cell index and the fraction toward the next cell on each
            // axis; the four neighbouring cells then go through Bilinear.
            int x0 = GroundRaster.Locate(x, out float u);
            int z0 = GroundRaster.Locate(z, out float v);
            return GroundRaster.Bilinear(
                DistantCell(x0, z0), DistantCell(x0 + 1, z0),
                DistantCell(x0, z0 + 1), DistantCell(x0 + 1, z0 + 1), u, v);
        }

        // Zones whose distant answer changed since the last collection.
        internal static HashSet<PlanChunks.ZoneKey> CollectDistantNews()
        {
            // Returns null when nothing changed, so callers can skip their work; otherwise each
            // zone appears once.
            HashSet<PlanChunks.ZoneKey> changed = null;
            while (s_distantNews.TryDequeue(out var zone))
                (changed ?? (changed = new HashSet<PlanChunks.ZoneKey>())).Add(new PlanChunks.ZoneKey(zone.X, zone.Z));
            return changed;
        }

        /// <summary>
        /// Returns the cached far ground when it was folded at the current zone key and generator,
        /// and marks it used. Otherwise it returns null. Only on the main thread, and only with a
        /// real order, does it also ask for the zone, at most once every four seconds per zone.
        /// </summary>
        private static DistantZone Distant(ShoreZone zone, float order)
        {
            var generator = WorldGenerator.instance;
            if (!s_enabled || generator == null) return null;
            var world = Committed;
            var key = world.ZoneKey(zone);
            lock (s_distantLock)
            {
                // Only a matching key and generator make the answer current; anything else counts
                // as missing.
                if (s_distant.TryGetValue(zone, out var folded) && folded.Key == key
                    && ReferenceEquals(folded.Generator, generator))
                {
                    folded.Used = ++s_distantClock;
                    return folded;
                }
            }
            if (!float.IsNaN(order) && Thread.CurrentThread.ManagedThreadId == s_mainThread)
            {
                float now = Time.unscaledTime;
                if (!s_distantAsked.TryGetValue(zone, out var asked) || now - asked > DistantAskSeconds)
                {
                    s_distantAsked[zone] = now;
                    // All ask times are dropped at 3072 entries to bound the map; at worst a zone
                    // is asked for again early.
                    if (s_distantAsked.Count > DistantSoftBound * 2) s_distantAsked.Clear();
                    QueueDistant(world, zone, order, DistantJobSeconds);
                }
            }
            return null;
        }

        /// <summary>
        /// Queues one step of a zone's distant fold at distant priority. The check drops the step
        /// once the snapshot is replaced or the answer is already current.
        /// </summary>
        private static void QueueDistant(ShoreWorld world, ShoreZone zone, float order, double ttlSeconds)
        {
            // Captures the builder on the main thread so that RawBase has one on the worker.
            if (s_builder == null && Thread.CurrentThread.ManagedThreadId == s_mainThread)
                s_builder = HeightmapBuilder.instance;
            CarveWorker.Enqueue(new DistantJobKey(zone), CarveWorker.Priority.Distant, order, ttlSeconds,
                () => ReferenceEquals(world, Committed) && !IsDistantCurrent(world, zone),
                () => StepDistant(world, zone, order, ttlSeconds));
        }

        /// <summary>
        /// Reads the generator outside the lock, then compares under it.
        /// </summary>
        private static bool IsDistantCurrent(ShoreWorld world, ShoreZone zone)
        {
            var generator = WorldGenerator.instance;
            ulong key = world.ZoneKey(zone);
            lock (s_distantLock)
                return s_distant.TryGetValue(zone, out var folded) && folded.Key == key
                    && ReferenceEquals(folded.Generator, generator);
        }

        // One step of a zone's distant fold: first its raw base, then its tiles, then the fold.
        private static void StepDistant(ShoreWorld world, ShoreZone zone, float order, double ttlSeconds)
        {
            // Each step does one piece of work and queues the next: first the raw base, then one
            // missing tile per run, then a cached-only fold. A zone without carve (key 0) skips
            // the tiles and keeps its raw ground with no delta. The answer is stored under the
            // lock, and announced only if its snapshot is still committed and its version differs
            // from the last one announced.
            var generator = WorldGenerator.instance;
            if (generator == null) return;
            // Work left over from an older snapshot is discarded and started afresh.
            if (!s_distantWork.TryGetValue(zone, out var work) || !ReferenceEquals(work.World, world))
            {
                // Clearing everything past 256 entries keeps the map bounded; a dropped zone
                // restarts from its raw base.
                if (s_distantWork.Count > DistantWorkRetain) s_distantWork.Clear();
                s_distantWork[zone] = work = new DistantWork { World = world };
            }
            if (work.Raw == null)
            {
                work.Raw = RawBase(zone);
                // A built raw base is kept and the job moves on to its next step. With no builder
                // or generator, the job ends here.
                if (work.Raw != null) { QueueDistant(world, zone, order, ttlSeconds); return; }
                s_distantWork.Remove(zone);
                return;
            }
            ulong key = world.ZoneKey(zone);
            float[] delta = null;
            if (key != 0)
            {
                var fold = world.FoldList(zone);
                for (int i = 0; i < fold.Count; i++)
                    if (!Tiles.Contains(fold[i].Tile))
                    { ComputeTile(world, fold[i]); QueueDistant(world, zone, order, ttlSeconds); return; }
                try
                {
                    // No raw mask is passed, so no paint is folded; far ground needs heights only.
                    var step = Fold(world, zone, work.Raw, null, cachedOnly: true);
                    // Unfolded means a tile was missing after all, so the job goes around again.
                    if (!step.Folded) { QueueDistant(world, zone, order, ttlSeconds); return; }
                    delta = step.Delta;
                }
                catch (Exception e) { WarnOnce($"distant ground {zone}", e); delta = null; }
            }
            var raw = work.Raw;
            s_distantWork.Remove(zone);
            var entry = new DistantZone
            {
                Key = key, Generator = generator, Delta = delta,
                Cells = DistantTerrain.CellCentres(DistantTerrain.Heights(raw, delta)),
                Version = VersionOf(key),
            };
            bool current;
            lock (s_distantLock)
            {
                entry.Used = ++s_distantClock;
                s_distant[zone] = entry;
                // Trimming happens under the same lock as the insert.
                if (s_distant.Count > DistantSoftBound) TrimDistant();
                // Announce only when the answer is still current and new.
                current = ReferenceEquals(world, Committed)
                    && (!s_distantAnnounced.TryGetValue(zone, out var was) || was != entry.Version);
                if (current) s_distantAnnounced[zone] = entry.Version;
            }
            Interlocked.Increment(ref s_distantComputed);
            if (current) s_distantNews.Enqueue(zone);
        }

        /// <summary>
        /// Maps the zone key to a version. The low bit is forced to 1, so a version is never 0,
        /// which callers read as "no answer".
        /// </summary>
        private static long VersionOf(ulong key)
        {
            unchecked { return (long)key * unchecked((long)0x9E3779B97F4A7C15) | 1; }
        }

        // Evicts least-recently-used answers down to 75% of the bound.
        private static void TrimDistant()
        {
            // Sorts a copy of the entries by last use and removes the oldest until 1152 remain;
            // 1537 entries lose 385. The caller holds s_distantLock.
            var aged = new List<KeyValuePair<ShoreZone, DistantZone>>(s_distant);
            aged.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
            int target = DistantSoftBound * 3 / 4;
            for (int i = 0, excess = s_distant.Count - target; i < excess && i < aged.Count; i++)
                s_distant.Remove(aged[i].Key);
        }

        /// <summary>
        /// On a new snapshot, answers whose key no longer matches are collected under the lock. For
        /// zones not loaded as heightmaps they are refolded, nearest the eye first; loaded zones
        /// take their delta from their own builds instead. Ask times are cleared so the next
        /// Distant call may ask again at once.
        /// </summary>
        private static void OnPublishedDistant(ShoreWorld world)
        {
            var stale = new List<ShoreZone>();
            lock (s_distantLock)
                foreach (var kv in s_distant)
                    if (kv.Value.Key != world.ZoneKey(kv.Key)) stale.Add(kv.Key);
            s_distantAsked.Clear();
            var live = LoadedZoneMaps();
            var eye = DistantEye();
            foreach (var zone in stale)
                if (!live.ContainsKey(zone)) QueueDistant(world, zone, DistantOrder(zone, eye), 0d);
        }

        /// <summary>
        /// Uses the camera first, then the local player, then the origin.
        /// </summary>
        private static Vector3 DistantEye()
        {
            var camera = Camera.main;
            if (camera != null) return camera.transform.position;
            var player = Player.m_localPlayer;
            return player != null ? player.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Squared horizontal distance from the zone's position (index × 64) to the eye.
        /// </summary>
        private static float DistantOrder(ShoreZone zone, Vector3 eye)
        {
            float dx = zone.X * ZoneMetres - eye.x, dz = zone.Z * ZoneMetres - eye.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Adds the carve to a distant LOD mesh right after it generates. A hash over the mesh's
        /// placement and the keys of the zones it covers tells whether the last fold still fits. If
        /// every covered zone's delta is ready, a new fold is made. If not, an older fold at the
        /// same placement stays until the new one is ready, while a moved mesh shows raw ground.
        /// The chosen delta is then added onto the heights in place.
        /// </summary>
        private static void FoldDistantLod(Heightmap map)
        {
            var centre = map.transform.position;
            int width = map.m_width;
            float scale = map.m_scale;
            var world = Committed;
            var zones = LodZones(world, centre, width, scale);
            ulong set = LodKey(world, zones, centre, width, scale);
            if (!s_lods.TryGetValue(map, out var state)) s_lods.Add(map, state = new LodState());
            // Refolds only when nothing is folded yet or the key changed.
            if (!state.Folded || state.Key != set)
            {
                bool same = state.Centre == centre && state.Width == width
                    && state.Scale == scale;
                var deltas = LodZoneDeltas(world, zones, queue: true);
                // Null means some zone's delta is still being computed, and jobs were queued for
                // it.
                if (deltas != null)
                {
                    state.Centre = centre; state.Width = width; state.Scale = scale;
                    // Folded and the key are set before LodDeltas runs, so a throwing fold leaves
                    // a folded state with a null delta that is not retried until the key changes.
                    state.Key = set; state.Folded = true;
                    state.Delta = null; s_lodFolds++;
                    try
                    {
                        // A mesh over no carved zone folds to no delta.
                        state.Delta = zones.Count == 0 ? null : DistantTerrain.LodDeltas(centre.x, centre.z,
                            width, scale, zone => deltas.TryGetValue(zone, out var values) ? values : null);
                    }
                    catch (Exception e) { WarnOnce("distant terrain fold", e); }
                }
                else if (!same || !state.Folded)
                {
                    state.Centre = centre; state.Width = width; state.Scale = scale;
                    state.Key = set; state.Folded = false; state.Delta = null;
                }
            }
            var delta = state.Folded ? state.Delta : null;
            var heights = map.m_heights;
            // A length mismatch means the heights belong to a mesh of another size, so nothing is
            // added.
            if (delta == null || heights == null || heights.Count != delta.Length) return;
            for (int i = 0; i < delta.Length; i++)
                if (delta[i] != 0f) heights[i] += delta[i];
        }

        /// <summary>
        /// Placement, key and result of the last fold for one distant mesh.
        /// </summary>
        private sealed class LodState
        {
            public Vector3 Centre;
            public int Width;
            public float Scale;
            public ulong Key;
            public bool Folded; // Delta holds the current result
            public float[] Delta;
        }

        // Refolds loaded distant meshes that are stale against the committed world.
        private static void TickDistant()
        {
            // A new generator makes every cached answer wrong, so all of them are dropped.
            var generator = WorldGenerator.instance;
            if (!ReferenceEquals(generator, s_distantGenerator))
            {
                s_distantGenerator = generator;
                s_distantAsked.Clear();
                lock (s_distantLock) { s_distant.Clear(); s_distantAnnounced.Clear(); }
            }
            // Runs at most every half second, and only while distant meshes are registered.
            if (s_lods.Count == 0 || Time.unscaledTime < s_nextDistantTick) return;
            s_nextDistantTick = Time.unscaledTime + DistantTickSeconds;
            var world = Committed;
            s_lodScratch.Clear();
            int pokes = 0;
            foreach (var registered in s_lods)
            {
                var map = registered.Key;
                // Unity's null check catches destroyed maps. They are removed after the loop,
                // because the dictionary cannot change while it is being enumerated.
                if (map == null) { s_lodScratch.Add(map); continue; }
                var state = registered.Value;
                var centre = map.transform.position;
                var data = map.m_buildData;
                int n = map.m_width + 1;
                // A mesh is considered only while fewer than two have been poked this tick and its
                // build data still matches its placement, its scale and the current generator.
                // Others wait for a later tick.
                if (pokes >= MaxLodPokesPerTick || centre != state.Centre
                    || map.m_width != state.Width || map.m_scale != state.Scale
                    || data == null || data.m_center != centre || data.m_scale != map.m_scale
                    || !ReferenceEquals(data.m_worldGen, generator)
                    || data.m_baseHeights == null || data.m_baseHeights.Count != n * n)
                    continue;
                var zones = LodZones(world, centre, state.Width, state.Scale);
                // An unchanged key with a fold already in place needs nothing.
                if (LodKey(world, zones, centre, state.Width, state.Scale) == state.Key
                    && state.Folded) continue;
                // A mesh is poked only once every covered zone's delta is ready; this lookup also
                // queues the missing ones.
                if (LodZoneDeltas(world, zones, queue: true) == null) continue;
                s_lodRefreshes++;
                pokes++;
                map.Poke(0, false);
            }
            foreach (var gone in s_lodScratch) s_lods.Remove(gone);
        }

        /// <summary>
        /// Carved zones of the snapshot that overlap the mesh's square, widened by one scale step
        /// on each side: width 64 at scale 4 reaches 132 m from the centre.
        /// </summary>
        private static List<ShoreZone> LodZones(ShoreWorld world, Vector3 centre, int width, float scale)
        {
            float half = width * scale * 0.5f + scale;
            float minX = centre.x - half, maxX = centre.x + half;
            float minZ = centre.z - half, maxZ = centre.z + half;
            var list = new List<ShoreZone>();
            var zones = world.Zones;
            for (int i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                if (z.MinX + ZoneSize >= minX && z.MinX <= maxX
                    && z.MinZ + ZoneSize >= minZ && z.MinZ <= maxZ)
                    list.Add(z);
            }
            return list;
        }

        /// <summary>
        /// Mixes the placement (centre x and z, width, scale) and each covered zone's index and key
        /// into one 64-bit hash, one xor-then-multiply per value. The hash changes when the mesh
        /// moves or the key of any covered zone changes. The zone order comes from world.Zones, so
        /// the same inputs give the same hash.
        /// </summary>
        private static ulong LodKey(ShoreWorld world, List<ShoreZone> zones, Vector3 centre, int width, float scale)
        {
            ulong h = 14695981039346656037;
            void Mix(ulong v) { h = (h ^ v) * 1099511628211; }
            Mix((ulong)BitConverter.DoubleToInt64Bits(centre.x));
            Mix((ulong)BitConverter.DoubleToInt64Bits(centre.z));
            Mix((ulong)width);
            Mix((ulong)BitConverter.DoubleToInt64Bits(scale));
            foreach (var zone in zones)
            {
                // Packs X into the high half and Z into the low half.
                Mix((ulong)(uint)zone.X << 32 | (uint)zone.Z);
                Mix(world.ZoneKey(zone));
            }
            return h;
        }

        // Every zone's current delta, from its loaded build when it holds the committed key,
        // else from the distant answers; null while any zone is still missing.
        private static Dictionary<ShoreZone, float[]> LodZoneDeltas(ShoreWorld world,
            List<ShoreZone> zones, bool queue)
        {
            // An empty zone list is complete at once.
            var result = new Dictionary<ShoreZone, float[]>(zones.Count);
            if (zones.Count == 0) return result;
            var maps = LoadedZoneMaps();
            bool complete = true;
            var eye = queue ? DistantEye() : Vector3.zero; // once per fold, not per zone
            foreach (var zone in zones)
            {
                // A loaded zone contributes its build's delta only if that stamp holds the current
                // key. A stale loaded zone counts as missing and is not queued from here.
                if (maps.TryGetValue(zone, out var map))
                {
                    var stamp = StampOf(map.m_buildData);
                    if (stamp != null && stamp.Holds(world.ZoneKey(zone))) { result[zone] = stamp.Delta; continue; }
                }
                else
                {
                    // Unloaded zones use the distant answer, which is queued nearest the eye first
                    // when queue is true.
                    var folded = Distant(zone, queue ? DistantOrder(zone, eye) : float.NaN);
                    if (folded != null) { result[zone] = folded.Delta; continue; }
                }
                complete = false;
            }
            return complete ? result : null;
        }

        /// <summary>
        /// Every loaded zone-shaped map, keyed by zone; a later duplicate overwrites an earlier
        /// one.
        /// </summary>
        private static Dictionary<ShoreZone, Heightmap> LoadedZoneMaps()
        {
            var maps = new Dictionary<ShoreZone, Heightmap>();
            foreach (var map in Heightmap.GetAllHeightmaps())
                if (map != null && !map.IsDistantLod && map.m_width == ZoneSize
                    && map.m_scale == 1f)
                {
                    var p = map.transform.position;
                    var zone = ShoreZone.Of(p.x, p.z);
                    if (p.x == zone.X * ZoneMetres && p.z == zone.Z * ZoneMetres) maps[zone] = map;
                }
            return maps;
        }

        /// <summary>
        /// Integer division rounding toward minus infinity. 128 / 64 = 2, while -1 / 64 gives 0 in
        /// C# and is corrected to -1, because the remainder is non-zero and the signs differ.
        /// </summary>
        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor;
            return (value % divisor == 0 || (value < 0) == (divisor < 0)) ? q : q - 1;
        }

        /// <summary>
        /// Counts carved distant answers under the lock, then counts distant meshes by fold state.
        /// </summary>
        private static void AppendDistantStatus(StringBuilder text)
        {
            int cached, carved = 0;
            lock (s_distantLock)
            {
                cached = s_distant.Count;
                foreach (var zone in s_distant.Values) if (zone.Delta != null) carved++;
            }
            int folded = 0, waiting = 0;
            foreach (var kv in s_lods)
            {
                if (kv.Key == null) continue;
                if (kv.Value.Folded) folded++; else waiting++;
            }
            text.Append($"  distant ground: {cached} zone(s) cached ({carved} carved; soft bound {DistantSoftBound}), " +
                $"{Volatile.Read(ref s_distantComputed)} computed; distant terrain: {folded} mesh(es) folded, {waiting} waiting, " +
                $"{s_lodFolds} fold(s), {s_lodRefreshes} refresh(es)\n");
        }

        // ---- Nature highlight (client overlay) ----

        private static int s_natureMarksVersion;
        /// <summary>
        /// Rescan count and the total of objects the current preview would move, for Status and for
        /// callers.
        /// </summary>
        private static int s_natureRescans;
        private static int s_natureMovedCount;

        /// <summary>
        /// Union of all zones' marks, rebuilt only when some zone's marks change.
        /// </summary>
        internal static IReadOnlyList<NatureMark> NatureHighlight => s_natureMarks;

        internal static int NatureHighlightCount => s_natureMarks.Count;
        internal static int NatureHighlightMoved => s_natureMovedCount;
        /// <summary>
        /// Rises each time the mark list is rebuilt or cleared, so a renderer can compare it to
        /// know when to redraw.
        /// </summary>
        internal static int NatureHighlightVersion => s_natureMarksVersion;

        /// <summary>
        /// One zone's scan, together with the inputs it was made from. It is redone only when the
        /// overlay, the applied stamp, the object count or the location count differs.
        /// </summary>
        private sealed class NatureScan
        {
            public Overlay Overlay;
            public BuildStamp Applied;
            public int Objects, Locations;
            /// <summary>
            /// Cleared at the start of each refresh and set again for zones still loaded and
            /// showing; scans left unseen are dropped.
            /// </summary>
            public bool Seen;
            public int Moved;
            public readonly List<NatureMark> Marks = new();
            // Marks whose instance was not loaded at scan time, re-sized once it is.
            public readonly List<long> PendingUser = new();
            /// <summary>
            /// The three Pending lists run in parallel: a ZDO id split into user and id, and the
            /// index of its mark in Marks.
            /// </summary>
            public readonly List<uint> PendingId = new();
            public readonly List<int> PendingMark = new();
        }

        /// <summary>
        /// Scans by zone; the other three lists are scratch reused from one refresh to the next.
        /// </summary>
        private static readonly Dictionary<ShoreZone, NatureScan> s_natureScans = new();
        private static readonly List<NatureMark> s_natureMarks = new();
        private static readonly List<ShoreZone> s_natureScanDrop = new();
        private static readonly List<NatureMark> s_natureMarksBefore = new();

        /// <summary>
        /// A removed plant's mark: its centre, its horizontal radius, and the vertical span from
        /// Low to High that it covers.
        /// </summary>
        internal struct NatureMark
        {
            public float X, Z, Radius, Low, High;
        }

        /// <summary>
        /// Client overlay of the plants the preview would remove. With no previewed zones, or
        /// before the game's managers exist, everything is cleared. Each loaded zone showing its
        /// current overlay has its ZDOs listed and is rescanned if its inputs changed; otherwise
        /// only its pending marks are retried. The combined list and its version change only when
        /// some zone's marks did.
        /// </summary>
        internal static void RefreshNatureHighlight()
        {
            var zdos = ZDOMan.instance;
            if (s_previewSet.Count == 0 || zdos == null || ZNetScene.instance == null
                || ZoneSystem.instance == null) { ClearNatureHighlight(); return; }
            bool server = IsServer;
            // On a client, a change in the number of loaded locations triggers a rescan. The
            // server reads placed instances instead and always uses 0.
            int locationKey = server ? 0 : HighlightScratch.AllLocations().Count;
            foreach (var scan in s_natureScans.Values) scan.Seen = false;
            bool changed = false;
            var objects = ZdoScratch.Objects;
            foreach (var map in Heightmap.GetAllHeightmaps())
            {
                if (map == null || map.IsDistantLod || !IsZoneBuild(map.m_buildData, out var zone)
                    || !ShowingCurrent(map, zone, out var overlay, out var applied))
                    continue;
                objects.Clear();
                ZdoScratch.Sectors.Clear();
                zdos.FindObjects(new Vector2s(zone.X, zone.Z), objects, ZdoScratch.Sectors);
                if (!s_natureScans.TryGetValue(zone, out var scan))
                    s_natureScans[zone] = scan = new NatureScan();
                scan.Seen = true;
                if (!ReferenceEquals(scan.Overlay, overlay) || !ReferenceEquals(scan.Applied, applied)
                    || scan.Objects != objects.Count || scan.Locations != locationKey)
                {
                    scan.Overlay = overlay; scan.Applied = applied; scan.Objects = objects.Count;
                    scan.Locations = locationKey;
                    s_natureMarksBefore.Clear();
                    s_natureMarksBefore.AddRange(scan.Marks);
                    ScanNature(zone, overlay, applied, objects, server, scan);
                    s_natureRescans++;
                    // Marks are compared before and after, so an identical rescan does not raise
                    // the version.
                    changed |= !SameMarks(s_natureMarksBefore, scan.Marks);
                }
                else if (scan.PendingMark.Count > 0 && ResolvePendingMarks(scan, zdos))
                    changed = true;
            }
            objects.Clear();
            s_natureScanDrop.Clear();
            foreach (var kv in s_natureScans)
                if (!kv.Value.Seen) s_natureScanDrop.Add(kv.Key);
            foreach (var zone in s_natureScanDrop)
            {
                // A dropped zone changes the list only if it had marks.
                changed |= s_natureScans[zone].Marks.Count > 0;
                s_natureScans.Remove(zone);
            }
            s_natureMarksBefore.Clear();
            if (changed)
            {
                s_natureMarks.Clear();
                foreach (var scan in s_natureScans.Values) s_natureMarks.AddRange(scan.Marks);
                s_natureMarksVersion++;
            }
            // The moved total is summed afresh on each refresh.
            int moved = 0;
            foreach (var scan in s_natureScans.Values) moved += scan.Moved;
            s_natureMovedCount = moved;
        }

        /// <summary>
        /// Raises the version only when there was something to clear.
        /// </summary>
        private static void ClearNatureHighlight()
        {
            if (s_natureScans.Count == 0 && s_natureMarks.Count == 0) return;
            s_natureScans.Clear();
            s_natureMarks.Clear();
            s_natureMovedCount = 0;
            s_natureMarksVersion++;
        }

        /// <summary>
        /// Rescans one zone. Each object's fate is decided with the applied delta as the ground
        /// before and the preview's delta and water as the ground after. Objects that would move
        /// are counted, and each one that would be removed gets a mark. An instance not loaded yet
        /// gets the default radius at its ZDO position and is remembered for ResolvePendingMarks.
        /// </summary>
        private static void ScanNature(ShoreZone zone, Overlay overlay, BuildStamp applied,
            List<ZDO> objects, bool server, NatureScan scan)
        {
            var marks = scan.Marks;
            marks.Clear();
            scan.PendingUser.Clear(); scan.PendingId.Clear(); scan.PendingMark.Clear();
            scan.Moved = 0;
            var raw = applied.Raw;
            var delta = applied.Delta;
            var preview = overlay.Delta;
            var locations = server ? NearLocations(zone) : LoadedLocations(zone);
            var expander = ZNetScene.instance;
            foreach (var zdo in objects)
            {
                var fate = NatureFateOf(zdo, zone, raw, delta, preview, overlay.Water,
                    locations, out var position, out float change);
                if (fate == NatureFate.Moves) scan.Moved++;
                if (fate != NatureFate.Removes) continue;
                float x = position.x, z = position.z, r = MarkRadiusDefault;
                var zView = expander.FindInstance(zdo);
                if (zView == null) { scan.PendingUser.Add(zdo.m_uid.UserID); scan.PendingId.Add(zdo.m_uid.ID); scan.PendingMark.Add(marks.Count); }
                else SizeMark(zView, ref x, ref z, ref r);
                // The previewed height at the object's vertex.
                float sag = overlay.Heights[ShoreTiles.NatureVertex(zone, position.x, position.z)];
                // The span covers both the object's height and the previewed ground: y 10 m over
                // ground at 8 m gives 7.7 m to 12 m.
                marks.Add(new NatureMark { X = x, Z = z, Radius = r,
                    Low = Mathf.Min(position.y, sag) - MarkBelow,
                    High = Mathf.Max(position.y, sag) + MarkAbove });
            }
        }

        /// <summary>
        /// Exact comparison that is sensitive to order.
        /// </summary>
        private static bool SameMarks(List<NatureMark> a, List<NatureMark> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var p = a[i]; var q = b[i];
                if (p.X != q.X || p.Z != q.Z || p.Radius != q.Radius || p.Low != q.Low || p.High != q.High) return false;
            }
            return true;
        }

        // Correct a scanned mark once its instance is up: the solid colliders' XZ bounds,
        // clamped between the minimum and maximum mark radius.
        private static void SizeMark(ZNetView view, ref float x, ref float z, ref float radius)
        {
            // Without solid colliders, the mark keeps its position and radius. Extents of 2 m and
            // 0.5 m give a radius of 2.3 m, while 20 m is clamped to 12 m.
            if (!SolidBounds(view, out var b)) return;
            x = b.center.x;
            z = b.center.z;
            radius = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) + MarkMargin,
                MarkRadiusMin, MarkRadiusMax);
        }

        // Re-resolve the scan's pending marks; a destroyed ZDO just drops its pending entry.
        private static bool ResolvePendingMarks(NatureScan scan, ZDOMan zdos)
        {
            // Walks backwards and swap-removes each finished entry, so entries not yet visited
            // keep their places. An entry whose ZDO still exists but has no instance stays
            // pending. A destroyed ZDO's entry is removed with no change to its mark.
            var expander = ZNetScene.instance;
            bool changed = false;
            for (int i = scan.PendingMark.Count - 1; i >= 0; i--)
            {
                var zdo = zdos.GetZDO(new ZDOID(scan.PendingUser[i], scan.PendingId[i]));
                var zView = zdo != null ? expander.FindInstance(zdo) : null;
                if (zdo != null && zView == null) continue;
                if (zView != null)
                {
                    int markIndex = scan.PendingMark[i];
                    var mark = scan.Marks[markIndex];
                    SizeMark(zView, ref mark.X, ref mark.Z, ref mark.Radius);
                    // NatureMark is a struct, so the resized copy has to be written back.
                    scan.Marks[markIndex] = mark;
                    changed = true;
                }
                int last = scan.PendingMark.Count - 1;
                scan.PendingUser[i] = scan.PendingUser[last];
                scan.PendingId[i] = scan.PendingId[last];
                scan.PendingMark[i] = scan.PendingMark[last];
                scan.PendingUser.RemoveAt(last);
                scan.PendingId.RemoveAt(last);
                scan.PendingMark.RemoveAt(last);
            }
            return changed;
        }

        // Bounds of every enabled, solid (non-trigger) collider in the instance's hierarchy.
        private static bool SolidBounds(ZNetView view, out Bounds bounds)
        {
            // Merges the bounds of enabled, non-trigger colliders on active objects into one box,
            // and returns false when there are none.
            bounds = default;
            var colliders = HighlightScratch.Colliders;
            colliders.Clear();
            view.GetComponentsInChildren(false, colliders);
            bool any = false;
            foreach (var c in colliders)
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (any) bounds.Encapsulate(c.bounds);
                else { bounds = c.bounds; any = true; }
            }
            colliders.Clear();
            return any;
        }

        // The loaded location objects near a zone, as (x, z, exterior radius², 0).
        private static List<Vector4> LoadedLocations(ShoreZone zone)
        {
            // Fills the shared scratch list NatureScratch.Locations, which NearLocations also
            // fills, so a result holds only until the next call of either. The radius is squared
            // to match InsideLocation.
            var near = NatureScratch.Locations;
            near.Clear();
            foreach (var location in HighlightScratch.AllLocations())
            {
                if (location == null) continue;
                var p = location.transform.position;
                var at = ShoreZone.Of(p.x, p.z);
                // Zone distance is counted per axis, at most 2 each way.
                if (Math.Abs(at.X - zone.X) <= LocationZoneReach && Math.Abs(at.Z - zone.Z) <= LocationZoneReach)
                {
                    float r = location.m_exteriorRadius;
                    near.Add(new Vector4(p.x, p.z, r * r, 0f));
                }
            }
            return near;
        }

        private static void AppendHighlightStatus(StringBuilder text)
        {
            text.Append($"\n  nature highlight (this client): {s_natureMarks.Count} plant(s) removed, {s_natureMovedCount} " +
                $"tree(s)/rock(s)/plant(s) moved in {s_natureScans.Count} zone(s), {s_natureRescans} zone scan(s)");
        }

        /// <summary>
        /// Milliseconds elapsed since a Stopwatch timestamp.
        /// </summary>
        private static double MsSince(long start)
            => (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;

        /// <summary>
        /// False before the network exists.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- Live rewrite of loaded zones ----

        private static int s_rewriteGeneration;
        /// <summary>
        /// False when s_rewriteReady has gained entries since its last sort.
        /// </summary>
        private static bool s_rewriteSorted;
        /// <summary>
        /// Status counters: rewritten with a visible change, restamped only, and reloaded through
        /// the game.
        /// </summary>
        private static int s_rewritten;
        private static int s_restamped;
        private static int s_reloaded;
        private static int s_rewriteScheduled;
        /// <summary>
        /// Timings of the last publish, kept for Status.
        /// </summary>
        private static double s_lastDeriveMs = double.NaN;
        private static double s_lastSnapshotMs;
        private static double s_lastScanMs;
        /// <summary>
        /// Worst single frame spent applying rewrites since the last publish.
        /// </summary>
        private static double s_worstRewriteFrameMs;
        /// <summary>
        /// Finished rewrite jobs from the worker, moved into s_rewriteReady on the main thread.
        /// </summary>
        private static readonly ConcurrentQueue<Rewrite> s_rewriteDone = new();
        private static readonly List<Rewrite> s_rewriteReady = new();

        /// <summary>
        /// Whether the external terrain mod's hooks have been looked up; the lookup happens once.
        /// </summary>
        private static bool s_voxheimResolved;
        /// <summary>
        /// The two possible hooks: one by zone index, one by the ZDO of a zone's compiler objects.
        /// </summary>
        private static Action<int, int> s_voxheimObserveBase;
        private static Action<ZDO> s_voxheimObserve;
        /// <summary>
        /// The mod's Service property, and the Phase property of the service's current type, both
        /// used for readiness.
        /// </summary>
        private static PropertyInfo s_voxheimService;
        private static PropertyInfo s_voxheimPhase;
        private static Type s_voxheimServiceType;
        private static float s_nextVoxheimPass;
        private static float s_nextPrewarm;
        private static int s_voxheimTriggered;
        private static bool s_giveUpWarned;
        /// <summary>
        /// Zones waiting for a trigger, with a set so each zone is queued once.
        /// </summary>
        private static readonly Queue<ShoreZone> s_voxheimZones = new();
        private static readonly HashSet<ShoreZone> s_voxheimPending = new();

        /// <summary>
        /// After a publish, records the timings, then schedules rewrites and notes the change for
        /// the external mod, the nature pass and distant ground. Each step has its own try, so one
        /// failure does not skip the rest.
        /// </summary>
        private static void OnPublished(ShoreWorld before, ShoreWorld world, double deriveMs, long start)
        {
            s_lastDeriveMs = deriveMs;
            s_lastSnapshotMs = MsSince(start);
            if (!s_enabled) return;
            long scan = Stopwatch.GetTimestamp();
            try { ScheduleRewrites(); }
            catch (Exception e) { WarnOnce("terrain rewrite scan", e); }
            try { NoteVoxheimChanges(before, world); }
            catch (Exception e) { WarnOnce("voxheim trigger", e); }
            try { NoteNatureChange(world); }
            catch (Exception e) { WarnOnce("nature removal", e); }
            try { OnPublishedDistant(world); }
            catch (Exception e) { WarnOnce("distant ground refresh", e); }
            s_lastScanMs = MsSince(scan);
        }

        /// <summary>
        /// Per-frame live work, with each part isolated the same way.
        /// </summary>
        private static void TickLive()
        {
            if (!s_enabled) return;
            try { ApplyRewrites(); }
            catch (Exception e) { WarnOnce("terrain rewrite", e); }
            try { TickVoxheim(); }
            catch (Exception e) { WarnOnce("voxheim trigger", e); }
            try { WarnIfGaveUp(); }
            catch (Exception e) { WarnOnce("registry give-up warning", e); }
            try { TickNature(); }
            catch (Exception e) { WarnOnce("nature removal", e); }
            try { TickPreviewMesh(); }
            catch (Exception e) { WarnOnce("terrain preview mesh", e); }
            try { TickDistant(); }
            catch (Exception e) { WarnOnce("distant terrain", e); }
        }

        /// <summary>
        /// Starts a new rewrite round, and the generation bump invalidates worker jobs queued in
        /// earlier rounds. Finished results are drained first, and ready jobs that no longer fit
        /// are dropped. Every loaded zone build whose stamp does not hold the new key gets a job.
        /// One without a stamp goes straight to the ready list; one with a stamp is refolded on the
        /// worker from its saved raw terrain.
        /// </summary>
        private static void ScheduleRewrites()
        {
            int generation = Interlocked.Increment(ref s_rewriteGeneration);
            s_worstRewriteFrameMs = 0d;
            DrainRewriteResults();
            var ready = new HashSet<Heightmap>();
            s_rewriteReady.RemoveAll(job => !StillValid(job));
            foreach (var job in s_rewriteReady) ready.Add(job.Map);
            var world = Committed;
            foreach (var map in Heightmap.GetAllHeightmaps())
            {
                // A map that already has a ready job keeps it and is not scheduled twice.
                if (map == null || map.IsDistantLod || ready.Contains(map)) continue;
                var data = map.m_buildData;
                if (!IsZoneBuild(data, out var zone)) continue;
                ulong key = world.ZoneKey(zone);
                var stamp = StampOf(data);
                if (stamp != null && stamp.Holds(key)) continue;
                var job = new Rewrite
                {
                    Map = map, Data = data, From = stamp, Zone = zone, World = world, Key = key,
                    Generation = generation, Order = DistanceOrder(data.m_center),
                };
                s_rewriteScheduled++;
                if (stamp == null)
                {
                    // Without a stamp there is no raw terrain to fold, so ApplyRewrite lets the
                    // game rebuild the zone.
                    s_rewriteReady.Add(job);
                    s_rewriteSorted = false;
                }
                else QueueRewrite(job);
            }
        }

        /// <summary>
        /// Dropped once a newer round has started.
        /// </summary>
        private static void QueueRewrite(Rewrite job)
            => CarveWorker.Enqueue(job, CarveWorker.Priority.Rewrite, job.Order, 0d,
                () => job.Generation == Volatile.Read(ref s_rewriteGeneration),
                () => RunRewrite(job));

        /// <summary>
        /// Refolds from the stamp's raw heights and mask with cached tiles, computing one missing
        /// tile per run. A failed fold yields the raw terrain unfolded, which ApplyRewrite writes
        /// like any other result.
        /// </summary>
        private static void RunRewrite(Rewrite job)
        {
            if (ComputeMissingTile(job.World, job.Zone)) { QueueRewrite(job); return; }
            BuildStamp result;
            try
            {
                result = Fold(job.World, job.Zone, job.From.Raw, job.From.RawMask, true);
                if (!result.Folded) { QueueRewrite(job); return; }
            }
            catch (Exception e)
            {
                WarnOnce("terrain rewrite fold", e);
                result = new BuildStamp(job.From.Raw, job.From.RawMask, false, 0, null, null);
            }
            job.Result = result;
            s_rewriteDone.Enqueue(job);
        }

        /// <summary>
        /// Main thread only. It sorts the ready list by distance when the list has changed, then
        /// applies from the nearest job. It stops after four rewrites that changed the shown
        /// ground, or after 6 ms; jobs that only restamp do not count toward the four. Every job
        /// taken is removed, whether it was applied or skipped.
        /// </summary>
        private static void ApplyRewrites()
        {
            DrainRewriteResults();
            if (s_rewriteReady.Count == 0) return;
            if (!s_rewriteSorted)
            {
                s_rewriteReady.Sort((a, b) => a.Order.CompareTo(b.Order));
                s_rewriteSorted = true;
            }
            long start = Stopwatch.GetTimestamp();
            int applied = 0, taken = 0;
            while (taken < s_rewriteReady.Count && applied < MaxRewritesPerFrame)
            {
                var job = s_rewriteReady[taken++];
                try { if (ApplyRewrite(job)) applied++; }
                catch (Exception e) { WarnOnce("terrain rewrite apply", e); }
                // The budget is checked after each job, so one slow job can overrun it.
                if (MsSince(start) >= RewriteFrameBudgetMs) break;
            }
            s_rewriteReady.RemoveRange(0, taken);
            s_worstRewriteFrameMs = Math.Max(s_worstRewriteFrameMs, MsSince(start));
        }

        private static void DrainRewriteResults()
        {
            while (s_rewriteDone.TryDequeue(out var job))
            {
                s_rewriteReady.Add(job);
                s_rewriteSorted = false;
            }
        }

        /// <summary>
        /// Same map, same build data and same stamp as when scheduled, with the zone key unchanged.
        /// </summary>
        private static bool StillValid(Rewrite job)
            => job.Map != null && ReferenceEquals(job.Map.m_buildData, job.Data)
               && ReferenceEquals(StampOf(job.Data), job.From) && Committed.ZoneKey(job.Zone) == job.Key;

        /// <summary>
        /// Checks everything again, because the build may have been replaced while the job waited.
        /// An unstamped build is dropped so the game rebuilds it. A result with bit-identical
        /// heights and equal paint is only restamped, with no mesh refresh. Otherwise the heights
        /// and mask are written, the map is poked and its grass is reset. Returns true only when
        /// the shown ground may change.
        /// </summary>
        private static bool ApplyRewrite(Rewrite job)
        {
            var map = job.Map;
            var data = job.Data;
            if (map == null || !ReferenceEquals(map.m_buildData, data) || !ReferenceEquals(StampOf(data), job.From)
                || ZNet.instance == null || WorldGenerator.instance == null)
                return false;
            if (job.From == null)
            {
                // An unstamped build is dropped and rebuilt by the game itself.
                map.m_buildData = null;
                map.Poke(0, false);
                s_reloaded++;
                return true;
            }
            if (Committed.ZoneKey(job.Zone) != job.Key) return false;
            var result = job.Result;
            if (SameHeights(job.From, result) && SamePaint(job.From, result))
            {
                SetStamp(data, result);
                // The applied record moves along only if it still pointed at the old stamp.
                if (ReferenceEquals(AppliedStamp(map), job.From)) SetApplied(map, result);
                s_restamped++;
                return false;
            }
            Write(data, result);
            SetStamp(data, result);
            map.Poke(0, false);
            var clutter = ClutterSystem.instance;
            if (clutter != null) clutter.ResetGrass(map.transform.position, GrassResetRadius);
            s_rewritten++;
            return true;
        }

        /// <summary>
        /// Two null deltas are equal, while one null is not. Values are compared by bit pattern, so
        /// 0 and -0 count as different.
        /// </summary>
        private static bool SameHeights(BuildStamp a, BuildStamp b)
        {
            var x = a.Delta;
            var y = b.Delta;
            if (x == null || y == null) return x == y;
            for (int i = 0; i < x.Length; i++)
                if (BitConverter.DoubleToInt64Bits(x[i]) != BitConverter.DoubleToInt64Bits(y[i])) return false;
            return true;
        }

        /// <summary>
        /// Same null rule as SameHeights, but values are compared by value.
        /// </summary>
        private static bool SamePaint(BuildStamp a, BuildStamp b)
        {
            var x = a.Paint;
            var y = b.Paint;
            if (x == null || y == null) return x == y;
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i]) return false;
            return true;
        }

        // The Voxheim mod keeps its own copy of terrain; a changed carve tells it to rebase.
        private static bool VoxheimPresent()
        {
            // Resolved once per session. It looks up the external assembly by name and prefers its
            // static ObserveBaseChanged(int, int), falling back to ObserveZdoChanged(ZDO). The
            // Service property is kept for readiness checks. Any binding error leaves both hooks
            // null.
            if (s_voxheimResolved) return s_voxheimObserveBase != null || s_voxheimObserve != null;
            s_voxheimResolved = true;
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                Assembly voxheim = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetName().Name == "Voxheim") { voxheim = assembly; break; }
                if (voxheim == null) return false;
                var runtime = voxheim.GetType("Voxheim.Unity.AuthoritySessionRuntime", false);
                var observeBase = runtime?.GetMethod("ObserveBaseChanged", statics, null,
                    new[] { typeof(int), typeof(int) }, null);
                if (observeBase != null && observeBase.ReturnType == typeof(void))
                {
                    s_voxheimObserveBase = (Action<int, int>)Delegate.CreateDelegate(typeof(Action<int, int>), observeBase);
                    s_voxheimService = runtime.GetProperty("Service", statics);
                    Plugin.Log.LogInfo("[RiversAndLakes] voxheim found: a changed shoreline carve rebases its loaded zones");
                    return true;
                }
                var observe = runtime?.GetMethod("ObserveZdoChanged", statics, null, new[] { typeof(ZDO) }, null);
                if (observe == null || observe.ReturnType != typeof(void))
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] voxheim found, but not its change hook: its loaded zones pick up a changed shoreline carve only when they re-materialize");
                    return false;
                }
                s_voxheimObserve = (Action<ZDO>)Delegate.CreateDelegate(typeof(Action<ZDO>), observe);
                s_voxheimService = runtime.GetProperty("Service", statics);
                // With only the ZDO hook, zones without compiler objects cannot be told; the
                // warning says so.
                if (voxheim.GetType("Voxheim.Unity.AuthorityCarrierPrefab", false) != null)
                    Plugin.Log.LogWarning("[RiversAndLakes] this voxheim keeps its zones on its own carrier and has no ObserveBaseChanged: only zones with terrain edits rebase on a changed shoreline carve, the rest when they re-materialize (update voxheim)");
                else
                    Plugin.Log.LogInfo("[RiversAndLakes] voxheim found (ZDO observer): a changed shoreline carve rebases its loaded zones");
            }
            catch (Exception e)
            {
                s_voxheimObserveBase = null;
                s_voxheimObserve = null;
                Plugin.Log.LogWarning("[RiversAndLakes] voxheim found, but its change hook failed to bind: " + e.Message);
            }
            return s_voxheimObserveBase != null || s_voxheimObserve != null;
        }

        /// <summary>
        /// Ready when there is no Service property, and not ready while the service is null.
        /// Otherwise it is ready when the service type has no Phase property or its Phase reads
        /// "Ready". The Phase property is looked up again whenever the service's runtime type
        /// changes. A reflection error counts as ready.
        /// </summary>
        private static bool VoxheimReady()
        {
            if (s_voxheimService == null) return true;
            try
            {
                var service = s_voxheimService.GetValue(null, null);
                if (service == null) return false;
                if (s_voxheimServiceType != service.GetType())
                {
                    s_voxheimServiceType = service.GetType();
                    s_voxheimPhase = s_voxheimServiceType.GetProperty("Phase",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                return s_voxheimPhase == null || s_voxheimPhase.GetValue(service, null)?.ToString() == "Ready";
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Server only, with a hook bound and ready; each changed zone is queued once.
        /// </summary>
        private static void NoteVoxheimChanges(ShoreWorld before, ShoreWorld after)
        {
            if (!IsServer || !VoxheimPresent() || !VoxheimReady()) return;
            foreach (var zone in ShoreWorld.ChangedZones(before, after))
                if (s_voxheimPending.Add(zone)) s_voxheimZones.Enqueue(zone);
        }

        /// <summary>
        /// Two timers: trigger passes every 0.25 s while zones wait, and prewarm passes every
        /// second. The timers advance before the checks, so a pass that finds the mod missing or
        /// not ready clears the queue and waits for the next slot.
        /// </summary>
        private static void TickVoxheim()
        {
            float now = Time.unscaledTime;
            bool trigger = s_voxheimZones.Count > 0 && now >= s_nextVoxheimPass;
            bool prewarm = now >= s_nextPrewarm;
            if (!trigger && !prewarm) return;
            if (trigger) s_nextVoxheimPass = now + VoxheimPassSeconds;
            if (prewarm) s_nextPrewarm = now + PrewarmPassSeconds;
            if (!IsServer || !VoxheimPresent() || !VoxheimReady() || ZDOMan.instance == null)
            {
                s_voxheimZones.Clear();
                s_voxheimPending.Clear();
                return;
            }
            var world = Committed;
            if (trigger) TriggerVoxheim(world);
            if (prewarm) Prewarm(world);
        }

        /// <summary>
        /// Takes at most 16 zones, counted at the start, so zones re-queued during the pass are not
        /// revisited in it. Without the base hook a zone needs compiler ZDOs, and a zone without
        /// any is dropped. A zone whose tiles are not all cached goes to the back of the queue
        /// while its tiles are queued, so the mod is told only once the carve can fold.
        /// </summary>
        private static void TriggerVoxheim(ShoreWorld world)
        {
            var compilers = new List<ZDO>();
            for (int n = Math.Min(VoxheimZonesPerPass, s_voxheimZones.Count); n > 0; n--)
            {
                var zone = s_voxheimZones.Dequeue();
                compilers.Clear();
                if (s_voxheimObserveBase == null)
                {
                    FindCompilers(zone, compilers);
                    if (compilers.Count == 0) { s_voxheimPending.Remove(zone); continue; }
                }
                if (!QueueMissingTiles(world, zone, float.NaN))
                {
                    s_voxheimZones.Enqueue(zone);
                    continue;
                }
                s_voxheimPending.Remove(zone);
                if (s_voxheimObserveBase != null)
                {
                    s_voxheimObserveBase(zone.X, zone.Z);
                    s_voxheimTriggered++;
                }
                else
                {
                    foreach (var zdo in compilers)
                    {
                        s_voxheimObserve(zdo);
                        s_voxheimTriggered++;
                    }
                }
            }
        }

        /// <summary>
        /// Compiler ZDOs are found by prefab hash and kept only when their position falls inside
        /// the zone itself.
        /// </summary>
        private static void FindCompilers(ShoreZone zone, List<ZDO> result)
        {
            var objects = ZdoScratch.Objects;
            objects.Clear();
            ZdoScratch.Sectors.Clear();
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, ZdoScratch.Sectors);
            foreach (var zdo in objects)
            {
                if (zdo == null || zdo.GetPrefab() != ZdoScratch.CompilerPrefab) continue;
                var p = zdo.GetPosition();
                if (ShoreZone.Of(p.x, p.z).Equals(zone)) result.Add(zdo);
            }
            objects.Clear();
        }

        /// <summary>
        /// Queues each uncached tile at prewarm priority and returns true only when none was
        /// missing. A NaN order is replaced, once, by the distance order of the zone's position.
        /// </summary>
        private static bool QueueMissingTiles(ShoreWorld world, ShoreZone zone, float order)
        {
            bool all = true;
            var fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
            {
                if (Tiles.Contains(fold[i].Tile)) continue;
                if (all && float.IsNaN(order))
                    order = DistanceOrder(new Vector3(zone.X * ZoneMetres, 0f, zone.Z * ZoneMetres));
                all = false;
                QueueTile(world, fold[i], CarveWorker.Priority.Prewarm, order, PrewarmJobSeconds);
            }
            return all;
        }

        /// <summary>
        /// Queues the tiles of carved zones around every peer and, on a host that is not dedicated,
        /// around the local reference position. It reaches out to the near simulation distance, at
        /// least 1 zone.
        /// </summary>
        private static void Prewarm(ShoreWorld world)
        {
            var zNet = ZNet.instance;
            if (world.Zones.Count == 0 || zNet == null) return;
            int radius = Math.Max(1, zNet.GetSyncedSimulationDistance().NearSimulationDistance);
            foreach (ZNetPeer peer in zNet.GetPeers())
                if (peer != null) PrewarmAround(world, peer.m_refPos, radius);
            if (!zNet.IsDedicated()) PrewarmAround(world, zNet.GetReferencePosition(), radius);
        }

        /// <summary>
        /// Covers a (2r + 1) × (2r + 1) block of zones. The order grows with the zone offset: one
        /// step diagonally gives 2 × 4096 = 8192, so nearer zones get smaller order values.
        /// </summary>
        private static void PrewarmAround(ShoreWorld world, Vector3 centre, int radius)
        {
            var at = ShoreZone.Of(centre.x, centre.z);
            for (int dz = -radius; dz <= radius; dz++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var zone = new ShoreZone(at.X + dx, at.Z + dz);
                    if (world.ZoneKey(zone) != 0)
                        QueueMissingTiles(world, zone, (dx * dx + dz * dz) * 4096f);
                }
        }

        /// <summary>
        /// Warns once per give-up; the flag resets when the registry stops reporting a give-up.
        /// </summary>
        private static void WarnIfGaveUp()
        {
            if (!PlanNetwork.RegistrySyncGaveUp) { s_giveUpWarned = false; return; }
            if (s_giveUpWarned) return;
            s_giveUpWarned = true;
            Plugin.Log.LogWarning(GaveUpMessage);
            var chat = Chat.instance;
            if (chat != null) chat.AddString(GaveUpMessage);
            var hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.TopLeft, GaveUpMessage, 0, null, false, true);
        }

        private static void AppendLiveStatus(StringBuilder text)
        {
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "  last registry change: derive {0:F1} ms, carve snapshot {1:F1} ms, rewrite scan {2:F1} ms; worst rewrite frame since {3:F1} ms\n",
                s_lastDeriveMs, s_lastSnapshotMs, s_lastScanMs, s_worstRewriteFrameMs));
            text.Append($"  loaded maps: {s_rewriteScheduled} rewrite(s) scheduled, {s_rewritten} rewritten, {s_restamped} restamped, " +
                $"{s_reloaded} reloaded, {s_rewriteReady.Count} ready to apply\n");
            text.Append(!IsServer ? "  voxheim: server only"
                : !s_voxheimResolved ? "  voxheim: not checked yet"
                : s_voxheimObserveBase == null && s_voxheimObserve == null ? "  voxheim: absent (or its observer is missing)"
                : $"  voxheim: {(VoxheimReady() ? "ready" : "not ready")}, {s_voxheimZones.Count} zone(s) awaiting trigger, " +
                  (s_voxheimObserveBase != null
                      ? $"{s_voxheimTriggered} zone(s) rebased (ObserveBaseChanged)"
                      : $"{s_voxheimTriggered} compiler(s) triggered (ObserveZdoChanged)"));
        }

        // ---- Nature pass (server): trees, rocks and plants follow the changed ground ----

        private static bool s_naturePending;
        /// <summary>
        /// The time the pending pass becomes due, in realtime seconds.
        /// </summary>
        private static float s_natureDue;
        /// <summary>
        /// Pass counter. A job runs, and its result counts, only while its pass is the current one.
        /// </summary>
        private static int s_naturePass;
        /// <summary>
        /// Snapshot of the running pass, or null when no pass is running.
        /// </summary>
        private static ShoreWorld s_natureLatest;
        /// <summary>
        /// Jobs of the running pass not yet applied, and how many it queued.
        /// </summary>
        private static int s_natureLeft;
        private static int s_natureZones;
        private static int s_natureMovedThisPass;
        private static int s_natureRemovedThisPass;
        /// <summary>
        /// Armed once a snapshot with zones is published; the position-follow postfix does nothing
        /// before that.
        /// </summary>
        private static bool s_natureFollow;
        private static bool s_natureFollowPatched;
        private static int s_natureRemoved;
        private static int s_natureMoved;
        private static int s_naturePasses;
        private static int s_natureAborted;
        private static int s_natureFollowed;
        /// <summary>
        /// The snapshot whose ground the nature of all zones matches, except for the zones listed
        /// in s_natureSeen.
        /// </summary>
        private static ShoreWorld s_natureBase = ShoreWorld.Empty;
        /// <summary>
        /// Zones whose nature matches another snapshot, because they were generated later or
        /// finished by an aborted pass.
        /// </summary>
        private static readonly Dictionary<ShoreZone, ShoreWorld> s_natureSeen = new();
        /// <summary>
        /// Zones finished in the running pass.
        /// </summary>
        private static readonly HashSet<ShoreZone> s_natureFinished = new();
        private static readonly ConcurrentQueue<NatureJob> s_natureDone = new();
        /// <summary>
        /// Nature classification by prefab hash. It is cleared when the scene instance changes,
        /// together with the planted-crop and ore sets.
        /// </summary>
        private static readonly Dictionary<int, NatureInfo> s_natureByPrefab = new();
        private static HashSet<int> s_plantedCrops;
        private static HashSet<int> s_oreItems;
        private static int s_natureSceneId;
        /// <summary>
        /// Vegetation prefab hashes for the current zone system instance.
        /// </summary>
        private static HashSet<int> s_vegetation;
        private static int s_vegetationSystemId;

        /// <summary>
        /// The snapshot a zone's objects were placed or last moved against.
        /// </summary>
        private static ShoreWorld NatureRef(ShoreZone zone)
            => s_natureSeen.TryGetValue(zone, out var world) ? world : s_natureBase;

        /// <summary>
        /// Patches ZDO.InternalSetPosition so that loaded nature objects follow vertical moves;
        /// FindInstance is only checked to exist. If this fails, moved objects keep their old shown
        /// height until they reload.
        /// </summary>
        private static void ApplyNatureFollow(Harmony harmony)
        {
            try
            {
                var setPosition = AccessTools.Method(typeof(ZDO), "InternalSetPosition");
                var findInstance = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.FindInstance), new[] { typeof(ZDO) });
                if (setPosition == null || findInstance == null)
                    throw new MissingMethodException("ZDO.InternalSetPosition or ZNetScene.FindInstance is missing");
                harmony.Patch(setPosition, postfix: new HarmonyMethod(typeof(ShoreTerrain), nameof(InternalSetPositionPostfix)));
                s_natureFollowPatched = true;
            }
            catch (Exception e)
            {
                s_natureFollowPatched = false;
                Plugin.Log.LogWarning("[RiversAndLakes] moved trees/rocks show their new height only once reloaded (a ZDO method changed): " + e.Message);
            }
        }

        /// <summary>
        /// Any snapshot with zones arms the follow patch. On the server, a plan edit aborts a
        /// running pass and schedules a new one two seconds later, so a burst of edits gives one
        /// pass. Any other kind of change, or a client, takes the new snapshot as the baseline and
        /// moves nothing.
        /// </summary>
        private static void NoteNatureChange(ShoreWorld world)
        {
            if (world.Zones.Count > 0) s_natureFollow = true;
            if (PlanNetwork.LastChange != PlanNetwork.RegistryChange.Edit || !IsServer)
            {
                ResetNature(world);
                return;
            }
            AbortNaturePass();
            s_naturePending = true;
            s_natureDue = Time.realtimeSinceStartup + NatureSettleSeconds;
        }

        /// <summary>
        /// Sets a new baseline. The pass counter drops in-flight jobs, and the records, finished
        /// zones, queued results and pending edits are all cleared.
        /// </summary>
        private static void ResetNature(ShoreWorld world)
        {
            Interlocked.Increment(ref s_naturePass);
            s_natureBase = world;
            s_natureSeen.Clear();
            s_natureFinished.Clear();
            s_naturePending = false;
            s_natureLatest = null;
            s_natureLeft = 0;
            while (s_natureDone.TryDequeue(out _)) { }
            ClearNatureEdits();
        }

        private static void ClearNatureEdits() => NatureScratch.Edits.Clear();

        /// <summary>
        /// Zones finished by the interrupted pass already match its snapshot, so they record it.
        /// The next pass then moves them only by the difference since.
        /// </summary>
        private static void AbortNaturePass()
        {
            if (s_natureLatest == null) return;
            foreach (var zone in s_natureFinished) s_natureSeen[zone] = s_natureLatest;
            Interlocked.Increment(ref s_naturePass);
            s_natureFinished.Clear();
            s_natureLatest = null;
            s_natureLeft = 0;
            s_natureAborted++;
        }

        /// <summary>
        /// A zone generated now places its nature on the current ground, so it records the current
        /// snapshot when that differs from its reference.
        /// </summary>
        private static void NoteGenerated(ShoreZone zone)
        {
            if (!IsServer) return;
            var world = Committed;
            if (NatureRef(zone).ZoneKey(zone) != world.ZoneKey(zone)) s_natureSeen[zone] = world;
        }

        /// <summary>
        /// __state records whether the zone was not generated before the call.
        /// </summary>
        private static void SpawnZonePrefix(ZoneSystem __instance, Vector2s zoneID, out bool __state)
        {
            __state = false;
            if (!s_enabled) return;
            try { __state = !__instance.IsZoneGenerated(zoneID); }
            catch (Exception e) { WarnOnce("zone generation record", e); }
        }

        /// <summary>
        /// A zone that has just become generated is noted.
        /// </summary>
        private static void SpawnZonePostfix(ZoneSystem __instance, Vector2s zoneID, bool __result, bool __state)
        {
            if (!__state || !__result || !s_enabled) return;
            try
            {
                if (__instance.IsZoneGenerated(zoneID))
                    NoteGenerated(new ShoreZone((int)zoneID.x, (int)zoneID.y));
            }
            catch (Exception e) { WarnOnce("zone generation record", e); }
        }

        /// <summary>
        /// Server only: applies queued edits first, then finished jobs, then starts a new pass when
        /// one is due and none is running.
        /// </summary>
        private static void TickNature()
        {
            if (!IsServer || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
                return;
            ApplyNatureEdits();
            ApplyNatureResults();
            if (s_naturePending && s_natureLatest == null && Time.realtimeSinceStartup >= s_natureDue)
                StartNaturePass();
        }

        /// <summary>
        /// Starts a pass against the committed snapshot, covering the zones that changed since the
        /// baseline plus every recorded zone, and skipping those whose reference key equals the
        /// current one. Zones not generated yet are forgotten, because they will generate on the
        /// current ground. Loaded zones lend their raw heights, and the rest are built on the
        /// worker. With nothing queued, the pass completes at once.
        /// </summary>
        private static void StartNaturePass()
        {
            var world = Committed;
            s_naturePending = false;
            int pass = Interlocked.Increment(ref s_naturePass);
            s_natureLatest = world;
            s_natureFinished.Clear();
            s_natureMovedThisPass = 0;
            s_natureRemovedThisPass = 0;
            var zones = new HashSet<ShoreZone>(ShoreWorld.ChangedZones(s_natureBase, world));
            foreach (var kv in s_natureSeen) zones.Add(kv.Key);
            var raws = new Dictionary<ShoreZone, float[]>();
            foreach (var map in Heightmap.GetAllHeightmaps())
            {
                if (map == null || map.IsDistantLod || !IsZoneBuild(map.m_buildData, out var zone)) continue;
                var raw = StampOf(map.m_buildData)?.Raw;
                if (raw != null) raws[zone] = raw;
            }
            // Captured for RawBase on the worker.
            if (s_builder == null) s_builder = HeightmapBuilder.instance;
            var zoneSystem = ZoneSystem.instance;
            int queued = 0;
            foreach (var zone in zones)
            {
                var before = NatureRef(zone);
                if (before.ZoneKey(zone) == world.ZoneKey(zone)) continue;
                if (!zoneSystem.IsZoneGenerated(new Vector2s(zone.X, zone.Z)))
                {
                    s_natureSeen.Remove(zone);
                    continue;
                }
                raws.TryGetValue(zone, out var zoneRaw);
                QueueNature(new NatureJob
                {
                    Zone = zone, Before = before, After = world, Pass = pass, Raw = zoneRaw,
                    Order = DistanceOrder(new Vector3(zone.X * ZoneMetres, 0f, zone.Z * ZoneMetres)),
                });
                queued++;
            }
            s_natureLeft = queued;
            s_natureZones = queued;
            if (queued == 0) CompleteNaturePass();
        }

        /// <summary>
        /// Dropped once its pass is no longer current.
        /// </summary>
        private static void QueueNature(NatureJob job)
            => CarveWorker.Enqueue(job, CarveWorker.Priority.Nature, job.Order, 0d,
                () => job.Pass == Volatile.Read(ref s_naturePass),
                () => RunNature(job));

        /// <summary>
        /// Each run does one thing and queues itself again: build the raw base, then compute one
        /// missing tile of the before snapshot, then one of the after snapshot, then fold both and
        /// the after water from cached tiles. A missing raw base or an exception marks the job
        /// failed. Either way, the result goes to the main thread.
        /// </summary>
        private static void RunNature(NatureJob job)
        {
            try
            {
                if (job.Raw == null)
                {
                    job.Raw = RawBase(job.Zone);
                    if (job.Raw != null) { QueueNature(job); return; }
                    job.Failed = true;
                }
                else
                {
                    // Before tiles are computed first, one per run.
                    if (ComputeOneMissingTile(job.Before, job.Zone) || ComputeOneMissingTile(job.After, job.Zone))
                    {
                        QueueNature(job);
                        return;
                    }
                    if (!TryFoldCached(job.Before, job.Zone, job.Raw, out var before)
                        || !TryFoldCached(job.After, job.Zone, job.Raw, out var after)
                        || !TryWaterCached(job.After, job.Zone, out var water))
                    {
                        QueueNature(job);
                        return;
                    }
                    job.BeforeDelta = before;
                    job.AfterDelta = after;
                    job.AfterWater = water;
                }
            }
            catch (Exception e)
            {
                WarnOnce("nature pass", e);
                job.Failed = true;
            }
            s_natureDone.Enqueue(job);
        }

        private static bool ComputeOneMissingTile(ShoreWorld world, ShoreZone zone)
        {
            var fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
                if (!Tiles.Contains(fold[i].Tile))
                {
                    ComputeTile(world, fold[i]);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// False only when a missing tile left the fold unfolded. An exception is logged and gives
        /// true with a null delta.
        /// </summary>
        private static bool TryFoldCached(ShoreWorld world, ShoreZone zone, float[] raw, out float[] delta)
        {
            delta = null;
            try
            {
                var stamp = Fold(world, zone, raw, null, true);
                if (!stamp.Folded) return false;
                delta = stamp.Delta;
            }
            catch (Exception e) { WarnOnce("nature fold", e); }
            return true;
        }

        /// <summary>
        /// WaterZone's own result tells whether all tiles were there. An exception gives true with
        /// no water.
        /// </summary>
        private static bool TryWaterCached(ShoreWorld world, ShoreZone zone, out float[] water)
        {
            water = null;
            try { return world.WaterZone(zone, CachedTile, out water); }
            catch (Exception e)
            {
                WarnOnce("nature water", e);
                water = null;
                return true;
            }
        }

        /// <summary>
        /// Applies at least one result, then keeps going until 2 ms have passed.
        /// </summary>
        private static void ApplyNatureResults()
        {
            long start = Stopwatch.GetTimestamp();
            do
            {
                if (!s_natureDone.TryDequeue(out var job)) break;
                ApplyNature(job);
            } while (MsSince(start) < NatureFrameBudgetMs);
        }

        /// <summary>
        /// Results of an older pass are ignored. If the zone's reference changed while the job ran,
        /// for instance because the zone was generated, the job is cleared and run again against
        /// the new reference. A failed job finishes its zone with no edits.
        /// </summary>
        private static void ApplyNature(NatureJob job)
        {
            if (job.Pass != s_naturePass) return;
            var before = NatureRef(job.Zone);
            if (!ReferenceEquals(before, job.Before))
            {
                job.Before = before;
                job.BeforeDelta = null;
                job.AfterDelta = null;
                job.AfterWater = null;
                job.Failed = false;
                QueueNature(job);
                return;
            }
            if (!job.Failed)
            {
                try { ShapeNature(job.Zone, job.Raw, job.BeforeDelta, job.AfterDelta, job.AfterWater); }
                catch (Exception e) { WarnOnce("nature scan", e); }
            }
            s_natureFinished.Add(job.Zone);
            // The last job completes the pass.
            if (--s_natureLeft <= 0) CompleteNaturePass();
        }

        /// <summary>
        /// The pass's snapshot becomes the baseline. Records are removed for zones the pass
        /// finished and for zones whose reference already has the latest key. The counts are logged
        /// when anything moved or was removed.
        /// </summary>
        private static void CompleteNaturePass()
        {
            var latest = s_natureLatest;
            s_natureBase = latest;
            var done = new List<ShoreZone>();
            foreach (var kv in s_natureSeen)
                if (s_natureFinished.Contains(kv.Key) || kv.Value.ZoneKey(kv.Key) == latest.ZoneKey(kv.Key))
                    done.Add(kv.Key);
            foreach (var zone in done) s_natureSeen.Remove(zone);
            s_natureFinished.Clear();
            s_natureLatest = null;
            s_natureLeft = 0;
            s_naturePasses++;
            if (s_natureMovedThisPass > 0 || s_natureRemovedThisPass > 0)
                Plugin.Log.LogInfo($"[RiversAndLakes] shoreline carve: {s_natureMovedThisPass} tree(s)/rock(s)/plant(s) move with the ground, " +
                    $"{s_natureRemovedThisPass} plant(s) in the water or on new cliffs are removed, in {s_natureZones} changed zone(s)");
        }

        /// <summary>
        /// Decides each object's fate and queues removals and vertical moves as edits;
        /// ApplyNatureEdits carries them out on later frames.
        /// </summary>
        private static void ShapeNature(ShoreZone zone, float[] raw, float[] before, float[] after, float[] water)
        {
            var objects = ZdoScratch.Objects;
            objects.Clear();
            ZdoScratch.Sectors.Clear();
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, ZdoScratch.Sectors);
            var locations = NearLocations(zone);
            var edits = NatureScratch.Edits;
            foreach (var zdo in objects)
            {
                var fate = NatureFateOf(zdo, zone, raw, before, after, water, locations, out _, out float change);
                if (fate == NatureFate.Removes)
                {
                    edits.Enqueue(new NatureEdit { Id = zdo.m_uid, Remove = true });
                    s_natureRemovedThisPass++;
                }
                else if (fate == NatureFate.Moves)
                {
                    edits.Enqueue(new NatureEdit { Id = zdo.m_uid, Change = change });
                    s_natureMovedThisPass++;
                }
            }
            objects.Clear();
        }

        /// <summary>
        /// Objects that are not nature, lie outside this zone, or stand inside a location's
        /// exterior radius stay put. Stones sample the ground over their footprint times their
        /// instance scale, and other objects at a single point. The ground change is returned with
        /// the fate.
        /// </summary>
        private static NatureFate NatureFateOf(ZDO zdo, ShoreZone zone, float[] raw, float[] before,
            float[] after, float[] water, List<Vector4> locations, out Vector3 position, out float change)
        {
            position = default;
            change = 0f;
            if (zdo == null) return NatureFate.Stays;
            var info = NatureOf(zdo);
            if (!info.Nature) return NatureFate.Stays;
            position = zdo.GetPosition();
            if (!ShoreZone.Of(position.x, position.z).Equals(zone) || InsideLocation(locations, position))
                return NatureFate.Stays;
            float footprint = info.Kind == NatureKind.Stone ? info.Footprint * InstanceScale(zdo, info.Scale) : 0f;
            var ground = ShoreTiles.SampleNatureGround(zone, position.x, position.z, footprint,
                raw, before, after, water, PlanSurfaces.OceanLevel);
            change = ground.Change;
            return ShoreTiles.NatureFateOf(info.Kind, position.y, ground);
        }

        /// <summary>
        /// A non-uniform scale uses its larger horizontal component, a scalar scale comes next, and
        /// with neither the prefab's own scale applies.
        /// </summary>
        private static float InstanceScale(ZDO zdo, float prefabScale)
        {
            var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale != Vector3.zero) return Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            return zdo.GetFloat(ZDOVars.s_scaleScalarHash, out float scalar) ? Mathf.Abs(scalar) : prefabScale;
        }

        // The game's placed location instances near a zone, as (x, z, exterior radius², 0).
        internal static List<Vector4> NearLocations(ShoreZone zone)
        {
            // Placed location instances in the 5 × 5 block of zones around the zone. Returns the
            // scratch list shared with LoadedLocations, valid until the next call of either.
            var near = NatureScratch.Locations;
            near.Clear();
            var all = ZoneSystem.instance.m_locationInstances;
            for (int cz = -LocationZoneReach; cz <= LocationZoneReach; cz++)
                for (int cx = -LocationZoneReach; cx <= LocationZoneReach; cx++)
                {
                    if (!all.TryGetValue(new Vector2s(zone.X + cx, zone.Z + cz), out var instance)
                        || !instance.m_placed || instance.m_location == null) continue;
                    float r = instance.m_location.m_exteriorRadius;
                    near.Add(new Vector4(instance.m_position.x, instance.m_position.z, r * r, 0f));
                }
            return near;
        }

        /// <summary>
        /// Each entry's y holds the z coordinate and its z the squared radius; only points strictly
        /// inside count.
        /// </summary>
        internal static bool InsideLocation(List<Vector4> locations, Vector3 p)
        {
            for (int i = 0; i < locations.Count; i++)
            {
                var c = locations[i];
                float dx = p.x - c.x, dz = p.z - c.y;
                if (dx * dx + dz * dz < c.z) return true;
            }
            return false;
        }

        /// <summary>
        /// At most 64 edits per frame, skipping ZDOs that are gone since. Ownership is claimed for
        /// this session before the ZDO is changed.
        /// </summary>
        private static void ApplyNatureEdits()
        {
            var edits = NatureScratch.Edits;
            var zdos = ZDOMan.instance;
            for (int i = 0; i < MaxNatureEditsPerFrame && edits.Count > 0; i++)
            {
                var edit = edits.Dequeue();
                var zdo = zdos.GetZDO(edit.Id);
                if (zdo == null) continue;
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (edit.Remove)
                {
                    zdos.DestroyZDO(zdo);
                    s_natureRemoved++;
                }
                else
                {
                    var position = zdo.GetPosition();
                    // Raises or lowers the ZDO by the edit's Change.
                    position.y += edit.Change;
                    zdo.SetPosition(position);
                    s_natureMoved++;
                }
            }
        }

        /// <summary>
        /// Runs only on the main thread, and only once some carve exists.
        /// </summary>
        private static void InternalSetPositionPostfix(ZDO __instance)
        {
            if (!s_natureFollow || Thread.CurrentThread.ManagedThreadId != s_mainThread) return;
            try { FollowZdo(__instance); }
            catch (Exception e) { WarnOnce("nature follow", e); }
        }

        // A loaded nature instance whose ZDO moved vertically follows it.
        private static void FollowZdo(ZDO zdo)
        {
            // Only a pure vertical move is followed: same x and z, different y, on a nature
            // object. The static flag is lifted for the move and put back afterwards.
            var scene = ZNetScene.instance;
            var view = scene != null ? scene.FindInstance(zdo) : null;
            if (view == null) return;
            var transform = view.transform;
            var shown = transform.position;
            var target = zdo.GetPosition();
            if (shown.y == target.y || shown.x != target.x || shown.z != target.z || !IsNature(zdo)) return;
            var go = view.gameObject;
            bool wasStatic = go.isStatic;
            go.isStatic = false;
            transform.position = target;
            go.isStatic = wasStatic;
            s_natureFollowed++;
        }

        internal static bool IsNature(ZDO zdo) => NatureOf(zdo).Nature;

        /// <summary>
        /// Bark kinds map to trees, ore-dropping stones to ore, and other stones to stones.
        /// </summary>
        internal static ClearKinds ClearKindOf(ZDO zdo)
        {
            var info = NatureOf(zdo);
            if (!info.Nature) return ClearKinds.None;
            if (info.Kind == NatureKind.Bark) return ClearKinds.Trees;
            return info.Ore ? ClearKinds.Ore : ClearKinds.Stones;
        }

        /// <summary>
        /// Rebuilt when the zone system instance changes; the hashes are of prefab names.
        /// </summary>
        internal static bool IsVegetation(int prefabHash)
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null) return false;
            if (s_vegetation == null || s_vegetationSystemId != zoneSystem.GetInstanceID())
            {
                var set = new HashSet<int>();
                if (zoneSystem.m_vegetation != null)
                    foreach (var vegetation in zoneSystem.m_vegetation)
                        if (vegetation != null && vegetation.m_prefab != null)
                            set.Add(vegetation.m_prefab.name.GetStableHashCode());
                s_vegetation = set;
                s_vegetationSystemId = zoneSystem.GetInstanceID();
            }
            return s_vegetation.Contains(prefabHash);
        }

        /// <summary>
        /// A placeable piece with a non-zero creator is treated as not nature.
        /// </summary>
        private static NatureInfo NatureOf(ZDO zdo)
        {
            var info = NatureInfoOf(zdo.GetPrefab());
            // A placed piece with a creator is the players' own.
            if (info.Placeable && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                info.Nature = false;
            return info;
        }

        /// <summary>
        /// Classifies a prefab once per scene instance. Nature means a prefab exists; it is no
        /// piece, or a placeable piece (one without WearNTear or Plant); it has no Character,
        /// ItemDrop, Floating or ZSyncTransform; it is not a planted crop; and it is a tree,
        /// pickable, mine rock or destructible. Stone covers mine rocks, plus destructibles that
        /// are neither trees nor pickables and take no chop damage; everything else natural is
        /// bark.
        /// </summary>
        private static NatureInfo NatureInfoOf(int prefabHash)
        {
            var scene = ZNetScene.instance;
            int sceneId = scene.GetInstanceID();
            if (sceneId != s_natureSceneId || s_plantedCrops == null)
            {
                s_natureByPrefab.Clear();
                s_plantedCrops = PlantedCrops(scene);
                s_oreItems = OreItems(scene);
                s_natureSceneId = sceneId;
            }
            if (s_natureByPrefab.TryGetValue(prefabHash, out var info)) return info;
            var prefab = scene.GetPrefab(prefabHash);
            var destructible = prefab != null ? prefab.GetComponent<Destructible>() : null;
            bool tree = prefab != null && prefab.GetComponent<TreeBase>() != null;
            bool pickable = prefab != null && prefab.GetComponent<Pickable>() != null;
            bool rock = prefab != null && (prefab.GetComponent<MineRock>() != null
                || prefab.GetComponent<MineRock5>() != null);
            bool piece = prefab != null && prefab.GetComponent<Piece>() != null;
            info.Placeable = piece && prefab.GetComponent<WearNTear>() == null
                && prefab.GetComponent<Plant>() == null;
            info.Nature = prefab != null && (!piece || info.Placeable)
                && prefab.GetComponent<Character>() == null
                && prefab.GetComponent<ItemDrop>() == null
                && prefab.GetComponent<Floating>() == null
                && prefab.GetComponent<ZSyncTransform>() == null
                && !s_plantedCrops.Contains(prefabHash)
                && (tree || pickable || rock || destructible != null);
            if (info.Nature)
            {
                bool stone = rock || (!tree && !pickable && destructible != null
                    && ChopProof(destructible.m_damages.m_chop));
                info.Kind = stone ? NatureKind.Stone : NatureKind.Bark;
                var scale = prefab.transform.localScale;
                info.Scale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                // Only stones get a footprint, measured from their colliders.
                info.Footprint = stone ? Footprint(prefab) : 0f;
                info.Ore = stone && OreDrops(prefab);
            }
            s_natureByPrefab[prefabHash] = info;
            return info;
        }

        private static bool ChopProof(HitData.DamageModifier chop)
            => chop == HitData.DamageModifier.Immune || chop == HitData.DamageModifier.Ignore;

        // The XZ radius of the prefab's solid colliders around its root.
        private static float Footprint(GameObject prefab)
        {
            // Largest horizontal distance from the prefab root's axis to any corner of a solid
            // collider's local bounds, after taking the corner into root space. A 2 m box centred
            // on an unrotated root gives √2 ≈ 1.41 m. Inactive children are included.
            var toLocal = prefab.transform.worldToLocalMatrix;
            float radius = 0f;
            var colliders = NatureScratch.Colliders;
            colliders.Clear();
            prefab.GetComponentsInChildren(true, colliders);
            foreach (var collider in colliders)
            {
                if (collider == null || collider.isTrigger) continue;
                Bounds b;
                switch (collider)
                {
                    case BoxCollider box:
                        b = new Bounds(box.center, box.size);
                        break;
                    case SphereCollider sphere:
                        b = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
                        break;
                    case CapsuleCollider capsule:
                        var axis = Vector3.one * (2f * capsule.radius);
                        // The capsule's long axis spans its height, or its diameter when that is
                        // larger.
                        axis[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, 2f * capsule.radius);
                        b = new Bounds(capsule.center, axis);
                        break;
                    case MeshCollider mesh:
                        if (mesh.sharedMesh == null) continue;
                        b = mesh.sharedMesh.bounds;
                        break;
                    default:
                        continue;
                }
                var toRoot = toLocal * collider.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var transformed = toRoot.MultiplyPoint3x4(corner);
                    radius = Mathf.Max(radius, Mathf.Sqrt(transformed.x * transformed.x
                        + transformed.z * transformed.z));
                }
            }
            colliders.Clear();
            return radius;
        }

        // Rocks whose drop tables name an item a smelter takes.
        private static bool OreDrops(GameObject prefab)
        {
            // True when any of the prefab's drop tables lists an item in s_oreItems.
            var mine = prefab.GetComponent<MineRock>();
            var mine5 = prefab.GetComponent<MineRock5>();
            var destructible = prefab.GetComponent<DropOnDestroyed>();
            return (mine != null && DropsAny(mine.m_dropItems, s_oreItems))
                || (mine5 != null && DropsAny(mine5.m_dropItems, s_oreItems))
                || (destructible != null && DropsAny(destructible.m_dropWhenDestroyed, s_oreItems));
        }

        private static bool DropsAny(DropTable table, HashSet<int> items)
        {
            if (table?.m_drops == null) return false;
            foreach (var drop in table.m_drops)
                if (drop.m_item != null && items.Contains(drop.m_item.name.GetStableHashCode()))
                    return true;
            return false;
        }

        // Per scene: the items smelters convert.
        private static HashSet<int> OreItems(ZNetScene scene)
        {
            // Items that smelters take as input, by name hash.
            var items = new HashSet<int>();
            foreach (var prefab in scene.m_prefabs)
            {
                var smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (smelter == null || smelter.m_conversion == null) continue;
                foreach (var conversion in smelter.m_conversion)
                    if (conversion?.m_from != null)
                        items.Add(conversion.m_from.gameObject.name.GetStableHashCode());
            }
            return items;
        }

        // Pickables that grow from a planted crop and never respawn.
        private static HashSet<int> PlantedCrops(ZNetScene scene)
        {
            // Grown pickables of plants that never respawn and are not trees.
            var names = new HashSet<int>();
            foreach (var prefab in scene.m_prefabs)
            {
                var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null) continue;
                foreach (var grown in plant.m_grownPrefabs)
                {
                    var pickable = grown != null ? grown.GetComponent<Pickable>() : null;
                    if (pickable != null && pickable.m_respawnTimeMinutes <= 0f
                        && grown.GetComponent<TreeBase>() == null)
                        names.Add(grown.name.GetStableHashCode());
                }
            }
            return names;
        }

        private static void AppendNatureStatus(StringBuilder text)
        {
            // Reports the follow state, then, on the host only, the pass state with its progress.
            string follow = !s_natureFollowPatched ? "off (patch failed)"
                : s_natureFollow ? "armed" : "idle (nothing carved yet)";
            text.Append($"\n  nature follow (this peer): {follow}; {s_natureFollowed} loaded instance(s) moved to their ZDO");
            if (!IsServer)
            {
                text.Append("\n  nature pass: host only");
                return;
            }
            string pass = s_natureLatest != null
                ? $"pass running ({s_natureZones - s_natureLeft}/{s_natureZones} zones scanned)"
                : s_naturePending ? $"pass in {Math.Max(0f, s_natureDue - Time.realtimeSinceStartup):F1} s" : "idle";
            text.Append($"\n  nature pass: {pass}; {s_natureSeen.Count} zone record(s); {s_naturePasses} pass(es), " +
                $"{s_natureAborted} aborted; {s_natureMoved} moved, {s_natureRemoved} removed, {NatureQueued()} queued");
        }

        private static int NatureQueued() => NatureScratch.Edits.Count;

        // ---- Client preview of staged plans ----

        private static ShoreWorld s_preview;
        /// <summary>
        /// Preview counters and timing for Status. s_overlayGeneration invalidates overlay jobs
        /// from older preview states.
        /// </summary>
        private static int s_previewPublishes;
        private static double s_previewMs;
        private static int s_overlayGeneration;
        /// <summary>
        /// Per-thread flag set while WritePreviewMesh runs Generate, so GeneratePostfix ignores
        /// that call.
        /// </summary>
        [ThreadStatic] private static bool t_previewGenerate;
        private static bool s_previewMesh;
        private static int s_overlayRenders;
        private static int s_overlayFailures;
        private static double s_overlayRenderMs;
        /// <summary>
        /// Map and body of the pick in progress, read by the pick samplers; callers reset them in
        /// finally.
        /// </summary>
        private static Heightmap s_pickMap;
        private static Guid s_pickBody;
        /// <summary>
        /// Memo for MaxAbsDifference, keyed on the identity of its two arrays.
        /// </summary>
        private static float[] s_maxAbsOf;
        private static float[] s_maxAbsLess;
        private static float s_maxAbs;
        /// <summary>
        /// Zones where the preview differs from the committed snapshot; replaced as a whole, never
        /// changed in place.
        /// </summary>
        private static HashSet<ShoreZone> s_previewSet = new();
        private static readonly ShorePreviewLattices s_previewLattices = new();
        /// <summary>
        /// Preview failure messages already logged.
        /// </summary>
        private static readonly HashSet<string> s_previewFailures = new();

        // The committed build is never touched here; the preview edits the displayed mesh only.
        internal static ShoreWorld Preview => Volatile.Read(ref s_preview);
        /// <summary>
        /// The documents of the current preview, or null when none was built.
        /// </summary>
        internal static IReadOnlyList<PlanDocument> PreviewDocuments { get; private set; }

        /// <summary>
        /// True only when both the carve and the preview mesh patch are active.
        /// </summary>
        internal static bool PreviewAvailable => s_enabled && s_previewMesh;

        private static bool IsPreviewed(ShoreZone zone)
            => s_previewSet.Count > 0 && s_previewSet.Contains(zone);

        // Computes one missing tile of the zone's fold, if any; true when one was missing.
        private static bool ComputeMissingTile(ShoreWorld world, ShoreZone zone)
        {
            // Authoring folds, rewrites and overlays all use this one-tile step between re-queues.
            var fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
                if (!Tiles.Contains(fold[i].Tile))
                {
                    ComputeTile(world, fold[i]);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Builds a preview snapshot for the staged documents, with their lattices resolved against
        /// the committed snapshot; each failure message is logged once per session. An exception
        /// leaves no preview. The preview set is then recomputed over all zones, and overlays are
        /// rescheduled under a new generation.
        /// </summary>
        internal static void PublishPreview(IReadOnlyList<PlanDocument> documents,
            Func<Guid, SurfaceLattice> known)
        {
            if (!PreviewAvailable) return;
            // No documents clears the preview.
            if (documents == null || documents.Count == 0) { ClearPreview(); return; }
            var start = Stopwatch.GetTimestamp();
            ShoreWorld built;
            try
            {
                var failures = new List<PlanVolumes.ComponentFailure>();
                float level = PlanSurfaces.OceanLevel;
                var resolve = s_previewLattices.Resolve(documents, level, Committed, known, failures);
                built = ShoreWorld.Build(documents, resolve, level, s_cache, Hill);
                failures.AddRange(built.Failures);
                foreach (var f in failures)
                {
                    string failure = f.Error?.Message ?? "unknown";
                    if (s_previewFailures.Add(failure))
                        Plugin.Log.LogWarning($"[RiversAndLakes] shoreline preview failed for {f.Plans.Count} plan(s): {failure}");
                }
            }
            catch (Exception e)
            {
                WarnOnce("terrain preview snapshot", e);
                built = null;
            }
            PreviewDocuments = built == null ? null : documents;
            Volatile.Write(ref s_preview, built);
            RefreshPreviewSet(null);
            s_previewMs = MsSince(start);
            s_previewPublishes++;
            RescheduleOverlays();
        }

        /// <summary>
        /// Clears the highlight first, then returns early when there is nothing else to clear.
        /// </summary>
        internal static void ClearPreview()
        {
            ClearNatureHighlight();
            if (Preview == null && s_previewSet.Count == 0) return;
            Volatile.Write(ref s_preview, null);
            PreviewDocuments = null;
            s_previewSet = new HashSet<ShoreZone>();
            s_previewLattices.Clear();
            if (s_enabled) RescheduleOverlays();
        }

        /// <summary>
        /// The generation bump drops queued overlay jobs before new ones are scheduled.
        /// </summary>
        private static void RescheduleOverlays()
        {
            Interlocked.Increment(ref s_overlayGeneration);
            try { ScheduleOverlays(); }
            catch (Exception e) { WarnOnce("terrain preview overlay scan", e); }
        }

        /// <summary>
        /// After a committed publish, a teardown forgets every preview state and overlay. Otherwise
        /// the preview set is recomputed within the zones already previewed, and overlays are
        /// scheduled without a new generation, so jobs in flight stay valid.
        /// </summary>
        private static void OnCommittedForPreview()
        {
            if (PlanNetwork.LastChange == PlanNetwork.RegistryChange.Teardown)
            {
                Volatile.Write(ref s_preview, null);
                PreviewDocuments = null;
                s_previewSet = new HashSet<ShoreZone>();
                s_previewLattices.Clear();
                ClearNatureHighlight();
                ForgetOverlays();
                return;
            }
            if (s_previewSet.Count > 0) RefreshPreviewSet(s_previewSet);
            try { ScheduleOverlays(); }
            catch (Exception e) { WarnOnce("terrain preview overlay scan", e); }
        }

        /// <summary>
        /// A null within means all zones.
        /// </summary>
        private static void RefreshPreviewSet(ICollection<ShoreZone> within)
            => s_previewSet = new HashSet<ShoreZone>(ShorePreview.PreviewSet(Committed, Preview, within));

        // Previewed zones, loaded ones, ones showing the preview, and their planned volumes.
        internal static void PreviewSummary(out int zones, out int loaded, out int settled,
            out double dig, out double raise)
        {
            // Volumes come only from maps that show their current overlay over a current applied
            // stamp.
            zones = s_previewSet.Count;
            loaded = 0;
            settled = 0;
            dig = 0;
            raise = 0;
            if (zones == 0) return;
            foreach (var map in Heightmap.GetAllHeightmaps())
            {
                if (map == null || map.IsDistantLod || !IsZoneBuild(map.m_buildData, out var zone)
                    || !IsPreviewed(zone)) continue;
                loaded++;
                if (!ShowingCurrent(map, zone, out var overlay, out var applied)) continue;
                settled++;
                overlay.Volumes(applied, out double zoneDig, out double zoneRaise);
                dig += zoneDig;
                raise += zoneRaise;
            }
        }

        private static void AppendPreviewStatus(StringBuilder text)
        {
            AppendPreviewMeshStatus(text);
            if (Preview == null) { text.Append("\n  preview: none"); return; }
            PreviewSummary(out var zones, out int loaded, out int settled,
                out double dig, out double raise);
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  preview (this client): {0} zone(s), {1} loaded, {2} showing it; dig {3:F0} m³, raise {4:F0} m³; {5} publish(es), last {6:F1} ms, {7} component lattice(s) built for it",
                zones, loaded, settled, dig, raise, s_previewPublishes, s_previewMs, s_previewLattices.BuiltCount));
            AppendHighlightStatus(text);
        }

        /// <summary>
        /// Probes every member the preview mesh touches, then patches RebuildRenderMesh; any
        /// missing member leaves the preview off.
        /// </summary>
        private static void ApplyPreviewMesh(Harmony harmony)
        {
            try
            {
                var renderMesh = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh));
                foreach (var member in new MemberInfo[] { renderMesh,
                    AccessTools.Method(typeof(Heightmap), nameof(Heightmap.CalcVertex)),
                    AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Generate)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_renderMesh)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_collisionMesh)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_paintMask)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_materialInstance)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_baseMask)),
                    AccessTools.Field(typeof(Heightmap), nameof(Heightmap.m_heights)),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), nameof(HeightmapBuilder.HMBuildData.m_worldGen)),
                    AccessTools.Property(typeof(HeightmapBuilder), nameof(HeightmapBuilder.instance)),
                })
                    if (member == null)
                        throw new MissingMemberException("a Heightmap / HeightmapBuilder member is missing");
                harmony.Patch(renderMesh, postfix: new HarmonyMethod(typeof(ShoreTerrain),
                    nameof(RebuildRenderMeshPostfix)));
                s_previewMesh = true;
            }
            catch (Exception e)
            {
                s_previewMesh = false;
                Plugin.Log.LogWarning("[RiversAndLakes] terrain preview disabled (a heightmap method changed): " + e.Message);
            }
        }

        /// <summary>
        /// The key a zone's mesh should show: the preview's key for previewed zones, otherwise the
        /// committed one.
        /// </summary>
        private static ulong TargetKey(ShoreZone zone)
            => IsPreviewed(zone) ? Preview.ZoneKey(zone) : Committed.ZoneKey(zone);

        // Does this zone's rendered mesh need to differ from its applied build?
        private static bool ShowsOverlay(Heightmap map, Overlay overlay)
            => overlay != null && ReferenceEquals(overlay.Data, map.m_buildData)
               && AppliedStamp(map)?.Holds(TargetKey(overlay.Zone)) != true;

        /// <summary>
        /// True when the map shows a rendered overlay of its zone at the current preview key over
        /// its current build, and its applied stamp holds the committed key. overlay and applied
        /// are filled in only then.
        /// </summary>
        private static bool ShowingCurrent(Heightmap map, ShoreZone zone,
            out Overlay overlay, out BuildStamp applied)
        {
            applied = null;
            if (!IsPreviewed(zone) || !s_overlays.TryGetValue(map, out overlay) || !overlay.Rendered
                || overlay.Key != Preview.ZoneKey(zone)
                || !ReferenceEquals(overlay.Data, map.m_buildData))
            { overlay = null; return false; }
            applied = AppliedStamp(map);
            return applied != null && applied.Holds(Committed.ZoneKey(zone));
        }

        // The previewed vertex heights of a map showing its overlay, else null.
        internal static float[] PreviewHeights(Heightmap map) => RenderedOverlay(map)?.Heights;

        // Moves a hit on the shown mesh onto the previewed surface, with its slope's normal.
        internal static void PreviewGround(Heightmap map,
            ref Vector3 point, ref Vector3 normal)
        {
            // Only hits within 0.02 m of the shown mesh are moved, so hits on other objects keep
            // their place. The normal comes from the previewed slope.
            var heights = PreviewHeights(map);
            if (heights == null) return;
            var c = map.transform.position;
            float u = point.x - c.x + HalfZone, v = point.z - c.z + HalfZone;
            if (Math.Abs(point.y - c.y - ShoreTiles.TriangleHeight(map.m_heights, u, v)) > 0.02f) return;
            point.y = c.y + ShoreTiles.TriangleSlope(heights, u, v, out float sx, out float sz);
            normal = new Vector3(-sx, 1f, -sz).normalized;
        }

        /// <summary>
        /// Resets grass within 32 m of the map's position.
        /// </summary>
        private static void ResetGrassOn(Heightmap map)
        {
            var clutter = ClutterSystem.instance;
            if (clutter != null) clutter.ResetGrass(map.transform.position, GrassResetRadius);
        }

        /// <summary>
        /// Null unless the map has an overlay that is rendered and has heights.
        /// </summary>
        private static Overlay RenderedOverlay(Heightmap map)
            => map != null && s_overlays.Count > 0 && s_overlays.TryGetValue(map, out var overlay)
               && overlay.Rendered && overlay.Heights != null ? overlay : null;

        /// <summary>
        /// Brings overlays in line with the preview and the loaded builds. Pending jobs from older
        /// generations or destroyed maps are forgotten, and an overlay whose build was replaced is
        /// discarded. A previewed zone whose applied stamp does not already hold the preview key
        /// gets a job, unless an overlay at that key or a pending job for the same build and key
        /// already exists. An overlay whose show state flipped gets a render, and one that should
        /// no longer show is dropped. Overlays of destroyed maps are released last.
        /// </summary>
        internal static void ScheduleOverlays()
        {
            if (!s_previewMesh || (s_previewSet.Count == 0 && s_overlays.Count == 0 && s_overlayPending.Count == 0)) return;
            int generation = Volatile.Read(ref s_overlayGeneration);
            s_overlayDrop.Clear();
            foreach (var kv in s_overlayPending)
                if (kv.Value.Generation != generation || kv.Key == null) s_overlayDrop.Add(kv.Key);
            foreach (var map in s_overlayDrop) s_overlayPending.Remove(map);
            foreach (var map in Heightmap.GetAllHeightmaps())
            {
                if (map == null || map.IsDistantLod) continue;
                var data = map.m_buildData;
                s_overlays.TryGetValue(map, out var overlay);
                if (overlay != null && !ReferenceEquals(overlay.Data, data))
                {
                    // A shown overlay of an old build is rendered again, so the mesh goes back to
                    // the game's own.
                    if (overlay.Rendered) { QueueRender(map); ResetGrassOn(map); }
                    ReleasePaint(map, overlay);
                    s_overlays.Remove(map);
                    overlay = null;
                }
                if (!IsZoneBuild(data, out var zone)) continue;
                if (IsPreviewed(zone))
                {
                    ulong key = Preview.ZoneKey(zone);
                    // An applied stamp that already holds the preview key shows the preview
                    // ground, so no overlay is needed.
                    if (AppliedStamp(map)?.Holds(key) != true && (overlay == null || overlay.Key != key)
                        && (!s_overlayPending.TryGetValue(map, out var pending)
                            || !ReferenceEquals(pending.Data, data) || pending.Key != key))
                        QueueOverlay(map, data, zone, key, generation);
                }
                if (overlay != null)
                {
                    bool shows = ShowsOverlay(map, overlay);
                    if (shows != overlay.Rendered) QueueRender(map);
                    if (!shows)
                    {
                        if (overlay.Rendered) ResetGrassOn(map);
                        ReleasePaint(map, overlay);
                        s_overlays.Remove(map);
                    }
                }
            }
            s_overlayDrop.Clear();
            foreach (var map in s_overlays.Keys)
                if (map == null) s_overlayDrop.Add(map);
            foreach (var map in s_overlayDrop)
            {
                ReleasePaint(null, s_overlays[map]);
                s_overlays.Remove(map);
            }
        }

        /// <summary>
        /// Needs the stamp's raw terrain; without it no job is queued. A newer job for the map
        /// replaces the pending one.
        /// </summary>
        private static void QueueOverlay(Heightmap map, HeightmapBuilder.HMBuildData data, ShoreZone zone, ulong key, int generation)
        {
            var stamp = StampOf(data);
            var raw = stamp?.Raw;
            if (raw == null) return;
            var job = new OverlayJob
            {
                Map = map, Data = data, Raw = raw, RawMask = stamp.RawMask, Zone = zone, World = Preview,
                Key = key, Generation = generation, Order = DistanceOrder(data.m_center),
            };
            s_overlayPending[map] = job;
            EnqueueOverlay(job);
        }

        private static void EnqueueOverlay(OverlayJob job)
            => CarveWorker.Enqueue(job, CarveWorker.Priority.Overlay, job.Order, 0d,
                () => job.Generation == Volatile.Read(ref s_overlayGeneration),
                () => RunOverlay(job));

        /// <summary>
        /// Folds the zone against the preview snapshot with cached tiles, computing one missing
        /// tile per run, then computes its water. Any part not ready queues the job again, and an
        /// exception marks it failed.
        /// </summary>
        private static void RunOverlay(OverlayJob job)
        {
            try
            {
                if (ComputeMissingTile(job.World, job.Zone)) { EnqueueOverlay(job); return; }
                var stamp = Fold(job.World, job.Zone, job.Raw, job.RawMask, true);
                if (!stamp.Folded) { EnqueueOverlay(job); return; }
                if (!job.World.WaterZone(job.Zone, CachedTile, out var water)) { EnqueueOverlay(job); return; }
                job.Delta = stamp.Delta;
                job.Paint = stamp.Paint;
                job.Water = water;
            }
            catch (Exception e)
            {
                WarnOnce("terrain preview fold", e);
                job.Failed = true;
            }
            s_overlayDone.Enqueue(job);
        }

        /// <summary>
        /// Main thread only: turns finished overlay jobs into overlays and renders them. Failed
        /// jobs are counted and stay in s_overlayPending. A result is used only if the map still
        /// has the same build, is still previewed, and the key still matches. The previous
        /// overlay's paint texture is carried over for reuse.
        /// </summary>
        private static void TickPreviewMesh()
        {
            if (s_overlayDone.IsEmpty && s_renderQueue.Count == 0) return;
            while (s_overlayDone.TryDequeue(out var job))
            {
                if (job.Failed) { s_overlayFailures++; continue; }
                if (s_overlayPending.TryGetValue(job.Map, out var pending) && ReferenceEquals(pending, job))
                    s_overlayPending.Remove(job.Map);
                var map = job.Map;
                if (map == null || !ReferenceEquals(map.m_buildData, job.Data) || !IsPreviewed(job.Zone)
                    || Preview.ZoneKey(job.Zone) != job.Key) continue;
                s_overlays.TryGetValue(map, out var previous);
                s_overlays[map] = new Overlay
                {
                    Data = job.Data, Zone = job.Zone, Key = job.Key, Delta = job.Delta, Paint = job.Paint,
                    Water = job.Water, PaintTexture = previous != null ? previous.PaintTexture : null,
                };
                QueueRender(map);
            }
            RefreshRenders();
        }

        /// <summary>
        /// The set keeps each map queued only once.
        /// </summary>
        private static void QueueRender(Heightmap map)
        {
            if (s_renderQueued.Add(map)) s_renderQueue.Add(map);
        }

        /// <summary>
        /// Rebuilds the nearest maps first until 4 ms are spent, skipping maps without both meshes.
        /// The game's RebuildRenderMesh brings the preview in through its postfix.
        /// </summary>
        private static void RefreshRenders()
        {
            if (s_renderQueue.Count == 0) return;
            if (s_renderQueue.Count > 1)
                s_renderQueue.Sort((a, b) => RenderOrder(a).CompareTo(RenderOrder(b)));
            long start = Stopwatch.GetTimestamp();
            int taken = 0;
            while (taken < s_renderQueue.Count)
            {
                var map = s_renderQueue[taken++];
                s_renderQueued.Remove(map);
                if (map == null || map.m_collisionMesh == null || map.m_renderMesh == null) continue;
                try { map.RebuildRenderMesh(); }
                catch (Exception e) { WarnOnce("terrain preview render", e); }
                if (MsSince(start) >= RenderFrameBudgetMs) break;
            }
            s_renderQueue.RemoveRange(0, taken);
        }

        /// <summary>
        /// Destroyed maps sort first.
        /// </summary>
        private static float RenderOrder(Heightmap map)
            => map != null ? DistanceOrder(map.transform.position) : -1f;

        /// <summary>
        /// Bumps the generation and releases every overlay, job and queued render.
        /// </summary>
        private static void ForgetOverlays()
        {
            Interlocked.Increment(ref s_overlayGeneration);
            foreach (var kv in s_overlays) ReleasePaint(kv.Key, kv.Value);
            s_overlays.Clear();
            s_overlayPending.Clear();
            s_renderQueue.Clear();
            s_renderQueued.Clear();
            while (s_overlayDone.TryDequeue(out _)) { }
        }

        /// <summary>
        /// After the game rebuilds a render mesh, an overlay that should show writes its previewed
        /// vertices over it, and one that should not is dropped. Grass is reset when the shown
        /// ground was, or now is, the preview.
        /// </summary>
        private static void RebuildRenderMeshPostfix(Heightmap __instance)
        {
            if (s_overlays.Count == 0) return;
            try
            {
                if (!s_overlays.TryGetValue(__instance, out var overlay)) return;
                bool wasRendered = overlay.Rendered;
                // Rendered stays false unless this write succeeds.
                overlay.Rendered = false;
                if (!ShowsOverlay(__instance, overlay))
                {
                    ReleasePaint(__instance, overlay);
                    s_overlays.Remove(__instance);
                }
                else
                {
                    long start = Stopwatch.GetTimestamp();
                    overlay.Rendered = WritePreviewMesh(__instance, overlay);
                    if (overlay.Rendered)
                    {
                        s_overlayRenders++;
                        s_overlayRenderMs = MsSince(start);
                    }
                    else ReleasePaint(__instance, overlay);
                }
                if (wasRendered || overlay.Rendered) ResetGrassOn(__instance);
            }
            catch (Exception e) { WarnOnce("terrain preview mesh", e); }
        }

        // Runs the game's own Generate on the previewed heights, keeps the resulting vertices
        // and paint, and restores the committed heights and paint afterwards.
        private static bool WritePreviewMesh(Heightmap map, Overlay overlay)
        {
            // Temporarily puts the previewed heights (raw + overlay delta) and paint into the
            // build, runs the game's Generate under t_previewGenerate, and takes the resulting
            // vertices and heights. The finally restores the base heights, heights, mask and paint
            // texture. Only the render mesh gets the previewed vertices. It uses shared static
            // buffers, so two calls must not overlap. Shift, the largest change at any vertex,
            // bounds later picking.
            var data = map.m_buildData;
            var stamp = StampOf(data);
            var raw = stamp?.Raw;
            var mesh = map.m_renderMesh;
            if (raw == null || mesh == null || !CanGenerateInPlace(map, data)) return false;
            var baseHeights = data.m_baseHeights;
            var heights = map.m_heights;
            var delta = overlay.Delta;
            baseHeights.CopyTo(s_savedBase);
            heights.CopyTo(s_savedHeights);
            var savedPaint = map.m_paintMask.GetPixels(0, 0, ZoneVertices, ZoneVertices);
            var baseMask = stamp.RawMask != null ? data.m_baseMask : null;
            var savedMask = baseMask != null && baseMask.Length == ZoneArea ? (Color[])baseMask.Clone() : null;
            Color[] previewPaint = null;
            try
            {
                for (int i = 0; i < ZoneArea; i++)
                    baseHeights[i] = delta == null ? raw[i] : raw[i] + delta[i];
                // The mask is swapped only when the stamp kept a raw mask.
                if (savedMask != null) WriteMask(baseMask, stamp.RawMask, overlay.Paint);
                t_previewGenerate = true;
                map.Generate();
                if (savedMask != null) previewPaint = map.m_paintMask.GetPixels(0, 0, ZoneVertices, ZoneVertices);
                s_vertices.Clear();
                for (int z = 0; z < ZoneVertices; z++)
                    for (int x = 0; x < ZoneVertices; x++)
                        s_vertices.Add(map.CalcVertex(x, z));
                if (overlay.Heights == null) overlay.Heights = new float[ZoneArea];
                heights.CopyTo(overlay.Heights);
                float shift = 0f;
                for (int i = 0; i < ZoneArea; i++)
                    shift = Math.Max(shift, Math.Abs(overlay.Heights[i] - s_savedHeights[i]));
                overlay.Shift = shift;
            }
            finally
            {
                t_previewGenerate = false;
                for (int i = 0; i < ZoneArea; i++)
                {
                    baseHeights[i] = s_savedBase[i];
                    heights[i] = s_savedHeights[i];
                }
                if (savedMask != null) Array.Copy(savedMask, baseMask, savedMask.Length);
                map.m_paintMask.SetPixels(savedPaint);
                map.m_paintMask.Apply();
            }
            mesh.SetVertices(s_vertices);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            ShowPaint(map, overlay, previewPaint);
            return true;
        }

        /// <summary>
        /// Shows the preview paint through the overlay's own texture, made once and then refilled.
        /// Without pixels or a material, the zone's own paint is put back.
        /// </summary>
        private static void ShowPaint(Heightmap map, Overlay overlay, Color[] pixels)
        {
            var material = map.m_materialInstance;
            if (pixels == null || material == null) { ReleasePaint(map, overlay); return; }
            if (overlay.PaintTexture == null)
            {
                var source = map.m_paintMask;
                overlay.PaintTexture = new Texture2D(ZoneVertices, ZoneVertices)
                {
                    name = "RiversAndLakes preview paint",
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                };
            }
            overlay.PaintTexture.SetPixels(pixels);
            overlay.PaintTexture.Apply();
            material.SetTexture(s_clearedMaskTex, overlay.PaintTexture);
        }

        /// <summary>
        /// Rebinds the map's own mask when the map still exists, then destroys the preview texture.
        /// </summary>
        private static void ReleasePaint(Heightmap map, Overlay overlay)
        {
            if (overlay == null || overlay.PaintTexture == null) return;
            if (map != null && map.m_materialInstance != null && map.m_paintMask != null)
                map.m_materialInstance.SetTexture(s_clearedMaskTex, map.m_paintMask);
            UnityEngine.Object.Destroy(overlay.PaintTexture);
            overlay.PaintTexture = null;
        }

        /// <summary>
        /// Generate may run in place only when the build matches the map exactly: 64 wide, 4225
        /// heights on both, the same centre and scale, and the current world generator.
        /// </summary>
        private static bool CanGenerateInPlace(Heightmap map, HeightmapBuilder.HMBuildData data)
            => HeightmapBuilder.instance != null && WorldGenerator.instance != null && data != null
               && map.m_paintMask != null && map.m_width == ZoneSize && map.m_heights.Count == ZoneArea
               && data.m_baseHeights.Count == ZoneArea && data.m_center == map.transform.position
               && data.m_scale == map.m_scale && ReferenceEquals(data.m_worldGen, WorldGenerator.instance);

        // A ray's hit on the previewed surface near a hit on the shown mesh, with the natural
        // ground height under it.
        internal static bool PreviewSurfaceHit(Heightmap map, Vector3 origin, Vector3 direction,
            float hitDistance, Guid body, out Vector3 point, out float naturalY)
        {
            // Marches the ray over a window around the shown hit, where reach = (Shift + 0.5) /
            // max(|direction.y|, 0.05), capped at 64 m; with Shift 2 and direction.y -0.5 that is
            // 5 m each side. If nothing is found and the window did not start at the origin, it
            // marches again from 0. naturalY takes the body's own share off at the hit.
            point = default;
            naturalY = 0f;
            var overlay = RenderedOverlay(map);
            if (overlay == null) return false;
            float reach = Math.Min((overlay.Shift + PickMargin) / Math.Max(Math.Abs(direction.y), PickMinSlope), PickMaxReach);
            var from = new Float3(origin.x, origin.y, origin.z);
            var along = new Float3(direction.x, direction.y, direction.z);
            float near = Math.Max(hitDistance - reach, 0f);
            try
            {
                s_pickMap = map;
                if (!ShoreTiles.MarchSurface(from, along, near, hitDistance + reach, s_pickSurface, out float t)
                    && (!(near > 0f) || !ShoreTiles.MarchSurface(from, along, 0f, hitDistance + reach, s_pickSurface, out t)))
                    return false;
                point = origin + direction * t;
                var hitMap = PickMapAt(point.x, point.z);
                if (hitMap == null) return false;
                var hitOverlay = RenderedOverlay(hitMap);
                var c = hitMap.transform.position;
                float u = point.x - c.x + HalfZone;
                float v = point.z - c.z + HalfZone;
                // On a map with an overlay, the body's share is the overlay delta minus the kept
                // carve; otherwise it is the applied offset.
                naturalY = point.y - (hitOverlay == null
                    ? AuthoringOffsetAt(hitMap, point, body)
                    : (hitOverlay.Delta == null ? 0f : ShoreTiles.TriangleHeight(hitOverlay.Delta, u, v)) - KeptAt(hitMap, u, v, body));
                return true;
            }
            finally { s_pickMap = null; }
        }

        // A ray's hit on the natural (uncarved) ground near a hit on the shown surface.
        internal static bool NaturalSurfaceHit(Heightmap map, Vector3 origin, Vector3 direction,
            float shownDistance, Guid body, out Vector3 point)
        {
            // The same march, but against the natural ground (shown height minus delta plus kept
            // carve). Its window is set by the largest difference between delta and kept carve;
            // zero or NaN means there is no difference, so the answer is false.
            point = default;
            var overlay = RenderedOverlay(map);
            float shift = MaxAbsDifference(overlay != null ? overlay.Delta : AppliedDeltas(map), KeptCarve(map, body));
            if (!(shift > 0f)) return false;
            float reach = Math.Min((shift + PickMargin) / Math.Max(Math.Abs(direction.y), PickMinSlope), PickMaxReach);
            var from = new Float3(origin.x, origin.y, origin.z);
            var along = new Float3(direction.x, direction.y, direction.z);
            float near = Math.Max(shownDistance - reach, 0f);
            try
            {
                s_pickMap = map;
                s_pickBody = body;
                if (!ShoreTiles.MarchSurface(from, along, near, shownDistance + reach, s_pickNatural, out float t)
                    && (!(near > 0f) || !ShoreTiles.MarchSurface(from, along, 0f, shownDistance + reach, s_pickNatural, out t)))
                    return false;
                point = origin + direction * t;
                return true;
            }
            finally
            {
                s_pickMap = null;
                s_pickBody = Guid.Empty;
            }
        }

        /// <summary>
        /// Largest |delta − less| over a zone, with null arrays counting as 0. Recomputed only when
        /// either array reference changes.
        /// </summary>
        private static float MaxAbsDifference(float[] delta, float[] less)
        {
            if (delta == null && less == null) return 0f;
            if (delta != s_maxAbsOf || less != s_maxAbsLess)
            {
                float max = 0f;
                for (int i = 0; i < ZoneArea; i++)
                {
                    float a = delta != null && i < delta.Length ? delta[i] : 0f;
                    float b = less != null && i < less.Length ? less[i] : 0f;
                    max = Math.Max(max, Math.Abs(a - b));
                }
                s_maxAbsOf = delta;
                s_maxAbsLess = less;
                s_maxAbs = max;
            }
            return s_maxAbs;
        }

        /// <summary>
        /// Natural height at a point for the pick: shown height plus kept carve minus delta, using
        /// the overlay's heights and delta when one is rendered.
        /// </summary>
        private static float PickNatural(float x, float z)
        {
            var map = PickMapAt(x, z);
            if (map == null) return float.NaN;
            var overlay = RenderedOverlay(map);
            IReadOnlyList<float> heights = overlay == null ? (IReadOnlyList<float>)map.m_heights : overlay.Heights;
            var delta = overlay != null ? overlay.Delta : AppliedDeltas(map);
            if (heights.Count < ZoneArea) return float.NaN;
            var c = map.transform.position;
            float u = x - c.x + HalfZone;
            float v = z - c.z + HalfZone;
            float shown = ShoreTiles.TriangleHeight(heights, u, v) + c.y + KeptAt(map, u, v, s_pickBody);
            return delta != null && delta.Length >= ZoneArea
                ? shown - ShoreTiles.TriangleHeight(delta, u, v) : shown;
        }

        /// <summary>
        /// Shown height at a point, taken from the overlay when it is rendered.
        /// </summary>
        private static float PickSurface(float x, float z)
        {
            var map = PickMapAt(x, z);
            if (map == null) return float.NaN;
            var overlay = RenderedOverlay(map);
            IReadOnlyList<float> heights = overlay == null ? (IReadOnlyList<float>)map.m_heights : overlay.Heights;
            if (heights.Count < ZoneArea) return float.NaN;
            var c = map.transform.position;
            return ShoreTiles.TriangleHeight(heights, x - c.x + HalfZone, z - c.z + HalfZone) + c.y;
        }

        /// <summary>
        /// Reuses the previous sample's map while the point is within 32 m of its centre on both
        /// axes; otherwise it looks the map up and keeps it.
        /// </summary>
        private static Heightmap PickMapAt(float x, float z)
        {
            var map = s_pickMap;
            if (map != null)
            {
                var c = map.transform.position;
                if (Math.Abs(x - c.x) <= HalfZone && Math.Abs(z - c.z) <= HalfZone) return map;
            }
            s_pickMap = ZoneMap(ShoreZone.Of(x, z));
            return s_pickMap;
        }

        /// <summary>
        /// Failed jobs are counted out of the pending figure.
        /// </summary>
        private static void AppendPreviewMeshStatus(StringBuilder text)
        {
            int shown = 0;
            foreach (var overlay in s_overlays.Values) if (overlay.Rendered) shown++;
            int failed = 0;
            foreach (var job in s_overlayPending.Values) if (job.Failed) failed++;
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  preview mesh: {0}; {1} overlay(s), {2} shown; {3} job(s) pending, {4} failed ({5} since start); {6} render(s), last {7:F2} ms, {8} refresh(es) queued",
                s_previewMesh ? "on" : "OFF (a heightmap method changed: no preview)", s_overlays.Count, shown,
                s_overlayPending.Count - failed, failed, s_overlayFailures, s_overlayRenders, s_overlayRenderMs,
                s_renderQueue.Count));
        }

        /// <summary>
        /// Writes nothing for zones with no preview, no overlay and no pending job.
        /// </summary>
        private static void DescribePreview(StringBuilder text, ShoreZone zone, Heightmap map, int k)
        {
            Overlay overlay = null;
            bool pending = map != null && s_overlayPending.ContainsKey(map);
            if (map != null) s_overlays.TryGetValue(map, out overlay);
            bool previewed = IsPreviewed(zone);
            if (!previewed && overlay == null && !pending) return;
            text.Append("  previewed on this client: ").Append(previewed
                ? "preview key " + Hex(Preview.ZoneKey(zone)) : "zone left the preview set");
            if (overlay != null)
            {
                text.Append(", overlay ").Append(Hex(overlay.Key)).Append(overlay.Rendered ? " shown" : " not shown");
                if (overlay.Rendered && overlay.Heights != null)
                    text.Append(string.Format(CultureInfo.InvariantCulture, ", preview height {0:F3} m",
                        overlay.Heights[k] + map.transform.position.y));
            }
            else text.Append(map == null ? ", zone not loaded" : ", no overlay");
            text.Append(pending ? ", job pending\n" : "\n");
        }

        /// <summary>
        /// Overlay state, all of it main-thread except s_overlayDone, which workers fill.
        /// </summary>
        private static readonly Dictionary<Heightmap, Overlay> s_overlays = new();
        private static readonly Dictionary<Heightmap, OverlayJob> s_overlayPending = new();
        private static readonly ConcurrentQueue<OverlayJob> s_overlayDone = new();
        private static readonly List<Heightmap> s_renderQueue = new();
        private static readonly HashSet<Heightmap> s_renderQueued = new();
        private static readonly List<Heightmap> s_overlayDrop = new();

        /// <summary>
        /// Scratch buffers for WritePreviewMesh.
        /// </summary>
        private static readonly float[] s_savedBase = new float[ZoneArea];
        private static readonly float[] s_savedHeights = new float[ZoneArea];
        private static readonly List<Vector3> s_vertices = new(ZoneArea);

        /// <summary>
        /// The shader property the preview paint texture is bound to.
        /// </summary>
        private static readonly int s_clearedMaskTex = Shader.PropertyToID("_ClearedMaskTex");

        /// <summary>
        /// Delegates made once, so the marches do not allocate them on every call.
        /// </summary>
        private static readonly Func<float, float, float> s_pickSurface = PickSurface;

        private static readonly Func<float, float, float> s_pickNatural = PickNatural;

        // ---- Nested types ----

        private sealed class AuthoringFold
        {
            /// <summary>
            /// The stamp the fold was computed for. Kept is the fold's result, published by Done.
            /// </summary>
            public BuildStamp Applied;
            public float[] Kept;
            public bool Done;
            public override string ToString() => "authoring ground fold";
        }

        /// <summary>
        /// Record of one fold: the raw heights and mask it started from, whether it folded, the
        /// zone key, and the delta and paint.
        /// </summary>
        internal sealed class BuildStamp
        {
            public BuildStamp(float[] raw, Color[] rawMask, bool folded, ulong key, float[] delta, float[] paint)
            {
                Raw = raw;
                RawMask = rawMask;
                Folded = folded;
                Key = key;
                Delta = delta;
                Paint = paint;
            }

            public float[] Raw { get; }
            public Color[] RawMask { get; }
            public bool Folded { get; }
            public ulong Key { get; }
            public float[] Delta { get; }
            public float[] Paint { get; }

            /// <summary>
            /// An unfolded stamp never holds a key, while a folded one holds exactly its own, 0
            /// included.
            /// </summary>
            public bool Holds(ulong key) => Folded && Key == key;
        }

        /// <summary>
        /// Mutable holder, so a weak-table entry's stamp can be swapped with volatile reads and
        /// writes.
        /// </summary>
        private sealed class StampBox
        {
            public BuildStamp Stamp;
        }

        /// <summary>
        /// One zone's far ground: the key and generator it was folded at, its delta and cells, its
        /// version, and its last-use tick.
        /// </summary>
        private sealed class DistantZone
        {
            public ulong Key;
            public WorldGenerator Generator;
            public float[] Delta;
            public float[] Cells;
            public long Version;
            public long Used;
        }

        private readonly partial struct DistantJobKey : IEquatable<DistantJobKey>
        {
            /// <summary>
            /// Job key for a zone's distant fold.
            /// </summary>
            private readonly ShoreZone zone;
            public DistantJobKey(ShoreZone zone) { this.zone = zone; }

            public override bool Equals(object obj) => obj is DistantJobKey other && Equals(other);
            public override string ToString() => "distant " + zone;
        }

        /// <summary>
        /// A distant job's raw base kept between steps, tied to its snapshot.
        /// </summary>
        private sealed class DistantWork
        {
            public ShoreWorld World;
            public float[] Raw;
        }

        /// <summary>
        /// Scratch shared on the main thread.
        /// </summary>
        private static class HighlightScratch
        {
            public static List<Location> AllLocations() => Location.s_allLocations;
            public static readonly List<Collider> Colliders = new();
        }

        /// <summary>
        /// A rewrite job: the map and build it was scheduled for, the stamp it replaces, the target
        /// key, its order and round, and its result.
        /// </summary>
        private sealed class Rewrite
        {
            public Heightmap Map;
            public HeightmapBuilder.HMBuildData Data;
            public BuildStamp From;
            public ShoreZone Zone;
            public ShoreWorld World;
            public ulong Key;
            public float Order;
            public int Generation;
            public BuildStamp Result;
            public override string ToString() => "rewrite " + Zone;
        }

        private static class ZdoScratch
        {
            /// <summary>
            /// Prefab hash used to find the compiler objects.
            /// </summary>
            public static readonly int CompilerPrefab = "_TerrainCompiler".GetStableHashCode();
            public static readonly List<ZDO> Objects = new();
            public static readonly HashSet<ZoneSystem.SectorIndex> Sectors = new();
        }

        /// <summary>
        /// A nature job: the zone, the before and after snapshots, its pass, and what its steps
        /// computed.
        /// </summary>
        private sealed class NatureJob
        {
            public ShoreZone Zone;
            public ShoreWorld Before, After;
            public int Pass;
            public float Order;
            public float[] Raw;
            public float[] BeforeDelta, AfterDelta, AfterWater;
            public bool Failed;

            public override string ToString() => "nature " + Zone;
        }

        /// <summary>
        /// Scratch shared by the nature code on the main thread: pending edits, location lists and
        /// colliders.
        /// </summary>
        private static class NatureScratch
        {
            public static readonly Queue<NatureEdit> Edits = new();
            public static readonly List<Vector4> Locations = new();
            public static readonly List<Collider> Colliders = new();
        }

        /// <summary>
        /// A zone's preview for one build: what it was folded from, its delta, paint and water, and
        /// its rendered state.
        /// </summary>
        private sealed class Overlay
        {
            public HeightmapBuilder.HMBuildData Data;
            public ShoreZone Zone;
            public ulong Key;
            public float[] Delta, Paint, Water;
            public Texture2D PaintTexture;     // null = the zone's own paint shows
            public float[] Heights;            // the previewed vertex heights
            public float Shift;                // their largest difference from the shown heights
            public bool Rendered; // the preview mesh currently shows Heights
            /// <summary>
            /// The stamp the cached volumes were measured against.
            /// </summary>
            private BuildStamp measuredAgainst;
            private double dig, raise;

            // The zone's planned volumes, measured against the applied stamp and only
            // recomputed when that stamp changes.
            public void Volumes(BuildStamp applied, out double digOut, out double raiseOut)
            {
                // Measured again only when the applied stamp changes.
                if (!ReferenceEquals(measuredAgainst, applied))
                {
                    measuredAgainst = applied;
                    ShorePreview.PreviewVolumes(Delta, applied.Delta, ref dig, ref raise);
                }
                digOut = dig; raiseOut = raise;
            }
        }

        /// <summary>
        /// An overlay job; RunOverlay fills in its results.
        /// </summary>
        private sealed class OverlayJob
        {
            public Heightmap Map;
            public HeightmapBuilder.HMBuildData Data;
            public float[] Raw;
            public Color[] RawMask;
            public ShoreZone Zone;
            public ShoreWorld World;
            public ulong Key;
            public float Order;
            public int Generation;
            public float[] Delta, Paint, Water;
            public bool Failed;
            public override string ToString() => "preview overlay " + Zone;
        }

        /// <summary>
        /// One pending change to a ZDO: destroy it, or move it vertically by Change.
        /// </summary>
        private struct NatureEdit
        {
            public ZDOID Id;
            public bool Remove;
            public float Change;
        }

        /// <summary>
        /// A prefab's classification, cached per prefab.
        /// </summary>
        private struct NatureInfo
        {
            public bool Nature;
            public NatureKind Kind;
            public float Footprint;
            public float Scale;
            public bool Ore;
            public bool Placeable;
        }
    }
}
