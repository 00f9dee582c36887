/*
 * Keeps the water-flow bodies, which are groups of connected plans, and moves each one through a
 * staged pipeline. A background worker rasterizes the body's domain. The terrain bed is then
 * captured on the main thread in time-sliced chunks. Finally the worker traces the body's fall
 * sheets and solves its flow. Rebuild matches plan components against live bodies by key and
 * fingerprint, and leaves far ones dormant. Tick swaps bodies between live and dormant by
 * distance, drains worker results and spends the bed budget. OnTerrain marks bodies stale, so they
 * are captured again when their terrain changes. Each solve goes into an immutable snapshot, and
 * the zones it changed are collected for ConsumeChangedZones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using RiversAndLakes.Rendering;
using RiversAndLakes.Terrain;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// All state is static and handled from the Tick path. The worker sees a body only through the
    /// BodyJob handed to it, and through the member objects that job shares.
    /// </summary>
    internal static class BodyFlows
    {
        /// <summary>
        /// IsPending reports an unsolved river body as pending for this many seconds after Start
        /// requested it.
        /// </summary>
        public const float WaitSeconds = 4f;
        /// <summary>
        /// Main-thread milliseconds per Tick for bed capture. The clock is checked only between
        /// chunks, so one chunk can run past it.
        /// </summary>
        public const double BedBudgetMs = 2.0;
        /// <summary>
        /// Cells captured between clock checks when the cave probe is off.
        /// </summary>
        private const int BedChunk = 128;
        /// <summary>
        /// Cells between clock checks when the cave probe is on. It is far smaller because each
        /// cell may also probe a ceiling.
        /// </summary>
        private const int CaveChunk = 8;
        /// <summary>
        /// Seconds a body waits after its terrain first changes before it is captured again.
        /// Further changes inside that window do not push the re-solve back.
        /// </summary>
        public const float ResolveDelay = 2f;
        /// <summary>
        /// The budget that each solve's compute time is sampled against in PerfBudget.
        /// </summary>
        public const double SolveMs = 1500.0;
        /// <summary>
        /// With distant water off, SolveRadius is max(600, 0 + 300) = 600, and DropRadius is 600 +
        /// 500 = 1100.
        /// </summary>
        public const float MinSolveRadius = 600f;
        public const float SolveMargin = 300f;
        public const float DropMargin = 500f;
        // The bodies are judged against the radius twice a second, not every frame.
        private const float RadiusCheckSeconds = 0.5f;
        /// <summary>
        /// Cells per side of a terrain zone. Zone X covers cells X*64-32 through X*64+31.
        /// </summary>
        private const int ZoneCells = 64;

        /// <summary>
        /// The live bodies, in no particular order. It is replaced wholesale at the end of
        /// RebuildBodies.
        /// </summary>
        private static readonly List<Body> s_bodies = new List<Body>();
        /// <summary>
        /// Key to the current live body. IsLive and HandleResult use it to ignore bodies and
        /// results that have since been replaced.
        /// </summary>
        private static readonly Dictionary<ulong, Body> s_byKey = new Dictionary<ulong, Body>();
        /// <summary>
        /// Bodies left unbuilt because they lie beyond the solve radius. Every Rebuild refills this
        /// list from scratch.
        /// </summary>
        private static readonly List<Dormant> s_dormant = new List<Dormant>();
        /// <summary>
        /// Bodies whose bed is waiting to be captured. It can hold entries that were replaced or
        /// moved on; Tick prunes those first.
        /// </summary>
        private static readonly List<Body> s_bedQueue = new List<Body>();
        /// <summary>
        /// Built once, so the RemoveAll call in each Tick does not allocate a new delegate.
        /// </summary>
        private static readonly Predicate<Body> s_notInBed = body => !IsLive(body) || body.Stage != Stage.Bed;
        /// <summary>
        /// The last loaded ground height of every captured cell, one NaN-filled 64x64 tile per
        /// zone. It is shared by all bodies, so a cell whose zone has unloaded still has a bed
        /// value.
        /// </summary>
        private static readonly Dictionary<PlanChunks.ZoneKey, float[]> s_seen = new Dictionary<PlanChunks.ZoneKey, float[]>();
        /// <summary>
        /// Zones whose drawn flow changed since the last ConsumeChangedZones.
        /// </summary>
        private static readonly HashSet<PlanChunks.ZoneKey> s_changed = new HashSet<PlanChunks.ZoneKey>();
        private static float s_nextRadiusCheck;

        /// <summary>
        /// Replaced, never edited, by Publish and ClearBodies. Readers holding an earlier set keep
        /// a consistent view.
        /// </summary>
        private static WaterBodySet s_snapshot = WaterBodySet.Empty;
        /// <summary>
        /// Keyed by body key. Submit creates it on first use and again after it stops.
        /// </summary>
        private static BakeWorker<ulong, BodyJob, BodyJob> s_worker;
        /// <summary>
        /// Increases with every submit. A result counts only while its stamp still equals its
        /// body's Stamp.
        /// </summary>
        private static long s_stamp;
        /// <summary>
        /// The fall availability at the last rebuild. It is folded into every fingerprint, and Tick
        /// rebuilds when it changes.
        /// </summary>
        private static bool s_fallSheets;
        private static bool s_enabled;
        private static double s_lastSolveMs;
        private static double s_lastTraceMs, s_lastGroundsMs;
        private static int s_lastTraced;
        private static int s_sheetHits, s_sheetMisses;
        private static long s_skipped;
        private static int s_solves;

        /// <summary>
        /// The live state of one body: its plans, its pipeline stage, the bed being captured, and
        /// the field it is drawn with.
        /// </summary>
        private sealed class Body
        {
            /// <summary>
            /// Hash of the member plan ids. It identifies the body across rebuilds.
            /// </summary>
            public ulong Key;
            /// <summary>
            /// Also covers the plan revisions, the sheet mode and the first plan's contacts. When
            /// it is unchanged, the body is reused as it stands.
            /// </summary>
            public ulong Fingerprint;
            public List<Guid> Ids;
            /// <summary>
            /// One member per plan id that had an entry. On a solve pass the worker rewrites the
            /// Landings of these same objects.
            /// </summary>
            public List<FlowBody.Member> Members;
            public List<FallLanding> Landings;     // the solved lattice's falls, traced alongside their sheets
            public List<SheetFall> SheetFalls;     // the falls whose sheets are traced for this body
            public FallGround[] Grounds;           // what stopped each traced fall's sheet, captured on the main thread
            public List<TracedSheet> TracedSheets; // each fall's result, kept for the draw - see TracedSheet
            public WaveBake.LakeSurface[] Lakes;   // for whether a traced sheet lands on a lake
            /// <summary>
            /// Set only when a member is a non-lake plan with a flow field and samples. Without it
            /// the body stays Still and never reaches the worker.
            /// </summary>
            public bool HasRiver;
            /// <summary>
            /// The union of the plans' rectangles. They start at float.MaxValue and float.MinValue
            /// so that the first plan sets them.
            /// </summary>
            public float MinX, MinZ, MaxX, MaxZ;

            public Stage Stage;
            public long Stamp;
            /// <summary>
            /// Comes from the rasterize pass. CaptureBed writes its Bed array in place, and Start
            /// nulls it to force a new rasterize.
            /// </summary>
            public FlowBody.Domain Domain;
            /// <summary>
            /// The next cell to capture, so a capture that runs out of budget resumes there on the
            /// next Tick.
            /// </summary>
            public int BedCursor;

            /// <summary>
            /// The field being drawn. It can be a replaced body's field, carried over until this
            /// body's own solve arrives.
            /// </summary>
            public WaterBodyFlow Field;
            /// <summary>
            /// Non-null while Field was carried over from another body. Those plans are published
            /// as stale.
            /// </summary>
            public HashSet<Guid> StalePlans;

            /// <summary>
            /// The domain object and bed copy that Field was solved on. SameBed compares these to
            /// decide whether a solve can be skipped.
            /// </summary>
            public FlowBody.Domain SolvedDomain;
            public float[] SolvedBed;
            /// <summary>
            /// Cloned at submit, so a later recapture writing into Domain.Bed cannot alter what
            /// gets recorded as SolvedBed.
            /// </summary>
            public float[] PendingBed;               // the bed this solve is running on
            // The landing signature the displayed field was solved with. When the bed and it are
            // unchanged, the solve is not run again.
            public List<float> SolvedLandings;

            public float RequestedAt;
            /// <summary>
            /// Set when the terrain changed while the worker held the body. The next result then
            /// starts a fresh bed capture.
            /// </summary>
            public bool Recapture;
            /// <summary>
            /// Negative when not stale. Otherwise it holds the time of the first change, and
            /// ResolveDelay is counted from it.
            /// </summary>
            public float StaleAt = -1f;
            /// <summary>
            /// One (minX, minZ, maxX, maxZ) rectangle per plan, stored in x, y, z and w. Distance
            /// and the radius checks use these.
            /// </summary>
            public readonly List<Vector4> PlanBounds = new List<Vector4>();
            /// <summary>
            /// Zones read during the last capture. A settle in any of them makes the body stale.
            /// </summary>
            public readonly HashSet<PlanChunks.ZoneKey> ReadZones = new HashSet<PlanChunks.ZoneKey>();
            /// <summary>
            /// Zones that were not ready during capture. When one becomes ready, a Ready or Failed
            /// body is captured again.
            /// </summary>
            public readonly HashSet<PlanChunks.ZoneKey> MissingZones = new HashSet<PlanChunks.ZoneKey>();
        }

        // A fall whose sheet a body traces, and the member it belongs to.
        private readonly struct SheetFall
        {
            /// <summary>
            /// Member is the index into the body's Members that receives this fall's landing.
            /// </summary>
            public SheetFall(int member, PlanVolumes.FallEmitter fall) { Member = member; Fall = fall; }
            public int Member { get; }
            public PlanVolumes.FallEmitter Fall { get; }
        }

        /// <summary>
        /// One object serves as the worker's input and its output. Compute fills the result fields
        /// of the object it was given.
        /// </summary>
        private sealed class BodyJob
        {
            public bool Rasterize;
            public List<FlowBody.Member> Members;
            public FlowBody.Domain Domain;
            /// <summary>
            /// The field being drawn when the job was submitted. The solve receives it, and changed
            /// zones are measured against it.
            /// </summary>
            public WaterBodyFlow Previous;
            public WaterBodyFlow Result;
            public HashSet<PlanChunks.ZoneKey> Changed;

            // The falls are traced on the worker, beside the solve, against grounds captured on the
            // main thread.
            public List<SheetFall> SheetFalls;
            public FallGround[] Grounds;     // index-aligned to SheetFalls, captured on the main thread
            public FallSheet.Settings Settings;
            public WaveBake.LakeSurface[] Lakes;
            /// <summary>
            /// Non-null only when SameBed held at submit. It is then the signature the current
            /// field was solved with.
            /// </summary>
            public List<float> SolvedLandings;
            public List<FallLanding> Landings;
            public List<float> Signature;
            /// <summary>
            /// True when the new landing signature equals SolvedLandings. In that case the flow
            /// solve is skipped.
            /// </summary>
            public bool Unchanged;
            public int Traced;
            public double TraceMs;
            public List<TracedSheet> Sheets;    // every fall's result - what the draw caches for this body
        }

        // One fall's sheet as the worker traced it, with the ground and settings it was traced against.
        private sealed class TracedSheet
        {
            /// <summary>
            /// Fall, Ground and Settings are compared by reference in TracedSheetOf, so a rebuilt
            /// object with the same content does not match.
            /// </summary>
            public PlanVolumes.FallEmitter Fall;
            public FallGround Ground;
            public FallSheet.Settings Settings;
            public FallSheet.Result Sheet;
        }

        /// <summary>
        /// Enough of a body to build it later: its key, fingerprint, plan ids and plan rectangles.
        /// </summary>
        private sealed class Dormant
        {
            public ulong Key;
            public ulong Fingerprint;
            public List<Guid> Ids;
            public readonly List<Vector4> PlanBounds = new List<Vector4>();
        }

        // `Rasterizing` builds the domain on the worker, `Bed` captures its bed on the main thread and
        // `Solving` solves it on the worker. `Still` bodies have no river to solve.
        private enum Stage { Rasterizing, Bed, Solving, Ready, Failed, Still }

        // ---------------------------------------------------------------- public surface

        public static WaterBodySet Snapshot => s_snapshot;

        /// <summary>
        /// The same snapshot, seen through its bed interface.
        /// </summary>
        public static ILayerBeds Beds => s_snapshot;

        /// <summary>
        /// The flow bodies are built only where the water shader is available and the graphics
        /// device is not a headless one.
        /// </summary>
        public static bool Enabled => WaterShaderBundle.Available
            && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        // How far the solve reaches from the bake focus: at least MinSolveRadius, and a margin past
        // the distant water's range while that is active.
        public static float SolveRadius =>
            Math.Max(MinSolveRadius, (DistantWater.Active ? DistantWater.Range.Value : 0f) + SolveMargin);

        // Live bodies are dropped only a margin beyond the solve radius, so a body near the edge
        // does not switch between live and dormant.
        public static float DropRadius => SolveRadius + DropMargin;

        // The sheet the worker traced for this fall, but only when it was traced against the same
        // ground and settings. Anything else answers with nothing; hits and misses are counted.
        internal static FallSheet.Result TracedSheetOf(PlanVolumes.FallEmitter fall, FallGround ground, FallSheet.Settings settings)
        {
            // Searches every live body. A mismatch in one body's cache still lets a later body
            // answer.
            FallSheet.Result sheet = null;
            // Null fall gives a miss straight away.
            for (int i = 0; fall != null && sheet == null && i < s_bodies.Count; i++)
            {
                List<TracedSheet> sheets = s_bodies[i].TracedSheets;
                for (int k = 0; sheets != null && k < sheets.Count; k++)
                {
                    TracedSheet traced = sheets[k];
                    // Only the first entry for this fall in each body is considered.
                    if (!ReferenceEquals(traced.Fall, fall)) continue;
                    // The fall matched but the ground or settings did not, so the answer is null.
                    // The outer loop then goes on to the remaining bodies.
                    sheet = ReferenceEquals(traced.Ground, ground) && ReferenceEquals(traced.Settings, settings) ? traced.Sheet : null;
                    break;
                }
            }
            // These counters appear in Describe as traced sheets taken versus sheets built on
            // main.
            if (sheet != null) s_sheetHits++; else s_sheetMisses++;
            return sheet;
        }
        internal static int Solves => s_solves;

        /// <summary>
        /// An exception here is logged as a warning and does not propagate to the caller.
        /// </summary>
        public static void Rebuild()
        {
            try { RebuildBodies(); }
            catch (Exception error) { Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: rebuild failed: {error}"); }
        }

        private static void RebuildBodies()
        {
            // Captured before any fingerprint is taken, because FingerprintOf folds it in.
            s_fallSheets = WaterShaderBundle.FallAvailable;
            s_enabled = Enabled;
            // Disabled means every body is dropped, with their zones marked for redraw.
            if (!s_enabled) { ClearBodies(); return; }

            var entries = PlanSurfaces.Instance.Entries;
            var byId = new Dictionary<Guid, PlanSurfaces.Entry>();
            var documents = new List<PlanDocument>();
            foreach (var entry in entries)
            {
                // Entries without a document or derivation are left out. Their plans join no
                // component, and byId lookups for them fail.
                if (entry?.Document == null || entry.Derivation == null) continue;
                byId[entry.PlanId] = entry;
                documents.Add(entry.Document);
            }
            // with no plans left, the remembered terrain is dropped
            if (documents.Count == 0) s_seen.Clear();
            // Each component is a list of plan ids that together form one body.
            var components = PlanVolumes.Components(documents);

            var seen = new HashSet<ulong>();
            var bodies = new List<Body>();
            Vector3 focus = PlanVolumeManager.BakeFocus();
            float solveRadius = SolveRadius;
            WaveBake.LakeSurface[] lakes = null;     // gathered the first time a body has to be built
            // Dormant bodies are rebuilt from scratch below. A still-dormant body is re-added when
            // it is out of range.
            s_dormant.Clear();

            foreach (var ids in components)
            {
                ulong key = KeyOf(ids);
                ulong fingerprint = FingerprintOf(ids, byId, s_fallSheets);

                s_byKey.TryGetValue(key, out var previous);
                // An unchanged body is kept whatever its stage, with no distance check.
                // CheckRadius deals with it later.
                if (previous != null && previous.Fingerprint == fingerprint)
                {
                    seen.Add(key); bodies.Add(previous); continue;
                }
                // The stamp check would drop the old result anyway. Cancelling stops the worker
                // from spending time on it.
                if (previous != null) s_worker?.Cancel(key);   // plans changed under a body being worked on

                // A changed body is built only within the solve radius; beyond it, it waits dormant.
                Dormant dormant = DormantOf(key, fingerprint, ids, byId);
                // If the changed body had a previous live one, that body is left out of seen and
                // gets removed in the sweep below.
                if (Distance(dormant.PlanBounds, focus) > solveRadius)
                {
                    s_dormant.Add(dormant);
                    continue;
                }

                // Marked seen before building. If Create fails, the sweep will not touch the key,
                // and the catch handles the old body itself.
                seen.Add(key);
                Body body;
                try
                {
                    // Lakes are gathered at most once per rebuild, and only if some body is
                    // actually built.
                    lakes ??= WaveBake.LakesOf(entries);
                    body = Create(key, fingerprint, ids, byId, lakes);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: body {key:X16} could not be built: {error.Message}");
                    if (previous?.Field != null) MarkChanged(previous.Field, null);   // it vanishes from the drawn set below
                    s_byKey.Remove(key);                                              // and may be retried once the plans settle
                    continue;
                }

                // The body this one takes over from: the one under the same key, or else the live body
                // sharing the most plans with it.
                Body replaced = previous ?? LargestOverlap(ids);
                // The traced sheets carry over; each is only served while its fall, ground and settings
                // are the same objects it was traced with.
                if (replaced != null && body.HasRiver) body.TracedSheets = replaced.TracedSheets;

                // The old field keeps drawing, marked stale, until this body's own solve replaces it.
                if (replaced?.Field != null && body.HasRiver)
                {
                    // The new body starts out drawing the inherited field, and Publish reports its
                    // plans as stale.
                    body.Field = replaced.Field;
                    body.StalePlans = new HashSet<Guid>(ids);
                    // Stale plans accumulate, so plans that were stale through successive
                    // replacements remain marked.
                    if (replaced.StalePlans != null) body.StalePlans.UnionWith(replaced.StalePlans);
                }

                s_byKey[key] = body;
                bodies.Add(body);
                // Start sends a river body off to rasterize, or sets a body without a river to
                // Still.
                Start(body);
            }

            // Any old body whose key was not seen in this rebuild, because it vanished or went
            // dormant, is cancelled and removed. Its drawn zones are then marked for the refresh.
            foreach (var body in s_bodies)
            {
                if (seen.Contains(body.Key)) continue;
                s_worker?.Cancel(body.Key);
                s_byKey.Remove(body.Key);
                if (body.Field != null) MarkChanged(body.Field, null);
            }

            // The list is swapped only now, because LargestOverlap above needs the previous live
            // bodies.
            s_bodies.Clear();
            s_bodies.AddRange(bodies);
            Publish();
        }

        // A body left unbuilt: its key, fingerprint, plans and their bounds, enough to build it once
        // the focus comes near.

        private static Dormant DormantOf(ulong key, ulong fingerprint, List<Guid> ids, Dictionary<Guid, PlanSurfaces.Entry> byId)
        {
            // Ids with no entry add no rectangle. If none remain, Distance returns 0 and the body
            // counts as being at the focus.
            var dormant = new Dormant { Key = key, Fingerprint = fingerprint, Ids = ids };
            foreach (var id in ids)
                if (byId.TryGetValue(id, out var entry))
                    dormant.PlanBounds.Add(new Vector4(entry.MinX, entry.MinZ, entry.MaxX, entry.MaxZ));
            return dormant;
        }

        // Turns live bodies beyond the drop radius dormant, and builds dormant bodies that came
        // within the solve radius.

        private static void CheckRadius()
        {
            // The radius check runs at most once per RadiusCheckSeconds of unscaled time.
            if (Time.unscaledTime < s_nextRadiusCheck) return;
            s_nextRadiusCheck = Time.unscaledTime + RadiusCheckSeconds;
            Vector3 focus = PlanVolumeManager.BakeFocus();
            bool changed = false;

            float dropRadius = DropRadius;
            // Walked backwards, so RemoveAt does not skip the next body.
            for (int i = s_bodies.Count - 1; i >= 0; i--)
            {
                Body body = s_bodies[i];
                // Bodies are dropped only past DropRadius but built within SolveRadius. A body at
                // 800 m with defaults stays whichever state it is in.
                if (Distance(body.PlanBounds, focus) <= dropRadius) continue;

                s_worker?.Cancel(body.Key);
                if (body.Field != null) MarkChanged(body.Field, null);
                // Only the identity survives dormancy. The field, the bed and the traced sheets
                // are lost, while s_seen keeps the terrain heights.
                var dormant = new Dormant { Key = body.Key, Fingerprint = body.Fingerprint, Ids = body.Ids };
                dormant.PlanBounds.AddRange(body.PlanBounds);
                s_dormant.Add(dormant);
                s_byKey.Remove(body.Key);
                s_bodies.RemoveAt(i);
                changed = true;
            }

            float solveRadius = SolveRadius;
            // The entry map and the lakes are gathered only when some dormant body actually comes
            // into range.
            Dictionary<Guid, PlanSurfaces.Entry> byId = null;
            WaveBake.LakeSurface[] lakes = null;
            for (int i = s_dormant.Count - 1; i >= 0; i--)
            {
                Dormant dormant = s_dormant[i];
                if (Distance(dormant.PlanBounds, focus) > solveRadius) continue;

                // Removed before building. A failed build is not retried until the next Rebuild
                // lists it again.
                s_dormant.RemoveAt(i);
                if (byId == null)
                {
                    byId = new Dictionary<Guid, PlanSurfaces.Entry>();
                    var entries = PlanSurfaces.Instance.Entries;
                    foreach (var entry in entries)
                        if (entry?.Document != null && entry.Derivation != null) byId[entry.PlanId] = entry;
                }

                Body body;
                try
                {
                    lakes ??= WaveBake.LakesOf(PlanSurfaces.Instance.Entries);
                    body = Create(dormant.Key, dormant.Fingerprint, dormant.Ids, byId, lakes);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: body {dormant.Key:X16} could not be built: {error.Message}");
                    continue;
                }

                s_byKey[body.Key] = body;
                s_bodies.Add(body);
                Start(body);
                changed = true;
            }

            // The snapshot is republished only when a body actually moved between live and
            // dormant.
            if (changed) Publish();
        }

        // The closest point of any of a body's bounding rectangles, as a planar distance - 0 inside one.

        private static float Distance(List<Vector4> bounds, Vector3 focus)
        {
            // Squared distances are compared, and the square root is taken once at the end.
            float best = float.MaxValue;
            foreach (var plan in bounds)
            {
                // This is how far the focus lies outside the rectangle's x range. For bounds x
                // 0..100 and focus x 130: max(0, max(-130, 30)) = 30, while a focus inside gives
                // 0.
                float dx = Math.Max(0f, Math.Max(plan.x - focus.x, focus.x - plan.z));
                float dz = Math.Max(0f, Math.Max(plan.y - focus.z, focus.z - plan.w));
                best = Math.Min(best, dx * dx + dz * dz);
            }
            // An empty list yields 0, so such a body counts as being at the focus.
            return best == float.MaxValue ? 0f : (float)Math.Sqrt(best);
        }

        // The live body that shares the most plans with a membership set, or null when none shares any.

        private static Body LargestOverlap(List<Guid> ids)
        {
            // Starts at zero shared plans, so a body sharing none is never chosen.
            Body best = null;
            int bestShared = 0;
            var wanted = new HashSet<Guid>(ids);
            foreach (var body in s_bodies)
            {
                int shared = 0;
                foreach (var id in body.Ids) if (wanted.Contains(id)) shared++;
                // Strictly greater, so on a tie the earlier body in s_bodies wins.
                if (shared > bestShared) { best = body; bestShared = shared; }
            }
            return best;
        }

        public static void Tick()
        {
            // Rebuilds when the enabled state flips, or when fall availability changes while
            // enabled. The latter changes every fingerprint.
            if (s_enabled != Enabled || (s_enabled && s_fallSheets != WaterShaderBundle.FallAvailable))
            {
                Rebuild();
                PlanVolumeManager.NotifyRegistryChanged();   // also places anything that was off
            }
            if (!s_enabled) return;
            CheckRadius();
            if (s_worker != null)
                while (s_worker.TryTake(out var result)) HandleResult(result);
            if (s_bedQueue.Count == 0) return;
            // Drops queued bodies that were replaced or are no longer in Bed.
            s_bedQueue.RemoveAll(s_notInBed);

            Vector3 focus = PlanVolumeManager.BakeFocus();
            var clock = Stopwatch.StartNew();
            // The budget is shared by all queued bodies this Tick. The nearest body goes first,
            // each time it is picked again.
            while (s_bedQueue.Count > 0 && clock.Elapsed.TotalMilliseconds < BedBudgetMs)
            {
                // A linear scan for the body closest to the focus. The queue is re-scanned after
                // each body finishes.
                int pick = 0;
                float picked = Priority(s_bedQueue[0], focus);
                for (int i = 1; i < s_bedQueue.Count; i++)
                {
                    float candidate = Priority(s_bedQueue[i], focus);
                    if (candidate < picked) { picked = candidate; pick = i; }
                }
                var body = s_bedQueue[pick];

                bool enough;
                // False means the budget ran out mid-capture. The body stays queued, and its
                // cursor resumes on the next Tick.
                try { enough = CaptureBed(body, clock); }
                catch (Exception error)
                {
                    // A failed capture leaves the queue and stays Failed until the terrain or the
                    // plans change.
                    s_bedQueue.RemoveAt(pick);
                    body.Stage = Stage.Failed;
                    Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: bed capture of body {body.Key:X16} failed: {error}");
                    continue;
                }
                // After a false return the clock is past budget, so the while condition ends the
                // loop.
                if (!enough) continue;

                s_bedQueue.RemoveAt(pick);
                // The bed is complete and the grounds have been captured, so the solve pass goes
                // to the worker.
                Submit(body, rasterize: false);
            }
        }

        public static void OnTerrain(HashSet<PlanChunks.ZoneKey> settled, HashSet<PlanChunks.ZoneKey> activeZones)
        {
            if (!s_enabled) return;
            float now = Time.unscaledTime;
            foreach (var body in s_bodies)
            {
                // Still bodies and bodies without a river have no bed that depends on terrain.
                if (!body.HasRiver || body.Stage == Stage.Still) continue;
                bool affected = false;
                // A settle in any zone the last capture read makes the body stale.
                if (settled != null)
                    foreach (var zone in settled)
                        if (body.ReadZones.Contains(zone)) { affected = true; break; }
                // Missing zones count only for Ready or Failed bodies. A body still in progress is
                // recaptured anyway once it settles.
                if (!affected && activeZones != null && body.MissingZones.Count > 0
                    && (body.Stage == Stage.Ready || body.Stage == Stage.Failed))
                    foreach (var zone in body.MissingZones)
                        if (activeZones.Contains(zone) && TerrainRasterCache.IsZoneReady(zone.X, zone.Z)) { affected = true; break; }
                // StaleAt is set only if it is not already set. For example, stale at t=10 means
                // re-solve at the first call from t=12, however many settles come in between.
                if (affected && body.StaleAt < 0f) body.StaleAt = now;
                // Re-solves happen only from this method. A stale body waits for the next
                // OnTerrain call past the delay.
                if (body.StaleAt < 0f || now - body.StaleAt < ResolveDelay) continue;

                body.StaleAt = -1f;
                // A body on the worker is flagged, and HandleResult starts its capture when the
                // result lands.
                if (body.Stage == Stage.Rasterizing || body.Stage == Stage.Solving) body.Recapture = true;
                else if (body.Stage == Stage.Bed) RestartBed(body);
                else if (body.Domain != null) BeginBed(body); else Start(body);
            }
        }

        public static bool IsPending(float minX, float minZ, float maxX, float maxZ)
        {
            float now = Time.unscaledTime;
            foreach (var body in s_bodies)
            {
                // Pending is an unsolved, unfailed river body requested less than WaitSeconds ago
                // that overlaps the rectangle. RequestedAt is set only in Start, so a recapture
                // does not extend the wait.
                if (body.HasRiver && body.Field == null && body.Stage != Stage.Failed
                    && now - body.RequestedAt < WaitSeconds && Overlaps(body, minX, minZ, maxX, maxZ))
                    return true;
            }
            return false;
        }

        public static HashSet<PlanChunks.ZoneKey> ConsumeChangedZones()
        {
            // Null rather than an empty set when nothing changed.
            if (s_changed.Count == 0) return null;
            // A copy is handed out, so clearing the shared set does not empty it.
            var result = new HashSet<PlanChunks.ZoneKey>(s_changed);
            s_changed.Clear();
            return result;
        }

        public static List<WaterBodyFlow> BodiesNear(PlanChunks.ZoneKey zone)
        {
            PlanVolumeManager.FlowWindow(zone, out float minX, out float minZ, out float maxX, out float maxZ);
            var fields = new List<WaterBodyFlow>();
            foreach (var body in s_bodies)
                if (body.Field != null && Overlaps(body, minX, minZ, maxX, maxZ)) fields.Add(body.Field);
            return fields;
        }

        /// <summary>The landings of every body overlapping one zone's flow window.</summary>
        public static List<FallLanding> LandingsNear(PlanChunks.ZoneKey zone)
        {
            PlanVolumeManager.FlowWindow(zone, out float minX, out float minZ, out float maxX, out float maxZ);
            var landings = new List<FallLanding>();
            foreach (var body in s_bodies)
                if (Overlaps(body, minX, minZ, maxX, maxZ)) landings.AddRange(body.Landings);
            return landings;
        }

        /// <summary>The landings whose centre lies inside this square.</summary>
        public static void LandingsIn(float minX, float minZ, float maxX, float maxZ, List<FallLanding> into)
        {
            foreach (var body in s_bodies)
            {
                // The body rectangle is a cheap first filter. Each landing centre is then tested
                // with inclusive bounds.
                if (body.Landings == null || !Overlaps(body, minX, minZ, maxX, maxZ)) continue;
                foreach (var fall in body.Landings)
                {
                    Float3 landing = fall.Centre;
                    // Results are appended. The caller's list is never cleared here.
                    if (landing.X >= minX && landing.X <= maxX && landing.Z >= minZ && landing.Z <= maxZ) into.Add(fall);
                }
            }
        }

        public static void Shutdown()
        {
            // A later Submit would create a new worker.
            if (s_worker != null) { s_worker.Dispose(); s_worker = null; }
            ClearBodies();
            s_seen.Clear();
            s_changed.Clear();
        }

        public static IEnumerable<string> Describe()
        {
            yield return $"flow bodies: {s_bodies.Count}" + (s_enabled ? "" : " (off: no water shader / headless)") + ", "
                + $"{s_dormant.Count} dormant (farther than {SolveRadius:0} m), " + $"solves {s_solves}, skipped re-solves {s_skipped} (same bed), last solve {s_lastSolveMs:F0} ms, remembered terrain zones {s_seen.Count}, "
                + $"last fall sheets traced {s_lastTraced} in {s_lastTraceMs:F1} ms (worker), their grounds {s_lastGroundsMs:F1} ms (main); "
                + $"zone group spawns took {s_sheetHits} traced sheet(s), built {s_sheetMisses} on main";
            foreach (var body in s_bodies)
            {
                // A carried-over field is shown as the previous solve.
                string field = body.Field != null ? $"{body.Field.Graph.CellCount} cells{(body.StalePlans != null ? " (previous solve)" : "")}" : "no field";
                yield return $"  body {body.Key:X16}: {body.Ids.Count} plan(s), {body.Stage}, {field}, " + $"missing zones {body.MissingZones.Count}";
            }
        }

        // ---------------------------------------------------------------- private

        private static void ClearBodies()
        {
            // Cancelling every job leaves results unhandled. ClearBodies also empties s_byKey, so
            // any that still arrive are ignored.
            s_worker?.CancelAll();
            foreach (var body in s_bodies) if (body.Field != null) MarkChanged(body.Field, null);
            s_bodies.Clear();
            s_byKey.Clear();
            s_bedQueue.Clear();
            s_dormant.Clear();
            // s_seen survives this. Only Shutdown, or a rebuild with no plans, clears it.
            s_snapshot = WaterBodySet.Empty;
        }

        // ---------------------------------------------------------------- background build

        private static Body Create(ulong key, ulong fingerprint, List<Guid> ids, Dictionary<Guid, PlanSurfaces.Entry> byId, WaveBake.LakeSurface[] lakes)
        {
            // SheetFalls stays null with sheets off, and that null later means no tracing and no
            // grounds.
            var body = new Body
            {
                Key = key, Fingerprint = fingerprint, Ids = ids,
                Members = new List<FlowBody.Member>(),
                Landings = new List<FallLanding>(),
                SheetFalls = s_fallSheets ? new List<SheetFall>() : null,
                Lakes = lakes,
                MinX = float.MaxValue, MinZ = float.MaxValue, MaxX = float.MinValue, MaxZ = float.MinValue,
            };
            foreach (var id in ids)
            {
                // Ids without an entry produce no member and no bounds.
                if (!byId.TryGetValue(id, out var entry)) continue;
                body.MinX = Math.Min(body.MinX, entry.MinX); body.MinZ = Math.Min(body.MinZ, entry.MinZ);
                body.MaxX = Math.Max(body.MaxX, entry.MaxX); body.MaxZ = Math.Max(body.MaxZ, entry.MaxZ);
                body.PlanBounds.Add(new Vector4(entry.MinX, entry.MinZ, entry.MaxX, entry.MaxZ));

                var member = new FlowBody.Member
                {
                    PlanId = entry.PlanId,
                    Kind = entry.Kind,
                    Closed = entry.Closed,
                    Lattice = entry.Derivation.Lattice,
                    Routing = entry.Derivation.Routing,
                };
                // Lakes, and plans lacking a flow field or samples, become members without river
                // data.
                if (entry.Kind != PlanKind.Lake && entry.Flow?.Field != null && entry.Samples != null)
                {
                    body.HasRiver = true;
                    member.Samples = entry.Samples;
                    member.HalfWidths = entry.HalfWidths;
                    var derived = entry.Derivation.RiverLevels;
                    // The derived river levels are used only when there is one per sample.
                    // Otherwise the profile levels are used.
                    member.Levels = derived != null && derived.Length == entry.Samples.Count ? derived : entry.ProfileLevels;
                    member.Flow = entry.Flow.Field;
                    // With fall sheets on, every fall that draws a sheet and is not spanned by a chain
                    // is traced for the body; the member's landings are filled in by that trace.
                    if (s_fallSheets)
                    {
                        foreach (PlanVolumes.FallEmitter fall in entry.Derivation.Falls)
                            if (FallSheet.HasSheet(fall) && !FallSheet.IsSpannedByChain(fall))
                                body.SheetFalls.Add(new SheetFall(body.Members.Count, fall));
                        // A non-null Landings marks this member as one the worker collects traced
                        // landings for.
                        member.Landings = Array.Empty<FallLanding>();
                    }
                }
                body.Members.Add(member);
            }
            return body;
        }

        private static void Start(Body body)
        {
            // Dropping the domain forces a new rasterize, and clears any pending recapture.
            body.Domain = null;
            body.Recapture = false;
            body.RequestedAt = Time.unscaledTime;
            // The bed is only captured where flow can exist.
            if (!body.HasRiver) { body.Stage = Stage.Still; return; }
            Submit(body, rasterize: true);
        }

        // rasterize: the first pass, which builds the domain; otherwise the captured bed is solved.
        private static void Submit(Body body, bool rasterize)
        {
            // The worker is created again if there is none or it is stopping.
            if (s_worker == null || s_worker.IsStopping)
                s_worker = new BakeWorker<ulong, BodyJob, BodyJob>(Compute, 4, null);

            // A new stamp makes any earlier result for this body stale.
            body.Stamp = ++s_stamp;
            body.Stage = rasterize ? Stage.Rasterizing : Stage.Solving;
            // The job shares the body's Members list and previous field. Nothing is copied.
            var job = new BodyJob { Rasterize = rasterize, Members = body.Members, Domain = body.Domain, Previous = body.Field };
            if (!rasterize)
            {
                // Snapshot of the bed this solve runs on, recorded as SolvedBed if the solve
                // succeeds.
                body.PendingBed = (float[])body.Domain.Bed.Clone();
                job.SheetFalls = body.SheetFalls;
                job.Grounds = body.Grounds;
                // The sheet settings follow the liquid of the body's members.
                job.Settings = FallSheet.SettingsFor(FlowBody.LiquidOf(body.Members));
                job.Lakes = body.Lakes;
                // If nothing about the sheets changed, the field just solved is exactly what the solve
                // would give, and it is skipped - see BodyJob.Unchanged.
                job.SolvedLandings = SameBed(body) ? body.SolvedLandings : null;
            }
            // The job's priority is its distance from the bake focus.
            if (!s_worker.Submit(body.Key, body.Stamp, job, Priority(body, PlanVolumeManager.BakeFocus())))
            {
                body.Stage = Stage.Failed;
                Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: the worker refused body {body.Key:X16}");
            }
        }

        private static BodyJob Compute(BodyJob job)
        {
            if (job.Rasterize)
            {
                // The rasterize pass only builds the domain, and returns below without solving.
                job.Domain = FlowBody.FromLattice(job.Members);
            }
            else if (job.SheetFalls != null)
            {
                var clock = Stopwatch.StartNew();
                // Lists are made only for members marked with empty Landings in Create. All other
                // members keep their landings.
                var byMember = new List<FallLanding>[job.Members.Count];
                for (int i = 0; i < job.Members.Count; i++) if (job.Members[i].Landings != null) byMember[i] = new List<FallLanding>();
                var falls = new List<FallLanding>();
                job.Sheets = new List<TracedSheet>(job.SheetFalls.Count);
                for (int i = 0; i < job.SheetFalls.Count; i++)
                {
                    var fall = job.SheetFalls[i].Fall;
                    // A missing ground slot traces against a null ground.
                    FallGround ground = job.Grounds != null && i < job.Grounds.Length ? job.Grounds[i] : null;
                    FallSheet.Result sheet = FallSheet.Build(fall, ground, job.Settings);
                    job.Sheets.Add(new TracedSheet { Fall = fall, Ground = ground, Settings = job.Settings, Sheet = sheet });
                    FallLanding landing = Land(fall, sheet, job.Lakes);
                    // When the sheet traced against the captured ground gives no landing, the fall is
                    // judged again on a sheet built without it.
                    if (landing == null && ground != null)
                        landing = Land(fall, FallSheet.Build(fall, job.Settings), job.Lakes);
                    // Landings of unmarked members still count in the body's list and signature.
                    if (landing != null) { byMember[job.SheetFalls[i].Member]?.Add(landing); falls.Add(landing); }
                }
                // This writes the traced landings into the member objects the body shares with
                // this job.
                for (int i = 0; i < job.Members.Count; i++) if (byMember[i] != null) job.Members[i].Landings = byMember[i];
                var signature = new List<float>();
                // The signature follows the trace order, so a reordering alone counts as a change.
                foreach (var fall in falls) fall.AppendSignature(signature);
                job.Landings = falls;
                job.Signature = signature;
                // Compared with null when the bed changed, so Unchanged is false and the solve
                // runs.
                job.Unchanged = SameFloats(job.SolvedLandings, signature);
                job.Traced = job.SheetFalls.Count;
                job.TraceMs = clock.Elapsed.TotalMilliseconds;
            }
            else
            {
                // With no sheets, the signature is empty. A solve is skipped only if the last
                // solve also had an empty signature on the same bed.
                job.Landings = new List<FallLanding>();
                job.Signature = new List<float>();
                job.Unchanged = SameFloats(job.SolvedLandings, job.Signature);
            }
            if (job.Rasterize || job.Unchanged) return job;
            // The solve is given the previous field.
            job.Result = WaterBodyFlow.Solve(job.Domain, job.Previous);
            // Only zones that differ from the previous field beyond the 0.03 threshold are
            // reported.
            job.Changed = job.Result.ChangedZones(job.Previous, 0.03f);
            return job;
        }

        private static FallLanding Land(PlanVolumes.FallEmitter fall, FallSheet.Result sheet, WaveBake.LakeSurface[] lakes)
            => FallLanding.Of(fall, sheet, sheet.Positions.Count > 0 && lakes != null && WaveBake.OnLake(lakes, sheet.Landing));

        private static void HandleResult(BakeResult<ulong, BodyJob> result)
        {
            // Results for bodies that were replaced, made dormant or resubmitted are ignored.
            if (!s_byKey.TryGetValue(result.Key, out var body) || body.Stamp != result.Stamp) return;
            if (!result.Succeeded)
            {
                body.Stage = Stage.Failed;
                Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: body {body.Key:X16} failed: {result.Exception}");
                // A failed recapture only un-displays the field it replaced.
                if (body.StalePlans != null && body.Field != null)
                {
                    MarkChanged(body.Field, null);
                    body.Field = null;
                    body.StalePlans = null;
                    body.SolvedDomain = null;
                    Publish();
                }
                // A pending recapture still goes ahead, starting from the domain the body already
                // has.
                if (body.Recapture && body.Domain != null) BeginBed(body);
                return;
            }

            var output = result.Output;
            if (output.Rasterize)
            {
                // The domain from the worker now receives its bed on the main thread.
                body.Domain = output.Domain;
                BeginBed(body);
                return;
            }

            if (output.SheetFalls != null)
            {
                s_lastTraceMs = output.TraceMs;
                s_lastTraced = output.Traced;
                PerfBudget.SampleMs("body fall sheets traced (worker)", output.TraceMs, 2.0, false);
                // The sheet cache is replaced only when the worker actually traced.
                if (output.Sheets != null) body.TracedSheets = output.Sheets;
            }
            // Landings are taken even when the solve is skipped, since their content may differ
            // while the signature matches.
            body.Landings = output.Landings;

            if (output.Unchanged)
            {
                body.Stage = Stage.Ready;             // the drawn field stands
                // No publish is needed, because the drawn field and snapshot stay as they were.
                s_skipped++;
                if (body.Recapture) BeginBed(body);
                return;
            }

            s_solves++;
            s_lastSolveMs = result.ComputeMs;
            PerfBudget.SampleMs("body flow solve", result.ComputeMs, SolveMs, false);
            if (body.StalePlans != null) MarkChanged(output.Result, null);  // a field taken over is redrawn wholesale
            body.Field = output.Result;
            body.StalePlans = null;
            // Records the domain and bed this field came from, for the next SameBed check.
            body.SolvedDomain = output.Domain;
            body.SolvedBed = body.PendingBed;
            body.SolvedLandings = output.Signature;
            body.Stage = Stage.Ready;
            // The changed zones are queued before Publish swaps the snapshot.
            foreach (var zone in output.Changed) s_changed.Add(zone);
            Publish();
            if (body.Recapture) BeginBed(body);
        }

        private static void BeginBed(Body body)
        {
            body.Recapture = false;
            body.Stage = Stage.Bed;
            // Capture always restarts at cell 0 with empty zone sets.
            RestartBed(body);
            // A body is never queued twice.
            if (!s_bedQueue.Contains(body)) s_bedQueue.Add(body);
        }

        private static void RestartBed(Body body)
        {
            body.BedCursor = 0;
            body.ReadZones.Clear();
            body.MissingZones.Clear();
        }

        private static bool CaptureBed(Body body, Stopwatch clock)
        {
            var domain = body.Domain;
            // The captured heights go into the domain's own bed array.
            float[] bed = domain.Bed;
            // With the cave probe on, each cell costs an extra ceiling probe, so the slice is smaller.
            bool probe = TerrainRasterCache.CaveProbeEnabled;
            int cells = domain.CellCount;
            int span = probe ? CaveChunk : BedChunk;
            // Cells are taken in chunks between clock checks, and the cursor moves after each
            // chunk.
            while (body.BedCursor < cells)
            {
                int end = Math.Min(cells, body.BedCursor + span);
                for (int cell = body.BedCursor; cell < end; cell++)
                {
                    int i = domain.CellI[cell], j = domain.CellJ[cell];
                    var zone = new PlanChunks.ZoneKey(
                        TerrainRasterCache.ZoneOfCell(i), TerrainRasterCache.ZoneOfCell(j));
                    body.ReadZones.Add(zone);

                    float level = domain.Level[cell];
                    float surface = TerrainRasterCache.Cell(i, j);
                    bool loaded = !float.IsNaN(surface);
                    // A loaded cell on a far edge whose neighbour zone is not ready falls through
                    // to the remembered value.
                    if (loaded && !FarEdgeUnloaded(zone, i, j, body.MissingZones))
                    {
                        // The surface is remembered before any cave probe replaces it.
                        Remember(zone, i, j, surface);
                        // Where the surface reaches the water level, the floor of a cave below it is
                        // read instead; a miss keeps the surface.
                        if (probe && surface >= level - 0.05f
                            && TerrainRasterCache.CaveFloor(i, j, level) is float floor && !float.IsNaN(floor))
                            surface = floor;
                        bed[cell] = surface;
                        continue;
                    }

                    // The fallback order is the remembered height, then the distant terrain, then
                    // NaN. With the probe on, a remembered height at or above the level is also
                    // NaN.
                    float seen = Seen(zone, i, j);
                    if (float.IsNaN(seen)) seen = ShoreTerrain.DistantCell(i, j);
                    bed[cell] = float.IsNaN(seen) || (probe && seen >= level - 0.05f) ? float.NaN : seen;
                    // Only a cell that is itself unloaded notes its own zone. Far-edge zones are
                    // noted by FarEdgeUnloaded.
                    if (!loaded) body.MissingZones.Add(zone);
                }
                body.BedCursor = end;
                if (clock.Elapsed.TotalMilliseconds >= BedBudgetMs)
                    return body.BedCursor >= cells && CaptureGrounds(body);
            }
            return CaptureGrounds(body);
        }

        // A cell on a zone's east or north edge also depends on the neighbouring zones; it counts as
        // unloaded while any of them is not ready, and those zones are noted as missing.

        private static bool FarEdgeUnloaded(PlanChunks.ZoneKey zone, int i, int j,
            HashSet<PlanChunks.ZoneKey> missing)
        {
            // The cell's column within the zone is i minus the zone origin. For zone X=2 the
            // origin is 96, so the east edge is i=159.
            bool east = i - (zone.X * ZoneCells - 32) == ZoneCells - 1;
            bool north = j - (zone.Z * ZoneCells - 32) == ZoneCells - 1;
            bool unloaded = false;
            // The |= operator does not short-circuit, so every unready neighbour is noted as
            // missing.
            if (east) unloaded |= Unloaded(zone.X + 1, zone.Z, missing);
            if (north) unloaded |= Unloaded(zone.X, zone.Z + 1, missing);
            if (east && north) unloaded |= Unloaded(zone.X + 1, zone.Z + 1, missing);
            return unloaded;
        }

        // True while a zone's terrain is not ready, noting the zone as missing.

        private static bool Unloaded(int zx, int zz, HashSet<PlanChunks.ZoneKey> missing)
        {
            if (TerrainRasterCache.IsZoneReady(zx, zz)) return false;
            missing.Add(new PlanChunks.ZoneKey(zx, zz));
            return true;
        }

        private static float Seen(PlanChunks.ZoneKey zone, int i, int j)
        {
            // Zones with no tile yet, and cells never stored, read as NaN.
            return s_seen.TryGetValue(zone, out var tile) ? tile[TileIndex(zone, i, j)] : float.NaN;
        }

        private static void Remember(PlanChunks.ZoneKey zone, int i, int j, float ground)
        {
            if (!s_seen.TryGetValue(zone, out var tile))
            {
                tile = new float[ZoneCells * ZoneCells];
                // New tiles are filled with NaN so that unvisited cells read as unknown.
                for (int n = 0; n < tile.Length; n++) tile[n] = float.NaN;
                s_seen.Add(zone, tile);
            }
            tile[TileIndex(zone, i, j)] = ground;
        }

        private static int TileIndex(PlanChunks.ZoneKey zone, int i, int j)
        {
            int originX = zone.X * ZoneCells - 32;
            int originZ = zone.Z * ZoneCells - 32;
            // For zone (2,1), i=100 and j=40: the origins are 96 and 32, so the index is 8*64+4 =
            // 516.
            return (j - originZ) * ZoneCells + (i - originX);
        }

        private static bool CaptureGrounds(Body body)
        {
            // Without sheets there are no grounds to take. The bed alone is enough.
            if (body.SheetFalls == null) return true;
            var clock = Stopwatch.StartNew();
            var grounds = new FallGround[body.SheetFalls.Count];
            // Captured in SheetFalls order, so grounds[i] belongs to SheetFalls[i] on the worker.
            for (int i = 0; i < grounds.Length; i++) grounds[i] = FallGrounds.Get(body.SheetFalls[i].Fall);
            body.Grounds = grounds;
            s_lastGroundsMs = clock.Elapsed.TotalMilliseconds;
            PerfBudget.SampleMs("body fall grounds (main)", s_lastGroundsMs, 2.0, true);
            // Always true: the grounds are taken in one go, without a budget split.
            return true;
        }

        private static bool SameBed(Body body)
        {
            // A carried-over field, or one solved on a different domain object, never counts as
            // the same bed.
            if (body.Field == null || body.StalePlans != null || body.SolvedDomain == null
                || !ReferenceEquals(body.SolvedDomain, body.Domain)) return false;
            return SameFloats(body.SolvedBed, body.Domain.Bed);
        }

        private static bool SameFloats(IReadOnlyList<float> a, IReadOnlyList<float> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            // float.Equals treats NaN as equal to NaN, so unknown cells in matching places still
            // compare equal.
            for (int i = 0; i < a.Count; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }

        /// <summary>
        /// False for a body that was replaced, made dormant or cleared, even though it may still be
        /// referenced.
        /// </summary>
        private static bool IsLive(Body body) => s_byKey.TryGetValue(body.Key, out var current) && ReferenceEquals(current, body);

        // ---------------------------------------------------------------- shared

        // Collects the zones where a field differs from a previous one, for the refresh.

        private static void MarkChanged(WaterBodyFlow field, WaterBodyFlow previous)
        {
            // Each zone where the field differs from the previous one beyond the threshold is
            // added to the set that ConsumeChangedZones drains.
            foreach (var zone in field.ChangedZones(previous, 0.03f)) s_changed.Add(zone);
        }

        private static void Publish()
        {
            var fields = new List<WaterBodyFlow>();
            List<Guid> stale = null;
            foreach (var body in s_bodies)
            {
                // Bodies still waiting on their first field contribute nothing.
                if (body.Field == null) continue;
                fields.Add(body.Field);
                if (body.StalePlans != null)
                {
                    stale ??= new List<Guid>();
                    stale.AddRange(body.StalePlans);
                }
            }
            // Stale stays null when no body carries a previous field.
            s_snapshot = new WaterBodySet(fields, stale);
        }

        /// <summary>
        /// A smaller value means closer. Tick captures the smallest first.
        /// </summary>
        private static float Priority(Body body, Vector3 focus) => Distance(body.PlanBounds, focus);

        private static bool Overlaps(Body body, float minX, float minZ, float maxX, float maxZ)
            => body.MaxX >= minX && body.MinX <= maxX && body.MaxZ >= minZ && body.MinZ <= maxZ;

        private static ulong KeyOf(List<Guid> ids)
        {
            // A xor-then-multiply hash over every byte of every id. Order matters, so the same ids
            // listed differently give a different key, and an empty list returns the starting
            // value.
            ulong hash = 14695981039346656037UL;
            foreach (var id in ids)
                foreach (byte b in id.ToByteArray()) { hash ^= b; hash *= 1099511628211UL; }
            return hash;
        }

        private static ulong FingerprintOf(List<Guid> ids, Dictionary<Guid, PlanSurfaces.Entry> byId, bool sheets)
        {
            // The sheet mode is folded in, so turning fall sheets on or off changes every
            // fingerprint.
            ulong hash = KeyOf(ids) ^ (sheets ? 0x5bd1e995UL : 0UL);
            foreach (var id in ids)
            {
                // A plan with no entry contributes -1, cast to uint like any other revision.
                int revision = byId.TryGetValue(id, out var entry) ? entry.Document.Revision : -1;
                hash ^= (uint)revision;
                hash *= 1099511628211UL;
            }
            // Contacts are read only from the first plan's lattice.
            var contacts = ids.Count > 0 && byId.TryGetValue(ids[0], out var first)
                ? first.Derivation?.Lattice?.Contacts : null;
            if (contacts != null)
                foreach (var contact in contacts) { hash ^= contact.Hash; hash *= 1099511628211UL; }
            return hash;
        }
    }
}
