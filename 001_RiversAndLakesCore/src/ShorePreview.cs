using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Which of the tiles a preview ever began over it changes, and its two volumes.
    /// Pure: the host feeds the premix's height results and the first preview's
    /// lattice table.
    /// </summary>
    public static class ShorePreview
    {
        /// <summary>The plan-nodes a preview may settle toward.</summary>
        public static List<ShoreZone> PreviewSet(ShoreWorld committed, ShoreWorld preview,
            ICollection<ShoreZone> within = null)
        {
            // A null preview changes nothing.
            if (preview == null) return new List<ShoreZone>();
            List<ShoreZone> set = ShoreWorld.ChangedZones(committed, preview);
            // Only zones within the given set that the preview has settled stay, and
            // of those none the committed world left unsettled.
            set.RemoveAll(zone =>
            {
                // The predicate returns true to drop a zone. A zone outside `within`, or unsettled
                // in the preview, goes. A preview-settled zone also goes when the committed world
                // exists and leaves it unsettled. A null committed world keeps every
                // preview-settled zone.
                if ((within == null || within.Contains(zone)) && preview.IsSettled(zone))
                    return committed != null && !committed.IsSettled(zone);
                return true;
            });
            return set;
        }

        /// <summary>Excavated and raised volume in m³ over the touched columns.</summary>
        public static void PreviewVolumes(float[] preview, float[] committed,
            out double dig, out double raise)
        {
            dig = 0d;
            raise = 0d;
            // Only the 64 × 64 quad-origin nodes of the 65-stride grid are summed; the last row
            // and column are skipped. At 1 m spacing each node counts as one 1 m² column, so a
            // delta in metres sums to m³.
            for (int j = 0; j < 64; j++)
            {
                for (int i = 0; i < 64; i++)
                {
                    int k = j * 65 + i;
                    // A null array reads as zero height. A preview of 2.0 over a committed 2.5
                    // adds 0.5 to dig.
                    float delta = (preview != null ? preview[k] : 0f)
                        - (committed != null ? committed[k] : 0f);
                    if (delta > 0f) raise += delta;
                    else dig -= delta;
                }
            }
        }
    }

    /// <summary>
    /// The preview session's lattice table: loaded and cached paths masking rebuilds
    /// per tile, failures isolated per component.
    /// </summary>
    public sealed class ShorePreviewLattices
    {
        /// <summary>The components the last Resolve built fresh.</summary>
        public int BuiltCount { get { return built.Count; } }

        /// <summary>Drops the previous session's attempts: a cancel re-earns them.</summary>
        public void Clear()
        {
            // Without this, a key whose build failed stays cached as null and is never retried.
            built = new Dictionary<ulong, SurfaceLattice>();
        }

        public Func<Guid, SurfaceLattice> Resolve(
            IReadOnlyList<PlanDocument> documents, float oceanLevel, ShoreWorld committed,
            Func<Guid, SurfaceLattice> known, List<PlanVolumes.ComponentFailure> failures = null,
            IReadOnlyList<LiquidContact> contacts = null)
        {
            // No pending set: every component without a reusable lattice is built here.
            return Resolve(documents, oceanLevel, committed, known, failures, contacts, null);
        }

        /// <summary>
        /// The version-gated mid-stroke budget: when <paramref name="pending"/> is
        /// supplied, a component that has no loaded lattice and whose committed
        /// counterpart is still pending is *not* built here. Its member plans are
        /// collected into <paramref name="pending"/> so the caller defers the preview
        /// instead. Cached/loaded paths and committed geometry are unaffected, so the
        /// edited component still previews quickly when the debounce settles.
        /// </summary>
        public Func<Guid, SurfaceLattice> Resolve(
            IReadOnlyList<PlanDocument> documents, float oceanLevel, ShoreWorld committed,
            Func<Guid, SurfaceLattice> known, List<PlanVolumes.ComponentFailure> failures,
            IReadOnlyList<LiquidContact> contacts, ICollection<Guid> pending)
        {
            if (documents == null) throw new ArgumentNullException(nameof(documents));
            Dictionary<Guid, PlanDocument> byId = new Dictionary<Guid, PlanDocument>();
            foreach (PlanDocument document in documents)
            {
                // Null documents are skipped. A repeated PlanId keeps the later document.
                if (document != null) byId[document.PlanId] = document;
            }
            // A result already in force is the same pure function of identical geometry
            // and engines: reuse it instead of rebuilding.
            Dictionary<ulong, SurfaceLattice> committedByKey =
                new Dictionary<ulong, SurfaceLattice>();
            HashSet<ulong> pendingCommitted = new HashSet<ulong>();
            if (committed != null)
            {
                foreach (ShoreComponent component in committed.Components)
                {
                    if (component.Lattice != null)
                    {
                        // A committed lattice is reusable only for a component whose key matches
                        // exactly.
                        committedByKey[component.Key] = component.Lattice;
                    }
                    else if (component.Pending)
                    {
                        // Pending components are indexed by PendingKey, which is then compared
                        // against this call's component keys.
                        pendingCommitted.Add(component.PendingKey);
                    }
                }
            }
            Dictionary<Guid, SurfaceLattice> result = new Dictionary<Guid, SurfaceLattice>();
            Dictionary<ulong, SurfaceLattice> resolved =
                new Dictionary<ulong, SurfaceLattice>();
            // Fresh: one pass resolves every body's water index.
            contacts = contacts ?? LiquidContacts.Find(documents, oceanLevel);
            foreach (List<Guid> ids in PlanVolumes.Components(documents))
            {
                List<PlanDocument> members = new List<PlanDocument>(ids.Count);
                // Every id must map to a non-null document here, or the dictionary lookup throws.
                foreach (Guid id in ids) members.Add(byId[id]);
                SurfaceLattice lattice = null;
                // A component with no admitted member resolves to null for all its ids.
                if (members.Exists(SurfaceLattice.Admits))
                {
                    List<LiquidContact> itsContacts = LiquidContacts.Of(contacts, members);
                    ulong key = ShoreWorld.ComponentKey(members, oceanLevel, true,
                        itsContacts);
                    // Lookup order: committed lattice, then a caller-known one, then this call's
                    // builds, then last call's builds, then a fresh build.
                    if (!committedByKey.TryGetValue(key, out lattice))
                    {
                        // A known lattice built off other geometry is discarded.
                        lattice = Known(ids, members, oceanLevel, key, itsContacts, known);
                    }
                    // Version-gated budget: no loaded lattice and the committed component
                    // is still pending → defer to the debounce rather than build it here.
                    if (lattice == null && pending != null
                        && pendingCommitted.Contains(key))
                    {
                        // Deferred ids get no entry in the result, so the returned lookup yields
                        // null for them.
                        foreach (Guid id in ids) pending.Add(id);
                        continue;
                    }
                    // Components sharing a key within one call share one lattice.
                    if (lattice == null && !resolved.TryGetValue(key, out lattice))
                    {
                        // A key that failed last call is held as null, so it is neither rebuilt
                        // nor reported again until Clear.
                        if (!built.TryGetValue(key, out lattice))
                        {
                            try
                            {
                                lattice = SurfaceLattice.Build(members, oceanLevel, null,
                                    itsContacts);
                            }
                            catch (Exception exception)
                            {
                                lattice = null;
                                // A failure is reported only when a list is supplied; the
                                // component's ids still map to null.
                                failures?.Add(new PlanVolumes.ComponentFailure
                                {
                                    Plans = new List<Guid>(ids),
                                    Error = exception,
                                });
                            }
                        }
                        // Null results are stored too, which is what keeps a failed key from being
                        // retried.
                        resolved[key] = lattice;
                    }
                }
                foreach (Guid id in ids) result[id] = lattice;
            }
            // The cache keeps only keys built or reused from it in this call; everything else is
            // dropped. Committed and known lattices never enter it.
            built = resolved;
            return (Guid id) =>
            {
                // Ids that are unknown or deferred resolve to null.
                return result.TryGetValue(id, out SurfaceLattice found) ? found : null;
            };
        }

        static SurfaceLattice Known(List<Guid> ids, List<PlanDocument> members,
            float oceanLevel, ulong key, IReadOnlyList<LiquidContact> contacts,
            Func<Guid, SurfaceLattice> known)
        {
            if (known == null) return null;
            foreach (Guid id in ids)
            {
                SurfaceLattice lattice;
                // A throwing lookup skips that id and tries the component's next one.
                try { lattice = known(id); }
                catch (Exception) { continue; }
                // A known lattice is accepted only when it matches this component's geometry and
                // key.
                if (lattice != null && ShoreWorld.IsLatticeOf(lattice, members,
                    oceanLevel, key, contacts)) return lattice;
            }
            return null;
        }

        Dictionary<ulong, SurfaceLattice> built = new Dictionary<ulong, SurfaceLattice>();
    }

    /// <summary>
    /// The preview debounce: settle `DebounceSeconds` after the last change while
    /// updating every frame; a drop while the pointer is still down leaves the
    /// preview stale and held until release.
    /// </summary>
    public sealed class ShorePreviewSchedule
    {
        /// <summary>The settle delay in seconds.</summary>
        public const double DebounceSeconds = 0.35;

        bool seen;
        int version;
        double changedAt;
        bool dirty;
        bool dropped;

        /// <summary>Whether some inputs are unsettled: the host sets the banner from it.</summary>
        public bool Pending
        {
            get { return dirty; }
        }

        /// <summary>True when the held preview is kept because the drag is still down.</summary>
        public bool HeldByDrag { get; private set; }

        /// <summary>
        /// The version is kept, but clearing `seen` makes the next Update treat its input as a
        /// fresh change.
        /// </summary>
        public void Reset()
        {
            seen = false;
            dirty = false;
            dropped = false;
            HeldByDrag = false;
        }

        /// <summary>One timer tick: true when a recompute is due now.</summary>
        public bool Update(double now, int sourceVersion, bool dragging, bool frozen,
            bool immediate)
        {
            // The first tick, or any version change, restarts the debounce from `now`.
            if (!seen || sourceVersion != version)
            {
                seen = true;
                version = sourceVersion;
                changedAt = now;
                dirty = true;
            }
            HeldByDrag = dirty && dragging;
            // Frozen holds the change pending without marking it dropped.
            if (!dirty || frozen) return false;
            if (dragging)
            {
                // A change seen while dragging is marked dropped, so the release recomputes at
                // once instead of waiting out the debounce.
                dropped = true;
                return false;
            }
            // A change at 10.00 s is due at 10.35 s unless it is immediate or was held by a drag.
            if (!immediate && !dropped && now - changedAt < DebounceSeconds) return false;
            dirty = false;
            dropped = false;
            return true;
        }
    }
}
