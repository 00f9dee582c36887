using System;
using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The parts of the plan workspace shared by every draft: the connectable
    /// geometry each draft's level snap searches, the reach radius both the snap and
    /// connect mode honour, and the ocean level drafts regenerate against. Each draft is
    /// its own <see cref="SplineDraft"/>; everything shared between them lives here.</summary>
    internal static class PlanModeSession
    {
        /// <summary>
        /// Read on every access, so a change to the server setting reaches the snap and connect
        /// mode without restarting the session.
        /// </summary>
        public static float ConnectRadius => ServerSettings.LinkRadius;

        public static float OceanLevel = 0f;

        /// <summary>The geometry every draft's level snap is allowed to reach for, with the
        /// plan owning each chain. Each draft excludes its own entry
        /// (<see cref="ConnectableFor(Guid, Liquid)"/>) — a river never snaps to itself —
        /// so editing one draft refilters this small list rather than rebuilding it.
        /// <see cref="SetConnectable"/> is the single place that change enters: it swaps
        /// the geometry and re-versions the filtered view.</summary>
        private static readonly List<ConnectionFinder.Chain> ConnectableGeometry = new List<ConnectionFinder.Chain>();
        private static readonly List<Guid> ConnectableOwners = new List<Guid>();
        /// <summary>
        /// Bumped by both setters; a cached filtered view whose version differs is rebuilt on its
        /// next request.
        /// </summary>
        private static int s_connectableVersion;

        public static void SetConnectable(List<ConnectionFinder.Chain> chains, List<Guid> owners)
        {
            // Cleared and refilled in place, so callers holding these lists keep seeing current
            // contents; the two lists stay index-aligned, owner i owning chain i.
            ConnectableGeometry.Clear();
            ConnectableGeometry.AddRange(chains);
            ConnectableOwners.Clear();
            ConnectableOwners.AddRange(owners);
            s_connectableVersion++;
        }

        /// <summary>The per-owner joint shapes — the shape each water will settle for —
        /// which stand in for the stored geometry of their owners, plus the previews
        /// among them, kept in sorted order.</summary>
        private static Dictionary<Guid, ConnectionFinder.Chain> s_jointChains = new Dictionary<Guid, ConnectionFinder.Chain>();
        private static readonly List<Guid> s_jointNew = new List<Guid>();

        /// <summary>Installs the per-owner joint shapes, collects the previews among them
        /// and re-versions the shared filter.</summary>
        public static void SetJointChains(Dictionary<Guid, ConnectionFinder.Chain> chains)
        {
            // The dictionary is kept by reference, not copied: later changes to it by the caller
            // are only picked up by the filter after another setter bumps the version.
            s_jointChains = chains;
            s_jointNew.Clear();
            foreach (Guid id in chains.Keys)
            {
                if (PreviewIds.IsPreview(id))
                    s_jointNew.Add(id);
            }
            // Sorted so the previews are appended in the same order every rebuild, which decides
            // the winner under coincident geometry.
            s_jointNew.Sort();
            s_connectableVersion++;
        }

        /// <summary>One Connectable view, shared by every draft: the connectable geometry of
        /// one liquid minus <paramref name="excluded"/> itself. Its <see cref="Version"/>
        /// follows the geometry version, and the view is rebuilt whenever the version, the
        /// excluded plan or the liquid changes.</summary>
        internal sealed class Connectable
        {
            public readonly List<ConnectionFinder.Chain> Chains = new List<ConnectionFinder.Chain>();
            public readonly List<Guid> Owners = new List<Guid>();
            public Guid Excluded;
            public Liquid Liquid;
            /// <summary>
            /// Starts at -1, which never equals the version counter (0 or more), so the first
            /// request always builds.
            /// </summary>
            public int Version = -1;

            public int IndexOf(Guid plan) => Owners.IndexOf(plan);
        }

        /// <summary>
        /// A single shared instance: asking for a different excluded plan or liquid rebuilds it, so
        /// a caller must not keep using the view across such a request.
        /// </summary>
        private static readonly Connectable s_filtered = new Connectable();

        public static Connectable ConnectableFor(Guid excluded, Liquid liquid = Liquid.Water)
        {
            if (s_filtered.Version != s_connectableVersion || s_filtered.Excluded != excluded
                || s_filtered.Liquid != liquid)
            {
                s_filtered.Chains.Clear();
                s_filtered.Owners.Clear();
                // Links join per liquid. The stored geometry comes first, each owner
                // wearing its joint shape where it has one, then the previews holding
                // joint shapes in sorted order; under coincident geometry the first
                // candidate wins.
                for (int i = 0; i < ConnectableGeometry.Count && i < ConnectableOwners.Count; i++)
                {
                    Guid owner = ConnectableOwners[i];
                    // A joint shape replaces the stored chain for its owner; a null chain in
                    // either source is skipped.
                    var chain = s_jointChains.TryGetValue(owner, out var joint) ? joint : ConnectableGeometry[i];
                    if (owner == excluded || chain == null || chain.Liquid != liquid)
                        continue;
                    s_filtered.Chains.Add(chain);
                    s_filtered.Owners.Add(owner);
                }

                // Previews are stored only in the joint map, so they come after all stored
                // geometry and are never listed twice.
                foreach (var owner in s_jointNew)
                {
                    if (!s_jointChains.TryGetValue(owner, out var chain) || owner == excluded || chain == null || chain.Liquid != liquid)
                        continue;
                    s_filtered.Chains.Add(chain);
                    s_filtered.Owners.Add(owner);
                }

                s_filtered.Excluded = excluded;
                s_filtered.Liquid = liquid;
                s_filtered.Version = s_connectableVersion;
            }
            return s_filtered;
        }

    }
}
