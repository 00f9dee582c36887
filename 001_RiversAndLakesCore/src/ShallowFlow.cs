namespace RiversAndLakes.Core {
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using static System.Math;

    /// <summary>
    /// The shallow water flow balance for a river or lake. The solution lives on the faces of
    /// the cell graph that <see cref="FlowGraph"/> defines (normal velocity per face), with a
    /// depth and a pressure potential per cell. Open ends, inflows, sources and falls are the
    /// graph's own boundaries.
    /// </summary>
    /// <remarks>
    /// Each iteration updates the depth of steep cells toward their normal depth, advects the
    /// face velocities (semi-Lagrangian, optionally MacCormack-corrected and limited), applies
    /// friction, viscosity and fall landings implicitly, and projects the result onto a
    /// divergence-free field with a graph Laplacian pressure solve. Falls' landings are added
    /// as weighted sources over their landing cells.
    /// </remarks>
    public static class ShallowFlow {
        /// <summary>Manning's n of a plain natural channel.</summary>
        public const float DefaultManningN = 0.035f;
        /// <summary>Below this, a channel is treated as level.</summary>
        public const float MinSlope = 0.0005f;
        /// <summary>The smallest depth a cell is given.</summary>
        public const float MinDepth = 0.05f;
        /// <summary>The default momentum diffusion weight.</summary>
        public const float Viscosity = 0.05f;
        /// <summary>Gravity, metres per second squared.</summary>
        public const float Gravity = 9.81f;
        /// <summary>Cold-start steps run before the inertial steps.</summary>
        public const int InitSteps = 6;
        /// <summary>The cold-start steps' time step.</summary>
        public const float InitTimeStep = 100f;
        /// <summary>Inertial steps run by a single-level solve.</summary>
        public const int Steps = 100;
        /// <summary>The Courant number inertial steps end their ramp at.</summary>
        public const float Courant = 1f;
        /// <summary>The Courant number the ramp starts at.</summary>
        public const float StartCourant = 4f;
        /// <summary>The share of a run's steps over which the Courant number ramps down.</summary>
        public const float CourantRamp = 0.7f;

        /// <summary>The iteration count of a multi-scale solve's run on its coarsest graph.</summary>
        public const int CoarseSteps = 200;
        /// <summary>The iteration count of a multi-scale solve's run on its finest graph.</summary>
        public const int FineSteps = 24;
        /// <summary>A graph with at least this many cells is solved on a sequence of coarsenings.</summary>
        public const int SequenceMinCells = 1500;
        /// <summary>The Courant number a refined level's ramp starts at.</summary>
        public const float FineStartCourant = 2f;
        /// <summary>The share of a refined level's steps over which its ramp runs.</summary>
        public const float FineRamp = 0.5f;
        /// <summary>The most levels a sequenced solve uses, the finest included.</summary>
        public const int SequenceLevels = 3;
        /// <summary>The iteration count of a sequenced solve's intermediate levels.</summary>
        public const int MiddleSteps = 30;
        /// <summary>The largest time step an inertial step may take.</summary>
        public const float MaxTimeStep = 100f;
        /// <summary>The projection's relative residual tolerance for ordinary steps.</summary>
        public const double StepTolerance = 0.01;
        /// <summary>How many steps before the last run at <see cref="PolishTolerance"/>.</summary>
        public const int PolishSteps = 4;
        /// <summary>The projection's tighter tolerance for the polishing steps.</summary>
        public const double PolishTolerance = 0.0001;
        /// <summary>The last step's projection tolerance.</summary>
        public const double FinalTolerance = 1e-06;
        /// <summary>The ceiling on a projection's iterations.</summary>
        public const int MaxPcgIterations = 2000;

        /// <summary>A solve has converged once its largest cell speed change is within this share of the fastest speed.</summary>
        public const float SteadyTolerance = 0.02f;

        /// <summary>The supercritical band.</summary>
        public const float SupercriticalBand = 0.5f;
        /// <summary>Smoothing passes applied to the steep cells' discharge, at unit cell size.</summary>
        public const int SectionPasses = 36;
        /// <summary>Slopes at or below this are treated as flat.</summary>
        public const float FlatSlope = 0.00001f;
        /// <summary>The brink depth as a share of the critical depth at a fall's lip.</summary>
        public const float BrinkDepthRatio = 0.715f;
        /// <summary>How far upstream of a fall's lip the drawdown runs, in plan depths.</summary>
        public const float DrawdownHeads = 4f;
        /// <summary>The longest a fall's drawdown runs upstream.</summary>
        public const float MaxDrawdownLength = 8f;
        /// <summary>The layer tolerance <see cref="Result.Sample"/> looks cells up with.</summary>
        public const float SampleLayerTolerance = 1.5f;
        /// <summary>Cells of search <see cref="Result.Sample"/> takes when no surrounding cell is found.</summary>
        public const int SampleSearchRadius = 3;

        /// <summary>The cells a path trace may step through.</summary>
        private const int MaxTraceHops = 12;

        /// <summary>The bit pattern of the double 1.0.</summary>
        private const long DoubleOneBits = 0x3FF0000000000000L;

        /// <summary>Solves the flow over <paramref name="graph"/>, sequenced over coarsenings when it is large enough.</summary>
        public static ShallowFlow.Result Solve(FlowGraph graph, ShallowFlow.Options options = null) {
            if (graph == null) {
                throw new ArgumentNullException(nameof(graph));
            }
            // Sealing comes first because the cell count, faces and falls read below are only
            // fixed once the graph is sealed.
            graph.Seal();
            ShallowFlow.Options opt = options ?? new ShallowFlow.Options();
            // Setting CoarseSteps to 0 skips sequencing entirely. A null from SolveSequenced means
            // no coarsening was worth a level, so the single-level solve runs instead.
            if (opt.CoarseSteps > 0 && graph.CellCount >= opt.SequenceMinCells) {
                ShallowFlow.Result sequenced = ShallowFlow.SolveSequenced(graph, opt);
                if (sequenced != null) {
                    return sequenced;
                }
            }
            // The single-level solve always runs at unit cell side.
            ShallowFlow.Solver solver = new ShallowFlow.Solver(graph, opt, 1f);
            return solver.Run();
        }

        /// <summary>Manning's mean speed for a wide channel of the given depth, slope and roughness.</summary>
        public static float ManningSpeed(float depth, float slope, float manningN) {
            // The negated comparisons also catch NaN, so a NaN or non-positive input gives zero
            // speed.
            if (!(depth > 0f) || !(slope > 0f) || !(manningN > 0f)) {
                return 0f;
            }
            // Depth to the two-thirds power is the cube root squared. For depth 1, slope 0.01 and
            // n 0.035 the speed is 1 * 0.1 / 0.035, about 2.86.
            double root = Cbrt(depth);
            return (float)(root * root * Sqrt(slope) / manningN);
        }

        /// <summary>The normal depth of a wide channel carrying <paramref name="q"/> per unit width; infinite on flat ground.</summary>
        public static float NormalDepth(float q, float slope, float manningN) {
            // The negated comparison also sends a NaN slope to the flat branch. On flat or
            // near-flat ground no finite normal depth exists, so callers get infinity and keep the
            // plan depth.
            if (!(slope > ShallowFlow.FlatSlope)) {
                return float.PositiveInfinity;
            }
            if (!(q > 0f) || !(manningN > 0f)) {
                return 0f;
            }
            // The normal depth is (n q / sqrt S) to the 3/5 power. For q = 1, S = 0.01 and n =
            // 0.035 that is 0.35^0.6, about 0.53.
            return (float)ShallowFlow.Pow35((double)manningN * q / Sqrt(slope));
        }

        /// <summary>The cube root of a positive number; zero otherwise.</summary>
        public static double Cbrt(double x) {
            // NaN, zero and negative inputs all give zero, which also keeps the bit trick below
            // away from the sign bit.
            if (!(x > 0d)) {
                return 0d;
            }
            // Subtracting the bit pattern of 1.0, dividing by three and adding it back roughly
            // divides the binary exponent by three. This gives a starting guess within a small
            // factor of the true root.
            long bits = BitConverter.DoubleToInt64Bits(x);
            double root = BitConverter.Int64BitsToDouble((bits - DoubleOneBits) / 3L + DoubleOneBits);
            // Six Newton steps for r^3 = x from that guess reach double precision in practice. For
            // x = 8 the result settles at 2.
            for (int i = 0; i < 6; i++) {
                root = (2d * root + x / (root * root)) / 3d;
            }
            return root;
        }

        /// <summary><paramref name="x"/> to the power 3/5 for a positive number; zero otherwise.</summary>
        public static double Pow35(double x) {
            // Non-positive and NaN inputs give zero, so the normal depth of zero discharge is
            // zero.
            if (!(x > 0d)) {
                return 0d;
            }
            long bits = BitConverter.DoubleToInt64Bits(x);
            // The same exponent trick with a divisor of five seeds the fifth root.
            double root = BitConverter.Int64BitsToDouble((bits - DoubleOneBits) / 5L + DoubleOneBits);
            // Newton steps for r^5 = x: r' = (4r + x / r^4) / 5.
            for (int i = 0; i < 7; i++) {
                double square = root * root;
                root = (4d * root + x / (square * square)) / 5d;
            }
            // Cubing the fifth root gives x^(3/5). For x = 32 the fifth root is 2 and the result
            // is 8.
            return root * root * root;
        }

        /// <summary>Tuning for a solve, left at their defaults outside the solver's own tests.</summary>
        public sealed class Options {
            /// <summary>Cold-start iterations.</summary>
            public int InitSteps = ShallowFlow.InitSteps;
            /// <summary>Inertial iterations of a single-level solve.</summary>
            public int Steps = ShallowFlow.Steps;
            /// <summary>The Courant number the ramp ends at.</summary>
            public float Courant = ShallowFlow.Courant;
            /// <summary>The momentum diffusion weight.</summary>
            public float Viscosity = ShallowFlow.Viscosity;
            /// <summary>The inertial step's ceiling.</summary>
            public float MaxTimeStep = ShallowFlow.MaxTimeStep;
            /// <summary>The cold start's time step.</summary>
            public float InitTimeStep = ShallowFlow.InitTimeStep;
            /// <summary>The ordinary iterations' residual tolerance.</summary>
            public double StepTolerance = ShallowFlow.StepTolerance;
            /// <summary>The count of polishing iterations before the last.</summary>
            public int PolishSteps = ShallowFlow.PolishSteps;
            /// <summary>The tighter residual the polishing iterations use.</summary>
            public double PolishTolerance = ShallowFlow.PolishTolerance;
            /// <summary>The last iteration's residual.</summary>
            public double FinalTolerance = ShallowFlow.FinalTolerance;
            /// <summary>Whether advection uses the limited MacCormack correction.</summary>
            public bool MacCormack = true;
            /// <summary>Smoothing passes applied to the steep cells' discharge.</summary>
            public int SectionPasses = ShallowFlow.SectionPasses;
            /// <summary>The coarsest level's iteration count; 0 disables multi-scale outright.</summary>
            public int CoarseSteps = ShallowFlow.CoarseSteps;
            /// <summary>The finest level's iteration count in a sequenced solve.</summary>
            public int FineSteps = ShallowFlow.FineSteps;
            /// <summary>The cell count at which a solve is sequenced; see <see cref="ShallowFlow.SequenceMinCells"/>.</summary>
            public int SequenceMinCells = ShallowFlow.SequenceMinCells;
            /// <summary>A refined level's starting Courant number; see <see cref="ShallowFlow.FineStartCourant"/>.</summary>
            public float FineStartCourant = ShallowFlow.FineStartCourant;
            /// <summary>A refined level's ramp fraction; see <see cref="ShallowFlow.FineRamp"/>.</summary>
            public float FineRamp = ShallowFlow.FineRamp;
            /// <summary>Levels a sequenced solve uses; see <see cref="ShallowFlow.SequenceLevels"/>.</summary>
            public int SequenceLevels = ShallowFlow.SequenceLevels;
            /// <summary>The intermediate levels' iteration count.</summary>
            public int MiddleSteps = ShallowFlow.MiddleSteps;
            /// <summary>The Courant number the ramp starts at; see <see cref="ShallowFlow.StartCourant"/>.</summary>
            public float StartCourant = ShallowFlow.StartCourant;
            /// <summary>The share of a run over which the ramp runs; see <see cref="ShallowFlow.CourantRamp"/>.</summary>
            public float RampFraction = ShallowFlow.CourantRamp;
        }

        /// <summary>One solve's result: the face field and the balance's components.</summary>
        public sealed class Result {
            internal Result(FlowGraph graph) {
                this.Graph = graph;
                int n = graph.CellCount;
                this.VelocityX = new float[n];
                this.VelocityZ = new float[n];
                this.Speed = new float[n];
                this.FlowDepth = new float[n];
                this.Potential = new float[n];
                this.LandingInflow = new float[n];
                this.FaceVelocity = new float[graph.FaceCount];
                this.FaceFlux = new float[graph.FaceCount];
                this.FallDischarge = new float[graph.Falls.Count];
                this.LandingDischarge = new float[graph.Falls.Count];
            }

            /// <summary>The graph solved.</summary>
            public FlowGraph Graph { get; }

            /// <summary>Cell velocities' x component: the mean of a cell's two x faces, capped to the cell's speed ceiling.</summary>
            public float[] VelocityX { get; }

            /// <summary>Cell velocities, <see cref="VelocityX"/>'s z component.</summary>
            public float[] VelocityZ { get; }

            /// <summary>Cell speeds, capped to each cell's speed ceiling.</summary>
            public float[] Speed { get; }

            /// <summary>Each cell's solved depth.</summary>
            public float[] FlowDepth { get; }

            /// <summary>Each cell's pressure potential from the last projection.</summary>
            public float[] Potential { get; }

            /// <summary>Each cell's landed share of the falls' discharge, in cubic metres per second.</summary>
            public float[] LandingInflow { get; }

            /// <summary>Each face's normal velocity.</summary>
            public float[] FaceVelocity { get; }

            /// <summary>Each face's discharge, along its stored direction.</summary>
            public float[] FaceFlux { get; }

            /// <summary>Each fall's lip discharge, in cubic metres per second.</summary>
            public float[] FallDischarge { get; }

            /// <summary>Each fall's total landing discharge.</summary>
            public float[] LandingDischarge { get; }

            /// <summary>Total boundary inflow, in cubic metres per second.</summary>
            public float InflowDischarge { get; internal set; }

            /// <summary>Total outflow through open boundaries, in cubic metres per second.</summary>
            public float OutflowDischarge { get; internal set; }

            /// <summary>Total of the cells' sources, in cubic metres per second.</summary>
            public float SourceDischarge { get; internal set; }

            /// <summary>Inflow plus sources minus outflow.</summary>
            public float MassBalance { get; internal set; }

            /// <summary>The largest error in a cell's flux balance against its sources and landings.</summary>
            public float MaxDivergence { get; internal set; }

            /// <summary>Iterations run.</summary>
            public int StepsRun { get; internal set; }

            /// <summary>Total projection iterations across the whole run.</summary>
            public int PcgIterations { get; internal set; }

            /// <summary>The last projection's iteration count.</summary>
            public int FinalPcgIterations { get; internal set; }

            /// <summary>The last projection's residual relative to the norm of its fluxes.</summary>
            public double FinalResidual { get; internal set; }

            /// <summary>The final iteration's largest per-cell speed change.</summary>
            public float LastChange { get; internal set; }

            /// <summary>The flow's fastest cell speed.</summary>
            public float MaxSpeed { get; internal set; }

            /// <summary>
            /// Whether the last projection reached its tolerance and the last iteration's
            /// largest speed change was within <see cref="SteadyTolerance"/> of the fastest speed.
            /// </summary>
            public bool Converged { get; internal set; }

            /// <summary>
            /// The velocity at a position: the bilinear mean of the four surrounding cells on
            /// the same layer, weighted by overlap. Falls back to the nearest cell's velocity on
            /// the same layer where none of them exist.
            /// </summary>
            public void Sample(float x, float y, float z, out float vx, out float vz) {
                // Cell centres sit at i + 0.5, so shifting by a half makes the four cells around
                // the point start at floor(x - 0.5). For x = 3.2 this gives cells 2 and 3, with a
                // weight of 0.7 toward cell 3.
                double gx = x - 0.5;
                double gz = z - 0.5;
                double ix = Floor(gx);
                double iz = Floor(gz);
                float fx = (float)(gx - ix);
                float fz = (float)(gz - iz);
                int gi = (int)ix;
                int gj = (int)iz;
                float sx = 0f;
                float sz = 0f;
                float sw = 0f;
                float px = 0f;
                float pz = 0f;
                int n = 0;
                // Bits 0 and 1 of k pick the x and z offsets of the four corners in turn.
                for (int k = 0; k < 4; k++) {
                    int di = k & 1;
                    int dj = k >> 1;
                    // A corner with no cell on this layer is skipped, and the remaining weights
                    // are renormalised below.
                    int c = this.Graph.CellAt(gi + di, gj + dj, y, ShallowFlow.SampleLayerTolerance);
                    if (c < 0) {
                        continue;
                    }
                    float w = (di == 1 ? fx : 1f - fx) * (dj == 1 ? fz : 1f - fz);
                    sx += w * this.VelocityX[c];
                    sz += w * this.VelocityZ[c];
                    sw += w;
                    px += this.VelocityX[c];
                    pz += this.VelocityZ[c];
                    n++;
                }
                if (n > 0) {
                    // When the point sits so that every found corner carries near-zero weight, a
                    // plain mean of the found cells is used instead of dividing by almost zero.
                    if (sw > 1e-6f) {
                        vx = sx / sw;
                        vz = sz / sw;
                    } else {
                        vx = px / n;
                        vz = pz / n;
                    }
                    return;
                }
                // The fallback search measures from the point to cell centres over a square of
                // half-side SampleSearchRadius, so it may reach up to 3 cells away.
                int cx = (int)Floor(x);
                int cz = (int)Floor(z);
                int best = -1;
                float bestD = float.MaxValue;
                for (int dz = -ShallowFlow.SampleSearchRadius; dz <= ShallowFlow.SampleSearchRadius; dz++) {
                    for (int dx = -ShallowFlow.SampleSearchRadius; dx <= ShallowFlow.SampleSearchRadius; dx++) {
                        int c = this.Graph.CellAt(cx + dx, cz + dz, y, ShallowFlow.SampleLayerTolerance);
                        if (c < 0) {
                            continue;
                        }
                        float ex = cx + dx + 0.5f - x;
                        float ez = cz + dz + 0.5f - z;
                        float d = ex * ex + ez * ez;
                        if (d < bestD) {
                            bestD = d;
                            best = c;
                        }
                    }
                }
                // No cell on the layer within the search square gives zero velocity.
                vx = best >= 0 ? this.VelocityX[best] : 0f;
                vz = best >= 0 ? this.VelocityZ[best] : 0f;
            }
        }

        /// <summary>A coarsened graph and, per fine cell, the coarse cell it belongs to.</summary>
        private sealed class Coarse {
            public FlowGraph Graph;
            public int[] CellOf;
        }

        /// <summary>A coarse level's state: enough for the next finer level to start from.</summary>
        private sealed class CoarseState {
            public float[] VelocityX;
            public float[] VelocityZ;
            public float[] FlowDepth;
            public double[] Potential;
        }

        private static ShallowFlow.Result SolveSequenced(FlowGraph graph, ShallowFlow.Options opt) {
            // The levels, finest first: each is the one before, halved in plan.
            List<FlowGraph> levels = new List<FlowGraph>{ graph };
            List<int[]> coarseOf = new List<int[]>();
            float span = 1f;
            // Coarsening stops at SequenceLevels levels, or once the last level falls below
            // SequenceMinCells. With the defaults a 6000-cell map gives at most a fine, a middle
            // and a coarse level.
            while (levels.Count < opt.SequenceLevels && levels[levels.Count - 1].CellCount >= opt.SequenceMinCells) {
                // The span passed in is the side of the level being coarsened, so per-area sources
                // and inflow speeds become discharges at the right scale.
                ShallowFlow.Coarse parent = ShallowFlow.Coarsen(levels[levels.Count - 1], span);
                if (parent == null) {
                    break;
                }
                levels.Add(parent.Graph);
                coarseOf.Add(parent.CellOf);
                // Each successful coarsening doubles the cell side: 1, then 2, then 4.
                span *= 2f;
            }
            // If not even one coarsening was accepted, the caller falls back to the single-level
            // solve.
            if (levels.Count == 1) {
                return null;
            }
            // The coarsest level's run from rest, then each finer level warm-started from it.
            int n = levels.Count - 1;
            ShallowFlow.Solver solver = new ShallowFlow.Solver(levels[n], opt, span);
            // Only the coarsest level starts from rest and runs the cold-start steps. Every finer
            // level starts from the state of the level above it.
            solver.ColdStart();
            int steps = solver.RunSteps(opt.InitSteps, opt.CoarseSteps, opt.StartCourant, opt.RampFraction, false);
            for (int level = n - 1; level >= 0; level--) {
                // Export must run before the solver is replaced, because it reads the coarse
                // solver's arrays.
                ShallowFlow.CoarseState coarse = solver.Export();
                // The span is halved before the finer solver is built, so the finer solver works
                // at its own cell side.
                span *= 0.5f;
                solver = new ShallowFlow.Solver(levels[level], opt, span);
                solver.WarmStart(coarseOf[level], coarse);
                // Only the finest level polishes with the tighter tolerances. Middle levels keep
                // the step tolerance, since their answer is only a start.
                steps += level == 0
                    ? solver.RunSteps(0, opt.FineSteps, opt.FineStartCourant, opt.FineRamp, true)
                    : solver.RunSteps(0, opt.MiddleSteps, opt.FineStartCourant, opt.FineRamp, false);
            }
            return solver.BuildResult(steps);
        }

        /// <summary>
        /// Coarsens <paramref name="g"/> by two in plan: connected cells within each 2x2 block
        /// merge into one parent, with levels, depths and roughness averaged and sources summed.
        /// <paramref name="fineSide"/> is the side of <paramref name="g"/>'s cells, which
        /// converts its per-area sources and per-speed inflows into discharges.
        /// Returns null when the coarsening is not worth a level.
        /// </summary>
        private static ShallowFlow.Coarse Coarsen(FlowGraph g, float fineSide) {
            int n = g.CellCount;
            // Neighbour indices are gathered once into a flat array of four per cell, so the flood
            // fill below reads them directly.
            int[] nb = new int[n * 4];
            for (int c = 0; c < n; c++) {
                nb[c * 4 + 0] = g.Neighbour(c, 0);
                nb[c * 4 + 1] = g.Neighbour(c, 1);
                nb[c * 4 + 2] = g.Neighbour(c, 2);
                nb[c * 4 + 3] = g.Neighbour(c, 3);
            }
            int[] cell = new int[n];
            for (int i = 0; i < n; i++) {
                cell[i] = -1;
            }
            List<List<int>> children = new List<List<int>>();
            int[] stack = new int[n];
            // A flood fill within each 2x2 block: a parent is a connected set of children sharing
            // the same (i >> 1, j >> 1). Two unconnected cells in one block therefore become two
            // parents.
            for (int start = 0; start < n; start++) {
                if (cell[start] >= 0) {
                    continue;
                }
                int id = children.Count;
                List<int> group = new List<int>{ start };
                children.Add(group);
                cell[start] = id;
                int bi = g.CellI[start] >> 1;
                int bj = g.CellJ[start] >> 1;
                int s = 0;
                stack[s++] = start;
                while (s > 0) {
                    int c = stack[--s];
                    for (int k = 0; k < 4; k++) {
                        int q = nb[c * 4 + k];
                        // The fill only follows graph neighbours inside the same block, so a
                        // parent never spans two blocks.
                        if (q < 0 || cell[q] >= 0 || g.CellI[q] >> 1 != bi || g.CellJ[q] >> 1 != bj) {
                            continue;
                        }
                        cell[q] = id;
                        group.Add(q);
                        stack[s++] = q;
                    }
                }
            }
            int m = children.Count;
            // Too few parents, or too little reduction, and the level is not worth it.
            if (m < 16 || m > (int)(0.6 * n)) {
                return null;
            }
            FlowGraph cg = new FlowGraph();
            // The coarse graph keeps the fine liquid, so both levels use the same LiquidFlow
            // properties.
            cg.Liquid = g.Liquid;
            int[] childI = new int[m];
            int[] childJ = new int[m];
            double[] coarseInflow = new double[m];
            for (int id = 0; id < m; id++) {
                List<int> group = children[id];
                double level = 0;
                double depth = 0;
                double roughness = 0;
                double source = 0;
                for (int k = 0; k < group.Count; k++) {
                    int c = group[k];
                    level += g.Level[c];
                    depth += g.Depth[c];
                    roughness += g.Roughness[c];
                    source += g.Source[c];
                }
                // The block index and membership of the first child stand for the whole parent.
                int first = group[0];
                childI[id] = g.CellI[first] >> 1;
                childJ[id] = g.CellJ[first] >> 1;
                // Level, depth and roughness are plain means over the children, not area-weighted,
                // since every child has the same area.
                cg.AddCell(childI[id], childJ[id], (float)(level / group.Count), (float)(depth / group.Count), (float)(roughness / group.Count), g.Member[first]);
                // Per-area sources times the fine cell's area: a discharge.
                coarseInflow[id] = source * fineSide * fineSide;
            }
            // Links between distinct parents that are plan neighbours, one per parent side.
            bool[] taken = new bool[m * 4];
            // Only fine faces between different parents can become coarse links. Faces inside one
            // parent vanish.
            for (int f = 0; f < g.FaceCount; f++) {
                if (g.FaceKind[f] != FlowGraph.FaceInterior) {
                    continue;
                }
                int a = cell[g.FaceLow[f]];
                int b = cell[g.FaceHigh[f]];
                if (a == b) {
                    continue;
                }
                bool x = g.FaceAxisX[f];
                int di = childI[b] - childI[a];
                int dj = childJ[b] - childJ[a];
                // A link is made only between plan neighbours one block apart along the face's
                // axis. Each parent side takes at most one link, so the first qualifying fine face
                // wins and later ones across the same side are dropped.
                if ((x ? di != 1 || dj != 0 : di != 0 || dj != 1) || taken[a * 4 + (x ? 0 : 2)] || taken[b * 4 + (x ? 1 : 3)]) {
                    continue;
                }
                // Side slots are 0 and 1 for low and high x, and 2 and 3 for low and high z. They
                // are marked on both parents so the coarse cell keeps the four-faces-per-cell
                // layout.
                taken[a * 4 + (x ? 0 : 2)] = true;
                taken[b * 4 + (x ? 1 : 3)] = true;
                cg.Link(a, b, x);
            }
            for (int k = 0; k < g.Falls.Count; k++) {
                FlowGraph.Fall fall = g.Falls[k];
                FlowGraph.Fall copy = new FlowGraph.Fall();
                copy.LandingVelocityX = fall.LandingVelocityX;
                copy.LandingVelocityZ = fall.LandingVelocityZ;
                cg.Falls.Add(copy);
                // Landing cells are mapped to their parents. Children landing in the same parent
                // have their weights summed, so a fall's total weight is unchanged.
                for (int j = 0; j < fall.LandingCells.Count; j++) {
                    int c = cell[fall.LandingCells[j]];
                    // A landing cell without a weight counts as weight zero, as in the solver.
                    float w = j < fall.LandingWeights.Count ? fall.LandingWeights[j] : 0f;
                    int at = copy.LandingCells.IndexOf(c);
                    if (at < 0) {
                        copy.LandingCells.Add(c);
                        copy.LandingWeights.Add(w);
                    } else {
                        copy.LandingWeights[at] += w;
                    }
                }
            }
            bool[] closed = new bool[m * 4];
            int[] fallAt = new int[m * 4];
            double[] fallOut = new double[m * 4];
            for (int i = 0; i < m * 4; i++) {
                fallAt[i] = -1;
            }
            // This pass gathers each fine boundary face onto its parent's side. Slot p * 4 + k
            // accumulates what the coarse side at k should become.
            for (int c = 0; c < n; c++) {
                int p = cell[c];
                for (int k = 0; k < 4; k++) {
                    int f = g.CellFaces[c * 4 + k];
                    byte kind = g.FaceKind[f];
                    // Interior faces were handled as links, and walls need no coarse boundary.
                    if (kind == FlowGraph.FaceInterior || kind == FlowGraph.FaceWall) {
                        continue;
                    }
                    // Whether the child sits on its parent's outer edge on this side.
                    bool sideA = k == 0 ? (g.CellI[c] & 1) == 1 :
                        k == 1 ? (g.CellI[c] & 1) == 0 :
                        k == 2 ? (g.CellJ[c] & 1) == 1 : (g.CellJ[c] & 1) == 0;
                    int at = p * 4 + k;
                    if (kind == FlowGraph.FaceInflow) {
                        // The fine inflow's discharge: its speed through the fine cell's depth and side.
                        double flow = g.FaceInflowSpeed[f] * Max(g.Depth[c], ShallowFlow.MinDepth) * fineSide;
                        // Inflow on an outer side with no coarse link there is kept for a coarse
                        // inflow face. Inflow on an inner side, or on a side already linked,
                        // becomes part of the parent's source.
                        if (sideA && !taken[at]) {
                            fallOut[at] += flow;
                        } else {
                            coarseInflow[p] += flow;
                        }
                    } else if (!taken[at]) {
                        // A side already linked on the coarse graph cannot also be a boundary, so
                        // open and lip marks are recorded only on untaken sides.
                        if (kind == FlowGraph.FaceOutflow) {
                            closed[at] = true;
                        } else if (kind == FlowGraph.FaceLip && fallAt[at] < 0) {
                            fallAt[at] = g.FaceFall[f];
                        }
                    }
                }
            }
            // Inflow speeds and sources are converted back from discharges using the parent's
            // side, twice the fine side.
            float parentSide = 2f * fineSide;
            for (int p = 0; p < m; p++) {
                float parentDepth = Max(cg.Depth[p], ShallowFlow.MinDepth);
                for (int k = 0; k < 4; k++) {
                    int at = p * 4 + k;
                    if (taken[at]) {
                        continue;
                    }
                    if (closed[at]) {
                        // An open side takes precedence; its inflow becomes a source.
                        cg.SetBoundary(p, k, FlowGraph.FaceOutflow, 0f, -1);
                        if (fallOut[at] > 0) {
                            coarseInflow[p] += fallOut[at];
                        }
                    } else if (fallAt[at] >= 0) {
                        cg.SetBoundary(p, k, FlowGraph.FaceLip, 0f, fallAt[at]);
                        if (fallOut[at] > 0) {
                            coarseInflow[p] += fallOut[at];
                        }
                    } else if (fallOut[at] > 0) {
                        // Back to a speed through the parent's depth and side.
                        cg.SetBoundary(p, k, FlowGraph.FaceInflow, (float)(fallOut[at] / (parentDepth * parentSide)), -1);
                    }
                }
                // The source is per unit area of the parent, so a total discharge of 0.16 on a
                // side-2 parent gives 0.04.
                cg.SetSource(p, (float)(coarseInflow[p] / (parentSide * parentSide)));
            }
            // The graph is sealed before it is returned, because the solver reads its face arrays.
            cg.Seal();
            ShallowFlow.Coarse coarse = new ShallowFlow.Coarse();
            coarse.Graph = cg;
            coarse.CellOf = cell;
            return coarse;
        }

        private sealed class Solver {
            private readonly FlowGraph graph;
            private readonly ShallowFlow.Options opt;

            /// <summary>This graph's cell side: 1 at source resolution, doubling with each coarsening.</summary>
            private readonly float dx;

            private readonly int n;        // cells proper
            private readonly int nf;       // faces
            private readonly int nFall;
            /// <summary>
            /// Each fall gets an extra projection node after the cells, so node indices n through m
            /// - 1 stand for falls.
            /// </summary>
            private readonly int m;        // n + nFall: the projection's node count

            // Face topology, copied off the graph's arrays.
            private readonly int[] cellFaces;
            private readonly int[] nbr;
            private readonly int[] faceLow;
            private readonly int[] faceHigh;
            private readonly bool[] faceX;
            private readonly byte[] kind;
            private readonly int[] faceFall;
            /// <summary>Whether a face's normal velocity is solved for: interior, open and lip faces.</summary>
            private readonly bool[] free;
            private readonly int[] freeFaces;
            private readonly int[] fixedFaces;
            /// <summary>Inflow faces: their normal flux is an input.</summary>
            private readonly int[] inflowFaces;
            /// <summary>Each face's four neighbour faces along its own axis, -1 where missing.</summary>
            private readonly int[] faceNb;
            /// <summary>Each face's four tangential faces on its two cells, -1 where missing.</summary>
            private readonly int[] faceTan;
            /// <summary>Each boundary face's water cell; -1 for interior faces.</summary>
            private readonly int[] faceCell;
            private readonly int[] fc0;
            private readonly int[] fc1;

            private readonly float[] faceH;

            private readonly int[] intFace;
            private readonly int[] intLo;
            private readonly int[] intHi;
            private readonly int[] intEdge;
            private readonly int[] outFace;
            private readonly int[] outCell;
            private readonly float[] outSign;
            private readonly int[] lipFace;
            private readonly int[] lipCell;
            private readonly float[] lipSign;
            private readonly int[] lipFall;
            /// <summary>
            /// Whether a lip's face currently discharges: a lip whose projected velocity points
            /// back upstream is closed, and reopened once its predicted velocity points out again
            /// - see <see cref="Project"/>.
            /// </summary>
            private readonly bool[] lipOpen;

            // Per-solve arrays.
            private readonly float[] hPlan;
            private readonly float[] rough;
            private readonly double[] cellSource;
            private readonly float[] cellSlope;
            private readonly float[] cellCap;
            private readonly bool[] canBeSteep;
            private readonly int[] steepCandidates;
            /// <summary>Each cell's plan discharge per width, written and smoothed by <see cref="UpdateDepth"/>.</summary>
            private readonly float[] qCell;
            /// <summary>Each cell's nearest lip's index, or -1.</summary>
            private readonly int[] lipNear;
            private readonly float[] lipDist;
            /// <summary>Each fall's lip width - one cell side per lip face.</summary>
            private readonly float[] fallLipWidth;
            private readonly float[] lipReach;
            /// <summary>
            /// Per-pass scratch for <see cref="Smooth"/>: a pass writes its new values here so
            /// that it reads only the previous pass's values.
            /// </summary>
            private readonly float[] smoothScratch;

            private readonly float[] faceDEta;
            /// <summary>Each inflow face's discharge, cubic metres per second.</summary>
            private readonly float[] inflowFlux;
            private readonly int[] linkFall;
            private readonly int[] linkCell;
            private readonly float[] linkWeight;
            private readonly float[] fallVelX;
            private readonly float[] fallVelZ;
            private readonly float[] u;
            private readonly float[] uStar;
            /// <summary>Each free face's coefficient on the pressure gradient: <c>dt / (1 + dt * (implicit terms))</c>, recorded by <see cref="Step"/> before its projection.</summary>
            private readonly float[] faceG;
            private readonly float[] dtF;
            private readonly float[] tan;
            private readonly float[] adv;
            private readonly float[] adv2;
            private readonly float[] advLo;
            private readonly float[] advHi;
            private readonly float[] speedLin;
            private readonly float[] hE;
            private readonly float[] fric;
            /// <summary>Each cell's laminar drag coefficient; null where the liquid has no laminar viscosity.</summary>
            private readonly float[] lam;
            private readonly LiquidFlow fluid;
            private readonly float[] cellVx;
            private readonly float[] cellVz;
            private readonly float[] landA;
            private readonly float[] landX;
            private readonly float[] landZ;
            private readonly int[] edgeLo;
            private readonly int[] edgeHi;
            private readonly int[] faceEdge;
            /// <summary>The pressure projection's graph Laplacian solve.</summary>
            private readonly GraphLaplacianSolver pressure;
            private readonly double[] diag;
            private readonly double[] val;
            private readonly double[] rhs;
            private readonly double[] phi;
            private readonly double[] fallQ;        // each fall's lip discharge
            
            private int pcgTotal;
            private float courantNow;
            private readonly int sectionPasses;

            private int pcgLast;
            private double lastResidual;
            private bool lastConverged;
            private float lastChange;

            /// <summary>
            /// The constructor copies topology and derives every per-cell and per-face constant
            /// once. After that, steps only write state arrays.
            /// </summary>
            internal Solver(FlowGraph g, ShallowFlow.Options options, float cellSize = 1f) {
                this.graph = g;
                this.opt = options;
                this.dx = cellSize;
                this.fluid = LiquidFlow.Of(g.Liquid);
                this.n = g.CellCount;
                this.nf = g.FaceCount;
                this.nFall = g.Falls.Count;
                this.m = this.n + this.nFall;

                this.cellFaces = new int[this.n * 4];
                this.nbr = new int[this.n * 4];
                for (int c = 0; c < this.n; c++) {
                    for (int k = 0; k < 4; k++) {
                        this.cellFaces[c * 4 + k] = g.CellFaces[c * 4 + k];
                    }
                }
                this.faceLow = new int[this.nf];
                this.faceHigh = new int[this.nf];
                this.faceX = new bool[this.nf];
                this.kind = new byte[this.nf];
                this.faceFall = new int[this.nf];
                this.free = new bool[this.nf];
                this.faceCell = new int[this.nf];
                this.inflowFlux = new float[this.nf];
                for (int f = 0; f < this.nf; f++) {
                    this.faceLow[f] = g.FaceLow[f];
                    this.faceHigh[f] = g.FaceHigh[f];
                    this.faceX[f] = g.FaceAxisX[f];
                    this.kind[f] = g.FaceKind[f];
                    this.faceFall[f] = g.FaceFall[f];
                    byte fk = this.kind[f];
                    this.free[f] = fk == FlowGraph.FaceInterior || fk == FlowGraph.FaceOutflow || fk == FlowGraph.FaceLip;
                    // A boundary face's water cell is whichever side exists.
                    this.faceCell[f] = fk == FlowGraph.FaceInterior ? -1 : (this.faceLow[f] >= 0 ? this.faceLow[f] : this.faceHigh[f]);
                }
                int nFree = 0;
                int nInflow = 0;
                for (int f = 0; f < this.nf; f++) {
                    if (this.free[f]) {
                        nFree++;
                    }
                    if (this.kind[f] == FlowGraph.FaceInflow) {
                        nInflow++;
                    }
                }
                this.freeFaces = new int[nFree];
                this.fixedFaces = new int[this.nf - nFree];
                this.inflowFaces = new int[nInflow];
                int fi = 0;
                int xi = 0;
                int ii = 0;
                for (int f = 0; f < this.nf; f++) {
                    if (this.free[f]) {
                        this.freeFaces[fi++] = f;
                    } else {
                        this.fixedFaces[xi++] = f;
                    }
                    if (this.kind[f] == FlowGraph.FaceInflow) {
                        this.inflowFaces[ii++] = f;
                    }
                }
                for (int c = 0; c < this.n; c++) {
                    for (int k = 0; k < 4; k++) {
                        int f = this.cellFaces[c * 4 + k];
                        // Each neighbour is the cell on the far side of face k, or -1 where the
                        // face has no cell there.
                        this.nbr[c * 4 + k] = f < 0 ? -1 : this.faceLow[f] == c ? this.faceHigh[f] : this.faceLow[f];
                    }
                }

                this.hPlan = new float[this.n];
                this.rough = new float[this.n];
                this.cellSource = new double[this.n];
                float[] cellLevel = new float[this.n];
                for (int c = 0; c < this.n; c++) {
                    // Plan depths are floored at MinDepth, so later divisions by depth stay
                    // finite.
                    this.hPlan[c] = Max(g.Depth[c], ShallowFlow.MinDepth);
                    this.rough[c] = g.Roughness[c];
                    // Sources are per unit area and are scaled here by the cell's area at this
                    // level's side. A side of 2 gives four times the discharge.
                    this.cellSource[c] = (double)g.Source[c] * this.dx * this.dx;
                    cellLevel[c] = g.Level[c];
                }
                for (int f = 0; f < this.nf; f++) {
                    if (this.kind[f] == FlowGraph.FaceInflow) {
                        // Inflow discharge is fixed from the plan depth: speed times plan depth
                        // times side. SetInflowFaces later turns it back into a velocity through
                        // the current depth.
                        this.inflowFlux[f] = g.FaceInflowSpeed[f] * this.hPlan[this.faceCell[f]] * this.dx;
                    }
                }
                this.cellSlope = new float[this.n];
                this.cellCap = new float[this.n];
                float[] dLevelX = new float[this.n];
                float[] dLevelZ = new float[this.n];
                float inv = 1f / this.dx;
                for (int c = 0; c < this.n; c++) {
                    // Gradient gives a level difference per cell, and multiplying by 1 / dx turns
                    // it into a slope at this level's spacing.
                    dLevelX[c] = this.Gradient(cellLevel, c, 0, 1) * inv;
                    dLevelZ[c] = this.Gradient(cellLevel, c, 2, 3) * inv;
                    this.cellSlope[c] = (float)Sqrt(dLevelX[c] * dLevelX[c] + dLevelZ[c] * dLevelZ[c]);
                    // Cells steeper than this slope get a fixed speed ceiling of 12. All others
                    // get the liquid's MaxFlowSpeed.
                    this.cellCap[c] = this.cellSlope[c] > 0.8391f ? 12f : this.fluid.MaxFlowSpeed;
                }
                this.qCell = new float[this.n];
                this.smoothScratch = new float[this.n];
                // Diffusion spreads by roughly one cell per pass, so coarse levels need fewer
                // passes. At side 2 the 36 passes become 9, and at side 4 they become about 2.
                this.sectionPasses = (int)Round(this.opt.SectionPasses / (this.dx * this.dx));
                // Cells that may run below their plan depth: sloped, and either friction
                // controlled or steep enough for their slope to beat friction at plan depth.
                this.canBeSteep = new bool[this.n];
                int nSteep = 0;
                for (int s = 0; s < this.n; s++) {
                    // This g n^2 term is the friction floor. A cell counts as steep when slope
                    // times plan depth to the 1/3 exceeds it, and UpdateDepth uses the same ratio.
                    double frictionFloor = (double)ShallowFlow.Gravity * this.rough[s] * this.rough[s];
                    // Flat cells never leave their plan depth. Friction-controlled liquids only
                    // need a slope above FlatSlope.
                    this.canBeSteep[s] = this.cellSlope[s] > ShallowFlow.FlatSlope && (fluid.FrictionControlled || this.cellSlope[s] * Cbrt(this.hPlan[s]) > frictionFloor);
                    if (this.canBeSteep[s]) {
                        nSteep++;
                    }
                }
                this.steepCandidates = new int[nSteep];
                nSteep = 0;
                for (int s = 0; s < this.n; s++) {
                    if (this.canBeSteep[s]) {
                        this.steepCandidates[nSteep++] = s;
                    }
                }

                double[] fallWidth = new double[this.nFall];
                int[] fallBedWidth = new int[this.nFall];
                for (int f = 0; f < this.nf; f++) {
                    if (this.kind[f] == FlowGraph.FaceLip) {
                        // Despite its name, fallWidth sums the level of each lip cell here, and
                        // the next loop turns the sum into the fall's mean lip level.
                        fallWidth[this.faceFall[f]] += cellLevel[this.faceCell[f]];
                        fallBedWidth[this.faceFall[f]]++;
                    }
                }
                for (int fl = 0; fl < this.nFall; fl++) {
                    // A fall with no lip faces gets a mean of zero.
                    fallWidth[fl] = fallBedWidth[fl] > 0 ? fallWidth[fl] / fallBedWidth[fl] : 0;
                }
                // Each face's level gradient: across interior faces the level difference, at a
                // lip against the fall's mean lip level, elsewhere the cell's own gradient.
                this.faceDEta = new float[this.nf];
                for (int f = 0; f < this.nf; f++) {
                    int lo = this.faceLow[f];
                    int hi = this.faceHigh[f];
                    if (lo >= 0 && hi >= 0) {
                        // Interior faces use a one-sided difference across the face, positive when
                        // the level rises toward the high cell.
                        this.faceDEta[f] = (cellLevel[hi] - cellLevel[lo]) * inv;
                    } else if (this.kind[f] == FlowGraph.FaceLip) {
                        int c = this.faceCell[f];
                        // A lip's slope runs from its cell's level to the fall's mean lip level
                        // over one spacing. The sign is flipped when the water cell is on the high
                        // side, so the slope always points in face-axis direction.
                        float level = (float)(fallWidth[this.faceFall[f]] - cellLevel[c]) * inv;
                        this.faceDEta[f] = lo >= 0 ? level : -level;
                    } else {
                        int c = lo >= 0 ? lo : hi;
                        // Open and inflow faces, and walls, borrow their cell's centred gradient
                        // along the face's axis.
                        this.faceDEta[f] = this.faceX[f] ? dLevelX[c] : dLevelZ[c];
                    }
                }

                this.faceNb = new int[this.nf * 4];
                this.faceTan = new int[this.nf * 4];
                for (int f = 0; f < this.nf; f++) {
                    this.BuildFaceStencil(f);
                }
                int links = 0;
                for (int fl = 0; fl < this.nFall; fl++) {
                    links += g.Falls[fl].LandingCells.Count;
                }
                this.linkFall = new int[links];
                this.linkCell = new int[links];
                this.linkWeight = new float[links];
                this.fallVelX = new float[this.nFall];
                this.fallVelZ = new float[this.nFall];
                int l = 0;
                for (int fl = 0; fl < this.nFall; fl++) {
                    FlowGraph.Fall fall = g.Falls[fl];
                    this.fallVelX[fl] = fall.LandingVelocityX;
                    this.fallVelZ[fl] = fall.LandingVelocityZ;
                    for (int k = 0; k < fall.LandingCells.Count; k++) {
                        this.linkFall[l] = fl;
                        this.linkCell[l] = fall.LandingCells[k];
                        // A landing cell with no matching weight gets weight zero, so it takes no
                        // discharge.
                        this.linkWeight[l] = k < fall.LandingWeights.Count ? fall.LandingWeights[k] : 0f;
                        l++;
                    }
                }

                // Interior faces' projection edges, grouped by their lower cell.
                this.faceEdge = new int[this.nf];
                // start is a compressed-row offset table: after the prefix sum, start[c] is the
                // first edge slot of cell c. Fall nodes own no edges, so their ranges stay empty.
                int[] start = new int[this.m + 1];
                int items = 0;
                for (int f = 0; f < this.nf; f++) {
                    this.faceEdge[f] = -1;
                    if (this.kind[f] == FlowGraph.FaceInterior) {
                        // Counts go into start[c + 1] so that the running sum below makes start[c]
                        // the count of edges of every cell before c.
                        start[Min(this.faceLow[f], this.faceHigh[f]) + 1]++;
                        items++;
                    }
                }
                for (int e = 0; e < this.m; e++) {
                    start[e + 1] += start[e];
                }
                this.edgeLo = new int[items];
                this.edgeHi = new int[items];
                int[] fill = new int[this.m];
                for (int f = 0; f < this.nf; f++) {
                    if (this.kind[f] != FlowGraph.FaceInterior) {
                        continue;
                    }
                    int lo = Min(this.faceLow[f], this.faceHigh[f]);
                    // fill advances within each cell's range, so an edge's slot is also its
                    // OffDiagonal index in ProjectOnce.
                    int s = start[lo] + fill[lo]++;
                    this.edgeLo[s] = lo;
                    this.edgeHi[s] = Max(this.faceLow[f], this.faceHigh[f]);
                    this.faceEdge[f] = s;
                }
                this.fc0 = new int[this.nf];
                this.fc1 = new int[this.nf];
                this.faceH = new float[this.nf];
                int nIntF = 0;
                int nOutF = 0;
                int nLipF = 0;
                for (int f = 0; f < this.nf; f++) {
                    int lo = this.faceLow[f];
                    int hi = this.faceHigh[f];
                    // On boundary faces fc0 and fc1 both name the single water cell. Averages over
                    // a face's two cells then reduce to that cell's value.
                    this.fc0[f] = lo >= 0 ? lo : hi;
                    this.fc1[f] = hi >= 0 ? hi : lo;
                    if (this.kind[f] == FlowGraph.FaceInterior) {
                        nIntF++;
                    } else if (this.kind[f] == FlowGraph.FaceOutflow) {
                        nOutF++;
                    } else if (this.kind[f] == FlowGraph.FaceLip) {
                        nLipF++;
                    }
                }
                this.intFace = new int[nIntF];
                this.intLo = new int[nIntF];
                this.intHi = new int[nIntF];
                this.intEdge = new int[nIntF];
                this.outFace = new int[nOutF];
                this.outCell = new int[nOutF];
                this.outSign = new float[nOutF];
                this.lipFace = new int[nLipF];
                this.lipCell = new int[nLipF];
                this.lipSign = new float[nLipF];
                this.lipFall = new int[nLipF];
                this.lipOpen = new bool[nLipF];
                int ia = 0;
                int ik = 0;
                int ii2 = 0;
                for (int f = 0; f < this.nf; f++) {
                    byte fk = this.kind[f];
                    if (fk == FlowGraph.FaceInterior) {
                        this.intFace[ia] = f;
                        this.intLo[ia] = this.faceLow[f];
                        this.intHi[ia] = this.faceHigh[f];
                        this.intEdge[ia] = this.faceEdge[f];
                        ia++;
                    } else if (fk == FlowGraph.FaceOutflow) {
                        this.outFace[ik] = f;
                        this.outCell[ik] = this.faceCell[f];
                        // The sign is +1 when water lies on the low side. Sign times velocity is
                        // then the outward velocity at either orientation.
                        this.outSign[ik] = this.faceLow[f] >= 0 ? 1f : -1f;
                        ik++;
                    } else if (fk == FlowGraph.FaceLip) {
                        this.lipFace[ii2] = f;
                        this.lipCell[ii2] = this.faceCell[f];
                        this.lipSign[ii2] = this.faceLow[f] >= 0 ? 1f : -1f;
                        this.lipFall[ii2] = this.faceFall[f];
                        // Every lip starts open. Project closes and reopens lips as the flow
                        // demands.
                        this.lipOpen[ii2] = true;
                        ii2++;
                    }
                }
                this.LipDistances(g, out this.lipNear, out this.lipDist, out this.lipReach);
                this.fallLipWidth = new float[this.nFall];
                for (int t = 0; t < this.lipFall.Length; t++) {
                    // Each lip face adds one cell side. A fall three faces wide at side 2 has a
                    // lip width of 6.
                    this.fallLipWidth[this.lipFall[t]] += this.dx;
                }

                this.u = new float[this.nf];
                this.uStar = new float[this.nf];
                this.faceG = new float[this.nf];
                this.dtF = new float[this.nf];
                this.tan = new float[this.nf];
                this.adv = new float[this.nf];
                this.adv2 = new float[this.nf];
                this.advLo = new float[this.nf];
                this.advHi = new float[this.nf];
                this.speedLin = new float[this.nf];
                this.hE = new float[this.n];
                this.fric = new float[this.n];
                // Only allocated where the liquid has a laminar viscosity.
                this.lam = fluid.LaminarViscosity > 0f ? new float[this.n] : null;
                this.cellVx = new float[this.n];
                this.cellVz = new float[this.n];
                this.landA = new float[this.n];
                this.landX = new float[this.n];
                this.landZ = new float[this.n];

                // Column and row keys for the cells; the falls' nodes stay off the grid.
                int[] keys = new int[this.m];
                int[] rows = new int[this.m];
                bool[] member = new bool[this.m];
                for (int c = 0; c < this.n; c++) {
                    keys[c] = g.CellI[c];
                    rows[c] = g.CellJ[c];
                    member[c] = true;
                }
                this.pressure = new GraphLaplacianSolver(this.m, this.edgeLo, this.edgeHi, keys, rows, member);
                // Anchors: cells on open and lip faces, and the falls' nodes.
                bool[] anchor = new bool[this.m];
                for (int f = 0; f < this.nf; f++) {
                    if (this.kind[f] == FlowGraph.FaceOutflow || this.kind[f] == FlowGraph.FaceLip) {
                        anchor[this.faceCell[f]] = true;
                    }
                }
                for (int e = this.n; e < this.m; e++) {
                    anchor[e] = true;
                }
                this.pressure.SetAnchors(anchor);
                // diag and val alias the solver's own arrays, so ProjectOnce writes the
                // coefficients in place.
                this.diag = this.pressure.Diagonal;
                this.val = this.pressure.OffDiagonal;
                this.rhs = new double[this.m];
                this.phi = new double[this.m];
                this.fallQ = new double[this.nFall];
            }

            internal Result Run() {
                // A single-level run polishes, because its last step is the reported answer.
                this.ColdStart();
                int steps = this.RunSteps(this.opt.InitSteps, this.opt.Steps, this.opt.StartCourant, this.opt.RampFraction, true);
                return this.BuildResult(steps);
            }

            /// <summary>A level's state from rest: plan depths plus one projection of a zero velocity field.</summary>
            internal void ColdStart() {
                for (int c = 0; c < this.n; c++) {
                    // At rest every cell starts at its plan depth, and friction is refreshed to
                    // match.
                    this.hE[c] = this.hPlan[c];
                    this.UpdateFriction(c);
                }
                this.UpdateFaceDepths();
                this.SetInflowFaces();
                for (int i = 0; i < this.freeFaces.Length; i++) {
                    // A zero predicted field with faceG of 1 makes the first projection a pure
                    // potential flow that carries the inflows and sources.
                    this.uStar[this.freeFaces[i]] = 0f;
                    this.faceG[this.freeFaces[i]] = 1f;
                }
                // The cold start is not warm: phi is cleared before this first solve.
                this.Project(this.opt.StepTolerance, false);
                // Speeds from the projected field seed speedLin, so the first step's friction is
                // not linearised around zero.
                this.LineariseFriction();
            }

            /// <summary>This level's state, for a finer level's warm start.</summary>
            internal CoarseState Export() {
                this.CellVelocities();
                CoarseState state = new CoarseState();
                state.VelocityX = (float[])this.cellVx.Clone();
                state.VelocityZ = (float[])this.cellVz.Clone();
                state.FlowDepth = (float[])this.hE.Clone();
                state.Potential = (double[])this.phi.Clone();
                return state;
            }

            /// <summary>
            /// Starts this level from a coarser level's state: each cell takes its parent's
            /// depth (steep cells only) and potential, and each free face the mean of its two
            /// cells' parents' velocities.
            /// </summary>
            internal void WarmStart(int[] cellOf, CoarseState state) {
                int coarse = state.VelocityX.Length;
                for (int c = 0; c < this.n; c++) {
                    int p = cellOf[c];
                    // Only steep-capable cells take the parent's depth, capped at their own plan
                    // depth and floored at MinDepth. Other cells never run below plan depth, so
                    // they start there.
                    this.hE[c] = this.canBeSteep[c] ? Min(this.hPlan[c], Max(state.FlowDepth[p], ShallowFlow.MinDepth)) : this.hPlan[c];
                    this.UpdateFriction(c);
                    // The parent's potential warm-starts this level's pressure solve.
                    this.phi[c] = state.Potential[p];
                }
                for (int fl = 0; fl < this.nFall; fl++) {
                    // Fall nodes follow the cells in both levels, so fall fl sits at index coarse
                    // + fl in the coarse potential.
                    this.phi[this.n + fl] = state.Potential[coarse + fl];
                }
                this.UpdateFaceDepths();
                for (int i = 0; i < this.freeFaces.Length; i++) {
                    int f = this.freeFaces[i];
                    float[] v = this.faceX[f] ? state.VelocityX : state.VelocityZ;
                    // The coarse cells hold cell-centred velocities. A face takes the mean of its
                    // two sides' parents, which is just the parent's value when both cells share
                    // one.
                    this.u[f] = 0.5f * (v[cellOf[this.fc0[f]]] + v[cellOf[this.fc1[f]]]);
                }
                // Inflow velocities are reset after the depths are known, because they depend on
                // depth.
                this.SetInflowFaces();
                this.LineariseFriction();
            }

            /// <summary>
            /// <see cref="speedLin"/>'s baseline: each free face's speed from its normal
            /// velocity and its tangential mean.
            /// </summary>
            private void LineariseFriction() {
                for (int i = 0; i < this.freeFaces.Length; i++) {
                    int f = this.freeFaces[i];
                    float tn = this.Tangential(f);
                    this.speedLin[f] = (float)Sqrt(this.u[f] * this.u[f] + tn * tn);
                }
            }

            /// <summary>
            /// Runs <paramref name="init"/> cold-start iterations followed by
            /// <paramref name="steps"/> inertial ones, ramping the Courant number from
            /// <paramref name="startCourant"/> over <paramref name="ramp"/> of the inertial
            /// steps. With <paramref name="polish"/>, the last iterations use the tighter
            /// tolerances.
            /// </summary>
            internal int RunSteps(int init, int steps, float startCourant, float ramp, bool polish) {
                int total = init + steps;
                for (int i = 0; i < total; i++) {
                    bool inertial = i >= init;
                    if (inertial) {
                        // Example with 100 steps and a ramp of 0.7: the Courant number starts at
                        // 4, is 2.5 at step 35 and holds at 1 from step 70 on. Max(steps, 1)
                        // avoids a zero divisor.
                        float t = (i - init) / (ramp * Max(steps, 1));
                        this.courantNow = t >= 1f ? this.opt.Courant : startCourant + t * (this.opt.Courant - startCourant);
                    }
                    double tolerance;
                    if (!polish) {
                        tolerance = this.opt.StepTolerance;
                    } else if (i == total - 1) {
                        tolerance = this.opt.FinalTolerance;
                    } else if (i >= total - 1 - this.opt.PolishSteps) {
                        tolerance = this.opt.PolishTolerance;
                    } else {
                        tolerance = this.opt.StepTolerance;
                    }
                    this.Step(inertial, tolerance, i == total - 1);
                }
                // A run with no steps still projects once at the final tolerance, so the result
                // meets the boundary conditions.
                if (total == 0) {
                    this.Project(this.opt.FinalTolerance, true);
                }
                return total;
            }

            private void Step(bool inertial, double tolerance, bool last) {
                // Cell velocities are taken before anything changes, and the final step's speed
                // change is measured against them.
                this.CellVelocities();
                // Depth is updated before the inflow faces, because inflow velocities are
                // discharge over the new depth.
                this.UpdateDepth();
                this.SetInflowFaces();
                this.Landings();
                int[] free = this.freeFaces;
                // The Courant limit is in cells, so it scales with the side. At side 2 a Courant
                // number of 1 allows a 2-metre move.
                float courant = this.courantNow * this.dx;
                float maxDt = this.opt.MaxTimeStep;
                float initDt = this.opt.InitTimeStep;
                int[] faceTan = this.faceTan;
                float[] u = this.u;
                float[] tan = this.tan;
                float[] dtF = this.dtF;
                float[] speedLin = this.speedLin;
                for (int i = 0; i < free.Length; i++) {
                    int f = free[i];
                    int o = f * 4;
                    float sum = 0f;
                    int count = 0;
                    for (int j = 0; j < 4; j++) {
                        int other = faceTan[o + j];
                        if (other >= 0) {
                            sum += u[other];
                            count++;
                        }
                    }
                    float t = count > 0 ? sum / count : 0f;
                    float speed = (float)Sqrt(u[f] * u[f] + t * t);
                    tan[f] = t;
                    if (inertial) {
                        // The time step is the Courant distance over speed, capped at MaxTimeStep.
                        // A speed of 0.5 at side 1 and Courant 1 gives dt = 2, while still water
                        // takes the full 100.
                        dtF[f] = speed * maxDt > courant ? courant / speed : maxDt;
                        speedLin[f] = speed;
                    } else {
                        dtF[f] = initDt;
                        float lin = speedLin[f];
                        // During the cold start the friction linearisation speed moves to the
                        // geometric mean of its old value and the new speed. For 4 then 1 it
                        // becomes 2, which keeps the large steps from swinging between fast and
                        // slow.
                        speedLin[f] = lin > 0f ? (float)Sqrt(lin * speed) : speed;
                    }
                }
                if (inertial) {
                    // The backward trace also records each face's sampled bounds in advLo and
                    // advHi, which the MacCormack clamp uses.
                    this.TraceAll(this.u, -1f, this.adv, true);
                }
                // Cold-start steps skip advection and use the current field as their start.
                float[] advected = this.u;
                if (inertial && this.opt.MacCormack) {
                    this.MacCormack();
                    advected = this.adv2;
                } else if (inertial) {
                    advected = this.adv;
                }
                // The viscosity's coefficient per face neighbour.
                float viscK = this.opt.Viscosity * this.fluid.ViscosityScale / (this.dx * this.dx);
                float[] lam = this.lam;
                int[] fc0 = this.fc0;
                int[] fc1 = this.fc1;
                int[] faceNb = this.faceNb;
                bool[] faceX = this.faceX;
                float[] fric = this.fric;
                float[] landA = this.landA;
                float[] landX = this.landX;
                float[] landZ = this.landZ;
                float[] faceDEta = this.faceDEta;
                float[] uStar = this.uStar;
                float[] faceG = this.faceG;
                for (int i = 0; i < free.Length; i++) {
                    int f = free[i];
                    int cL = fc0[f];
                    int cH = fc1[f];
                    // Friction, linearised around the face's speed, from the mean of its two cells.
                    float visc = 0.5f * (fric[cL] + fric[cH]) * speedLin[f];
                    float laminar = lam != null ? 0.5f * (lam[cL] + lam[cH]) : 0f;
                    float friction = visc + laminar;
                    float landDrag = 0.5f * (landA[cL] + landA[cH]);
                    float landFace = faceX[f] ? 0.5f * (landX[cL] + landX[cH]) : 0.5f * (landZ[cL] + landZ[cH]);
                    float neighbourSum = 0f;
                    int neighbourCount = 0;
                    int at = f * 4;
                    for (int k = 0; k < 4; k++) {
                        int side = faceNb[at + k];
                        if (side >= 0) {
                            neighbourSum += u[side];
                            neighbourCount++;
                        }
                    }
                    float dt = dtF[f];
                    // Friction, viscosity's diagonal and the landing drag are all taken
                    // implicitly. The denominator is therefore at least 1 and grows with each of
                    // them.
                    float den = 1f + dt * (friction + viscK * neighbourCount + landDrag);
                    // The predicted velocity: advection, gravity along the level gradient,
                    // viscosity and landing momentum, with the implicit terms in the denominator.
                    float eq = advected[f] + dt * (-Gravity * faceDEta[f] + viscK * neighbourSum + landFace);
                    uStar[f] = eq / den;
                    // faceG is the same dt / den that scales the pressure gradient. The projection
                    // must use it so that the corrected field matches this update.
                    faceG[f] = dt / den;
                }
                // The projection always warm-starts from the previous potential inside Step.
                this.Project(tolerance, true);

                if (last) {
                    // Each cell's speed change since the iteration's start.
                    float maxSq = 0f;
                    for (int c = 0; c < this.n; c++) {
                        int o = c * 4;
                        // Cell velocities are recomputed from the projected faces and compared
                        // with the values stored at the step's start.
                        float vx = 0.5f * (u[cellFaces[o]] + u[cellFaces[o + 1]]) - this.cellVx[c];
                        float vz = 0.5f * (u[cellFaces[o + 2]] + u[cellFaces[o + 3]]) - this.cellVz[c];
                        float dSq = vx * vx + vz * vz;
                        if (dSq > maxSq) {
                            maxSq = dSq;
                        }
                    }
                    this.lastChange = (float)Sqrt(maxSq);
                }
            }

            /// <summary>
            /// MacCormack correction: the forward-advected field is traced back, and the
            /// corrected value is clamped to the limits of the cells the forward trace read.
            /// </summary>
            private void MacCormack() {
                int[] fixedFaces = this.fixedFaces;
                for (int i = 0; i < fixedFaces.Length; i++) {
                    // Fixed faces keep their own velocities in adv, so the forward trace reads
                    // real inflow and wall values.
                    this.adv[fixedFaces[i]] = this.u[fixedFaces[i]];
                }
                // Tracing forward with the advected field and comparing with u estimates the
                // backward trace's error.
                this.TraceAll(this.adv, 1f, this.adv2, false);
                int[] free = this.freeFaces;
                float[] adv = this.adv;
                float[] adv2 = this.adv2;
                float[] u = this.u;
                float[] advLo = this.advLo;
                float[] advHi = this.advHi;
                for (int i = 0; i < free.Length; i++) {
                    int f = free[i];
                    // The correction adds half that error. The clamp keeps it within the bounds
                    // the backward trace sampled, so no new extremes appear.
                    float v = adv[f] + 0.5f * (u[f] - adv2[f]);
                    float lo = advLo[f];
                    float hi = advHi[f];
                    adv2[f] = v < lo ? lo : v > hi ? hi : v;
                }
            }

            // Inflow faces' velocities from their fixed discharge through the cell's current depth.
            private void SetInflowFaces() {
                for (int i = 0; i < this.inflowFaces.Length; i++) {
                    int f = this.inflowFaces[i];
                    int c = this.faceCell[f];
                    // For example, an inflow of 2 through a cell 0.5 deep at side 1 gives a
                    // velocity of 4. The sign points into the cell whichever side it lies on.
                    float rate = this.inflowFlux[f] / (this.hE[c] * this.dx);
                    this.u[f] = this.faceHigh[f] == c ? rate : -rate;
                }
            }

            private void CellVelocities() {
                for (int c = 0; c < this.n; c++) {
                    int o = c * 4;
                    this.cellVx[c] = 0.5f * (this.u[this.cellFaces[o]] + this.u[this.cellFaces[o + 1]]);
                    this.cellVz[c] = 0.5f * (this.u[this.cellFaces[o + 2]] + this.u[this.cellFaces[o + 3]]);
                }
            }

            private void UpdateDepth() {
                float[] faceH = this.faceH;
                float[] u = this.u;
                // Plan discharge from each cell's own two axes.
                for (int c = 0; c < this.n; c++) {
                    int o = c * 4;
                    int f0 = this.cellFaces[o], f1 = this.cellFaces[o + 1], f2 = this.cellFaces[o + 2], f3 = this.cellFaces[o + 3];
                    // Each axis's discharge per width is the mean of depth times velocity over its
                    // two faces.
                    float ux = 0.5f * (faceH[f0] * u[f0] + faceH[f1] * u[f1]);
                    float uz = 0.5f * (faceH[f2] * u[f2] + faceH[f3] * u[f3]);
                    this.qCell[c] = (float)Sqrt(ux * ux + uz * uz);
                }
                // Smoothing only touches steep-capable cells, but reads their neighbours too, so
                // nearby discharges are spread across them.
                Smooth(this.qCell, this.steepCandidates, this.sectionPasses);
                // Each steep cell toward its normal depth at its own plan discharge, and cells
                // near a fall's lip toward the lip's brink depth.
                for (int c = 0; c < this.n; c++) {
                    float discharge = this.qCell[c];
                    float plan = this.hPlan[c];
                    float want = plan;
                    float gradient = this.cellSlope[c];
                    // Only steep-capable, sloped cells with discharge move toward normal depth,
                    // and only when normal depth lies below plan depth.
                    if (this.canBeSteep[c] && gradient > ShallowFlow.FlatSlope && discharge > 0) {
                        float normal = ShallowFlow.NormalDepth(discharge, gradient, this.rough[c]);
                        if (normal < plan) {
                            double friction9 = (double)ShallowFlow.Gravity * this.rough[c] * this.rough[c];
                            // This ratio matches the steepness test in the constructor, now at the
                            // normal depth.
                            double root = friction9 > 0 ? gradient * Cbrt(normal) / friction9 : double.MaxValue;
                            // For liquids that are not friction-controlled, the blend fades in
                            // from a ratio of 1 to 1.5. For example, a ratio of 1.25 moves halfway
                            // toward normal depth.
                            double t = fluid.FrictionControlled ? 1 : (root - 1) / 0.5;
                            if (t > 0) {
                                if (t > 1) {
                                    t = 1;
                                }
                                want = (float)(plan + t * (normal - plan));
                            }
                        }
                    }
                    // A fall's drawdown: the brink depth of its lip discharge, blended back to
                    // the plan depth over the lip's reach.
                    int near = this.lipNear[c];
                    int nearFall = near >= 0 ? this.lipFall[near] : -1;
                    // The lip discharge per unit width uses the fall's total from the last
                    // projection spread over its lip width.
                    double nearQ = nearFall >= 0 ? this.fallQ[nearFall] / this.fallLipWidth[nearFall] : 0;
                    if (nearQ > 0) {
                        // The critical depth is cbrt(q^2 / g), and the brink depth is 0.715 of it.
                        // For q = 1 this is 0.715 * 0.467, about 0.33.
                        float nearWant = ShallowFlow.BrinkDepthRatio * (float)ShallowFlow.Cbrt(nearQ * nearQ / ShallowFlow.Gravity);
                        if (nearWant < plan) {
                            // The drawdown is brink depth at the lip and eases back to plan depth
                            // at the lip's reach. Cells outside any reach have no near lip and
                            // skip this.
                            float blend = nearWant + (plan - nearWant) * CubicBSpline.Smootherstep(this.lipDist[c] / this.lipReach[c]);
                            want = Min(want, blend);
                        }
                    }
                    // The wanted depth is floored so that the discharge does not exceed the cell's
                    // speed ceiling and never drops below MinDepth. It is also capped at plan
                    // depth.
                    want = Min(Max(want, Max(discharge / this.cellCap[c], ShallowFlow.MinDepth)), plan);
                    // Geometric relaxation toward the wanted depth.
                    float nextH = (float)Sqrt(this.hE[c] * want);
                    if (nextH != this.hE[c]) {
                        this.hE[c] = nextH;
                        // Friction depends on depth, so it is refreshed only when the depth moved.
                        UpdateFriction(c);
                    }
                }
                // Face depths are rebuilt from the new cell depths before any discharge is
                // computed.
                UpdateFaceDepths();
            }

            /// <summary>
            /// Each cell's nearest lip's index, its plan distance from that lip and that lip's
            /// reach, by a breadth-first search over the cell neighbours limited to the reach.
            /// </summary>
            private void LipDistances(FlowGraph g, out int[] near, out float[] dist, out float[] reach) {
                near = new int[this.n];
                dist = new float[this.n];
                reach = new float[this.n];
                for (int c = 0; c < this.n; c++) {
                    near[c] = -1;
                    dist[c] = float.PositiveInfinity;
                }
                int count = this.lipFace.Length;
                if (count == 0) {
                    return;
                }
                float[] lipX = new float[count];
                float[] lipZ = new float[count];
                float[] lipReach = new float[count];
                for (int l = 0; l < count; l++) {
                    int c = this.lipCell[l];
                    bool axis = this.faceX[this.lipFace[l]];
                    // A lip sits on the edge of its cell half a cell out along its axis, in the
                    // direction given by its sign.
                    lipX[l] = g.CellI[c] + 0.5f + (axis ? 0.5f * this.lipSign[l] : 0f);
                    lipZ[l] = g.CellJ[c] + 0.5f + (axis ? 0f : 0.5f * this.lipSign[l]);
                    // A number of plan depths, capped at the longest drawdown.
                    lipReach[l] = Min(ShallowFlow.DrawdownHeads * this.hPlan[c], ShallowFlow.MaxDrawdownLength);
                }
                Queue<int> queue = new Queue<int>();
                for (int l = 0; l < count; l++) {
                    int c = this.lipCell[l];
                    // The lip cell itself counts as half a side from the lip.
                    float plan = this.dx * 0.5f;
                    if (plan < dist[c] && plan < lipReach[l]) {
                        near[c] = l;
                        dist[c] = plan;
                        reach[c] = lipReach[l];
                        queue.Enqueue(c);
                    }
                }
                while (queue.Count > 0) {
                    int c = queue.Dequeue();
                    int l = near[c];
                    for (int k = 0; k < 4; k++) {
                        int q = this.nbr[c * 4 + k];
                        if (q < 0) {
                            continue;
                        }
                        float dx = g.CellI[q] + 0.5f - lipX[l];
                        float dz = g.CellJ[q] + 0.5f - lipZ[l];
                        // Distance is from the cell centre to the lip point, measured straight
                        // rather than along the path, and scaled to this level's side.
                        float d = (float)Sqrt(dx * dx + dz * dz) * this.dx;
                        // The search only advances into cells it improves and stays within the
                        // lip's reach. It therefore ends, and each cell keeps the nearest lip it
                        // was reached from.
                        if (d < dist[q] && d < lipReach[l]) {
                            near[q] = l;
                            dist[q] = d;
                            reach[q] = lipReach[l];
                            queue.Enqueue(q);
                        }
                    }
                }
            }

            private void UpdateFaceDepths() {
                float[] faceH = this.faceH;
                float[] h = this.hE;
                int[] lo = this.fc0;
                int[] hi = this.fc1;
                for (int f = 0; f < faceH.Length; f++) {
                    // On a boundary face both indices name the one water cell, so the face takes
                    // that cell's depth.
                    faceH[f] = 0.5f * (h[lo[f]] + h[hi[f]]);
                }
            }

            /// <summary>
            /// Diffusion over <paramref name="cells"/>: <paramref name="passes"/> sweeps, each
            /// writing into <see cref="smoothScratch"/> from the previous sweep's values and
            /// then copying back, so the result does not depend on the cells' order.
            /// </summary>
            private void Smooth(float[] field, int[] cells, int passes) {
                float[] scratch = this.smoothScratch;
                int[] nb = this.nbr;
                for (int p = 0; p < passes; p++) {
                    for (int i = 0; i < cells.Length; i++) {
                        int c = cells[i];
                        int o = c * 4;
                        float value = field[c];
                        float sum = 0f;
                        for (int k = 0; k < 4; k++) {
                            int q = nb[o + k];
                            if (q >= 0) {
                                sum += field[q] - value;
                            }
                        }
                        // Each neighbour pulls by an eighth of the difference. Four neighbours
                        // move a value at most halfway toward their mean per pass, which keeps the
                        // sweep from overshooting.
                        scratch[i] = value + 0.125f * sum;
                    }
                    for (int i = 0; i < cells.Length; i++) {
                        field[cells[i]] = scratch[i];
                    }
                }
            }

            private void UpdateFriction(int c) {
                double depth = this.hE[c];
                // This is depth to the 4/3 power, the hydraulic radius term of a wide channel in
                // the friction coefficient below.
                double rh = depth * Cbrt(depth);
                this.fric[c] = (float)((double)ShallowFlow.Gravity * this.rough[c] * this.rough[c] / rh);
                // The laminar drag: three times the liquid's laminar viscosity over depth squared.
                if (lam != null) {
                    // For example, a laminar viscosity of 0.01 at a depth of 0.1 gives a
                    // coefficient of 3.
                    this.lam[c] = (float)(3.0 * this.fluid.LaminarViscosity / (depth * depth));
                }
            }

            /// <summary>
            /// Each landing cell's share of its fall's discharge, as a per-depth rate and the
            /// momentum it brings in the fall's landing velocity.
            /// </summary>
            private void Landings() {
                if (this.nFall == 0) {
                    return;
                }
                Array.Clear(this.landA, 0, this.n);
                Array.Clear(this.landX, 0, this.n);
                Array.Clear(this.landZ, 0, this.n);
                for (int l = 0; l < this.linkCell.Length; l++) {
                    int c = this.linkCell[l];
                    // Landings use the lip discharge from the previous projection, so they lag one
                    // step behind the falls.
                    double rate = this.linkWeight[l] * this.fallQ[this.linkFall[l]];
                    if (!(rate > 0)) {
                        continue;
                    }
                    // The landing rate is per unit area and per depth. It acts both as drag toward
                    // the landing velocity and, through landX and landZ, as a push along it.
                    float div = (float)(rate / (this.dx * this.dx)) / this.hE[c];
                    this.landA[c] += div;
                    this.landX[c] += div * this.fallVelX[this.linkFall[l]];
                    this.landZ[c] += div * this.fallVelZ[this.linkFall[l]];
                }
            }

            /// <summary>
            /// The pressure projection, repeated while lips close: a lip whose projected
            /// velocity points back upstream is closed and the projection rerun. Afterwards
            /// each fall's lip discharge is gathered.
            /// </summary>
            private void Project(double tolerance, bool warm) {
                // Reopen closed lips whose predicted velocity points out of the cell again.
                for (int l = 0; l < this.lipFace.Length; l++) {
                    // A lip reopens only when the new predicted velocity at its face points out.
                    if (!this.lipOpen[l] && this.lipSign[l] * this.uStar[this.lipFace[l]] > 0) {
                        this.lipOpen[l] = true;
                    }
                }
                // Each extra attempt runs only if a lip closed, and each lip can close at most
                // once per call. The loop therefore needs at most one attempt per lip plus one.
                for (int attempt = 0; attempt <= this.lipFace.Length; attempt++) {
                    // Attempts after the first reuse the potential just solved.
                    this.ProjectOnce(tolerance, warm || attempt > 0);
                    // Close open lips whose projected velocity points back upstream.
                    bool closed = false;
                    for (int l = 0; l < this.lipFace.Length; l++) {
                        if (this.lipOpen[l] && this.lipSign[l] * this.u[this.lipFace[l]] < 0) {
                            this.lipOpen[l] = false;
                            closed = true;
                        }
                    }
                    if (!closed) {
                        break;
                    }
                }
                // Each fall's discharge, positive downstream at both lip signs.
                Array.Clear(this.fallQ, 0, this.nFall);
                for (int l = 0; l < this.lipFace.Length; l++) {
                    int f = this.lipFace[l];
                    // The lip sign makes every fall's discharge positive when it leaves the water,
                    // whichever side the cell lies on.
                    this.fallQ[this.lipFall[l]] += this.lipSign[l] * this.faceH[f] * this.u[f] * this.dx;
                }
            }

            private void ProjectOnce(double tolerance, bool warm) {
                Array.Clear(this.diag, 0, this.m);
                // The right-hand side starts from the cells' sources; the falls' nodes from zero.
                for (int c = 0; c < this.n; c++) {
                    // Sources enter as the right-hand side, so the projection returns a field
                    // whose outflow from each cell equals its source.
                    this.rhs[c] = this.cellSource[c];
                }
                for (int l = this.n; l < this.m; l++) {
                    this.rhs[l] = 0;
                }
                double squares = 0;
                for (int c = 0; c < this.n; c++) {
                    // squares collects every flux magnitude in the balance. Its root scales the
                    // tolerance, so the bound is relative to the flow.
                    squares += this.cellSource[c] * this.cellSource[c];
                }

                double[] diag = this.diag;
                double[] val = this.val;
                double[] rhs = this.rhs;
                // Interior faces.
                for (int k = 0; k < this.intFace.Length; k++) {
                    int f = this.intFace[k];
                    int i = this.intLo[k];
                    int j = this.intHi[k];
                    double depth = this.faceH[f];
                    double flux = depth * this.u[f] * this.dx;
                    squares += flux * flux;
                    // The flux of the predicted velocity is moved to the right-hand side: out of
                    // the low cell and into the high one.
                    double pinned = depth * this.uStar[f] * this.dx;
                    // The edge weight depth * faceG matches the correction applied at the end.
                    double pressureCoefficient = depth * this.faceG[f];
                    diag[i] += pressureCoefficient;
                    diag[j] += pressureCoefficient;
                    val[this.intEdge[k]] = -pressureCoefficient;
                    rhs[i] -= pinned;
                    rhs[j] += pinned;
                }
                // Open faces: zero potential outside.
                for (int k = 0; k < this.outFace.Length; k++) {
                    int f = this.outFace[k];
                    int i = this.outCell[k];
                    double depth = this.faceH[f];
                    double flux = depth * this.u[f] * this.dx;
                    squares += flux * flux;
                    double pressureCoefficient = depth * this.faceG[f];
                    diag[i] += pressureCoefficient;
                    // An open face acts like an edge to a node held at zero potential, so it only
                    // adds to the diagonal.
                    rhs[i] -= this.outSign[k] * (depth * this.uStar[f] * this.dx);
                }
                // Lips: only open ones take part.
                for (int k = 0; k < this.lipFace.Length; k++) {
                    // Closed lips carry no flux and add no coefficient.
                    if (!this.lipOpen[k]) {
                        continue;
                    }
                    int f = this.lipFace[k];
                    int i = this.lipCell[k];
                    double depth = this.faceH[f];
                    double flux = depth * this.u[f] * this.dx;
                    squares += flux * flux;
                    double pressureCoefficient = depth * this.faceG[f];
                    diag[i] += pressureCoefficient;
                    rhs[i] -= this.lipSign[k] * (depth * this.uStar[f] * this.dx);
                }
                // Inflow faces' fixed fluxes, straight into their cells.
                for (int k = 0; k < this.inflowFaces.Length; k++) {
                    int f = this.inflowFaces[k];
                    // The inflow flux is signed toward the high side, so it is added to the high
                    // cell and taken from the low one.
                    double flux = this.faceHigh[f] >= 0 ? this.inflowFlux[f] : -this.inflowFlux[f];
                    squares += flux * flux;
                    if (this.faceLow[f] >= 0) {
                        rhs[this.faceLow[f]] -= flux;
                    }
                    if (this.faceHigh[f] >= 0) {
                        rhs[this.faceHigh[f]] += flux;
                    }
                }
                // Each fall's landings, as sources in their landing cells.
                for (int l = 0; l < this.linkCell.Length; l++) {
                    double q = this.linkWeight[l] * this.fallQ[this.linkFall[l]];
                    squares += q * q;
                    // Landings use the fall discharge from the last call, like the landing
                    // momentum.
                    rhs[this.linkCell[l]] += q;
                }

                // Nodes without coefficients get the mean diagonal, so the system stays regular.
                double sum = 0;
                for (int i = 0; i < this.m; i++) {
                    sum += diag[i];
                }
                double mean = this.m > 0 ? sum / this.m : 0;
                if (!(mean > 0)) {
                    mean = 1d;
                }
                for (int i = 0; i < this.m; i++) {
                    if (!(diag[i] > 0d)) {
                        diag[i] = mean;
                    }
                }
                if (this.pressure.SingularComponents > 0) {
                    // The small shift, one billionth of the mean, makes floating components
                    // definite while barely moving anything else.
                    double jitter = 1e-9 * mean;
                    for (int i = 0; i < this.m; i++) {
                        diag[i] += jitter;
                    }
                }
                if (!warm) {
                    Array.Clear(this.phi, 0, this.m);
                }

                this.pressure.CoefficientsChanged();
                double norm = Sqrt(squares);
                // For example, a tolerance of 0.01 with a flux norm of 50 allows a residual of
                // 0.5.
                double bound = tolerance * norm;
                int it = this.pressure.Solve(rhs, this.phi, bound, MaxPcgIterations, out double res);
                this.pcgTotal += it;
                this.pcgLast = it;
                this.lastResidual = norm > 0 ? res / norm : 0;
                // Converged here only means the bound was met, and the result reports it only from
                // the last projection.
                this.lastConverged = res <= bound;

                // The corrected field: u = u* - faceG * grad(phi).
                double[] phi = this.phi;
                for (int k = 0; k < this.intFace.Length; k++) {
                    int f = this.intFace[k];
                    // The potential's difference over one spacing is the gradient.
                    this.u[f] = (float)(this.uStar[f] - this.faceG[f] * (phi[this.intHi[k]] - phi[this.intLo[k]]) / this.dx);
                }
                for (int k = 0; k < this.outFace.Length; k++) {
                    int f = this.outFace[k];
                    // Outside an open face the potential is zero. The gradient is therefore the
                    // cell's potential with the face's sign.
                    this.u[f] = (float)(this.uStar[f] + this.faceG[f] * this.outSign[k] * phi[this.outCell[k]] / this.dx);
                }
                for (int k = 0; k < this.lipFace.Length; k++) {
                    int f = this.lipFace[k];
                    if (!this.lipOpen[k]) {
                        // Closed lips carry no flow.
                        this.u[f] = 0;
                        continue;
                    }
                    // Like open faces, the lip's outside potential is zero, written here as the
                    // difference from the cell to outside.
                    double fallPotential = -phi[this.lipCell[k]];
                    this.u[f] = (float)(this.uStar[f] - this.faceG[f] * this.lipSign[k] * fallPotential / this.dx);
                }
            }

            /// <summary>The mean of a face's existing tangential faces' velocities (see <see cref="faceTan"/>).</summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private float Tangential(int f) {
                int o = f * 4;
                float sum = 0f;
                int count = 0;
                for (int k = 0; k < 4; k++) {
                    int g = this.faceTan[o + k];
                    if (g >= 0) {
                        sum += this.u[g];
                        count++;
                    }
                }
                return count > 0 ? sum / count : 0f;
            }

            private void TraceAll(float[] field, float sign, float[] result, bool limits) {
                // Traces each free face's position through the cells along its velocity over
                // its time step and samples the field there.
                float k = 1f / this.dx;
                int[] free = this.freeFaces;
                int[] cell = this.cellFaces;
                int[] nb = this.nbr;
                int[] lo = this.faceLow;
                int[] hi = this.faceHigh;
                bool[] faceX = this.faceX;
                float[] u = this.u;
                float[] tan = this.tan;
                float[] time = this.dtF;
                float[] advLo = this.advLo;
                float[] advHi = this.advHi;
                for (int i = 0; i < free.Length; i++) {
                    int f = free[i];
                    bool axis = faceX[f];
                    // The trace works in cell-local coordinates, so the time step is turned into
                    // cells by dividing by the side. The sign picks the backward (-1) or forward
                    // (+1) trace.
                    float rate = sign * time[f] * k;
                    float perp = axis ? u[f] : tan[f];
                    float along = axis ? tan[f] : u[f];
                    float dx = perp * rate;
                    float dz = along * rate;
                    int slo = lo[f];
                    int shi = hi[f];
                    // The trace starts in the cell it moves into. A face with no low cell always
                    // starts on its high side.
                    bool positive = (axis ? dx : dz) > 0 && shi >= 0 || slo < 0;
                    int startCell = positive ? shi : slo;
                    // Local coordinates run from 0 to 1 in the starting cell, and the face sits on
                    // the edge the trace enters from.
                    float x = axis ? (positive ? 0f : 1f) : 0.5f;
                    float z = axis ? 0.5f : (positive ? 0f : 1f);
                    int c = startCell;
                    // A trace ends after MaxTraceHops cells. Beyond that the point stays wherever
                    // it had reached.
                    for (int hop = 0; hop < MaxTraceHops; hop++) {
                        float ex = x + dx;
                        float ez = z + dz;
                        if (ex >= 0 && ex <= 1f && ez >= 0 && ez <= 1f) {
                            x = ex;
                            z = ez;
                            break;
                        }
                        // These are the shares of the remaining move to reach the next x and z
                        // edges. A value of 2 means no crossing on that axis.
                        float tx = dx > 0 ? (1f - x) / dx : dx < 0 ? -x / dx : 2f;
                        float tz = dz > 0 ? (1f - z) / dz : dz < 0 ? -z / dz : 2f;
                        if (tx <= tz) {
                            // Hand over on x's crossing; z carries on into the neighbour.
                            bool pos = dx > 0;
                            float nz = z + dz * tx;
                            z = nz < 0f ? 0f : nz > 1f ? 1f : nz;
                            // The part of the move used up to the crossing is taken off both
                            // components.
                            float rem = 1f - tx;
                            dz *= rem;
                            dx *= rem;
                            int q = nb[c * 4 + (pos ? 0 : 1)];
                            if (q < 0) {
                                // No neighbour: stop at the face reached.
                                x = pos ? 1f : 0f;
                                // At a boundary the point stays on the face and stops moving along
                                // that axis, while the other axis still moves.
                                dx = 0;
                            } else {
                                c = q;
                                x = pos ? 0f : 1f;
                            }
                        } else {
                            bool pos = dz > 0;
                            float nx = x + dx * tz;
                            x = nx < 0f ? 0f : nx > 1f ? 1f : nx;
                            float rem = 1f - tz;
                            dx *= rem;
                            dz *= rem;
                            int q = nb[c * 4 + (pos ? 2 : 3)];
                            if (q < 0) {
                                z = pos ? 1f : 0f;
                                dz = 0;
                            } else {
                                c = q;
                                z = pos ? 0f : 1f;
                            }
                        }
                    }
                    x = x < 0f ? 0f : x > 1f ? 1f : x;
                    z = z < 0f ? 0f : z > 1f ? 1f : z;
                    int o = c * 4;
                    float v;
                    float clo;
                    float chi;
                    if (axis) {
                        float a = field[cell[o + 1]];
                        float b = field[cell[o + 0]];
                        // x-faces are sampled linearly between the cell's low face (index 1) and
                        // high face (index 0) at position x.
                        v = a + x * (b - a);
                        clo = a < b ? a : b;
                        chi = a < b ? b : a;
                        float off = z - 0.5f;
                        int other = off >= 0 ? nb[o + 2] : nb[o + 3];
                        // Away from the centre line, the sample blends toward the matching x-faces
                        // of the neighbour on that side, weighted by the distance from the middle.
                        // The bounds widen to those faces too.
                        if (other >= 0 && off != 0) {
                            int p = other * 4;
                            float c2 = field[cell[p + 1]];
                            float d2 = field[cell[p + 0]];
                            float g2 = off < 0 ? -off : off;
                            v += g2 * (c2 + x * (d2 - c2) - v);
                            if (c2 < clo) {
                                clo = c2;
                            }
                            if (d2 < clo) {
                                clo = d2;
                            }
                            if (c2 > chi) {
                                chi = c2;
                            }
                            if (d2 > chi) {
                                chi = d2;
                            }
                        }
                    } else {
                        float a = field[cell[o + 3]];
                        float b = field[cell[o + 2]];
                        v = a + z * (b - a);
                        clo = a < b ? a : b;
                        chi = a < b ? b : a;
                        float off = x - 0.5f;
                        int other = off >= 0 ? nb[o + 0] : nb[o + 1];
                        if (other >= 0 && off != 0) {
                            int p = other * 4;
                            float c2 = field[cell[p + 3]];
                            float d2 = field[cell[p + 2]];
                            float g2 = off < 0 ? -off : off;
                            v += g2 * (c2 + z * (d2 - c2) - v);
                            if (c2 < clo) {
                                clo = c2;
                            }
                            if (d2 < clo) {
                                clo = d2;
                            }
                            if (c2 > chi) {
                                chi = c2;
                            }
                            if (d2 > chi) {
                                chi = d2;
                            }
                        }
                    }
                    result[f] = v;
                    if (limits) {
                        advLo[f] = clo;
                        advHi[f] = chi;
                    }
                }
            }

            private float Gradient(float[] field, int c, int plus, int minus) {
                int a = this.nbr[c * 4 + plus];
                int b = this.nbr[c * 4 + minus];
                if (a >= 0 && b >= 0) {
                    // Interior cells use a centred difference, and cells with one neighbour a
                    // one-sided one. An isolated cell has zero gradient.
                    return 0.5f * (field[a] - field[b]);
                }
                if (a >= 0) {
                    return field[a] - field[c];
                }
                if (b >= 0) {
                    return field[c] - field[b];
                }
                return 0f;
            }

            /// <summary>
            /// Precomputes a face's neighbour faces: in <see cref="faceNb"/> the low cell's
            /// far face, the high cell's far face and the two side neighbours' faces; in
            /// <see cref="faceTan"/> the two cells' tangential faces. Each is a face index or -1.
            /// </summary>
            private void BuildFaceStencil(int f) {
                int lo = this.faceLow[f];
                int hi = this.faceHigh[f];
                bool axis = this.faceX[f];
                // Along the face's axis, plus and minus pick the cell faces that lie beyond the
                // face on each side, so that faceNb[0] and [1] are the next faces along the axis.
                int plus = axis ? 1 : 3;
                int minus = axis ? 0 : 2;
                int sideSrc = axis ? 3 : 1;
                int sideDst = axis ? 2 : 0;
                int o = f * 4;
                this.faceNb[o + 0] = lo >= 0 ? this.cellFaces[lo * 4 + plus] : -1;
                this.faceNb[o + 1] = hi >= 0 ? this.cellFaces[hi * 4 + minus] : -1;
                // Side neighbours are taken through the low cell if it has a neighbour on that
                // side, otherwise through the high cell.
                this.faceNb[o + 2] = this.SideFace(lo, hi, sideSrc, minus, plus);
                this.faceNb[o + 3] = this.SideFace(lo, hi, sideDst, minus, plus);
                this.faceTan[o + 0] = lo >= 0 ? this.cellFaces[lo * 4 + sideSrc] : -1;
                this.faceTan[o + 1] = lo >= 0 ? this.cellFaces[lo * 4 + sideDst] : -1;
                this.faceTan[o + 2] = hi >= 0 ? this.cellFaces[hi * 4 + sideSrc] : -1;
                this.faceTan[o + 3] = hi >= 0 ? this.cellFaces[hi * 4 + sideDst] : -1;
            }

            private int SideFace(int lo, int hi, int side, int plus, int minus) {
                int probe = lo >= 0 ? this.nbr[lo * 4 + side] : -1;
                if (probe >= 0) {
                    return this.cellFaces[probe * 4 + plus];
                }
                probe = hi >= 0 ? this.nbr[hi * 4 + side] : -1;
                if (probe < 0) {
                    return -1;
                }
                return this.cellFaces[probe * 4 + minus];
            }

            internal Result BuildResult(int steps) {
                Result result = new Result(this.graph);
                this.CellVelocities();
                float maxSpeed = 0f;
                double inflow = 0;
                double outflow = 0;
                for (int f = 0; f < this.nf; f++) {
                    // Inflow faces report their fixed discharge.
                    if (this.kind[f] == FlowGraph.FaceInflow) {
                        // Inflow faces report their fixed discharge with the same orientation as
                        // other face fluxes.
                        result.FaceFlux[f] = this.faceHigh[f] >= 0 ? this.inflowFlux[f] : -this.inflowFlux[f];
                        inflow += this.inflowFlux[f];
                    } else {
                        result.FaceFlux[f] = this.faceH[f] * this.u[f] * this.dx;
                        if (this.kind[f] == FlowGraph.FaceOutflow) {
                            // Outflow is summed outward whichever side the water cell is on.
                            outflow += this.faceLow[f] >= 0 ? result.FaceFlux[f] : -result.FaceFlux[f];
                        } else if (this.kind[f] == FlowGraph.FaceLip) {
                            result.FallDischarge[this.faceFall[f]] += this.faceLow[f] >= 0 ? result.FaceFlux[f] : -result.FaceFlux[f];
                        }
                    }
                    result.FaceVelocity[f] = this.u[f];
                }
                for (int l = 0; l < this.linkCell.Length; l++) {
                    double q = this.linkWeight[l] * this.fallQ[this.linkFall[l]];
                    result.LandingDischarge[this.linkFall[l]] += (float)q;
                    result.LandingInflow[this.linkCell[l]] += (float)q;
                }

                // Each cell's flux balance residual, and the largest of them.
                double sourceTotal = 0;
                float divergence = 0;
                for (int c = 0; c < this.n; c++) {
                    sourceTotal += this.cellSource[c];
                    int o = c * 4;
                    // The cell's net inflow through its faces, minus its landed inflow and source,
                    // should be zero. The largest absolute remainder is reported.
                    double flux = result.FaceFlux[this.cellFaces[o]] - result.FaceFlux[this.cellFaces[o + 1]] + result.FaceFlux[this.cellFaces[o + 2]] - result.FaceFlux[this.cellFaces[o + 3]] - result.LandingInflow[c] - this.cellSource[c];
                    float absResidual = (float)Abs(flux);
                    if (absResidual > divergence) {
                        divergence = absResidual;
                    }

                    float sx = this.cellVx[c];
                    float sz = this.cellVz[c];
                    float speed = (float)Sqrt(sx * sx + sz * sz);
                    float cap = this.cellCap[c];
                    // The reported speed is capped at the cell's ceiling, scaling both components
                    // so the direction is kept.
                    if (speed > cap) {
                        float scale = cap / speed;
                        sx *= scale;
                        sz *= scale;
                        speed = cap;
                    }
                    result.VelocityX[c] = sx;
                    result.VelocityZ[c] = sz;
                    result.Speed[c] = speed;
                    if (speed > maxSpeed) {
                        maxSpeed = speed;
                    }
                    result.FlowDepth[c] = this.hE[c];
                    result.Potential[c] = (float)this.phi[c];
                }
                result.InflowDischarge = (float)inflow;
                result.OutflowDischarge = (float)outflow;
                result.SourceDischarge = (float)sourceTotal;
                // Landed discharge is not added here, because it came from the lips and already
                // left the balance as fall discharge.
                result.MassBalance = (float)(inflow + sourceTotal - outflow);
                result.MaxDivergence = divergence;
                result.StepsRun = steps;
                result.PcgIterations = this.pcgTotal;
                result.FinalPcgIterations = this.pcgLast;
                result.FinalResidual = this.lastResidual;
                result.LastChange = this.lastChange;
                result.MaxSpeed = maxSpeed;
                // For example, a fastest speed of 2 allows a last change of 0.04. Near still water
                // the floor of 0.1 allows 0.002.
                result.Converged = this.lastConverged && this.lastChange <= ShallowFlow.SteadyTolerance * Max(maxSpeed, 0.1f);
                return result;
            }
        }

    }
}
