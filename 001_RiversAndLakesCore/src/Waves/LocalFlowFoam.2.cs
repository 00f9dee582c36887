/*
 * Advects, fades and re-seeds two foam layers on a square grid that must line up with a
 * LocalFlowSim's domain. Step reads the previous layers and writes new arrays. It traces each wet
 * interior cell back along its cell-averaged discharge and samples both layers there. Foam that
 * fades from the fresh layer is handed to the aged layer, which is further scaled by an age decay
 * and by flow convergence. Shift moves both layers and the origin by whole metres; the sim must be
 * shifted alike, or Step rejects it.
 */
using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The white foam of the local domain: fresh foam shed by the flow,
    /// which ages into a slower-fading layer.
    /// </summary>
    public sealed class LocalFlowFoam
    {
        /// <summary>
        /// Each second, spray strength is turned into fresh cover at this rate; spray 1 over dt 0.1
        /// adds 0.5.
        /// </summary>
        public const float FreshRate = 5f;
        /// <summary>
        /// Lifetime in seconds: each step, fresh cover loses the fraction dt/FreshLife, and that
        /// loss is what feeds the aged layer.
        /// </summary>
        public const float FreshLife = 0.8f;
        public const float AgedLife = 6f;
        public const float MaxGather = 2f;

        public LocalFlowFoam(int resolution, float cellSize, int originX, int originZ)
        {
            N = resolution;
            Dx = cellSize;
            OriginX = originX;
            OriginZ = originZ;
            Fresh = new float[resolution * resolution];
            Aged = new float[resolution * resolution];
        }

        public int N { get; }
        public float Dx { get; }
        public int OriginX { get; private set; }
        public int OriginZ { get; private set; }
        public float[] Fresh { get; private set; }
        public float[] Aged { get; private set; }

        /// <summary>
        /// One beat: the flow is followed back one step, gathered, decayed,
        /// and new spray is shed.
        /// </summary>
        public void Step(LocalFlowSim sim, LocalFlowStatics statics,
            float dt, int edgeCells)
        {
            if (sim == null) throw new ArgumentNullException("sim");
            if (statics == null) throw new ArgumentNullException("statics");
            if (sim.N != N || sim.OriginX != OriginX || sim.OriginZ != OriginZ)
                throw new ArgumentException(
                    "the sim is another domain's", "sim");
            // The layers are rebuilt into new arrays, so every read below sees only the previous
            // beat. Cells that are skipped, and the outer ring of cells, stay zero, so their foam
            // is cleared each step.
            int n = N;
            float[] low = sim.LowOfState(statics);
            var fresh = new float[n * n];
            var aged = new float[n * n];
            for (int j = 1; j < n - 1; j++)
            {
                for (int i = 1; i < n - 1; i++)
                {
                    int k = j * n + i;
                    // Masked-out cells and cells no deeper than 5 cm hold no foam.
                    if (statics.Mask[k] <= 0f || sim.H[k] <= 0.05f) continue;
                    // semi-Lagrangian backtrace with the cell's face discharge
                    float u = 0.5f * (sim.Qx[k] + sim.Qx[k - 1]);
                    float v = 0.5f * (sim.Qz[k] + sim.Qz[k - n]);
                    // The departure point lies one step upstream of the cell centre. Bilinear
                    // reads it against this field's origin, which equals the sim's by the check
                    // above.
                    float bx = sim.CellX(i) - dt * u;
                    float bz = sim.CellZ(j) - dt * v;
                    float f0 = Bilinear(Fresh, bx, bz);
                    float a0 = Bilinear(Aged, bx, bz);
                    // convergence gathers the aged foam, divergence thins it
                    float div = (sim.Qx[k] - sim.Qx[k - 1]
                        + (sim.Qz[k] - sim.Qz[k - n])) / Dx;
                    // With dt 0.1 and FreshLife 0.8 this is 0.875; the clamp keeps it at zero for
                    // dt of 0.8 or more.
                    float decay = Sat(1f - dt / FreshLife);
                    float spray = LocalFlowSpray.Strength(sim, statics, low,
                        i, j, edgeCells);
                    // Fresh cover is capped at 1, e.g. f0 0.4 keeps 0.35 and adds spray*0.5 at dt
                    // 0.1.
                    fresh[k] = Math.Min(f0 * decay
                        + spray * FreshRate * dt, 1f);
                    // With no divergence and dt 0.1 the aged foam keeps 1 - 0.1/6 ≈ 0.983.
                    // Convergence (negative div) can raise this factor, but never past 1 + 2dt;
                    // strong divergence clamps it to 0.
                    float gather = Clamp(1f - dt * (1f / AgedLife + div),
                        0f, 1f + dt * 2f);
                    // The aged layer takes what the fresh layer lost, f0*(1-decay), e.g. 0.05 for
                    // f0 0.4. The sum is clamped to [0, 1].
                    aged[k] = Sat(a0 * gather + (f0 - f0 * decay));
                }
            }
            // The layer references are replaced, not filled in place.
            Fresh = fresh;
            Aged = aged;
        }

        /// <summary>The field following its domain's conveyor.</summary>
        public void Shift(int metresX, int metresZ)
        {
            // Cells per metre: Dx 0.5 gives 2, so a 3 m shift moves the grid by 6 cells.
            int per = (int)Math.Round(1f / Dx);
            int dI = metresX * per;
            int dK = metresZ * per;
            var fresh = new float[N * N];
            var aged = new float[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int a = i + dI;
                    int b = j + dK;
                    // New cell i copies old cell i+dI; cells whose source lies outside the grid
                    // start with no foam.
                    if (a < 0 || b < 0 || a >= N || b >= N) continue;
                    fresh[j * N + i] = Fresh[b * N + a];
                    aged[j * N + i] = Aged[b * N + a];
                }
            Fresh = fresh;
            Aged = aged;
            OriginX += metresX;
            OriginZ += metresZ;
        }

        private float Bilinear(float[] layer, float x, float z)
        {
            // Cell values sit at centres (i+0.5)*Dx from the origin, so half a cell is taken off
            // to get the lower neighbour's index.
            float fi = (x - OriginX) / Dx - 0.5f;
            float fj = (z - OriginZ) / Dx - 0.5f;
            float i0 = (float)Math.Floor(fi);
            float j0 = (float)Math.Floor(fj);
            float tx = fi - i0;
            float tz = fj - j0;
            // Clamping the indices while keeping the weights makes points beyond the grid reuse
            // the edge values.
            int i = Clamp((int)i0, 0, N - 1);
            int i1 = Clamp((int)i0 + 1, 0, N - 1);
            int j = Clamp((int)j0, 0, N - 1);
            int j1 = Clamp((int)j0 + 1, 0, N - 1);
            float d00 = layer[j * N + i], d10 = layer[j * N + i1];
            float d01 = layer[j1 * N + i], d11 = layer[j1 * N + i1];
            float a0 = d00 + (d10 - d00) * tx;
            float a1 = d01 + (d11 - d01) * tx;
            return a0 + (a1 - a0) * tz;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private static float Sat(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
