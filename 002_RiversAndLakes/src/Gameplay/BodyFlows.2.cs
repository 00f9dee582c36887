/*
 * Groups overlapping river and lake plans into bodies and gives each body one shared flow field.
 * Rebuild turns plan components into bodies, keyed by their plan ids and fingerprinted by plan
 * revisions. Each body with river flow goes through stages: a worker rasterises its domain, Tick
 * reads the bed on the main thread within a time budget, and a worker solves it. HandleResult runs
 * on the main thread and publishes the finished fields as one snapshot, and records the zones
 * whose flow changed so ConsumeChangedZones can hand them on. Terrain changes reported to
 * OnTerrain send affected bodies back through bed capture after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using RiversAndLakes.Rendering;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Gameplay;

/// <summary>
/// Rivers that meet share one current.  Overlapping planned rivers are unioned into bodies
/// (<see cref="PlanVolumes.Components"/>), each body is rasterised into one shared grid
/// (<see cref="FlowBody"/>) and solved once by <see cref="WaterBodyFlow"/>; every plan reads its own
/// section.
///
/// Cells on terrain that has not loaded yet read the ground remembered from an earlier capture, or
/// a distant estimate (<see cref="ShoreTerrain.DistantCell"/>).  Once a feeding zone loads, the bed
/// is re-captured and the body is solved again.
/// </summary>
internal static class BodyFlows
{
    /// <summary>
    /// Lifecycle of a body; Stamp makes sure only the latest job's result moves a body from one
    /// stage to the next.
    /// </summary>
    private enum Stage
    {
        /// <summary>In the worker pool rasterising its domain.</summary>
        Rasterizing,
        /// <summary>Domain rasterised; capturing the bed in time-budgeted slices.</summary>
        Bed,
        /// <summary>In the worker pool running the solver.</summary>
        Solving,
        /// <summary>
        /// Field solved and published; bed capture may still run again when terrain changes.
        /// </summary>
        Ready,
        /// <summary>
        /// Rasterising, bed capture, the solve or submission failed; OnTerrain can still restart
        /// the body.
        /// </summary>
        Failed,
        /// <summary>No river with flow; no job.</summary>
        Still
    }

    /// <summary>Per-frame budget of bed capture work.</summary>
    public const double BedBudgetMs = 2.0;

    /// <summary>Cells per bed chunk when there is no cave ground to probe.</summary>
    private const int BedChunk = 128;

    /// <summary>Cells per chunk when cave ground is read.</summary>
    private const int CaveChunk = 8;

    /// <summary>Seconds a body without a field counts as pending after its job was requested.</summary>
    public const float WaitSeconds = 4f;
    /// <summary>
    /// Current bodies in component order; replaced as a whole at the end of each rebuild.
    /// </summary>
    private static readonly List<Body> s_bodies = new List<Body>();
    /// <summary>
    /// Same bodies by key; a body counts as live only while this map holds that exact instance.
    /// </summary>
    private static readonly Dictionary<ulong, Body> s_byKey = new Dictionary<ulong, Body>();
    /// <summary>
    /// Bodies waiting for main-thread bed capture; may hold dead or moved-on bodies until Tick
    /// filters them out.
    /// </summary>
    private static readonly List<Body> s_bedQueue = new List<Body>();
    /// <summary>
    /// Removes queue entries that were replaced by a rebuild or have left the Bed stage.
    /// </summary>
    private static readonly Predicate<Body> s_notInBed = body => !IsLive(body) || body.Stage != Stage.Bed;
    private static BakeWorker<ulong, BodyJob, BodyJob> s_worker;
    /// <summary>
    /// Only ever increases; each submission takes a new value so older results can be recognised
    /// and dropped.
    /// </summary>
    private static long s_stamp;
    /// <summary>
    /// Fall-sheet availability seen at the last rebuild; a change forces a rebuild because it
    /// changes fingerprints and landings.
    /// </summary>
    private static bool s_fallSheets;
    private static bool s_enabled;

    /// <summary>Seconds after a ground change before the body re-captures and re-solves.</summary>
    public const float ResolveDelay = 2f;

    /// <summary>Budget a body solve is sampled against.</summary>
    public const double SolveMs = 1500.0;

    public static RiversAndLakes.Core.WaterBodySet Snapshot => s_snapshot;

    public static ILayerBeds Beds => s_snapshot;

    /// <summary>
    /// False when the water shader bundle is missing or there is no graphics device (a headless
    /// run); bodies are then cleared.
    /// </summary>
    public static bool Enabled => WaterShaderBundle.Available && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    internal static int Solves => s_solves;

    public static void Rebuild()
    {
        // A failed rebuild is logged and the previous bodies stay as they were.
        try { RebuildBodies(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: rebuild failed: {e}"); }
    }

    private static void RebuildBodies()
    {
        s_fallSheets = WaterShaderBundle.FallAvailable;
        // Cached so Tick can spot a later change in availability.
        s_enabled = Enabled;
        if (!s_enabled)
        {
            ClearBodies();
            return;
        }

        IReadOnlyList<PlanSurfaces.Entry> entries = PlanSurfaces.Instance.Entries;
        Dictionary<Guid, PlanSurfaces.Entry> byId = new Dictionary<Guid, PlanSurfaces.Entry>();
        List<PlanDocument> documents = new List<PlanDocument>();
        foreach (PlanSurfaces.Entry entry in entries)
        {
            // Entries with no document or no derivation are left out of every body.
            if (entry?.Document == null || entry.Derivation == null) continue;
            byId[entry.PlanId] = entry;
            documents.Add(entry.Document);
        }
        // With no plans left, the remembered terrain is dropped too.
        if (documents.Count == 0) s_seen.Clear();

        List<List<Guid>> components = PlanVolumes.Components(documents);
        HashSet<ulong> alive = new HashSet<ulong>();
        List<Body> next = new List<Body>();
        foreach (List<Guid> ids in components)
        {
            // The key depends on the ids and their order; the fingerprint also covers revisions,
            // so an unchanged key with a new fingerprint means the same plans were edited.
            ulong key = KeyOf(ids);
            ulong fingerprint = FingerprintOf(ids, byId, s_fallSheets);
            alive.Add(key);
            s_byKey.TryGetValue(key, out Body existing);
            // An unchanged body keeps its stage, field and any job in flight.
            if (existing != null && existing.Fingerprint == fingerprint)
            {
                next.Add(existing);
                continue;
            }

            // A job still running for the old body would carry the same key, so it is cancelled.
            if (existing != null) s_worker?.Cancel(key);
            Body body;
            try { body = Create(key, fingerprint, ids, byId, entries); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: body {key:X16} could not be built: {e.Message}");
                // The old body's field is no longer served, so the zones it covered are marked
                // changed.
                if (existing != null && existing.Field != null) MarkChanged(existing.Field, null);
                s_byKey.Remove(key);
                continue;
            }
            // A body some surviving plan already occupied keeps serving its solved field until
            // the new body solves.
            Body predecessor = existing ?? LargestOverlap(ids);
            if (predecessor != null && predecessor.Field != null && body.HasRiver)
            {
                body.Field = predecessor.Field;
                // Every plan of the new body is marked as served by the old field until the new
                // solve lands; stale ids the predecessor already carried are kept as well.
                body.StalePlans = new HashSet<Guid>(ids);
                if (predecessor.StalePlans != null) body.StalePlans.UnionWith(predecessor.StalePlans);
            }

            s_byKey[key] = body;
            next.Add(body);
            Start(body);
        }

        // Departed bodies: the zones their field covered change.
        foreach (Body body in s_bodies)
        {
            if (alive.Contains(body.Key)) continue;
            s_worker?.Cancel(body.Key);
            s_byKey.Remove(body.Key);
            if (body.Field != null) MarkChanged(body.Field, null);
        }

        s_bodies.Clear();
        s_bodies.AddRange(next);
        // Publishes even when nothing changed, so the snapshot always matches s_bodies.
        Publish();
    }

    /// <summary>The current body sharing the most plans with the given ids.</summary>
    private static Body LargestOverlap(List<Guid> ids)
    {
        Body best = null;
        int bestShared = 0;
        HashSet<Guid> mine = new HashSet<Guid>(ids);
        foreach (Body candidate in s_bodies)
        {
            int shared = 0;
            foreach (Guid id in candidate.Ids) if (mine.Contains(id)) shared++;
            if (shared > bestShared) { best = candidate; bestShared = shared; }
        }
        return best;
    }
    public static void Tick()
    {
        // A change in the graphics or shader state, or in fall sheet availability while enabled,
        // forces a full rebuild.
        if (s_enabled != Enabled
            || (s_enabled && s_fallSheets != WaterShaderBundle.FallAvailable))
        {
            Rebuild();
            PlanVolumeManager.NotifyRegistryChanged();
        }
        if (!s_enabled) return;
        BakeResult<ulong, BodyJob> result = default;
        // Drains every finished worker result on the main thread before bed capture starts.
        if (s_worker != null)
            while (s_worker.TryTake(ref result)) HandleResult(result);

        if (s_bedQueue.Count == 0) return;
        // Drops replaced bodies and bodies no longer in Bed before choosing one.
        s_bedQueue.RemoveAll(s_notInBed);
        Vector3 focus = PlanVolumeManager.BakeFocus();
        Stopwatch clock = Stopwatch.StartNew();
        // Each pass chooses again, so a body nearer the focus can go ahead of one left
        // half-captured; a half-captured body keeps its cursor.
        while (s_bedQueue.Count > 0 && clock.Elapsed.TotalMilliseconds < BedBudgetMs)
        {
            // Nearest body first.
            int best = 0;
            // Priority is the distance to the nearest plan box, so a body whose box contains the
            // focus scores 0 and comes first.
            float bestPriority = Priority(s_bedQueue[0], focus);
            for (int i = 1; i < s_bedQueue.Count; i++)
            {
                float p = Priority(s_bedQueue[i], focus);
                if (p < bestPriority) { bestPriority = p; best = i; }
            }
            Body body = s_bedQueue[best];
            bool finished;
            try { finished = CaptureBed(body, clock); }
            catch (Exception e)
            {
                // A capture that throws is removed from the queue and marked Failed; the loop then
                // moves on to the next body.
                s_bedQueue.RemoveAt(best);
                body.Stage = Stage.Failed;
                Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: bed capture of body {body.Key:X16} failed: {e}");
                continue;
            }
            // Not finished means the budget ran out in the middle; the rest waits for the next
            // frame.
            if (!finished) break;
            s_bedQueue.RemoveAt(best);
            // Only the current field's own domain counts, and its bed and landing signature must
            // match exactly.
            if (SameInputs(body))
            {
                // Bed and landings identical to what the field was solved with: skip the re-solve.
                body.Stage = Stage.Ready;
                // Counts the solves that were skipped, for Describe.
                s_skipped++;
                continue;
            }
            Submit(body, rasterize: false);
        }
    }

    /// <summary>Loaded terrain changed in these zones.  A body reading from them, or missing a zone
    /// that is now active and ready, goes stale and re-captures after <see cref="ResolveDelay"/>.</summary>
    public static void OnTerrain(HashSet<PlanChunks.ZoneKey> settled, HashSet<PlanChunks.ZoneKey> activeZones)
    {
        if (!s_enabled) return;
        float now = Time.unscaledTime;
        foreach (Body body in s_bodies)
        {
            // Lake-only bodies have no flow to re-solve.
            if (!body.HasRiver || body.Stage == Stage.Still) continue;
            bool affected = false;
            if (settled != null)
                foreach (PlanChunks.ZoneKey z in settled)
                    if (body.ReadZones.Contains(z)) { affected = true; break; }
            // Missing zones count only once a body has settled (Ready or Failed); while it is
            // still working, a new capture will read them anyway.
            if (!affected && activeZones != null && body.MissingZones.Count > 0
                && (body.Stage == Stage.Ready || body.Stage == Stage.Failed))
                foreach (PlanChunks.ZoneKey z in body.MissingZones)
                    if (activeZones.Contains(z) && TerrainRasterCache.IsZoneReady(z.X, z.Z))
                    {
                        // A zone the bed missed has loaded since.
                        affected = true;
                        break;
                    }
            // The delay runs from the first change that affects the body; later changes do not
            // move StaleAt.
            if (affected && body.StaleAt < 0f) body.StaleAt = now;
            if (body.StaleAt < 0f || now - body.StaleAt < ResolveDelay) continue;
            body.StaleAt = -1f;
            // A job in the worker cannot be interrupted, so the re-capture is left for
            // HandleResult; a capture in progress restarts from cell 0; a body that has a domain
            // captures again, and one without starts from rasterising.
            if (body.Stage == Stage.Rasterizing || body.Stage == Stage.Solving) body.Recapture = true;
            else if (body.Stage == Stage.Bed) RestartBed(body);
            else if (body.Domain != null) BeginBed(body);
            else Start(body);
        }
    }

    /// <summary>
    /// True while a river body in the window has no field yet, has not failed, and asked for its
    /// job less than WaitSeconds ago; callers can wait rather than build meshes with no current.
    /// </summary>
    public static bool IsPending(float minX, float minZ, float maxX, float maxZ)
    {
        float now = Time.unscaledTime;
        foreach (Body body in s_bodies)
            if (body.HasRiver && body.Field == null && body.Stage != Stage.Failed && now - body.RequestedAt < WaitSeconds && Overlaps(body, minX, minZ, maxX, maxZ))
                return true;
        return false;
    }

    /// <summary>Bodies published a new field since the last call; collectors keyed to flow-dependent
    /// output should drop their meshes in these zones.</summary>
    public static HashSet<PlanChunks.ZoneKey> ConsumeChangedZones()
    {
        // Null, not an empty set, when no zone changed.
        if (s_changed.Count == 0) return null;
        // A copy is returned so the set can be cleared for the next round of changes.
        HashSet<PlanChunks.ZoneKey> copy = new HashSet<PlanChunks.ZoneKey>(s_changed);
        s_changed.Clear();
        return copy;
    }

    /// <summary>The solved bodies overlapping a streaming zone, each once: a river spanning four zones is one
    /// body feeding them all.</summary>
    public static List<WaterBodyFlow> BodiesNear(PlanChunks.ZoneKey zone)
    {
        // Overlap is tested against the body's combined box, so each body is added at most once
        // however many zones it spans.
        PlanVolumeManager.FlowWindow(zone, out float minX, out float minZ, out float maxX, out float maxZ);
        List<WaterBodyFlow> list = new List<WaterBodyFlow>();
        foreach (Body body in s_bodies)
        {
            if (body.Field == null || !Overlaps(body, minX, minZ, maxX, maxZ)) continue;
            list.Add(body.Field);
        }
        return list;
    }

    /// <summary>Every waterfall landing of every body overlapping one streaming zone.</summary>
    public static List<FallLanding> LandingsNear(PlanChunks.ZoneKey zone)
    {
        // No check on each landing here: every landing of an overlapping body is returned, even
        // ones outside the window.
        PlanVolumeManager.FlowWindow(zone, out float minX, out float minZ, out float maxX, out float maxZ);
        List<FallLanding> list = new List<FallLanding>();
        foreach (Body body in s_bodies)
        {
            if (!Overlaps(body, minX, minZ, maxX, maxZ)) continue;
            list.AddRange(body.Landings);
        }
        return list;
    }

    /// <summary>Appends every landing, across all bodies, whose centre falls inside the given
    /// window.</summary>
    public static void LandingsIn(float minX, float minZ, float maxX, float maxZ, List<FallLanding> into)
    {
        foreach (Body body in s_bodies)
        {
            // Bodies built without fall sheets have empty lists, but the null check still guards.
            if (body.Landings == null || !Overlaps(body, minX, minZ, maxX, maxZ)) continue;
            foreach (FallLanding landing in body.Landings)
            {
                Float3 p = landing.Centre;
                // The bounds are inclusive, so a centre lying on the window edge is kept.
                if (p.X < minX || p.X > maxX || p.Z < minZ || p.Z > maxZ) continue;
                into.Add(landing);
            }
        }
    }

    /// <summary>Plugin teardown.</summary>
    public static void Shutdown()
    {
        // The worker is disposed first so it cannot deliver results into cleared state.
        if (s_worker != null)
        {
            s_worker.Dispose();
            s_worker = null;
        }

        ClearBodies();
        // Unlike ClearBodies, teardown also forgets remembered terrain and pending changed zones.
        s_seen.Clear();
        s_changed.Clear();
    }

    /// <summary>
    /// One summary line, then one line for each body with its stage and field size.
    /// </summary>
    public static IEnumerable<string> Describe()
    {
        yield return $"flow bodies: {s_bodies.Count}{(s_enabled ? string.Empty : " (off: no water shader / headless)")}, "
                   + $"solves {s_solves}, skipped re-solves {s_skipped} (same bed), last solve {s_lastSolveMs:F0} ms, remembered terrain zones {s_seen.Count}";
        foreach (Body body in s_bodies)
        {
            string field = body.Field != null ? $"{body.Field.Graph.CellCount} cells{(body.StalePlans != null ? " (previous solve)" : string.Empty)}" : "no field";
            yield return $"  body {body.Key:X16}: {body.Ids.Count} plan(s), {body.Stage}, {field}, "
                       + $"missing zones {body.MissingZones.Count}";
        }
    }

    /// <summary>
    /// State of one component of plans, kept across rebuilds while its fingerprint stays the same.
    /// </summary>
    private sealed class Body
    {
        /// <summary>
        /// Hash of the plan ids in order; used as the worker job key as well.
        /// </summary>
        public ulong Key;
        /// <summary>
        /// Key mixed with plan revisions, the first plan's liquid contacts and whether sheets are
        /// on; a change rebuilds the body.
        /// </summary>
        public ulong Fingerprint;
        public List<Guid> Ids;
        /// <summary>
        /// One box per member plan as (minX, minZ, maxX, maxZ), used by Priority.
        /// </summary>
        public readonly List<Vector4> PlanBounds = new List<Vector4>();
        public List<FlowBody.Member> Members;
        public List<FallLanding> Landings;
        public bool HasRiver;
        /// <summary>
        /// Union of the member boxes; left at the float extremes when no id was found, so Overlaps
        /// never matches it.
        /// </summary>
        public float MinX, MinZ, MaxX, MaxZ;
        public Stage Stage;
        /// <summary>
        /// Stamp of the latest submission; HandleResult ignores any result whose stamp differs.
        /// </summary>
        public long Stamp;
        /// <summary>
        /// Null until rasterising returns; its Bed array is filled in place during capture.
        /// </summary>
        public FlowBody.Domain Domain;
        /// <summary>
        /// Next domain cell to capture; kept across frames so capture can resume.
        /// </summary>
        public int BedCursor;
        public WaterBodyFlow Field;
        /// <summary>Ids whose plan is being re-solved: the previous field still supplies their current.</summary>
        public HashSet<Guid> StalePlans;
        /// <summary>What the published field was solved with, compared exactly before a re-solve.</summary>
        public FlowBody.Domain SolvedDomain;
        /// <summary>
        /// Copy of the bed the published field was solved with.
        /// </summary>
        public float[] SolvedBed;
        /// <summary>
        /// Copy taken when a solve is submitted; it becomes SolvedBed only if that solve succeeds.
        /// </summary>
        public float[] PendingBed;
        public List<float> SolvedLandings;
        public List<float> PendingLandings;
        /// <summary>Zones the current bed capture read from.</summary>
        public readonly HashSet<PlanChunks.ZoneKey> ReadZones = new HashSet<PlanChunks.ZoneKey>();
        /// <summary>
        /// Zones that were not ready during capture, whether their cells were read or their edge
        /// borders them; OnTerrain watches them loading.
        /// </summary>
        public readonly HashSet<PlanChunks.ZoneKey> MissingZones = new HashSet<PlanChunks.ZoneKey>();
        /// <summary>
        /// Negative means not stale; otherwise the time a change first affected the body.
        /// </summary>
        public float StaleAt = -1f;
        /// <summary>
        /// When the latest job was requested; IsPending measures its wait from here.
        /// </summary>
        public float RequestedAt;
        /// <summary>
        /// Set when a terrain change arrives while a job is in the worker; HandleResult then starts
        /// a new bed capture.
        /// </summary>
        public bool Recapture;
    }

    /// <summary>
    /// Used for both input and output: the worker fills Domain (rasterise) or Result and Changed
    /// (solve) on the same object.
    /// </summary>
    private sealed class BodyJob
    {
        public bool Rasterize;
        public List<FlowBody.Member> Members;
        public FlowBody.Domain Domain;
        public WaterBodyFlow Previous;
        public WaterBodyFlow Result;
        public HashSet<PlanChunks.ZoneKey> Changed;
    }

    /// <summary>
    /// Last live ground seen for each zone, in a 64 by 64 tile; NaN marks cells never seen. Filled
    /// during capture and read when a zone is unloaded.
    /// </summary>
    private static readonly Dictionary<PlanChunks.ZoneKey, float[]> s_seen = new Dictionary<PlanChunks.ZoneKey, float[]>();
    private const int ZoneCells = 64;
    private static readonly HashSet<PlanChunks.ZoneKey> s_changed = new HashSet<PlanChunks.ZoneKey>();
    private static double s_lastSolveMs;
    private static long s_skipped;
    private static int s_solves;
    private static WaterBodySet s_snapshot = WaterBodySet.Empty;

    private static void ClearBodies()
    {
        // Cancelling first means no result for a removed body arrives later.
        s_worker?.CancelAll();
        foreach (Body body in s_bodies)
            if (body.Field != null) MarkChanged(body.Field, null);
        s_bodies.Clear();
        s_byKey.Clear();
        s_bedQueue.Clear();
        s_snapshot = WaterBodySet.Empty;
    }

    /// <summary>Builds a body from its plans: bounds, members and, with fall sheets, its waterfall
    /// landings.</summary>
    private static Body Create(ulong key, ulong fingerprint, List<Guid> ids, Dictionary<Guid, PlanSurfaces.Entry> byId, IReadOnlyList<PlanSurfaces.Entry> entries)
    {
        // The bounds start inverted so the first member sets them through Min and Max.
        Body body = new Body
        {
            Key = key,
            Fingerprint = fingerprint,
            Ids = ids,
            Members = new List<FlowBody.Member>(),
            Landings = new List<FallLanding>(),
            MinX = float.MaxValue,
            MinZ = float.MaxValue,
            MaxX = float.MinValue,
            MaxZ = float.MinValue
        };
        foreach (Guid id in ids)
        {
            // An id with no usable entry adds no member and does not widen the bounds.
            if (!byId.TryGetValue(id, out PlanSurfaces.Entry entry)) continue;
            body.MinX = Math.Min(body.MinX, entry.MinX);
            body.MinZ = Math.Min(body.MinZ, entry.MinZ);
            body.MaxX = Math.Max(body.MaxX, entry.MaxX);
            body.MaxZ = Math.Max(body.MaxZ, entry.MaxZ);
            body.PlanBounds.Add(new Vector4(entry.MinX, entry.MinZ, entry.MaxX, entry.MaxZ));
            FlowBody.Member member = new FlowBody.Member
            {
                PlanId = entry.PlanId,
                Kind = entry.Kind,
                Closed = entry.Closed,
                Lattice = entry.Derivation.Lattice,
                Routing = entry.Derivation.Routing
            };
            // Only a non-lake plan with a flow field and samples makes the body a river body;
            // lakes take part only as domain members.
            if (entry.Kind != PlanKind.Lake && entry.Flow != null && entry.Flow.Field != null && entry.Samples != null)
            {
                body.HasRiver = true;
                member.Samples = entry.Samples;
                member.HalfWidths = entry.HalfWidths;
                float[] solved = entry.Derivation.RiverLevels;
                // The derivation's solved levels are used only when they match the sample count
                // one to one; otherwise the profile levels are used.
                member.Levels = solved != null && solved.Length == entry.Samples.Count ? solved : entry.ProfileLevels;
                member.Flow = entry.Flow.Field;
                if (s_fallSheets)
                {
                    List<FallLanding> landings = new List<FallLanding>();
                    foreach (PlanVolumes.FallEmitter emitter in entry.Derivation.Falls)
                    {
                        FallSheet.Result sheet = FallSheet.Build(emitter, FallSheet.SettingsFor(entry.Liquid));
                        FallLanding landing = FallLanding.Of(emitter, sheet,
                            sheet.Positions.Count > 0 && WaveBake.OnLake(entries, sheet.Landing));
                        if (landing == null) continue;
                        landings.Add(landing);
                        body.Landings.Add(landing);
                    }
                    // Kept for each member so OccludeLandings can rebuild these landings over the
                    // captured ground.
                    member.Landings = landings;
                }
            }
            body.Members.Add(member);
        }
        return body;
    }

    private static void Start(Body body)
    {
        // Clearing the domain makes the next terrain trigger rasterise again rather than reuse an
        // old grid.
        body.Domain = null;
        body.Recapture = false;
        // Set for still bodies as well, but IsPending ignores bodies without a river.
        body.RequestedAt = Time.unscaledTime;
        if (!body.HasRiver)
        {
            // No job is submitted; the body never has a field.
            body.Stage = Stage.Still;
            return;
        }
        Submit(body, rasterize: true);
    }

    private static void Submit(Body body, bool rasterize)
    {
        // The worker is created on first use, or again after a stop, with Compute as its job.
        if (s_worker == null || s_worker.IsStopping)
            s_worker = new BakeWorker<ulong, BodyJob, BodyJob>(Compute, 4, null);
        // A new stamp makes any earlier job's result for this key obsolete.
        body.Stamp = ++s_stamp;
        body.Stage = rasterize ? Stage.Rasterizing : Stage.Solving;
        if (!rasterize)
        {
            // The bed is copied because a later capture writes into Domain.Bed in place while this
            // solve may still be running.
            body.PendingBed = (float[])body.Domain.Bed.Clone();
            body.PendingLandings = LandingSignature(body);
        }
        BodyJob job = new BodyJob { Rasterize = rasterize, Members = body.Members, Domain = body.Domain, Previous = body.Field };
        // Nearer bodies get a lower priority value, and the worker is given that value with the
        // job.
        if (!s_worker.Submit(body.Key, body.Stamp, job, Priority(body, PlanVolumeManager.BakeFocus())))
        {
            body.Stage = Stage.Failed;
            Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: the worker refused body {body.Key:X16}");
        }
    }

    /// <summary>
    /// Runs on worker threads and reads only what the job carries; rasterising and solving are
    /// separate jobs with bed capture between them on the main thread.
    /// </summary>
    private static BodyJob Compute(BodyJob job)
    {
        if (job.Rasterize)
        {
            job.Domain = FlowBody.FromLattice(job.Members);
        }
        else
        {
            job.Result = WaterBodyFlow.Solve(job.Domain, job.Previous);
            // Zones are compared against the field this solve replaces, using the 0.03 threshold
            // passed here.
            job.Changed = job.Result.ChangedZones(job.Previous, 0.03f);
        }
        return job;
    }

    private static void HandleResult(BakeResult<ulong, BodyJob> result)
    {
        // Results for removed bodies, or from jobs replaced by a newer submission, are dropped.
        if (!s_byKey.TryGetValue(result.Key, out Body body) || body.Stamp != result.Stamp) return;
        if (!result.Succeeded)
        {
            body.Stage = Stage.Failed;
            Plugin.Log.LogWarning($"[RiversAndLakes] flow bodies: body {body.Key:X16} failed: {result.Exception}");
            // Only a body still borrowing a predecessor's field drops it; a body that failed to
            // re-solve its own field keeps serving it.
            if (body.StalePlans != null && body.Field != null)
            {
                // The superseded field belongs to the body's previous shape; stop serving it.
                MarkChanged(body.Field, null);
                body.Field = null;
                body.StalePlans = null;
                body.SolvedDomain = null;
                Publish();
            }
            // A terrain change that arrived during the failed job still gets its re-capture when a
            // domain exists.
            if (body.Recapture && body.Domain != null) BeginBed(body);
            return;
        }
        BodyJob job = result.Output;
        if (job.Rasterize)
        {
            // After rasterising comes bed capture; solving is submitted later by Tick.
            body.Domain = job.Domain;
            BeginBed(body);
            return;
        }

        s_solves++;
        s_lastSolveMs = result.ComputeMs;
        PerfBudget.SampleMs("body flow solve", result.ComputeMs, SolveMs);
        // The borrowed field is marked changed before it is replaced, so zones it covered but the
        // new field does not are still refreshed.
        if (body.StalePlans != null && body.Field != null) MarkChanged(body.Field, null);
        body.Field = job.Result;
        body.StalePlans = null;
        body.SolvedDomain = job.Domain;
        // The pending copies become the comparison baseline only now, once the solve has
        // succeeded.
        body.SolvedBed = body.PendingBed;
        body.SolvedLandings = body.PendingLandings;
        body.Stage = Stage.Ready;
        foreach (PlanChunks.ZoneKey zone in job.Changed) s_changed.Add(zone);
        Publish();
        // A terrain change during the solve starts a new capture right away; SameInputs may then
        // skip the re-solve.
        if (body.Recapture) BeginBed(body);
    }

    private static void BeginBed(Body body)
    {
        body.Recapture = false;
        body.Stage = Stage.Bed;
        RestartBed(body);
        // The Contains check keeps a body from being queued twice.
        if (!s_bedQueue.Contains(body)) s_bedQueue.Add(body);
    }

    /// <summary>
    /// Capture starts again at cell 0 with empty zone sets; the body stays in its stage and in the
    /// queue.
    /// </summary>
    private static void RestartBed(Body body)
    {
        body.BedCursor = 0;
        body.ReadZones.Clear();
        body.MissingZones.Clear();
    }

    /// <summary>Reads the bed chunk by chunk within the frame budget.  Cells on unloaded terrain, or
    /// next to an unloaded far edge, take remembered or distant ground.  Returns true when every
    /// cell has been captured this pass.</summary>
    private static bool CaptureBed(Body body, Stopwatch clock)
    {
        // Domain cells are listed through CellI and CellJ; bed and Level are indexed the same way,
        // by k.
        FlowBody.Domain dom = body.Domain;
        float[] bed = dom.Bed;
        bool caves = TerrainRasterCache.CaveProbeEnabled;
        int cells = dom.CellCount;
        // Cave probing costs more for each cell, so chunks are smaller and the budget check runs
        // more often.
        int chunk = caves ? CaveChunk : BedChunk;
        while (body.BedCursor < cells)
        {
            int end = Math.Min(cells, body.BedCursor + chunk);
            for (int k = body.BedCursor; k < end; k++)
            {
                int i = dom.CellI[k], j = dom.CellJ[k];
                // A zone comes from mapping each cell axis on its own, so neighbouring cells can
                // fall into different zones.
                PlanChunks.ZoneKey zone = new PlanChunks.ZoneKey(TerrainRasterCache.ZoneOfCell(i), TerrainRasterCache.ZoneOfCell(j));
                body.ReadZones.Add(zone);
                float level = dom.Level[k];
                float ground = TerrainRasterCache.Cell(i, j);
                bool live = !float.IsNaN(ground);
                // A live cell on a tile edge whose neighbour zone is not ready is still filled
                // from remembered ground.
                if (!live || FarEdgeUnloaded(zone, i, j, body.MissingZones))
                {
                    float remembered = Seen(zone, i, j);
                    if (float.IsNaN(remembered)) remembered = ShoreTerrain.DistantCell(i, j);
                    // Under cave probing, remembered ground at or above the level is left absent.
                    bed[k] = float.IsNaN(remembered) || (caves && remembered >= level - 0.05f) ? float.NaN : remembered;
                    // Only an unreadable cell marks its own zone missing; an edge cell already
                    // recorded its neighbour.
                    if (!live) body.MissingZones.Add(zone);
                    continue;
                }
                // Live ground is stored for the time this zone later unloads.
                if (live) Remember(zone, i, j, ground);
                // Ground no more than 0.05 below the water level counts as covering the water; a
                // cave floor found beneath it is used instead.
                if (caves && live && ground >= level - 0.05f)
                {
                    // Ground at or above the level: use the cave floor below it when there is one.
                    float floor = TerrainRasterCache.CaveFloor(i, j, level);
                    bed[k] = float.IsNaN(floor) ? ground : floor;
                }
                else bed[k] = ground;
            }
            body.BedCursor = end;
            // The budget is checked only between chunks; finishing on the last chunk still counts
            // as done.
            if (clock.Elapsed.TotalMilliseconds >= BedBudgetMs) return body.BedCursor >= cells && OccludeLandings(body);
        }
        // Landings are rebuilt only after the full bed is read, so they see the same ground as the
        // solve.
        return OccludeLandings(body);
    }

    /// <summary>True when a cell on a zone tile's far edge borders a neighbour zone that is not
    /// ready; such neighbours are recorded as missing.</summary>
    private static bool FarEdgeUnloaded(PlanChunks.ZoneKey zone, int i, int j, HashSet<PlanChunks.ZoneKey> missing)
    {
        // A zone tile starts 32 cells before zone × 64; for zone X = 1 it starts at i = 32, so the
        // east edge is i = 32 + 63 = 95.
        bool eastEdge = i - (zone.X * ZoneCells - 32) == 63;
        bool southEdge = j - (zone.Z * ZoneCells - 32) == 63;
        bool dependency = false;
        if (eastEdge) dependency |= Unloaded(zone.X + 1, zone.Z, missing);
        if (southEdge) dependency |= Unloaded(zone.X, zone.Z + 1, missing);
        // A corner cell also depends on the diagonal neighbour.
        if (eastEdge && southEdge) dependency |= Unloaded(zone.X + 1, zone.Z + 1, missing);
        return dependency;
    }

    /// <summary>
    /// Records a zone that is not ready, so the body re-captures once it loads.
    /// </summary>
    private static bool Unloaded(int zx, int zz, HashSet<PlanChunks.ZoneKey> missing)
    {
        if (TerrainRasterCache.IsZoneReady(zx, zz)) return false;
        missing.Add(new PlanChunks.ZoneKey(zx, zz));
        return true;
    }

    private static float Seen(PlanChunks.ZoneKey zone, int i, int j)
    {
        // NaN when the zone was never seen; also NaN for tile cells not yet written.
        return s_seen.TryGetValue(zone, out float[] values) ? values[TileIndex(zone, i, j)] : float.NaN;
    }

    private static void Remember(PlanChunks.ZoneKey zone, int i, int j, float ground)
    {
        if (!s_seen.TryGetValue(zone, out float[] values))
        {
            // 32 × 32 × 4 equals ZoneCells squared, one value for each cell in the tile.
            values = new float[32 * 32 * 4];
            for (int k = 0; k < values.Length; k++) values[k] = float.NaN;
            s_seen.Add(zone, values);
        }
        values[TileIndex(zone, i, j)] = ground;
    }

    private static int TileIndex(PlanChunks.ZoneKey zone, int i, int j)
    {
        // Row-major inside the tile: for zone (1, 0) the origin is (32, −32), so cell (40, −30)
        // maps to 2 × 64 + 8 = 136.
        return (j - (zone.Z * ZoneCells - 32)) * ZoneCells + (i - (zone.X * ZoneCells - 32));
    }

    /// <summary>Rebuilds every member's fall landings over their fall ground and occludes them
    /// against the sampled terrain, collecting them into the body's landings.</summary>
    private static bool OccludeLandings(Body body)
    {
        // The landing list is rebuilt in full, so removed landings go away.
        body.Landings.Clear();
        // A single set of sheet settings for the whole body, chosen from the liquid of its
        // members.
        FallSheet.Settings settings = FallSheet.SettingsFor(FlowBody.LiquidOf(body.Members));
        foreach (FlowBody.Member member in body.Members)
        {
            if (!(member.Landings is List<FallLanding> landings)) continue;
            for (int k = 0; k < landings.Count; k++)
            {
                FallLanding landing = landings[k];
                PlanVolumes.FallEmitter emitter = landing.Emitter;
                // The sheet is rebuilt over the current fall ground; when Of returns null, the old
                // landing is kept and still occluded.
                FallLanding refreshed = FallLanding.Of(emitter, FallSheet.Build(emitter, FallGrounds.Get(emitter), settings), landing.InLake);
                if (refreshed != null)
                {
                    landings[k] = refreshed;
                    landing = refreshed;
                }
                // Occlusion samples the ground cache at the moment of the call, not the captured
                // bed.
                landing.Occlude((x, z) => TerrainRasterCache.SampleGround(x, z));
                body.Landings.Add(landing);
            }
        }
        return true;
    }

    private static bool SameInputs(Body body)
    {
        // A borrowed field or a newly rasterised domain always needs a solve; the domain is
        // compared by reference.
        if (body.Field == null || body.StalePlans != null || body.SolvedDomain == null || body.SolvedDomain != body.Domain) return false;
        // Both checks are exact; float.Equals treats NaN as equal to NaN, so a cell that stays
        // empty does not force a solve.
        return SameFloats(body.SolvedBed, body.Domain.Bed) && SameFloats(body.SolvedLandings, LandingSignature(body));
    }

    private static List<float> LandingSignature(Body body)
    {
        List<float> signature = new List<float>();
        // Each landing appends its own values; order follows body.Landings, so the same landings
        // in another order differ.
        foreach (FallLanding landing in body.Landings) landing.AppendSignature(signature);
        return signature;
    }

    private static bool SameFloats(IReadOnlyList<float> a, IReadOnlyList<float> b)
    {
        // A null side never matches, so a body that has never been solved always solves.
        if (a == null || b == null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!a[i].Equals(b[i])) return false;
        return true;
    }


    private static bool IsLive(Body body)
    {
        // A body replaced by a rebuild under the same key is not live, even though its key is
        // still in the map.
        return s_byKey.TryGetValue(body.Key, out Body live) && ReferenceEquals(live, body);
    }

    private static void MarkChanged(WaterBodyFlow field, WaterBodyFlow previous)
    {
        // Compared against no previous field, with the same 0.03 threshold the solve uses.
        foreach (PlanChunks.ZoneKey zone in field.ChangedZones(previous, 0.03f)) s_changed.Add(zone);
    }

    private static void Publish()
    {
        List<WaterBodyFlow> solved = new List<WaterBodyFlow>();
        List<Guid> stale = null;
        foreach (Body body in s_bodies)
            if (body.Field != null)
            {
                solved.Add(body.Field);
                // Stale ids are gathered only from bodies that serve a field, and the list stays
                // null when no body has any.
                if (body.StalePlans != null) (stale ?? (stale = new List<Guid>())).AddRange(body.StalePlans);
            }
        // One new set replaces the old, so readers holding the earlier snapshot never see a
        // partial update.
        s_snapshot = new WaterBodySet(solved, stale);
    }

    /// <summary>Soonest first, by distance from focus to the body's nearest plan bbox.</summary>
    private static float Priority(Body body, Vector3 focus)
    {
        // Each Vector4 holds (minX, minZ, maxX, maxZ); the distance is zero inside a box. For box
        // (0, 0, 10, 10) and focus (13, 14), dx = 3 and dz = 4, giving 5.
        float best = float.MaxValue;
        foreach (Vector4 bounds in body.PlanBounds)
        {
            float dx = Math.Max(0f, Math.Max(bounds.x - focus.x, focus.x - bounds.z));
            float dz = Math.Max(0f, Math.Max(bounds.y - focus.z, focus.z - bounds.w));
            best = Math.Min(best, dx * dx + dz * dz);
        }
        // A body with no plan boxes scores 0, the highest priority.
        return best == float.MaxValue ? 0f : (float)Math.Sqrt(best);
    }

    private static bool Overlaps(Body body, float minX, float minZ, float maxX, float maxZ)
    {
        // Inclusive box test, so touching edges count as overlap.
        return body.MaxX >= minX && body.MinX <= maxX && body.MaxZ >= minZ && body.MinZ <= maxZ;
    }

    private static ulong KeyOf(List<Guid> ids)
    {
        // 64-bit FNV-1a over each Guid's bytes in list order; the same ids in another order give
        // another key.
        ulong hash = 14695981039346656037UL;
        foreach (Guid id in ids)
            foreach (byte b in id.ToByteArray()) { hash ^= b; hash *= 1099511628211UL; }
        return hash;
    }

    /// <summary>Identity plus each plan's revision plus the liquid contacts of the first plan's
    /// lattice, all FNV-mixed, so an edit to any of them rebuilds the body.</summary>
    private static ulong FingerprintOf(List<Guid> ids, Dictionary<Guid, PlanSurfaces.Entry> byId, bool sheets)
    {
        // A fixed constant is mixed in only when sheets are on, so toggling sheets gives each body
        // a new fingerprint.
        ulong hash = KeyOf(ids) ^ (sheets ? 0x5BD1E995UL : 0UL);
        // Contacts are taken from the first plan's lattice alone.
        IReadOnlyList<LiquidContact> contacts = ids.Count > 0 && byId.TryGetValue(ids[0], out PlanSurfaces.Entry head) ? head.Derivation?.Lattice?.Contacts : null;
        foreach (Guid id in ids)
        {
            // An id with no entry mixes in −1, so an entry appearing or disappearing changes the
            // fingerprint.
            int revision = byId.TryGetValue(id, out PlanSurfaces.Entry e) ? e.Document.Revision : -1;
            hash ^= (uint)revision;
            hash *= 1099511628211UL;
        }
        if (contacts != null)
            foreach (LiquidContact contact in contacts) { hash ^= contact.Hash; hash *= 1099511628211UL; }
        return hash;
    }

}
