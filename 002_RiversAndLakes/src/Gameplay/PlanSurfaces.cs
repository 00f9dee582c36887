using System;
using System.Collections.Generic;
using System.Threading;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Rendering;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// Every plan's water surface. Built on a worker thread from the
    /// committed registry, then published on the main thread.
    ///
    /// Surfaces are derived in connected components, and only the components
    /// something asks for - a player, a peer or a wanted zone or plan.
    internal sealed partial class PlanSurfaces
    {
        /// <summary>The keep margin handed to the derivation wants.</summary>
        internal const float KeepMargin = 500f;

        /// <summary>Each peer's radius while this world is served to others.</summary>
        internal const float PeerRadius = 1100f;

        /// <summary>The radius around each focus derived ahead of the rest.</summary>
        internal const float UrgentRadius = 300f;

        /// <summary>How long a wanted zone or plan keeps being asked for after
        /// its last ask.</summary>
        private const float WantSeconds = 5f;

        /// <summary>The cadence at which the wants are collected again.</summary>
        private const float WantsSeconds = 0.5f;

        /// <summary>
        /// The one instance. The main thread calls its public members; Compute and the methods it
        /// calls (BeforeOf, BuildCourses) run on the worker thread.
        /// </summary>
        internal static readonly PlanSurfaces Instance = new PlanSurfaces();

        private PlanSurfaces()
        {
        }

        /// <summary>One plan's footprint, and its derived surface once it has one.</summary>
        internal sealed class Entry
        {
            public Guid PlanId;
            public PlanKind Kind;
            public bool Closed;
            public PlanDocument Document;
            /// <summary>This plan's derived surface, while it has one.</summary>
            public PlanVolumes.Derivation Derivation;
            public float LakeFetch;
            public List<Float3> Samples;
            public List<float> HalfWidths;
            /// <summary>The segment each sample falls in, aligned 1:1 with the samples.</summary>
            public int[] Segments;
            public float[] ProfileLevels;
            public FlowSource Flow;
            public List<Float2> Polygon;
            public float MinX;
            public float MaxX;
            public float MinZ;
            public float MaxZ;
            public List<float> Levels;
            public float FootprintArea;
            public int Built;

            public Liquid Liquid
            {
                get { return Document == null ? Liquid.Water : Document.Liquid.Canonical(); }
            }
            public bool ContainsX(float x) { return x >= MinX && x <= MaxX; }
            public bool ContainsZ(float z) { return z >= MinZ && z <= MaxZ; }
            /// <summary>The same footprint answering from a changed document.</summary>
            public Entry With(PlanDocument document)
            {
                // A shallow copy: samples, half-widths, segments, profile levels and polygon stay
                // shared with the original, so neither copy may change them in place.
                var copy = (Entry)MemberwiseClone();
                copy.Document = document;
                // Levels follow the new document while the geometry stays the old one's; both
                // callers take this path only after SameContent holds.
                copy.Levels = document.Levels;
                return copy;
            }

            public Entry WithDerivation(PlanVolumes.Derivation derivation)
            {
                Entry copy = (Entry)MemberwiseClone();
                copy.Derivation = derivation;
                // A lake keeps the rim flow made with its footprint; a river's flow is left null
                // here and is set by ComputeFlow from the derivation's levels.
                copy.Flow = Kind == PlanKind.Lake ? Flow : null;
                return copy;
            }
        }

        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<Guid, Entry> byPlan = new Dictionary<Guid, Entry>();
        private List<Entry> footprints = new List<Entry>();
        private Dictionary<Guid, Entry> footprintOf = new Dictionary<Guid, Entry>();
        private readonly List<SurfaceLattice> lattices = new List<SurfaceLattice>();

        /// <summary>Every surface lattice of the published world.</summary>
        public IReadOnlyList<SurfaceLattice> Lattices { get { return lattices; } }

        /// <summary>The ray pick over the lattices, rebuilt whenever a new
        /// world has been published.</summary>
        private PlanRayPick rayPick;
        private int rayPickVersion = -1;
        public PlanRayPick RayPick
        {
            get
            {
                // Rebuilt on the first read after a publication bumps Version; the initial -1
                // makes the first read always build.
                if (rayPick == null || rayPickVersion != Version)
                {
                    rayPick = new PlanRayPick(lattices);
                    rayPickVersion = Version;
                }
                return rayPick;
            }
        }

        private readonly PlanVolumes.DerivationCache derivationCache = new PlanVolumes.DerivationCache();
        private readonly LiquidContacts.Cache contactCache = new LiquidContacts.Cache();

        private Dictionary<Guid, Entry> builtEntries = new Dictionary<Guid, Entry>();
        private Dictionary<Guid, Entry> builtFootprints = new Dictionary<Guid, Entry>();
        private HashSet<SurfaceLattice> reported = new HashSet<SurfaceLattice>();

        /// <summary>The documents the published world was built from.</summary>
        public IReadOnlyList<PlanDocument> Documents { get; private set; } = Array.Empty<PlanDocument>();
        /// <summary>The components of the published world.</summary>
        public DerivationScope Scope { get; private set; } = DerivationScope.Empty;
        public IReadOnlyDictionary<ulong, RiversAndLakes.Core.RiverDrift> Courses { get; private set; } =
            new Dictionary<ulong, RiversAndLakes.Core.RiverDrift>();
        public IReadOnlyList<LiquidContact> Contacts { get; private set; } = Array.Empty<LiquidContact>();
        private HashSet<ulong> derivedKeys = new HashSet<ulong>();
        private List<(int Stamp, List<ReachBox> Areas)> heldAreas = new List<(int Stamp, List<ReachBox> Areas)>();
        /// <summary>The published world is the one last requested.</summary>
        internal bool Current { get { return published == requested; } }

        /// <summary>Counted once per publication.</summary>
        public int Version { get; private set; }

        /// <summary>Counted once per publication of a registry change, not of a
        /// scoped pass.</summary>
        public int RegistryVersion { get; private set; }

        public int LastDerived { get; private set; }
        public int LastReused { get; private set; }
        public int LastSkipped { get; private set; }
        public double LastRebuildMs { get; private set; }

        public IReadOnlyList<Entry> Entries { get { return entries; } }
        /// <summary>Every plan with a footprint.</summary>
        public IReadOnlyList<Entry> Footprints { get { return footprints; } }
        public Entry EntryOf(Guid planId)
        {
            Entry entry;
            return byPlan.TryGetValue(planId, out entry) ? entry : null;
        }
        public Entry FootprintOf(Guid planId)
        {
            Entry entry;
            return footprintOf.TryGetValue(planId, out entry) ? entry : null;
        }
        public Liquid LiquidOf(Guid planId)
        {
            Entry owner = EntryOf(planId) ?? FootprintOf(planId);
            return owner == null ? Liquid.Water : owner.Liquid;
        }

        /// <summary>The relevance radius around the local player.</summary>
        internal static float LocalRadius
        {
            get
            {
                float radius = BodyFlows.DropRadius;
                float left, down, right, up;
                if (Rendering.DistantWater.TryGetCoverage(out left, out down, out right, out up))
                {
                    // half the larger covered width, stretched by the diagonal, plus the urgent ring
                    float reach = 0.5f * Math.Max(right - left, up - down);
                    // For a coverage 1000 wide and 800 high, reach is 500, and the radius is the
                    // larger of DropRadius and 500 × 1.4143 + 300 = 1007.15.
                    radius = Math.Max(radius, reach * 1.4143f + UrgentRadius);
                }
                return radius;
            }
        }

        internal static float OceanLevel
        {
            // Without a ZoneSystem the level falls back to 30.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>Hands the committed registry to the worker. An empty registry
        /// is published at once and returned in <paramref name="now"/>.</summary>
        internal bool Request(PlanNetwork.RegistryChange change, out Derived now)
        {
            now = null;
            // the generated zones are live state on the main thread, so they are
            // snapshotted here rather than read on the worker
            var job = new Job
            {
                Stamp = PlanNetwork.Version, Change = change,
                Documents = new List<PlanDocument>(PlanNetwork.Registry.Documents),
                Ocean = OceanLevel, Hill = ShoreTerrain.Hill
            };
            // Set before the job runs, so Current stays false until a result with this stamp is
            // published.
            requested = job.Stamp;
            var zNet = ZNet.instance;
            // Generated zones are gathered only for an incremental change on a server; Compute
            // uses them to find the commit areas.
            if (change == PlanNetwork.RegistryChange.Commit && zNet != null &&
                zNet.IsServer() && ZoneSystem.instance != null)
            {
                job.Generated = new HashSet<ShoreZone>();
                foreach (var zone in ZoneSystem.instance.m_generatedZones) job.Generated.Add(new ShoreZone(zone.x, zone.y));
            }
            if (job.Documents.Count > 0)
            {
                // Refreshes latestWants first, so the pass selects from wants no older than this
                // request.
                CollectWants();
                (worker ?? (worker = new Worker(Compute, next: () => Interlocked.Increment(ref sequence)))).Submit(job);
                return false;
            }
            // an empty registry: nothing is left to derive, the worker forgets
            // what it held and the wants start over
            worker?.DropQueued();
            // The worker clears its own caches when it next sees this flag, since only its thread
            // touches them.
            forget = true;
            heldZones.Clear();
            wantedPlans.Clear();
            // With the mark back at zero, the areas of every later commit stay held until released
            // again.
            Volatile.Write(ref releasedCommitStamp, 0);
            now = new Derived
            {
                Stamp = job.Stamp, Sequence = Interlocked.Increment(ref sequence), Change = job.Change,
                Documents = job.Documents, Contacts = new List<LiquidContact>()
            };
            // There are no documents to look up lattices for, so this result is built and
            // published here without the worker.
            now.World = ShoreTerrain.BuildCommitted(
                job.Documents, plans => null, job.Ocean, job.Hill, now.Contacts, null, null, out now.WorldError);
            Publish(now);
            return true;
        }

        /// <summary>Publishes the newest result the worker has finished, if any
        /// is newer than what stands.</summary>
        internal bool TryLand(out Derived landed)
        {
            landed = null;
            Derived derived;
            // At most one result is published per call; any newer ones wait in the queue for the
            // next call.
            while (worker != null && worker.TryTake(out derived))
            {
                // a result older than the published one is dropped
                if (derived.Sequence - publishedSequence <= 0 || derived.Stamp - published < 0) continue;
                Publish(derived);
                landed = derived;
                return true;
            }
            return false;
        }

        internal void Shutdown()
        {
            worker?.Dispose();
            worker = null;
        }

        /// <summary>Asks for a zone's or a plan's derivation for a while past
        /// the last ask.</summary>
        internal void WantZone(ShoreZone zone)
        {
            // Only a zone not held yet marks the wants dirty; a repeat ask just pushes its window
            // WantSeconds past now.
            if (!heldZones.ContainsKey(zone)) wantsDirty = true;
            heldZones[zone] = Time.unscaledTime + WantSeconds;
        }
        internal void WantPlan(Guid planId)
        {
            // Same rule as for zones: only a newly wanted plan marks the wants dirty.
            if (!wantedPlans.ContainsKey(planId)) wantsDirty = true;
            wantedPlans[planId] = Time.unscaledTime + WantSeconds;
        }

        /// <summary>The main thread releasing the commit areas at and behind a
        /// stamp.</summary>
        internal void ReleaseCommitAreas(int stamp) { Volatile.Write(ref releasedCommitStamp, stamp); }
        /// <summary>
        /// Written on the main thread and read on the worker, hence Volatile on both sides.
        /// </summary>
        private int releasedCommitStamp;

        internal int PublishedStamp { get { return published; } }
        /// <summary>Collects the wants on a fixed cadence, or at once when they
        /// changed, and asks the worker for a scoped pass when the components
        /// they select differ from the derived ones and from the last ask.</summary>
        internal void TickWants()
        {
            // Until a publication with documents stands there is no scope to narrow, so no scoped
            // pass is asked.
            if (worker == null || Documents.Count == 0) return;
            float now = Time.unscaledTime;
            if (!wantsDirty && now < nextWants) return;
            nextWants = now + WantsSeconds;
            wantsDirty = false;
            RiversAndLakes.Core.DerivationWants wants = CollectWants();
            // A copy, because the worker may be reading the very instance CollectWants just stored
            // in latestWants.
            RiversAndLakes.Core.DerivationWants copy = new RiversAndLakes.Core.DerivationWants { KeepMargin = wants.KeepMargin };
            copy.Foci.AddRange(wants.Foci);
            copy.Areas.AddRange(wants.Areas);
            copy.Plans.AddRange(wants.Plans);
            // commit areas not yet released are still asked for
            int released = Volatile.Read(ref releasedCommitStamp);
            foreach ((int Stamp, List<ReachBox> Areas) held in heldAreas)
                if (held.Stamp > released) copy.Areas.AddRange(held.Areas);
            RiversAndLakes.Core.DerivationScope scope = Scope;
            var selected = scope.Select(copy, wasDerived: derivedKeys.Contains);
            var asked = new List<ulong>(selected.Count);
            foreach (int i in selected) asked.Add(scope.Components[i].Key);
            // Sorted so it can be compared element by element with the equally sorted lastAsked.
            asked.Sort();
            // nothing new to ask: the selection is what is derived or what was last asked
            if (SameKeys(asked, derivedKeys) || (lastAsked != null && SameKeys(asked, lastAsked))) return;
            // Publish clears this, so after each publication the same selection may be asked once
            // more.
            lastAsked = asked;
            worker.RequestScope();
        }
        private List<ulong> lastAsked;
        private float nextWants;
        private bool wantsDirty;
        private volatile RiversAndLakes.Core.DerivationWants latestWants = new RiversAndLakes.Core.DerivationWants();
        private readonly Dictionary<ShoreZone, float> heldZones = new Dictionary<ShoreZone, float>();
        private readonly Dictionary<Guid, float> wantedPlans = new Dictionary<Guid, float>();
        private readonly List<ShoreZone> expired = new List<ShoreZone>();

        private static bool SameKeys(List<ulong> keys, HashSet<ulong> set)
        {
            if (keys.Count != set.Count) return false;
            foreach (ulong key in keys) if (!set.Contains(key)) return false;
            return true;
        }

        private static bool SameKeys(List<ulong> a, List<ulong> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private RiversAndLakes.Core.DerivationWants CollectWants()
        {
            float now = Time.unscaledTime;
            var wants = new RiversAndLakes.Core.DerivationWants { KeepMargin = KeepMargin };
            var zNet = ZNet.instance;
            bool server = zNet != null && zNet.IsServer();
            // a dedicated server has no local view of its own
            if (zNet == null || !zNet.IsDedicated())
            {
                float radius = LocalRadius;
                Vector3 focus = PlanVolumeManager.BakeFocus();
                wants.Foci.Add(new RiversAndLakes.Core.DerivationWants.Focus(focus.x, focus.z, radius));
                // the reference position gets its own focus when it is away from the bake focus
                if (zNet != null)
                {
                    Vector3 reference = zNet.GetReferencePosition();
                    // Manhattan distance in x and z: a reference 40 away in x and 30 in z (70 in
                    // all) gets its own focus.
                    if (Math.Abs(reference.x - focus.x) + Math.Abs(reference.z - focus.z) > 64f)
                        wants.Foci.Add(new RiversAndLakes.Core.DerivationWants.Focus(reference.x, reference.z, radius));
                }
            }
            if (server)
                foreach (ZNetPeer peer in zNet.GetPeers())
                    if (peer != null) wants.Foci.Add(new RiversAndLakes.Core.DerivationWants.Focus(
                        peer.m_refPos.x, peer.m_refPos.z, PeerRadius));
            // the zones in simulation reach, here and at each peer
            var zones = new HashSet<ShoreZone>();
            if (zNet != null)
            {
                // The simulation distance in zones, at least 1, plus one ring. A distance of 2
                // gives radius 3, a 7 by 7 block of 49 zones around each position.
                int sim = Math.Max(1, zNet.GetSyncedSimulationDistance().NearSimulationDistance) + 1;
                if (!zNet.IsDedicated()) AddArea(zones, zNet.GetReferencePosition(), sim);
                if (server)
                    foreach (ZNetPeer peer in zNet.GetPeers()) if (peer != null)
                        AddArea(zones, peer.m_refPos, sim);
            }
            // every zone with a loaded, non-distant heightmap
            if (Heightmap.s_heightmaps != null)
                foreach (Heightmap map in Heightmap.s_heightmaps)
                    if (map != null && !map.IsDistantLod)
                    { var at = map.transform.position; zones.Add(ShoreZone.Of(at.x, at.z)); }
            // wanted zones stay in until their window runs out
            expired.Clear();
            foreach (var held in heldZones)
            {
                if (held.Value < now) { expired.Add(held.Key); continue; }
                zones.Add(held.Key);
            }
            foreach (ShoreZone zone in expired) heldZones.Remove(zone);
            var ordered = new List<ShoreZone>(zones);
            // A fixed zone order keeps the areas in the same order from one collection to the
            // next.
            ordered.Sort(ShoreWorld.CompareZones);
            foreach (ShoreZone zone in ordered) wants.Areas.Add(DerivationScope.BoxOf(zone));
            // plans asked for by themselves
            var plans = new List<Guid>();
            foreach (var held in wantedPlans) if (held.Value >= now) plans.Add(held.Key);
            // When some windows have run out, the map is rebuilt from the plans still wanted.
            if (plans.Count != wantedPlans.Count)
            {
                wantedPlans.Clear();
                foreach (Guid planId in plans) wantedPlans[planId] = now + WantSeconds;
            }
            plans.Sort();
            wants.Plans.AddRange(plans);
            latestHost = server;
            // The worker reads whole wants objects through this volatile reference, so an instance
            // is not changed after it is stored here.
            latestWants = wants;
            return wants;
        }

        private static void AddArea(HashSet<ShoreZone> zones, Vector3 at, int radius)
        {
            // Covers (2 × radius + 1)² zones centred on the zone of the position.
            ShoreZone center = ShoreZone.Of(at.x, at.z);
            for (int dz = -radius; dz <= radius; dz++)
                for (int dx = -radius; dx <= radius; dx++)
                    zones.Add(new ShoreZone(center.X + dx, center.Z + dz));
        }

        private void Publish(Derived derived)
        {
            Version++;
            // Scoped passes and fills leave RegistryVersion alone, so whatever keys on it reacts
            // only to registry changes.
            if (!derived.ScopeOnly) RegistryVersion++;
            published = derived.Stamp;
            publishedSequence = derived.Sequence;
            lastAsked = null;
            // entries, byPlan and lattices are refilled in place, because Entries and Lattices
            // hand out these same instances; footprints is swapped for the result's own list.
            entries.Clear();
            byPlan.Clear();
            lattices.Clear();
            entries.AddRange(derived.Entries);
            foreach (Entry entry in derived.Entries) byPlan[entry.PlanId] = entry;
            footprints = derived.Footprints;
            footprintOf = new Dictionary<Guid, Entry>(footprints.Count);
            foreach (Entry entry in footprints) footprintOf[entry.PlanId] = entry;
            lattices.AddRange(derived.Lattices);
            derivations = derived.Derivations;
            Documents = derived.Documents;
            Scope = derived.Scope;
            derivedKeys = derived.DerivedKeys;
            heldAreas = derived.HeldAreas;
            Contacts = (IReadOnlyList<LiquidContact>)derived.Contacts ?? Array.Empty<LiquidContact>();
            Courses = derived.Courses ?? new Dictionary<ulong, RiversAndLakes.Core.RiverDrift>();
            LastDerived = derived.DerivedComponents;
            LastReused = derived.ReusedComponents;
            LastSkipped = derived.SkippedComponents;
            LastRebuildMs = derived.Ms;
            foreach (string warning in derived.Warnings) Plugin.Log.LogWarning(warning);
            // Makes the next TickWants collect at once, since the new scope may select
            // differently.
            wantsDirty = true;
        }

        /// <summary>
        /// A plan outside every component of the scope is neither derived nor pending.
        /// </summary>
        public bool IsDerived(Guid planId) { int i = Scope.ComponentOf(planId); return i >= 0 && derivedKeys.Contains(Scope.Components[i].Key); }
        public bool IsPending(Guid planId) { int i = Scope.ComponentOf(planId); return i >= 0 && !derivedKeys.Contains(Scope.Components[i].Key); }
        public RiversAndLakes.Core.SurfaceLattice LatticeOf(Guid planId)
        {
            PlanVolumes.Derivation derivation; return derivations.TryGetValue(planId, out derivation) ? derivation.Lattice : null;
        }
        public RiversAndLakes.Core.RiverDrift CoursesOf(Guid planId)
        {
            int i = Scope.ComponentOf(planId); RiversAndLakes.Core.RiverDrift courses;
            return i >= 0 && Courses.TryGetValue(Scope.Components[i].Key, out courses) ? courses : null;
        }

        /// <summary>Whether a point lies inside any entry's bounds.</summary>
        public bool MightTouch(float x, float z)
        {
            foreach (Entry entry in entries)
                if (entry.ContainsX(x) && entry.ContainsZ(z)) return true;
            return false;
        }

        internal const float UnderGroundMargin = 1f;
        internal const float UnderGroundProbeUp = 2f;

        /// <summary>Whether terrain lies between a point well below a surface
        /// level and a probe started just above that level.</summary>
        private static bool UnderGround(RiversAndLakes.Core.Float3 point, float level)
        {
            // With a level of 10, a point at Y 9 or above is never underground; for Y 5 the probe
            // starts at 12 and reaches 7 down.
            if (point.Y >= level - UnderGroundMargin) return false;
            float start = level + UnderGroundProbeUp;
            return PlanMode.TerrainSampler.TerrainBelow(new Vector3(point.X, start, point.Z), start - point.Y);
        }

        public bool TryGetSurface(Float3 point, out Guid planId, out float level)
        {
            planId = Guid.Empty;
            level = float.NegativeInfinity;
            SurfaceHit hit; SurfaceLattice lattice;
            if (!SurfaceLattice.QueryAll(lattices, point.X, point.Y, point.Z, BodyFlows.Beds, out hit, out lattice)
                || UnderGround(point, hit.Height)) return false;
            planId = lattice.Plans[hit.Plan].PlanId;
            level = hit.Height;
            return true;
        }

        // the world as it stood before a commit over its areas: the settling
        // components are built from the cached or rebuilt lattices of the last
        // scope, the others are passed as anchored
        private RiversAndLakes.Core.ShoreWorld BeforeOf(List<ReachBox> areas)
        {
            // Any failure yields null, so the commit gets no before world.
            try
            {
                var set = new HashSet<int>();
                foreach (ReachBox area in areas) lastScope.Settling(area, set);
                var latticeOf = new Dictionary<Guid, SurfaceLattice>();
                var anchored = new HashSet<Guid>();
                foreach (DerivationScope.Component component in lastScope.Components)
                {
                    // Components outside the commit areas get no lattice and are passed as
                    // anchored.
                    if (!set.Contains(component.Index))
                    {
                        foreach (PlanDocument member in component.Members) anchored.Add(member.PlanId);
                        continue;
                    }
                    var members = new List<PlanDocument>(component.Members);
                    var contacts = LiquidContacts.Of(lastContacts, members);
                    SurfaceLattice lattice = derivationCache.LatticeOf(members, contacts);
                    // A lattice is built afresh only on a cache miss where some member admits one;
                    // a failed build leaves the component without one.
                    if (lattice == null && members.Exists(SurfaceLattice.Admits))
                        try { lattice = SurfaceLattice.Build(members, lastOcean, null, contacts); }
                        catch (Exception) { lattice = null; }
                    foreach (PlanDocument member in members) latticeOf[member.PlanId] = lattice;
                }
                ShoreWorld before = ShoreTerrain.BuildCommitted(
                    lastDocuments, plan => { SurfaceLattice lattice; return latticeOf.TryGetValue(plan, out lattice) ? lattice : null; },
                    lastOcean, lastHill, lastContacts, builtWorld, anchored, out Exception error);
                // A world built with an error is not used as the before world.
                return error == null ? before : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The item drift courses of every derived component, built once
        /// per component key and dropped when the key leaves the scope.</summary>
        private void BuildCourses(Derived derived, float ocean)
        {
            var kept = new HashSet<ulong>();
            foreach (DerivationScope.Component component in derived.Scope.Components)
            {
                kept.Add(component.Key);
                // A key already in the store keeps its courses even when its plans are derived
                // again; only components derived in this pass get new ones.
                if (courseStore.ContainsKey(component.Key) || !derived.DerivedKeys.Contains(component.Key)) continue;
                var documents = new List<PlanDocument>();
                var derivations = new Dictionary<Guid, PlanVolumes.Derivation>();
                var inputs = new Dictionary<Guid, RiversAndLakes.Core.RiverDrift.RiverInput>();
                foreach (PlanDocument element in component.Members)
                {
                    PlanVolumes.Derivation derivation;
                    if (!derived.Derivations.TryGetValue(element.PlanId, out derivation)
                        || element.Liquid.Canonical() == Liquid.Lava) continue;
                    documents.Add(element);
                    derivations[element.PlanId] = derivation;
                    Entry surface;
                    // Reads builtEntries, so this must run after BuildEntries in the same pass. A
                    // river with no entry or no samples is built without input.
                    if (builtEntries.TryGetValue(element.PlanId, out surface) && surface.Samples != null)
                        inputs[element.PlanId] = new RiversAndLakes.Core.RiverDrift.RiverInput
                        { Samples = surface.Samples, HalfWidths = surface.HalfWidths, Segments = surface.Segments,
                          Field = surface.Flow?.Field };
                }
                try
                {
                    // A component of lava only gets the empty courses.
                    courseStore[component.Key] = documents.Count == 0 ? RiversAndLakes.Core.RiverDrift.Empty
                        : RiversAndLakes.Core.RiverDrift.Build(documents, derivations, ocean, inputs);
                }
                catch (Exception exception)
                {
                    // The failed key keeps the empty courses, so it is not retried while it stays
                    // in the scope.
                    courseStore[component.Key] = RiversAndLakes.Core.RiverDrift.Empty;
                    derived.Warnings.Add(
                        "[RiversAndLakes] item drift courses failed for the component of plan " +
                        component.Members[0].PlanId.ToString("N") + ": " + exception.Message);
                }
            }
            var forgotten = new List<ulong>();
            foreach (ulong key in courseStore.Keys) if (!kept.Contains(key)) forgotten.Add(key);
            foreach (ulong key in forgotten) courseStore.Remove(key);
            // A copy, so the published dictionary does not change when a later pass edits
            // courseStore.
            derived.Courses = new Dictionary<ulong, RiversAndLakes.Core.RiverDrift>(courseStore);
        }
    }
}
