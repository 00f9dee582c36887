using System.Collections.Generic;
using System.Diagnostics;

namespace RiversAndLakes.Core
{
    /// <summary>Plans a whole world before anything is applied: network extraction, then shaping, then grouping into Apply runs.
    /// Pure: no game API, no terrain.</summary>
    public static class WorldGenPlanner
    {
        /// <summary>The result of a full plan: the basin lakes, the coarse hydrology network, the counts of the shaped plan
        /// bodies, their grouping and the effort measures.</summary>
        public sealed class Result
        {
            public RiverNetwork Network { get; set; }
            /// <summary>River bodies.</summary>
            public int Rivers { get; set; }
            /// <summary>Lake bodies.</summary>
            public int Lakes { get; set; }
            /// <summary>All knots over all bodies.</summary>
            public int Knots { get; set; }
            /// <summary>
            /// Effort measures in milliseconds, taken with Stopwatch.
            /// </summary>
            public double HydrologyMs { get; set; }
            public double NetworkMs { get; set; }
            public double ShapingMs { get; set; }

            /// <summary>The basin lakes (null when the option is off).</summary>
            public BasinLakes.Result Basins { get; set; }
            /// <summary>
            /// Measured even when basin lakes are off; it then covers only the settings check.
            /// </summary>
            public double BasinMs { get; set; }
            /// <summary>The groups in placement order.</summary>
            public List<WorldGenGroup> Groups { get; private set; }

            public Result() { Groups = new List<WorldGenGroup>(); }
        }

        /// <summary>Basin lakes (when settings.BasinLakes) → hydrology → network.
        /// <paramref name="times"/> collects the effort measures when given.</summary>
        public static RiverNetwork Network(WorldGrid grid, WorldGenSettings settings,
            out WorldHydrology hydrology, out BasinLakes.Result basins, Result times)
        {
            if (grid == null) throw new System.ArgumentNullException("grid");
            // A null settings object falls back to the defaults, which have basin lakes on.
            if (settings == null) settings = new WorldGenSettings();

            var timer = Stopwatch.StartNew();
            // Basins are picked first because the hydrology then runs on their burned grid instead
            // of the raw one.
            basins = settings.BasinLakes ? BasinLakes.Pick(grid, settings) : null;
            double basinMs = timer.Elapsed.TotalMilliseconds;
            timer.Restart();
            hydrology = WorldHydrology.Compute(basins != null ? basins.Burned : grid, settings);
            double hydrologyMs = timer.Elapsed.TotalMilliseconds;
            timer.Restart();
            // The network gets the basin lakes only when they were picked; otherwise it gets null.
            RiverNetwork network = RiverNetwork.Build(hydrology, settings, basins != null ? (IReadOnlyList<BasinLake>)basins.Lakes : null);
            // Timings and results are recorded only when a Result is passed. The public overloads
            // pass none.
            if (times != null) { times.Basins = basins; times.BasinMs = basinMs; times.HydrologyMs = hydrologyMs; times.NetworkMs = timer.Elapsed.TotalMilliseconds; times.Network = network; }
            return network;
        }

        /// <summary>Network extraction: settings with BasinLakes add the basin lakes first, whose burned grid
        /// is the basis of the hydrology.</summary>
        public static RiverNetwork Network(WorldGrid grid, WorldGenSettings settings, out WorldHydrology hydrology, out BasinLakes.Result basins)
        {
            return Network(grid, settings, out hydrology, out basins, null);
        }

        public static RiverNetwork Network(WorldGrid grid, WorldGenSettings settings, out WorldHydrology hydrology)
        {
            BasinLakes.Result basins;
            return Network(grid, settings, out hydrology, out basins);
        }

        /// <summary>Full plan: network → <paramref name="shaper"/> → groups.</summary>
        public static Result Plan(WorldGrid grid, WorldGenSettings settings, IWorldShaper shaper)
        {
            if (grid == null) throw new System.ArgumentNullException("grid");
            if (shaper == null) throw new System.ArgumentNullException("shaper");
            if (settings == null) settings = new WorldGenSettings();

            var result = new Result();
            WorldHydrology hydrology;
            BasinLakes.Result basins;
            var timer = Stopwatch.StartNew();
            RiverNetwork network = Network(grid, settings, out hydrology, out basins, result);

            // Network has already stored its timings in result, so only shaping is measured here.
            timer.Restart();
            var bodies = shaper.Shape(grid, hydrology, network, settings);
            result.ShapingMs = timer.Elapsed.TotalMilliseconds;

            foreach (GeneratedBody body in bodies)
            {
                // Any kind other than Lake counts as a river.
                if (body.Kind == PlanKind.Lake) result.Lakes++; else result.Rivers++;
                result.Knots += body.Knots.Count;
            }
            result.Groups.AddRange(Group(bodies));

            return result;
        }

        /// <summary>Groups spec bodies into plan groups: lakes and rivers that are connected through
        /// <c>After</c> references form one group; within a group, lakes go first (ascending key), then rivers by descending
        /// discharge, skipping bodies whose dependencies have not been placed yet and falling back to the first remaining river if none is placeable.
        /// Groups are ordered by distance from the spawn point, then by key.</summary>
        public static List<WorldGenGroup> Group(IReadOnlyList<GeneratedBody> bodies)
        {
            if (bodies == null) throw new System.ArgumentNullException("bodies");
            var sorted = new List<GeneratedBody>(bodies);
            // Sorting by key makes the roots, the component order and the group keys independent
            // of the input order.
            sorted.Sort(delegate(GeneratedBody a, GeneratedBody b) { return a.Key.CompareTo(b.Key); });

            // After references to keys outside the spec do not constitute an edge.
            var index = new Dictionary<int, int>();
            // When keys repeat, the later body in key order takes the index.
            for (int i = 0; i < sorted.Count; i++) index[sorted[i].Key] = i;

            // Union-Find over connected bodies.
            int[] parent = new int[sorted.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Path halving: each step points the node at its grandparent.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            for (int i = 0; i < sorted.Count; i++)
            {
                foreach (int after in sorted[i].After)
                {
                    int other;
                    if (!index.TryGetValue(after, out other)) continue;
                    int a = Find(i), b = Find(other);
                    // The smaller index becomes the root, so every root is the body with the
                    // smallest key in its component.
                    if (a != b) parent[System.Math.Max(a, b)] = System.Math.Min(a, b);
                }
            }

            // Components in ascending order of their smallest key (the sort order above).
            var components = new List<List<int>>();
            var root = new Dictionary<int, int>();
            // Components are created in ascending order of their smallest key, so component[0]
            // supplies the group key.
            for (int i = 0; i < sorted.Count; i++)
            {
                int r = Find(i);
                int c;
                if (!root.TryGetValue(r, out c)) { c = components.Count; root[r] = c; components.Add(new List<int>()); }
                components[c].Add(i);
            }

            var groups = new List<WorldGenGroup>(components.Count);
            foreach (List<int> component in components)
            {
                var group = new WorldGenGroup { Key = sorted[component[0]].Key, Distance = float.PositiveInfinity };
                var done = new HashSet<int>();
                var rivers = new List<GeneratedBody>();
                // Lakes first, in ascending key.
                foreach (int i in component)
                {
                    GeneratedBody body = sorted[i];
                    foreach (Float3 knot in body.Knots)
                    {
                        // Measured from the world origin in the XZ plane, in double precision: a
                        // knot at X 3, Z 4 gives 5.
                        group.Distance = System.Math.Min(group.Distance, (float)System.Math.Sqrt(knot.X * (double)knot.X + knot.Z * (double)knot.Z));
                    }
                    if (body.Kind == PlanKind.Lake)
                    {
                        group.Bodies.Add(body);
                        done.Add(body.Key);
                    }
                    else rivers.Add(body);
                }
                rivers.Sort(delegate(GeneratedBody a, GeneratedBody b)
                {
                    // Larger discharge comes first; equal discharge is ordered by ascending key.
                    return a.Discharge == b.Discharge ? a.Key.CompareTo(b.Key) : b.Discharge.CompareTo(a.Discharge);
                });
                while (rivers.Count > 0)
                {
                    int pick = -1;
                    // The first ready river in discharge order wins. A dependency cycle leaves no
                    // river ready, and the fallback below then takes the head of the list.
                    for (int i = 0; i < rivers.Count && pick < 0; i++)
                    {
                        bool ready = true;
                        foreach (int after in rivers[i].After)
                        {
                            // Only references to bodies inside the spec can hold a river back,
                            // because keys outside were never indexed. Connected bodies share a
                            // component, so every such key lies in this group.
                            if (index.ContainsKey(after) && !done.Contains(after)) { ready = false; break; }
                        }
                        if (ready) pick = i;
                    }
                    if (pick < 0) pick = 0; // broken dependency chain: keep going instead of stalling
                    group.Bodies.Add(rivers[pick]);
                    done.Add(rivers[pick].Key);
                    rivers.RemoveAt(pick);
                }
                groups.Add(group);
            }

            groups.Sort(delegate(WorldGenGroup a, WorldGenGroup b)
            {
                // The nearest group comes first; equal distances are ordered by key.
                return a.Distance == b.Distance ? a.Key.CompareTo(b.Key) : a.Distance.CompareTo(b.Distance);
            });
            return groups;
        }

        /// <summary>Removes bodies with any <c>After</c> reference outside the spec.
        /// Iterated: removing one body can orphan its dependents.</summary>
        public static List<GeneratedBody> WithoutOrphans(IReadOnlyList<GeneratedBody> bodies)
        {
            // A null bodies argument makes the List constructor throw.
            var kept = new List<GeneratedBody>(bodies);
            bool removed = true;
            while (removed)
            {
                removed = false;
                // The key set is rebuilt on each pass, so a body that refers to one removed in the
                // same pass survives until the next pass. Example: river 5 names river 4, and
                // river 4 names missing lake 7. Pass one removes 4, pass two removes 5, and pass
                // three removes nothing.
                var keys = new HashSet<int>();
                foreach (GeneratedBody body in kept) keys.Add(body.Key);
                // Runs backwards so that RemoveAt does not shift bodies not yet visited.
                for (int i = kept.Count - 1; i >= 0; i--)
                {
                    foreach (int after in kept[i].After)
                    {
                        if (!keys.Contains(after)) { kept.RemoveAt(i); removed = true; break; }
                    }
                }
            }
            return kept;
        }
    }
}
