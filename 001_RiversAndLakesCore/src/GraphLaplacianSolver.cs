/*
 * Solves a sparse symmetric system whose matrix is a diagonal plus one coefficient per undirected
 * edge, using double-precision preconditioned conjugate gradient. The constructor builds a fixed
 * hierarchy of coarser graphs by merging connected nodes that share a halved-coordinate cell.
 * Update later sums each coarse matrix from the level above and factors a diagonal incomplete
 * Cholesky smoother for every level. Each preconditioner application runs one single-precision
 * V-cycle down and back up the hierarchy. Callers write Diagonal and OffDiagonal, call
 * CoefficientsChanged, optionally call SetAnchors, then call Solve. The CG vectors and the
 * per-level scratch arrays are shared by all calls, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Solves sparse symmetric graph systems A x = b with conjugate gradient,
    /// preconditioned by a multigrid V-cycle over a hierarchy of aggregated
    /// graphs with DIC smoothing at each level.
    /// Nodes need not lie on a regular grid; coordinates and the optional
    /// aggregatable mask control how the hierarchy is built, nothing more.
    /// </summary>
    public sealed class GraphLaplacianSolver
    {
        /// <summary>
        /// Coarsest aggregated graph size, in nodes. Below this the hierarchy
        /// stops coarsening.
        /// </summary>
        public const int CoarsestNodes = 48;

        /// <summary>
        /// Upper bound on hierarchy depth.
        /// </summary>
        public const int MaxLevels = 16;

        /// <summary>
        /// DIC sweeps applied at the coarsest level as a direct solve.
        /// </summary>
        public const int CoarsestSweeps = 12;

        /// <summary>
        /// Scale applied to the coarse-level correction before it is added
        /// back to the finer level.
        /// </summary>
        public const double CoarseScale = 1.6;

        /// <summary>
        /// Coarsen gives up when the aggregated graph would keep more than
        /// this fraction of the nodes of the graph it was built from.
        /// </summary>
        private const double MinCoarsening = 0.85;

        /// <summary>
        /// Double-precision CG vectors sized to the fine node count: the residual, the
        /// preconditioned residual, the search direction, and A times the search direction. q also
        /// holds A x while the first residual is formed.
        /// </summary>
        private readonly double[] r;
        private readonly double[] z;
        private readonly double[] p;
        private readonly double[] q;

        /// <summary>
        /// Connected component index per fine node, and per-component
        /// scratch for the mean removal applied to unanchored components.
        /// </summary>
        private int[] component;
        /// <summary>
        /// Indexed by the component numbers from SetAnchors. singular marks components with no
        /// anchored node, componentSize holds node counts as doubles for the division in
        /// RemoveMean, and every RemoveMean call overwrites componentSum.
        /// </summary>
        private bool[] singular;
        private double[] componentSize;
        private double[] componentSum;
        /// <summary>
        /// Stays 0 until SetAnchors runs, so Solve skips all mean removal on an instance that was
        /// never given anchors.
        /// </summary>
        private int singularCount;

        /// <summary>
        /// Index 0 is the original graph.
        /// </summary>
        private readonly List<Level> levels = new List<Level>();
        /// <summary>
        /// Starts true, so the first Solve that gets past its initial residual check builds the
        /// coarse coefficients and factorizations.
        /// </summary>
        private bool stale = true;

        public GraphLaplacianSolver(int nodes, int[] edgeLo, int[] edgeHi,
            int[] coordX, int[] coordY, bool[] aggregatable)
        {
            // Every edge must have lo < hi, and edges must be in ascending lo order, because
            // Level.EdgeStart, Factor and Dic all depend on that order.
            for (int i = 0; i < edgeLo.Length; i++)
            {
                if (edgeLo[i] >= edgeHi[i])
                {
                    throw new ArgumentException("edges must have lo < hi");
                }

                if (i > 0 && edgeLo[i] < edgeLo[i - 1])
                {
                    throw new ArgumentException("edges must be sorted by lo");
                }
            }

            // Level stores these edge arrays as given, so the fine level shares them with the
            // caller.
            Level fine = new Level(nodes, edgeLo, edgeHi);
            fine.CoordX = coordX;
            fine.CoordY = coordY;
            // A null mask lets every node join aggregates.
            fine.Aggregatable = aggregatable ?? Fill(nodes, true);
            levels.Add(fine);

            // Coarsening stops when MaxLevels levels exist, when the last level has at most
            // CoarsestNodes nodes, or when Coarsen returns null because merging shrank the graph
            // too little.
            while (levels.Count < MaxLevels && levels[levels.Count - 1].Nodes > CoarsestNodes)
            {
                Level coarse = Coarsen(levels[levels.Count - 1]);
                if (coarse == null)
                {
                    break;
                }

                levels.Add(coarse);
            }

            r = new double[nodes];
            z = new double[nodes];
            p = new double[nodes];
            q = new double[nodes];
        }

        public int Nodes
        {
            get { return levels[0].Nodes; }
        }

        public int Levels
        {
            get { return levels.Count; }
        }

        /// <summary>
        /// Diagonal of the fine matrix, one entry per node. Call
        /// CoefficientsChanged after writing to it.
        /// </summary>
        public double[] Diagonal
        {
            get { return levels[0].Diag; }
        }

        /// <summary>
        /// Off-diagonal coefficients of the fine matrix, one entry per edge
        /// in the order the edges were given. Call CoefficientsChanged after
        /// writing to it.
        /// </summary>
        public double[] OffDiagonal
        {
            get { return levels[0].Val; }
        }

        /// <summary>
        /// Marks the hierarchy stale so that the next Solve rebuilds the
        /// coarse levels and factorizations from the fine coefficients.
        /// </summary>
        public void CoefficientsChanged()
        {
            stale = true;
        }

        /// <summary>
        /// Rebuilds every coarse level from the one above, finest first, so each level sums values
        /// that were already updated, then refactors it. A coarse diagonal receives its members'
        /// diagonals. A fine edge between two aggregates adds its value to the mapped coarse edge.
        /// An edge inside one aggregate adds twice its value to that aggregate's diagonal, because
        /// the symmetric matrix holds it at both (i,j) and (j,i). Example: aggregate {0,1} with
        /// diagonals 4 and 4 and edge value -1 gets diagonal 4 + 4 - 2 = 6.
        /// </summary>
        public void Update()
        {
            stale = false;
            for (int i = 0; i < levels.Count; i++)
            {
                Level level = levels[i];
                if (i > 0)
                {
                    Level fine = levels[i - 1];
                    // Clearing is required because the loops below accumulate with +=.
                    Array.Clear(level.Diag, 0, level.Nodes);
                    Array.Clear(level.Val, 0, level.Val.Length);
                    for (int k = 0; k < fine.Nodes; k++)
                    {
                        level.Diag[fine.Agg[k]] += fine.Diag[k];
                    }

                    for (int k = 0; k < fine.Val.Length; k++)
                    {
                        int ci = fine.EdgeMap[k];
                        // EdgeMap is -1 only when both ends lie in the same aggregate, so the
                        // aggregate of the lo end is the right diagonal to add to.
                        if (ci >= 0)
                        {
                            level.Val[ci] += fine.Val[k];
                        }
                        else
                        {
                            level.Diag[fine.Agg[fine.EdgeLo[k]]] += 2.0 * fine.Val[k];
                        }
                    }
                }

                // The fine level is refactored here too, so values written through Diagonal and
                // OffDiagonal reach the smoother only through Update.
                level.Factor();
            }
        }

        /// <summary>
        /// Declares which nodes are anchored. Anchors are per connected
        /// component: a component containing no anchored node is singular and
        /// its values are determined only up to an added constant. Computes
        /// the connected components of the fine graph; Solve then removes the
        /// per-component mean of the right-hand side, the initial guess and
        /// each preconditioned residual in singular components.
        /// </summary>
        public void SetAnchors(bool[] anchored)
        {
            int nodes = levels[0].Nodes;

            int[] parent = new int[nodes];
            for (int i = 0; i < nodes; i++)
            {
                parent[i] = i;
            }

            Level fine = levels[0];
            // Unions the endpoint sets of each edge, attaching the larger root under the smaller
            // one, so every root is the smallest node index in its set.
            for (int k = 0; k < fine.EdgeLo.Length; k++)
            {
                int a = Find(parent, fine.EdgeLo[k]);
                int b = Find(parent, fine.EdgeHi[k]);
                if (a != b)
                {
                    if (a < b)
                    {
                        parent[b] = a;
                    }
                    else
                    {
                        parent[a] = b;
                    }
                }
            }

            component = new int[nodes];
            int[] rootToIndex = new int[nodes];
            for (int i = 0; i < nodes; i++)
            {
                rootToIndex[i] = -1;
            }

            // Components are numbered from 0 in order of their smallest node index. Example: edges
            // 0-2 and 1-3 put nodes 0, 1, 2, 3 in components 0, 1, 0, 1. A node with no edges
            // forms its own component.
            int count = 0;
            for (int i = 0; i < nodes; i++)
            {
                int root = Find(parent, i);
                if (rootToIndex[root] < 0)
                {
                    rootToIndex[root] = count++;
                }

                component[i] = rootToIndex[root];
            }

            bool[] hasAnchor = new bool[count];
            for (int i = 0; i < nodes; i++)
            {
                // A null mask anchors nothing, which leaves every component singular.
                if (anchored != null && anchored[i])
                {
                    hasAnchor[component[i]] = true;
                }
            }

            singular = new bool[count];
            componentSize = new double[count];
            componentSum = new double[count];
            singularCount = 0;
            for (int c = 0; c < count; c++)
            {
                singular[c] = !hasAnchor[c];
                if (singular[c])
                {
                    singularCount++;
                }
            }

            // Sizes are counted over all nodes so that RemoveMean can divide a component's sum by
            // its node count.
            for (int i = 0; i < nodes; i++)
            {
                componentSize[component[i]]++;
            }
        }

        public int SingularComponents
        {
            get { return singularCount; }
        }

        /// <summary>
        /// Uses path halving: each visited node is pointed at its grandparent during the climb,
        /// which flattens the tree for later finds without changing any root.
        /// </summary>
        private static int Find(int[] parent, int k)
        {
            while (parent[k] != k)
            {
                parent[k] = parent[parent[k]];
                k = parent[k];
            }

            return k;
        }

        /// <summary>
        /// Subtracts, within each singular component, the component mean so
        /// that the mean there is kept at zero.
        /// </summary>
        private void RemoveMean(double[] v)
        {
            // Uses v.Length as the node count, so v must be a fine-level vector. Example: a
            // singular component holding 1, 2 and 3 has mean 2 and becomes -1, 0, 1. Anchored
            // components get a shift of zero and stay unchanged.
            int n = v.Length;
            double[] sum = componentSum;
            Array.Clear(sum, 0, sum.Length);
            int[] comp = component;
            for (int i = 0; i < n; i++)
            {
                sum[comp[i]] += v[i];
            }

            for (int c = 0; c < sum.Length; c++)
            {
                sum[c] = singular[c] ? sum[c] / componentSize[c] : 0.0;
            }

            for (int i = 0; i < n; i++)
            {
                v[i] -= sum[comp[i]];
            }
        }

        /// <summary>
        /// y = A * x in double precision. Meant for rebuilding the RHS
        /// between solve rounds and for tests.
        /// </summary>
        public void Multiply(double[] x, double[] y)
        {
            // Reads the double fine coefficients directly, so the product reflects writes even
            // before CoefficientsChanged has been acted on.
            levels[0].Multiply(x, y);
        }

        /// <summary>
        /// Solves A x = b to the given residual target with preconditioned
        /// conjugate gradient. On entry x holds the caller's initial guess;
        /// on return it holds the solution. Returns the iteration count.
        /// </summary>
        public int Solve(double[] b, double[] x, double target, int maxIterations,
            out double residual)
        {
            int n = levels[0].Nodes;
            // Mean removal changes the caller's b in place.
            if (singularCount > 0)
            {
                RemoveMean(b);
            }

            // The residual 2-norm computed here is unpreconditioned and compared to target as an
            // absolute value, not relative to b.
            levels[0].Multiply(x, q);
            double nrm = 0.0;
            for (int i = 0; i < n; i++)
            {
                r[i] = b[i] - q[i];
                nrm += r[i] * r[i];
            }

            residual = Math.Sqrt(nrm);
            int iteration = 0;
            // An initial guess that is already within target returns 0 before Update runs, so a
            // stale hierarchy stays stale until a later call needs it.
            if (residual <= target)
            {
                return 0;
            }

            if (stale)
            {
                Update();
            }

            // Centers the initial guess in each singular component, where the solution is fixed
            // only up to an added constant.
            if (singularCount > 0)
            {
                RemoveMean(x);
            }

            // Removing the mean of z keeps the search directions free of the per-component
            // constant that the solution leaves undetermined.
            Precondition(r, z);
            if (singularCount > 0)
            {
                RemoveMean(z);
            }

            Array.Copy(z, p, n);
            double rho = Dot(r, z, n);
            while (iteration < maxIterations)
            {
                levels[0].Multiply(p, q);
                double denom = Dot(p, q, n);
                // The negated test stops the loop when p·Ap is zero, negative or NaN. In that case
                // x and residual keep the values from the last completed step.
                if (!(denom > 0.0))
                {
                    break;
                }

                double alpha = rho / denom;
                nrm = 0.0;
                for (int i = 0; i < n; i++)
                {
                    x[i] += alpha * p[i];
                    double ri = r[i] - alpha * q[i];
                    r[i] = ri;
                    nrm += ri * ri;
                }

                iteration++;
                residual = Math.Sqrt(nrm);
                if (residual <= target)
                {
                    break;
                }

                Precondition(r, z);
                if (singularCount > 0)
                {
                    RemoveMean(z);
                }

                // Standard PCG update: beta is the ratio of the new r·z to the old one.
                double rhoNew = Dot(r, z, n);
                double beta = rhoNew / rho;
                rho = rhoNew;
                for (int i = 0; i < n; i++)
                {
                    p[i] = z[i] + beta * p[i];
                }
            }

            // The count of completed steps. It equals maxIterations when the loop ran out without
            // reaching target, and it is 0 with residual above target when maxIterations is 0 or
            // less.
            return iteration;
        }

        /// <summary>
        /// Applies one multigrid V-cycle to res and writes the result to outZ.
        /// </summary>
        public void Precondition(double[] res, double[] outZ)
        {
            // The V-cycle runs in single precision: res is narrowed into the fine B, and the fine
            // X is widened back into outZ. Cycle overwrites X from scratch every time, so the
            // result depends only on res and the current factorizations.
            Level fine = levels[0];
            float[] b = fine.B;
            for (int i = 0; i < fine.Nodes; i++)
            {
                b[i] = (float)res[i];
            }

            Cycle(0);

            float[] x = fine.X;
            for (int i = 0; i < fine.Nodes; i++)
            {
                outZ[i] = x[i];
            }
        }

        /// <summary>
        /// Recursive V-cycle: pre-smooth, restrict the residual, recurse, prolongate the scaled
        /// correction, then post-smooth. Each level's B must be filled by its caller before entry.
        /// </summary>
        private void Cycle(int l)
        {
            Level level = levels[l];
            float[] x = level.X;
            float[] b = level.B;
            float[] t = level.T;
            int n = level.Nodes;

            if (l == levels.Count - 1)
            {
                // Coarsest level: repeated DIC-smoothed residual corrections
                // stand in for a direct solve.
                Array.Clear(x, 0, n);
                // Each sweep adds the DIC-preconditioned residual to x. These twelve sweeps from
                // zero are the whole solve at the coarsest level.
                for (int i = 0; i < CoarsestSweeps; i++)
                {
                    level.Residual(b, x, t);
                    level.Dic(t, level.W);
                    for (int k = 0; k < n; k++)
                    {
                        x[k] += level.W[k];
                    }
                }

                return;
            }

            // Pre-smoothing applies DIC once to b from a zero guess and writes the result straight
            // into x.
            level.Dic(b, x);
            level.Residual(b, x, t);

            Level coarse = levels[l + 1];
            float[] cb = coarse.B;
            Array.Clear(cb, 0, coarse.Nodes);
            // Restriction sums the residuals of each aggregate's members into the coarse
            // right-hand side.
            for (int k = 0; k < n; k++)
            {
                cb[level.Agg[k]] += t[k];
            }

            Cycle(l + 1);

            // Prolongation adds each aggregate's correction to all of its members, scaled by
            // CoarseScale. Example: a coarse value of 0.5 adds 0.8 to every member.
            float scale = (float)CoarseScale;
            float[] cx = coarse.X;
            int[] agg = level.Agg;
            for (int k = 0; k < n; k++)
            {
                x[k] += scale * cx[agg[k]];
            }

            // Post-smoothing adds one DIC-preconditioned residual correction, mirroring the
            // pre-smoothing step.
            level.Residual(b, x, t);
            level.Dic(t, level.W);
            for (int k = 0; k < n; k++)
            {
                x[k] += level.W[k];
            }
        }

        /// <summary>
        /// Groups connected aggregatable nodes that share the same halved
        /// coordinates into one aggregate; other nodes stay alone. Returns
        /// null when too few nodes were merged.
        /// </summary>
        private static Level Coarsen(Level fine)
        {
            // Builds a two-way adjacency list in CSR form: degrees are counted one slot ahead,
            // prefix-summed into row starts, and then each row is filled.
            int n = fine.Nodes;
            int[] adjStart = new int[n + 1];
            for (int k = 0; k < fine.EdgeLo.Length; k++)
            {
                adjStart[fine.EdgeLo[k] + 1]++;
                adjStart[fine.EdgeHi[k] + 1]++;
            }

            for (int i = 0; i < n; i++)
            {
                adjStart[i + 1] += adjStart[i];
            }

            int[] adj = new int[adjStart[n]];
            int[] adjFill = new int[n];
            for (int k = 0; k < fine.EdgeLo.Length; k++)
            {
                int i = fine.EdgeLo[k];
                int j = fine.EdgeHi[k];
                adj[adjStart[i] + adjFill[i]++] = j;
                adj[adjStart[j] + adjFill[j]++] = i;
            }

            int[] aggId = Fill(n, -1);

            List<int> aggX = new List<int>();
            List<int> aggY = new List<int>();
            List<bool> tier = new List<bool>();
            // A node is assigned before it is pushed, so it is pushed at most once and n stack
            // entries suffice.
            int[] stack = new int[n];
            int count = 0;
            // Seeds aggregates in node index order. An aggregatable seed grows by depth-first
            // search over unassigned, aggregatable neighbors in the same cell, so every aggregate
            // is connected within its cell. The >> 1 shift floors negative values too: (4,2) and
            // (5,3) share cell (2,1), while (6,3) falls in cell (3,1).
            for (int i = 0; i < n; i++)
            {
                if (aggId[i] < 0)
                {
                    int id = count++;
                    aggId[i] = id;
                    // A non-aggregatable seed stays a singleton, and the neighbor test keeps such
                    // nodes out of other aggregates. The seed's flag and halved coordinates become
                    // the coarse node's, so the next level groups cells twice as wide.
                    bool at = fine.Aggregatable[i];
                    int bx = fine.CoordX[i] >> 1;
                    int by = fine.CoordY[i] >> 1;
                    aggX.Add(bx);
                    aggY.Add(by);
                    tier.Add(at);

                    if (at)
                    {
                        int depth = 0;
                        stack[depth++] = i;
                        while (depth > 0)
                        {
                            int u = stack[--depth];
                            for (int a = adjStart[u]; a < adjStart[u + 1]; a++)
                            {
                                int v = adj[a];
                                if (aggId[v] < 0
                                    && fine.Aggregatable[v]
                                    && fine.CoordX[v] >> 1 == bx
                                    && fine.CoordY[v] >> 1 == by)
                                {
                                    aggId[v] = id;
                                    stack[depth++] = v;
                                }
                            }
                        }
                    }
                }
            }

            // Example: with n = 100, 86 aggregates return null and 85 proceed.
            if (count > MinCoarsening * n)
            {
                return null;
            }

            int em = fine.EdgeLo.Length;
            int[] aggLo = new int[em];
            int[] aggHi = new int[em];
            int[] aggNext = new int[em];
            int[] aggHead = Fill(count, -1);
            int[] coarseIndex = Fill(em, -1);
            int coarseEdges = 0;
            // Maps each fine edge between different aggregates to one coarse edge with x < y.
            // Duplicates are merged through a linked list of edges per lower aggregate, headed by
            // aggHead and chained through aggNext. Edges inside an aggregate keep a coarseIndex of
            // -1.
            for (int k = 0; k < em; k++)
            {
                int a = aggId[fine.EdgeLo[k]];
                int b = aggId[fine.EdgeHi[k]];
                if (a != b)
                {
                    int x = a < b ? a : b;
                    int y = a < b ? b : a;
                    int found = aggHead[x];
                    while (found >= 0 && aggHi[found] != y)
                    {
                        found = aggNext[found];
                    }

                    if (found < 0)
                    {
                        found = coarseEdges++;
                        aggLo[found] = x;
                        aggHi[found] = y;
                        aggNext[found] = aggHead[x];
                        aggHead[x] = found;
                    }

                    coarseIndex[k] = found;
                }
            }

            int u2 = coarseEdges;
            // Counting sort of the coarse edges by lo that keeps first-seen order within a row.
            // This gives the coarse level the same sorted-by-lo order the constructor demands of
            // the fine edges. csEdgeIndex maps each merged edge to its sorted position.
            int[] csRowStart = new int[count + 1];
            for (int m = 0; m < u2; m++)
            {
                csRowStart[aggLo[m] + 1]++;
            }

            for (int i = 0; i < count; i++)
            {
                csRowStart[i + 1] += csRowStart[i];
            }

            int[] csEdgeIndex = new int[u2];
            int[] csLo = new int[u2];
            int[] csHi = new int[u2];
            int[] csFill = new int[count];
            for (int m = 0; m < u2; m++)
            {
                int row = aggLo[m];
                int pos = csRowStart[row] + csFill[row]++;
                csEdgeIndex[m] = pos;
                csLo[pos] = row;
                csHi[pos] = aggHi[m];
            }

            // The aggregate map and edge map are stored on the fine level passed in, where Update
            // and Cycle read them.
            fine.Agg = aggId;
            fine.EdgeMap = new int[fine.EdgeLo.Length];
            for (int k = 0; k < fine.EdgeLo.Length; k++)
            {
                fine.EdgeMap[k] = coarseIndex[k] >= 0 ? csEdgeIndex[coarseIndex[k]] : -1;
            }

            // The coarse coefficients stay zero until Update sums them.
            Level coarse = new Level(count, csLo, csHi);
            coarse.CoordX = aggX.ToArray();
            coarse.CoordY = aggY.ToArray();
            coarse.Aggregatable = tier.ToArray();
            return coarse;
        }

        private static double Dot(double[] a, double[] b, int m)
        {
            double sum = 0.0;
            for (int i = 0; i < m; i++)
            {
                sum += a[i] * b[i];
            }

            return sum;
        }

        private static int[] Fill(int n, int value)
        {
            int[] a = new int[n];
            for (int i = 0; i < n; i++)
            {
                a[i] = value;
            }

            return a;
        }

        private static bool[] Fill(int n, bool value)
        {
            bool[] a = new bool[n];
            for (int i = 0; i < n; i++)
            {
                a[i] = value;
            }

            return a;
        }

        /// <summary>
        /// One graph level holds the edge lists and the double coefficients set by the caller or by
        /// Update. It also holds the float copies and reciprocal pivots made by Factor for the
        /// single-precision smoother, and the float scratch vectors used by Cycle.
        /// </summary>
        private sealed class Level
        {
            public readonly int Nodes;
            public readonly int[] EdgeLo;
            public readonly int[] EdgeHi;
            /// <summary>
            /// Edges EdgeStart[i] up to EdgeStart[i+1] are those whose lo is i. This holds only
            /// because the edges are sorted by lo.
            /// </summary>
            public readonly int[] EdgeStart;
            public readonly double[] Diag;
            public readonly double[] Val;
            public readonly float[] DiagF;
            public readonly float[] ValF;
            public readonly float[] RD;
            public readonly float[] X;
            public readonly float[] B;
            public readonly float[] T;
            public readonly float[] W;
            private readonly double[] pivots;
            public int[] CoordX;
            public int[] CoordY;
            public bool[] Aggregatable;
            public int[] Agg;
            public int[] EdgeMap;

            public Level(int nodes, int[] edgeLo, int[] edgeHi)
            {
                Nodes = nodes;
                EdgeLo = edgeLo;
                EdgeHi = edgeHi;
                EdgeStart = new int[nodes + 1];
                for (int k = 0; k < edgeLo.Length; k++)
                {
                    EdgeStart[edgeLo[k] + 1]++;
                }

                for (int i = 0; i < nodes; i++)
                {
                    EdgeStart[i + 1] += EdgeStart[i];
                }

                Diag = new double[nodes];
                Val = new double[edgeLo.Length];
                DiagF = new float[nodes];
                ValF = new float[edgeLo.Length];
                RD = new float[nodes];
                X = new float[nodes];
                B = new float[nodes];
                T = new float[nodes];
                W = new float[nodes];
                pivots = new double[nodes];
            }

            /// <summary>
            /// Diagonal incomplete Cholesky visits nodes in index order. Each pivot is final when
            /// its node is reached, because every edge into the node comes from a lower node
            /// already visited. The node then subtracts v*v/pivot from each higher neighbor's
            /// pivot. A pivot that is not positive, is NaN, or is below a quarter of its diagonal
            /// is replaced by the diagonal, or by 1 when the diagonal is not positive. Example:
            /// diagonal 4 with pivot 0.5 uses 4, and that value also feeds the later updates.
            /// </summary>
            public void Factor()
            {
                double[] pivot = pivots;
                Array.Copy(Diag, pivot, Nodes);
                for (int i = 0; i < Nodes; i++)
                {
                    DiagF[i] = (float)Diag[i];
                    double d = pivot[i];
                    if (!(d >= 0.25 * Diag[i]) || !(d > 0.0))
                    {
                        d = Diag[i] > 0.0 ? Diag[i] : 1.0;
                    }

                    double inv = 1.0 / d;
                    RD[i] = (float)inv;
                    for (int k = EdgeStart[i]; k < EdgeStart[i + 1]; k++)
                    {
                        double v = Val[k];
                        pivot[EdgeHi[k]] -= v * v * inv;
                    }
                }

                for (int k = 0; k < Val.Length; k++)
                {
                    ValF[k] = (float)Val[k];
                }
            }

            /// <summary>
            /// Applies the inverse of (D + L) D^-1 (D + L^T), where D holds the pivots and L the
            /// lower off-diagonals. It runs a forward sweep over the edges in ascending lo order,
            /// then a backward sweep in reverse order. Sorting by lo makes each w[lo] final before
            /// the forward sweep reads it, and each w[hi] final before the backward sweep reads it.
            /// </summary>
            public void Dic(float[] v, float[] w)
            {
                float[] rd = RD;
                float[] vf = ValF;
                int[] lo = EdgeLo;
                int[] hi = EdgeHi;
                for (int i = 0; i < Nodes; i++)
                {
                    w[i] = rd[i] * v[i];
                }

                int m = lo.Length;
                for (int k = 0; k < m; k++)
                {
                    int j = hi[k];
                    w[j] -= rd[j] * vf[k] * w[lo[k]];
                }

                for (int k = m - 1; k >= 0; k--)
                {
                    int i = lo[k];
                    w[i] -= rd[i] * vf[k] * w[hi[k]];
                }
            }

            /// <summary>
            /// Computes y = A x in double precision, applying each edge value to both of its
            /// endpoints. y must be a different array from x.
            /// </summary>
            public void Multiply(double[] x, double[] y)
            {
                for (int i = 0; i < Nodes; i++)
                {
                    y[i] = Diag[i] * x[i];
                }

                int m = EdgeLo.Length;
                for (int k = 0; k < m; k++)
                {
                    int i = EdgeLo[k];
                    int j = EdgeHi[k];
                    double v = Val[k];
                    y[i] += v * x[j];
                    y[j] += v * x[i];
                }
            }

            /// <summary>
            /// Computes t = b - A x in single precision from the float copies made by Factor, so it
            /// reflects the coefficients as of the last Update.
            /// </summary>
            public void Residual(float[] b, float[] x, float[] t)
            {
                float[] dg = DiagF;
                float[] vf = ValF;
                int[] lo = EdgeLo;
                int[] hi = EdgeHi;
                for (int i = 0; i < Nodes; i++)
                {
                    t[i] = b[i] - dg[i] * x[i];
                }

                int m = lo.Length;
                for (int k = 0; k < m; k++)
                {
                    int i = lo[k];
                    int j = hi[k];
                    float v = vf[k];
                    t[i] -= v * x[j];
                    t[j] -= v * x[i];
                }
            }
        }
    }
}
