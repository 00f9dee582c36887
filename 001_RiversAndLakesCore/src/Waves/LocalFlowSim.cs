using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// CPU mirror of the local flow solver: depth and face velocities on a square
    /// grid, stepped with semi-Lagrangian advection and a MacCormack correction,
    /// semi-implicit momentum, an outflow-limited continuity and a blurred low grid
    /// that pulls the level toward its target. A pass observer receives the fields
    /// between the passes under the GPU's pass names; it is null in production.
    /// </summary>
    public sealed class LocalFlowSim
    {
        /// <summary>
        /// Gravity in m/s², used in the pressure gradient, friction and wave-speed terms.
        /// </summary>
        public const float G = 9.81f;
        /// <summary>
        /// Water-level margin above the higher bed that a face needs to count as wet.
        /// </summary>
        public const float Dry = 0.001f;
        public const float Manning = 0.035f;
        public const float FrictionMinSpeed = 0.5f;
        public const float MaxManning = 1.0f;
        public const int WallRings = 8;
        public const float WallFreeboard = 0.5f;
        public const float MinFrictionDepth = 0.05f;
        public const float MaxSpeed = 10.0f;
        public const float WaveCourant = 0.6f;
        /// <summary>
        /// A sub-step may move a wave at most this fraction of a cell. Substeps divides by it.
        /// </summary>
        public const float MaxCourant = 0.65f; // the per-sub-step Courant limit
        /// <summary>
        /// Upper bound on sub-steps. A faster flow than this bound allows keeps the cap and the
        /// flux limit as its only guard.
        /// </summary>
        public const int MaxSubsteps = 4;
        public const float GridDamping = 4f;
        public const float PinLevelRate = 2f;
        public const float PinFlowRate = 2f;
        public const int LowPassRadius = 9;
        public const float LowWeightMin = 0.001f;
        public const float SpongeRate = 10f;
        public const float LipRelax = 8f;
        public const float BoundaryRelax = 10f;
        public const float RestartJump = 0.25f;
        public const float CapPerDepth = 0.4f;
        public const float WetDepth = 0.05f;
        public const float BoilHead = 0.035f;
        public const float BoilScale = 3f;
        public const float BoilPeriod = 2f;
        public const float SwirlStrength = 1f;
        public const float PlungeRelief = 0.75f;
        public const float RippleChurnCut = 0.45f;
        const float Sqrt2 = 1.41421356f;
        /// <summary>
        /// Set anew by every Step, so a churn field from an earlier call never carries into a step
        /// without one.
        /// </summary>
        LocalWaveEnv churn; // the current step's churn source (null: no churn)
        /// <summary>
        /// The churn time of the sub-step being run. Momentum and Continuity read it through Swirl
        /// and Boil.
        /// </summary>
        float clock;

        public LocalFlowSim(int resolution, float cellSize, int originX, int originZ)
        {
            // The edge ring and the staggered neighbours need room, so very small grids are
            // refused.
            if (resolution < 8) throw new ArgumentOutOfRangeException("resolution");
            // Written as a negated comparison so that NaN is refused along with zero and negative
            // sizes.
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException("cellSize");
            N = resolution; Dx = cellSize; OriginX = originX; OriginZ = originZ;
            H = new float[N * N];
            Qx = new float[N * N];
            Qz = new float[N * N];
        }

        public int N { get; }
        public float Dx { get; }
        public int OriginX { get; private set; }
        public int OriginZ { get; private set; }
        /// <summary>Flow depth: N × N, row = z.</summary>
        public float[] H { get; private set; }
        /// <summary>
        /// Face velocity on the +x face of each cell, N × N, row = z.
        /// </summary>
        public float[] Qx { get; private set; }
        /// <summary>
        /// Face velocity on the +z face of each cell, N × N, row = z.
        /// </summary>
        public float[] Qz { get; private set; }

        /// <summary>
        /// World position of the centre of column i. For example, origin 10, Dx 0.5 and i = 3 give
        /// 11.75.
        /// </summary>
        public float CellX(int i) { return OriginX + (i + 0.5f) * Dx; }
        public float CellZ(int j) { return OriginZ + (j + 0.5f) * Dx; }

        /// <summary>
        /// Starts the flow from the statics: their depth and face velocities.
        /// </summary>
        public void Init(LocalFlowStatics statics)
        {
            // The statics must belong to this grid's domain. Otherwise indices would address
            // different world cells.
            Check(statics);
            // Copies are taken so that stepping never writes into the statics' arrays.
            H = (float[])statics.Depth.Clone();
            Qx = (float[])statics.Ux.Clone();
            Qz = (float[])statics.Uz.Clone();
        }

        /// <summary>One step with no churn.</summary>
        public void Step(LocalFlowStatics statics, float dt)
        {
            Step(statics, dt, null, 0f, null);
        }

        /// <summary>One step; churn applies when the env carries a churn field.
        /// churnTime: the churn clock at the end of the step.</summary>
        public void Step(LocalFlowStatics statics, float dt, LocalWaveEnv env, float churnTime)
        {
            Step(statics, dt, env, churnTime, null);
        }

        /// <summary>The pass-observed step: the fields between the passes of the
        /// first sub-step, in the GPU's pass names.</summary>
        public void Step(LocalFlowStatics statics, float dt, LocalWaveEnv env, float churnTime, Action<string, float[]> pass)
        {
            // The sub-step count comes from the static depths and speeds, not from the current
            // state.
            Step(statics, dt, env, churnTime, pass, Substeps(statics, dt));
        }

        /// <summary>With the sub-step count given.</summary>
        public void Step(LocalFlowStatics statics, float dt, LocalWaveEnv env, float churnTime,
            Action<string, float[]> pass, int substeps)
        {
            Check(statics);
            if (substeps < 1) throw new ArgumentOutOfRangeException("substeps");
            // An env without a churn field is treated like no env. Swirl, boil and plunge
            // relaxation then stay off.
            churn = env != null && env.Churn != null ? env : null;
            float sub = dt / substeps;
            // The cap uses the whole step's dt rather than the sub-step's, so it does not grow as
            // the step is split.
            float cap = FluxDepth(Dx, dt);
            for (int s = 0; s < substeps; s++)
                SubStep(statics, sub, cap, SubstepClock(churnTime, sub, substeps, s), s == 0 ? pass : null);
        }

        /// <summary>
        /// The sub-steps this step takes: ceil(max wave speed × dt / dx / MaxCourant)
        /// over the covered cells, clamped to 1..MaxSubsteps. The wave speed takes the
        /// depth capped at the flux depth and the static speeds capped at MaxSpeed.
        /// </summary>
        public static int Substeps(LocalFlowStatics statics, float dt)
        {
            if (statics == null) throw new ArgumentNullException("statics");
            // Depths above the cap do not raise the wave speed, because fluxes never carry more
            // than the cap depth.
            float cap = FluxDepth(statics.Dx, dt);
            float mx = 0f;
            for (int k = 0; k < statics.N * statics.N; k++)
            {
                // Only covered cells count. A negated test also skips NaN in the mask.
                if (!(statics.Mask[k] > 0f)) continue;
                float wave = (float)Math.Sqrt(G * Math.Min(statics.Depth[k], cap))
                    + Sqrt2 * (Math.Min(Math.Abs(statics.Ux[k]), MaxSpeed)
                    + Math.Min(Math.Abs(statics.Uz[k]), MaxSpeed));
                mx = Math.Max(mx, wave);
            }
            // For example, a wave speed of 5, dt 0.1 and dx 1 give 0.5 / 0.65 ≈ 0.77, which rounds
            // up to 1 sub-step.
            int s = (int)Math.Ceiling(mx * dt / statics.Dx / MaxCourant);
            return s < 1 ? 1 : (s > MaxSubsteps ? MaxSubsteps : s);
        }

        /// <summary>The churn clock of sub-step s: evenly over the step, the last
        /// sub-step at churnTime.</summary>
        public static float SubstepClock(float churnTime, float sub, int substeps, int s)
        {
            // For example, churnTime 1, sub 0.25 and 4 sub-steps give clocks 0.25, 0.5, 0.75 and
            // 1.
            return churnTime - (substeps - 1 - s) * sub;
        }

        /// <summary>One sub-step: advect, correct, momentum, outflow scale, continuity.</summary>
        void SubStep(LocalFlowStatics statics, float dt, float cap, float churnTime, Action<string, float[]> pass)
        {
            clock = churnTime;
            int n = N;
            // The low grid is built from the state at the start of the sub-step. Momentum and
            // continuity pull toward it.
            float[] low = LowOfState(statics, pass);
            var adv = new float[n * n];
            var advQz = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    // Qx lives on the +x face, at an offset of (1, 0.5) cells. Qz lives on the +z
                    // face, at (0.5, 1).
                    adv[k] = Advect(Qx, Qz, Qx, CellX(i) + 0.5f * Dx, CellZ(j), 1f, 0.5f, dt);
                    advQz[k] = Advect(Qx, Qz, Qz, CellX(i), CellZ(j) + 0.5f * Dx, 0.5f, 1f, dt);
                }
            if (pass != null) pass("FlowAdvect", Texels(H, adv, advQz, null));
            var corr = new float[n * n];
            var corrQx = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    // The correction needs the advected layers to be complete, so it runs as a
                    // separate full pass.
                    corr[k] = Correct(adv, Qx, Qz, Qx, k, CellX(i) + 0.5f * Dx, CellZ(j), 1f, 0.5f, dt);
                    corrQx[k] = Correct(advQz, Qx, Qz, Qz, k, CellX(i), CellZ(j) + 0.5f * Dx, 0.5f, 1f, dt);
                }
            if (pass != null) pass("FlowCorrect", Texels(H, corr, corrQx, null));
            var qxNew = new float[n * n];
            var qzNew = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    // Both axes read the corrected velocities, never the partly updated new ones.
                    qxNew[k] = Momentum(statics, low, H, corr, corrQx, i, j, true, dt);
                    qzNew[k] = Momentum(statics, low, H, corr, corrQx, i, j, false, dt);
                }
            if (pass != null) pass("FlowMomentum", Texels(H, qxNew, qzNew, null));
            var scale = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    scale[j * n + i] = OutflowScale(statics, H, qxNew, qzNew, i, j, dt, cap);
            if (pass != null) pass("FlowScale", Texels(H, qxNew, qzNew, scale));
            var hNew = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    hNew[j * n + i] = Continuity(statics, low, H, qxNew, qzNew, scale, i, j, dt, cap);
            if (pass != null) pass("FlowContinuity", Texels(hNew, qxNew, qzNew, null));
            // The fields are swapped only at the end, so each pass reads one consistent state.
            H = hNew;
            Qx = qxNew;
            Qz = qzNew;
        }

        // ---- the low grid: bed + flow level, centre flux, blurred ----

        /// <summary>
        /// The low grid of the current state: bed + depth and the cell-centred
        /// fluxes, mask-weighted and downsampled per PerMetre, then blurred along x
        /// and z. Four channels: level, flux x, flux z, coverage weight.
        /// </summary>
        public float[] LowOfState(LocalFlowStatics statics)
        {
            return LowOfState(statics, null);
        }

        float[] LowOfState(LocalFlowStatics statics, Action<string, float[]> pass)
        {
            int n = N;
            var low = new float[n * n];
            var qx = new float[n * n];
            var qz = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    low[k] = statics.Bed[k] + H[k];
                    // The first column and the first row have no face behind them, so their own
                    // face stands in for it.
                    qx[k] = 0.5f * (Qx[i > 0 ? k - 1 : k] + Qx[k]);
                    qz[k] = 0.5f * (Qz[j > 0 ? k - n : k] + Qz[k]);
                }
            // The level and the centre fluxes travel together in one low grid, each weighted by
            // the mask.
            return LowPass(n, statics.PerMetre, statics.LowSize, low, qx, qz, statics.Mask, pass);
        }

        /// <summary>The downsample + separable blur, standalone over any three grids.</summary>
        public static float[] LowPass(int n, int perMetre, int lowSize, float[] a, float[] b, float[] c, float[] mask)
        {
            return LowPass(n, perMetre, lowSize, a, b, c, mask, null);
        }

        static float[] LowPass(int n, int perMetre, int lowSize, float[] a, float[] b, float[] c, float[] mask, Action<string, float[]> pass)
        {
            var down = new float[lowSize * lowSize * 4];
            for (int y = 0; y < lowSize; y++)
                for (int x = 0; x < lowSize; x++)
                {
                    float fa = 0f, fb = 0f, fc = 0f, w = 0f;
                    for (int j = 0; j < perMetre; j++)
                        for (int i = 0; i < perMetre; i++)
                        {
                            // Taps past the grid's far edge repeat the last row or column.
                            int cx = Math.Min(x * perMetre + i, n - 1);
                            int k = Math.Min(y * perMetre + j, n - 1) * n + cx;
                            float wt = mask[k]; // mask-weighted
                            fa += wt * a[k];
                            fb += wt * b[k];
                            fc += wt * c[k];
                            w += wt;
                        }
                    // Dividing by the full block size rather than by the weight keeps channel 3 as
                    // a coverage fraction. For example, perMetre 2 with 3 of 4 cells covered gives
                    // 0.75.
                    float inv = 1f / (perMetre * perMetre);
                    int o = (y * lowSize + x) * 4;
                    down[o + 0] = fa * inv;
                    down[o + 1] = fb * inv;
                    down[o + 2] = fc * inv;
                    down[o + 3] = w * inv;
                }
            if (pass != null) pass("FlowDown", down);
            var tmp = Blur(down, lowSize, true);
            if (pass != null) pass("FlowBlurX", tmp);
            var outp = Blur(tmp, lowSize, false);
            if (pass != null) pass("FlowBlurZ", outp);
            return outp;
        }

        static float[] Blur(float[] input, int size, bool axisX)
        {
            var outp = new float[input.Length];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float sa = 0f, sb = 0f, sc = 0f, sw = 0f, w = 0f;
                    // A 19-tap kernel of the form (1−u²)². For t = ±9, u = 0.9 gives a weight of
                    // about 0.036. Taps outside the grid are clamped to the edge.
                    for (int t = -LowPassRadius; t <= LowPassRadius; t++)
                    {
                        float u = t / 10f;
                        float g = (1f - u * u) * (1f - u * u);
                        int cy = axisX ? y : Math.Min(Math.Max(y + t, 0), size - 1);
                        int cx = axisX ? Math.Min(Math.Max(x + t, 0), size - 1) : x;
                        int k = (cy * size + cx) * 4;
                        sa += g * input[k + 0];
                        sb += g * input[k + 1];
                        sc += g * input[k + 2];
                        sw += g * input[k + 3];
                        w += g;
                    }
                    int o = (y * size + x) * 4;
                    // Dividing by the sum of the weights keeps a constant field unchanged.
                    outp[o + 0] = sa / w;
                    outp[o + 1] = sb / w;
                    outp[o + 2] = sc / w;
                    outp[o + 3] = sw / w;
                }
            return outp;
        }

        /// <summary>
        /// Bilinear over the low grid: (a, b, c) are the first three channels, each
        /// divided by the interpolated coverage weight; false where that weight is
        /// not above 0.001.
        /// </summary>
        public static bool SampleLow(float[] low, int lowSize, int originX, int originZ, float x, float z,
            out float a, out float b, out float c)
        {
            // The low grid is sampled at cell centres, with one low cell per world metre from the
            // origin.
            float gx = x - originX - 0.5f;
            float gz = z - originZ - 0.5f;
            float bx = (float)Math.Floor(gx);
            float bz = (float)Math.Floor(gz);
            float fx = gx - bx;
            float fz = gz - bz;
            int x0 = Clamp((int)bx, 0, lowSize - 1), x1 = Clamp((int)bx + 1, 0, lowSize - 1);
            int z0 = Clamp((int)bz, 0, lowSize - 1), z1 = Clamp((int)bz + 1, 0, lowSize - 1);
            float weight = LowLerp(low, lowSize, 3, x0, x1, z0, z1, fx, fz);
            // Channels are divided by the blurred coverage, which undoes the mask weighting.
            // Near-empty coverage would blow up, so it is reported as uncovered.
            if (!(weight > LowWeightMin)) { a = 0f; b = 0f; c = 0f; return false; }
            a = LowLerp(low, lowSize, 0, x0, x1, z0, z1, fx, fz) / weight;
            b = LowLerp(low, lowSize, 1, x0, x1, z0, z1, fx, fz) / weight;
            c = LowLerp(low, lowSize, 2, x0, x1, z0, z1, fx, fz) / weight;
            return true;
        }

        static float LowLerp(float[] low, int size, int ch, int i0, int i1, int j0, int j1, float fx, float fz)
        {
            float v00 = low[(j0 * size + i0) * 4 + ch];
            float v10 = low[(j0 * size + i1) * 4 + ch];
            float v01 = low[(j1 * size + i0) * 4 + ch];
            float v11 = low[(j1 * size + i1) * 4 + ch];
            float a = v00 + (v10 - v00) * fx;
            float b = v01 + (v11 - v01) * fx;
            return a + (b - a) * fz;
        }

        /// <summary>Bilinear with staggered samples; outside is SAMPLED at the clamped edge.</summary>
        void Velocity(float[] qx, float[] qz, float x, float z, out float ux, out float uz)
        {
            float scratch;
            ux = Bilinear(qx, x, z, 1f, 0.5f, out scratch, out _);
            uz = Bilinear(qz, x, z, 0.5f, 1f, out _, out scratch);
        }

        /// <summary>The trace both advection and correction share: the 2-stage midpoint.</summary>
        void BackTrace(float[] qx, float[] qz, float x, float z, float dt, out float bx, out float bz,
            out float ux, out float uz)
        {
            Velocity(qx, qz, x, z, out ux, out uz);
            // The trace goes back over half a step, re-samples the velocity there, then takes the
            // full step with that midpoint velocity.
            float mx = x - 0.5f * dt * ux;
            float mz = z - 0.5f * dt * uz;
            Velocity(qx, qz, mx, mz, out ux, out uz);
            bx = x - dt * ux;
            bz = z - dt * uz;
        }

        float Advect(float[] qx, float[] qz, float[] layer, float x, float z, float sx, float sz, float dt)
        {
            float bx, bz, ux, uz;
            BackTrace(qx, qz, x, z, dt, out bx, out bz, out ux, out uz);
            float scratch;
            return Bilinear(layer, bx, bz, sx, sz, out scratch, out _);
        }

        /// <summary>
        /// MacCormack correction, clamped to the range of the back-traced stencil.
        /// </summary>
        float Correct(float[] forward, float[] qx, float[] qz, float[] layer, int k, float x, float z,
            float sx, float sz, float dt)
        {
            float bx, bz, ux, uz;
            BackTrace(qx, qz, x, z, dt, out bx, out bz, out ux, out uz);
            float lo, hi;
            // The four taps at the departure point bound the result, so the correction cannot
            // create new extrema.
            Bilinear(layer, bx, bz, sx, sz, out lo, out hi);
            float fLo, fHi;
            // The forward result is traced forward again from the point. Half the difference to
            // the original is the error estimate.
            float back = Bilinear(forward, x + dt * ux, z + dt * uz, sx, sz, out fLo, out fHi);
            float stored = forward[k] + 0.5f * (layer[k] - back);
            return stored < lo ? lo : (stored > hi ? hi : stored);
        }

        /// <summary>
        /// A face is wet when the higher water level stands above the higher bed by
        /// more than Dry.
        /// </summary>
        public static bool WetFace(float bedA, float depthA, float bedB, float depthB)
        {
            // For example, beds 1 and 1.2 with levels 1.1 and 1.2 give 1.2 > 1.201, which is
            // false, so the face is dry.
            return Math.Max(bedA + depthA, bedB + depthB) > Math.Max(bedA, bedB) + Dry;
        }

        /// <summary>
        /// Semi-implicit momentum, EITHER axis (axisX selects the branch): pressure
        /// gradient, friction with the cross-flow, the churn swirl, the pull toward
        /// the low grid's target at the face, relaxation toward the static velocity
        /// and the speed clamp.
        /// </summary>
        float Momentum(LocalFlowStatics s, float[] low, float[] h, float[] cx, float[] cz, int i, int j, bool axisX, float dt)
        {
            int n = N;
            int k = j * n + i;
            int i1 = axisX ? i + 1 : i;
            int j1 = axisX ? j : j + 1;
            // On the far edge the face compares the cell with itself. The gradient is then zero,
            // and the end of Momentum sets the flow.
            bool closed = i1 >= n || j1 >= n; // the far edge: the face falls back on its own cell
            int k1 = closed ? k : j1 * n + i1;
            float b0 = s.Bed[k], b1 = s.Bed[k1];
            float d0 = h[k], d1 = h[k1];
            float u = axisX ? cx[k] : cz[k];
            // A dry face carries no flow and skips every later term.
            if (!WetFace(b0, d0, b1, d1)) return 0f;
            float qx2 = u - dt * G * (b1 + d1 - (b0 + d0)) / Dx;
            float[] alongA = axisX ? cz : cx;
            int ia = Clamp(axisX ? i : i - 1, 0, n - 1), iaR = Clamp(axisX ? i + 1 : i, 0, n - 1);
            int ja = Clamp(axisX ? j - 1 : j, 0, n - 1), jb = Clamp(axisX ? j : j + 1, 0, n - 1);
            // The speed used for friction includes a share of the four surrounding cross-axis
            // velocities.
            float restart = RestartJump * (alongA[ja * n + ia] + alongA[ja * n + iaR] + alongA[jb * n + ia] + alongA[jb * n + iaR]);
            // The depth is floored so that the friction denominator stays away from zero on thin
            // films.
            float face = Math.Max(0.5f * (d0 + d1), MinFrictionDepth);
            float speed = (float)Math.Sqrt(qx2 * qx2 + restart * restart);
            float nm = 0.5f * (s.Manning[k] + s.Manning[k1]);
            // Implicit Manning friction. It divides instead of subtracting, so it can slow the
            // flow but never reverse it.
            qx2 = qx2 / (1f + dt * G * nm * nm * speed / (float)Math.Pow(face, 4.0 / 3.0));
            // The face's position
            float fx = axisX ? CellX(i) + 0.5f * Dx : CellX(i);
            float fz = axisX ? CellZ(j) : CellZ(j) + 0.5f * Dx;
            // Churn: the swirl's change over the step
            if (churn != null) qx2 += Swirl(churn, fx, fz, axisX, Dx, clock, dt);
            // The pull toward the low grid's target where both are covered
            float targetZ, lowX, lowZ, targetX;
            if (SampleLow(low, s.LowSize, OriginX, OriginZ, fx, fz, out _, out lowX, out lowZ)
                && SampleLow(s.Target, s.LowSize, OriginX, OriginZ, fx, fz, out _, out targetX, out targetZ))
                qx2 -= dt * 2f * (axisX ? lowX - targetX : lowZ - targetZ);
            float rf = Math.Max(s.Relax[k], s.Relax[k1]);
            if (churn != null) rf = PlungeRelax(churn, rf, fx, fz);
            float u0 = axisX ? s.Ux[k] : s.Uz[k];
            // Implicit relaxation. For example, rf 10 and dt 0.1 give a factor of 0.5, halfway to
            // the static velocity, and the factor never passes 1.
            qx2 += (u0 - qx2) * (rf * dt / (1f + rf * dt));
            qx2 = qx2 < -MaxSpeed ? -MaxSpeed : (qx2 > MaxSpeed ? MaxSpeed : qx2);
            // On the far edge, an inward static velocity is imposed. Otherwise only outgoing or
            // zero flow is kept.
            if (closed) qx2 = u0 < 0f ? u0 : Math.Max(qx2, 0f);
            return qx2;
        }

        /// <summary>The depth whose wave speed meets WaveCourant over the step,
        /// used as the flux cap.</summary>
        public static float FluxDepth(float dx, float dt)
        {
            // For example, dx 1 and dt 0.1 give l = 6 and a cap of 36 / 9.81 ≈ 3.67 m.
            float l = WaveCourant * dx / dt;
            return l * l / G;
        }

        /// <summary>
        /// The flux on a face: the upwind water level above the higher bed, not
        /// below zero and capped at the cap depth, × the face's flux. Before the
        /// grid's low edge the boundary cell's own depth, capped, carries the
        /// static inflow or the outgoing flux.
        /// </summary>
        float FaceFlux(LocalFlowStatics s, float[] h, float[] mx, float[] mz, int i, int j, bool axisX, float cap)
        {
            int n = N;
            if (i < 0 || j < 0)
            {
                // Faces before the low edge use the first cell's depth and velocities.
                int k = Math.Max(j, 0) * n + Math.Max(i, 0);
                float u0 = axisX ? s.Ux[k] : s.Uz[k];
                float f0 = axisX ? mx[k] : mz[k];
                // Static inflow is used when it points into the grid. Otherwise only outgoing flux
                // leaves, and inflow is never invented.
                float sign = u0 > 0f ? u0 : Math.Min(f0, 0f);
                return Math.Min(h[k], cap) * sign;
            }
            int k0 = j * n + i;
            int i1 = axisX ? i + 1 : i;
            int j1 = axisX ? j : j + 1;
            int k1 = i1 >= n || j1 >= n ? k0 : j1 * n + i1;
            float f = axisX ? mx[k0] : mz[k0];
            // The upwind level above the higher bed. Water below the crest cannot cross the face.
            float moved = (f > 0f ? s.Bed[k0] + h[k0] : s.Bed[k1] + h[k1]) - Math.Max(s.Bed[k0], s.Bed[k1]);
            return Math.Min(Math.Max(moved, 0f), cap) * f;
        }

        /// <summary>
        /// The cell's outflow scale: its depth over its outgoing mass where that
        /// exceeds the depth, else 1.
        /// </summary>
        float OutflowScale(LocalFlowStatics s, float[] h, float[] mx, float[] mz, int i, int j, float dt, float cap)
        {
            float fe = FaceFlux(s, h, mx, mz, i, j, true, cap), fw = FaceFlux(s, h, mx, mz, i - 1, j, true, cap);
            float fn = FaceFlux(s, h, mx, mz, i, j, false, cap), fs = FaceFlux(s, h, mx, mz, i, j - 1, false, cap);
            // The mass leaving through all four faces over the step, in depth units.
            float outflow = (Math.Max(fe, 0f) + Math.Max(-fw, 0f) + Math.Max(fn, 0f) + Math.Max(-fs, 0f)) * dt / Dx;
            float available = h[j * N + i];
            // For example, a depth of 0.2 and an outflow of 0.5 give a scale of 0.4, so the cell
            // cannot drain below zero.
            return outflow > available ? available / outflow : 1f;
        }

        /// <summary>
        /// The depth update: each face's flux scaled by the outgoing cell's outflow
        /// scale, then grid damping, the churn boil, the pull toward the low grid's
        /// target on covered cells and relaxation toward the static depth.
        /// </summary>
        float Continuity(LocalFlowStatics s, float[] low, float[] h, float[] mx, float[] mz, float[] scale, int i, int j, float dt, float cap)
        {
            int n = N;
            int k = j * n + i;
            float fe = FaceFlux(s, h, mx, mz, i, j, true, cap), fw = FaceFlux(s, h, mx, mz, i - 1, j, true, cap);
            float fn = FaceFlux(s, h, mx, mz, i, j, false, cap), fs = FaceFlux(s, h, mx, mz, i, j - 1, false, cap);
            float ce = scale[k];
            // Each face is scaled by the cell it drains. Past the grid's edge the scale is 1.
            float cw = i < n - 1 ? scale[k + 1] : 1f;
            float cww = i > 0 ? scale[k - 1] : 1f;
            float cn = j < n - 1 ? scale[k + n] : 1f;
            float cs = j > 0 ? scale[k - n] : 1f;
            fe *= fe > 0f ? ce : cw;
            fw *= fw > 0f ? cww : ce;
            fn *= fn > 0f ? ce : cn;
            fs *= fs > 0f ? cs : ce;
            // The depth is floored at zero after each term, so no later step sees negative water.
            float v = Math.Max(h[k] - dt * (fe - fw + (fn - fs)) / Dx, 0f);
            v = Math.Max(v - dt * GridDamp(s, h, i, j), 0f);
            // Boil applies only to cells that still hold water.
            if (churn != null && v > 0f)
                v = Math.Max(v + Boil(churn, CellX(i), CellZ(j), clock, dt), 0f);
            float targetLevel, lowLevel;
            if (s.Mask[k] > 0f
                && SampleLow(low, s.LowSize, OriginX, OriginZ, CellX(i), CellZ(j), out lowLevel, out _, out _)
                && SampleLow(s.Target, s.LowSize, OriginX, OriginZ, CellX(i), CellZ(j), out targetLevel, out _, out _))
                v = Math.Max(v - dt * 2f * (lowLevel - targetLevel), 0f);
            float r = s.Relax[k];
            if (churn != null) r = PlungeRelax(churn, r, CellX(i), CellZ(j));
            // This uses the same implicit relaxation factor as Momentum, toward the static depth.
            v += (s.Depth[k] - v) * (r * dt / (1f + r * dt));
            return Math.Max(v, 0f);
        }

        /// <summary>
        /// The gradient damping: the differences of the neighbours' Laplacians of the
        /// departure from static depth to the cell's own, over wet neighbours, / 16.
        /// </summary>
        float GridDamp(LocalFlowStatics s, float[] h, int i, int j)
        {
            // Dry cells get no damping. Dry neighbours are left out in GridFace and GridDeparture.
            if (!(h[j * N + i] > Dry)) return 0f;
            float own = GridLaplacian(s, h, i, j);
            float sum = 0f;
            sum += GridFace(s, h, i + 1, j, own);
            sum += GridFace(s, h, i - 1, j, own);
            sum += GridFace(s, h, i, j + 1, own);
            sum += GridFace(s, h, i, j - 1, own);
            // The sum is divided by 16.
            return sum * 0.0625f;
        }

        /// <summary>The neighbour's Laplacian less the cell's own; off the grid or dry: nothing.</summary>
        float GridFace(LocalFlowStatics s, float[] h, int i, int j, float own)
        {
            if (i < 0 || j < 0 || i >= N || j >= N || !(h[j * N + i] > Dry)) return 0f;
            return GridLaplacian(s, h, i, j) - own;
        }

        /// <summary>Laplacian of the departure from static depth over the wet neighbours.</summary>
        float GridLaplacian(LocalFlowStatics s, float[] h, int i, int j)
        {
            int k = j * N + i;
            float own = h[k] - s.Depth[k];
            float sum = 0f;
            sum += GridDeparture(s, h, i + 1, j, own);
            sum += GridDeparture(s, h, i - 1, j, own);
            sum += GridDeparture(s, h, i, j + 1, own);
            sum += GridDeparture(s, h, i, j - 1, own);
            return sum;
        }

        float GridDeparture(LocalFlowStatics s, float[] h, int i, int j, float own)
        {
            if (i < 0 || j < 0 || i >= N || j >= N) return 0f;
            int k = j * N + i;
            if (!(h[k] > Dry)) return 0f;
            return h[k] - s.Depth[k] - own;
        }

        // ---- the content translation: the follow move (whole metres) ----

        /// <summary>Without restart flags: only cells moved in from outside take the statics.</summary>
        public void Shift(int metresX, int metresZ, LocalFlowStatics statics)
        {
            Shift(metresX, metresZ, statics, null);
        }

        /// <summary>With restart flags: cells flagged above 0.5 also take the statics.</summary>
        public void Shift(int metresX, int metresZ, LocalFlowStatics statics, float[] restart)
        {
            // Whole metres are converted to whole cells. For example, with Dx 0.5, 3 m becomes 6
            // cells.
            int kx = (int)Math.Round(metresX / Dx), kz = (int)Math.Round(metresZ / Dx);
            OriginX += metresX;
            OriginZ += metresZ;
            // The statics are checked after moving the origin, so they must already be built for
            // the new origin.
            Check(statics);
            if (restart != null && restart.Length != N * N)
                throw new ArgumentException("restart is not N × N", "restart");
            H = Shifted(H, statics.Depth, kx, kz, restart);
            Qx = Shifted(Qx, statics.Ux, kx, kz, restart);
            Qz = Shifted(Qz, statics.Uz, kx, kz, restart);
        }

        float[] Shifted(float[] layer, float[] fresh, int kx, int kz, float[] restart)
        {
            var outp = new float[layer.Length];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int si = i + kx, sj = j + kz;
                    int k = j * N + i;
                    bool inDomain = si >= 0 && sj >= 0 && si < N && sj < N;
                    // Cells whose source falls outside the old grid, or that are flagged to
                    // restart, take the statics.
                    bool wet = inDomain && (restart == null || !(restart[k] > 0.5f));
                    outp[k] = wet ? layer[sj * N + si] : fresh[k];
                }
            return outp;
        }

        /// <summary>
        /// The displayed level on covered cells: the departure from static depth
        /// less the low grid's level difference and the setup detail, limited at
        /// the amplitude cap, faded in shallow water and by smoothstep near the edge.
        /// </summary>
        public float[] Output(LocalFlowStatics statics, float maxAmplitude, int edgeCells)
        {
            Check(statics);
            var low = LowOfState(statics);
            var outp = new float[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int k = j * N + i;
                    float lowLevel = 0f, targetLevel = 0f;
                    bool covered = statics.Mask[k] > 0f
                        && SampleLow(low, statics.LowSize, OriginX, OriginZ, CellX(i), CellZ(j), out lowLevel, out _, out _)
                        && SampleLow(statics.Target, statics.LowSize, OriginX, OriginZ, CellX(i), CellZ(j), out targetLevel, out _, out _);
                    if (!covered) continue;
                    // The offset of the low grid from the target and the setup detail are removed,
                    // which leaves the local detail.
                    float v = H[k] - statics.Depth[k] - (lowLevel - targetLevel) - statics.SetUpDetail[k];
                    // The amplitude is limited to 0.4 of the static depth. Cells with no static
                    // depth show nothing.
                    float cap = Math.Min(maxAmplitude, CapPerDepth * statics.Depth[k]);
                    v = cap > 0f ? LocalWaveSim.Limit(v, cap) : 0f;
                    float dwet = Sat(H[k] / WetDepth);
                    float t = EdgeT(N, i, j, edgeCells);
                    // The edge factor is smoothstepped: 3t² − 2t³.
                    outp[k] = v * dwet * t * t * (3f - 2f * t);
                }
            return outp;
        }

        // ---- the plunge reception ----

        /// <summary>The churn share at a point.</summary>
        public static float PlungeShare(LocalWaveEnv env, float x, float z)
        {
            // The churn sample is divided by 0.11.
            return env.SampleChurn(x, z) * 9.090909f;
        }

        /// <summary>Relaxation rate reduced under the plunge by up to PlungeRelief.</summary>
        public static float PlungeRelax(LocalWaveEnv env, float rate, float x, float z)
        {
            // For example, a share of 1 or more cuts the rate to a quarter.
            return rate * (1f - PlungeRelief * Math.Min(PlungeShare(env, x, z), 1f));
        }

        /// <summary>The plunge field: two octaves of value noise over BoilScale and
        /// BoilPeriod, scaled by the churn share (PlungeField).</summary>
        public static float PlungeField(LocalWaveEnv env, float x, float z, float t, bool swirl)
        {
            float share = PlungeShare(env, x, z);
            if (!(share > 0f)) return 0f;
            // The swirl and the boil use different noise seeds, so their fields are independent.
            uint seed = swirl ? 4u : 2u;
            float slow = LocalWaveSim.ValueNoise(x / BoilScale, z / BoilScale, t / BoilPeriod, seed);
            float fast = LocalWaveSim.ValueNoise(x * 2f / BoilScale, z * 2f / BoilScale,
                t * 2f / BoilPeriod, seed + 1u);
            float strength = swirl ? SwirlStrength : BoilHead;
            // The second octave has half the weight. Dividing by 1.5 keeps the sum in the first
            // octave's range.
            return share * strength * ((slow + 0.5f * fast) * (2f / 3f));
        }

        /// <summary>The boil field's change over the step (Boil).</summary>
        public static float Boil(LocalWaveEnv env, float x, float z, float time, float dt)
        {
            // Only the change over the step is added, so the depth does not drift from a steady
            // boil.
            return PlungeField(env, x, z, time, false) - PlungeField(env, x, z, time - dt, false);
        }

        /// <summary>
        /// The swirl on a face: the change over the step of the swirl field's
        /// difference across the face, over dx, with the sign of the axis.
        /// </summary>
        public static float Swirl(LocalWaveEnv env, float x, float z, bool axisX, float dx, float time, float dt)
        {
            float half = 0.5f * dx;
            float x0 = axisX ? x : x - half, z0 = axisX ? z - half : z, x1 = axisX ? x : x + half, z1 = axisX ? z + half : z;
            float spin = PlungeField(env, x1, z1, time, true) - PlungeField(env, x0, z0, time, true);
            float prev = PlungeField(env, x1, z1, time - dt, true) - PlungeField(env, x0, z0, time - dt, true);
            // The x and z faces take opposite signs.
            return (axisX ? 1f : -1f) * (spin - prev) / dx;
        }

        /// <summary>The distance in cells to the nearest edge over edgeCells, saturated.</summary>
        public static float EdgeT(int n, int i, int j, int edgeCells)
        {
            // For example, n 64, i 2, j 30 and edgeCells 8 give 2 / 8 = 0.25.
            return Sat((float)Math.Min(Math.Min(i, j), Math.Min(n - 1 - i, n - 1 - j)) / Math.Max(edgeCells, 1));
        }

        /// <summary>
        /// Bilinear with staggered offsets, indices clamped at the edge; lo and hi
        /// are the range of the four taps.
        /// </summary>
        float Bilinear(float[] layer, float x, float z, float sx, float sz, out float lo, out float hi)
        {
            float rx = (x - OriginX) / Dx - sx;
            float rz = (z - OriginZ) / Dx - sz;
            float fx0 = (float)Math.Floor(rx), fz0 = (float)Math.Floor(rz);
            float fx = rx - fx0, fz = rz - fz0;
            // Taps outside the grid are clamped to the edge cells.
            int x0 = Clamp((int)fx0, 0, N - 1), x1 = Clamp((int)fx0 + 1, 0, N - 1);
            int z0 = Clamp((int)fz0, 0, N - 1), z1 = Clamp((int)fz0 + 1, 0, N - 1);
            float v00 = layer[z0 * N + x0], v10 = layer[z0 * N + x1], v01 = layer[z1 * N + x0], v11 = layer[z1 * N + x1];
            lo = Math.Min(Math.Min(v00, v10), Math.Min(v01, v11));
            hi = Math.Max(Math.Max(v00, v10), Math.Max(v01, v11));
            float a = v00 + (v10 - v00) * fx;
            float b = v01 + (v11 - v01) * fx;
            return a + (b - a) * fz;
        }

        void Check(LocalFlowStatics statics)
        {
            if (statics == null) throw new ArgumentNullException("statics");
            // The origin must match as well, because statics from a grid that was not shifted
            // would be offset.
            if (statics.N != N || statics.OriginX != OriginX || statics.OriginZ != OriginZ)
                throw new ArgumentException("the statics are another domain's", "statics");
        }

        static float[] Texels(float[] r, float[] g, float[] b, float[] a)
        {
            var outp = new float[r.Length * 4];
            for (int n = 0; n < r.Length; n++)
            {
                outp[n * 4] = r[n];
                outp[n * 4 + 1] = g[n];
                outp[n * 4 + 2] = b[n];
                // Passes with no fourth channel report zero there.
                outp[n * 4 + 3] = a != null ? a[n] : 0f;
            }
            return outp;
        }

        static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        static float Sat(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
