using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// Local near-field wave simulation on an N×N staggered grid of square cells of size dx:
    /// cell-centre surface elevation and face fluxes, advected semi-Lagrangian through the
    /// environment's velocity field, driven by the sources' head and wind churn, updated by a
    /// depth-weighted continuity step and damped towards the edge ring.
    /// </summary>
    public sealed class LocalWaveSim
    {
        /// <summary>Gravity magnitude.</summary>
        public const float G = 9.81f;
        /// <summary>Fixed wave-clock step.</summary>
        public const float StepSeconds = 1f / 60f;
        /// <summary>Accumulator cap per observer frame, so a stall never spirals.</summary>
        public const int MaxStepsPerFrame = 4;
        /// <summary>Maximum number of sources used per step.</summary>
        public const int MaxSources = 16;
        /// <summary>Edge-ring damping inverse-timescale ceiling (1/s).</summary>
        public const float SpongeRate = 6f;
        /// <summary>Crest-limiter knee as a fraction of the ceiling.</summary>
        public const float LimitKnee = 0.5f;
        /// <summary>Layer-selection displacement tolerance (metres).</summary>
        public const float LayerTolerance = 0.75f;
        /// <summary>Spatial scale of the churn noise, metres per lattice cell.</summary>
        public const float ChurnScale = 0.8f;
        /// <summary>The churn noise's temporal period (phase seconds).</summary>
        public const float ChurnPeriod = 0.35f;
        /// <summary>Modulus the churn phase time wraps at.</summary>
        public const float ChurnWrap = 1024f;
        int n;
        float dx;

        /// <summary>Grid resolution.</summary>
        public int N => n;

        /// <summary>Cell size, metres.</summary>
        public float Dx => dx;

        /// <summary>World-space x of the grid's corner.</summary>
        public int OriginX { get; private set; }

        /// <summary>World-space z of the grid's corner.</summary>
        public int OriginZ { get; private set; }

        /// <summary>Cell-centre surface elevation, row-major N×N.</summary>
        public float[] Eta { get; private set; }

        /// <summary>x-face flux between cells i and i+1.</summary>
        public float[] Qx { get; private set; }

        /// <summary>z-face flux between cells j and j+1.</summary>
        public float[] Qz { get; private set; }

        /// <summary>Field clock, seconds.</summary>
        public double Time { get; set; }

        /// <summary>
        /// Wind-churn phase time, in the [0, ChurnWrap) range — the clock's absolute value grows
        /// without bound, and float noise coordinates of it lose their precision.
        /// </summary>
        public float ChurnTime => (float)(Time % ChurnWrap);

        /// <summary>
        /// Fraction by which the churn term is cut in Step: the churn is scaled by (1 − ChurnCut).
        /// </summary>
        public float ChurnCut { get; set; }

        /// <summary>x-world coordinate of cell i centre.</summary>
        public float CellX(int i) { return OriginX + (i + 0.5f) * dx; }

        /// <summary>z-world coordinate of cell j centre.</summary>
        public float CellZ(int j) { return OriginZ + (j + 0.5f) * dx; }

        public LocalWaveSim(int resolution, float cellSize, int originX, int originZ)
        {
            if (resolution < 8) throw new ArgumentOutOfRangeException("resolution");
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException("cellSize");
            n = resolution;
            dx = cellSize;
            OriginX = originX;
            OriginZ = originZ;
            Eta = new float[n * n];
            Qx = new float[n * n];
            Qz = new float[n * n];
        }

        /// <summary>Zero the field.</summary>
        public void Clear()
        {
            Array.Clear(Eta, 0, Eta.Length);
            Array.Clear(Qx, 0, Qx.Length);
            Array.Clear(Qz, 0, Qz.Length);
        }

        /// <summary>
        /// Advance one step: advect elevation and face fluxes along the environment's velocity,
        /// add the sources' head and the wind churn, update the face fluxes from the head
        /// differences and the elevation from the depth-weighted flux divergence, both relaxed
        /// by the cell damping.
        /// </summary>
        public void Step(LocalWaveEnv env, IReadOnlyList<LocalWaveSource> sources, int sourceCount,
            float dt, float damping, int edgeCells)
        {
            if (env == null) throw new ArgumentNullException("env");
            // The source count is capped by the caller's count, MaxSources and the list length, so
            // a null list or an overstated count never indexes past the list.
            int sources2 = Math.Min(Math.Min(sourceCount, MaxSources),
                sources != null ? sources.Count : 0);
            // Every layer is written into fresh arrays and swapped in at the end, so each pass
            // reads only the previous step's values and the loop order does not matter.
            float[] phi = new float[n * n], rux = new float[n * n], ruz = new float[n * n];
            // Semi-Lagrangian advection of elevation and face fluxes along the sampled velocity;
            // the second pass corrects by half of the round-trip error.
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float x = CellX(i), z = CellZ(j);
                    float vx, vz, h, fr;
                    // Sample's out order here is (vx, vz, depth, damping); at the x-face below the
                    // last two are passed in swapped order, and only vx and vz are used there.
                    env.Sample(x, z, out vx, out vz, out h, out fr);
                    // Elevation sits at cell centres, so the stagger is (0.5, 0.5); Qx sits on
                    // x-faces (1, 0.5) and Qz on z-faces (0.5, 1).
                    phi[k] = Bilinear(Eta, x - vx * dt, z - vz * dt, 0.5f, 0.5f);
                    float xf = x + 0.5f * dx;
                    env.Sample(xf, z, out vx, out vz, out fr, out h);
                    rux[k] = Bilinear(Qx, xf - vx * dt, z - vz * dt, 1f, 0.5f);
                    float zf = z + 0.5f * dx;
                    env.Sample(x, zf, out vx, out vz, out h, out fr);
                    ruz[k] = Bilinear(Qz, x - vx * dt, zf - vz * dt, 0.5f, 1f);
                }
            float[] phi2 = new float[n * n], rux2 = new float[n * n], ruz2 = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float x = CellX(i), z = CellZ(j);
                    float vx, vz, h, fr;
                    env.Sample(x, z, out vx, out vz, out h, out fr);
                    // This is a forward trace of the backward result: half of the round-trip error
                    // (Eta − traced phi) is added back.
                    phi2[k] = phi[k] + 0.5f * (Eta[k] - Bilinear(phi, x + vx * dt, z + vz * dt, 0.5f, 0.5f));
                    float xf = x + 0.5f * dx;
                    env.Sample(xf, z, out vx, out vz, out h, out fr);
                    rux2[k] = rux[k] + 0.5f * (Qx[k] - Bilinear(rux, xf + vx * dt, z + vz * dt, 1f, 0.5f));
                    // The flux is scaled by √(donor/face depth) only when it moves into deeper
                    // water, and it is never scaled up.
                    rux2[k] *= TransportScale(env, xf, z, vx, vz, dt, true);
                    float zf = z + 0.5f * dx;
                    env.Sample(x, zf, out vx, out vz, out h, out fr);
                    ruz2[k] = ruz[k] + 0.5f * (Qz[k] - Bilinear(ruz, x + vx * dt, zf + vz * dt, 0.5f, 1f));
                    ruz2[k] *= TransportScale(env, x, zf, vx, vz, dt, false);
                }
            phi = phi2;
            rux = rux2;
            ruz = ruz2;
            float[] src = new float[n * n];
            float churnTime = ChurnTime;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float x = CellX(i), z = CellZ(j);
                    // Source head and churn are added to the head only for the momentum step; phi
                    // itself does not take them, so they push the flow without adding elevation
                    // directly.
                    src[j * n + i] = Pressure(sources, sources2, x, z)
                        + (1f - ChurnCut) * Churn(env, x, z, churnTime);
                }

            // Face fluxes from the head difference across each face.
            float[] qHat = new float[n * n];
            float[] qzHat = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float x = CellX(i), z = CellZ(j);
                    float vx, vz, fr, h;
                    env.Sample(x, z, out vx, out vz, out h, out fr);
                    float d = Depth(env, x, z);
                    float relaxation = CellDamping(i, j, fr, damping, edgeCells);
                    // Faces on the last column and row are never written and stay zero, so no flux
                    // leaves through the outer edge.
                    float hHere = phi[k] + src[k];
                    if (i < n - 1)
                        qHat[k] = Momentum(env, rux[k], hHere, phi[k + 1] + src[k + 1],
                            CellX(i + 1), z, d, relaxation, i + 1, j, dt, damping, edgeCells);
                    if (j < n - 1)
                        qzHat[k] = Momentum(env, ruz[k], hHere, phi[k + n] + src[k + n],
                            x, CellZ(j + 1), d, relaxation, i, j + 1, dt, damping, edgeCells);
                }

            // Continuity: elevation from the depth-weighted face flux divergence; dry cells stay at zero.
            float[] next = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    float x = CellX(i), z = CellZ(j);
                    float e0, u0, v0, fr0;
                    env.Sample(x, z, out u0, out v0, out e0, out fr0);
                    float h0 = Depth(env, x, z);
                    // Negated comparison so that a NaN depth also counts as dry.
                    if (!(h0 > 0f))
                    {
                        next[k] = 0f;
                        continue;
                    }
                    // Each face flux is weighted by the shallower depth of the two cells it joins;
                    // a missing neighbour contributes zero.
                    float aE = i < n - 1 ? Math.Min(h0, Depth(env, CellX(i + 1), z)) * qHat[k] : 0f;
                    float aW = i > 0 ? Math.Min(h0, Depth(env, CellX(i - 1), z)) * qHat[k - 1] : 0f;
                    float aN = j < n - 1 ? Math.Min(h0, Depth(env, x, CellZ(j + 1))) * qzHat[k] : 0f;
                    float aS = j > 0 ? Math.Min(h0, Depth(env, x, CellZ(j - 1))) * qzHat[k - n] : 0f;
                    float divergence = (aE - aW + (aN - aS)) / dx;
                    float relaxation = CellDamping(i, j, fr0, damping, edgeCells);
                    // Implicit damping: dividing by (1 + dt·rate) keeps the result bounded for any
                    // non-negative rate, where an explicit decay would overshoot at large dt·rate.
                    next[k] = (phi[k] - dt * divergence) / (1f + dt * relaxation);
                }

            // The elevation and flux arrays are replaced, not refilled, so references held from
            // before the call keep the old step.
            Eta = next;
            Qx = qHat;
            Qz = qzHat;
            Time += dt;
        }

        float Momentum(LocalWaveEnv env, float q, float head, float headNext, float nextX, float nextZ,
            float h, float relaxation, int nextI, int nextJ, float dt, float damping, int edgeCells)
        {
            float vx, vz, fr, hNext;
            env.Sample(nextX, nextZ, out vx, out vz, out hNext, out fr);
            float dNext = Depth(env, nextX, nextZ);
            float hMin = Math.Min(h, dNext);
            // A face touching a dry cell carries no flux; the negated test also zeroes it for NaN
            // depth.
            if (!(hMin > 0f))
                return 0f;
            // The face takes the stronger damping of its two cells, so the sponge reaches faces
            // that lead into the edge ring.
            float relaxationNext = Math.Max(relaxation, CellDamping(nextI, nextJ, fr, damping, edgeCells));
            // Linear momentum: the flux is pushed down the head gradient by g·Δhead/dx, then
            // relaxed implicitly.
            return (q - dt * G * (headNext - head) / dx) / (1f + dt * relaxationNext);
        }

        /// <summary>
        /// Scale for a face flux advected from a shallower donor point: √(donor depth / face
        /// depth) where the face is deeper than the donor, 1 otherwise.
        /// </summary>
        public float TransportScale(LocalWaveEnv env, float x, float z,
            float ux, float uz, float dt, bool axisX)
        {
            float hx = axisX ? 0.5f * dx : 0f;
            float hz = axisX ? 0f : 0.5f * dx;
            float h = Math.Min(Depth(env, x - hx, z - hz), Depth(env, x + hx, z + hz));
            float donorX = x - ux * dt;
            float donorZ = z - uz * dt;
            float donor = Math.Min(Depth(env, donorX - hx, donorZ - hz),
                Depth(env, donorX + hx, donorZ + hz));
            // Example: donor depth 1 and face depth 4 give √(1/4) = 0.5; a shallower or equal face
            // gives 1.
            if (!(h > donor)) return 1f;
            return (float)Math.Sqrt(donor / h);
        }

        /// <summary>Water depth at a world point.</summary>
        public float Depth(LocalWaveEnv env, float x, float z)
        {
            float vx, vz, fr, h;
            env.Sample(x, z, out vx, out vz, out h, out fr);
            return h;
        }

        /// <summary>
        /// The sources' head footprint: per source a compact (1 − r)² falloff around a rectangle
        /// of half-length × half-beam in the source's heading frame, scaled by its head.
        /// </summary>
        public static float Pressure(IReadOnlyList<LocalWaveSource> sources, int count, float x, float z)
        {
            float sum = 0f;
            for (int k = 0; k < count; k++)
            {
                LocalWaveSource s = sources[k];
                float dx = x - s.X, dz = z - s.Z;
                // Distance beyond the rectangle along the heading and across it, clamped at zero,
                // so inside the rectangle r = 0 and the weight is the full head.
                float along = Math.Abs(dx * s.ForwardX + dz * s.ForwardZ) - s.HalfLength;
                float cross = Math.Abs(dz * s.ForwardX - dx * s.ForwardZ) - s.HalfBeam;
                along = Math.Max(along, 0f);
                cross = Math.Max(cross, 0f);
                // r is squared distance over squared radius; the 1e-4 floor keeps a zero radius
                // from dividing by zero.
                float r = (along * along + cross * cross) / Math.Max(s.Radius * s.Radius, 1e-4f);
                // Example: r = 0.5 gives a weight of 0.25; the weight and its slope both reach
                // zero at r = 1.
                float w = r < 1f ? (1f - r) * (1f - r) : 0f;
                sum += s.Head * w;
            }
            return sum;
        }

        /// <summary>
        /// Wind churn: the churn noise scaled by the environment's churn exposure; zero where
        /// there is no exposure.
        /// </summary>
        public static float Churn(LocalWaveEnv env, float x, float z, float time)
        {
            float exposure = env.SampleChurn(x, z);
            if (!(exposure > 0f)) return 0f;
            return exposure * ChurnNoise(x, z, time);
        }

        /// <summary>
        /// The churn's shape: two octaves of space-time value noise, the second at twice the
        /// frequency and half the weight, normalised by 1.5.
        /// </summary>
        public static float ChurnNoise(float x, float z, float time)
        {
            float basic = ValueNoise(x / ChurnScale, z / ChurnScale, time / ChurnPeriod, 0u);
            float detail = ValueNoise(2f * x / ChurnScale, 2f * z / ChurnScale, (2f * time) / ChurnPeriod, 1u);
            // The weights sum to 1.5, so the 2/3 factor keeps the result within [−1, 1].
            return (basic + 0.5f * detail) * (2f / 3f);
        }

        internal static float ValueNoise(float x, float z, float t, uint octave)
        {
            // Floor, not truncation, so that negative coordinates land in the right lattice cell.
            float fx = (float)Math.Floor(x), fz = (float)Math.Floor(z), ft = (float)Math.Floor(t);
            int ix = (int)fx, iz = (int)fz, it = (int)ft;
            float ux = Smooth(x - fx), uz = Smooth(z - fz), ut = Smooth(t - ft);
            float c000 = Lattice(ix, iz, it, octave), c100 = Lattice(ix + 1, iz, it, octave);
            float c010 = Lattice(ix, iz + 1, it, octave), c110 = Lattice(ix + 1, iz + 1, it, octave);
            float c001 = Lattice(ix, iz, it + 1, octave), c101 = Lattice(ix + 1, iz, it + 1, octave);
            float c011 = Lattice(ix, iz + 1, it + 1, octave), c111 = Lattice(ix + 1, iz + 1, it + 1, octave);
            float c00 = Lerp(c000, c100, ux), c10 = Lerp(c010, c110, ux);
            float c01 = Lerp(c001, c101, ux), c11 = Lerp(c011, c111, ux);
            float c0 = Lerp(c00, c10, uz), c1 = Lerp(c01, c11, uz);
            return Lerp(c0, c1, ut);
        }

        static float Lattice(int x, int z, int t, uint octave)
        {
            // The lattice corner hash is a pure function of the integer coordinates and the
            // octave, so the noise repeats exactly for equal inputs.
            unchecked // hash arithmetic wraps modulo 2^32 by design
            {
                int h = (x * 73856093) ^ (z * 19349663) ^ (t * 83492791) ^ ((int)octave * unchecked((int)0x9E3779B1));
                h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7FEB352D);
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846CA68B);
                h = h ^ (int)((uint)h >> 16);
                // The top 24 bits are mapped onto [−1, 1): 2^24 values divided by 2^23, minus 1.
                return ((uint)h >> 8) * (1f / 8388608f) - 1f;
            }
        }

        static float Smooth(float t)
        {
            // Smoothstep keeps the noise continuous in slope across lattice cells.
            return t * t * (3f - 2f * t);
        }

        static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// The damping at cell (i, j): the base damping plus the environment's value plus an
        /// edge sponge that rises quadratically towards the field edge.
        /// </summary>
        public float CellDamping(int i, int j, float envDamping, float damping, int edgeCells)
        {
            float t = EdgeT(i, j, edgeCells);
            // Example: with t = 0 on the outer ring the sponge adds the full SpongeRate of 6/s; at
            // t = 0.5 it adds 1.5/s, and from edgeCells inward it adds nothing.
            return damping + envDamping + SpongeRate * (1f - t) * (1f - t);
        }

        /// <summary>Distance from the field edge in edge-ring widths, saturated: 0 on the outermost cells, 1 from edgeCells inward.</summary>
        public float EdgeT(int i, int j, int edgeCells)
        {
            float fromEdge = Math.Min(Math.Min(i, j), Math.Min(n - 1 - i, n - 1 - j));
            // The Max guards against a divide by zero when edgeCells ≤ 0, which saturates t to 1
            // for every interior cell.
            return Sat(fromEdge / Math.Max(edgeCells, 1));
        }

        /// <summary>
        /// Slide the window by whole metres, keeping what the old window held and zero beyond it.
        /// </summary>
        public void Shift(int metresX, int metresZ)
        {
            // The cell shift is rounded, so when dx does not divide the metres the field can shift
            // by a slightly different distance than the origin moves.
            int kx = (int)Math.Round(metresX / dx), kz = (int)Math.Round(metresZ / dx);
            Eta = Shifted(Eta, kx, kz);
            Qx = Shifted(Qx, kx, kz);
            Qz = Shifted(Qz, kx, kz);
            OriginX += metresX;
            OriginZ += metresZ;
        }

        float[] Shifted(float[] layer, int kx, int kz)
        {
            float[] to = new float[layer.Length];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int si = i + kx, sj = j + kz;
                    // Cells that come in from outside the old window start at rest.
                    to[j * n + i] = (si >= 0 && sj >= 0 && si < n && sj < n)
                        ? layer[sj * n + si] : 0f;
                }
            return to;
        }

        /// <summary>
        /// Bake the 4-channel output field: per cell the drawn elevation (crest-limited,
        /// faded over the edge ring, plus the optional flow layer), its central-difference x
        /// and z gradients, and the environment's level at the cell centre.
        /// </summary>
        public float[] Output(LocalWaveEnv env, float maxAmplitude, int edgeCells, float[] flow = null)
        {
            if (env == null) throw new ArgumentNullException("env");
            float[] drawn = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    drawn[k] = Drawn(i, j, maxAmplitude, edgeCells);
                    drawn[k] += flow != null ? flow[k] : 0f;
                }
            float[] output = new float[n * n * 4];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    // Neighbour indices are clamped, so on the border the gradient is one-sided
                    // and only half of its true size.
                    float uxd = drawn[j * n + Math.Min(i + 1, n - 1)], uxw = drawn[j * n + Math.Max(i - 1, 0)];
                    float uzuNorth = drawn[Math.Min(j + 1, n - 1) * n + i], uzuSouth = drawn[Math.Max(j - 1, 0) * n + i];
                    output[k * 4] = drawn[k];
                    output[k * 4 + 1] = (uxd - uxw) / (2f * dx);
                    output[k * 4 + 2] = (uzuNorth - uzuSouth) / (2f * dx);
                    output[k * 4 + 3] = env.SampleLevel(CellX(i), CellZ(j));
                }
            return output;
        }

        /// <summary>Drawn elevation at (i, j): limited crest, then faded over the edge ring.</summary>
        float Drawn(int i, int j, float maxAmplitude, int edgeCells)
        {
            float xi = Limit(Eta[j * n + i], maxAmplitude);
            float t = EdgeT(i, j, edgeCells);
            // Smoothstep fade: zero elevation on the outermost ring, full value from edgeCells
            // inward.
            return xi * t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Crest limiter: identity below knee·ceiling, a smooth asymptote to the ceiling above.
        /// </summary>
        public static float Limit(float e, float maxAmplitude)
        {
            float knee = LimitKnee * maxAmplitude;
            float a = Math.Abs(e);
            if (!(a > knee)) return e;
            // Above the knee, u/(1+u) approaches 1, so |e| tends towards but never reaches
            // maxAmplitude. Example: max 1, knee 0.5, e = 1 gives u = 1 and a result of 0.75.
            float u = (a - knee) / (maxAmplitude - knee);
            float limited = knee + (maxAmplitude - knee) * u / (1f + u);
            return e < 0f ? -limited : limited;
        }

        /// <summary>
        /// Sample a baked output field at a world point: the elevation offset and its x and z
        /// gradients, weighted by the layer gate on the height above the baked level. All zero
        /// outside the field or beyond the gate.
        /// </summary>
        public static void SampleOutput(float[] output, int n, float dx, int originX, int originZ,
            float x, float y, float z, out float dy, out float gradX, out float gradZ)
        {
            dy = 0f;
            gradX = gradZ = 0f;
            float fx = (x - originX) / dx - 0.5f, fz = (z - originZ) / dx - 0.5f;
            // Negated tests also reject NaN coordinates; the range covers up to half a cell beyond
            // the outer centres, where the clamps hold the edge value.
            if (!(fx >= -0.5f) || !(fz >= -0.5f) || !(fx <= n - 0.5f) || !(fz <= n - 0.5f)) return; // outside
            float clampedX = (float)Math.Floor(fx), clampedZ = (float)Math.Floor(fz);
            float sx = fx - clampedX, sz = fz - clampedZ;
            int i0 = Clamp((int)clampedX, 0, n - 1), i1 = Clamp((int)clampedX + 1, 0, n - 1);
            int j0 = Clamp((int)clampedZ, 0, n - 1), j1 = Clamp((int)clampedZ + 1, 0, n - 1);
            float standingHeight = Lerp4(output, 3, n, i0, i1, j0, j1, sx, sz);
            // Points far above or below the baked level, for example a different water layer, get
            // no wave.
            float layerWeight = LayerGate(y - standingHeight);
            if (!(layerWeight > 0f)) return;
            dy = Lerp4(output, 0, n, i0, i1, j0, j1, sx, sz) * layerWeight;
            gradX = Lerp4(output, 1, n, i0, i1, j0, j1, sx, sz) * layerWeight;
            gradZ = Lerp4(output, 2, n, i0, i1, j0, j1, sx, sz) * layerWeight;
        }

        /// <summary>
        /// Layer gate: 1 within 0.375 m of the baked level, smoothly falling to 0 at 0.75 m.
        /// </summary>
        public static float LayerGate(float offset)
        {
            float t = Sat((Math.Abs(offset) - 0.375f) / 0.375f);
            return 1f - t * t * (3f - 2f * t);
        }

        float Bilinear(float[] layer, float x, float z, float sx, float sz)
        {
            // Samples beyond the grid are clamped to the edge cells rather than falling to zero.
            float fx = (x - OriginX) / dx - sx; // index space of a layer staggered by (sx, sz)
            float fz = (z - OriginZ) / dx - sz;
            float ax = (float)Math.Floor(fx), az = (float)Math.Floor(fz);
            float u = fx - ax, v = fz - az;
            int i0 = Clamp((int)ax, 0, n - 1), i1 = Clamp((int)ax + 1, 0, n - 1);
            int j0 = Clamp((int)az, 0, n - 1), j1 = Clamp((int)az + 1, 0, n - 1);
            float c00 = layer[j0 * n + i0], c10 = layer[j0 * n + i1], c01 = layer[j1 * n + i0], c11 = layer[j1 * n + i1];
            float c0 = c00 + (c10 - c00) * u, c1 = c01 + (c11 - c01) * u;
            return c0 + (c1 - c0) * v;
        }

        static float Lerp4(float[] output, int c, int n, int i0, int i1, int j0, int j1, float fx, float fz)
        {
            float c00 = output[(j0 * n + i0) * 4 + c], c10 = output[(j0 * n + i1) * 4 + c];
            float c01 = output[(j1 * n + i0) * 4 + c], c11 = output[(j1 * n + i1) * 4 + c];
            float c0 = c00 + (c10 - c00) * fx, c1 = c01 + (c11 - c01) * fx;
            return c0 + (c1 - c0) * fz;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
    }
}
