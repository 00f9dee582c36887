/*
 * Routes water along river lines and through lakes. Each river's samples get a per-step
 * orientation: 1 toward higher sample numbers, -1 toward lower, 0 still. Equal steps are grouped
 * into runs, and discharge is pushed down each run from springs, lakes and tributary junctions.
 * Build makes one RiverState per routable plan and one LakeState per lake plan, then alternates
 * Route, which rebuilds runs and discharges, with Cross, which turns runs where arriving water can
 * climb over a pit's far rim, for at most MaxPasses passes. Rings are routed as opened copies cut
 * at one sample and are re-cut at a divide after each turning pass. Output then turns each state
 * into a RiverRoute in the ring's own numbering, and lake inflows are summed from the routed river
 * ends.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Decides which way every step of a branching river's line runs, and what each step carries.
    /// </summary>
    public static class FlowRouting
    {
        /// <summary>
        /// Least head credited to any run that carries water when Cross weighs climbing over a rim,
        /// so a rim rising less than this above the pit counts as cleared by a flowing run.
        /// </summary>
        public const float MinCrossRise = 0.15f;
        /// <summary>
        /// Level difference below which OrientPiece merges a slope piece into its neighbours and
        /// Output ignores a rise along a run.
        /// </summary>
        public const float NoiseRelief = 0.05f;
        /// <summary>
        /// Upper bound on Route and Cross passes in Build; passes stop early once one turns
        /// nothing.
        /// </summary>
        public const int MaxPasses = 8;
        /// <summary>
        /// Plan distance over which EndWidth averages widths, and the least distance VelocityHead
        /// walks upstream from a pit.
        /// </summary>
        public const float ApproachLength = 10f;
        /// <summary>
        /// Level change per step below which OrientPiece counts a step as flat, and the least slope
        /// VelocityHead accepts for a normal-depth head.
        /// </summary>
        private const float StepEpsilon = 1e-05f;

        /// <summary>
        /// Returns one RiverRoute slot and one LakeRoute slot per plan in the lattice, indexed by
        /// plan. A slot stays null for a plan that is neither a lake nor given a usable river
        /// input. Plans and Contributions are read at the same index, so Contributions needs at
        /// least Plans.Count entries.
        /// </summary>
        public static FlowRouting.Result Build(SurfaceLattice lattice, IReadOnlyList<FlowRouting.RiverInput> rivers)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            if (rivers == null) throw new ArgumentNullException("rivers");
            int planCount = lattice.Plans.Count;
            FlowRouting.Result result = new FlowRouting.Result();
            result.rivers = new FlowRouting.RiverRoute[planCount];
            result.lakes = new FlowRouting.LakeRoute[planCount];
            // Working states live only for this call and are indexed by plan, so junctions and
            // lake links can look up the plan an end joins.
            FlowRouting.RiverState[] states = new FlowRouting.RiverState[planCount];
            FlowRouting.LakeState[] lakeStates = new FlowRouting.LakeState[planCount];
            for (int i = 0; i < planCount; i++)
            {
                SurfaceContribution contribution = lattice.Contributions[i];
                // Lake plans get their route first, so river ends joined to them can be listed as
                // inlets or outlets during routing.
                if (!contribution.IsLake) continue;
                FlowRouting.LakeState lake = new FlowRouting.LakeState();
                lake.Contribution = contribution;
                lake.Route = new FlowRouting.LakeRoute();
                lake.Route.Plan = i;
                lake.Route.PlanId = lattice.Plans[i].PlanId;
                lakeStates[i] = lake;
                result.lakes[i] = lake.Route;
            }
            foreach (FlowRouting.RiverInput input in rivers)
            {
                if (input == null) continue;
                int plan = input.Plan;
                // Inputs naming no valid plan, or naming a lake's plan, are skipped.
                if (plan < 0 || plan >= planCount || lakeStates[plan] != null) continue;
                PlanDocument document = lattice.Plans[plan];
                SurfaceContribution contribution = lattice.Contributions[plan];
                // A ring needs three samples and an open line two. With fewer, the route has null
                // step arrays, empty run lists and Still ends, and gets no state, so it takes no
                // part in routing.
                int lowest = contribution.Closed ? 3 : 2;
                if (input.Samples == null || input.Samples.Count < lowest)
                {
                    FlowRouting.RiverRoute stillborn = new FlowRouting.RiverRoute();
                    stillborn.Plan = plan;
                    stillborn.PlanId = document.PlanId;
                    stillborn.Ring = contribution.Closed;
                    result.rivers[plan] = stillborn;
                    continue;
                }
                states[plan] = Prepare(input, document, contribution);
            }
            // Route must run before Cross, which reads the runs and the discharge each one
            // carries; when Cross turns nothing, the routing just computed is final.
            for (int pass = 0; pass < FlowRouting.MaxPasses; pass++)
            {
                Route(states, lakeStates);
                if (!Cross(states))
                {
                    break;
                }
                // A ring whose turned steps moved its divide is re-cut there.
                for (int i = 0; i < planCount; i++)
                {
                    if (states[i] != null && states[i].Ring)
                    {
                        states[i] = AtDivide(states[i]);
                    }
                }
                // On earlier passes, the next pass's Route picks up the turns and any re-cut ring.
                if (pass == FlowRouting.MaxPasses - 1)
                {
                    // The last pass's turns were not re-routed yet.
                    Route(states, lakeStates);
                }
            }
            // Only plans with a state get a full route here; the routes made above for too few
            // samples are kept as they are.
            for (int i = 0; i < planCount; i++)
            {
                if (states[i] != null)
                {
                    result.rivers[i] = Output(states[i], lakeStates);
                }
            }
            // A lake's inflow is what its inlets carry into it.
            for (int i = 0; i < planCount; i++)
            {
                if (lakeStates[i] != null)
                {
                    lakeStates[i].Route.Inflow = 0f;
                }
            }
            // Inflow is summed from each inlet river's end discharge after every pass has
            // finished. It therefore also counts inlets that were not yet done when a lake had to
            // be resolved out of a cycle.
            for (int i = 0; i < planCount; i++)
            {
                FlowRouting.LakeState lake = lakeStates[i];
                if (lake == null) continue;
                double inflow = 0d;
                foreach (FlowRouting.EndRef inlet in lake.Route.Inlets)
                {
                    FlowRouting.RiverState branch = states[inlet.River];
                    // An inlet joined at the river's start takes StartQ, otherwise EndQ; either is
                    // the discharge at that end after the final Route.
                    inflow += inlet.AtStart ? (double)branch.StartQ : (double)branch.EndQ;
                }
                lake.Route.Inflow = (float)inflow;
            }
            return result;
        }

        /// <summary>
        /// Which sample each knot falls on: sample 0 for the first knot, the last sample for an
        /// open line's last knot, the rest from the samples' segments.
        /// </summary>
        public static int[] KnotSamples(IReadOnlyList<int> sampleSegments, int knotCount, bool closed)
        {
            // Segments are read with a cursor that only moves forward, so they must not decrease
            // along the samples. Example: segments 0, 0, 1, 1, 2 with three knots on an open line
            // give samples 0, 2 and 4. On a ring, the third knot takes the first sample whose
            // segment is at least 2, also 4.
            int[] samples = new int[knotCount];
            int sampleCount = sampleSegments.Count;
            int current = 0;
            for (int k = 0; k < knotCount; k++)
            {
                if (k == 0)
                {
                    samples[k] = 0;
                    continue;
                }
                if (!closed && k == knotCount - 1)
                {
                    samples[k] = sampleCount - 1;
                    continue;
                }
                while (current < sampleCount && sampleSegments[current] < k)
                {
                    current++;
                }
                // A knot beyond every sample's segment is clamped to the last sample. With no
                // samples at all, every knot after the first comes out as -1.
                samples[k] = Math.Min(current, sampleCount - 1);
            }
            return samples;
        }

        /// <summary>
        /// Builds the first state of one river: fall directions per step from its drops, forced
        /// directions per step from its knots, then a Chain for an open line or a cut and re-cut
        /// ring. A ring has n steps, the last one running from sample n-1 back to sample 0; an open
        /// line has n-1.
        /// </summary>
        private static FlowRouting.RiverState Prepare(FlowRouting.RiverInput input, PlanDocument document, SurfaceContribution contribution)
        {
            bool closed = contribution.Closed;
            int n = input.Samples.Count;
            int steps = closed ? n : n - 1;
            sbyte[] fallDirection = new sbyte[steps];
            if (input.Falls != null)
            {
                foreach (FlowField.Drop drop in input.Falls)
                {
                    // A drop whose Downstream is zero or more runs toward higher sample numbers.
                    sbyte direction = (sbyte)(drop.Downstream >= 0 ? 1 : -1);
                    if (closed)
                    {
                        // On a ring, the fall is walked from its top sample toward its bottom
                        // sample in the fall's direction, marking each step passed. The guard
                        // stops after n steps if they never meet. Example: n = 6, top 4, bottom 1
                        // and direction 1 mark steps 4, 5 and 0.
                        int s = ((drop.TopSample % n) + n) % n;
                        int bottom = ((drop.BottomSample % n) + n) % n;
                        for (int guard = 0; guard < n && s != bottom; guard++)
                        {
                            fallDirection[direction > 0 ? s : (s - 1 + n) % n] = direction;
                            s = (s + direction + n) % n;
                        }
                    }
                    else
                    {
                        // On an open line, every step between the two samples, clamped to the
                        // line, takes the fall's direction, whichever end is the top.
                        int from = Math.Max(0, Math.Min(drop.TopSample, drop.BottomSample));
                        int to = Math.Min(n - 1, Math.Max(drop.TopSample, drop.BottomSample));
                        for (int s = from; s < to; s++)
                        {
                            fallDirection[s] = direction;
                        }
                    }
                }
            }
            // Forced directions are computed in the ring's own numbering and rotated with the cut
            // in RingChain.
            sbyte[] forced = ForcedSteps(input, document, steps);
            if (!closed)
            {
                return Chain(input, document, contribution, fallDirection, forced, 0, null);
            }
            int cut = 0;
            for (int i = 0; i < n; i++)
            {
                // A ring is cut at its first disabled sample, else at its highest one.
                if (!Enabled(input, i))
                {
                    cut = i;
                    break;
                }
                // Strictly greater keeps the first of equally high samples. Cutting at the top
                // puts that crest at both ends of the opened line.
                if (input.Levels[i] > input.Levels[cut])
                {
                    cut = i;
                }
            }
            // AtDivide may move the cut at once to the first sample that water leaves on both
            // sides.
            return AtDivide(RingChain(input, document, contribution, fallDirection, forced, cut, null));
        }

        /// <summary>
        /// Chains a ring opened at the cut sample, with falls and forced steps rotated to match.
        /// The unrotated ring input and step arrays stay on the state so AtDivide can re-cut it
        /// later. Cut is counted in the ring's own numbering.
        /// </summary>
        private static FlowRouting.RiverState RingChain(FlowRouting.RiverInput ring, PlanDocument document, SurfaceContribution contribution, sbyte[] fallDirection, sbyte[] forced, int cut, sbyte[] preset)
        {
            FlowRouting.RiverState state = Chain(Opened(ring, cut), document, contribution, Rotated(fallDirection, cut), Rotated(forced, cut), cut, preset);
            state.RingInput = ring;
            state.RingFalls = fallDirection;
            state.RingForced = forced;
            return state;
        }

        /// <summary>
        /// The same ring, re-cut at its first divide with its steps kept. A ring whose cut
        /// already has water running away from it on both sides is kept as it was.
        /// </summary>
        private static FlowRouting.RiverState AtDivide(FlowRouting.RiverState ring)
        {
            int steps = ring.RingN;
            // Step[0] >= 0 and last step <= 0 mean no water runs toward either end of the opened
            // line, and both ends are the cut sample.
            if (!ring.Ring || ring.Step[0] >= 0 && ring.Step[steps - 1] <= 0)
            {
                return ring;
            }
            for (int i = 1; i < steps; i++)
            {
                // Step i-1 runs back and step i runs on, so water leaves sample i both ways. The
                // new cut lies i samples past the old one in ring numbering, and rotating the
                // steps by i keeps each one as it was. Example: RingN 8, Cut 5 and i = 4 give a
                // new cut of 1.
                if (ring.Step[i - 1] < 0 && ring.Step[i] > 0)
                {
                    return RingChain(ring.RingInput, ring.Document, ring.Contribution, ring.RingFalls, ring.RingForced, (ring.Cut + i) % steps, Rotated(ring.Step, i));
                }
            }
            return ring;
        }

        /// <summary>
        /// Builds a RiverState for a line of n samples; for a ring this is the opened copy, whose
        /// last sample repeats the cut sample. Steps come from the preset when one is given,
        /// otherwise from the levels, stretch by stretch. After that, on every step that is not
        /// still, a fall sets its own direction and a forced knot or plan direction sets the rest.
        /// </summary>
        private static FlowRouting.RiverState Chain(FlowRouting.RiverInput input, PlanDocument document, SurfaceContribution contribution, sbyte[] fallDirection, sbyte[] forced, int cut, sbyte[] preset)
        {
            int n = input.Samples.Count;
            bool closed = contribution.Closed;
            // RingN is the number of distinct ring steps, one less than the opened samples. On an
            // open line it equals the sample count, so Output reports one entry per sample.
            int steps = closed ? n - 1 : n;
            FlowRouting.RiverState state = new FlowRouting.RiverState();
            state.Input = input;
            state.Document = document;
            state.Contribution = contribution;
            state.N = n;
            state.Ring = closed;
            state.RingN = steps;
            state.Cut = cut;
            state.Step = new sbyte[n - 1];
            state.ForcedStep = forced;
            state.FallStep = new bool[n - 1];
            state.StepQ = new float[n - 1];
            state.RunOfStep = new int[n - 1];
            state.KnotSamples = new int[0];
            // Knot samples need one segment per sample. Otherwise the knot maps stay empty or
            // null, so no pass knot is found and no gathered water is placed.
            if (input.SampleSegments != null && input.SampleSegments.Count == n)
            {
                if (closed)
                {
                    int[] cutSegments = new int[steps];
                    for (int s = 0; s < steps; s++)
                    {
                        // Input here is already opened at the cut, so cutSegments undoes that
                        // rotation and RingKnotSamples come out in the ring's own numbering.
                        // KnotSamples then shift them back to opened numbering. Example: 8 steps
                        // and cut 3 put a knot on ring sample 1 at opened sample 6.
                        cutSegments[s] = input.SampleSegments[((s - cut) % steps + steps) % steps];
                    }
                    state.RingKnotSamples = FlowRouting.KnotSamples(cutSegments, document.Knots.Count, true);
                    state.KnotSamples = new int[state.RingKnotSamples.Length];
                    for (int k = 0; k < state.KnotSamples.Length; k++)
                    {
                        state.KnotSamples[k] = ((state.RingKnotSamples[k] - cut) % steps + steps) % steps;
                    }
                }
                else
                {
                    state.KnotSamples = FlowRouting.KnotSamples(input.SampleSegments, document.Knots.Count, false);
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                state.FallStep[i] = fallDirection[i] != 0;
            }
            FlowDirection flowDirection = document.FlowDirection;
            // A plan with an explicit direction is forced: AlignSource is skipped below and Cross
            // never turns its runs.
            state.Forced = flowDirection == FlowDirection.StartToEnd || flowDirection == FlowDirection.EndToStart;
            if (preset != null)
            {
                System.Array.Copy(preset, state.Step, n - 1);
            }
            else
            {
                // Each stretch of enabled samples is oriented by itself.
                int leg = -1;
                for (int i = 0; i <= n - 1; i++)
                {
                    // A step is oriented only when both its samples are enabled; the pass at i =
                    // n-1 has no step and closes the last stretch. Steps touching a disabled
                    // sample stay 0, so they are still and split runs.
                    bool turns = i < n - 1 && Enabled(input, i) && Enabled(input, i + 1);
                    if (turns && leg < 0)
                    {
                        leg = i;
                    }
                    else if (!turns && leg >= 0)
                    {
                        OrientPiece(state, leg, i, fallDirection);
                        leg = -1;
                    }
                }
                if (!closed && !state.Forced)
                {
                    // Where the higher end joins nothing, the steps leaving it are turned to run away from it.
                    int toward = FlowRouting.EndToEnd(document, input.Levels[0], input.Levels[n - 1]);
                    if (toward > 0 && contribution.StartJoin < 0)
                    {
                        FlowRouting.AlignSource(state, 0, 1);
                    }
                    if (toward < 0 && contribution.EndJoin < 0)
                    {
                        FlowRouting.AlignSource(state, n - 2, -1);
                    }
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                // A still step stays still even over a fall or forced knot, so gaps at disabled
                // samples survive.
                if (state.Step[i] == 0)
                {
                    continue;
                }
                if (state.FallStep[i])
                {
                    // The fall's own way wins over an inherited preset.
                    state.Step[i] = fallDirection[i];
                }
                else if (forced[i] != 0)
                {
                    state.Step[i] = forced[i];
                }
            }
            return state;
        }

        /// <summary>
        /// Gives each step the direction set on the knot segment of its first sample: Backward
        /// gives -1 and Forward gives 1. Any other setting, a step with no segment entry, or a
        /// segment that is not a knot index takes the plan's direction, which is 0 when the plan
        /// sets none.
        /// </summary>
        private static sbyte[] ForcedSteps(FlowRouting.RiverInput input, PlanDocument document, int steps)
        {
            sbyte[] forced = new sbyte[steps];
            sbyte planForced = (sbyte)(document.FlowDirection == FlowDirection.StartToEnd ? 1 : (document.FlowDirection == FlowDirection.EndToStart ? -1 : 0));
            for (int i = 0; i < steps; i++)
            {
                int segment = input.SampleSegments != null && i < input.SampleSegments.Count ? input.SampleSegments[i] : -1;
                SegmentFlow flow = segment >= 0 && segment < document.Knots.Count ? document.Knots[segment].SegmentFlow : SegmentFlow.Auto;
                forced[i] = flow == SegmentFlow.Backward ? (sbyte)-1 : (flow == SegmentFlow.Forward ? (sbyte)1 : planForced);
            }
            return forced;
        }

        /// <summary>
        /// Copies a ring into an open line of n + 1 samples starting at the cut, with the cut
        /// sample repeated at the end, so the wrap step becomes the last step. Example: ring
        /// samples a, b, c, d with cut 1 give b, c, d, a, b. Enabled flags are copied only when
        /// present, and segments only when there is one per sample. Falls are left out, since their
        /// directions are passed separately.
        /// </summary>
        private static FlowRouting.RiverInput Opened(FlowRouting.RiverInput ring, int cut)
        {
            int n = ring.Samples.Count;
            Float3[] samples = new Float3[n + 1];
            float[] halfWidths = new float[n + 1];
            float[] levels = new float[n + 1];
            bool[] enabled = ring.Enabled != null ? new bool[n + 1] : null;
            int[] segments = ring.SampleSegments != null && ring.SampleSegments.Count == n ? new int[n + 1] : null;
            for (int i = 0; i <= n; i++)
            {
                int k = (cut + i) % n;
                samples[i] = ring.Samples[k];
                halfWidths[i] = ring.HalfWidths[k];
                levels[i] = ring.Levels[k];
                if (enabled != null)
                {
                    enabled[i] = Enabled(ring, k);
                }
                if (segments != null)
                {
                    segments[i] = ring.SampleSegments[k];
                }
            }
            FlowRouting.RiverInput copy = new FlowRouting.RiverInput();
            copy.Plan = ring.Plan;
            copy.Samples = samples;
            copy.HalfWidths = halfWidths;
            copy.Levels = levels;
            copy.Enabled = enabled;
            copy.SampleSegments = segments;
            return copy;
        }

        /// <summary>
        /// Returns a new array started at index cut and wrapping: a, b, c, d with cut 1 give b, c,
        /// d, a.
        /// </summary>
        private static sbyte[] Rotated(sbyte[] steps, int cut)
        {
            int n = steps.Length;
            sbyte[] rotated = new sbyte[n];
            for (int i = 0; i < n; i++)
            {
                rotated[i] = steps[(cut + i) % n];
            }
            return rotated;
        }

        /// <summary>
        /// Which way a river runs end to end. An explicit setting wins; otherwise 1 when the
        /// start lies higher, -1 when the end does, and 0 when both lie level.
        /// </summary>
        public static int EndToEnd(PlanDocument document, float startLevel, float endLevel)
        {
            if (document != null && document.FlowDirection == FlowDirection.StartToEnd) return 1;
            if (document != null && document.FlowDirection == FlowDirection.EndToStart) return -1;
            // Levels within 0.01 of each other, or a NaN level, count as level. Example: 5.0 and
            // 4.995 give 0; 5.0 and 4.9 give 1.
            if (!(Math.Abs(startLevel - endLevel) > 0.01f)) return 0;
            return startLevel > endLevel ? 1 : -1;
        }

        /// <summary>
        /// Turns the steps leaving an end that run back toward it, up to the first step that
        /// already runs away from it or is a fall.
        /// </summary>
        private static void AlignSource(FlowRouting.RiverState state, int step, int inward)
        {
            // A still step stops the walk as well as a fall does. Example from the start, with
            // inward 1: steps -1, -1, 1, -1 become 1, 1, 1, -1.
            while (step >= 0 && step < state.N - 1 && state.Step[step] == -inward && !state.FallStep[step])
            {
                state.Step[step] = (sbyte)inward;
                step += inward;
            }
        }

        /// <summary>
        /// A sample counts as enabled when no flags are given or the flag list is too short to
        /// reach it.
        /// </summary>
        private static bool Enabled(FlowRouting.RiverInput input, int sample)
        {
            return input.Enabled == null || sample >= input.Enabled.Count || input.Enabled[sample];
        }

        /// <summary>
        /// Decides the steps of one stretch from its own levels: it is split where the slope
        /// changes sign, pieces shallower than the noise relief are merged away unless they
        /// span a fall, and each remaining piece runs downhill.
        /// </summary>
        private static void OrientPiece(FlowRouting.RiverState state, int from, int to, sbyte[] fallDirection)
        {
            IReadOnlyList<float> levels = state.Input.Levels;
            List<int> boundaries = new List<int>();
            boundaries.Add(from);
            int start = from;
            int current = 0;
            for (int i = from; i < to; i++)
            {
                // Despite its name, drop is the rise toward the higher sample. Direction is the
                // slope's sign, 1 uphill along the index, and changes under StepEpsilon count as
                // flat.
                float drop = levels[i + 1] - levels[i];
                int direction = drop > StepEpsilon ? 1 : (drop < -StepEpsilon ? -1 : 0);
                if (state.FallStep[i])
                {
                    // A fall step's slope comes from its downstream way: a fall running toward
                    // higher samples slopes down, giving -1.
                    direction = fallDirection[i] > 0 ? -1 : 1;
                }
                if (direction == 0)
                {
                    continue;
                }
                if (current != 0 && direction != current)
                {
                    // A change of slope puts a boundary halfway along the flat stretch between the
                    // last sloped step and this one; start is the sample after the last sloped
                    // step. Example: levels 3, 2, 1, 1, 1, 2 put a boundary at sample 3, between
                    // start 2 and step 4.
                    boundaries.Add((start + i) / 2);
                }
                current = direction;
                start = i + 1;
            }
            boundaries.Add(to);
            // While more than one piece remains, the shallowest piece under NoiseRelief that does
            // not cross a fall is removed. An end piece is folded into its one neighbour; a middle
            // piece drops both its boundaries and joins both neighbours. Example: levels 1.0,
            // 1.02, 0.5 split at sample 1; the first piece is 0.02 deep, so it is merged and both
            // steps run toward sample 2.
            while (boundaries.Count > 2)
            {
                int worst = -1;
                float relief = FlowRouting.NoiseRelief;
                for (int r = 0; r + 1 < boundaries.Count; r++)
                {
                    float depth = Math.Abs(levels[boundaries[r + 1]] - levels[boundaries[r]]);
                    if (depth < relief && !FlowRouting.SpansFall(state, boundaries[r], boundaries[r + 1]))
                    {
                        relief = depth;
                        worst = r;
                    }
                }
                if (worst < 0)
                {
                    break;
                }
                if (worst == 0)
                {
                    boundaries.RemoveAt(1);
                }
                else if (worst == boundaries.Count - 2)
                {
                    boundaries.RemoveAt(worst);
                }
                else
                {
                    boundaries.RemoveAt(worst + 1);
                    boundaries.RemoveAt(worst);
                }
            }
            for (int r = 0; r + 1 < boundaries.Count; r++)
            {
                int lo = boundaries[r];
                int hi = boundaries[r + 1];
                // Each piece runs from its higher boundary toward its lower one; a piece with
                // equal levels at both boundaries runs toward higher samples.
                sbyte direction = (sbyte)(levels[lo] - levels[hi] < 0f ? -1 : 1);
                for (int i = lo; i < hi; i++)
                {
                    state.Step[i] = direction;
                }
            }
        }

        /// <summary>
        /// True when any step from sample a up to, but not including, sample b is a fall.
        /// </summary>
        private static bool SpansFall(FlowRouting.RiverState state, int a, int b)
        {
            for (int i = a; i < b; i++)
            {
                if (state.FallStep[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes every river's runs, end flows, lake links, junctions and per-step discharge
        /// from the current steps, after clearing what an earlier pass left. Runs from all rivers
        /// share one list; RunOfStep, StartRun and EndRun hold indices into that shared list.
        /// </summary>
        private static void Route(FlowRouting.RiverState[] states, FlowRouting.LakeState[] lakes)
        {
            List<FlowRouting.RunState> runs = new List<FlowRouting.RunState>();
            for (int p = 0; p < states.Length; p++)
            {
                FlowRouting.RiverState state = states[p];
                if (state == null)
                {
                    continue;
                }
                state.Runs.Clear();
                state.StartRun = -1;
                state.EndRun = -1;
                state.StartQ = 0f;
                state.EndQ = 0f;
                for (int s = 0; s < state.N - 1; s++)
                {
                    state.StepQ[s] = 0f;
                    state.RunOfStep[s] = -1;
                }
                int i = 0;
                // A run is a maximal stretch of equal non-zero steps. From and To are its first
                // and last samples, so touching runs share a sample, and a still step separates
                // runs.
                while (i < state.N - 1)
                {
                    if (state.Step[i] == 0)
                    {
                        i++;
                        continue;
                    }
                    int j = i;
                    while (j + 1 < state.N - 1 && state.Step[j + 1] == state.Step[i])
                    {
                        j++;
                    }
                    FlowRouting.RunState run = new FlowRouting.RunState();
                    run.River = p;
                    run.From = i;
                    run.To = j + 1;
                    run.Direction = state.Step[i];
                    for (int s = i; s <= j; s++)
                    {
                        state.RunOfStep[s] = runs.Count;
                    }
                    if (i == 0)
                    {
                        state.StartRun = runs.Count;
                    }
                    if (j + 1 == state.N - 1)
                    {
                        state.EndRun = runs.Count;
                    }
                    state.Runs.Add(run);
                    runs.Add(run);
                    i = j + 1;
                }
                // Start is Entry when the first run flows away from sample 0 into the line, and
                // Exit when it flows out at sample 0; End mirrors this. An end touching a still
                // step is Still.
                state.Start = state.StartRun < 0 ? FlowRouting.EndFlow.Still : (runs[state.StartRun].Direction > 0 ? FlowRouting.EndFlow.Entry : FlowRouting.EndFlow.Exit);
                state.End = state.EndRun < 0 ? FlowRouting.EndFlow.Still : (runs[state.EndRun].Direction > 0 ? FlowRouting.EndFlow.Exit : FlowRouting.EndFlow.Entry);
            }
            // Lakes are reset before their inlets and outlets are gathered again.
            foreach (FlowRouting.LakeState candidate in lakes)
            {
                if (candidate == null)
                {
                    continue;
                }
                candidate.Done = false;
                candidate.Outflow = 0.0;
                candidate.Route.Spring = 0f;
                candidate.Route.Inlets.Clear();
                candidate.Route.Outlets.Clear();
            }
            List<FlowRouting.Junction> junctions = new List<FlowRouting.Junction>();
            for (int p = 0; p < states.Length; p++)
            {
                FlowRouting.RiverState branch = states[p];
                if (branch == null || branch.Ring)
                {
                    continue;
                }
                // Each end of each open river is linked in turn, and an end joined to a routed
                // river becomes a junction on that trunk. Rings are never branches, though they
                // can be trunks.
                int ends = 0;
                while (ends < 2)
                {
                    bool atStart = ends == 0;
                    FlowRouting.EndFlow flow = atStart ? branch.Start : branch.End;
                    int trunkPlan = atStart ? branch.Contribution.StartJoin : branch.Contribution.EndJoin;
                    if (flow == FlowRouting.EndFlow.Still || trunkPlan < 0)
                    {
                        ends++;
                        continue;
                    }
                    FlowRouting.LakeState lake = lakes[trunkPlan];
                    // A flowing end joined to a lake is an inlet when water leaves the river into
                    // the lake there, and an outlet when water enters the river from it.
                    if (lake != null)
                    {
                        (flow == FlowRouting.EndFlow.Exit ? lake.Route.Inlets : lake.Route.Outlets).Add(new EndRef(p, atStart));
                        ends++;
                        continue;
                    }
                    FlowRouting.RiverState trunk = states[trunkPlan];
                    if (trunk == null)
                    {
                        ends++;
                        continue;
                    }
                    FlowRouting.Junction junction = FlowRouting.JunctionOf(branch, atStart, trunk, trunkPlan, p);
                    if (junction != null)
                    {
                        junctions.Add(junction);
                        // The junction is attached to the trunk run around its sample, so only
                        // that run sees it in EventsKnown and Evaluate. When no run covers the
                        // sample, it is attached to none.
                        int at = FlowRouting.TrunkRun(trunk, junction.TrunkSample);
                        if (at >= 0)
                        {
                            trunk.Runs[at].Events.Add(junction);
                        }
                    }
                    ends++;
                }
            }
            // Each run's source: nothing midway or on a ring, nothing out of the ocean, a spring at
            // a free end, and unknown until a lake or a trunk hands it water.
            for (int p = 0; p < states.Length; p++)
            {
                FlowRouting.RiverState state = states[p];
                if (state == null)
                {
                    continue;
                }
                foreach (FlowRouting.RunState run in state.Runs)
                {
                    int upstream = run.Upstream;
                    bool atStart = upstream == 0;
                    bool atEnd = upstream == state.N - 1;
                    if (state.Ring || !atStart && !atEnd)
                    {
                        run.Source = 0.0;
                        continue;
                    }
                    int trunkPlan = atStart ? state.Contribution.StartJoin : state.Contribution.EndJoin;
                    if (trunkPlan >= 0 && lakes[trunkPlan] != null)
                    {
                        if (lakes[trunkPlan].Contribution.Ocean)
                        {
                            run.Source = 0.0;
                        }
                        continue;
                    }
                    // An end joined to a plan that has no routed state, such as a river with too
                    // few samples, falls through and is treated as free.
                    if (trunkPlan >= 0 && states[trunkPlan] != null)
                    {
                        continue;
                    }
                    // A free end's spring is StartDischarge for the width near that end and the
                    // plan's liquid, scaled by the plan's FlowScale.
                    run.Source = FlowBody.StartDischarge(EndWidth(state.Input, atStart), state.Document.Liquid) * state.Document.FlowScale;
                }
            }
            // Discharge is settled in dependency order: a lake once every inlet run is done, a run
            // once its source is known and every tributary joining it is done. When nothing can
            // move, the first unsettled lake is resolved with what has arrived. Only when all
            // lakes are done is the first unfinished run evaluated, with an unknown source taken
            // as 0. Each fallback settles one lake or run, so the loop ends.
            while (true)
            {
                bool progress = true;
                while (progress)
                {
                    progress = false;
                    foreach (FlowRouting.LakeState lake in lakes)
                    {
                        if (lake != null && !lake.Done && InletsKnown(lake, states))
                        {
                            ResolveLake(lake, states);
                            progress = true;
                        }
                    }
                    foreach (FlowRouting.RunState run in runs)
                    {
                        if (!run.Done && !double.IsNaN(run.Source) && EventsKnown(run, states))
                        {
                            Evaluate(run, states, lakes);
                            progress = true;
                        }
                    }
                }
                FlowRouting.LakeState deadlocked = null;
                foreach (FlowRouting.LakeState lake in lakes)
                {
                    if (lake != null && !lake.Done)
                    {
                        deadlocked = lake;
                        break;
                    }
                }
                if (deadlocked != null)
                {
                    ResolveLake(deadlocked, states);
                    continue;
                }
                FlowRouting.RunState cycled = null;
                foreach (FlowRouting.RunState run in runs)
                {
                    if (!run.Done)
                    {
                        cycled = run;
                        break;
                    }
                }
                if (cycled == null)
                {
                    break;
                }
                if (double.IsNaN(cycled.Source))
                {
                    cycled.Source = 0.0;
                }
                Evaluate(cycled, states, lakes);
            }
        }

        /// <summary>
        /// Finds the trunk sample nearest the branch end, with level difference weighed in. The
        /// first of equally near samples wins, so on a ring trunk the cut sample is found as sample
        /// 0, not as its repeat at the end. Returns null only for a trunk with no samples.
        /// </summary>
        private static FlowRouting.Junction JunctionOf(FlowRouting.RiverState branch, bool atStart, FlowRouting.RiverState trunk, int trunkPlan, int branchPlan)
        {
            int end = atStart ? 0 : branch.N - 1;
            Float3 position = branch.Input.Samples[end];
            float level = branch.Input.Levels[end];
            int nearest = -1;
            float bestDistanceSq = float.PositiveInfinity;
            for (int k = 0; k < trunk.N; k++)
            {
                Float3 sample = trunk.Input.Samples[k];
                float dx = sample.X - position.X;
                float dz = sample.Z - position.Z;
                float dy = trunk.Input.Levels[k] - level;
                // A difference in level counts twice as much as one in plan distance.
                float distanceSq = dx * dx + dz * dz + 4f * dy * dy;
                if (distanceSq < bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    nearest = k;
                }
            }
            if (nearest < 0)
            {
                return null;
            }
            FlowRouting.Junction junction = new FlowRouting.Junction();
            junction.Branch = branchPlan;
            junction.AtStart = atStart;
            junction.Trunk = trunkPlan;
            junction.TrunkSample = nearest;
            // BranchWidth is the branch's averaged width near the joined end; Evaluate uses it to
            // share water with the branch.
            junction.BranchWidth = FlowRouting.EndWidth(branch.Input, atStart);
            return junction;
        }

        /// <summary>
        /// Local index of the trunk run covering the step that leaves the sample, or for the last
        /// sample the step entering it. If that step is still, the step before is tried; -1 means
        /// both are still.
        /// </summary>
        private static int TrunkRun(FlowRouting.RiverState trunk, int sample)
        {
            int step = System.Math.Min(sample, trunk.N - 2);
            int run = trunk.RunOfStep[step] >= 0 ? FlowRouting.StepRunIndex(trunk, step) : -1;
            if (run < 0 && step > 0 && trunk.RunOfStep[step - 1] >= 0)
            {
                run = FlowRouting.StepRunIndex(trunk, step - 1);
            }
            return run;
        }

        /// <summary>
        /// RunOfStep holds indices into Route's shared list, so the river's own index is found by
        /// searching its runs for one whose steps include this step.
        /// </summary>
        private static int StepRunIndex(FlowRouting.RiverState river, int step)
        {
            for (int i = 0; i < river.Runs.Count; i++)
            {
                if (step >= river.Runs[i].From && step < river.Runs[i].To)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A lake can be settled once the run at each inlet end is done. RunAtEnd needs that end to
        /// be flowing, which holds because Route lists only flowing ends.
        /// </summary>
        private static bool InletsKnown(FlowRouting.LakeState lake, FlowRouting.RiverState[] states)
        {
            foreach (FlowRouting.EndRef inlet in lake.Route.Inlets)
            {
                FlowRouting.RiverState state = states[inlet.River];
                if (!state.Runs[FlowRouting.RunAtEnd(state, inlet.AtStart)].Done)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs are built in order along the line, so when an end flows, the first local run starts
        /// at sample 0 and the last ends at the last sample.
        /// </summary>
        private static int RunAtEnd(FlowRouting.RiverState river, bool atStart)
        {
            return atStart ? 0 : river.Runs.Count - 1;
        }

        /// <summary>
        /// Settles a lake from what its inlets carry, and falls back on a spring at its outlets
        /// when nothing arrives. The outflow is shared among the outlets by their widths, and
        /// each outlet run is handed its share as its source.
        /// </summary>
        private static void ResolveLake(FlowRouting.LakeState lake, FlowRouting.RiverState[] states)
        {
            // Only inlet runs already done count, so a lake resolved out of a cycle uses only what
            // has arrived so far.
            double inflow = 0.0;
            foreach (FlowRouting.EndRef inlet in lake.Route.Inlets)
            {
                FlowRouting.RiverState state = states[inlet.River];
                FlowRouting.RunState run = state.Runs[FlowRouting.RunAtEnd(state, inlet.AtStart)];
                if (run.Done)
                {
                    inflow += run.EndQ;
                }
            }
            // Total outlet width, used for the shares below.
            double width = 0.0;
            foreach (FlowRouting.EndRef outlet in lake.Route.Outlets)
            {
                width += FlowRouting.EndWidth(states[outlet.River].Input, outlet.AtStart);
            }
            double outflow;
            if (lake.Contribution.Ocean || lake.Route.Outlets.Count == 0)
            {
                // The ocean and a lake without outlets send nothing on.
                outflow = 0.0;
            }
            else if (inflow > 0.0)
            {
                outflow = inflow;
            }
            else
            {
                // The spring sums each outlet's StartDischarge for its end width and the lake's
                // liquid, then scales it by the lake plan's FlowScale.
                double spring = 0.0;
                foreach (FlowRouting.EndRef outlet in lake.Route.Outlets)
                {
                    spring += FlowBody.StartDischarge(FlowRouting.EndWidth(states[outlet.River].Input, outlet.AtStart), lake.Contribution.Document.Liquid);
                }
                spring *= lake.Contribution.Document.FlowScale;
                lake.Route.Spring = (float)spring;
                outflow = spring;
            }
            lake.Outflow = outflow;
            lake.Done = true;
            foreach (FlowRouting.EndRef outlet in lake.Route.Outlets)
            {
                FlowRouting.RiverState state = states[outlet.River];
                FlowRouting.RunState run = state.Runs[FlowRouting.RunAtEnd(state, outlet.AtStart)];
                float outletWidth = FlowRouting.EndWidth(state.Input, outlet.AtStart);
                // Shares follow width: outflow 10 over outlets 2 and 3 wide gives sources 4 and 6.
                // If the widths sum to zero, each outlet takes an equal part. Setting Source makes
                // the outlet run ready to evaluate.
                run.Source = width > 0.0 ? outflow * outletWidth / width : outflow / lake.Route.Outlets.Count;
            }
        }

        /// <summary>
        /// A run waits only for tributaries, the branch ends whose water leaves into the trunk.
        /// Branches that take water from it are fed during Evaluate and never hold it back.
        /// </summary>
        private static bool EventsKnown(FlowRouting.RunState run, FlowRouting.RiverState[] states)
        {
            foreach (FlowRouting.Junction junction in run.Events)
            {
                FlowRouting.RiverState branch = states[junction.Branch];
                FlowRouting.EndFlow flow = junction.AtStart ? branch.Start : branch.End;
                if (flow == FlowRouting.EndFlow.Exit && !branch.Runs[FlowRouting.RunAtEnd(branch, junction.AtStart)].Done)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks one run from its upstream sample to its downstream one, carrying discharge q. At
        /// each sample, including both end samples, it adds tributaries and hands distributaries
        /// their share, then records q on the step leaving that sample. It marks the run done and
        /// sets the river's end discharges.
        /// </summary>
        private static void Evaluate(FlowRouting.RunState run, FlowRouting.RiverState[] states, FlowRouting.LakeState[] lakes)
        {
            FlowRouting.RiverState river = states[run.River];
            // A negative source counts as zero.
            double q = System.Math.Max(0.0, run.Source);
            int from = run.Upstream;
            int to = run.Downstream;
            int direction = run.Direction;
            int sample = from;
            while (true)
            {
                foreach (FlowRouting.Junction junction in run.Events)
                {
                    if (junction.TrunkSample != sample)
                    {
                        continue;
                    }
                    FlowRouting.RiverState branch = states[junction.Branch];
                    FlowRouting.EndFlow flow = junction.AtStart ? branch.Start : branch.End;
                    FlowRouting.RunState branchRun = branch.Runs[FlowRouting.RunAtEnd(branch, junction.AtStart)];
                    if (flow == FlowRouting.EndFlow.Exit)
                    {
                        if (branchRun.Done)
                        {
                            q += branchRun.EndQ;
                        }
                    }
                    else if (flow == FlowRouting.EndFlow.Entry && double.IsNaN(branchRun.Source))
                    {
                        // A distributary whose source is still unknown takes q in proportion to
                        // its width over its width plus the trunk's. Example: q = 9, branch width
                        // 1 and trunk half-width 1 hand over 9 * 1 / 3 = 3, leaving 6.
                        float here = 2f * river.Input.HalfWidths[sample];
                        // If both widths are zero, nothing is handed over.
                        double handed = junction.BranchWidth + here > 0f ? q * junction.BranchWidth / (junction.BranchWidth + here) : 0.0;
                        if (river.Ring && !(handed > 0.0))
                        {
                            // A ring with nothing to hand over feeds the branch a spring of its own.
                            handed = FlowBody.StartDischarge(junction.BranchWidth, branch.Document.Liquid) * branch.Document.FlowScale;
                        }
                        else
                        {
                            q -= handed;
                        }
                        // Setting Source lets the distributary's run be evaluated; a branch that
                        // already has a source is not fed again.
                        branchRun.Source = handed;
                    }
                }
                if (sample == to)
                {
                    break;
                }
                // The step between two samples is numbered by its lower sample.
                int step = direction > 0 ? sample : sample - 1;
                river.StepQ[step] = (float)q;
                sample += direction;
            }
            run.EndQ = (float)q;
            run.Done = true;
            // The downstream end's discharge is the run's outflow and the upstream end's is its
            // source; a run covering the whole line sets both.
            if (to == 0)
            {
                river.StartQ = run.EndQ;
            }
            else if (to == river.N - 1)
            {
                river.EndQ = run.EndQ;
            }
            if (from == 0)
            {
                river.StartQ = (float)System.Math.Max(0.0, run.Source);
            }
            else if (from == river.N - 1)
            {
                river.EndQ = (float)System.Math.Max(0.0, run.Source);
            }
        }

        /// <summary>
        /// Turns a run meeting another at a pit onward where the water arriving at the pit
        /// has head enough to climb over the other run's far rim; true when any run was
        /// turned. A ring with no still step always keeps at least one pit.
        /// </summary>
        private static bool Cross(FlowRouting.RiverState[] states)
        {
            bool any = false;
            for (int p = 0; p < states.Length; p++)
            {
                FlowRouting.RiverState state = states[p];
                if (state == null || state.Forced)
                {
                    continue;
                }
                bool[] flipped = new bool[state.N - 1];
                // Only a ring with no still step must keep a pit. Pits counts its pits, and on
                // any other river pits never limits turning.
                bool reachesEnd = state.Ring && System.Array.IndexOf(state.Step, (sbyte)0) < 0;
                int pits = reachesEnd ? 0 : int.MaxValue;
                // Example: runs 1, -1, 1, -1 on such a ring give two pits, so one pair may be
                // turned and the last one is kept.
                for (int r = 0; reachesEnd && r + 1 < state.Runs.Count; r++)
                {
                    if (state.Runs[r].Direction > 0 && state.Runs[r + 1].Direction < 0)
                    {
                        pits++;
                    }
                }
                for (int r = 0; r + 1 < state.Runs.Count; r++)
                {
                    FlowRouting.RunState pour = state.Runs[r];
                    FlowRouting.RunState rear = state.Runs[r + 1];
                    // A pair is a pour run flowing up to a pit and a rear run flowing back down to
                    // it, sharing the pit sample.
                    if (pour.Direction <= 0 || rear.Direction >= 0 || pour.To != rear.From)
                    {
                        continue;
                    }
                    int middle = pour.To;
                    // A piece already turned in this pass stays as it stands.
                    if (pits <= 1 || FlowRouting.AnyFlipped(flipped, pour.From, rear.To))
                    {
                        continue;
                    }
                    // A pass knot strictly between the outer rims marks the pair as meant to be
                    // crossed.
                    bool hasPass = FlowRouting.HasPassKnot(state, pour.From, rear.To);
                    // A run carrying nothing has no head to bring.
                    float preRise = pour.EndQ > 0f ? FlowRouting.VelocityHead(state, pour, middle) : -1f;
                    float rearRise = rear.EndQ > 0f ? FlowRouting.VelocityHead(state, rear, middle) : -1f;
                    // A run with a fall or a forced step decides its own direction.
                    bool preDown = preRise >= 0f && !SpansFall(state, rear.From, rear.To) && !SpansForced(state, rear.From, rear.To);
                    bool rearDown = rearRise >= 0f && !SpansFall(state, pour.From, pour.To) && !SpansForced(state, pour.From, pour.To);
                    IReadOnlyList<float> levels = state.Input.Levels;
                    // preCost is the head the pour run brings, at least MinCrossRise, minus how
                    // far the rear run's far rim rises above the pit; zero or more means the water
                    // clears it. Example: head 0.1 against a rim 0.12 above the pit gives 0.15 -
                    // 0.12 = 0.03, so it clears. rearCost mirrors this for the rear run.
                    float preCost = preDown ? System.Math.Max(FlowRouting.MinCrossRise, preRise) - (levels[rear.To] - levels[middle]) : -1f;
                    float rearCost = rearDown ? System.Math.Max(FlowRouting.MinCrossRise, rearRise) - (levels[pour.From] - levels[middle]) : -1f;
                    int turn = 0;
                    if (hasPass)
                    {
                        // A pass is meant to be crossed: only the heads are weighed.
                        if (preDown && (!rearDown || preRise >= rearRise))
                        {
                            turn = 1;
                        }
                        else if (rearDown)
                        {
                            turn = -1;
                        }
                    }
                    else
                    {
                        bool preClears = preDown && preCost >= 0f;
                        bool rearClears = rearDown && rearCost >= 0f;
                        // Of two runs that clear, the one with more to spare wins, and a tie goes
                        // to the pour run.
                        if (preClears && (!rearClears || preCost >= rearCost))
                        {
                            turn = 1;
                        }
                        else if (rearClears)
                        {
                            turn = -1;
                        }
                    }
                    if (turn == 0)
                    {
                        continue;
                    }
                    // A turn of 1 sets the rear run's steps to 1 so the pour carries on through
                    // the pit; -1 sets the pour run's steps to -1.
                    int turnFrom = turn > 0 ? rear.From : pour.From;
                    int turnTo = turn > 0 ? rear.To : pour.To;
                    for (int s = turnFrom; s < turnTo; s++)
                    {
                        state.Step[s] = (sbyte)turn;
                        flipped[s] = true;
                    }
                    // Both runs of the pair are marked, whichever one was turned, and the ring's
                    // pit count drops by one.
                    for (int s = pour.From; s < rear.To; s++)
                    {
                        flipped[s] = true;
                    }
                    pits--;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// True when any step from a up to b is forced by its knot or by the plan.
        /// </summary>
        private static bool SpansForced(FlowRouting.RiverState river, int a, int b)
        {
            for (int i = a; i < b; i++)
            {
                if (river.ForcedStep[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any step in the range was already marked in this pass.
        /// </summary>
        private static bool AnyFlipped(bool[] flipped, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (flipped[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a pass knot lies strictly between the two rims.
        /// </summary>
        private static bool HasPassKnot(FlowRouting.RiverState river, int leftRim, int rightRim)
        {
            // KnotSamples use the opened numbering, the same as the rim samples; a knot lying on
            // either rim does not count.
            for (int k = 0; k < river.KnotSamples.Length; k++)
            {
                int sample = river.KnotSamples[k];
                if (sample > leftRim && sample < rightRim && river.Document.Knots[k].PassFlow)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The velocity head of a run's flow as it arrives at a pit: from its normal depth
        /// over the slope of its approach, or from a fall just upstream of the pit.
        /// </summary>
        private static float VelocityHead(FlowRouting.RiverState river, FlowRouting.RunState run, int pit)
        {
            IReadOnlyList<Float3> samples = river.Input.Samples;
            IReadOnlyList<float> levels = river.Input.Levels;
            IReadOnlyList<float> halfWidths = river.Input.HalfWidths;
            // The approach is at least ApproachLength and at least two river widths; for example,
            // half-width 3 gives 12.
            float reach = System.Math.Max(FlowRouting.ApproachLength, 4f * halfWidths[pit]);
            // Walking upstream means stepping against the run's direction.
            int upstreamStep = -run.Direction;
            int sample = pit;
            float walked = 0f;
            float width = 2f * halfWidths[pit];
            int widthCount = 1;
            float fallDrop = 0f;
            while (sample != run.Upstream && walked < reach)
            {
                int next = sample + upstreamStep;
                int leg = System.Math.Min(sample, next);
                // leg is the step between sample and next, numbered by its lower sample.
                if (river.FallStep[leg])
                {
                    // On reaching a fall, the walk follows its consecutive fall steps to their top
                    // and takes the fall's height above the current sample; the approach ends
                    // there.
                    int at = sample;
                    while (at != run.Upstream && river.FallStep[System.Math.Min(at, at + upstreamStep)])
                    {
                        at += upstreamStep;
                    }
                    fallDrop = levels[at] - levels[sample];
                    break;
                }
                float dx = samples[next].X - samples[sample].X;
                float dz = samples[next].Z - samples[sample].Z;
                // Distance is measured in plan only, on X and Z.
                walked += (float)System.Math.Sqrt(dx * dx + dz * dz);
                sample = next;
                width += 2f * halfWidths[sample];
                widthCount++;
            }
            float head = 0f;
            // slope is the rise from the pit to where the walk stopped, per unit walked; under
            // half a unit walked it counts as flat.
            float slope = walked > 0.5f ? (levels[sample] - levels[pit]) / walked : 0f;
            float meanWidth = width / widthCount;
            LiquidFlow liquid = LiquidFlow.Of(river.Document.Liquid);
            if (meanWidth > 0f && slope > StepEpsilon)
            {
                // The head from flow takes unit discharge over the mean width and the depth
                // ShallowFlow.NormalDepth gives for it, the slope and the liquid's ManningN. Speed
                // is unit discharge over that depth, capped at MaxFlowSpeed, and the head is speed
                // squared over 19.62, twice gravity.
                float unitDischarge = run.EndQ / meanWidth;
                float normal = ShallowFlow.NormalDepth(unitDischarge, slope, liquid.ManningN);
                if (normal > 0f && !float.IsInfinity(normal))
                {
                    float speed = System.Math.Min(unitDischarge / normal, liquid.MaxFlowSpeed);
                    head = (speed * speed) / 19.62f;
                }
            }
            // A fall counts only when the walk reached it within one river width of the pit. Its
            // speed sqrt(19.62 * drop), capped, gives a head equal to the drop: 0.5 gives about
            // 3.13 and head 0.5 below the cap. The larger head is kept.
            if (fallDrop > 0f && walked <= 2f * halfWidths[pit])
            {
                float speed = System.Math.Min((float)System.Math.Sqrt((double)(19.62f * fallDrop)), liquid.MaxFlowSpeed);
                head = System.Math.Max(head, (speed * speed) / 19.62f);
            }
            return head;
        }

        /// <summary>
        /// Turns a routed state into the public route. For a ring, per-step arrays, knot samples,
        /// and pit and divide samples use the ring's own numbering, while rim samples and run
        /// bounds stay counted from the cut.
        /// </summary>
        private static FlowRouting.RiverRoute Output(FlowRouting.RiverState river, FlowRouting.LakeState[] lakes)
        {
            int steps = river.RingN;
            FlowRouting.RiverRoute route = new FlowRouting.RiverRoute();
            route.Plan = river.Input.Plan;
            route.PlanId = river.Document.PlanId;
            route.Ring = river.Ring;
            route.Cut = river.Cut;
            route.Forced = river.Forced;
            route.KnotSamples = river.Ring ? (river.RingKnotSamples != null ? river.RingKnotSamples : new int[0]) : river.KnotSamples;
            route.Orientation = new sbyte[steps];
            route.Discharge = new float[steps];
            route.Still = new bool[steps];
            // A ring has no free ends, so its end flows and end discharges are reported as Still
            // and zero.
            route.Start = river.Ring ? FlowRouting.EndFlow.Still : river.Start;
            route.End = river.Ring ? FlowRouting.EndFlow.Still : river.End;
            route.StartQ = river.Ring ? 0f : river.StartQ;
            route.EndQ = river.Ring ? 0f : river.EndQ;
            for (int i = 0; i < steps; i++)
            {
                // A ring's route index i maps to the cut-numbered step i - Cut, wrapping; for
                // example, RingN 8, Cut 3 and i = 1 read step 6. On an open line RingN equals the
                // sample count, so the last entry repeats the last step.
                int k = river.Ring ? (i - river.Cut + steps) % steps : System.Math.Min(i, steps - 2);
                sbyte step = river.Step[k];
                route.Orientation[i] = step;
                // A still step reports no discharge.
                route.Discharge[i] = step == 0 ? 0f : river.StepQ[k];
                // A step that runs but carries nothing is still.
                route.Still[i] = step != 0 && !(river.StepQ[k] > 0f);
            }
            route.Gathered = Gathered(river.Document, route.KnotSamples, steps, river.Ring);
            IReadOnlyList<float> levels = river.Input.Levels;
            // A run is Carried when, walking it downstream, the level rises more than NoiseRelief
            // above the lowest level passed so far, so its water was taken over a rise. Example:
            // levels 2.0, 1.0, 1.1 rise 0.1, so the run is carried.
            foreach (FlowRouting.RunState run in river.Runs)
            {
                bool carried = false;
                float seen = levels[run.Upstream];
                for (int i = run.Upstream; ; i += run.Direction)
                {
                    if (levels[i] - seen > FlowRouting.NoiseRelief) carried = true;
                    seen = System.Math.Min(seen, levels[i]);
                    if (i == run.Downstream) break;
                }
                FlowRouting.Run summary = new FlowRouting.Run();
                summary.From = run.From;
                summary.To = run.To;
                summary.Direction = run.Direction;
                summary.Carried = carried;
                summary.Discharge = run.EndQ;
                route.Runs.Add(summary);
            }
            for (int i = 0; i + 1 < river.Runs.Count; i++)
            {
                FlowRouting.RunState a = river.Runs[i];
                FlowRouting.RunState b = river.Runs[i + 1];
                // Runs separated by still steps do not share a sample and form neither a pit nor a
                // divide.
                if (a.To != b.From) continue;
                int pit = a.To;
                Float3 position = river.Input.Samples[pit];
                if (a.Direction > 0 && b.Direction < 0)
                {
                    FlowRouting.Pit drawn = new FlowRouting.Pit();
                    // For a ring, the pit sample is moved into ring numbering, while the rim
                    // samples keep the cut-relative numbering.
                    drawn.Sample = river.Ring ? (river.Cut + pit) % steps : pit;
                    drawn.Level = levels[pit];
                    drawn.Position = new Float3(position.X, levels[pit], position.Z);
                    drawn.LeftRimSample = a.From;
                    drawn.RightRimSample = b.To;
                    drawn.LeftQ = a.EndQ;
                    drawn.RightQ = b.EndQ;
                    drawn.LeftKind = FlowRouting.RimKindOf(river, lakes, a, a.From);
                    drawn.RightKind = FlowRouting.RimKindOf(river, lakes, b, b.To);
                    route.Pits.Add(drawn);
                    continue;
                }
                // Runs turning away from a shared sample mark a divide there.
                if (a.Direction < 0 && b.Direction > 0)
                {
                    FlowRouting.Divide crest = new FlowRouting.Divide();
                    crest.Sample = river.Ring ? (river.Cut + pit) % steps : pit;
                    crest.Level = levels[pit];
                    crest.Position = new Float3(position.X, levels[pit], position.Z);
                    route.Divides.Add(crest);
                }
            }
            if (river.Ring && river.Runs.Count > 0)
            {
                FlowRouting.RunState last = river.Runs[river.Runs.Count - 1];
                FlowRouting.RunState first = river.Runs[0];
                // The opened line's first and last samples are both the cut, so runs meeting at
                // the line's ends meet at the cut.
                bool wrapsPit = last.To == river.N - 1 && last.Direction > 0;
                bool wrapsDivide = first.From == 0 && first.Direction < 0;
                if (wrapsPit || wrapsDivide)
                {
                    // Water runs into the cut from one side or both: a pit there.
                    Float3 position = river.Input.Samples[0];
                    FlowRouting.Pit drawn = new FlowRouting.Pit();
                    drawn.Sample = river.Cut;
                    drawn.Level = levels[0];
                    drawn.Position = new Float3(position.X, levels[0], position.Z);
                    // A side with no run flowing in gets that end of the opened line as its rim
                    // and zero discharge.
                    drawn.LeftRimSample = wrapsPit ? last.From : river.N - 1;
                    drawn.RightRimSample = wrapsDivide ? first.To : 0;
                    drawn.LeftQ = wrapsPit ? last.EndQ : 0f;
                    drawn.RightQ = wrapsDivide ? first.EndQ : 0f;
                    drawn.LeftKind = FlowRouting.RimKind.Divide;
                    drawn.RightKind = FlowRouting.RimKind.Divide;
                    route.Pits.Add(drawn);
                }
                else if (river.Runs.Count > 1 && first.From == 0 && first.Direction > 0 && last.To == river.N - 1 && last.Direction < 0)
                {
                    // Runs that slope apart at the cut meet there: a real divide.
                    Float3 position = river.Input.Samples[0];
                    FlowRouting.Divide crest = new FlowRouting.Divide();
                    crest.Sample = river.Cut;
                    crest.Level = levels[0];
                    crest.Position = new Float3(position.X, levels[0], position.Z);
                    route.Divides.Add(crest);
                }
            }
            return route;
        }

        /// <summary>
        /// What a pit's rim is: a fall, a lake or river joined at an end, a free end, or an
        /// interior rim.
        /// </summary>
        private static FlowRouting.RimKind RimKindOf(FlowRouting.RiverState river, FlowRouting.LakeState[] lakes, FlowRouting.RunState run, int sample)
        {
            // A fall anywhere in the run outranks where its rim lies.
            if (FlowRouting.SpansFall(river, run.From, run.To))
            {
                return FlowRouting.RimKind.Fall;
            }
            if (!river.Ring && (sample == 0 || sample == river.N - 1))
            {
                int plan = sample == 0 ? river.Contribution.StartJoin : river.Contribution.EndJoin;
                if (plan >= 0 && lakes[plan] != null)
                {
                    return FlowRouting.RimKind.Lake;
                }
                // An open end joined to no plan is a free RiverEnd; one joined to a plan that is
                // not a lake is River.
                return plan < 0 ? FlowRouting.RimKind.RiverEnd : FlowRouting.RimKind.River;
            }
            // An interior rim is a Divide when the steps on both sides of it flow, and Ocean when
            // either is still; sample 0 checks only the step after it.
            return river.Step[System.Math.Min(sample, river.N - 2)] != 0
                && (sample <= 0 || river.Step[sample - 1] != 0) ? FlowRouting.RimKind.Divide : FlowRouting.RimKind.Ocean;
        }

        /// <summary>
        /// Width of the river near one end: twice the mean half-width over the samples
        /// within the approach length from that end.
        /// </summary>
        /// <summary>
        /// The water each knot gathered over its span to the next knot, spread evenly over that
        /// span's samples in the route's own numbering. An open line's last knot has no span and
        /// gathers nothing; a span whose knots share a sample puts its water on that sample. Knots
        /// that were not mapped to samples give no water at all.
        /// </summary>
        private static float[] Gathered(PlanDocument document, int[] knotSamples, int steps, bool ring)
        {
            float[] gathered = new float[steps];
            int knots = knotSamples.Length;
            // The knot map must cover every knot; an empty or mismatched map gives all zeros.
            if (knots != document.Knots.Count) return gathered;
            for (int k = 0; k < knots; k++)
            {
                // Each knot's water passes through PlanDocument.ClampGatheredWater first, and
                // water not above zero adds nothing.
                float water = PlanDocument.ClampGatheredWater(document.Knots[k].GatheredWater);
                if (!(water > 0f) || (!ring && k + 1 >= knots)) continue;
                int from = knotSamples[k];
                int to = knotSamples[(k + 1) % knots];
                // A ring's span may wrap past its sample 0.
                int count = ring ? ((to - from) % steps + steps) % steps : to - from;
                // count is zero when both knots share a sample, or negative on an open line whose
                // knot samples go backward; either way all the water lands on the span's first
                // sample.
                if (count <= 0)
                {
                    gathered[from] += water;
                    continue;
                }
                // Example: water 6 from sample 2 to sample 5 adds 2 to each of samples 2, 3 and 4.
                // On a ring of 8 steps, a span from 6 to 1 covers samples 6, 7 and 0.
                for (int i = 0; i < count; i++)
                {
                    gathered[(from + i) % steps] += water / count;
                }
            }
            return gathered;
        }

        /// <summary>
        /// Example: half-widths 1, 2, 3, 4 with samples 4 apart take the first three, at distances
        /// 0, 4 and 8, and stop at 12, giving 2 * 6 / 3 = 4. A line whose neighbour lies beyond
        /// ApproachLength, or a single-sample line, gives twice the end's half-width.
        /// </summary>
        private static float EndWidth(FlowRouting.RiverInput input, bool atStart)
        {
            int n = input.Samples.Count;
            int sample = atStart ? 0 : n - 1;
            int inward = atStart ? 1 : -1;
            float area = input.HalfWidths[sample];
            int widths = 1;
            float run = 0f;
            for (;;)
            {
                int next = sample + inward;
                if (next < 0 || next >= n)
                {
                    break;
                }
                float dx = input.Samples[next].X - input.Samples[sample].X;
                float dz = input.Samples[next].Z - input.Samples[sample].Z;
                run += (float)System.Math.Sqrt(dx * dx + dz * dz);
                if (run > FlowRouting.ApproachLength)
                {
                    break;
                }
                sample = next;
                area += input.HalfWidths[sample];
                widths++;
            }
            return 2f * area / widths;
        }

        /// <summary>
        /// Identifies one end of a river by plan index, at its start or its end; lakes list their
        /// inlets and outlets this way.
        /// </summary>
        public struct EndRef
        {
            public int River;
            public bool AtStart;

            public EndRef(int river, bool atStart)
            {
                River = river;
                AtStart = atStart;
            }
        }

        /// <summary>
        /// A low point where two runs flow into one sample. The rim samples are the far ends of
        /// those runs, LeftQ and RightQ the discharge each brings to the pit, and the kinds say
        /// what bounds each side.
        /// </summary>
        public sealed class Pit
        {
            public int Sample;
            public float Level;
            public Float3 Position;
            public int LeftRimSample;
            public int RightRimSample;
            public FlowRouting.RimKind LeftKind;
            public FlowRouting.RimKind RightKind;
            public float LeftQ;
            public float RightQ;

            /// <summary>
            /// Total discharge arriving from both sides.
            /// </summary>
            public float Inflow
            {
                get { return LeftQ + RightQ; }
            }
        }

        /// <summary>
        /// A sample that water leaves on both sides, with its level and position.
        /// </summary>
        public sealed class Divide
        {
            public int Sample;
            public float Level;
            public Float3 Position;
        }

        /// <summary>
        /// Public summary of one run: its sample bounds counted from the cut, its direction,
        /// whether it carried water over a rise, and its discharge at the downstream end.
        /// </summary>
        public sealed class Run
        {
            public int From;
            public int To;
            public sbyte Direction;
            public bool Carried;
            public float Discharge;
        }

        /// <summary>
        /// Routing result for one river plan. Per-step arrays have RingN entries, and they are null
        /// on a route made for too few samples.
        /// </summary>
        public sealed class RiverRoute
        {
            public int Plan;
            public Guid PlanId;
            public bool Ring;
            /// <summary>
            /// Ring sample at which the ring was opened; 0 on an open line.
            /// </summary>
            public int Cut;
            public bool Forced;
            /// <summary>
            /// Per step: 1 toward higher samples, -1 toward lower, 0 still.
            /// </summary>
            public sbyte[] Orientation;
            /// <summary>
            /// Discharge carried along each step, zero on still steps.
            /// </summary>
            public float[] Discharge;
            /// <summary>Water the plan's knots gathered, per sample; see Gathered.</summary>
            public float[] Gathered;
            public bool[] Still;
            public int[] KnotSamples;
            public FlowRouting.EndFlow Start;
            public FlowRouting.EndFlow End;
            /// <summary>
            /// Discharge at the start and end samples; zero on rings.
            /// </summary>
            public float StartQ;
            public float EndQ;
            public List<FlowRouting.Run> Runs = new List<FlowRouting.Run>();
            public List<FlowRouting.Pit> Pits = new List<FlowRouting.Pit>();
            public List<FlowRouting.Divide> Divides = new List<FlowRouting.Divide>();
        }

        /// <summary>
        /// Routing result for one lake plan. Inlets are river ends pouring into it and Outlets are
        /// ends drawing from it. Spring is non-zero only when the lake had to feed its outlets
        /// itself, and Build sums Inflow after routing.
        /// </summary>
        public sealed class LakeRoute
        {
            public int Plan;
            public Guid PlanId;
            public float Spring;
            public float Inflow;
            public List<FlowRouting.EndRef> Inlets = new List<FlowRouting.EndRef>();
            public List<FlowRouting.EndRef> Outlets = new List<FlowRouting.EndRef>();

            public bool HasOutlet
            {
                get { return Outlets.Count > 0; }
            }
        }

        /// <summary>
        /// Per-plan routes indexed by plan, with null slots for plans that produced no route. The
        /// index lookups return null out of range, and the Guid lookups return the first route with
        /// that PlanId, or null.
        /// </summary>
        public sealed class Result
        {
            internal FlowRouting.RiverRoute[] rivers;
            internal FlowRouting.LakeRoute[] lakes;

            public IReadOnlyList<FlowRouting.RiverRoute> Rivers
            {
                get { return rivers; }
            }

            public IReadOnlyList<FlowRouting.LakeRoute> Lakes
            {
                get { return lakes; }
            }

            public FlowRouting.RiverRoute RiverOf(int plan)
            {
                if (plan < 0 || plan >= rivers.Length)
                {
                    return null;
                }
                return rivers[plan];
            }

            public FlowRouting.LakeRoute LakeOf(int plan)
            {
                if (plan < 0 || plan >= lakes.Length)
                {
                    return null;
                }
                return lakes[plan];
            }

            public FlowRouting.RiverRoute RiverOf(Guid planId)
            {
                foreach (FlowRouting.RiverRoute route in rivers)
                {
                    if (route != null && route.PlanId == planId)
                    {
                        return route;
                    }
                }
                return null;
            }

            public FlowRouting.LakeRoute LakeOf(Guid planId)
            {
                foreach (FlowRouting.LakeRoute route in lakes)
                {
                    if (route != null && route.PlanId == planId)
                    {
                        return route;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Input for one river, per sample: position, half-width and water level, plus optional
        /// enabled flags, falls and each sample's knot segment. Samples, HalfWidths and Levels are
        /// read at the same indices.
        /// </summary>
        public sealed class RiverInput
        {
            public int Plan;
            public IReadOnlyList<Float3> Samples;
            public IReadOnlyList<float> HalfWidths;
            public IReadOnlyList<float> Levels;
            /// <summary>
            /// A null or short list counts the remaining samples as enabled.
            /// </summary>
            public IReadOnlyList<bool> Enabled;
            public IReadOnlyList<FlowField.Drop> Falls;
            /// <summary>
            /// Chain uses this only when there is one entry per sample; ForcedSteps reads whatever
            /// entries exist.
            /// </summary>
            public IReadOnlyList<int> SampleSegments;
        }

        /// <summary>
        /// Working state of one river during routing. For a ring, Input is the opened copy and N
        /// its sample count, one more than the ring's; the Ring fields keep the unrotated input,
        /// falls and forced steps so AtDivide can re-cut it.
        /// </summary>
        private sealed class RiverState
        {
            public FlowRouting.RiverInput Input;
            public PlanDocument Document;
            public SurfaceContribution Contribution;
            public int N;
            public bool Forced;
            public int[] KnotSamples;
            public bool Ring;
            public int RingN;
            public int Cut;
            public int[] RingKnotSamples;
            public FlowRouting.RiverInput RingInput;
            public sbyte[] RingFalls;
            public sbyte[] RingForced;
            /// <summary>
            /// These per-step arrays follow the opened line; Step, StepQ and RunOfStep change on
            /// every pass.
            /// </summary>
            public sbyte[] Step;
            public sbyte[] ForcedStep;
            public bool[] FallStep;
            public float[] StepQ;
            public int[] RunOfStep;
            public FlowRouting.EndFlow Start;
            public FlowRouting.EndFlow End;
            public float StartQ;
            public float EndQ;
            public List<FlowRouting.RunState> Runs = new List<FlowRouting.RunState>();
            /// <summary>
            /// Indices into Route's shared run list, or -1 when that end is still.
            /// </summary>
            public int StartRun = -1;
            public int EndRun = -1;
        }

        /// <summary>
        /// One run during routing. From and To are samples on its river with From below To,
        /// whatever the direction.
        /// </summary>
        private sealed class RunState
        {
            public int River;
            public int From;
            public int To;
            public sbyte Direction;
            public bool Done;
            public float EndQ;
            /// <summary>
            /// NaN means unknown: the run waits for a lake or trunk to set it, or for Route's last
            /// fallback to take it as zero.
            /// </summary>
            public double Source = double.NaN;
            /// <summary>
            /// Junctions on this run, handled as Evaluate passes each one's trunk sample.
            /// </summary>
            public List<FlowRouting.Junction> Events = new List<FlowRouting.Junction>();

            /// <summary>
            /// Runs never have direction 0, so Upstream is To for -1 and From for 1.
            /// </summary>
            public int Upstream
            {
                get { return Direction <= 0 ? To : From; }
            }

            public int Downstream
            {
                get { return Direction <= 0 ? From : To; }
            }
        }

        /// <summary>
        /// A branch end meeting a trunk river at TrunkSample, in the trunk's opened numbering.
        /// </summary>
        private sealed class Junction
        {
            public int Branch;
            public bool AtStart;
            public int Trunk;
            public int TrunkSample;
            public float BranchWidth;
        }

        /// <summary>
        /// Working state of one lake; every Route resets Done and Outflow.
        /// </summary>
        private sealed class LakeState
        {
            public FlowRouting.LakeRoute Route;
            public SurfaceContribution Contribution;
            public bool Done;
            public double Outflow;
        }

        /// <summary>
        /// How water crosses a river end: Entry when it enters the line there, Exit when it leaves,
        /// Still when the end touches no run.
        /// </summary>
        public enum EndFlow : byte
        {
            Still = 0,
            Entry = 1,
            Exit = 2,
        }

        /// <summary>
        /// What bounds one side of a pit; RimKindOf decides each kind.
        /// </summary>
        public enum RimKind : byte
        {
            Divide = 0,
            RiverEnd = 1,
            Lake = 2,
            River = 3,
            Ocean = 4,
            Fall = 5,
        }
    }
}
