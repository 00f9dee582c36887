using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Removes the living things that stand in a plan's water — the trees, bushes and loose
    /// stones a river or lake is cut through.
    ///
    /// Two kinds of water are cleared. A water that somebody drew is cleared when a player
    /// asks for it (Request), once, against the plan's compiled lattice. The generated rivers
    /// and lakes of a chunk are remembered (ClearGenerated) and worked off from the frame loop
    /// once the chunks they reach are generated; a reach whose ground has since been carved
    /// is remembered per zone as well (ZoneGenerated), and there the carved ground itself is
    /// read to decide whether an object stood in the water.
    ///
    /// The test is whether the object is in water: the lattice at its position holds the
    /// plan's water, the object is below its surface and above the bed under it. An object
    /// inside a placed location's area is left alone unless it is vegetation.
    /// </summary>
    internal static class WaterClearing
    {
        /// <summary>How far below the bed a tree still counts as standing in the water.</summary>
        private const float BedSlack = 1.0f;

        /// <summary>How deep the water is taken to reach where no bed is known.</summary>
        private const float UnknownBedReach = 40f;

        private const double FrameBudgetMs = 2d;
        private const float FootprintReach = 24f;
        /// <summary>
        /// A footprint must reach at least this far under the surface to count as wet.
        /// </summary>
        private const float FootprintSubmerge = 0.25f;
        private const float FootprintSpacing = 1f;
        private const float NearWaterReach = 3f;
        /// <summary>
        /// This is out of the eight sides that NearWater probes.
        /// </summary>
        private const int IsletSides = 6;
        private const float WantedSeconds = 120f;
        /// <summary>
        /// Generated jobs carry this peer. They are never answered, only logged.
        /// </summary>
        private const long GeneratedPeer = -1;
        private const ClearKinds GeneratedKinds = ClearKinds.Stones | ClearKinds.Trees;
        private const int MaxSkipSamples = 8;

        /// <summary>
        /// The job FootprintWet answers for while FootprintReaches runs, and how far the stone
        /// settled since the ground was carved.
        /// </summary>
        private static RiversAndLakes.Core.SurfaceLattice s_footprintLattice;
        private static System.Guid s_footprintPlan;
        private static float s_footprintShift;

        /// <summary>The footprint test's callback, kept so a test allocates no delegate.</summary>
        private static readonly System.Func<float, float, float, float, bool>
            s_footprintWet = FootprintWet;

        private sealed class Job
        {
            public long Peer;
            public System.Guid PlanId;
            public ClearKinds Kinds;
            public RiversAndLakes.Core.SurfaceLattice Lattice;
            public int SurfacesVersion;
            public List<RiversAndLakes.Core.ShoreZone> Zones;
            public int Next;
            public int Removed;
            public int ByGround;
            public Skips Skipped;
            public bool Generated;
        }

        /// <summary>
        /// Generated water whose chunks still have to be scanned. Zones null means every
        /// chunk the water reaches; otherwise only the zones listed. GiveUp is armed on the
        /// first wait for the plan's lattice.
        /// </summary>
        private sealed class Wanted
        {
            public System.Guid PlanId;
            public HashSet<RiversAndLakes.Core.ShoreZone> Zones;
            public float GiveUp = float.NaN;
        }

        private sealed class Skips
        {
            public int Dry;
            public int Islet;
            public int OtherWater;
            public int OverSurface;
            public int UnderBed;
            public int InLocation;
            public readonly List<string> Samples = new List<string>();

            /// <summary>
            /// Islet is left out because islets are already counted inside Dry.
            /// </summary>
            public int Total => Dry + OtherWater + OverSurface + UnderBed + InLocation;
        }

        /// <summary>Buffers reused from one scan to the next.</summary>
        private static class Scratch
        {
            public static readonly Queue<ZDOID> Destroys = new Queue<ZDOID>();
            public static readonly HashSet<ZDOID> Queued = new HashSet<ZDOID>();
            public static readonly List<ZDO> Objects = new List<ZDO>();
            public static readonly HashSet<ZoneSystem.SectorIndex> Sectors = new HashSet<ZoneSystem.SectorIndex>();
            public static readonly List<RiversAndLakes.Core.SurfaceHit> Layers = new List<RiversAndLakes.Core.SurfaceHit>(4);
            /// <summary>One object at a time (FootprintReaches).</summary>
            public static readonly List<RiversAndLakes.Core.FootprintBox> Boxes = new List<RiversAndLakes.Core.FootprintBox>(8);
        }

        private enum Miss
        {
            None,
            Dry,
            OtherWater,
            OverSurface,
            UnderBed,
        }

        private static readonly List<Wanted> s_wanted = new List<Wanted>();
        private static readonly Queue<Job> s_jobs = new Queue<Job>();

        /// <summary>A body's reach, in the shore grid.</summary>
        private struct GeneratedReach
        {
            public System.Guid PlanId;
            public RiversAndLakes.Core.ShoreZone Min;
            public RiversAndLakes.Core.ShoreZone Max;
        }

        /// <summary>
        /// The reaches of the water as they stand now, rebuilt when the set of generated
        /// plans or their bodies change — so a carve sector is tested against a short list,
        /// not against every body in the registry.
        /// </summary>
        private static List<GeneratedReach> s_reaches;
        private static HashSet<System.Guid> s_reachesOf;

        /// <summary>
        /// A player asked to strip this plan of something. Applied here when this is the
        /// server side; otherwise the request is sent to the server.
        /// </summary>
        internal static void Request(System.Guid planId, ClearKinds kinds)
        {
            if (PlanNetwork.IsServerSide)
            {
                // Peer 0 marks the local player, and Answer replies to it directly.
                Start(0, planId, kinds);
                return;
            }

            if (!PlanTransport.SendClear(planId, kinds))
            {
                RiversAndLakes.PlanMode.PlanUi.Toast("Not connected to a server.");
                return;
            }
            // This is shown only once the request was sent. The result arrives later through
            // HandleResult.
            RiversAndLakes.PlanMode.PlanUi.Toast("Removing " + Noun(kinds) + " in " + NameOf(planId) + "…");
        }

        /// <summary>
        /// The host said how the asking went.
        /// </summary>
        internal static void HandleResult(System.Guid planId, ClearKinds kinds, int removed, string refusal)
        {
            if (!string.IsNullOrEmpty(refusal))
            {
                RiversAndLakes.PlanMode.PlanUi.Toast("Can't remove " + Noun(kinds) + ": " + refusal);
                return;
            }
            // The singular noun is used only for exactly one object. Mixed kinds read "object".
            RiversAndLakes.PlanMode.PlanUi.Toast(removed == 0
                ? "No " + Noun(kinds) + " in " + NameOf(planId) + "."
                : string.Format("Removed {0} {1} in {2}.", removed, removed == 1 ? One(kinds) : Noun(kinds), NameOf(planId)));
        }

        internal static string Noun(ClearKinds kinds)
        {
            switch (kinds)
            {
                case ClearKinds.Stones: return "stones";
                case ClearKinds.Trees: return "trees and plants";
                case ClearKinds.Ore: return "ore deposits";
                case ClearKinds.Stones | ClearKinds.Trees: return "trees, plants and stones";
                // This covers All and any other mix, such as stones with ore.
                default: return "trees, stones and ore";
            }
        }

        private static string One(ClearKinds kinds)
        {
            switch (kinds)
            {
                case ClearKinds.Stones: return "stone";
                case ClearKinds.Trees: return "tree or plant";
                case ClearKinds.Ore: return "ore deposit";
                default: return "object";
            }
        }

        private static string NameOf(System.Guid planId)
        {
            PlanDocument document = PlanNetwork.Registry.Find(planId);
            return document != null ? RiversAndLakes.PlanMode.SelectedBody.NameOr(document.Name, document.Kind) : "this water";
        }

        /// <summary>
        /// A request against the plan's last compiled surface. While the plan is still being
        /// prepared the request is refused and the plan is asked for again; otherwise every
        /// zone of the plan's allocated bounds is queued for a scan.
        /// </summary>
        internal static void Start(long peer, System.Guid planId, ClearKinds kinds)
        {
            // Unknown bits are dropped. A request left with no kinds is refused below without
            // asking for the plan.
            kinds &= ClearKinds.All;
            if (!PlanAccess.IsPermitted(peer))
            {
                Answer(peer, planId, kinds, 0, "this server does not let you shape rivers and lakes");
                return;
            }
            // Each peer has at most one job in the queue. Generated jobs all share peer −1.
            foreach (Job pending in s_jobs)
            {
                if (pending.Peer == peer)
                {
                    Answer(peer, planId, kinds, 0, "the host is still clearing your last request; try again when it is done");
                    return;
                }
            }

            PlanSurfaces.Entry entry = PlanSurfaces.Instance.EntryOf(planId);
            RiversAndLakes.Core.SurfaceLattice lattice = PlanSurfaces.Instance.LatticeOf(planId);
            // Answering "no water" while the plan is still on its way would report success for
            // vegetation that never left the water.
            if (kinds != 0 && PlanSurfaces.Instance.IsPending(planId))
            {
                PlanSurfaces.Instance.WantPlan(planId);
                Answer(peer, planId, kinds, 0, "the host is still preparing this water; try again in a moment");
                return;
            }
            if (kinds == 0 || entry == null || lattice == null || ZDOMan.instance == null
                || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                Answer(peer, planId, kinds, 0, "this water has no applied surface");
                return;
            }

            // Every zone of the allocated bounds is listed, inclusive at both ends, row by row.
            RiversAndLakes.Core.ShoreZone min = RiversAndLakes.Core.ShoreZone.Of(entry.MinX, entry.MinZ);
            RiversAndLakes.Core.ShoreZone max = RiversAndLakes.Core.ShoreZone.Of(entry.MaxX, entry.MaxZ);
            var zones = new List<RiversAndLakes.Core.ShoreZone>();
            for (int z = min.Z; z <= max.Z; z++)
            {
                for (int x = min.X; x <= max.X; x++)
                {
                    zones.Add(new RiversAndLakes.Core.ShoreZone(x, z));
                }
            }

            // The job holds this lattice instance. Scan compares against it to notice a rebuild.
            s_jobs.Enqueue(new Job
            {
                Peer = peer,
                PlanId = planId,
                Kinds = kinds,
                Lattice = lattice,
                SurfacesVersion = PlanSurfaces.Instance.Version,
                Zones = zones,
                Skipped = new Skips(),
            });
        }

        /// <summary>
        /// Destroys queued objects, scans the next zone of the active job, and moves on when
        /// the water it was computed against has been rebuilt. The destroys go first, so a
        /// scan that discovers work cannot starve the work it discovered.
        /// </summary>
        internal static void Tick()
        {
            if (!PlanNetwork.IsServerSide || ZDOMan.instance == null)
            {
                return;
            }

            try
            {
                Destroy();
                Scan();
                StartGenerated();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] water clearing failed: " + error.Message);
                // A failure must not leave the queue stuck on the job that threw, or no clearing runs again
                // until the server restarts; the next request or edit will queue the plan cleanly.
                if (s_jobs.Count > 0)
                {
                    // The dequeued job is the head. Objects it already queued stay in the destroy
                    // queue and are still destroyed.
                    Job failed = s_jobs.Dequeue();
                    if (!failed.Generated)
                    {
                        Answer(failed.Peer, failed.PlanId, failed.Kinds, failed.Removed, "the host failed to scan the water");
                    }
                }
                else if (s_wanted.Count > 0)
                {
                    // A pass that throws before it started would sit at the head of the list
                    // and block every later one.
                    s_wanted.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Remembers generated water to clear: every chunk it reaches (no zone), or one zone
        /// more of it.
        /// </summary>
        internal static void ClearGenerated(System.Guid planId, RiversAndLakes.Core.ShoreZone? zone = null)
        {
            if (!PlanNetwork.IsServerSide)
            {
                return;
            }

            // There is at most one Wanted per plan. A later call only widens it.
            foreach (Wanted wanted in s_wanted)
            {
                if (wanted.PlanId != planId)
                {
                    continue;
                }
                if (!zone.HasValue)
                {
                    wanted.Zones = null;          // ask everything again from now
                }
                else if (wanted.Zones != null)
                {
                    wanted.Zones.Add(zone.Value); // and this chunk again, once more
                }
                return;
            }
            s_wanted.Add(new Wanted
            {
                PlanId = planId,
                Zones = zone.HasValue ? new HashSet<RiversAndLakes.Core.ShoreZone> { zone.Value } : null,
            });
        }

        /// <summary>
        /// The ground of a zone changed: every generated water whose reach covers the zone
        /// wants that zone cleared again. This is a reach test, not a scan.
        /// </summary>
        internal static void ZoneGenerated(RiversAndLakes.Core.ShoreZone zone)
        {
            if (!PlanNetwork.IsServerSide)
            {
                return;
            }

            var bodies = RiversAndLakes.WorldGen.WorldGenRunner.GeneratedPlans();
            if (bodies.Count == 0)
            {
                return;
            }

            // The reaches are read once per change of the generated set; a drawn plan does
            // not pay for them, and a carve no generated water covers pays a short list.
            if (s_reaches == null || !ReferenceEquals(s_reachesOf, bodies))
            {
                s_reaches = new List<GeneratedReach>();
                s_reachesOf = bodies;
                foreach (var document in PlanNetwork.Registry.Documents)
                {
                    if (!bodies.Contains(document.PlanId))
                    {
                        continue;
                    }
                    if (Reach(document, out RiversAndLakes.Core.ShoreZone min, out RiversAndLakes.Core.ShoreZone max))
                    {
                        s_reaches.Add(new GeneratedReach { PlanId = document.PlanId, Min = min, Max = max });
                    }
                }
            }
            foreach (GeneratedReach reach in s_reaches)
            {
                if (zone.X >= reach.Min.X && zone.X <= reach.Max.X && zone.Z >= reach.Min.Z && zone.Z <= reach.Max.Z)
                {
                    // Every generated water whose reach covers the zone wants it once more.
                    ClearGenerated(reach.PlanId, zone);
                }
            }
        }

        internal static void ForgetReaches()
        {
            s_reaches = null;
            s_reachesOf = null;
        }

        /// <summary>
        /// Every zone the body can reach: the bounds of its knots, grown by its widest width
        /// and the footprint reach.
        /// </summary>
        private static bool Reach(RiversAndLakes.Core.PlanDocument document, out RiversAndLakes.Core.ShoreZone min, out RiversAndLakes.Core.ShoreZone max)
        {
            min = max = default(RiversAndLakes.Core.ShoreZone);
            if (document == null || document.Knots.Count == 0)
            {
                return false;
            }
            // The slack starts at the drawn half width and grows to the widest knot width; a knot
            // with no width counts as 0. With a widest width of 10, the knots' bounds grow by 34 m
            // on every side.
            float slack = RiversAndLakes.Core.RiverShape.DrawnHalfWidth(document.HalfWidth);
            // These extremes are always overwritten, because there is at least one knot.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (RiversAndLakes.Core.PlanKnot knot in document.Knots)
            {
                minX = Math.Min(minX, knot.Pos.X);
                maxX = Math.Max(maxX, knot.Pos.X);
                minZ = Math.Min(minZ, knot.Pos.Z);
                maxZ = Math.Max(maxZ, knot.Pos.Z);
                slack = Math.Max(slack, knot.Width ?? 0);
            }
            float grow = slack + WaterClearing.FootprintReach;
            min = RiversAndLakes.Core.ShoreZone.Of(minX - grow, minZ - grow);
            max = RiversAndLakes.Core.ShoreZone.Of(maxX + grow, maxZ + grow);
            return true;
        }

        /// <summary>
        /// Turns the first wanted water into a scan job over its generated chunks. A water
        /// that is gone, reaches no generated chunk, or was not derived in time is dropped;
        /// one whose lattice is still being built waits at the head of the list.
        /// </summary>
        private static void StartGenerated()
        {
            if (s_jobs.Count > 0 || s_wanted.Count == 0)
            {
                return;
            }

            // Only the head of the list is handled, at most one per frame, and only while no job
            // is queued.
            Wanted wanted = s_wanted[0];
            RiversAndLakes.Core.PlanDocument document = PlanNetwork.Registry.Find(wanted.PlanId);
            if (document == null || !Reach(document, out RiversAndLakes.Core.ShoreZone min, out RiversAndLakes.Core.ShoreZone max))
            {
                s_wanted.RemoveAt(0);
                return;
            }

            // No chunk the body reaches is generated yet: there is nothing to clear.
            if (!Zones(wanted, min, max, null))
            {
                s_wanted.RemoveAt(0);
                return;
            }

            RiversAndLakes.Core.SurfaceLattice lattice = PlanSurfaces.Instance.LatticeOf(wanted.PlanId);
            // Derived without a lattice: there is no water to clear, and waiting would only
            // hold up every later body.
            if (lattice == null && PlanSurfaces.Instance.IsDerived(wanted.PlanId))
            {
                s_wanted.RemoveAt(0);
                return;
            }
            // No lattice yet: ask for the plan, and try again until it has been built.
            if (lattice == null)
            {
                // Real time is used, so the 120 s wait also runs while the game is paused.
                float now = Time.realtimeSinceStartup;
                // GiveUp is armed on the first wait, not at enqueue.
                if (float.IsNaN(wanted.GiveUp))
                {
                    wanted.GiveUp = now + WantedSeconds;
                }
                if (now >= wanted.GiveUp)
                {
                    Plugin.Log.LogWarning(string.Format("[RiversAndLakes] stones and plants in generated water: plan {0:N} was not derived within ", wanted.PlanId)
                        + string.Format("{0:0} s; its water stays as it is (riversandlakes_worldgen clearstones tries again)", WantedSeconds));
                    s_wanted.RemoveAt(0);
                    return;
                }
                PlanSurfaces.Instance.WantPlan(wanted.PlanId);
                return;
            }

            var generatedZones = new List<RiversAndLakes.Core.ShoreZone>();
            Zones(wanted, min, max, generatedZones);
            // The Wanted is removed before the job is queued. A later ClearGenerated for this plan
            // therefore starts a fresh Wanted instead of widening a consumed one.
            s_wanted.RemoveAt(0);
            s_jobs.Enqueue(new Job
            {
                Peer = GeneratedPeer,
                PlanId = wanted.PlanId,
                Kinds = GeneratedKinds,
                Lattice = lattice,
                SurfacesVersion = PlanSurfaces.Instance.Version,
                Zones = generatedZones,
                Skipped = new Skips(),
                Generated = true,
            });
        }

        /// <summary>
        /// The generated chunks the body reaches (and still wants, when narrowed), in row
        /// order; with no list only whether there is any.
        /// </summary>
        private static bool Zones(Wanted wanted, RiversAndLakes.Core.ShoreZone min, RiversAndLakes.Core.ShoreZone max,
            List<RiversAndLakes.Core.ShoreZone> into)
        {
            // This becomes true once any zone is added.
            bool any = false;
            for (int z = min.Z; z <= max.Z; z++)
            {
                for (int x = min.X; x <= max.X; x++)
                {
                    var zone = new RiversAndLakes.Core.ShoreZone(x, z);
                    if (wanted.Zones != null && !wanted.Zones.Contains(zone))
                    {
                        continue;
                    }
                    // Chunks not generated yet are left out. Once generated, ZoneGenerated may
                    // want them again.
                    if (!ZoneSystem.instance.IsZoneGenerated(new Vector2s(x, z)))
                    {
                        continue;
                    }
                    if (into == null)
                    {
                        return true;             // a generated chunk the body reaches
                    }
                    into.Add(zone);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Whether a stone's footprint reaches into the plan's water; a stone that settled
        /// downwards is read once more where it stood before.
        /// </summary>
        private static bool FootprintReaches(Job job, ZDO zdo, float settle)
        {
            List<RiversAndLakes.Core.FootprintBox> boxes = Scratch.Boxes;
            if (!ShoreTerrain.RockBoxes(zdo, boxes))
            {
                return false;
            }

            // The cached delegate cannot capture the job, so it reads these statics. The finally
            // block clears the lattice again, so a call outside FootprintReaches always answers
            // false.
            s_footprintLattice = job.Lattice;
            s_footprintPlan = job.PlanId;
            try
            {
                s_footprintShift = 0f;
                if (RiversAndLakes.Core.NatureFootprint.Reaches(boxes, FootprintSpacing, s_footprintWet))
                {
                    return true;
                }
                // Written as a negation so a NaN settle also returns false. The second read
                // happens only when the ground sank by more than 2 cm.
                if (!(settle < -0.02f))
                {
                    return false;
                }
                s_footprintShift = settle;
                return RiversAndLakes.Core.NatureFootprint.Reaches(boxes, FootprintSpacing, s_footprintWet);
            }
            finally
            {
                s_footprintLattice = null;
                s_footprintShift = 0f;
                boxes.Clear();
            }
        }

        /// <summary>
        /// Reports whether one footprint column of height bottom..top at (x, z) lies in the job's
        /// water. It is wet when its bottom is more than 0.25 m below this plan's surface and its
        /// top is above the bed, or above 40 m under the surface where no bed is known. No bed
        /// slack applies here, unlike InWater.
        /// </summary>
        private static bool FootprintWet(float x, float z, float bottom, float top)
        {
            RiversAndLakes.Core.SurfaceLattice lattice = s_footprintLattice;
            List<RiversAndLakes.Core.SurfaceHit> layers = Scratch.Layers;
            // Scratch.Layers is refilled by every lattice read, so nothing may keep it across
            // calls.
            if (lattice == null || lattice.Layers(x, z, layers) == 0)
            {
                return false;
            }

            // A negative shift lowers the whole column by the amount the carved ground sank. For
            // example, a settle of −2.5 reads the box 2.5 m lower.
            bottom += s_footprintShift;
            top += s_footprintShift;
            RiversAndLakes.Core.ILayerBeds beds = BodyFlows.Beds;
            foreach (RiversAndLakes.Core.SurfaceHit hit in layers)
            {
                if (lattice.Plans[hit.Plan].PlanId != s_footprintPlan)
                {
                    continue;
                }
                float floor = beds != null && beds.TryGetBed(x, z, hit.Height, out float bed) ? bed : hit.Height - UnknownBedReach;
                if (bottom < hit.Height - FootprintSubmerge && top > floor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans zones of the job at the head of the queue within the frame budget. A job
        /// that is done, or whose water was rebuilt, is answered and dropped; a generated
        /// job's unscanned zones are wanted again.
        /// </summary>
        private static void Scan()
        {
            long started = Stopwatch.GetTimestamp();
            while (s_jobs.Count > 0)
            {
                Job job = s_jobs.Peek();
                // A rebuilt plan yields a new lattice instance, so a reference mismatch ends the
                // job with the zones scanned so far.
                if (job.Next < job.Zones.Count && ReferenceEquals(PlanSurfaces.Instance.LatticeOf(job.PlanId), job.Lattice))
                {
                    PlanSurfaces.Instance.WantPlan(job.PlanId);
                    // The zone is not ready yet. Next stays put and the whole scan stops, so the
                    // head job retries this zone next frame and every later job waits behind it.
                    if (!ScanZone(job, job.Zones[job.Next]))
                    {
                        return;
                    }
                    job.Next++;
                    // The budget is checked only after a zone, so at least one zone is scanned per
                    // frame and a single large zone may exceed 2 ms.
                    if ((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency >= FrameBudgetMs)
                    {
                        return;
                    }
                    continue;
                }

                s_jobs.Dequeue();
                if (!job.Generated)
                {
                    Answer(job.Peer, job.PlanId, job.Kinds, job.Removed, null);
                    Log(job);
                }
                else
                {
                    if (job.Removed > 0)
                    {
                        Log(job);
                    }
                    // This does nothing for a finished job. For a stopped one, each unscanned zone
                    // is wanted again for the plan.
                    for (int i = job.Next; i < job.Zones.Count; i++)
                    {
                        ClearGenerated(job.PlanId, job.Zones[i]);
                    }
                }
            }
        }

        private static void Log(Job job)
        {
            Skips skipped = job.Skipped;
            bool stopped = job.Next < job.Zones.Count;
            var text = new StringBuilder();
            text.Append(string.Format("[RiversAndLakes] removed {0} {1} from the water of plan {2:N} ", job.Removed, Noun(job.Kinds), job.PlanId)
                + (job.Generated
                    ? string.Format("(generated water; {0} by the carved ground under them)", job.ByGround)
                    : string.Format("(asked by peer {0})", job.Peer)));
            if (stopped)
            {
                text.Append(string.Format("; stopped after {0} of {1} zone(s): the water was rebuilt meanwhile", job.Next, job.Zones.Count));
            }
            if (skipped.Total > 0)
            {
                text.Append(string.Format("; left {0} in its bounds: {1} on dry ground ({2} on islets), {3} in other water, ",
                        skipped.Total, skipped.Dry, skipped.Islet, skipped.OtherWater)
                    + string.Format("{0} over the surface, {1} under the bed, {2} in a placed location",
                        skipped.OverSurface, skipped.UnderBed, skipped.InLocation));
                foreach (string sample in skipped.Samples)
                {
                    text.Append("\n    ").Append(sample);
                }
            }
            Plugin.Log.LogInfo(text.ToString());
        }

        /// <summary>
        /// Queues for destruction every object of the job's kinds in the zone that stands in
        /// the plan's water. False when a generated job's carved ground is not ready yet, so
        /// the zone is tried again next frame.
        /// </summary>
        private static bool ScanZone(Job job, RiversAndLakes.Core.ShoreZone zone)
        {
            // A chunk that is not generated counts as scanned and holds nothing to clear.
            if (!ZoneSystem.instance.IsZoneGenerated(new Vector2s(zone.X, zone.Z)))
            {
                return true;
            }

            float[] raw = null;
            float[] delta = null;
            ulong[] splits = null;
            if (job.Generated)
            {
                // A generated job needs the carved ground. Returning false makes Scan retry this
                // zone next frame.
                if (!ShoreTerrain.TryClearingGround(zone, out ShoreTerrain.ZoneGround ground))
                {
                    return false;
                }
                raw = ground.Raw;
                delta = ground.Delta;
                splits = ground.Splits;
            }

            List<ZDO> objects = Scratch.Objects;
            objects.Clear();
            Scratch.Sectors.Clear();
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, Scratch.Sectors);
            List<Vector4> locations = null;
            foreach (ZDO zdo in objects)
            {
                ClearKinds kind = ShoreTerrain.ClearKindOf(zdo);
                if ((kind & job.Kinds) == 0)
                {
                    continue;
                }
                Vector3 position = zdo.GetPosition();
                // Only objects whose position falls in this zone are judged, so each object is
                // weighed by exactly one zone of the job.
                if (!RiversAndLakes.Core.ShoreZone.Of(position.x, position.z).Equals(zone))
                {
                    continue;
                }

                // Trees count down to 1 m under the bed. Stones and ore count down to 12 m under
                // it.
                float slack = kind == ClearKinds.Trees ? BedSlack : 12f;
                Miss miss = InWater(job.Lattice, job.PlanId, position, slack, out float surface, out float floor);
                bool byGround = false;
                float settle = 0f;
                // The carved-ground test runs only for generated jobs, since only they load raw
                // ground. The settle stays 0 unless the object stands on either ground.
                if (miss != Miss.None && raw != null)
                {
                    byGround = OnGroundInWater(job, zone, position, raw, delta, splits, out settle);
                }
                // An object is skipped only when all three tests fail: the lattice, the carved
                // ground, and, for a generated job's stones, the footprint.
                if (miss != Miss.None && !byGround
                    && (!job.Generated || kind != ClearKinds.Stones || !FootprintReaches(job, zdo, settle)))
                {
                    Skip(job, zdo, position, miss, surface, floor);
                    continue;
                }

                // Locations are read at most once per zone, and only when some object is about to
                // be removed.
                if (locations == null)
                {
                    locations = new List<Vector4>(ShoreTerrain.NearLocations(zone));
                }
                // Vegetation inside a placed location is still removed. Anything else there is
                // left.
                if (ShoreTerrain.InsideLocation(locations, position) && !ShoreTerrain.IsVegetation(zdo.GetPrefab()))
                {
                    job.Skipped.InLocation++;
                    Sample(job, zdo, position, string.Format("in a placed location's area, {0:0.00} m under the surface", surface - position.y));
                }
                else if (Scratch.Queued.Add(zdo.m_uid))
                {
                    Scratch.Destroys.Enqueue(zdo.m_uid);
                    job.Removed++;
                    if (byGround)
                    {
                        job.ByGround++;
                    }
                }
            }
            objects.Clear();
            return true;
        }

        /// <summary>
        /// Whether the object stands on the ground — as it was, or as it was carved — and that
        /// carved ground lies in the plan's water. Settle is how far the ground moved under it.
        /// </summary>
        private static bool OnGroundInWater(Job job, RiversAndLakes.Core.ShoreZone zone, Vector3 p, float[] raw, float[] delta, ulong[] splits, out float settle)
        {
            settle = 0f;
            // The ground is read twice, once as it was (no delta or splits) and once as carved.
            // Standing on either one counts.
            float before = RiversAndLakes.Core.ShoreTiles.GroundHeight(zone, p.x, p.z, raw, (float[])null, (ulong[])null);
            float carved = RiversAndLakes.Core.ShoreTiles.GroundHeight(zone, p.x, p.z, raw, delta, splits);
            if (!RiversAndLakes.Core.ShoreTiles.StandsOnGround(p.y, before) && !RiversAndLakes.Core.ShoreTiles.StandsOnGround(p.y, carved))
            {
                return false;
            }
            // This is carved minus before. For example, a ground of 30.0 carved to 27.5 gives a
            // settle of −2.5.
            settle = carved - before;
            return InWater(job.Lattice, job.PlanId, new Vector3(p.x, carved, p.z), BedSlack, out _, out _) == Miss.None;
        }

        /// <summary>
        /// Whether the point lies in the plan's water: below its surface and no further than
        /// slack under its bed. Otherwise why not.
        /// </summary>
        private static Miss InWater(RiversAndLakes.Core.SurfaceLattice lattice, System.Guid planId, Vector3 p, float slack, out float surface, out float floor)
        {
            surface = float.NaN;
            floor = float.NaN;
            List<RiversAndLakes.Core.SurfaceHit> layers = Scratch.Layers;
            if (lattice.Layers(p.x, p.z, layers) == 0)
            {
                return Miss.Dry;
            }

            RiversAndLakes.Core.ILayerBeds beds = BodyFlows.Beds;
            // The lattice has water here, so if no layer belongs to this plan the answer stays
            // OtherWater. Any matching layer that holds the point returns None. Otherwise the last
            // matching layer's miss wins.
            Miss miss = Miss.OtherWater;
            foreach (RiversAndLakes.Core.SurfaceHit hit in layers)
            {
                if (lattice.Plans[hit.Plan].PlanId != planId)
                {
                    continue;
                }
                surface = hit.Height;
                // For example, a surface of 30 and a bed of 26 with the tree slack of 1 put a tree
                // in the water for 25 ≤ y < 30. Without a bed, the floor is 30 − 40 = −10.
                floor = beds != null && beds.TryGetBed(p.x, p.z, hit.Height, out float bed) ? bed - slack : hit.Height - UnknownBedReach;
                if (p.y >= hit.Height)
                {
                    miss = Miss.OverSurface;
                }
                else if (p.y >= floor)
                {
                    return Miss.None;
                }
                else
                {
                    miss = Miss.UnderBed;
                }
            }
            return miss;
        }

        private static void Skip(Job job, ZDO zdo, Vector3 p, Miss miss, float surface, float floor)
        {
            Skips skipped = job.Skipped;
            switch (miss)
            {
                case Miss.Dry:
                {
                    skipped.Dry++;
                    // Eight points 3 m off, 45° apart, are probed. Water on 6 or more of them
                    // marks the object as an islet.
                    float level = NearWater(job.Lattice, job.PlanId, p, out int sides);
                    if (sides >= IsletSides)
                    {
                        skipped.Islet++;
                        Sample(job, zdo, p, string.Format("no water over it, the body's water on {0}/8 sides {1:0} m off at ", sides, NearWaterReach)
                            + string.Format("{0:0.00} ({1:+0.00;-0.00} m to its foot): an islet", level, p.y - level));
                    }
                    return;
                }
                case Miss.OtherWater:
                    skipped.OtherWater++;
                    Sample(job, zdo, p, "only another plan's water over it");
                    return;
                case Miss.OverSurface:
                    skipped.OverSurface++;
                    Sample(job, zdo, p, string.Format("{0:0.00} m over the surface {1:0.00}", p.y - surface, surface));
                    return;
                default:
                    skipped.UnderBed++;
                    Sample(job, zdo, p, string.Format("{0:0.00} m under the bed's floor {1:0.00} (surface {2:0.00})", floor - p.y, floor, surface));
                    return;
            }
        }

        /// <summary>
        /// On how many of eight sides around the point the plan's water lies, and the
        /// highest level of it there.
        /// </summary>
        private static float NearWater(RiversAndLakes.Core.SurfaceLattice lattice, System.Guid planId, Vector3 p, out int sides)
        {
            float level = float.NaN;
            sides = 0;
            List<RiversAndLakes.Core.SurfaceHit> layers = Scratch.Layers;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * (Mathf.PI / 4f);
                lattice.Layers(p.x + NearWaterReach * Mathf.Cos(angle), p.z + NearWaterReach * Mathf.Sin(angle), layers);
                bool wet = false;
                foreach (RiversAndLakes.Core.SurfaceHit hit in layers)
                {
                    if (lattice.Plans[hit.Plan].PlanId == planId)
                    {
                        wet = true;
                        // The highest level of this plan's water among the wet sides is kept. It
                        // stays NaN when no side is wet.
                        level = float.IsNaN(level) ? hit.Height : Mathf.Max(level, hit.Height);
                    }
                }
                if (wet)
                {
                    sides++;
                }
            }
            return level;
        }

        private static void Sample(Job job, ZDO zdo, Vector3 p, string why)
        {
            List<string> samples = job.Skipped.Samples;
            // Each job keeps at most 8 samples for the log.
            if (samples.Count >= MaxSkipSamples)
            {
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            samples.Add(string.Format("{0} at ({1:0.0}, {2:0.00}, {3:0.0}): {4}",
                prefab != null ? prefab.name : zdo.GetPrefab().ToString(), p.x, p.y, p.z, why));
        }

        private const int MaxDestroysPerFrame = 64;

        private static void Destroy()
        {
            Queue<ZDOID> queue = Scratch.Destroys;
            ZDOMan zdoMan = ZDOMan.instance;
            // At most 64 destructions happen per frame. The rest wait for later frames.
            for (int done = 0; done < MaxDestroysPerFrame && queue.Count > 0; done++)
            {
                ZDOID uid = queue.Dequeue();
                // The object leaves Queued as soon as it is taken off the queue, so a later scan
                // can queue it again.
                Scratch.Queued.Remove(uid);

                ZDO zdo = zdoMan.GetZDO(uid);
                if (zdo == null)
                {
                    // Already gone.
                    continue;
                }
                // Take the ownership before destroying it.
                if (!zdo.IsOwner())
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                zdoMan.DestroyZDO(zdo);
            }
        }

        private static void Answer(long peer, System.Guid planId, ClearKinds kinds, int removed, string refusal)
        {
            // The local player's own request (peer 0, or this session) is answered here.
            if (peer == 0 || peer == ZNet.GetUID())
            {
                HandleResult(planId, kinds, removed, refusal);
                return;
            }
            PlanTransport.SendClearResult(peer, planId, kinds, removed, refusal);
        }

        /// <summary>
        /// This drops every job, every wanted water and every pending destruction. Queued objects
        /// that have not been destroyed yet stay in the world.
        /// </summary>
        internal static void Reset()
        {
            s_jobs.Clear();
            s_wanted.Clear();
            Scratch.Destroys.Clear();
            Scratch.Queued.Clear();
            ShoreTerrain.ResetClearingGrounds();
        }
    }
}
