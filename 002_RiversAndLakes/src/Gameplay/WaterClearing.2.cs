using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Gameplay {
    // clears everything a plan's water submerges. For every zone inside the body's box
    // the host walks the zone's objects of the requested kinds. It destroys those that
    // sit between the body's surface and its bed. Requests run one at a time, spread
    // over several frames
    internal static class WaterClearing {
        // how far under the bed a tree still counts as standing in the water
        const float BedSlack = 1f;
        // how deep under the surface the floor lies where no bed is known
        const float UnknownBedReach = 40f;
        /// <summary>
        /// Caps how many objects Destroy removes per frame, so a large clear is spread over frames
        /// instead of flooding the network in one.
        /// </summary>
        const int MaxDestroysPerFrame = 64;
        /// <summary>
        /// Scan stops taking new zones once this many milliseconds have passed in the frame; a
        /// single zone is never cut short, so one frame can run past it.
        /// </summary>
        const double FrameBudgetMs = 2;
        /// <summary>
        /// Only the first this many skipped objects are kept as samples; later skips are still
        /// counted.
        /// </summary>
        const int MaxSkipSamples = 8;
        /// <summary>
        /// The metres out from a dry object at which NearWater looks for the body's water on eight
        /// sides.
        /// </summary>
        const float NearWaterReach = 3f;
        /// <summary>
        /// A dry object with the body's water on at least this many of the eight sides is counted
        /// as on an islet.
        /// </summary>
        const int IsletSides = 6;

        // serial so a second clear cannot overlap one in flight: the two would
        // each see the other's trees still standing and double the work
        static readonly Queue<Job> s_jobs = new Queue<Job>();

        // what was left intact and why, per clear, for the host's log
        sealed class Skips {
            public int Dry, Islet, OtherWater, OverSurface, UnderBed, InLocation;
            // a handful of where and what, at most MaxSkipSamples
            public readonly List<string> Samples = new List<string>();
            /// <summary>
            /// Islet is left out because every islet skip is already counted in Dry.
            /// </summary>
            public int Total => Dry + OtherWater + OverSurface + UnderBed + InLocation;
        }

        sealed class Job {
            public long Peer;
            public Guid PlanId;
            public ClearKinds Kinds;
            public SurfaceLattice Lattice;
            public int SurfacesVersion;
            public List<ShoreZone> Zones;
            /// <summary>
            /// The index of the next zone to scan; less than Zones.Count at the end means the job
            /// stopped early.
            /// </summary>
            public int Next;
            public int Removed;
            public Skips Skipped;
        }

        enum Miss { None, Dry, OtherWater, OverSurface, UnderBed }

        // the host's own scan arrays, reused from zone to zone
        static class Scratch {
            public static readonly Queue<ZDOID> Destroys = new Queue<ZDOID>();
            /// <summary>
            /// Mirrors Destroys so that an object found twice before it is destroyed is queued and
            /// counted only once.
            /// </summary>
            public static readonly HashSet<ZDOID> Queued = new HashSet<ZDOID>();
            public static readonly List<ZDO> Objects = new List<ZDO>();
            public static readonly HashSet<ZoneSystem.SectorIndex> Sectors = new HashSet<ZoneSystem.SectorIndex>();
            public static readonly List<SurfaceHit> Layers = new List<SurfaceHit>(4);
        }

        // ---- asking ---------------------------------------------------------

        internal static void Request(Guid planId, ClearKinds kinds) {
            // On the host the request is served directly, with peer 0 standing for the local
            // player.
            if (PlanNetwork.IsServerSide) { Start(0L, planId, kinds); return; }
            if (!PlanTransport.SendClear(planId, kinds)) { PlanUi.Toast("Not connected to a server."); return; }
            PlanUi.Toast("Removing " + Noun(kinds) + " in " + NameOf(planId) + "…");
        }

        // ---- serving --------------------------------------------------------

        internal static void Start(long peer, Guid planId, ClearKinds kinds) {
            // Drops any bits outside All, so an unknown kind from a peer cannot slip into the
            // scan.
            kinds &= ClearKinds.All;
            if (!PlanAccess.IsPermitted(peer)) {
                Answer(peer, planId, kinds, 0, "this server does not let you shape rivers and lakes");
                return;
            }
            // Each peer may have only one clear queued or running at a time.
            foreach (var job in s_jobs) {
                if (job.Peer == peer) {
                    Answer(peer, planId, kinds, 0,
                        "the host is still clearing your last request; try again when it is done");
                    return;
                }
            }
            var entry = PlanSurfaces.Instance.EntryOf(planId);
            var lattice = PlanSurfaces.Instance.LatticeOf(planId);
            if (kinds == ClearKinds.None || entry == null || lattice == null
                || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) {
                Answer(peer, planId, kinds, 0, "this water has no applied surface");
                return;
            }
            // Covers every zone the body's bounding box touches, row by row; a box inside one zone
            // gives a single zone.
            var from = ShoreZone.Of(entry.MinX, entry.MinZ);
            var to = ShoreZone.Of(entry.MaxX, entry.MaxZ);
            var zones = new List<ShoreZone>();
            for (int zz = from.Z; zz <= to.Z; zz++)
                for (int zx = from.X; zx <= to.X; zx++) zones.Add(new ShoreZone(zx, zz));
            s_jobs.Enqueue(new Job {
                Peer = peer,
                PlanId = planId,
                Kinds = kinds,
                Lattice = lattice,
                SurfacesVersion = PlanSurfaces.Instance.Version,
                Zones = zones,
                Skipped = new Skips(),
            });
        }

        // runs every frame on the host. It first destroys queued objects, within the
        // per-frame limit. It then scans zones for what sits under the surface, until
        // the frame budget runs out
        internal static void Tick() {
            if (!PlanNetwork.IsServerSide || ZDOMan.instance == null) return;
            // Destroy runs before Scan, so objects queued this frame are destroyed from the next
            // frame on.
            try { Destroy(); Scan(); }
            catch (Exception ex) {
                Plugin.Log.LogWarning("[RiversAndLakes] water clearing failed: " + ex.Message);
                // Only the head job is dropped and answered, since the failure came from the job
                // being scanned; the rest keep waiting.
                if (s_jobs.Count > 0) {
                    var job = s_jobs.Dequeue();
                    Answer(job.Peer, job.PlanId, job.Kinds, job.Removed,
                        "the host failed to scan the water");
                }
            }
        }

        static void Scan() {
            long t0 = Stopwatch.GetTimestamp();
            while (s_jobs.Count > 0) {
                var job = s_jobs.Peek();
                // When the surfaces version changes mid-job, the job ends early, keeping its
                // partial Removed count and answering normally.
                if (job.Next < job.Zones.Count && job.SurfacesVersion == PlanSurfaces.Instance.Version) {
                    ScanZone(job, job.Zones[job.Next++]);
                    if ((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency >= FrameBudgetMs)
                        return;
                    continue;
                }
                s_jobs.Dequeue();
                Answer(job.Peer, job.PlanId, job.Kinds, job.Removed, null);
                Log(job);
            }
        }

        // logs what the scan removed, what it left in place and why, and a few
        // samples of the objects it left
        static void Log(Job job) {
            var skips = job.Skipped;
            // Next falls short of Zones.Count only when the job was stopped by a surface rebuild.
            bool truncated = job.Next < job.Zones.Count;
            var text = new System.Text.StringBuilder();
            text.Append($"[RiversAndLakes] removed {job.Removed} {Noun(job.Kinds)} from the water of plan {job.PlanId:N} (asked by peer {job.Peer})");
            if (truncated) text.Append($"; stopped after {job.Next} of {job.Zones.Count} zone(s): the water was rebuilt meanwhile");
            if (skips.Total > 0) {
                text.Append($"; left {skips.Total} in its bounds: {skips.Dry} on dry ground ({skips.Islet} on islets), {skips.OtherWater} in other water, ")
                    .Append($"{skips.OverSurface} over the surface, {skips.UnderBed} under the bed, {skips.InLocation} in a placed location");
                foreach (var sample in skips.Samples) text.Append("\n    ").Append(sample);
            }
            Plugin.Log.LogInfo(text.ToString());
        }

        static void ScanZone(Job job, ShoreZone zone) {
            // Zones that were never generated hold no objects to clear and are skipped.
            if (!ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.X, zone.Z))) return;
            var objects = Scratch.Objects;
            objects.Clear();
            Scratch.Sectors.Clear();
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, Scratch.Sectors);
            List<Vector4> locations = null;
            foreach (var zdo in objects) {
                var kind = ShoreTerrain.ClearKindOf(zdo);
                if ((kind & job.Kinds) == 0) continue;
                var pos = zdo.GetPosition();
                // only objects whose position lies in this zone
                if (!ShoreZone.Of(pos.x, pos.z).Equals(zone)) continue;
                // a tree a little under the bed still stands in the water; a stone or
                // an ore node may reach much deeper
                float slack = kind == ClearKinds.Trees ? BedSlack : 12f;
                var miss = InWater(job.Lattice, job.PlanId, pos, slack,
                    out float surface, out float floor);
                if (miss != Miss.None) { Skip(job, zdo, pos, miss, surface, floor); continue; }
                if (locations == null)
                    locations = new List<Vector4>(ShoreTerrain.NearLocations(zone));
                // Inside a placed location only vegetation is removed; stones and ore there stay.
                if (ShoreTerrain.InsideLocation(locations, pos) && !ShoreTerrain.IsVegetation(zdo.GetPrefab())) {
                    job.Skipped.InLocation++;
                    Sample(job, zdo, pos, $"in a placed location's area, {surface - pos.y:0.00} m under the surface");
                    continue;
                }
                // Removed counts only objects newly queued, so one already waiting from another
                // zone is not counted twice.
                if (Scratch.Queued.Add(zdo.m_uid)) {
                    Scratch.Destroys.Enqueue(zdo.m_uid);
                    job.Removed++;
                }
            }
            objects.Clear();
        }

        // whether a point lies in this body's own water. It checks the body's layers
        // over the point for one whose surface is above the point and whose floor is
        // below it. The floor is the bed less the slack. Where no bed is known, it is
        // UnknownBedReach under the surface
        static Miss InWater(SurfaceLattice lattice, Guid planId, Vector3 p, float slack, out float surface, out float floor) {
            surface = float.NaN;
            floor = float.NaN;
            var layers = Scratch.Layers;
            // No layer at all over the point means dry ground.
            if (lattice.Layers(p.x, p.z, layers) == 0) return Miss.Dry;
            var beds = BodyFlows.Beds;
            var miss = Miss.OtherWater;
            foreach (var layer in layers) {
                // Only this body's layers decide the answer; if none match, the result stays
                // OtherWater.
                if (lattice.Plans[layer.Plan].PlanId != planId) continue;
                surface = layer.Height;
                // Example: with a bed at 10 and the tree slack of 1, the floor is 9; with no bed
                // under a surface at 30, the floor is -10.
                floor = beds != null && beds.TryGetBed(p.x, p.z, layer.Height, out float bed)
                    ? bed - slack : layer.Height - UnknownBedReach;
                if (p.y >= layer.Height) miss = Miss.OverSurface;
                else if (p.y >= floor) return Miss.None;
                else miss = Miss.UnderBed;
            }
            return miss;
        }

        // counts an object left in place by its reason, and keeps a few samples
        static void Skip(Job job, ZDO zdo, Vector3 p, Miss miss, float surface, float floor) {
            var skips = job.Skipped;
            switch (miss) {
                case Miss.Dry: {
                    skips.Dry++;
                    // dry ground with the body's water on most sides around it is an islet
                    var near = NearWater(job.Lattice, job.PlanId, p, out int sides);
                    if (sides >= IsletSides) {
                        skips.Islet++;
                        Sample(job, zdo, p, $"no water over it, the body's water on {sides}/8 sides {NearWaterReach:0} m off " +
                            $"at {near:0.00} ({p.y - near:+0.00;-0.00} m to its foot): an islet");
                    }
                    break;
                }
                case Miss.OtherWater:
                    skips.OtherWater++;
                    Sample(job, zdo, p, $"only another plan's water over it");
                    break;
                case Miss.OverSurface:
                    skips.OverSurface++;
                    Sample(job, zdo, p, $"{p.y - surface:0.00} m over the surface {surface:0.00}");
                    break;
                default:
                    skips.UnderBed++;
                    Sample(job, zdo, p, $"{floor - p.y:0.00} m under the bed's floor {floor:0.00} (surface {surface:0.00})");
                    break;
            }
        }

        // checks the eight points NearWaterReach metres out around a point. It
        // returns the highest surface of the same body over them, and how many of
        // the eight have that body's water; NaN/0 when none do
        static float NearWater(SurfaceLattice lattice, Guid planId, Vector3 p, out int sides) {
            float best = float.NaN;
            sides = 0;
            var layers = Scratch.Layers;
            // Eight directions 45° apart on a circle of radius NearWaterReach, for example (3, 0),
            // (2.12, 2.12) and (0, 3).
            for (int i = 0; i < 8; i++) {
                float angle = i * (Mathf.PI / 4);
                // Reuses the same Layers scratch list as InWater, so it must not be called while
                // InWater is still looping over it.
                lattice.Layers(p.x + NearWaterReach * Mathf.Cos(angle), p.z + NearWaterReach * Mathf.Sin(angle), layers);
                bool found = false;
                foreach (var layer in layers) {
                    if (lattice.Plans[layer.Plan].PlanId != planId) continue;
                    found = true;
                    best = float.IsNaN(best) ? layer.Height : Mathf.Max(best, layer.Height);
                }
                if (found) sides++;
            }
            return best;
        }

        static void Sample(Job job, ZDO zdo, Vector3 p, string why) {
            var samples = job.Skipped.Samples;
            if (samples.Count >= MaxSkipSamples) return;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            samples.Add($"{(prefab != null ? prefab.name : zdo.GetPrefab().ToString())} at ({p.x:0.0}, {p.y:0.00}, {p.z:0.0}): {why}");
        }

        // destroys the queued objects, at most MaxDestroysPerFrame per frame so a
        // large clear does not flood the network
        static void Destroy() {
            var destroys = Scratch.Destroys;
            var zdoMan = ZDOMan.instance;
            for (int i = 0; i < MaxDestroysPerFrame && destroys.Count > 0; i++) {
                var uid = destroys.Dequeue();
                Scratch.Queued.Remove(uid);
                var zdo = zdoMan.GetZDO(uid);
                // The object may already have been removed by someone else since it was queued.
                if (zdo == null) continue; // already gone
                // take the object over before destroying it
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdoMan.DestroyZDO(zdo);
            }
        }

        static void Answer(long peer, Guid planId, ClearKinds kinds, int removed, string refusal) {
            // A peer of 0 or the host's own id is answered locally with no network message.
            if (peer == 0L || peer == ZNet.GetUID()) { HandleResult(planId, kinds, removed, refusal); return; }
            PlanTransport.SendClearResult(peer, planId, kinds, removed, refusal);
        }

        /// <summary>
        /// Any mix of kinds falls through to the combined noun.
        /// </summary>
        internal static string Noun(ClearKinds kinds) => kinds switch {
            ClearKinds.Stones => "stones",
            ClearKinds.Trees => "trees and plants",
            ClearKinds.Ore => "ore deposits",
            _ => "trees, stones and ore",
        };

        // shows the host's reply to whoever asked
        internal static void HandleResult(Guid planId, ClearKinds kinds, int removed, string refusal) {
            if (!string.IsNullOrEmpty(refusal)) {
                PlanUi.Toast("Can't remove " + Noun(kinds) + ": " + refusal);
                return;
            }
            PlanUi.Toast(removed == 0
                ? "No " + Noun(kinds) + " in " + NameOf(planId) + "."
                : $"Removed {removed} {(removed == 1 ? One(kinds) : Noun(kinds))} in {NameOf(planId)}.");
        }

        static string One(ClearKinds kinds) => kinds switch {
            ClearKinds.Stones => "stone",
            ClearKinds.Trees => "tree or plant",
            ClearKinds.Ore => "ore deposit",
            _ => "object",
        };

        static string NameOf(Guid planId) {
            var doc = PlanNetwork.Registry.Find(planId);
            return doc != null ? SelectedBody.NameOr(doc.Name, doc.Kind) : "this water";
        }

        // drops everything queued: its ZDO ids belong to the old session
        internal static void Reset() {
            s_jobs.Clear();
            Scratch.Destroys.Clear();
            Scratch.Queued.Clear();
        }
    }
}
