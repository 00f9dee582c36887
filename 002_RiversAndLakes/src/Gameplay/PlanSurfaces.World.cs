/*
 * Runs on the derivation worker thread and turns one queued job into a result for the main thread
 * to publish. Compute first honours a pending forget, sends fill jobs to FillFootprints, and
 * otherwise finds contacts and scope, picks the components the current wants select, derives them,
 * then builds entries, drift courses (host only) and the shore world. At the end it stores what
 * the pass stood on, so a later scoped job with no documents can rerun over the same inputs. The
 * caches, the built dictionaries and the last-pass fields are touched only from this thread,
 * except the volatile flags and the released stamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Terrain;

namespace RiversAndLakes.Gameplay
{
    internal sealed partial class PlanSurfaces
    {
        /// <summary>
        /// requested is the stamp of the last registry handed to the worker and published the stamp
        /// of the world now standing; Current is true only while the two match.
        /// </summary>
        private int requested;
        private int published;
        /// <summary>
        /// sequence is bumped through Interlocked by both the worker and the main thread, so each
        /// result gets its own rising number; TryLand compares it with publishedSequence by
        /// subtraction and drops anything not newer.
        /// </summary>
        private int publishedSequence;
        private int sequence;
        /// <summary>The component keys and plans the last worker pass derived.</summary>
        private HashSet<ulong> lastDerived = new HashSet<ulong>();
        /// <summary>
        /// Plans that held a derivation after the last pass; a component with any such member is
        /// counted as urgent, so it is not dropped from the next narrowed pass.
        /// </summary>
        private HashSet<Guid> lastDerivedPlans = new HashSet<Guid>();
        // what the last full job stood on, reused by the scoped passes
        private int lastStamp;
        private PlanNetwork.RegistryChange lastChange;
        private float lastOcean;
        private Func<float, float, float> lastHill;
        private List<PlanDocument> lastDocuments;
        private List<LiquidContact> lastContacts;
        /// <summary>
        /// True when the last pass derived only its urgent part; it stops the follow-up pass from
        /// splitting again, so that pass derives the whole selection.
        /// </summary>
        private bool lastPartial;
        /// <summary>
        /// The last result built, which FillFootprints copies when it completes that result's
        /// footprints.
        /// </summary>
        private Derived lastBuilt;
        /// <summary>
        /// Handed to BuildCommitted as the base for the next build; null after a failed build or a
        /// forget.
        /// </summary>
        private RiversAndLakes.Core.ShoreWorld builtWorld;
        /// <summary>
        /// Set by the main thread when the registry empties and read at the start of the next
        /// Compute, so the caches the worker owns are cleared on the worker's own thread.
        /// </summary>
        private volatile bool forget;
        /// <summary>
        /// Written by CollectWants: true when the local game is the server.
        /// </summary>
        private volatile bool latestHost;
        private Worker worker;
        /// <summary>
        /// The published derivations by plan, replaced on each Publish and read by LatticeOf.
        /// </summary>
        private Dictionary<Guid, PlanVolumes.Derivation> derivations = new Dictionary<Guid, PlanVolumes.Derivation>();
        /// <summary>
        /// The scope of the last pass, reused by scoped passes and compared against the new scope
        /// to find a commit's changed areas.
        /// </summary>
        private DerivationScope lastScope;
        /// <summary>The areas of the commits not yet released by the main thread.</summary>
        private readonly List<(int Stamp, List<ReachBox> Areas)> commitAreas =
            new List<(int, List<ReachBox>)>();
        /// <summary>The item drift courses by component key.</summary>
        private readonly Dictionary<ulong, RiversAndLakes.Core.RiverDrift> courseStore =
            new Dictionary<ulong, RiversAndLakes.Core.RiverDrift>();

        /// <summary>
        /// Returns null when a scoped or fill job finds nothing to do; Run skips null results and
        /// publishes nothing.
        /// </summary>
        private Derived Compute(Job job)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Clearing here rather than in Request keeps the caches off the main thread; the clear
            // happens before any job the worker runs after the forget.
            if (forget)
            {
                forget = false;
                derivationCache.Clear();
                contactCache.Clear();
                builtEntries = new Dictionary<Guid, Entry>();
                builtFootprints = new Dictionary<Guid, Entry>();
                reported = new HashSet<SurfaceLattice>();
                builtWorld = null;
                lastDocuments = null;
                lastContacts = null;
                lastScope = null;
                lastDerived = new HashSet<ulong>();
                lastDerivedPlans = new HashSet<Guid>();
                lastPartial = false;
                commitAreas.Clear();
                courseStore.Clear();
                lastBuilt = null;
            }
            // the last commit's missing footprints only - no derivation, contacts or world to redo
            if (job.Fill) return FillFootprints();
            // A job with no documents comes from RequestScope and reruns over the last full job's
            // inputs; with no full job yet there is nothing to rerun.
            bool scoped = job.Documents == null;
            if (scoped && lastDocuments == null) return null;
            var documents = scoped ? lastDocuments : job.Documents;
            float ocean = scoped ? lastOcean : job.Ocean;
            var hill = scoped ? lastHill : job.Hill;
            // The Sequence is taken when the pass starts, so a later-started pass always outranks
            // this one in TryLand.
            var derived = new Derived
            {
                Stamp = scoped ? lastStamp : job.Stamp, Sequence = Interlocked.Increment(ref sequence),
                Change = scoped ? lastChange : job.Change, ScopeOnly = scoped, Documents = documents
            };
            // Read once so the whole pass sees one host value, even if CollectWants changes it
            // meanwhile.
            bool host = latestHost;
            var failures = new List<PlanVolumes.ComponentFailure>();
            try
            {
                var contacts = scoped ? lastContacts : LiquidContacts.Find(documents, ocean, contactCache);
                DerivationScope scope = scoped ? lastScope : DerivationScope.Of(documents, ocean, contacts);
                derived.Contacts = contacts;
                derived.Scope = scope;
                // The main thread releases commit areas up to a stamp; areas at or below it stop
                // being asked for.
                int released = Volatile.Read(ref releasedCommitStamp);
                commitAreas.RemoveAll(areas => areas.Stamp <= released);
                // Commit areas are found only on the host, for a full job carrying the
                // generated-zone snapshot (a Commit), with a previous scope to compare against and
                // the same ocean level; a changed ocean would make every zone look changed.
                if (!scoped && host && job.Generated != null && lastScope != null &&
                    Math.Abs(ocean - lastOcean) < 1e-6f)
                {
                    // the changed areas over generated zones are this commit's areas
                    var zones = DerivationScope.ZonesOf(DerivationScope.ChangedAreas(lastScope, scope));
                    // Only changed zones that are already generated count; each becomes its
                    // interior box.
                    derived.CommitAreas = new List<ReachBox>();
                    foreach (ShoreZone zone in zones)
                        if (job.Generated.Contains(zone)) derived.CommitAreas.Add(DerivationScope.InteriorOf(zone));
                    if (derived.CommitAreas.Count > 0)
                    {
                        commitAreas.Add((job.Stamp, derived.CommitAreas));
                        // Built from lastScope and lastDocuments before they are overwritten at
                        // the end of this pass, so it shows the world as it was.
                        derived.Before = BeforeOf(derived.CommitAreas);
                    }
                }
                else if (!host) commitAreas.Clear();
                // the ask: the latest wants plus every commit area still held
                RiversAndLakes.Core.DerivationWants wants = latestWants;
                // A new wants object, so adding the held areas never alters the one the main
                // thread published.
                var ask = new RiversAndLakes.Core.DerivationWants { KeepMargin = wants.KeepMargin };
                ask.Foci.AddRange(wants.Foci);
                ask.Areas.AddRange(wants.Areas);
                ask.Plans.AddRange(wants.Plans);
                foreach ((int Stamp, List<ReachBox> Areas) held in commitAreas)
                    ask.Areas.AddRange(held.Areas);
                // The components derived by the last pass; Select uses them to decide what is
                // already derived.
                HashSet<ulong> covered = lastDerived;
                var asked = new HashSet<ulong>();
                var selected = scope.Select(ask, wasDerived: covered.Contains);
                foreach (int i in selected) asked.Add(scope.Components[i].Key);
                // A copy, so the list published to TickWants is not changed by later passes.
                derived.HeldAreas = new List<(int, List<ReachBox>)>(commitAreas);
                // a scoped pass asking for what is already derived has nothing to do
                if (scoped && asked.SetEquals(covered)) return null;
                // the urgent part: the foci cut down to the urgent radius, plus every
                // selected component the cache or the last pass already holds
                var minimum = new RiversAndLakes.Core.DerivationWants
                { KeepMargin = ask.KeepMargin };
                // Each focus radius is capped at UrgentRadius: a peer focus of 1100 becomes 300,
                // while a focus of 200 stays 200.
                foreach (RiversAndLakes.Core.DerivationWants.Focus focus in ask.Foci)
                    minimum.Foci.Add(new RiversAndLakes.Core.DerivationWants.Focus(
                        focus.X, focus.Z, Math.Min(focus.Radius, UrgentRadius)));
                minimum.Areas.AddRange(ask.Areas);
                minimum.Plans.AddRange(ask.Plans);
                // The urgent set adds every selected component the cache holds or that had a plan
                // derived last pass, so none of those vanish from the narrowed world.
                var urgent = new HashSet<int>(scope.Select(minimum, wasDerived: covered.Contains));
                foreach (int i in selected)
                {
                    if (urgent.Contains(i)) continue;
                    DerivationScope.Component component = scope.Components[i];
                    bool holds = derivationCache.Holds(component.Key);
                    for (int index = 0; index < component.Members.Count && !holds; index++)
                        holds = lastDerivedPlans.Contains(component.Members[index].PlanId);
                    if (holds) urgent.Add(i);
                }
                // derive only the urgent part now and the rest in a pass of its own
                if (urgent.Count < selected.Count && !lastPartial)
                {
                    // Example: 10 selected and 4 urgent derives those 4 now; MoreToDerive makes
                    // Run ask for a scoped pass, and because lastPartial is then true, that pass
                    // derives all 10.
                    asked.Clear();
                    foreach (int i in urgent) asked.Add(scope.Components[i].Key);
                    derived.MoreToDerive = true;
                }
                // Derives only the components whose keys are in asked; the counters read next
                // describe this call.
                derived.Derivations = derivationCache.DeriveSome(documents, ocean, asked.Contains, failures, contacts);
                derived.DerivedKeys = asked;
                derived.DerivedComponents = derivationCache.Derived;
                derived.ReusedComponents = derivationCache.Reused;
                derived.SkippedComponents = derivationCache.Skipped;
                // Updated only on success; the catch resets lastDerived so the next scoped pass
                // sees nothing as covered.
                lastDerived = asked;
                lastDerivedPlans = new HashSet<Guid>(derived.Derivations.Keys);
                lastPartial = derived.MoreToDerive;
            }
            catch (Exception exception)
            {
                // Both caches are dropped so the next pass starts from scratch; the world below is
                // still built, with no derivations.
                derivationCache.Clear();
                contactCache.Clear();
                derived.Derivations = new Dictionary<Guid, PlanVolumes.Derivation>();
                derived.DerivedKeys = new HashSet<ulong>();
                lastDerived = new HashSet<ulong>();
                derived.Warnings.Add("[RiversAndLakes] surface derivation failed: " + exception.Message);
            }
            foreach (PlanVolumes.ComponentFailure failure in failures)
                derived.Warnings.Add(
                    "[RiversAndLakes] surface derivation failed for " + failure.Plans.Count +
                    " connected plan(s) (" + string.Join(", ",
                        failure.Plans.ConvertAll(id => id.ToString("N"))) + "): " + failure.Error);
            // Must run before BuildCourses, which reads the builtEntries this call replaces.
            BuildEntries(derived, ocean, false);
            // Off the host, derived.Courses stays null and Publish substitutes an empty map.
            if (host) BuildCourses(derived, ocean);
            // the plans this publication leaves pending
            var pending = new HashSet<Guid>();
            // Members of every component not derived in this pass; BuildCommitted receives them as
            // pending.
            foreach (DerivationScope.Component component in derived.Scope.Components)
                if (!derived.DerivedKeys.Contains(component.Key))
                    foreach (PlanDocument member in component.Members)
                        pending.Add(member.PlanId);
            Dictionary<Guid, PlanVolumes.Derivation> lookup = derived.Derivations;
            derived.World = ShoreTerrain.BuildCommitted(
                documents, plan =>
                {
                    PlanVolumes.Derivation derivation;
                    return lookup.TryGetValue(plan, out derivation) ? derivation.Lattice : null;
                }, ocean, hill, derived.Contacts, builtWorld, pending, out derived.WorldError);
            // a failed build is not kept as the base of the next one
            builtWorld = derived.WorldError == null ? derived.World : null;
            // Saved for scoped passes, BeforeOf and FillFootprints.
            lastDocuments = documents;
            lastContacts = derived.Contacts;
            lastScope = derived.Scope;
            lastStamp = derived.Stamp;
            lastChange = derived.Change;
            lastOcean = ocean;
            lastHill = hill;
            lastBuilt = derived;
            derived.Ms = watch.Elapsed.TotalMilliseconds;
            return derived;
        }

        /// <summary>The last commit's footprints, all of them this time - its
        /// derivations, contacts and world are reused.</summary>
        private Derived FillFootprints()
        {
            // Nothing to do without a last build or when that build had every footprint.
            Derived commit = lastBuilt;
            if (commit == null || !commit.FootprintsMissing) return null;
            Stopwatch watch = Stopwatch.StartNew();
            // ScopeOnly keeps RegistryVersion unchanged on publish; nothing is derived again, so
            // every derived key counts as reused.
            var derived = new Derived
            {
                Stamp = commit.Stamp, Sequence = Interlocked.Increment(ref sequence),
                Change = commit.Change, ScopeOnly = true, Documents = commit.Documents,
                Derivations = commit.Derivations, Contacts = commit.Contacts, Scope = commit.Scope,
                DerivedKeys = commit.DerivedKeys, World = commit.World,
                WorldError = commit.WorldError, HeldAreas = commit.HeldAreas,
                Courses = commit.Courses, DerivedComponents = 0,
                ReusedComponents = commit.DerivedKeys.Count, SkippedComponents = commit.SkippedComponents
            };
            // With allFootprints set, FootprintsMissing stays false, so Run clears fillAsked after
            // this pass.
            BuildEntries(derived, lastOcean, true);
            lastBuilt = derived;
            derived.Ms = watch.Elapsed.TotalMilliseconds;
            return derived;
        }

        /// <summary>Every document's footprint and, where it has a derivation, its
        /// surface entry - reusing the last pass's entries whose content and
        /// derivation are unchanged. Without <paramref name="allFootprints"/> a
        /// plan with no derivation gets no footprint yet.</summary>
        private void BuildEntries(Derived derived, float ocean, bool allFootprints)
        {
            // The last pass's entries and footprints, reused when a plan's content and derivation
            // have not changed.
            Dictionary<Guid, Entry> previousEntries = builtEntries;
            Dictionary<Guid, Entry> previousFootprints = builtFootprints;
            var entriesNow = new Dictionary<Guid, Entry>();
            var footprintsNow = new Dictionary<Guid, Entry>(derived.Documents.Count);
            var seen = new HashSet<SurfaceLattice>();
            foreach (PlanDocument document in derived.Documents)
            {
                Entry footprint;
                try
                {
                    Entry old;
                    // A footprint is reused when the content is the same; With copies it only when
                    // the document object differs.
                    if (previousFootprints.TryGetValue(document.PlanId, out old) && old.Document.SameContent(document))
                        footprint = ReferenceEquals(old.Document, document) ? old : old.With(document);
                    else
                    {
                        // Without allFootprints, a plan needing a new footprint but lacking a
                        // derivation is skipped; FootprintsMissing then makes Run queue a fill
                        // pass.
                        if (!allFootprints && !derived.Derivations.ContainsKey(document.PlanId))
                        {
                            derived.FootprintsMissing = true;
                            continue;
                        }
                        // Built records the stamp of the pass that made this footprint.
                        footprint = BuildEntry(document, ocean);
                        footprint.Built = derived.Stamp;
                    }
                    footprintsNow[document.PlanId] = footprint;
                    derived.Footprints.Add(footprint);
                }
                catch (Exception exception)
                {
                    derived.Warnings.Add("[RiversAndLakes] footprint failed for plan " +
                        document.PlanId.ToString("N") + ": " + exception.Message);
                    // A plan whose footprint fails gets no surface entry either.
                    continue;
                }
                PlanVolumes.Derivation derivation;
                if (!derived.Derivations.TryGetValue(document.PlanId, out derivation)) continue;
                try
                {
                    Entry entry, held;
                    // Reused only when the derivation is the same object and the content matches.
                    if (previousEntries.TryGetValue(document.PlanId, out held) &&
                        ReferenceEquals(held.Derivation, derivation) && held.Document.SameContent(document))
                        entry = ReferenceEquals(held.Document, document) ? held : held.With(document);
                    else
                    {
                        // WithDerivation clears Flow for rivers, so ComputeFlow rebuilds it; lakes
                        // keep the footprint's lake flow.
                        entry = footprint.WithDerivation(derivation);
                        entry.Built = derived.Stamp;
                        if (entry.Kind != PlanKind.Lake)
                            ComputeFlow(entry, document, entry.Derivation.RiverLevels, ocean, derived.Warnings);
                        // The bounds widen to every vertex of the surfaces and the ocean ghost
                        // surfaces.
                        var patches = new List<PlanVolumes.SurfacePatch>(entry.Derivation.Surfaces);
                        patches.AddRange(entry.Derivation.OceanGhostSurfaces);
                        foreach (PlanVolumes.SurfacePatch patch in patches)
                            foreach (Float3 vertex in patch.Vertices) ExpandBounds(entry, vertex.X, vertex.Z);
                        foreach (PlanVolumes.SurfacePatch patch in entry.Derivation.Surfaces) patch.ContentHash();
                    }
                    // Plans in one component share a lattice, so seen lists each lattice once.
                    if (derivation.Lattice != null && seen.Add(derivation.Lattice)) derived.Lattices.Add(derivation.Lattice);
                    derived.Entries.Add(entry);
                    entriesNow[entry.PlanId] = entry;
                }
                catch (Exception exception)
                {
                    derived.Warnings.Add("[RiversAndLakes] volume derivation failed for plan " +
                        document.PlanId.ToString("N") + ": " + exception.Message);
                }
            }
            // Replacing the dictionaries drops plans that no longer exist or no longer have a
            // derivation.
            builtEntries = entriesNow;
            builtFootprints = footprintsNow;
            // each lattice's dropped quads are reported once
            var reportedNow = new HashSet<SurfaceLattice>();
            // reportedNow holds only this pass's lattices, so a lattice that drops out and later
            // returns is reported again.
            foreach (SurfaceLattice lattice in derived.Lattices)
            {
                reportedNow.Add(lattice);
                // A lattice with 3 dropped quads is warned about on its first pass only.
                if (lattice.DroppedQuads > 0 && !reported.Contains(lattice))
                    derived.Warnings.Add("[RiversAndLakes] surface mesh left out " + lattice.DroppedQuads +
                        " quad(s) (a vertex could not be sampled) in the component of plan " +
                        lattice.Plans[0].PlanId.ToString("N"));
            }
            reported = reportedNow;
        }

        /// <summary>
        /// Bounds start inverted at plus and minus infinity, so the first ExpandBounds call sets
        /// them.
        /// </summary>
        private static Entry BuildEntry(PlanDocument document, float ocean)
        {
            var entry = new Entry
            {
                PlanId = document.PlanId, Kind = document.Kind, Closed = document.IsClosed,
                Document = document, Levels = document.Levels,
                MinX = float.PositiveInfinity, MaxX = float.NegativeInfinity,
                MinZ = float.PositiveInfinity, MaxZ = float.NegativeInfinity
            };
            if (document.Kind == PlanKind.Lake)
            {
                entry.Polygon = LakePolygon.Rim(document.Knots);
                foreach (Float2 corner in entry.Polygon) ExpandBounds(entry, corner.X, corner.Y);
                // Flow and fetch are set only for a rim of at least three corners.
                if (entry.Polygon != null && entry.Polygon.Count >= 3)
                {
                    entry.Flow = FlowSource.Lake(document.PlanId, entry.Polygon);
                    entry.LakeFetch = RiversAndLakes.Core.Waves.ShoreField.FetchFactor(
                        LakePolygon.EffectiveRadius(entry.Polygon));
                }
                entry.FootprintArea = FishQuota.LakeArea(entry.Polygon);
                return entry;
            }
            // Rivers build their footprint from sampled positions, half-widths, segments and level
            // profiles.
            List<Float3> knots = RiverShape.KnotPositions(document.Knots);
            List<float> knotHalfWidths = RiverShape.KnotHalfWidths(document.Knots, document.HalfWidth);
            RiverShape shape = RiverShape.FromDocument(document);
            entry.Samples = shape.Samples;
            entry.HalfWidths = shape.HalfWidths;
            float[] along;
            entry.Segments = LevelProfile.SampleSegmentsAlong(knots, document.IsClosed, entry.Samples, out along);
            entry.ProfileLevels = LevelProfile.SampleLevels(document, entry.Samples, entry.Segments, along, ocean);
            // the bounds reach the widest of the drawn and the knots' half-widths past the samples
            float reach = RiverShape.DrawnHalfWidth(document.HalfWidth);
            foreach (float halfWidth in knotHalfWidths) reach = Math.Max(reach, halfWidth);
            foreach (Float3 sample in entry.Samples) ExpandBounds(entry, sample.X, sample.Z);
            entry.MinX -= reach;
            entry.MaxX += reach;
            entry.MinZ -= reach;
            entry.MaxZ += reach;
            entry.FootprintArea = FishQuota.RiverArea(entry.Samples, entry.HalfWidths, entry.Closed);
            return entry;
        }

        private static void ComputeFlow(Entry entry, PlanDocument document, float[] renderedLevels, float ocean, List<string> warnings)
        {
            // Fewer than two samples leave the flow unset.
            if (entry.Samples == null || entry.Samples.Count < 2) return;
            try
            {
                bool[] enabled = LevelProfile.FlowEnabled(document, entry.Segments, ocean);
                // The rendered levels are used only when there is one per sample, such as 40
                // levels for 40 samples; otherwise the profile levels are used.
                float[] levels = renderedLevels != null && renderedLevels.Length == entry.Samples.Count
                    ? renderedLevels : entry.ProfileLevels;
                FlowField.Result result = FlowField.Compute(entry.Samples, entry.HalfWidths, levels, document.IsClosed, enabled,
                    entry.Derivation?.FallDrops, entry.Derivation?.RoutedOrientation, document.Liquid,
                    FlowField.SampleWhitewater(document, entry.Segments));
                entry.Flow = FlowSource.River(entry.PlanId, entry.Samples, entry.HalfWidths, result, document.IsClosed);
            }
            catch (Exception exception)
            {
                // A failure leaves the entry with no flow and adds a warning, without stopping the
                // pass.
                entry.Flow = null;
                warnings.Add("[RiversAndLakes] flow field failed for plan " +
                    document.PlanId.ToString("N") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Grows the entry's bounds to include the point.
        /// </summary>
        private static void ExpandBounds(Entry entry, float x, float z)
        {
            entry.MinX = Math.Min(entry.MinX, x);
            entry.MaxX = Math.Max(entry.MaxX, x);
            entry.MinZ = Math.Min(entry.MinZ, z);
            entry.MaxZ = Math.Max(entry.MaxZ, z);
        }
    }
}
