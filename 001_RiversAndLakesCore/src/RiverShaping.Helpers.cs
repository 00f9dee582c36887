using System;
using System.Collections.Generic;
using System.Threading;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        /// <summary>Radius of the smallest waiver disc at an island arm's fork or rejoin, and the
        /// step and search radius the end searches walk in; also the knot spacing per metre of half
        /// width.</summary>
        private const float IslandWaiver = 8f;

        /// <summary>Clearance a cell needs beyond the river's half width.</summary>
        private const float ClearSlack = 1f;

        /// <summary>Length over which a source seeps up to its full flow, and the half window the
        /// meander's bed slope is measured over.</summary>
        private const float SeepLength = 32f;

        /// <summary>A share of the knot spacing short of a fixed knot under which no knot is laid,
        /// and the loose inset (metres) into a lake an end search falls back to.</summary>
        private const float FallSlope = 1f;

        /// <summary>Rounds of knot refinement at most.</summary>
        private const int KnotRounds = 4;

        /// <summary>Bed slope at and above which a river no longer meanders.</summary>
        private const float MeanderMaxSlope = 0.02f;

        /// <summary>Bed slope at and below which a river meanders fully.</summary>
        private const float MeanderFullSlope = 0.005f;

        /// <summary>The lean of each bend (the third harmonic's cosine share).</summary>
        private const float MeanderSkew = 0.03125f;

        /// <summary>The largest swing of a meander's bearing from the valley (radians).</summary>
        private const double MeanderAngle = 1.5;

        /// <summary>Share a bend's amplitude keeps each time its path leaves the room.</summary>
        private const float BendShrink = 0.6f;

        /// <summary>The widest corridor half a river is searched in.</summary>
        private const float MaxCorridor = 120f;

        /// <summary>Length of line one search window covers.</summary>
        private const float WindowSpan = 512f;

        /// <summary>The widest corridor half a detour round keep-outs may take.</summary>
        private const float MaxDetourCorridor = 160f;

        /// <summary>How far a sea mouth is carried on into the sea, and how far past the next
        /// window's start a window's search ends.</summary>
        private const float SeaReach = 64f;

        /// <summary>Share of its half width a squeezed stretch keeps.</summary>
        private const float SqueezeShare = 0.6f;

        /// <summary>The wider of the end searches into a lake.</summary>
        private const float WideSearch = 80f;

        /// <summary>Channel points closer than this to the last kept one are dropped.</summary>
        private const float MinPointGap = 0.5f;

        /// <summary>How far (metres) a fitted knot chain may stray from the profile in plan.</summary>
        private const float KnotPlanTolerance = 0.5f;

        /// <summary>How far (metres) a fitted knot chain may stray from the profile's level.</summary>
        private const float KnotLevelTolerance = 0.25f;

        /// <summary>
        /// Shapes the network against the fine terrain <paramref name="height"/>: one job per set
        /// of basins their lakes and rivers link together, run on up to <paramref name="threads"/>
        /// workers. Lakes and Rivers are indexed by network id (null where a body was never
        /// shaped); Basins hold what each job kept.
        /// </summary>
        internal static RiverShaping Shape(RiverNetwork net, WorldGrid grid, Func<float, float, float> height, WorldGenSettings settings, int threads)
        {
            if (net == null) throw new ArgumentNullException("net");
            if (grid == null) throw new ArgumentNullException("grid");
            if (height == null) throw new ArgumentNullException("height");
            if (settings == null) settings = new WorldGenSettings();
            RiverShaping shaping = new RiverShaping();
            World world = new World(net, grid, height, settings);
            for (int i = 0; i < net.Lakes.Count; i++) shaping.Lakes.Add(null);
            for (int i = 0; i < net.Rivers.Count; i++) shaping.Rivers.Add(null);

            // Network basins joined by a link are shaped together, so no job reads a body another
            // job is writing.
            Dictionary<int, int> parent = new Dictionary<int, int>();
            int Find(int b)
            {
                int p;
                if (!parent.TryGetValue(b, out p)) { parent[b] = b; return b; }
                while (p != b) { b = p; p = parent[b]; }
                return b;
            }
            void Join(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                // The smaller basin id is the root, so a set is named by its smallest basin.
                if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
            }
            foreach (NetworkLake lake in net.Lakes) Find(lake.Basin);
            foreach (NetworkRiver river in net.Rivers)
            {
                Find(river.Basin);
                if (river.SourceLake >= 0) Join(river.Basin, net.Lakes[river.SourceLake].Basin);
                if (river.EndLake >= 0) Join(river.Basin, net.Lakes[river.EndLake].Basin);
                if (river.SourceRiver >= 0) Join(river.Basin, net.Rivers[river.SourceRiver].Basin);
                if (river.EndRiver >= 0) Join(river.Basin, net.Rivers[river.EndRiver].Basin);
            }
            List<int> roots = new List<int>();
            foreach (int b in parent.Keys) if (Find(b) == b) roots.Add(b);
            roots.Sort();
            Dictionary<int, ShapedBasin> byRoot = new Dictionary<int, ShapedBasin>();
            foreach (int root in roots)
            {
                ShapedBasin basin = new ShapedBasin { Id = shaping.Basins.Count, NetworkBasin = root };
                shaping.Basins.Add(basin);
                byRoot[root] = basin;
            }
            // Lakes first, in id order, since rivers take their ends from them.
            foreach (NetworkLake lake in net.Lakes)
                byRoot[Find(lake.Basin)].Bodies.Add(new ShapedBody(ShapedBodyKind.Lake, lake.Id));
            // Then rivers, each after the river it joins or branches off, the larger first.
            List<NetworkRiver> order = new List<NetworkRiver>(net.Rivers);
            order.Sort(delegate (NetworkRiver a, NetworkRiver b)
            {
                float qa = a.Count > 0 ? a.Discharge[a.Count - 1] : 0f;
                float qb = b.Count > 0 ? b.Discharge[b.Count - 1] : 0f;
                return qa == qb ? a.Id.CompareTo(b.Id) : qb.CompareTo(qa);
            });
            bool[] placed = new bool[net.Rivers.Count];
            while (order.Count > 0)
            {
                int pick = -1;
                for (int i = 0; i < order.Count && pick < 0; i++)
                {
                    NetworkRiver r = order[i];
                    bool ready = (r.EndRiver < 0 || r.EndRiver == r.Id || placed[r.EndRiver])
                        && (r.SourceRiver < 0 || r.SourceRiver == r.Id || placed[r.SourceRiver]);
                    if (ready) pick = i;
                }
                // A loop of links has no ready river: the largest goes first.
                if (pick < 0) pick = 0;
                NetworkRiver next = order[pick];
                order.RemoveAt(pick);
                placed[next.Id] = true;
                byRoot[Find(next.Basin)].Bodies.Add(new ShapedBody(ShapedBodyKind.River, next.Id));
            }

            BasinJob[] jobs = new BasinJob[shaping.Basins.Count];
            for (int i = 0; i < jobs.Length; i++) jobs[i] = new BasinJob(world, shaping.Basins[i], shaping.Lakes, shaping.Rivers);
            int claimed = -1;
            Exception failure = null;
            ThreadStart worker = delegate
            {
                try
                {
                    int k;
                    while (Volatile.Read(ref failure) == null && (k = Interlocked.Increment(ref claimed)) < jobs.Length) jobs[k].Run();
                }
                catch (Exception e)
                {
                    Interlocked.CompareExchange(ref failure, e, null);
                }
            };
            int pool = Math.Max(1, Math.Min(threads, jobs.Length));
            if (pool == 1)
            {
                worker();
            }
            else
            {
                Thread[] workers = new Thread[pool];
                for (int i = 0; i < pool; i++)
                {
                    workers[i] = new Thread(worker) { IsBackground = true, Name = "RiversAndLakes river shaping " + i };
                    workers[i].Start();
                }
                foreach (Thread t in workers) t.Join();
            }
            if (failure != null) throw new InvalidOperationException("river shaping failed: " + failure.Message, failure);
            // Summed in basin order, so the totals do not depend on which worker ran what.
            foreach (BasinJob job in jobs) shaping.Stats.Add(job.Stats);
            return shaping;
        }

        /// <summary>Distance from <paramref name="p"/> to the segment a-b, with the foot point's
        /// share of the way from a to b in <paramref name="t"/>. A zero-length segment measures to
        /// a with t 0.</summary>
        private static float SegmentDistance(Float2 p, Float2 a, Float2 b, out float t)
        {
            Float2 ab = b - a;
            float lengthSq = ab.LengthSquared();
            t = lengthSq > 0f ? Math.Max(0f, Math.Min(1f, Float2.Dot(p - a, ab) / lengthSq)) : 0f;
            return Float2.Distance(p, a + ab * t);
        }

        /// <summary>A repeatable number in [0, 1) from the world's seed, a stream and an index.</summary>
        private static float Hash01(uint seed, int stream, int index)
        {
            uint h = Mix(seed ^ 0x9E3779B9u * (uint)stream);
            h = Mix(h ^ ((uint)index * 0x85EBCA6Bu + 0x27D4EB2Fu));
            // The top 24 bits fill a float's mantissa exactly.
            return (h >> 8) * (1f / 16777216f);
        }

        private static uint Mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            h *= 0xC2B2AE35u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>0 at <paramref name="a"/>, 1 at <paramref name="b"/>, smooth between; the edges
        /// may come in either order.</summary>
        private static float SmoothStep(float a, float b, float x)
        {
            if (a == b) return x < a ? 0f : 1f;
            float t = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return t * t * (3f - 2f * t);
        }

        private static double Sin(double a)
        {
            return Math.Sin(a);
        }

        private static double Cos(double a)
        {
            return Math.Cos(a);
        }

        /// <summary>Each raster node's distance in metres to the nearest marked node: 0 on a marked
        /// node, infinity when none is marked. Nearest marks are carried across the raster in two
        /// sweeps.</summary>
        private static float[] Distance(Raster r, bool[] marked)
        {
            int n = r.Count;
            int[] source = new int[n];
            float[] best = new float[n];
            for (int k = 0; k < n; k++)
            {
                source[k] = marked[k] ? k : -1;
                best[k] = marked[k] ? 0f : float.PositiveInfinity;
            }
            void Offer(int i, int j, int ni, int nj)
            {
                if (ni < 0 || nj < 0 || ni >= r.W || nj >= r.D) return;
                int from = source[nj * r.W + ni];
                if (from < 0) return;
                float dx = from % r.W - i;
                float dz = from / r.W - j;
                float d = dx * dx + dz * dz;
                int k = j * r.W + i;
                if (d < best[k])
                {
                    best[k] = d;
                    source[k] = from;
                }
            }
            for (int j = 0; j < r.D; j++)
            {
                for (int i = 0; i < r.W; i++)
                {
                    Offer(i, j, i - 1, j);
                    Offer(i, j, i - 1, j - 1);
                    Offer(i, j, i, j - 1);
                    Offer(i, j, i + 1, j - 1);
                }
                for (int i = r.W - 1; i >= 0; i--) Offer(i, j, i + 1, j);
            }
            for (int j = r.D - 1; j >= 0; j--)
            {
                for (int i = r.W - 1; i >= 0; i--)
                {
                    Offer(i, j, i + 1, j);
                    Offer(i, j, i + 1, j + 1);
                    Offer(i, j, i, j + 1);
                    Offer(i, j, i - 1, j + 1);
                }
                for (int i = 0; i < r.W; i++) Offer(i, j, i - 1, j);
            }
            float[] distance = new float[n];
            // Nodes are 2 m apart.
            for (int k = 0; k < n; k++) distance[k] = (float)Math.Sqrt(best[k]) * 2f;
            return distance;
        }

        /// <summary>Marks every raster node inside the polygon (even-odd, row by row); nodes
        /// already marked stay marked.</summary>
        private static void FillPolygon(Raster r, IReadOnlyList<Float2> polygon, bool[] inside)
        {
            if (polygon == null || polygon.Count < 3) return;
            List<float> crossings = new List<float>();
            for (int j = 0; j < r.D; j++)
            {
                float z = r.Z(j);
                crossings.Clear();
                for (int e = 0, f = polygon.Count - 1; e < polygon.Count; f = e++)
                {
                    Float2 a = polygon[e];
                    Float2 b = polygon[f];
                    // Half-open in z, as LakePolygon.Contains counts it.
                    if ((a.Y > z) != (b.Y > z)) crossings.Add(a.X + (z - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                crossings.Sort();
                for (int c = 0; c + 1 < crossings.Count; c += 2)
                {
                    int i0 = Math.Max(0, (int)Math.Floor((crossings[c] - r.X0) / 2f) + 1);
                    int i1 = Math.Min(r.W - 1, (int)Math.Ceiling((crossings[c + 1] - r.X0) / 2f) - 1);
                    for (int i = i0; i <= i1; i++)
                    {
                        float x = r.X(i);
                        if (x > crossings[c] && x < crossings[c + 1]) inside[j * r.W + i] = true;
                    }
                }
            }
        }

        /// <summary>How far inside the closed rim the point lies: its distance to the rim, negative
        /// outside.</summary>
        private static float Inset(Float2 p, IReadOnlyList<Float2> rim)
        {
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < rim.Count; i++)
            {
                float t;
                nearest = Math.Min(nearest, SegmentDistance(p, rim[i], rim[(i + 1) % rim.Count], out t));
            }
            return LakePolygon.Contains(p, rim) ? nearest : -nearest;
        }

        /// <summary>The profile points a knot chain picks, with their levels as heights.</summary>
        private static List<Float3> Positions(Profile p, List<int> knots)
        {
            List<Float3> positions = new List<Float3>(knots.Count);
            foreach (int k in knots) positions.Add(new Float3(p.Path[k].X, p.Level[k], p.Path[k].Y));
            return positions;
        }

        /// <summary>How far, as a share of the tolerances, the chain's spline over stretch
        /// <paramref name="segment"/> strays from the profile points it replaces; the worst point in
        /// <paramref name="worst"/>, -1 when the stretch has none between its knots.</summary>
        private static float Stray(Profile p, float[] along, List<int> knots, List<Float3> positions, int segment, out int worst)
        {
            int a = knots[segment];
            int b = knots[segment + 1];
            worst = -1;
            float span = along[b] - along[a];
            if (b - a < 2 || !(span > 0f)) return 0f;
            float most = 0f;
            for (int j = a + 1; j < b; j++)
            {
                float u = (along[j] - along[a]) / span;
                Float3 q = SplineEval.EvaluateSegment(positions, segment, u, false, SplineEval.DefaultTension);
                float dx = q.X - p.Path[j].X;
                float dz = q.Z - p.Path[j].Y;
                float stray = Math.Max((float)Math.Sqrt(dx * dx + dz * dz) / KnotPlanTolerance, Math.Abs(q.Y - p.Level[j]) / KnotLevelTolerance);
                if (stray > most)
                {
                    most = stray;
                    worst = j;
                }
            }
            return most;
        }

        /// <summary>One round of refinement: a knot goes in at the worst point of every stretch
        /// (fall stretches aside) whose spline strays past the tolerances. True when one was added.</summary>
        private static bool Refine(Profile p, float[] along, List<int> knots, HashSet<int> fallTops)
        {
            List<Float3> positions = Positions(p, knots);
            List<int> added = new List<int>();
            for (int s = 0; s + 1 < knots.Count; s++)
            {
                if (fallTops.Contains(knots[s])) continue;
                int worst;
                if (Stray(p, along, knots, positions, s, out worst) > 1f && worst >= 0) added.Add(worst);
            }
            bool changed = false;
            foreach (int k in added)
            {
                int at = knots.BinarySearch(k);
                if (at < 0)
                {
                    knots.Insert(~at, k);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Drops the knots the chain does without: an inner knot (not an end, fall top or
        /// fall foot) goes when the stretch left in its place stays within the spacing its half
        /// width allows, is no free fall, and its spline keeps to the tolerances.</summary>
        private static void Prune(Profile p, float[] along, List<int> knots, HashSet<int> fallTops, HashSet<int> fallFoots)
        {
            for (int i = 1; i + 1 < knots.Count; i++)
            {
                int k = knots[i];
                int a = knots[i - 1];
                int b = knots[i + 1];
                if (fallTops.Contains(k) || fallFoots.Contains(k) || fallTops.Contains(a)) continue;
                float cap = Math.Min(40f, Math.Max(2f, IslandWaiver * Math.Min(p.Half[a], p.Half[b])));
                if (along[b] - along[a] > cap) continue;
                Float3 pa = new Float3(p.Path[a].X, p.Level[a], p.Path[a].Y);
                Float3 pb = new Float3(p.Path[b].X, p.Level[b], p.Path[b].Y);
                if (FallDetector.IsFreeFall(FallDetector.ChordRun(pa, pb), pb.Y - pa.Y)) continue;
                List<int> trial = new List<int>(knots);
                trial.RemoveAt(i);
                List<Float3> positions = Positions(p, trial);
                bool fits = true;
                // The stretches on either side change shape too, since a spline segment leans on
                // the knots around it.
                for (int s = Math.Max(0, i - 2); s <= Math.Min(trial.Count - 2, i) && fits; s++)
                {
                    if (fallTops.Contains(trial[s])) continue;
                    int worst;
                    fits = Stray(p, along, trial, positions, s, out worst) <= 1f;
                }
                if (fits) knots.RemoveAt(i--);
            }
        }

        /// <summary>The stretch (knot s to s + 1) a station falls in, clamped to the chain.</summary>
        private static int StretchAt(float[] stations, float s)
        {
            int last = stations.Length - 2;
            int i = 0;
            while (i < last && stations[i + 1] <= s) i++;
            return i;
        }

        /// <summary>Spreads <paramref name="amount"/> of water over the knot stretches in
        /// proportion to how much of [from, to] each covers. What lies before the first knot or
        /// past the last goes to the end stretches; an empty span goes whole to the stretch it lies
        /// in.</summary>
        private static void Along(double[] gathered, float[] stations, float from, float to, float amount)
        {
            int count = stations.Length;
            if (count < 2 || !(amount > 0f)) return;
            int last = count - 2;
            if (!(to > from))
            {
                gathered[StretchAt(stations, from)] += amount;
                return;
            }
            double total = to - from;
            for (int i = 0; i <= last; i++)
            {
                double lo = Math.Max(from, stations[i]);
                double hi = Math.Min(to, stations[i + 1]);
                if (hi > lo) gathered[i] += amount * (hi - lo) / total;
            }
            double before = Math.Max(0.0, Math.Min(to, stations[0]) - from);
            double after = Math.Max(0.0, to - Math.Max(from, stations[count - 1]));
            gathered[0] += amount * before / total;
            gathered[last] += amount * after / total;
        }

        /// <summary>The knot chord (knot i to i + 1) nearest the point; 0 for fewer than two knots.</summary>
        private static int NearestSegment(Float3[] knots, Float2 at)
        {
            int nearest = 0;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                float t;
                float d = SegmentDistance(at, new Float2(knots[i].X, knots[i].Z), new Float2(knots[i + 1].X, knots[i + 1].Z), out t);
                if (d < best)
                {
                    best = d;
                    nearest = i;
                }
            }
            return nearest;
        }

        private sealed partial class BasinJob
        {
            /// <summary>
            /// The water profile along a path: station, ground, half width and a level that never
            /// rises downstream. The level follows the network's level along the line, held at or
            /// under the ground of the valley, pinned to the water the river starts in and ends in,
            /// and flat over the stretches inside that water (before Lead, after Trail).
            /// </summary>
            private Profile Levels(List<Float2> path, Corridor c, Links links, bool hillFall)
            {
                int n = path.Count;
                Profile p = new Profile
                {
                    Path = path,
                    Level = new float[n],
                    Station = new float[n],
                    Half = new float[n],
                    Ground = new float[n],
                };
                float[] target = new float[n];
                for (int i = 0; i < n; i++)
                {
                    Float2 q = path[i];
                    float s = c.StationAt(q);
                    p.Station[i] = s;
                    p.Half[i] = c.HalfAt(s);
                    float ground = c.Ground(q);
                    if (float.IsNaN(ground)) ground = H(q.X, q.Y);
                    p.Ground[i] = ground;
                    float along = c.PathLevelAt(s);
                    // The water stands no higher than the valley floor it runs on.
                    target[i] = float.IsNaN(ground) ? along : Math.Min(along, ground);
                }
                // A hill fall starts on its raised top, above the valley it falls into.
                if (hillFall) target[0] = Math.Max(target[0], c.LevelAt(p.Station[0]));

                int lead = 0;
                if (links.SourceLake != null && links.SourceLake.Rim != null)
                {
                    while (lead < n - 1 && LakePolygon.Contains(path[lead], links.SourceLake.Rim)) lead++;
                }
                else if (links.SourceRiver != null)
                {
                    float half;
                    while (lead < n - 1 && Float2.Distance(NearestOn(links.SourceRiver, path[lead], out half), path[lead]) <= half) lead++;
                }
                int trail = n - 1;
                if (links.Sea)
                {
                    while (trail > lead && p.Station[trail] > c.SeaStation) trail--;
                }
                else if (links.EndLake != null && links.EndLake.Rim != null)
                {
                    while (trail > lead && LakePolygon.Contains(path[trail], links.EndLake.Rim)) trail--;
                }
                else if (links.EndRiver != null)
                {
                    float half;
                    while (trail > lead && Float2.Distance(NearestOn(links.EndRiver, path[trail], out half), path[trail]) <= half) trail--;
                }
                p.Lead = lead;
                p.Trail = trail;

                float start = links.StartLevel;
                float end = links.EndLevel;
                int[] wl = new int[n];
                int[] wr = new int[n];
                for (int i = 0; i < n; i++)
                {
                    wl[i] = 1;
                    wr[i] = 1;
                    if (!float.IsNaN(start) && i < lead) target[i] = start;
                    if (!float.IsNaN(end) && i > trail) target[i] = end;
                }
                // The ends are pinned to the water they touch.
                if (!float.IsNaN(start)) { target[0] = start; wl[0] = wr[0] = 32; }
                if (!float.IsNaN(end)) { target[n - 1] = end; wl[n - 1] = wr[n - 1] = 32; }
                float[] level = Isotonic(target, wl, wr);
                for (int i = 0; i < n; i++)
                {
                    // Clamping to constants keeps the profile from rising downstream.
                    if (!float.IsNaN(start)) level[i] = Math.Min(level[i], start);
                    if (!float.IsNaN(end)) level[i] = Math.Max(level[i], end);
                    if (!float.IsNaN(start) && i < lead) level[i] = start;
                    if (!float.IsNaN(end) && i > trail) level[i] = end;
                }
                p.Level = level;
                return p;
            }

            /// <summary>
            /// The falls of a profile, lip to foot in ascending order: every run of steps at least
            /// the fall slope steep between Lead and Trail whose drop reaches what the waterfall
            /// setting asks (Many: 1 m, Few: the network's fall drop, None: its cascade drop) is cut
            /// into a fall by Sharpen. <paramref name="sharpened"/> counts the runs that had to be
            /// steepened.
            /// </summary>
            private List<KeyValuePair<int, int>> Falls(NetworkRiver nr, Profile p, Corridor c, out int sharpened)
            {
                sharpened = 0;
                List<KeyValuePair<int, int>> falls = new List<KeyValuePair<int, int>>();
                WorldGenWaterfalls mode = w.Settings.Waterfalls;
                float minDrop = mode == WorldGenWaterfalls.Many ? 1f
                    : mode == WorldGenWaterfalls.Few ? RiverNetwork.FallMinDrop : RiverNetwork.CascadeMinDrop;
                float[] level = p.Level;
                int n = p.Count;
                bool Steep(int k)
                {
                    float run = Float2.Distance(p.Path[k], p.Path[k + 1]);
                    return level[k] - level[k + 1] >= RiverNetwork.FallMinSlope * Math.Max(0.001f, run);
                }
                // Where the network marked a fall candidate, a step of the Many size is enough
                // unless the setting wants none.
                bool Candidate(int from, int to)
                {
                    if (mode == WorldGenWaterfalls.None) return false;
                    for (int k = from; k <= to; k++)
                    {
                        int at = Math.Min(nr.Count - 1, IndexAtStation(c, p.Station[k]) + c.LineOffset);
                        if (at >= 0 && (nr.Reach[at] & NetworkReach.FallCandidate) != 0) return true;
                    }
                    return false;
                }
                int lo = Math.Max(0, p.Lead);
                int hi = Math.Min(n - 1, p.Trail);
                int i = lo;
                while (i < hi)
                {
                    if (!Steep(i))
                    {
                        i++;
                        continue;
                    }
                    int j = i;
                    while (j < hi && Steep(j)) j++;
                    float drop = level[i] - level[j];
                    float length = 0f;
                    for (int k = i; k < j; k++) length += Float2.Distance(p.Path[k], p.Path[k + 1]);
                    KeyValuePair<int, int> fall;
                    if ((drop >= minDrop || (drop >= 1f && Candidate(i, j))) && Sharpen(p, i, j, out fall))
                    {
                        falls.Add(fall);
                        if (drop / Math.Max(0.001f, length) < 0.9f) sharpened++;
                        i = Math.Max(fall.Value, i + 1);
                        continue;
                    }
                    i = j;
                }
                return falls;
            }

            /// <summary>A depression lake's shore traced on the fine terrain, within a grid cell of
            /// its network rim: at the network level, or where the water would run on past that,
            /// at the highest level (found by halving) it stays inside. False where no such level
            /// or no valid rim comes of it.</summary>
            private bool Contour(NetworkLake nl, ShapedLake lake)
            {
                Float2[] rim = nl.Rim;
                if (rim == null || rim.Length < 3) return false;
                float margin = w.Grid.CellSize;
                float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
                foreach (Float2 q in rim) Grow(q.X, q.Y, margin + 4f, ref minX, ref minZ, ref maxX, ref maxZ);
                Raster r = new Raster(minX, minZ, maxX, maxZ);
                bool[] inside = new bool[r.Count];
                FillPolygon(r, rim, inside);
                float[] reach = Distance(r, inside);
                float[] ground = new float[r.Count];
                float bottom = float.PositiveInfinity;
                for (int k = 0; k < r.Count; k++)
                {
                    ground[k] = float.NaN;
                    if (reach[k] > margin) continue;
                    Float2 q = r.Centre(k);
                    ground[k] = H(q.X, q.Y);
                    if (inside[k] && ground[k] < bottom) bottom = ground[k];
                }
                // Water standing on the last ring the lake may take runs on past it.
                bool Leaks(float surface)
                {
                    for (int k = 0; k < r.Count; k++)
                        if (reach[k] <= margin && reach[k] > margin - 2f && ground[k] < surface) return true;
                    return false;
                }
                float level = nl.Level;
                if (Leaks(level))
                {
                    float low = bottom + 0.25f;
                    if (!(low < level) || Leaks(low)) return false;
                    float high = level;
                    for (int pass = 0; pass < 14; pass++)
                    {
                        float mid = 0.5f * (low + high);
                        if (Leaks(mid)) high = mid;
                        else low = mid;
                    }
                    level = low;
                }
                float[] f = new float[r.Count];
                for (int k = 0; k < r.Count; k++) f[k] = float.IsNaN(ground[k]) ? -1f : level - ground[k];
                List<Float2> loop = OuterContour(r, f);
                if (loop == null) return false;
                Float2[] shaped = SimplifyRim(loop, level);
                if (shaped == null) return false;
                lake.Rim = shaped;
                lake.Level = level;
                return true;
            }

            /// <summary>A basin lake's shore round the cells of its basin (its islands left out), at
            /// the basin's level: the line halfway between its outer cells and the ground beside
            /// them. False where no valid rim comes of it.</summary>
            private bool Basin(NetworkLake nl, ShapedLake lake)
            {
                int[] cells = nl.BasinCells;
                if (cells == null || cells.Length == 0) return false;
                WorldGrid g = w.Grid;
                HashSet<int> water = new HashSet<int>(cells);
                if (nl.BasinIslandCells != null) foreach (int k in nl.BasinIslandCells) water.Remove(k);
                float cs = g.CellSize;
                float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
                foreach (int k in cells) Grow(g.X(k % g.Width), g.Z(k / g.Width), 2f * cs, ref minX, ref minZ, ref maxX, ref maxZ);
                Raster r = new Raster(minX, minZ, maxX, maxZ);
                float Wet(int i, int j)
                {
                    return g.InGrid(i, j) && water.Contains(g.Index(i, j)) ? 1f : -1f;
                }
                float[] f = new float[r.Count];
                for (int k = 0; k < r.Count; k++)
                {
                    Float2 q = r.Centre(k);
                    float fx = (q.X - g.OriginX) / cs;
                    float fz = (q.Y - g.OriginZ) / cs;
                    int i = (int)Math.Floor(fx);
                    int j = (int)Math.Floor(fz);
                    float tx = fx - i;
                    float tz = fz - j;
                    float near = Wet(i, j) + (Wet(i + 1, j) - Wet(i, j)) * tx;
                    float far = Wet(i, j + 1) + (Wet(i + 1, j + 1) - Wet(i, j + 1)) * tx;
                    f[k] = near + (far - near) * tz;
                }
                List<Float2> loop = OuterContour(r, f);
                if (loop == null) return false;
                Float2[] shaped = SimplifyRim(loop, nl.Level);
                if (shaped == null) return false;
                lake.Rim = shaped;
                lake.Level = nl.Level;
                return true;
            }
        }
    }
}
