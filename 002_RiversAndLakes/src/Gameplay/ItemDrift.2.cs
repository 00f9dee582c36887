/*
 * Moves floating loose items along plan river and lake courses on the server, writing new
 * positions straight into their ZDOs while no client simulates them. Rebuild turns the plan
 * surfaces into drift courses and a sorted list of the zones they touch whenever the surfaces'
 * version changes. Tick then walks that list a zone at a time within a per-frame time budget:
 * ListZone queues the UIDs of floating items found there, and DriftItem advances each one.
 * Per-item state in s_tracked carries the drift position and timing between visits, so an item
 * only starts moving on its second visit. Once the last zone is done, a new pass waits until
 * CycleSeconds have passed since the previous one began, and stale tracking is pruned then.
 */
using RiversAndLakes.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    // Loose items on a plan river's course drift at its surface current, written straight into the
    // ZDO of items that no client simulates. Vanilla drifts items it simulates itself, so anything
    // with an in-area sector shared with a connected peer is left alone rather than doubled up.
    internal static class ItemDrift
    {
        /// <summary>
        /// Minimum length of one pass over every listed zone, in Time.time seconds.
        /// </summary>
        public const float CycleSeconds = 1f;
        /// <summary>
        /// Milliseconds of work allowed per Tick; the check runs between steps, so one zone listing
        /// or one item can run past it.
        /// </summary>
        public const double FrameBudgetMs = 0.5;
        /// <summary>
        /// Cap on the time step handed to Advance: an item revisited after 12 s moves as if 5 s had
        /// passed.
        /// </summary>
        public const float MaxStepSeconds = 5f;
        /// <summary>
        /// An item counts as afloat only if it is at most this far below the surface and its body
        /// centre, less its float offset, is at most AboveSurface above it.
        /// </summary>
        public const float BelowSurface = 1.5f;
        public const float AboveSurface = 0.25f;
        /// <summary>
        /// Tracking entries not advanced for longer than this, in network seconds, are dropped when
        /// a new pass starts.
        /// </summary>
        public const float ForgetSeconds = 60f;

        static RiverDrift s_drift = RiverDrift.Empty;
        /// <summary>
        /// -1 means nothing is built; Reset uses it so its clearing runs only once.
        /// </summary>
        static int s_version = -1;
        static readonly List<Vector2s> s_zones = new List<Vector2s>();
        /// <summary>
        /// Index of the next zone in s_zones to list; reaching Count ends a pass.
        /// </summary>
        static int s_cursor;
        static float s_cycleStart = float.NegativeInfinity;
        /// <summary>
        /// UIDs queued from the current zone, consumed from s_pendingIndex onward.
        /// </summary>
        static readonly List<ZDOID> s_pending = new List<ZDOID>();
        static int s_pendingIndex;

        /// <summary>
        /// Drift state kept between visits: Time is the network time of the last advance, Position
        /// the drift position, and Written the ZDO position last seen or written, used to tell
        /// whether something else has moved the item since.
        /// </summary>
        sealed class Tracked
        {
            public double Time;
            public RiverDrift.Position Position;
            public Vector3 Written;
        }

        static readonly Dictionary<ZDOID, Tracked> s_tracked = new Dictionary<ZDOID, Tracked>();
        /// <summary>
        /// Cache for FloatOffset, NaN entries included, so each prefab is looked up once.
        /// </summary>
        static readonly Dictionary<int, float> s_floatOffset = new Dictionary<int, float>();
        static readonly List<ZDO> s_objects = new List<ZDO>();
        static readonly HashSet<ZoneSystem.SectorIndex> s_visited = new HashSet<ZoneSystem.SectorIndex>();
        static readonly List<Vector2s> s_spawned = new List<Vector2s>();
        static readonly List<ZDOID> s_forget = new List<ZDOID>();
        static readonly Stopwatch s_budget = new Stopwatch();
        /// <summary>
        /// Set after the first failure; later failures in DriftItem are not logged again.
        /// </summary>
        static bool s_warned;

        // Runs on the server; does nothing on a client.
        public static void Tick()
        {
            var net = ZNet.instance;
            // Off on clients, before the networking singletons exist, when unloaded-item drift is
            // disabled or when the item factor clamps to zero; each of these clears the drift
            // state.
            if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null
                || !WaterCurrents.UnloadedItems.Value || CurrentCarry.ClampFactor(WaterCurrents.Items.Value) <= 0f)
            {
                Reset();
                return;
            }
            // A changed surface Version rebuilds courses and zones and drops all tracking.
            if (s_version != PlanSurfaces.Instance.Version) Rebuild();
            // Also empty after a failed build, since Rebuild has already stored the version;
            // nothing runs until the surfaces change again.
            if (s_zones.Count == 0) return;

            s_budget.Restart();
            double now = net.GetTimeSeconds();
            float factor = WaterCurrents.Items.Value;
            // Simulation reach in zones, compared per axis in Simulated.
            int near = net.GetSyncedSimulationDistance().NearSimulationDistance;
            // Gathered once per Tick, before the loop, and shared by every item checked in it.
            CollectSpawnedCentres(net);

            while (s_budget.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                // With the queue used up, list the next zone; once all zones are done, a new pass
                // starts only after CycleSeconds, and old tracking is pruned first.
                if (s_pendingIndex >= s_pending.Count)
                {
                    if (s_cursor >= s_zones.Count)
                    {
                        if (Time.time - s_cycleStart < CycleSeconds) return;
                        s_cursor = 0;
                        Forget(now);
                    }
                    // The pass's start time is stamped when zone 0 is listed, on the first pass
                    // and on every restart.
                    if (s_cursor == 0) s_cycleStart = Time.time;
                    ListZone(s_zones[s_cursor++]);
                    continue;
                }

                var uid = s_pending[s_pendingIndex++];
                try
                {
                    // Looked up again because the object may be gone since its zone was listed;
                    // null just skips it.
                    var zdo = ZDOMan.instance.GetZDO(uid);
                    if (zdo != null) DriftItem(net, zdo, now, factor, near);
                }
                catch (Exception e)
                {
                    if (!s_warned) { s_warned = true; Plugin.Log.LogWarning("[RiversAndLakes] item drift failed for " + uid + ": " + e); }
                }
            }
        }

        // The body-centre-to-water distance a floating prefab keeps, cached per prefab.
        // NaN rules out anything that is not a floating item, fish included.
        internal static float FloatOffset(int prefab)
        {
            // Prefabs without ItemDrop or Floating, or with Fish, cache NaN.
            if (!s_floatOffset.TryGetValue(prefab, out float offset))
            {
                var scene = ZNetScene.instance;
                var go = scene != null ? scene.GetPrefab(prefab) : null;
                var floating = go != null && go.GetComponent<ItemDrop>() != null && go.GetComponent<Fish>() == null
                    ? go.GetComponent<Floating>() : null;
                offset = floating != null ? floating.m_waterLevelOffset : float.NaN;
                s_floatOffset[prefab] = offset;
            }
            return offset;
        }

        static void Reset()
        {
            if (s_version == -1) return;
            s_drift = RiverDrift.Empty;
            s_version = -1;
            s_zones.Clear();
            s_cursor = 0;
            s_pending.Clear();
            s_pendingIndex = 0;
            s_tracked.Clear();
        }

        // Whenever the plan surfaces change: build courses from the water plans and list the
        // zones they reach.
        static void Rebuild()
        {
            var surfaces = PlanSurfaces.Instance;
            s_version = surfaces.Version;
            s_zones.Clear();
            s_cursor = 0;
            s_pending.Clear();
            s_pendingIndex = 0;
            s_tracked.Clear();

            // Lava plans and plans without a derivation are left out; only entries with samples
            // also give river inputs to Build.
            var documents = new List<PlanDocument>();
            var derivations = new Dictionary<Guid, PlanVolumes.Derivation>();
            var bodies = new Dictionary<Guid, RiverDrift.RiverInput>();
            foreach (var entry in surfaces.Entries)
            {
                if (entry.Derivation == null || entry.Liquid == Liquid.Lava) continue;
                documents.Add(entry.Document);
                derivations[entry.PlanId] = entry.Derivation;
                if (entry.Samples != null) bodies[entry.PlanId] = new RiverDrift.RiverInput
                {
                    Samples = entry.Samples, HalfWidths = entry.HalfWidths, Segments = entry.Segments,
                    Field = entry.Flow != null ? entry.Flow.Field : null,
                };
            }

            try
            {
                s_drift = RiverDrift.Build(documents, derivations, PlanSurfaces.OceanLevel, bodies);
            }
            catch (Exception e)
            {
                // With courses emptied, Rebuild returns before listing zones, so s_zones stays
                // empty and Tick stops early.
                s_drift = RiverDrift.Empty;
                Plugin.Log.LogWarning("[RiversAndLakes] item drift courses failed: " + e.Message);
                return;
            }

            var zones = new HashSet<Vector2s>();
            foreach (var course in s_drift.Courses)
            {
                for (int i = 0; i < course.Samples.Length; i++)
                {
                    var sample = course.Samples[i];
                    // Each sample covers a square of its half-width plus one on each side, and the
                    // zone of every corner is added: a sample at (100, 30) with half-width 5 adds
                    // the zones of (94, 24), (106, 24), (94, 36) and (106, 36), which the set
                    // merges when they share a zone.
                    float r = course.HalfWidths[i] + 1f;
                    zones.Add(ZoneSystem.GetZone(new Vector3(sample.X - r, 0f, sample.Z - r)));
                    zones.Add(ZoneSystem.GetZone(new Vector3(sample.X + r, 0f, sample.Z - r)));
                    zones.Add(ZoneSystem.GetZone(new Vector3(sample.X - r, 0f, sample.Z + r)));
                    zones.Add(ZoneSystem.GetZone(new Vector3(sample.X + r, 0f, sample.Z + r)));
                }
            }
            // A plan's bounding box overcovers its water, never the other way round.
            foreach (var lake in s_drift.Lakes)
            {
                var entry = surfaces.EntryOf(lake.PlanId);
                // Lakes with no entry or with infinite bounds add no zones.
                if (entry == null || float.IsInfinity(entry.MinX)) continue;
                var lo = ZoneSystem.GetZone(new Vector3(entry.MinX, 0f, entry.MinZ));
                var hi = ZoneSystem.GetZone(new Vector3(entry.MaxX, 0f, entry.MaxZ));
                // Every zone in the inclusive range between the two corner zones is added.
                for (int x = lo.x; x <= hi.x; x++)
                    for (int y = lo.y; y <= hi.y; y++) zones.Add(new Vector2s(x, y));
            }
            s_zones.AddRange(zones);
            // Sorted by x then y so every pass visits zones in the same order, whatever the set's
            // order.
            s_zones.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        }

        static void ListZone(Vector2s zone)
        {
            s_pending.Clear();
            s_pendingIndex = 0;
            s_objects.Clear();
            // FindObjects gets a cleared list and visited set for each zone.
            s_visited.Clear();
            ZDOMan.instance.FindObjects(zone, s_objects, s_visited);
            foreach (var zdo in s_objects)
            {
                if (zdo == null) continue;
                // Only prefabs with a float offset are queued, so fish, non-items and non-floating
                // items stop here.
                if (float.IsNaN(FloatOffset(zdo.GetPrefab()))) continue;
                // Own copy: reused FindObjects lists can hand cached entries back repopulated
                // under a different identity, and a stale UID can then match the wrong object.
                s_pending.Add(zdo.m_uid);
            }
            s_objects.Clear();
        }

        static void DriftItem(ZNet net, ZDO zdo, double now, float factor, int near)
        {
            RiverDrift.Position position = default;
            var uid = zdo.m_uid;
            var pos = zdo.GetPosition();

            // Items a client or the server player simulates are left to vanilla and forgotten, so
            // tracking starts over if they later become unsimulated.
            if (Simulated(net, zdo, pos, near))
            {
                s_tracked.Remove(uid);
                return;
            }

            float waterOffset = FloatOffset(zdo.GetPrefab());
            // Per-item value from its UID, passed to TryLocate and Advance; the same item always
            // gets the same value.
            uint rng = Pick(uid);
            s_tracked.TryGetValue(uid, out var track);
            // Locate again when the item is new or has moved more than 1 cm (squared 0.0001) from
            // the last recorded position, meaning something else moved it.
            if (track == null || (pos - track.Written).sqrMagnitude >= 0.0001f)
            {
                if (!PlanSurfaces.Instance.TryGetSurface(new Float3(pos.x, pos.y, pos.z), out var planId, out var level)
                    || pos.y < level - BelowSurface || pos.y - level - waterOffset > AboveSurface
                    || !s_drift.TryLocate(planId, new Float3(pos.x, level, pos.z), ref position, rng))
                {
                    s_tracked.Remove(uid);
                    return;
                }
                // A first sighting only records time and place; drift begins on the next visit so
                // dt is measured from a known time.
                if (track == null)
                {
                    s_tracked[uid] = new Tracked { Time = now, Position = position, Written = pos };
                    return;
                }
            }
            else position = track.Position;

            // Network seconds since the last advance, capped; a re-located item keeps its old
            // Time, so the gap still counts.
            float dt = Mathf.Min((float)(now - track.Time), MaxStepSeconds);
            track.Time = now;
            track.Position = s_drift.Advance(position, dt, factor, rng);
            // Written is set to the current position first, so if no surface point is found or the
            // move is tiny, the next visit sees the item unmoved and reuses the advanced Position.
            track.Written = pos;

            if (TrySurfacePoint(track.Position, waterOffset, out var newPos))
            {
                float moved = (newPos - pos).sqrMagnitude;
                if (moved > 0.0001f)
                {
                    zdo.SetPosition(newPos);
                    // Nobody else writes this item; raising the revision makes the move sync.
                    if (!zdo.IsOwner()) zdo.IncreaseDataRevision();
                    track.Written = newPos;
                }
            }
        }

        // Server player or any connected client has an items sector in this area. An object
        // without a connected owner counts as unsimulated; a body moves only when its owner writes.
        static void CollectSpawnedCentres(ZNet net)
        {
            s_spawned.Clear();
            // A listen server's own player counts as a simulating centre; a dedicated server has
            // none.
            if (!net.IsDedicated()) s_spawned.Add(ZoneSystem.GetZone(net.GetReferencePosition()));
            foreach (var peer in net.GetPeers()) s_spawned.Add(ZoneSystem.GetZone(peer.m_refPos));
        }

        static bool Simulated(ZNet net, ZDO zdo, Vector3 position, int near)
        {
            var zone = ZoneSystem.GetZone(position);
            foreach (var spawned in s_spawned)
            {
                // With near 2 and a centre in zone (3, -1), an item in zone (5, 0) is within 2 on
                // both axes and counts as simulated.
                if (Math.Abs(zone.x - spawned.x) <= near && Math.Abs(zone.y - spawned.y) <= near) return true;
            }
            if (!zdo.HasOwner()) return false;
            long owner = zdo.GetOwner();
            // Owned by this session on a listen server means the local game simulates it.
            if (owner == ZDOMan.GetSessionID() && !net.IsDedicated()) return true;
            // A recorded owner can still have left; GetPeer finds only connected sessions.
            return net.GetPeer(owner) != null;
        }

        // Surface level at the drift position, with the body its float offset above it. If that
        // point has no water, a channel position retries on its centreline.
        static bool TrySurfacePoint(RiverDrift.Position position, float offset, out Vector3 point)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    // Lake positions and positions already on the centreline get no second try.
                    if (position.InLake || position.Offset == 0f) break;
                    position.Offset = 0f; // retry on the centreline
                }
                var p = s_drift.PointOf(position);
                // The probe starts 1 above the drift point's height so a point right at the
                // surface still finds it.
                if (PlanSurfaces.Instance.TryGetSurface(new Float3(p.X, p.Y + 1f, p.Z), out _, out float level))
                {
                    point = new Vector3(p.X, level + offset, p.Z);
                    return true;
                }
            }
            point = default;
            return false;
        }

        static uint Pick(ZDOID id)
        {
            long owner = id.UserID;
            // Both halves of the user ID are folded into the multiplied ID, and the final product
            // is shifted right by 16, so the value ranges from 0 to 65535.
            return (id.ID * 2654435761u ^ (uint)owner ^ (uint)(owner >> 32)) * 2246822519u >> 16;
        }

        static void Forget(double now)
        {
            // Keys are collected first and removed afterwards, because a Dictionary can't change
            // while it is enumerated.
            s_forget.Clear();
            foreach (var pair in s_tracked)
                if (now - pair.Value.Time > ForgetSeconds) s_forget.Add(pair.Key);
            foreach (var uid in s_forget) s_tracked.Remove(uid);
        }
    }
}
