using System;
using System.Collections.Generic;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;

namespace RiversAndLakes.Core {
    /// <summary>
    /// The plans a zone takes its water from, merged once instead of once per rebuild.
    /// </summary>
    /// <remarks>
    /// A group is owned by its zone and changes in one place: <see cref="Update"/>. The
    /// fingerprint covers the content and the looks behind it, so a rebuild that produces
    /// identical content yields an identical fingerprint.
    ///
    /// Cross-zone effects (a look reaching from a lattice into a neighbouring zone) are
    /// tracked per lattice: each lattice that reaches a look source keeps the zones it
    /// reaches.
    /// </remarks>
    public sealed class ZoneGroups {
        /// <summary>The current groups. Read-only; <see cref="Update"/> is the only writer.</summary>
        public IReadOnlyDictionary<ZoneKey, Group> Groups { get { return groups; } }

        /// <summary>Drops everything, so the next update rebuilds from nothing.</summary>
        public void Clear() {
            // All five maps are cleared together. Clearing only some would leave zone lists naming
            // plans or lattices that the other maps no longer hold, and the next update would
            // index them.
            groups.Clear();
            plans.Clear();
            zonePlans.Clear();
            reach.Clear();
            zoneReach.Clear();
        }

        /// <summary>
        /// Brings the groups in line with the current plans. <paramref name="members"/> is
        /// every plan in the open world; <paramref name="lattices"/> every lattice -- only
        /// the ones reaching a looks source (<see cref="ReachesLooks"/>) matter, and only
        /// their reach is computed; the others are known to change no group.
        /// </summary>
        /// <returns>The zones whose group changed, for the caller's invalidation.</returns>
        public List<ZoneKey> Update(IReadOnlyList<Member> members, IReadOnlyList<SurfaceLattice> lattices) {
            if (members == null) throw new ArgumentNullException("members");
            if (lattices == null) throw new ArgumentNullException("lattices");
            Dictionary<Guid, Member> current = new Dictionary<Guid, Member>(members.Count);
            HashSet<ZoneKey> dirty = new HashSet<ZoneKey>();
            // A later entry with the same PlanId overwrites an earlier one here, so the last
            // duplicate wins in current, while the add loop below keeps the first one it meets.
            for (int i = 0; i < members.Count; i++) current[members[i].PlanId] = members[i];

            // Whatever went changed -- or went missing -- takes its zones with it.
            List<Guid> removed = new List<Guid>();
            // Ids are collected first and removed afterwards, since removing from a dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<Guid, Kept> kept in plans) {
                Member now;
                // Derivation is compared by reference, so a new derivation object counts as a
                // change even when its content is equal.
                if (!current.TryGetValue(kept.Key, out now) || now.Stamp != kept.Value.Stamp
                    || !ReferenceEquals(now.Derivation, kept.Value.Derivation)
                    || now.Suppressed != kept.Value.Suppressed) removed.Add(kept.Key);
            }
            for (int i = 0; i < removed.Count; i++) {
                foreach (ZoneKey zone in plans[removed[i]].Zones) {
                    zonePlans[zone].Remove(removed[i]);
                    dirty.Add(zone);
                }
                plans.Remove(removed[i]);
            }
            // This runs after removal, so a changed plan is added again here with fresh shares,
            // and both its old and new zones end up dirty.
            for (int i = 0; i < members.Count; i++) {
                Member member = members[i];
                if (plans.ContainsKey(member.PlanId)) continue;
                Dictionary<ZoneKey, Share> byZone = SharesOf(member);
                ZoneKey[] zones = new ZoneKey[byZone.Count];
                byZone.Keys.CopyTo(zones, 0);
                // Kept holds the zones and shares as they were when added, so a later removal
                // undoes exactly this contribution whatever the member looks like by then.
                plans.Add(member.PlanId, new Kept {
                    Stamp = member.Stamp, Derivation = member.Derivation,
                    Suppressed = member.Suppressed, Zones = zones, ByZone = byZone
                });
                for (int z = 0; z < zones.Length; z++) {
                    List<Guid> owners;
                    if (!zonePlans.TryGetValue(zones[z], out owners)) zonePlans.Add(zones[z], owners = new List<Guid>());
                    owners.Add(member.PlanId);
                    dirty.Add(zones[z]);
                }
            }

            // Reach, kept per lattice and computed only for lattices not yet known.
            Dictionary<SurfaceLattice, int> order = new Dictionary<SurfaceLattice, int>();
            HashSet<SurfaceLattice> alive = new HashSet<SurfaceLattice>();
            for (int i = 0; i < lattices.Count; i++) {
                SurfaceLattice lattice = lattices[i];
                // Nulls and repeats are skipped. order keeps each lattice's first index, which
                // later fixes the lattice order inside fingerprints.
                if (lattice == null || order.ContainsKey(lattice)) continue;
                order.Add(lattice, i);
                // A lattice that already has reach skips the looks test and stays alive, so its
                // reach is computed once and kept until the lattice leaves the list.
                if (!reach.ContainsKey(lattice) && !ReachesLooks(lattice)) continue;
                alive.Add(lattice);
                if (reach.ContainsKey(lattice)) continue;
                List<ZoneKey> zones = WaterLookRaster.ReachedZones(lattice);
                reach.Add(lattice, zones);
                for (int z = 0; z < zones.Count; z++) {
                    List<SurfaceLattice> near;
                    if (!zoneReach.TryGetValue(zones[z], out near)) zoneReach.Add(zones[z], near = new List<SurfaceLattice>());
                    near.Add(lattice);
                    dirty.Add(zones[z]);
                }
            }
            List<SurfaceLattice> gone = new List<SurfaceLattice>();
            // Collected first for the same reason as the removed plans. A zone whose last lattice
            // goes drops out of zoneReach entirely.
            foreach (SurfaceLattice lattice in reach.Keys) if (!alive.Contains(lattice)) gone.Add(lattice);
            for (int i = 0; i < gone.Count; i++) {
                foreach (ZoneKey zone in reach[gone[i]]) {
                    List<SurfaceLattice> near = zoneReach[zone];
                    near.Remove(gone[i]);
                    if (near.Count == 0) zoneReach.Remove(zone);
                    dirty.Add(zone);
                }
                reach.Remove(gone[i]);
            }

            List<ZoneKey> rebuilt = new List<ZoneKey>(dirty);
            // Sorted by Z, then X, so the rebuild order and the returned list do not depend on
            // hash-set order.
            rebuilt.Sort(delegate(ZoneKey a, ZoneKey b) { return a.Z == b.Z ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z); });
            for (int i = 0; i < rebuilt.Count; i++) Rebuild(rebuilt[i], current, order);
            return rebuilt;
        }

        /// <summary>
        /// Whether the lattice reaches a terrain texture's look source -- carries a
        /// non-neutral look or a mouth or rapids. Only these lattices take part in a
        /// group and only they need their reach computed.
        /// </summary>
        public static bool ReachesLooks(SurfaceLattice lattice) {
            if (lattice == null) return false;
            for (int i = 0; i < lattice.Plans.Count; i++)
                if (!WaterLookRaster.Resolve(lattice.Plans[i].Look, false).RasterNeutral) return true;
            return WaterLookRaster.HasMouth(lattice) || WaterLookRaster.HasRapids(lattice);
        }

        static Dictionary<ZoneKey, Share> SharesOf(Member member) {
            Dictionary<ZoneKey, Share> byZone = new Dictionary<ZoneKey, Share>();
            // Creates a zone's share on first use, so only zones that receive something become
            // keys.
            Share At(ZoneKey zone) { Share s; if (!byZone.TryGetValue(zone, out s)) byZone.Add(zone, s = new Share()); return s; }
            Derivation derivation = member.Derivation;
            for (int i = 0; i < derivation.Boxes.Count; i++) At(derivation.Boxes[i].Zone).Boxes.Add(derivation.Boxes[i]);
            // A suppressed plan keeps its channel but drops its water: the carve still counts.
            if (!member.Suppressed) {
                for (int i = 0; i < derivation.Surfaces.Count; i++) At(derivation.Surfaces[i].Zone).Patches.Add(derivation.Surfaces[i]);
                // A merged fall is filed under its merged emitter's zone rather than its own.
                for (int i = 0; i < derivation.Falls.Count; i++) At(derivation.Falls[i].Merged != null ? derivation.Falls[i].Merged.Zone : derivation.Falls[i].Zone).Falls.Add(derivation.Falls[i]);
            }
            return byZone;
        }

        void Rebuild(ZoneKey zone, Dictionary<Guid, Member> current, Dictionary<SurfaceLattice, int> order) {
            List<Guid> owners;
            // A zone with no plans loses its group even if lattices still reach it. Reach alone
            // creates no group.
            if (!zonePlans.TryGetValue(zone, out owners) || owners.Count == 0) {
                zonePlans.Remove(zone);
                groups.Remove(zone);
                return;
            }
            // A stable order, so a reordered union of the same plans is the same group.
            owners.Sort();
            Group group = new Group();
            for (int i = 0; i < owners.Count; i++) {
                Share share = plans[owners[i]].ByZone[zone];
                // Each owner list grows in step with its content list, so BoxOwners[i] owns
                // Boxes[i]. Patches and falls follow the same rule.
                group.Boxes.AddRange(share.Boxes); for (int b = 0; b < share.Boxes.Count; b++) group.BoxOwners.Add(owners[i]);
                group.Patches.AddRange(share.Patches); for (int p = 0; p < share.Patches.Count; p++) group.PatchOwners.Add(owners[i]);
                group.Falls.AddRange(share.Falls); for (int f = 0; f < share.Falls.Count; f++) group.FallOwners.Add(owners[i]);
            }
            List<SurfaceLattice> near = null;
            List<SurfaceLattice> reached;
            if (zoneReach.TryGetValue(zone, out reached)) {
                // Lattice order, so the fingerprint does not depend on the order they were registered in.
                near = new List<SurfaceLattice>(reached);
                near.Sort(delegate(SurfaceLattice a, SurfaceLattice b) { return order[a].CompareTo(order[b]); });
            }
            // The group is built fresh and stored only when complete, so the previous group is
            // never modified.
            group.Fingerprint = MixLooks(ZoneFingerprint.Compute(group.Boxes, group.Patches, group.Falls, true), group, current, near);
            for (int i = 0; i < group.Patches.Count; i++) group.HasWaveWater = group.HasWaveWater || group.Patches[i].Triangles.Count > 0;
            groups[zone] = group;
        }

        /// <summary>The look sources behind the zone, folded into its fingerprint.</summary>
        static ulong MixLooks(ulong hash, Group group, Dictionary<Guid, Member> byId, List<SurfaceLattice> near) {
            List<SurfaceLattice> touched = new List<SurfaceLattice>();
            // A group's own plans first, then lattices that only reach the zone from outside.
            List<Guid> sources = new List<Guid>(group.PatchOwners);
            sources.AddRange(group.FallOwners);
            // A plan without a lattice folds its own look, liquid and rapids once per entry in
            // sources, which means once per patch and fall it owns.
            for (int i = 0; i < sources.Count; i++) {
                Member member;
                if (!byId.TryGetValue(sources[i], out member) || member.Document == null) continue;
                SurfaceLattice lattice = member.Derivation != null ? member.Derivation.Lattice : null;
                if (lattice == null) { hash = ZoneFingerprint.MixLook(hash, member.Document.Look); hash = ZoneFingerprint.MixLiquid(hash, member.Document.Liquid); hash = ZoneFingerprint.MixRapids(hash, member.Document); continue; }
                // Several plans on one lattice fold that lattice only once.
                if (touched.Contains(lattice)) continue;
                touched.Add(lattice);
                for (int s = 0; s < lattice.Plans.Count; s++) { hash = ZoneFingerprint.MixLook(hash, lattice.Plans[s].Look); hash = ZoneFingerprint.MixLiquid(hash, lattice.Plans[s].Liquid); hash = ZoneFingerprint.MixRapids(hash, lattice.Plans[s]); }
                hash = ZoneFingerprint.MixMouths(hash, lattice);
            }
            for (int i = 0; near != null && i < near.Count; i++) {
                // Lattices already folded in above are skipped.
                if (touched.Contains(near[i])) continue;
                // Outside lattices fold look, rapids and mouths, but not liquid.
                for (int s = 0; s < near[i].Plans.Count; s++) { hash = ZoneFingerprint.MixLook(hash, near[i].Plans[s].Look); hash = ZoneFingerprint.MixRapids(hash, near[i].Plans[s]); }
                hash = ZoneFingerprint.MixMouths(hash, near[i]);
            }
            return hash;
        }

        readonly Dictionary<ZoneKey, Group> groups = new Dictionary<ZoneKey, Group>();

        /// <summary>
        /// The bookkeeping behind each group: which plans reach each zone and which
        /// zones each plan reaches.
        /// </summary>
        readonly Dictionary<Guid, Kept> plans = new Dictionary<Guid, Kept>();
        readonly Dictionary<ZoneKey, List<Guid>> zonePlans = new Dictionary<ZoneKey, List<Guid>>();
        /// <summary>What each lattice reaches, and which lattices reach each zone.</summary>
        readonly Dictionary<SurfaceLattice, List<ZoneKey>> reach = new Dictionary<SurfaceLattice, List<ZoneKey>>();
        readonly Dictionary<ZoneKey, List<SurfaceLattice>> zoneReach = new Dictionary<ZoneKey, List<SurfaceLattice>>();

        /// <summary>One plan as the collector sees it this pass.</summary>
        public sealed class Member {
            public Guid PlanId;
            /// <summary>The plan's stamp; a change rebuilds its zones.</summary>
            public int Stamp;
            /// <summary>The plan itself; never stored past this pass.</summary>
            public PlanDocument Document;
            /// <summary>The plan's derivation.</summary>
            public Derivation Derivation;
            /// <summary>Whether the plan's water is suppressed; its boxes still count.</summary>
            public bool Suppressed;
        }

        /// <summary>Everything a zone draws or settles water from, merged once.</summary>
        public sealed class Group {
            public readonly List<VolumeBox> Boxes = new List<VolumeBox>();
            /// <summary>Each box's owning plan, index for index.</summary>
            public readonly List<Guid> BoxOwners = new List<Guid>();
            public readonly List<SurfacePatch> Patches = new List<SurfacePatch>();
            public readonly List<Guid> PatchOwners = new List<Guid>();
            public readonly List<FallEmitter> Falls = new List<FallEmitter>();
            public readonly List<Guid> FallOwners = new List<Guid>();
            /// <summary>Content fingerprint, looks included -- see <see cref="ZoneGroups"/>.</summary>
            public ulong Fingerprint;
            /// <summary>Whether any patch has triangles.</summary>
            public bool HasWaveWater;
        }

        /// <summary>What a plan contributed last pass, kept so its removal is undone exactly.</summary>
        sealed class Kept {
            public int Stamp;
            public Derivation Derivation;
            public bool Suppressed;
            public ZoneKey[] Zones;
            public Dictionary<ZoneKey, Share> ByZone;
        }

        /// <summary>One plan's share of one zone.</summary>
        sealed class Share {
            public readonly List<VolumeBox> Boxes = new List<VolumeBox>();
            public readonly List<SurfacePatch> Patches = new List<SurfacePatch>();
            public readonly List<FallEmitter> Falls = new List<FallEmitter>();
        }
    }
}
