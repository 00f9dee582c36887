using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The rest-surface field the waves read one window of water through. For every cell: the
    /// signed distance from the shore line (positive over water, negative over dry ground), the
    /// shore normal pointing out over the water, the water depth (negative over dry ground), the
    /// wave travel time τ from the shore line out along the water with its slope τ' (one over the
    /// shallow-water celerity), and the lake wave scale the water's fetch allows. Built from one
    /// <see cref="ShoreFieldInput"/> and sampled bilinearly at plan positions.
    /// </summary>
    public sealed class ShoreField
    {
        private const float Gravity = 9.81f;

        /// <summary>Effective lake radius, in metres, at which the fetch lets lake waves reach full size.</summary>
        public const float FullFetch = 120f;

        /// <summary>
        /// The distance given to water with no shore anywhere in its window, and (negated) to dry
        /// ground with no water in its window.
        /// </summary>
        public const float FarDistance = 1000f;

        private ShoreField(int originI, int originJ, int width, int height)
        {
            OriginI = originI;
            OriginJ = originJ;
            Width = width;
            Height = height;
        }

        /// <summary>World-space origin: cell i spans [OriginI + i, OriginI + i + 1).</summary>
        public int OriginI { get; }

        /// <summary>World-space origin: cell j spans [OriginJ + j, OriginJ + j + 1).</summary>
        public int OriginJ { get; }

        /// <summary>Number of cells along x.</summary>
        public int Width { get; }

        /// <summary>Number of cells along z.</summary>
        public int Height { get; }

        /// <summary>Signed distance from the shore line per cell: positive over water, negative over dry ground.</summary>
        public float[] Distance { get; private set; }

        /// <summary>Wave travel time from the shore line per cell, in seconds; negative over dry ground.</summary>
        public float[] Tau { get; private set; }

        /// <summary>The slope of τ per metre: one over the shallow-water celerity.</summary>
        public float[] TauSlope { get; private set; }

        /// <summary>The shore normal per cell, pointing from the shore out over the water; zero where there is no shore.</summary>
        public float[] NormalX { get; private set; }

        public float[] NormalZ { get; private set; }

        /// <summary>Water depth per cell: the level over the bed, negative over dry ground.</summary>
        public float[] Depth { get; private set; }

        /// <summary>The lake wave scale per cell, 0 to 1 from the lake's fetch; 0 on rivers and ocean.</summary>
        public float[] LakeScale { get; private set; }

        /// <summary>The cells (indices into this window) the field could not answer because their ground is not known.</summary>
        public IReadOnlyList<int> MissingCells { get; private set; }

        /// <summary>Whether every cell the water needs had its ground.</summary>
        public bool Complete => MissingCells.Count == 0;

        // The current's own layers, kept when the field was built with its wake; null otherwise.
        private float[] speed, turbulence, plunge;

        /// <summary>
        /// The lake wave scale a fetch allows: fetch-limited wave height grows with the square
        /// root of the fetch, up to full size at <see cref="FullFetch"/>. The fetch is a lake's
        /// effective radius in metres.
        /// </summary>
        public static float FetchFactor(float fetch)
        {
            if (!(fetch > 0f)) return 0f;
            return (float)Math.Sqrt(Math.Min(fetch / FullFetch, 1f));
        }

        /// <summary>
        /// Builds the field over the input's window. The bed is the cave floor where there is
        /// one, else the ground. With <paramref name="wake"/> the field also carries the current's
        /// speed, turbulence and plunge into its samples.
        /// </summary>
        public static ShoreField Build(ShoreFieldInput input, WaveParams parameters, bool wake)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            int w = input.Width, h = input.Height, n = w * h;
            var field = new ShoreField(input.OriginI, input.OriginJ, w, h);

            var level = new float[n];
            var bed = new float[n];
            var wet = new bool[n];
            var lake = new bool[n];
            for (int k = 0; k < n; k++)
            {
                bed[k] = input.CaveFloor != null && !float.IsNaN(input.CaveFloor[k]) ? input.CaveFloor[k] : input.Ground[k];
                byte owner = input.Owner[k];
                float l = owner != ShoreFieldInput.OwnerNone ? input.WaterLevel[k] : float.NaN;
                bool lakeLevelOnly = float.IsNaN(l) && input.LakeLevel != null && !float.IsNaN(input.LakeLevel[k]);
                if (lakeLevelOnly) l = input.LakeLevel[k];
                level[k] = l;
                wet[k] = !float.IsNaN(l) && (float.IsNaN(bed[k]) || l > bed[k]);
                lake[k] = wet[k] && (owner == ShoreFieldInput.OwnerLake || lakeLevelOnly);
            }

            // Cells whose ground is unknown: wet ones, and dry ones on the water's edge, where the
            // shore line cannot be placed.
            var missing = new List<int>();
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int k = j * w + i;
                    if (!float.IsNaN(bed[k])) continue;
                    if (wet[k] || (i > 0 && wet[k - 1]) || (i < w - 1 && wet[k + 1])
                        || (j > 0 && wet[k - w]) || (j < h - 1 && wet[k + w]))
                        missing.Add(k);
                }
            field.MissingCells = missing;

            // The nearest dry cell of every cell, and the nearest wet cell of every cell.
            var notWet = new bool[n];
            for (int k = 0; k < n; k++) notWet[k] = !wet[k];
            int[] nearestDry = NearestSites(notWet, w, h);
            int[] nearestWet = NearestSites(wet, w, h);

            var distance = new float[n];
            var normalX = new float[n];
            var normalZ = new float[n];
            var depth = new float[n];
            for (int k = 0; k < n; k++)
            {
                int i = k % w, j = k / w;
                // The shore line runs halfway between a wet and a dry cell centre.
                int site = wet[k] ? nearestDry[k] : nearestWet[k];
                if (site < 0)
                {
                    distance[k] = wet[k] ? FarDistance : -FarDistance;
                }
                else
                {
                    float dx = i - site % w, dz = j - site / w;
                    distance[k] = (wet[k] ? 1f : -1f) * ((float)Math.Sqrt(dx * dx + dz * dz) - 0.5f);
                }
                // Dry ground is measured against the level of its nearest water.
                float l = wet[k] ? level[k] : (nearestWet[k] >= 0 ? level[nearestWet[k]] : float.NaN);
                if (float.IsNaN(bed[k]))
                    depth[k] = wet[k] ? parameters.HMin : 0f;
                else
                    depth[k] = float.IsNaN(l) ? 0f : l - bed[k];
            }

            // The normal is the distance's gradient, which points out over the water on both
            // sides of the shore line. It is shortened only where it would run past unit length, so
            // it stays short where shores on several sides meet.
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int k = j * w + i;
                    int i0 = Math.Max(i - 1, 0), i1 = Math.Min(i + 1, w - 1);
                    int j0 = Math.Max(j - 1, 0), j1 = Math.Min(j + 1, h - 1);
                    float gx = i1 > i0 ? (distance[j * w + i1] - distance[j * w + i0]) / (i1 - i0) : 0f;
                    float gz = j1 > j0 ? (distance[j1 * w + i] - distance[j0 * w + i]) / (j1 - j0) : 0f;
                    // Steps onto or off the far distance are no gradient at all.
                    if (Math.Abs(gx) > 2f) gx = 0f;
                    if (Math.Abs(gz) > 2f) gz = 0f;
                    float length = (float)Math.Sqrt(gx * gx + gz * gz);
                    float shorten = length > 1f ? 1f / length : 1f;
                    normalX[k] = gx * shorten;
                    normalZ[k] = gz * shorten;
                }

            // Shallow-water celerity √(g·h), floored at HMin and capped at CMax, as the lake waves use it.
            float shoreSlope = 1f / Math.Min((float)Math.Sqrt(Gravity * parameters.HMin), parameters.CMax);
            var tauSlope = new float[n];
            for (int k = 0; k < n; k++)
                tauSlope[k] = wet[k]
                    ? 1f / Math.Min((float)Math.Sqrt(Gravity * Math.Max(depth[k], parameters.HMin)), parameters.CMax)
                    : shoreSlope;

            field.Distance = distance;
            field.NormalX = normalX;
            field.NormalZ = normalZ;
            field.Depth = depth;
            field.TauSlope = tauSlope;
            field.Tau = TravelTimes(wet, distance, tauSlope, w, h);
            field.LakeScale = LakeScales(input, wet, lake, nearestWet, w, h);
            if (wake)
            {
                field.speed = input.Speed;
                field.turbulence = input.Turbulence;
                field.plunge = input.Plunge;
            }
            return field;
        }

        /// <summary>
        /// Bilinear sample at a plan position. Cell centres sit at Origin + (i + 0.5, j + 0.5);
        /// positions clamp to the window at its edges. The normal comes back unit length, and its
        /// coherence is how much the four normals blended agree (1 where they point one way).
        /// </summary>
        public ShoreSample Sample(float x, float z)
        {
            double u = x - OriginI - 0.5, v = z - OriginJ - 0.5;
            double u0 = Math.Floor(u), v0 = Math.Floor(v);
            float fx = (float)(u - u0), fz = (float)(v - v0);
            int i0 = ClampIndex((int)u0, Width), i1 = ClampIndex((int)u0 + 1, Width);
            int j0 = ClampIndex((int)v0, Height), j1 = ClampIndex((int)v0 + 1, Height);
            int k00 = j0 * Width + i0, k10 = j0 * Width + i1, k01 = j1 * Width + i0, k11 = j1 * Width + i1;
            float nx = Lerp(NormalX, k00, k10, k01, k11, fx, fz);
            float nz = Lerp(NormalZ, k00, k10, k01, k11, fx, fz);
            float length = (float)Math.Sqrt(nx * nx + nz * nz);
            var sample = new ShoreSample
            {
                D = Lerp(Distance, k00, k10, k01, k11, fx, fz),
                Tau = Lerp(Tau, k00, k10, k01, k11, fx, fz),
                H = Lerp(Depth, k00, k10, k01, k11, fx, fz),
                LakeScale = Lerp(LakeScale, k00, k10, k01, k11, fx, fz),
                TauSlope = Lerp(TauSlope, k00, k10, k01, k11, fx, fz),
                Coherence = Math.Min(length, 1f),
                Speed = speed != null ? Lerp(speed, k00, k10, k01, k11, fx, fz) : 0f,
                Turbulence = turbulence != null ? Lerp(turbulence, k00, k10, k01, k11, fx, fz) : 0f,
                Plunge = plunge != null ? Lerp(plunge, k00, k10, k01, k11, fx, fz) : 0f,
            };
            if (length > 1e-6f)
            {
                sample.NX = nx / length;
                sample.NZ = nz / length;
            }
            return sample;
        }

        /// <summary>
        /// Cuts a rectangular sub-window (in this window's index space), as
        /// <see cref="ShoreFieldInput"/> crops its input. The missing cells that fall inside it are
        /// re-indexed into it.
        /// </summary>
        internal ShoreField Window(int i0, int j0, int width, int height)
        {
            if (i0 < 0 || j0 < 0 || width < 2 || height < 2 || i0 + width > Width || j0 + height > Height)
                throw new ArgumentOutOfRangeException(nameof(width), "the sub-window must lie inside the window");
            var crop = new ShoreField(OriginI + i0, OriginJ + j0, width, height)
            {
                Distance = ShoreFieldInput.Cells(Distance, i0, j0, width, height, Width),
                Tau = ShoreFieldInput.Cells(Tau, i0, j0, width, height, Width),
                TauSlope = ShoreFieldInput.Cells(TauSlope, i0, j0, width, height, Width),
                NormalX = ShoreFieldInput.Cells(NormalX, i0, j0, width, height, Width),
                NormalZ = ShoreFieldInput.Cells(NormalZ, i0, j0, width, height, Width),
                Depth = ShoreFieldInput.Cells(Depth, i0, j0, width, height, Width),
                LakeScale = ShoreFieldInput.Cells(LakeScale, i0, j0, width, height, Width),
                speed = ShoreFieldInput.Cells(speed, i0, j0, width, height, Width),
                turbulence = ShoreFieldInput.Cells(turbulence, i0, j0, width, height, Width),
                plunge = ShoreFieldInput.Cells(plunge, i0, j0, width, height, Width),
            };
            var missing = new List<int>();
            foreach (int k in MissingCells)
            {
                int i = k % Width - i0, j = k / Width - j0;
                if (i >= 0 && j >= 0 && i < width && j < height) missing.Add(j * width + i);
            }
            crop.MissingCells = missing;
            return crop;
        }

        /// <summary>
        /// The nearest site cell of every cell (by distance between cell centres), or -1 where the
        /// window holds no site. Each cell hands its site on to its eight neighbours, nearest
        /// first, which finds the Euclidean nearest site for all but a few tie cells.
        /// </summary>
        private static int[] NearestSites(bool[] site, int w, int h)
        {
            int n = w * h;
            var nearest = new int[n];
            var best = new float[n];
            var heap = new CellHeap(n);
            for (int k = 0; k < n; k++)
            {
                nearest[k] = -1;
                best[k] = float.PositiveInfinity;
                if (site[k])
                {
                    nearest[k] = k;
                    best[k] = 0f;
                    heap.Push(k, 0f);
                }
            }
            while (heap.Count > 0)
            {
                heap.Pop(out int k, out float key);
                if (key > best[k]) continue;
                int i = k % w, j = k / w, s = nearest[k];
                int si = s % w, sj = s / w;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int ni = i + di, nj = j + dj;
                        if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= w || nj >= h) continue;
                        int m = nj * w + ni;
                        float dx = ni - si, dz = nj - sj;
                        float d2 = dx * dx + dz * dz;
                        if (d2 < best[m])
                        {
                            best[m] = d2;
                            nearest[m] = s;
                            heap.Push(m, d2);
                        }
                    }
            }
            return nearest;
        }

        /// <summary>
        /// Travel time from the shore line: water on the water's edge starts at its distance over
        /// the celerity, and time runs out over the water at each cell's own slowness. Dry ground
        /// and water out of reach of any shore keep their distance times their slope.
        /// </summary>
        private static float[] TravelTimes(bool[] wet, float[] distance, float[] slope, int w, int h)
        {
            int n = w * h;
            var tau = new float[n];
            var done = new float[n];
            var heap = new CellHeap(n);
            for (int k = 0; k < n; k++)
            {
                tau[k] = distance[k] * slope[k];
                done[k] = float.PositiveInfinity;
                if (!wet[k]) continue;
                int i = k % w, j = k / w;
                bool edge = (i > 0 && !wet[k - 1]) || (i < w - 1 && !wet[k + 1])
                    || (j > 0 && !wet[k - w]) || (j < h - 1 && !wet[k + w]);
                if (edge)
                {
                    done[k] = tau[k];
                    heap.Push(k, tau[k]);
                }
            }
            while (heap.Count > 0)
            {
                heap.Pop(out int k, out float t);
                if (t > done[k]) continue;
                int i = k % w, j = k / w;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int ni = i + di, nj = j + dj;
                        if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= w || nj >= h) continue;
                        int m = nj * w + ni;
                        if (!wet[m]) continue;
                        float step = (di != 0 && dj != 0 ? 1.4142135f : 1f) * 0.5f * (slope[k] + slope[m]);
                        if (t + step < done[m])
                        {
                            done[m] = t + step;
                            heap.Push(m, done[m]);
                        }
                    }
            }
            for (int k = 0; k < n; k++)
                if (wet[k] && !float.IsPositiveInfinity(done[k])) tau[k] = done[k];
            return tau;
        }

        /// <summary>
        /// Each connected piece of lake water takes the fetch factor of its effective radius (the
        /// radius of a disc of its area), or of the input's own fetch where that is larger. Dry
        /// ground takes the scale of its nearest water, so the swash runs on up the shore.
        /// </summary>
        private static float[] LakeScales(ShoreFieldInput input, bool[] wet, bool[] lake, int[] nearestWet, int w, int h)
        {
            int n = w * h;
            var scale = new float[n];
            var piece = new int[n];
            for (int k = 0; k < n; k++) piece[k] = -1;
            var stack = new Stack<int>();
            var members = new List<int>();
            int pieces = 0;
            for (int start = 0; start < n; start++)
            {
                if (!lake[start] || piece[start] >= 0) continue;
                members.Clear();
                float fetch = 0f;
                piece[start] = pieces;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int k = stack.Pop();
                    members.Add(k);
                    if (input.LakeFetch != null && input.LakeFetch[k] > fetch) fetch = input.LakeFetch[k];
                    int i = k % w, j = k / w;
                    if (i > 0) Visit(k - 1);
                    if (i < w - 1) Visit(k + 1);
                    if (j > 0) Visit(k - w);
                    if (j < h - 1) Visit(k + w);
                }
                float factor = FetchFactor(Math.Max(fetch, (float)Math.Sqrt(members.Count / Math.PI)));
                foreach (int k in members) scale[k] = factor;
                pieces++;
            }
            for (int k = 0; k < n; k++)
                if (!wet[k] && nearestWet[k] >= 0) scale[k] = scale[nearestWet[k]];
            return scale;

            void Visit(int m)
            {
                if (!lake[m] || piece[m] >= 0) return;
                piece[m] = pieces;
                stack.Push(m);
            }
        }

        private static float Lerp(float[] data, int k00, int k10, int k01, int k11, float fx, float fz)
        {
            float top = data[k00] + (data[k10] - data[k00]) * fx;
            float bottom = data[k01] + (data[k11] - data[k01]) * fx;
            return top + (bottom - top) * fz;
        }

        private static int ClampIndex(int i, int count)
        {
            if (i < 0) return 0;
            return i < count ? i : count - 1;
        }

        /// <summary>A binary min-heap of cells by key; stale entries are skipped by the caller.</summary>
        private sealed class CellHeap
        {
            private int[] cells;
            private float[] keys;

            public CellHeap(int capacity)
            {
                cells = new int[Math.Max(capacity, 4)];
                keys = new float[cells.Length];
            }

            public int Count { get; private set; }

            public void Push(int cell, float key)
            {
                if (Count == cells.Length)
                {
                    Array.Resize(ref cells, Count * 2);
                    Array.Resize(ref keys, Count * 2);
                }
                int at = Count++;
                while (at > 0)
                {
                    int parent = (at - 1) / 2;
                    if (keys[parent] <= key) break;
                    cells[at] = cells[parent];
                    keys[at] = keys[parent];
                    at = parent;
                }
                cells[at] = cell;
                keys[at] = key;
            }

            public void Pop(out int cell, out float key)
            {
                cell = cells[0];
                key = keys[0];
                int lastCell = cells[--Count];
                float lastKey = keys[Count];
                int at = 0;
                while (true)
                {
                    int child = at * 2 + 1;
                    if (child >= Count) break;
                    if (child + 1 < Count && keys[child + 1] < keys[child]) child++;
                    if (keys[child] >= lastKey) break;
                    cells[at] = cells[child];
                    keys[at] = keys[child];
                    at = child;
                }
                cells[at] = lastCell;
                keys[at] = lastKey;
            }
        }
    }
}
