using System;

namespace RiversAndLakes.Core.Waves {
    /// <summary>
    /// Foam carried by local flow on the domain's grid: fresh foam where spray is
    /// produced, and aged foam that collects what the fresh layer loses.
    /// </summary>
    /// <remarks>
    /// Both layers are advected backward through the cell's averaged face discharges
    /// with bilinear sampling. <see cref="Fresh"/> fades over <see cref="FreshLife"/>;
    /// <see cref="Aged"/> fades over <see cref="AgedLife"/>, thins where the flow
    /// diverges and gathers where it converges.
    /// </remarks>
    public sealed class LocalFlowFoam {
        /// <summary>Fresh foam's fill rate per second per unit of spray strength.</summary>
        public const float FreshRate = 5f;

        /// <summary>Fresh foam's lifetime in seconds.</summary>
        public const float FreshLife = 0.8f;

        /// <summary>Aged foam's lifetime in seconds.</summary>
        public const float AgedLife = 6f;

        /// <summary>
        /// The most aged foam may gather per second where the flow converges.
        /// </summary>
        public const float MaxGather = 2f;

        public LocalFlowFoam(int resolution, float cellSize, int originX, int originZ) {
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

        /// <summary>White-water cover per cell, [0,1].</summary>
        public float[] Fresh { get; private set; }

        /// <summary>Aged foam cover per cell, [0,1].</summary>
        public float[] Aged { get; private set; }

        /// <summary>
        /// One frame's transport on the domain. <paramref name="edgeCells"/> is the
        /// margin the sim shielded from boundary waves; pass the same margin the sim was
        /// created with.
        /// </summary>
        public void Step(LocalFlowSim sim, LocalFlowStatics statics, float dt, int edgeCells) {
            if (sim == null) throw new ArgumentNullException("sim");
            if (statics == null) throw new ArgumentNullException("statics");
            // The foam and the sim must cover the same cells, since array indices are shared one
            // to one.
            if (sim.N != N || sim.OriginX != OriginX || sim.OriginZ != OriginZ)
                throw new ArgumentException("the sim is another domain's", "sim");
            int n = N;
            float[] low = sim.LowOfState(statics);
            // Writing into new arrays makes every cell read last frame's covers, whatever the loop
            // order.
            float[] nextFresh = new float[n * n];
            float[] nextAged = new float[n * n];
            // Border cells are never written, so they are empty after every step. The loop needs
            // the neighbours at i - 1 and i - n.
            for (int z = 1; z < n - 1; z++) for (int x = 1; x < n - 1; x++) {
                int i = z * n + x;
                // Masked cells and cells 0.05 deep or shallower are skipped and come out empty, so
                // any foam on them is dropped.
                if (statics.Mask[i] <= 0f || sim.H[i] <= 0.05f) continue;
                // Backward trace through the cell's averaged face discharges.
                float u = 0.5f * (sim.Qx[i] + sim.Qx[i - 1]);
                float v = 0.5f * (sim.Qz[i] + sim.Qz[i - n]);
                float px = sim.CellX(x) - dt * u;
                float pz = sim.CellZ(z) - dt * v;
                float fresh = Bilinear(Fresh, px, pz);
                float aged = Bilinear(Aged, px, pz);
                // For example, dt = 0.02 keeps 1 - 0.025 = 0.975 of the fresh foam. A dt at or
                // above FreshLife keeps none.
                float liveFresh = Sat(1f - dt / FreshLife);
                float divergence = (sim.Qx[i] - sim.Qx[i - 1] + (sim.Qz[i] - sim.Qz[i - n])) / Dx;
                float sprayProduction = LocalFlowSpray.Strength(sim, statics, low, x, z, edgeCells);
                nextFresh[i] = Math.Min(fresh * liveFresh + sprayProduction * FreshRate * dt, 1f);
                // Aged foam fades, thins where the flow diverges, gathers where it
                // converges, and takes what the fresh layer lost this step.
                float keep = Clamp(1f - dt * (1f / AgedLife + divergence), 0f, 1f + dt * MaxGather);
                // The term fresh - fresh * liveFresh is exactly the fresh foam that faded this
                // step, handed on to the aged layer.
                nextAged[i] = Sat(aged * keep + (fresh - fresh * liveFresh));
            }
            Fresh = nextFresh;
            Aged = nextAged;
        }

        /// <summary>
        /// Moves the domain by whole metres, keeping the covers world-fixed; cells that
        /// come in from outside start empty.
        /// </summary>
        public void Shift(int metresX, int metresZ) {
            // This is cells per metre. With Dx = 0.5, f = 2, so a 3 m shift moves 6 cells.
            int f = (int)Math.Round(1f / Dx);
            int dX = metresX * f, dZ = metresZ * f;
            float[] nextFresh = new float[N * N], nextAged = new float[N * N];
            for (int z = 0; z < N; z++) for (int x = 0; x < N; x++) {
                int sx = x + dX, sz = z + dZ;
                if (sx < 0 || sz < 0 || sx >= N || sz >= N) continue;
                nextFresh[z * N + x] = Fresh[sz * N + sx];
                nextAged[z * N + x] = Aged[sz * N + sx];
            }
            Fresh = nextFresh;
            Aged = nextAged;
            OriginX += metresX;
            OriginZ += metresZ;
        }

        float Bilinear(float[] layer, float x, float z) {
            // Subtracting 0.5 puts samples at cell centres. Points outside the grid read the edge
            // cells through the clamps.
            float gx = (x - OriginX) / Dx - 0.5f;
            float gz = (z - OriginZ) / Dx - 0.5f;
            float floorX = (float)Math.Floor(gx);
            float floorZ = (float)Math.Floor(gz);
            float fx = gx - floorX, fz = gz - floorZ;
            int x0 = Clamp((int)floorX, 0, N - 1), x1 = Clamp((int)floorX + 1, 0, N - 1);
            int z0 = Clamp((int)floorZ, 0, N - 1), z1 = Clamp((int)floorZ + 1, 0, N - 1);
            float a = layer[z0 * N + x0], b = layer[z0 * N + x1];
            float c = layer[z1 * N + x0], d = layer[z1 * N + x1];
            float top = a + (b - a) * fx, bottom = c + (d - c) * fx;
            return top + (bottom - top) * fz;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
    }
}
