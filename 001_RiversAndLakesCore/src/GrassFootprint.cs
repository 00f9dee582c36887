using System;
using System.Collections.Generic;
using RiversAndLakes.Core.Waves;

namespace RiversAndLakes.Core {
    /// <summary>
    /// Caches, per surface lattice with at least one hiding plan, which plans hide grass, plus a
    /// box around each lattice for change reporting.
    /// </summary>
    public sealed class GrassFootprint {
        public const float HideAbove = 0.25f;

        public static readonly GrassFootprint None = new GrassFootprint(new Entry[0]);

        private sealed class Entry {
            public SurfaceLattice Lattice;
            public bool[] Hides;
            public ulong Key;
            public Float4 Box;
        }

        private readonly Entry[] entries;
        private readonly float minX;
        private readonly float minZ;
        private readonly float maxX;
        private readonly float maxZ;

        private GrassFootprint(Entry[] entries) {
            this.entries = entries;
            // Starting inverted means an empty footprint's bounds reject every point, so None
            // never hides anything.
            minX = minZ = float.PositiveInfinity;
            maxX = maxZ = float.NegativeInfinity;
            foreach (Entry entry in entries) {
                minX = Math.Min(minX, entry.Box.X);
                minZ = Math.Min(minZ, entry.Box.Y);
                maxX = Math.Max(maxX, entry.Box.Z);
                maxZ = Math.Max(maxZ, entry.Box.W);
            }
        }

        // One key per lattice, built from its plans and which of them hide, so a rebuild that produces an
        // identical surface matches the old one's footprint.
        public static GrassFootprint Build(IReadOnlyList<SurfaceLattice> lattices, Func<Guid, bool> hides, float oceanLevel) {
            if (lattices == null) throw new ArgumentNullException("lattices");
            if (hides == null) throw new ArgumentNullException("hides");
            List<Entry> entries = new List<Entry>();
            foreach (SurfaceLattice lattice in lattices) {
                if (lattice == null) continue;
                IReadOnlyList<PlanDocument> plans = lattice.Plans;
                bool[] hide = new bool[plans.Count];
                bool any = false;
                ulong key = ShoreWorld.ComponentKey(plans, oceanLevel, true, lattice.Contacts);
                for (int i = 0; i < plans.Count; i++) {
                    hide[i] = hides(plans[i].PlanId);
                    any |= hide[i];
                    // Folds each plan's hide flag into the key with the 64-bit FNV prime, so the
                    // same plans with a different hide choice give a different key.
                    key = (key ^ (hide[i] ? 1UL : 0UL)) * 1099511628211UL;
                }
                // A lattice with no hiding plan can never hide grass, so it gets no entry and no
                // box.
                if (!any) continue;
                // The box is the lattice's grid, one cell wider on each side.
                entries.Add(new Entry {
                    Lattice = lattice,
                    Hides = hide,
                    Key = key,
                    Box = new Float4(lattice.MinI - 1, lattice.MinJ - 1,
                                     lattice.MinI + lattice.GridWidth + 1, lattice.MinJ + lattice.GridHeight + 1)
                });
            }
            // Every empty result returns the shared None instance.
            return entries.Count == 0 ? None : new GrassFootprint(entries.ToArray());
        }

        // Grass is hidden where a non-drape cell of a hiding plan lies over the ground at most HideAbove below it.
        public bool Hides(float x, float groundY, float z) {
            // Written as negated comparisons so a NaN coordinate fails the bounds test and returns
            // false.
            if (!(x >= minX) || !(x < maxX) || !(z >= minZ) || !(z < maxZ)) return false;
            int i = (int)Math.Floor(x);
            int j = (int)Math.Floor(z);
            foreach (Entry entry in entries) {
                SurfaceLattice lattice = entry.Lattice;
                if (!lattice.MightCover(x, z)) continue;
                int start, count;
                lattice.ColumnCells(i, j, out start, out count);
                for (int k = start; k < start + count; k++) {
                    // Drape cells and cells with negative distance never hide grass, whatever plan
                    // dominates them.
                    if ((lattice.Flags(k) & SurfaceLattice.CellFlags.Drape) != 0) continue;
                    if (lattice.Distance(k) < 0f) continue;
                    if (!entry.Hides[lattice.DominantPlan(k)]) continue;
                    // Grass hides when the ground is no more than HideAbove above the cell height,
                    // e.g. height 2.0 hides ground up to 2.25.
                    if (groundY <= lattice.Height(k) + HideAbove) return true;
                }
            }
            return false;
        }

        // The boxes holding a key on only one side, none where the keys agree: a rebuild that lands on the
        // same surface as the one it replaced adds nothing.
        public static void Changed(GrassFootprint before, GrassFootprint after, List<Float4> boxes) {
            // A null footprint counts as None, so a first build reports every box of the new
            // footprint.
            if (boxes == null) throw new ArgumentNullException("boxes");
            if (before == null) before = None;
            if (after == null) after = None;
            Unmatched(before, after, boxes);
            // Run both ways so boxes of removed lattices and added lattices are both reported;
            // keys only on one side add a box each.
            Unmatched(after, before, boxes);
        }

        private static void Unmatched(GrassFootprint from, GrassFootprint other, List<Float4> boxes) {
            foreach (Entry entry in from.entries) {
                bool match = false;
                // Matching goes by key alone, so a lattice that moved but hashes the same adds no
                // box.
                foreach (Entry twin in other.entries) match |= twin.Key == entry.Key;
                if (!match) boxes.Add(entry.Box);
            }
        }
    }
}
