/*
 * Builds a preview beside the committed shore world without changing it. PreviewSet and
 * PreviewVolumes compare committed and preview data by zone and by height. ShorePreviewLattices
 * resolves one surface lattice per connected group of plans, reusing existing lattices before
 * building new ones, and keeps only those used by its latest call. ShorePreviewSchedule is polled
 * each tick and decides when a rebuild should run, debouncing edits and holding during drags or
 * freezes.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{

    
    /// <summary>Preview diff helpers.</summary>
    public static class ShorePreview
    {
        /// <summary>Zones that differ between the committed and preview worlds, optionally limited to the given zones.</summary>
        public static List<ShoreZone> PreviewSet(ShoreWorld committed, ShoreWorld preview, ICollection<ShoreZone> within = null)
        {
            // A missing preview gives an empty list without any comparison.
            if (preview == null)
            {
                return new List<ShoreZone>();
            }
            List<ShoreZone> changed = ShoreWorld.ChangedZones(committed, preview);
            // A null within keeps every changed zone.
            changed.RemoveAll(zone => within != null && !within.Contains(zone));
            return changed;
        }

        
        
        /// <summary>
        /// Only the first 64 rows and columns of the 65 × 65 grid are summed, so the last row and
        /// column are skipped, and a null array counts as zero height. Preview 1.2 over committed
        /// 1.0 adds 0.2 to raise. Preview 0.7 over 1.0 adds 0.3 to dig, so both totals are
        /// non-negative.
        /// </summary>
        public static void PreviewVolumes(float[] preview, float[] committed, out double dig, out double raise)
        {
            dig = raise = 0.0;
            for (int j = 0; j < ShoreTiles.ZoneSize; j++)
            {
                for (int i = 0; i < ShoreTiles.ZoneSize; i++)
                {
                    int k = j * ShoreTiles.Side + i;
                    float d = (preview != null ? preview[k] : 0f) - (committed != null ? committed[k] : 0f);
                    if (d > 0f)
                    {
                        raise += d;
                    }
                    else
                    {
                        dig -= d;
                    }
                }
            }
        }
    }

    /// <summary>Preview-only lattice reuse; never changes the currently applied bake world.</summary>
    public sealed class ShorePreviewLattices
    {
        /// <summary>
        /// Lattices from the previous Resolve call, keyed by component key. The whole dictionary is
        /// replaced at the end of each call.
        /// </summary>
        private Dictionary<ulong, SurfaceLattice> built = new Dictionary<ulong, SurfaceLattice>();

        public int BuiltCount
        {
            get { return built.Count; }
        }

        public void Clear()
        {
            built = new Dictionary<ulong, SurfaceLattice>();
        }

        
        /// <summary>
        /// For each component with a member that SurfaceLattice.Admits, the lattice is looked up by
        /// key in this order: the committed world, the caller's known lattices checked with
        /// IsLatticeOf, lattices already resolved in this call, the previous call's cache, and last
        /// a new build. A failed build is added to failures and cached as null for the rest of the
        /// call, but a null in the previous cache is rebuilt. Every id in a component maps to the
        /// component's lattice, which is null when no member admits one.
        /// </summary>
        public Func<Guid, SurfaceLattice> Resolve(IReadOnlyList<PlanDocument> documents, float oceanLevel, ShoreWorld committed, Func<Guid, SurfaceLattice> known, List<PlanVolumes.ComponentFailure> failures = null)
        {
            if (documents == null)
            {
                throw new ArgumentNullException(nameof(documents));
            }
            var plans = new Dictionary<Guid, PlanDocument>();
            foreach (PlanDocument document in documents)
            {
                if (document != null)
                {
                    // A later document with the same PlanId replaces an earlier one.
                    plans[document.PlanId] = document;
                }
            }
            var committedLattices = new Dictionary<ulong, SurfaceLattice>();
            if (committed != null)
            {
                foreach (ShoreComponent component in committed.Components)
                {
                    if (component.Lattice != null)
                    {
                        committedLattices[component.Key] = component.Lattice;
                    }
                }
            }
            
            var result = new Dictionary<Guid, SurfaceLattice>();
            var fresh = new Dictionary<ulong, SurfaceLattice>();
            List<LiquidContact> contacts = LiquidContacts.Find(documents, oceanLevel);
            foreach (List<Guid> ids in PlanVolumes.Components(documents))
            {
                var members = new List<PlanDocument>(ids.Count);
                foreach (Guid id in ids)
                {
                    members.Add(plans[id]);
                }
                SurfaceLattice lattice = null;
                if (members.Exists(SurfaceLattice.Admits))
                {
                    List<LiquidContact> local = LiquidContacts.Of(contacts, members);
                    ulong key = ShoreWorld.ComponentKey(members, oceanLevel, true, local);
                    if (!committedLattices.TryGetValue(key, out lattice))
                    {
                        lattice = Known(ids, members, oceanLevel, key, local, known);
                    }
                    if (lattice == null && !fresh.TryGetValue(key, out lattice))
                    {
                        if (!built.TryGetValue(key, out lattice) || lattice == null)
                        {
                            try
                            {
                                lattice = SurfaceLattice.Build(members, oceanLevel, null, local);
                            }
                            catch (Exception error)
                            {
                                lattice = null;
                                failures?.Add(new PlanVolumes.ComponentFailure { Plans = new List<Guid>(ids), Error = error });
                            }
                        }
                        // Only lattices not found in the committed world or through known are
                        // cached, so those two sources are checked again on every call.
                        fresh[key] = lattice;
                    }
                }
                foreach (Guid id in ids)
                {
                    result[id] = lattice;
                }
            }
            // Swapping in fresh drops lattices whose components no longer exist.
            built = fresh;
            // Ids outside every component resolve to null.
            return id => result.TryGetValue(id, out SurfaceLattice found) ? found : null;
        }

        /// <summary>
        /// Returns the first lattice known for any member id that IsLatticeOf matches to these
        /// members, ocean level, key and contacts. An id whose lookup throws is skipped.
        /// </summary>
        private static SurfaceLattice Known(List<Guid> ids, List<PlanDocument> members, float oceanLevel, ulong key, IReadOnlyList<LiquidContact> contacts, Func<Guid, SurfaceLattice> known)
        {
            if (known == null)
            {
                return null;
            }
            foreach (Guid id in ids)
            {
                SurfaceLattice found;
                try
                {
                    found = known(id);
                }
                catch (Exception)
                {
                    continue;
                }
                if (found != null && ShoreWorld.IsLatticeOf(found, members, oceanLevel, key, contacts))
                {
                    return found;
                }
            }
            return null;
        }
    }

    
    /// <summary>Debounces preview rebuilds by 350 ms after the last change; a drag or a freeze keeps the state pending.</summary>
    public sealed class ShorePreviewSchedule
    {
        public const double DebounceSeconds = 0.35;

        /// <summary>
        /// seen is false until the first Update after construction or Reset, so that update always
        /// counts as a change. dropped records that a drag held back a ready rebuild, so the
        /// rebuild runs as soon as the drag ends without waiting out the debounce.
        /// </summary>
        private bool seen;
        private int version;
        private double changedAt;
        private bool dirty;
        private bool dropped;

        public bool Pending
        {
            get { return dirty; }
        }
        
        public bool HeldByDrag { get; private set; }

        public void Reset()
        {
            seen = false;
            dirty = false;
            dropped = false;
            HeldByDrag = false;
        }

        
        
        /// <summary>
        /// Returns true at most once per pending change. A new sourceVersion restarts the 0.35 s
        /// wait: after a change at 1.00, updates at 1.20 return false and at 1.36 true. frozen
        /// keeps the change pending and leaves dropped as it is, dragging keeps it pending and sets
        /// dropped, and immediate skips the wait.
        /// </summary>
        public bool Update(double now, int sourceVersion, bool dragging, bool frozen, bool immediate)
        {
            if (!seen || sourceVersion != version)
            {
                seen = true;
                version = sourceVersion;
                changedAt = now;
                dirty = true;
            }
            // Set even while frozen, and false whenever nothing is pending.
            HeldByDrag = dirty && dragging;
            if (!dirty || frozen)
            {
                return false;
            }
            if (dragging)
            {
                dropped = true;
                return false;
            }
            if (!immediate && !dropped && now - changedAt < DebounceSeconds)
            {
                return false;
            }
            dirty = false;
            dropped = false;
            return true;
        }
    }
}
