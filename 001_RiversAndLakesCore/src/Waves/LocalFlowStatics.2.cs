/*
 * Builds, per domain, the fixed per-cell inputs of a local flow grid from an environment sampler
 * and a bed, and packs them into two four-channel texel arrays. Build samples each cell centre and
 * marks wet cells, then raises nearby dry land into walls. It then samples the wet faces, derives
 * an edge relaxation from how the flow meets the boundary, and low-passes the set-up and the level
 * through LocalFlowSim. RestartCells compares two statics across a whole-metre origin shift and
 * flags cells whose wetness or level changed. All arrays are N by N in row-major order, index
 * j*N+i.
 */
using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The immutable per-flow-grid statics of one local domain, assembled
    /// from the sampled init arrays.
    /// </summary>
    public sealed class LocalFlowStatics
    {
        private LocalFlowStatics(int n, float dx, int originX, int originZ)
        {
            N = n;
            Dx = dx;
            OriginX = originX;
            OriginZ = originZ;
            // PerMetre and LowSize round: dx 0.25 and n 256 give 4 cells per metre and a 64-cell
            // low-pass grid.
            PerMetre = (int)Math.Round(1f / dx);
            LowSize = (int)Math.Round(n * dx);
            Bed = new float[n * n];
            Depth = new float[n * n];
            Ux = new float[n * n];
            Uz = new float[n * n];
            Relax = new float[n * n];
            Manning = new float[n * n];
            SetUpDetail = new float[n * n];
            Mask = new float[n * n];
        }

        public int N { get; }
        public float Dx { get; }
        public int OriginX { get; }
        public int OriginZ { get; }
        public int PerMetre { get; }
        public int WetCells { get; private set; }

        /// <summary>
        /// The size of the low-pass grid: the domain's extent in metres.
        /// </summary>
        public int LowSize { get; }
        public float[] Bed { get; }
        public float[] Depth { get; }
        /// <summary>Face discharges, m²/s, at each cell's +x face; zero
        /// where the face is dry.</summary>
        public float[] Ux { get; }
        public float[] Uz { get; }
        /// <summary>Relaxation: the sampled value or the fade along the
        /// domain's edge, whichever is larger.</summary>
        public float[] Relax { get; }
        public float[] Manning { get; }
        /// <summary>The sampled set-up less its low-passed average.</summary>
        public float[] SetUpDetail { get; }
        public float[] Mask { get; }
        /// <summary>The low-passed level the flow follows.</summary>
        public float[] Target { get; private set; }

        /// <summary>Centre-exact cell positions.</summary>
        public float CellX(int i)
        {
            return OriginX + (i + 0.5f) * Dx;
        }

        public float CellZ(int j)
        {
            return OriginZ + (j + 0.5f) * Dx;
        }

        /// <summary>
        /// Build the domain: sample the fine statics, wall its dry land,
        /// record the face discharges and the edge relaxation, and low-pass
        /// the level into its target.
        /// </summary>
        public static LocalFlowStatics Build(LocalWaveEnv env,
            LocalWaveBed bed, int edgeCells)
        {
            if (env == null) throw new ArgumentNullException("env");
            if (bed == null) throw new ArgumentNullException("bed");
            int n = bed.N;
            var st = new LocalFlowStatics(n, bed.Dx, bed.OriginX, bed.OriginZ);
            var qx = new float[n * n];
            var qz = new float[n * n];
            int wet = 0;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    st.Bed[k] = bed.Height[k];
                    // 0.035 stays the roughness only for cells whose sample fails; such cells also
                    // keep zero depth, no mask and zero sampled fields.
                    st.Manning[k] = 0.035f;
                    float level, ux, uz, flux;
                    if (!env.SampleFlow(st.CellX(i), st.CellZ(j),
                        out level, out ux, out uz, out flux)) continue;
                    // Depth is the sampled level above the bed, never negative; only cells deeper
                    // than 1 mm are masked wet and counted.
                    float depth = Math.Max(level - st.Bed[k], 0f);
                    st.Depth[k] = depth;
                    // Of the sampled outputs, the second is kept as roughness, the third in qx as
                    // the relaxation seed, and the fourth in qz as the set-up.
                    st.Manning[k] = ux;
                    qx[k] = uz; qz[k] = flux;
                    if (depth > 0.001f) { st.Mask[k] = 1f; wet++; }
                }
            // WetCells is counted before Wall, which leaves the mask unchanged.
            st.WetCells = wet;
            Wall(st);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float x = st.CellX(i), z = st.CellZ(j);
                    // A face discharge is sampled at the face midpoint, half a cell along the
                    // axis, and only when StaticWet finds that face wet. This must run after Wall,
                    // since walls change the bed that wetness is judged on.
                    st.Ux[k] = StaticWet(st, i, j, true)
                        ? env.SampleChannel(x + 0.5f * st.Dx, z, 0) : 0f;
                    st.Uz[k] = StaticWet(st, i, j, false)
                        ? env.SampleChannel(x, z + 0.5f * st.Dx, 1) : 0f;
                }
            var qxFace = new float[n * n];
            var qzFace = new float[n * n];
            var level0 = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    // Each cell's discharge is the mean of its two faces; on the first column or
                    // row its own face stands in for the missing one.
                    qxFace[k] = 0.5f * (st.Ux[i > 0 ? k - 1 : k] + st.Ux[k]);
                    qzFace[k] = 0.5f * (st.Uz[j > 0 ? k - n : k] + st.Uz[k]);
                    level0[k] = st.Bed[k] + st.Depth[k];
                    // the fade along the domain's edge
                    float edge = LocalFlowSim.EdgeT(n, i, j, edgeCells);
                    // The fade is 10 where EdgeT is 0 and falls quadratically to 0 where it is 1.
                    float fade = 10f * (1f - edge) * (1f - edge);
                    float ramp = 0f;
                    if (fade > 0f)
                    {
                        // The nearest side is the one with the smallest cell distance. Ties go to
                        // x before z, and to the low side before the high one; nx, nz is that
                        // side's outward normal.
                        int wi = i, wj = n - 1 - i, hi = j, hj = n - 1 - j;
                        int m = Math.Min(Math.Min(wi, wj), Math.Min(hi, hj));
                        float nx = m == wi ? -1f : (m == wj ? 1f : 0f);
                        float nz = nx != 0f ? 0f : (m == hi ? -1f : 1f);
                        float magnitude = (float)Math.Sqrt(
                            qxFace[k] * qxFace[k]
                            + qzFace[k] * qzFace[k]);
                        float normal = qxFace[k] * nx + qzFace[k] * nz;
                        // Misalignment is near 0 for flow leaving the domain and near 1 for flow
                        // entering it. Flow of magnitude 1 straight out gives 0.5 - 2/1.1 → 0,
                        // straight in gives 2.32 → 1, and still water gives 0.5; the 0.1 keeps the
                        // division finite.
                        float misalign = Sat(0.5f
                            - 2f * normal / (magnitude + 0.1f));
                        ramp = fade * misalign;
                    }
                    st.Relax[k] = Math.Max(qx[k], ramp);
                }
            // The set-up is low-passed with the mask so that SetUpDetail keeps only what varies
            // faster than the low grid.
            float[] setup = LocalFlowSim.LowPass(n, st.PerMetre, st.LowSize,
                qz, qz, qz, st.Mask);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float at, ignored, aspect;
                    // Detail is stored only for wet cells where SampleLow succeeds; all other
                    // cells stay zero.
                    if (st.Mask[k] <= 0f || !LocalFlowSim.SampleLow(setup,
                        st.LowSize, st.OriginX, st.OriginZ,
                        st.CellX(i), st.CellZ(j), out at, out ignored,
                        out aspect)) continue;
                    st.SetUpDetail[k] = qz[k] - at;
                }
            // The target is the low-passed level, bed plus depth, with the cell-centred
            // discharges.
            st.Target = LocalFlowSim.LowPass(n, st.PerMetre, st.LowSize,
                level0, qxFace, qzFace, st.Mask);
            return st;
        }

        /// <summary>
        /// Raises each dry cell within eight cells of wet ones to half a
        /// metre above the highest wet level nearby, and dries it.
        /// </summary>
        private static void Wall(LocalFlowStatics s)
        {
            int n = s.N;
            // The window reaches 8 cells on each axis, a 17 by 17 square.
            int r = 8;
            var wet = new float[n * n];
            // Dry cells enter as negative infinity, so they never win the max.
            for (int k = 0; k < n * n; k++)
                wet[k] = s.Mask[k] > 0f ? s.Bed[k] + s.Depth[k]
                    : float.NegativeInfinity;
            var tmp = new float[n * n];
            // The square max is split into a row pass into tmp and a column pass back into wet;
            // this equals the full 2D max over the window.
            for (int j = 0; j < n; j++)
            {
                int row = j * n;
                for (int i = 0; i < n; i++)
                {
                    float acc = float.NegativeInfinity;
                    for (int s2 = Math.Min(i + r, n - 1),
                        v = Math.Max(i - r, 0); v <= s2; v++)
                        acc = Math.Max(acc, wet[row + v]);
                    tmp[row + i] = acc;
                }
            }
            for (int j = 0; j < n; j++)
            {
                int j0 = Math.Min(j + r, n - 1);
                for (int i = 0; i < n; i++)
                {
                    float acc = float.NegativeInfinity;
                    for (int t = Math.Max(j - r, 0); t <= j0; t++)
                        acc = Math.Max(acc, tmp[t * n + i]);
                    wet[j * n + i] = acc;
                }
            }
            // Wet cells and dry cells with no wet cell in their window are left as they are. Any
            // other cell becomes a dry wall at least half a metre above the highest wet level
            // nearby, and a lower bed is raised to that height.
            for (int k = 0; k < n * n; k++)
            {
                if (s.Mask[k] > 0f || float.IsNegativeInfinity(wet[k])) continue;
                s.Bed[k] = Math.Max(s.Bed[k], wet[k] + 0.5f);
                s.Depth[k] = 0f;
            }
        }

        /// <summary>Whether the cell's +x or +z face is wet.</summary>
        private static bool StaticWet(LocalFlowStatics s, int i, int j, bool axisX)
        {
            int n = s.N;
            int a = j * n + i;
            int ni = axisX ? i + 1 : i;
            int nj = axisX ? j : j + 1;
            // A face past the last column or row counts as wet when the cell itself is deeper than
            // 1 mm.
            if (ni >= n || nj >= n) return s.Depth[a] > 0.001f;
            int b = nj * n + ni;
            return LocalFlowSim.WetFace(s.Bed[a], s.Depth[a], s.Bed[b], s.Depth[b]);
        }

        /// <summary>
        /// The cells, matched across the origin shift, whose mask differs or
        /// whose level changed by more than a quarter of a metre between two
        /// statics, or null when there are none.
        /// </summary>
        public static float[] RestartCells(LocalFlowStatics previous,
            LocalFlowStatics next)
        {
            if (previous == null) throw new ArgumentNullException("previous");
            if (next == null) throw new ArgumentNullException("next");
            if (previous.N != next.N || previous.PerMetre != next.PerMetre)
                throw new ArgumentException("the statics are of different grids",
                    nameof(next));
            int n = next.N;
            // The shift is in cells: next origin 2 m further in x with 4 per metre gives dI 8, so
            // next cell i matches previous cell i+8.
            int dI = (next.OriginX - previous.OriginX) * next.PerMetre;
            int dK = (next.OriginZ - previous.OriginZ) * next.PerMetre;
            float[] mask = null;
            for (int j = 0; j < n; j++)
            {
                int a = j + dK;
                // Cells with no counterpart in the previous grid are never flagged.
                if (a < 0 || a >= n) continue;
                for (int i = 0; i < n; i++)
                {
                    int b = i + dI;
                    if (b < 0 || b >= n) continue;
                    int p = j * n + i, o = a * n + b;
                    float level = next.Bed[p] + next.Depth[p];
                    float old = previous.Bed[o] + previous.Depth[o];
                    // A cell is flagged when its wet mask differs or its bed-plus-depth level
                    // moved by more than 0.25 m; walled beds count as level changes.
                    if (next.Mask[p] == previous.Mask[o]
                        && Math.Abs(level - old) <= 0.25f) continue;
                    (mask ?? (mask = new float[n * n]))[p] = 1f;
                }
            }
            return mask;
        }

        /// <summary>Texture 1's packing: bed, depth, and the face discharges.</summary>
        public float[] Texels1()
        {
            // Four floats per cell, interleaved, in the same k order as the fields.
            float[] t = new float[N * N * 4];
            for (int k = 0; k < N * N; k++)
            {
                t[k * 4] = Bed[k];
                t[k * 4 + 1] = Depth[k];
                t[k * 4 + 2] = Ux[k];
                t[k * 4 + 3] = Uz[k];
            }
            return t;
        }

        /// <summary>Texture 2's packing: relax, roughness, set-up, mask.</summary>
        public float[] Texels2()
        {
            float[] t = new float[N * N * 4];
            for (int k = 0; k < N * N; k++)
            {
                t[k * 4] = Relax[k];
                t[k * 4 + 1] = Manning[k];
                t[k * 4 + 2] = SetUpDetail[k];
                t[k * 4 + 3] = Mask[k];
            }
            return t;
        }

        private static float Sat(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
