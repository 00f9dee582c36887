/*
 * Moves floating item drops along river and lake currents on the server, but only while no
 * player's zone or connected owner simulates them. Tick rebuilds a sorted list of the zones under
 * the current plan footprints whenever the plan version changes. It then walks that list one zone
 * at a time within a per-frame time budget, queuing each zone's floatable items and stepping them
 * one by one. A Tracked record per item keeps its drift, its position along it and its last known
 * world position, so an item nobody has moved resumes where it stopped instead of being located
 * again. A walk restarts at most once per CycleSeconds, and each restart drops trackings that have
 * been idle for ForgetSeconds.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Drops on unloaded water carry with the water. The server moves a streamed-out
    /// item's entity down its current where no peer simulates its zone.
    /// </summary>
    internal static class ItemDrift
    {
        /// <summary>
        /// Shortest time between the starts of two walks over the zone list; a walk that finishes
        /// sooner leaves its remaining frames idle until the second is up.
        /// </summary>
        public const float CycleSeconds = 1.0f;
        /// <summary>
        /// Milliseconds of work per Tick. It is checked only before each zone listing or item step,
        /// so a single step can run past it.
        /// </summary>
        public const double FrameBudgetMs = 0.5;
        /// <summary>
        /// Cap on one step's time, so an item not visited for a long while moves at most five
        /// seconds' worth of current at once.
        /// </summary>
        public const float MaxStepSeconds = 5f;
        /// <summary>
        /// Together with AboveSurface this sets the band in which an item is picked up: from 1.5
        /// below the water level to 0.25 above its floating height. For example, with level 10 and
        /// float offset 0.3, y from 8.5 to 10.55 is carried.
        /// </summary>
        public const float BelowSurface = 1.5f;
        public const float AboveSurface = 0.25f;
        /// <summary>
        /// Trackings whose Time is older than this are dropped when a walk restarts.
        /// </summary>
        public const float ForgetSeconds = 60f;

        /// <summary>
        /// Plan version the zone list was built for. -1 means nothing is built, which also turns
        /// Reset into a no-op.
        /// </summary>
        private static int s_version = -1;
        // per footprint: its bounds' zones, cached with its built version
        private static Dictionary<Guid, Tuple<int, List<Vector2s>>> s_footprintZones = new Dictionary<Guid, Tuple<int, List<Vector2s>>>();
        /// <summary>
        /// Union of all footprint zones, sorted by x then y; s_cursor is the index of the next zone
        /// to list.
        /// </summary>
        private static readonly List<Vector2s> s_zones = new List<Vector2s>();
        private static int s_cursor;
        /// <summary>
        /// Time.time when the cursor last started a walk at zero.
        /// </summary>
        private static float s_cycleStart = float.NegativeInfinity;
        /// <summary>
        /// Item ids of the zone being processed; s_pendingIndex is the next one to step. A new zone
        /// is listed only after all of these have been stepped.
        /// </summary>
        private static readonly List<ZDOID> s_pending = new List<ZDOID>();
        private static int s_pendingIndex;
        private static readonly Dictionary<ZDOID, Tracked> s_tracked = new Dictionary<ZDOID, Tracked>();
        /// <summary>
        /// Float offset per prefab hash, NaN for prefabs that are never carried. Reset does not
        /// clear it.
        /// </summary>
        private static readonly Dictionary<int, float> s_floatOffset = new Dictionary<int, float>();
        /// <summary>
        /// Scratch collections are cleared before each use and kept across calls.
        /// </summary>
        private static readonly List<ZDO> s_objects = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> s_visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly List<Vector2s> s_spawned = new List<Vector2s>();
        private static readonly List<ZDOID> s_forget = new List<ZDOID>();
        private static readonly Stopwatch s_budget = new Stopwatch();
        /// <summary>
        /// Only the first failed step is logged for the life of the process.
        /// </summary>
        private static bool s_warned;

        /// <summary>
        /// Server only. Walks the zones under water footprints within a per-frame time budget;
        /// a full walk restarts at most once per cycle, so a cycle may span several frames.
        /// </summary>
        public static void Tick()
        {
            ZNet net = ZNet.instance;
            // On a client, before the game's managers exist, with unloaded drift turned off, or
            // with a carry factor that clamps to zero, everything is dropped, so turning the
            // feature back on rebuilds from scratch.
            if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null ||
                !WaterCurrents.UnloadedItems.Value || CurrentCarry.ClampFactor(WaterCurrents.Items.Value) <= 0f)
            {
                Reset();
                return;
            }
            if (s_version != PlanSurfaces.Instance.Version) Rebuild();
            if (s_zones.Count == 0) return;

            s_budget.Restart();
            double now = net.GetTimeSeconds();
            float factor = WaterCurrents.Items.Value;
            int near = net.GetSyncedSimulationDistance().NearSimulationDistance;
            // Player and peer zone centres are gathered once per Tick and shared by every
            // Simulated check in this frame.
            CollectSpawnedCentres(net);
            while (s_budget.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                // The current zone's queue is used up, so the next zone is listed, or the walk
                // wraps around.
                if (s_pendingIndex >= s_pending.Count)
                {
                    if (s_cursor >= s_zones.Count)
                    {
                        // The walk finished within CycleSeconds of its start, so this frame and
                        // later ones do nothing until the second has passed.
                        if (UnityEngine.Time.time - s_cycleStart < CycleSeconds) return; // spent
                        s_cursor = 0;
                        // Stale trackings are pruned once per walk, at the wrap.
                        Forget(now);
                    }
                    // The start time is stamped on the first zone of every walk, including the
                    // very first one.
                    if (s_cursor == 0) s_cycleStart = UnityEngine.Time.time;
                    ListZone(s_zones[s_cursor++]);
                    continue;
                }
                ZDOID id = s_pending[s_pendingIndex++];
                try
                {
                    // The item may have been destroyed since its zone was listed; a null lookup is
                    // skipped.
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo != null) DriftItem(net, zdo, now, factor, near);
                }
                catch (Exception ex)
                {
                    // A failing item is skipped and the loop goes on with the next one.
                    if (!s_warned)
                    {
                        s_warned = true;
                        Plugin.Log.LogWarning($"[RiversAndLakes] item drift failed for {id}: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// The float offset for items of a prefab, cached; NaN where the prefab is not a
        /// floating item drop or is a fish.
        /// </summary>
        internal static float FloatOffset(int prefab)
        {
            float offset;
            if (!s_floatOffset.TryGetValue(prefab, out offset))
            {
                GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // Fish are excluded even when they carry a Floating component; only item drops
                // qualify.
                Floating floating = source != null && source.GetComponent<ItemDrop>() != null && source.GetComponent<Fish>() == null
                    ? source.GetComponent<Floating>() : null;
                offset = floating != null ? floating.m_waterLevelOffset : float.NaN;
                s_floatOffset[prefab] = offset;
            }
            return offset;
        }

        private static void Reset()
        {
            // Already reset; this avoids clearing every frame while the feature stays off.
            if (s_version == -1) return;
            s_version = -1;
            s_footprintZones.Clear();
            s_zones.Clear();
            s_cursor = 0;
            s_pending.Clear();
            s_pendingIndex = 0;
            s_tracked.Clear();
        }

        private static void Rebuild()
        {
            PlanSurfaces plans = PlanSurfaces.Instance;
            s_version = plans.Version;
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            Dictionary<Guid, Tuple<int, List<Vector2s>>> cache = new Dictionary<Guid, Tuple<int, List<Vector2s>>>();
            foreach (PlanSurfaces.Entry footprint in plans.Footprints)
            {
                if (footprint.Liquid == Liquid.Lava) continue;
                // a lake outside any course moves nothing
                if (footprint.Kind == PlanKind.Lake && plans.CoursesOf(footprint.PlanId)?.LakeOf(footprint.PlanId) < 0) continue;
                // a lake without finite bounds would enumerate the whole world
                if (footprint.Kind == PlanKind.Lake && float.IsInfinity(footprint.MinX)) continue;

                Tuple<int, List<Vector2s>> entry;
                // A footprint's zones are recomputed only when its Built value changed; otherwise
                // the cached list is reused.
                if (!s_footprintZones.TryGetValue(footprint.PlanId, out entry) || entry.Item1 != footprint.Built)
                    entry = Tuple.Create(footprint.Built, ZonesOf(footprint));
                cache[footprint.PlanId] = entry;
                zones.UnionWith(entry.Item2);
            }
            // Replacing the whole cache drops entries for footprints that no longer exist.
            s_footprintZones = cache;
            s_zones.Clear();
            s_zones.AddRange(zones);
            // Sorting gives the walk a fixed order, so a rebuild keeps the cursor near the same
            // area.
            s_zones.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            // A list that has shrunk past the cursor restarts the walk.
            if (s_cursor > s_zones.Count) s_cursor = 0;

            // forget trackings whose plan is gone
            HashSet<RiverDrift> drifts = new HashSet<RiverDrift>(plans.Courses.Values);
            s_forget.Clear();
            foreach (KeyValuePair<ZDOID, Tracked> pair in s_tracked)
                if (!drifts.Contains(pair.Value.Drift)) s_forget.Add(pair.Key);
            foreach (ZDOID id in s_forget) s_tracked.Remove(id);
        }

        private static List<Vector2s> ZonesOf(PlanSurfaces.Entry footprint)
        {
            HashSet<Vector2s> set = new HashSet<Vector2s>();
            if (footprint.Kind == PlanKind.Lake)
            {
                // A lake covers every zone in the rectangle between the zones of its two bound
                // corners, inclusive.
                Vector2s lo = ZoneSystem.GetZone(new Vector3(footprint.MinX, 0f, footprint.MinZ));
                Vector2s hi = ZoneSystem.GetZone(new Vector3(footprint.MaxX, 0f, footprint.MaxZ));
                for (int x = lo.x; x <= hi.x; x++)
                    for (int z = lo.y; z <= hi.y; z++) set.Add(new Vector2s(x, z));
            }
            else if (footprint.Samples != null)
            {
                const float Slack = 1f; // margin past each sample's half width
                for (int i = 0; i < footprint.Samples.Count; i++)
                {
                    Float3 p = footprint.Samples[i];
                    // A square of half width plus Slack around each sample; a sample without a
                    // matching half width uses Slack alone. The zones of its four corners are
                    // added.
                    float half = (footprint.HalfWidths != null && i < footprint.HalfWidths.Count ? footprint.HalfWidths[i] : 0f) + Slack;
                    set.Add(ZoneSystem.GetZone(new Vector3(p.X - half, 0f, p.Z - half)));
                    set.Add(ZoneSystem.GetZone(new Vector3(p.X + half, 0f, p.Z - half)));
                    set.Add(ZoneSystem.GetZone(new Vector3(p.X - half, 0f, p.Z + half)));
                    set.Add(ZoneSystem.GetZone(new Vector3(p.X + half, 0f, p.Z + half)));
                }
            }
            return new List<Vector2s>(set);
        }

        /// <summary>
        /// Queues one zone's floatable items.
        /// </summary>
        private static void ListZone(Vector2s zone)
        {
            s_pending.Clear();
            s_pendingIndex = 0;
            s_objects.Clear();
            s_visited.Clear();
            // The zone's objects are gathered, and only those whose prefab has a float offset are
            // queued.
            ZDOMan.instance.FindObjects(zone, s_objects, s_visited);
            foreach (ZDO candidate in s_objects)
                if (candidate != null && !float.IsNaN(FloatOffset(candidate.GetPrefab())))
                    s_pending.Add(candidate.m_uid);
            s_objects.Clear();
        }

        /// <summary>
        /// The plan and level under a point: the surface lookup first, else the first
        /// non-derived footprint that holds it.
        /// </summary>
        private static bool Locate(Vector3 position, out Guid plan, out float level)
        {
            PlanSurfaces plans = PlanSurfaces.Instance;
            // The surface lookup wins; the footprint scan below runs only when it finds nothing.
            if (plans.TryGetSurface(new Float3(position.x, position.y, position.z), out plan, out level)) return true;
            RiverDrift.Position located = default(RiverDrift.Position);
            foreach (PlanSurfaces.Entry footprint in plans.Footprints)
            {
                // A cheap bounds test on x and z runs before the exact shape test in InFootprint.
                if (footprint.Liquid == Liquid.Lava || !footprint.ContainsX(position.x) || !footprint.ContainsZ(position.z)) continue;
                if (plans.IsDerived(footprint.PlanId)) continue;
                if (!InFootprint(footprint, position)) continue;

                RiverDrift drift = plans.CoursesOf(footprint.PlanId);
                // The drift for this plan is not available yet, so it is requested and this
                // footprint is skipped for now.
                if (drift == null) { plans.WantPlan(footprint.PlanId); continue; }

                if (footprint.Kind == PlanKind.Lake)
                {
                    if (drift.LakeOf(footprint.PlanId) < 0 || footprint.Levels == null || footprint.Levels.Count == 0) continue;
                    plan = footprint.PlanId;
                    // A lake uses its first level as the water height.
                    level = footprint.Levels[0];
                    return true;
                }
                // A river point is located with seed 0, and its level is the Y of the located
                // point.
                if (drift.CourseOf(footprint.PlanId) >= 0 && drift.TryLocate(footprint.PlanId, new Float3(position.x, position.y, position.z), out located, 0u))
                {
                    plan = footprint.PlanId; level = drift.PointOf(located).Y; return true;
                }
            }
            return false;
        }

        private static bool InFootprint(PlanSurfaces.Entry footprint, Vector3 position)
        {
            if (footprint.Kind == PlanKind.Lake)
                return footprint.Polygon != null && footprint.Polygon.Count >= 3 &&
                    LakePolygon.Contains(new Float2(position.x, position.z), footprint.Polygon);
            // A river counts as holding a point only inside some sample's circle of its half
            // width, without the Slack that ZonesOf adds.
            if (footprint.Samples == null || footprint.HalfWidths == null) return false;
            for (int i = 0; i < footprint.Samples.Count && i < footprint.HalfWidths.Count; i++)
            {
                float dx = footprint.Samples[i].X - position.x, dz = footprint.Samples[i].Z - position.z, radius = footprint.HalfWidths[i];
                // Distances are compared squared; for example, dx 3, dz 4 and half width 5 gives
                // 25 <= 25, so the point is inside.
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }

        private static void DriftItem(ZNet net, ZDO zdo, double now, float factor, int near)
        {
            RiverDrift.Position start = default(RiverDrift.Position);
            ZDOID id = zdo.m_uid;
            Vector3 position = zdo.GetPosition();
            // Someone is simulating the item, so the server leaves it alone and drops its
            // tracking; it is located afresh once it is unloaded again.
            if (Simulated(net, zdo, position, near)) { s_tracked.Remove(id); return; }
            float offset = FloatOffset(zdo.GetPrefab());
            // The seed depends only on the id, so the same item gets the same seed on every pass.
            uint seed = Pick(id);

            // an item still where the last pass left it keeps its tracked position;
            // any other item is located afresh
            Tracked tracked;
            s_tracked.TryGetValue(id, out tracked);
            // The item counts as unmoved when it is within 1 cm of the last position seen or
            // written (0.01 squared is 0.0001).
            bool reuse = tracked != null && (position - tracked.Written).sqrMagnitude < 0.0001f;
            if (reuse) start = tracked.Position;
            else
            {
                RiverDrift move = null;
                Guid plan;
                float level;
                // only an item close to the surface is carried
                if (Locate(position, out plan, out level) &&
                    position.y >= level - BelowSurface && position.y - level - offset <= AboveSurface)
                {
                    move = PlanSurfaces.Instance.CoursesOf(plan);
                    if (move == null || !move.TryLocate(plan, new Float3(position.x, level, position.z), out start, seed))
                        move = null;
                }
                // The item is outside the carried band or not on any located drift, so any
                // tracking is dropped and the item stays put.
                if (move == null) { s_tracked.Remove(id); return; }
                // A first sighting, or a switch to another drift, only records the time and
                // position; the item moves from the next pass on, with dt measured from now.
                if (tracked == null || tracked.Drift != move)
                {
                    s_tracked[id] = new Tracked { Time = now, Drift = move, Position = start, Written = position };
                    return;
                }
            }

            // Time since the last step, capped; for example, 12 s since the last visit advances
            // the item by 5 s.
            float dt = Mathf.Min((float)(now - tracked.Time), MaxStepSeconds);
            tracked.Time = now;
            tracked.Position = tracked.Drift.Advance(start, dt, factor, seed);
            // The pre-move position is recorded first, so an item is still found at an unchanged
            // position on the next pass even if no write happens.
            tracked.Written = position;
            if (TrySurfacePoint(tracked.Drift, tracked.Position, offset, out Vector3 point))
            {
                Vector3 delta = point - position;
                // Moves under 1 cm are not written, which spares network updates for nearly still
                // items.
                if (delta.sqrMagnitude > 0.0001f) // 1cm
                {
                    zdo.SetPosition(point);
                    // The data revision is raised for an item this instance does not own, so the
                    // change still syncs.
                    if (!zdo.IsOwner()) zdo.IncreaseDataRevision();
                    tracked.Written = point;
                }
            }
        }

        private static void CollectSpawnedCentres(ZNet net)
        {
            s_spawned.Clear();
            // A dedicated server has no player of its own, so only peers' reference positions
            // count there.
            if (!net.IsDedicated()) s_spawned.Add(ZoneSystem.GetZone(net.GetReferencePosition()));
            foreach (ZNetPeer peer in net.GetPeers()) s_spawned.Add(ZoneSystem.GetZone(peer.m_refPos));
        }

        /// <summary>
        /// True where the item's zone is within near simulation distance of this instance or a
        /// peer, or its owner is a connected peer or this (non-dedicated) instance.
        /// </summary>
        private static bool Simulated(ZNet net, ZDO zdo, Vector3 position, int near)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            // Zones within near in both x and y count as simulated; for example, with near 2 and a
            // centre (5,5), zone (7,3) is simulated but (8,5) is not.
            foreach (Vector2s centre in s_spawned)
                if (Math.Abs(zone.x - centre.x) <= near && Math.Abs(zone.y - centre.y) <= near) return true;
            // An unowned item outside every simulated area is treated as unsimulated.
            if (!zdo.HasOwner()) return false;
            long owner = zdo.GetOwner();
            // An owner other than this session, or any owner on a dedicated server, counts only
            // while it is a connected peer. This instance's own session on a non-dedicated game
            // always counts.
            return owner != ZDOMan.GetSessionID() || net.IsDedicated() ? net.GetPeer(owner) != null : true;
        }

        /// <summary>
        /// The surface point for a drift position, raised by the item's float offset. Where the
        /// plan is derived, the surface is looked up, retrying once on the centre line.
        /// </summary>
        private static bool TrySurfacePoint(RiverDrift drift, RiverDrift.Position position, float offset, out Vector3 point)
        {
            // A drift whose plan is not derived gives its own point, raised by the float offset.
            if (!DerivedHere(drift))
            {
                Float3 centre = drift.PointOf(position);
                point = new Vector3(centre.X, centre.Y + offset, centre.Z);
                return true;
            }
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    // The retry happens only for a river point off the centre line; lake points
                    // and points already on the centre line give up.
                    if (position.InLake || position.Offset == 0f) break;
                    position.Offset = 0f;
                }
                Float3 surface = drift.PointOf(position);
                float level;
                Guid ignored;
                // The lookup starts 1 above the drift point, so a surface at that height is found
                // from above.
                if (PlanSurfaces.Instance.TryGetSurface(new Float3(surface.X, surface.Y + 1f, surface.Z), out ignored, out level))
                {
                    point = new Vector3(surface.X, level + offset, surface.Z);
                    return true;
                }
            }
            point = default(Vector3);
            return false;
        }

        private static bool DerivedHere(RiverDrift drift)
        {
            // The first course's plan decides, otherwise the first lake's. A drift with neither is
            // never treated as derived.
            Guid plan = drift.Courses.Count > 0 ? drift.Courses[0].PlanId
                : drift.Lakes.Count > 0 ? drift.Lakes[0].PlanId : Guid.Empty;
            return plan != Guid.Empty && PlanSurfaces.Instance.IsDerived(plan);
        }

        private static uint Pick(ZDOID id)
        {
            long user = id.UserID;
            // Mixes the id's counter with both halves of the user id into a per-item seed.
            return (uint)((id.ID * 2654435761U ^ (uint)user ^ (uint)(user >> 32)) * 2246822519U >> 16);
        }

        /// <summary>
        /// Per-item drift state: when it last stepped, its drift, where it is along it, and the
        /// world position last seen or written.
        /// </summary>
        private sealed class Tracked
        {
            public double Time;
            public RiverDrift Drift;
            public RiverDrift.Position Position;
            public Vector3 Written;
        }

        /// <summary>
        /// Drops trackings whose last step is more than ForgetSeconds old; runs once per walk, at
        /// the wrap.
        /// </summary>
        private static void Forget(double now)
        {
            s_forget.Clear();
            foreach (KeyValuePair<ZDOID, Tracked> pair in s_tracked)
                if (now - pair.Value.Time > ForgetSeconds) s_forget.Add(pair.Key);
            foreach (ZDOID id in s_forget) s_tracked.Remove(id);
        }
    }
}
