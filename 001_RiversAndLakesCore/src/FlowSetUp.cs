/*
 * Estimates, for each cell of a flow graph, how far the solved head (potential over gravity)
 * stands above or below a weighted neighbourhood average of itself. Only calm, nearly full cells
 * count toward that average, and the result fades to zero near the graph's edges. Compute scores
 * each cell's calm from its Froude number and its flow-to-bed depth ratio. Smooth diffuses that
 * score and the score-weighted head through the grid, and their ratio is the neighbourhood head.
 * EdgeDistance supplies the fade, and the result is soft-limited to a share of depth. BowAgitation
 * turns a set-up and a speed into a turbulence amount.
 */
using System;

namespace RiversAndLakes.Core
{
    public static class FlowSetUp
    {
        public const float SmoothSigma = 8f;

        public const float SmoothRate = 0.8f;

        public const int SmoothPasses = 160;

        /// <summary>
        /// Froude ramp: cells at 0.8 or below count as fully calm, cells at 1.2 or above not at
        /// all.
        /// </summary>
        public const float FroudeFull = 0.8f;

        public const float FroudeNone = 1.2f;

        /// <summary>
        /// Ratio of flow depth to graph depth: 0.95 or more counts fully, 0.6 or less not at all.
        /// </summary>
        public const float ClosureFull = 0.95f;

        public const float ClosureNone = 0.6f;

        /// <summary>
        /// Cell-steps from an edge: at 1 or fewer the set-up is zeroed, and from 4 on it is kept
        /// whole.
        /// </summary>
        public const int EdgeNone = 1;

        public const int EdgeFull = 4;

        /// <summary>
        /// The soft cap on set-up is min(MaxSetUp, DepthShare × depth), so beds shallower than 1 m
        /// get a proportionally lower cap.
        /// </summary>
        public const float MaxSetUp = 0.3f;

        public const float DepthShare = 0.3f;

        public const float BowSetUp = 0.12f;

        public const float BowSpeed0 = 1f;

        public const float BowSpeed1 = 2.5f;

        public const float BowTurbulence = 0.3f;

        public static float[] Compute(FlowGraph graph, ShallowFlow.Result flow)
        {
            if (graph == null) throw new ArgumentNullException("graph");
            // Potential must hold one entry per cell, and FlowDepth and Speed are read with the
            // same cell index.
            if (flow == null || flow.Potential == null || flow.Potential.Length != graph.CellCount)
                throw new ArgumentException("the flow must be the graph's solve", "flow");
            int count = graph.CellCount;
            float[] setUp = new float[count];
            // An empty graph returns an empty array before any smoothing or edge search runs.
            if (count == 0) return setUp;

            float[] energy = new float[count];
            float[] weight = new float[count];
            float[] potentialHead = new float[count];
            for (int c = 0; c < count; c++) {
                // The 0.05 floors keep the Froude square root and the depth ratio finite on dry or
                // very shallow cells.
                float depth = Math.Max(graph.Depth[c], 0.05f);
                float flowDepth = Math.Max(flow.FlowDepth[c], 0.05f);
                float froude = flow.Speed[c]
                    / (float)Math.Sqrt(ShallowFlow.Gravity * flowDepth);
                // The first factor is 1 at Froude 0.8 or below and 0.5 at Froude 1.0; the second
                // is 1 once flow depth reaches 95% of the graph depth.
                float quiet = (1f - Smoothstep(FroudeFull, FroudeNone, froude))
                    * Smoothstep(ClosureNone, ClosureFull, flowDepth / depth);
                potentialHead[c] = flow.Potential[c] / ShallowFlow.Gravity;
                weight[c] = quiet;
                // The head is premultiplied by the weight, so that after smoothing lowEnergy / low
                // is a calm-weighted average head and not a plain one.
                energy[c] = quiet * potentialHead[c];
            }

            float[] low, lowEnergy;
            Smooth(graph, weight, energy, out low, out lowEnergy);
            int[] edgeDistance = EdgeDistance(graph);

            for (int c = 0; c < count; c++) {
                // For example, distance 2 gives t = 1/3 and away ≈ 0.26; distance 4, which
                // includes every cell the edge search never reached, gives 1.
                float away = Smoothstep(EdgeNone, EdgeFull, edgeDistance[c]);
                float quiet = weight[c] * away;
                // Cells with no calm, or with a smoothed weight too small to divide by, keep a
                // set-up of 0.
                if (quiet <= 0f || low[c] <= 1e-6f) continue;
                // The set-up is the cell's head minus the neighbourhood average, scaled again by
                // the cell's own calm and edge fade.
                float rawSetUp = (potentialHead[c] - lowEnergy[c] / low[c]) * quiet;
                float depth = Math.Min(MaxSetUp,
                    DepthShare * Math.Max(graph.Depth[c], 0.05f));
                float scaled = rawSetUp / depth;
                // raw / sqrt(1 + (raw/cap)²) stays close to raw when raw is small and approaches
                // ±cap as raw grows; for example, cap 0.3 and raw 0.3 give 0.3/√2 ≈ 0.21.
                setUp[c] = rawSetUp / (float)Math.Sqrt(1f + scaled * scaled);
            }

            return setUp;
        }

        public static float BowAgitation(float setUp, float speed)
        {
            // The result is 0 for a set-up of 0 or less or a speed of 1 or less, and reaches the
            // full 0.3 once the set-up is at least 0.12 and the speed is at least 2.5.
            return BowTurbulence * Smoothstep(0f, BowSetUp, setUp)
                * Smoothstep(BowSpeed0, BowSpeed1, speed);
        }

        /// <summary>
        /// Runs SmoothPasses explicit diffusion passes over two fields at once, on double buffers.
        /// Each cell keeps 20% of its value and takes 80% spread evenly over its existing
        /// neighbours.
        /// </summary>
        private static void Smooth(FlowGraph graph, float[] first, float[] second,
            out float[] lowFirst, out float[] lowSecond)
        {
            int count = graph.CellCount;
            // Neighbours are looked up once and cached, since all 160 passes reuse them; a
            // negative entry means there is no neighbour on that face.
            int[] neighbours = new int[count * 4];
            float[] rate = new float[count];
            for (int c = 0; c < count; c++) {
                int wet = 0;
                for (int f = 0; f < 4; f++) {
                    int n = graph.Neighbour(c, f);
                    neighbours[c * 4 + f] = n;
                    if (n >= 0) wet += 1;
                }
                // With four neighbours each one contributes 0.2; with two, 0.4. A cell with none
                // gets rate 0 and keeps its value unchanged.
                rate[c] = wet > 0 ? SmoothRate / wet : 0f;
            }

            float[] currentA = (float[])first.Clone();
            float[] currentB = (float[])second.Clone();
            float[] nextA = new float[count];
            float[] nextB = new float[count];
            for (int pass = 0; pass < SmoothPasses; pass++) {
                for (int c = 0; c < count; c++) {
                    float sumA = 0f;
                    float sumB = 0f;
                    int at = c * 4;
                    for (int f = 0; f < 4; f++) {
                        int n = neighbours[at + f];
                        if (n < 0) continue;
                        sumA += currentA[n];
                        sumB += currentB[n];
                    }
                    float keep = rate[c] > 0f ? 1f - SmoothRate : 1f;
                    nextA[c] = keep * currentA[c] + rate[c] * sumA;
                    nextB[c] = keep * currentB[c] + rate[c] * sumB;
                }
                // The buffers are swapped rather than copied, so each pass reads only the previous
                // pass's values.
                float[] swap = currentA; currentA = nextA; nextA = swap;
                swap = currentB; currentB = nextB; nextB = swap;
            }
            lowFirst = currentA;
            lowSecond = currentB;
        }

        // Nearest dry/wet boundary in cell-steps — the river SURFACE, for the banks.
        private static int[] EdgeDistance(FlowGraph graph)
        {
            int count = graph.CellCount;
            // Multi-source breadth-first search from the edge cells, stopped at EdgeFull steps.
            int[] distance = new int[count];
            var front = new System.Collections.Generic.List<int>();
            for (int c = 0; c < count; c++) {
                distance[c] = EdgeFull;
                // A cell is an edge when it has a source term, or when any of its four faces is an
                // inflow, an outflow or a lip.
                bool atEdge = graph.Source[c] > 0f;
                for (int f = 0; f < 4 && !atEdge; f++) {
                    byte kind = graph.FaceKind[graph.CellFaces[c * 4 + f]];
                    atEdge = kind == FlowGraph.FaceInflow
                        || kind == FlowGraph.FaceOutflow
                        || kind == FlowGraph.FaceLip;
                }
                if (atEdge) { distance[c] = 0; front.Add(c); }
            }
            // A fall's landing cells carry no set-up: seed them as edges.
            for (int d = 0; d < graph.Falls.Count; d++) {
                var landing = graph.Falls[d].LandingCells;
                for (int i = 0; i < landing.Count; i++) {
                    // Cells already seeded as edges are not added twice to the front.
                    if (distance[landing[i]] == 0) continue;
                    distance[landing[i]] = 0;
                    front.Add(landing[i]);
                }
            }
            var next = new System.Collections.Generic.List<int>();
            // Steps 1 to EdgeFull − 1 are filled; anything farther keeps the initial EdgeFull.
            for (int d = 1; d < EdgeFull && front.Count > 0; d++) {
                next.Clear();
                for (int i = 0; i < front.Count; i++) {
                    int c = front[i];
                    for (int f = 0; f < 4; f++) {
                        int n = graph.Neighbour(c, f);
                        // A neighbour already at this step or nearer is left alone, so each cell
                        // gets its smallest step count.
                        if (n < 0 || distance[n] <= d) continue;
                        distance[n] = d;
                        next.Add(n);
                    }
                }
                var swap = front; front = next; next = swap;
            }
            return distance;
        }

        /// <summary>
        /// Hermite ramp: 0 at x ≤ a, 1 at x ≥ b, 0.5 at the midpoint.
        /// </summary>
        private static float Smoothstep(float a, float b, float x)
        {
            float t = (x - a) / (b - a);
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return t * t * (3f - 2f * t);
        }
    }
}
