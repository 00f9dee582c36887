using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Places rivers and lakes into a committed registry of plans, and removes them again.
    /// </summary>
    public static class Placement
    {
        /// <summary>
        /// Neighbouring knots closer than this across are refused.
        /// </summary>
        public const float MinKnotSpacing = 0.5f;

        /// <summary>A half-width below this is invalid.</summary>
        public const float MinHalfWidth = 0.5f;

        /// <summary>
        /// Rim samples are placed at most this far apart.
        /// </summary>
        public const float RimSampleSpacing = 1f;

        /// <summary>
        /// What <see cref="Split"/> charges: every piece, a turn at a cut (scaled by one minus the cosine of the
        /// bend), a cut beside a free fall, a piece that lies wholly at sea, a piece shorter than
        /// <see cref="TinyShare"/> of the mean piece length, and the squared deviation from that mean.
        /// </summary>
        private const float PieceCost = 10f;
        private const float TurnCost = 10f;
        private const float FallCutCost = 1000f;
        private const float SeaPieceCost = 1000f;
        private const float TinyPieceCost = 100f;
        private const float TinyShare = 0.25f;
        private const float BalanceCost = 4f;

        /// <summary>
        /// Adds the specs' plans to the registry, one spec after another.
        /// </summary>
        /// <param name="ground">Ground height at a plan position, or NaN where there is none. It gives a lake its
        /// level when none is set and a river its NaN knot heights (<see cref="ResolveRiver"/>). See
        /// <see cref="TryLakeLevel"/>.</param>
        public static PlacementResult PlaceAll(IReadOnlyList<PlanDocument> registry, IReadOnlyList<PlacementSpec> specs, Func<float, float, float> ground, float oceanLevel, float connectRadius, Func<Guid> newId = null)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            if (specs == null) throw new ArgumentNullException("specs");

            var state = registry;
            var verdicts = new List<PlacementVerdict>(specs.Count);
            foreach (PlacementSpec spec in specs)
            {
                PlacementVerdict verdict;
                try
                {
                    // PlaceOne replaces state only when the spec is placed, so a refused or
                    // throwing spec leaves the registry unchanged and the next spec runs against
                    // what the spec before it left.
                    verdict = PlaceOne(ref state, spec, ground, oceanLevel, connectRadius, newId);
                }
                catch (Exception exception)
                {
                    // A throw ends only this spec; the loop goes on with the next one.
                    verdict = new PlacementVerdict(PlacementStatus.Invalid, "placement failed: " + exception.Message, null);
                }
                verdicts.Add(verdict);
            }
            return new PlacementResult(state, verdicts);
        }

        private static PlacementVerdict PlaceOne(ref IReadOnlyList<PlanDocument> state, PlacementSpec spec, Func<float, float, float> ground, float oceanLevel, float connectRadius, Func<Guid> newId)
        {
            PlacementStatus validationStatus;
            string validation = Validate(spec, out validationStatus);
            if (validation != null) return new PlacementVerdict(validationStatus, validation, null);

            var drafts = new List<PlanDraft>();
            if (spec.Kind == PlanKind.Lake)
            {
                float level;
                if (spec.Level.HasValue)
                {
                    level = spec.Level.Value;
                }
                else if (ground == null || !TryLakeLevel(spec.Knots, ground, oceanLevel, out level))
                {
                    return new PlacementVerdict(PlacementStatus.Invalid, "no ground height along the lake's rim", null);
                }
                var knots = new List<Float3>(spec.Knots.Count);
                // Every lake knot takes the one level, so the heights given for a lake are never
                // used.
                foreach (Float3 knot in spec.Knots) knots.Add(new Float3(knot.X, level, knot.Z));
                PlanDraft draft = DraftOf(spec, knots, 0, knots.Count - 1);
                if (!Fits(draft)) return new PlacementVerdict(PlacementStatus.TooLarge, string.Format("the lake spans more than {0:0} m", PlanCanonicalizer.DefaultMaxSpanMeters), null);
                drafts.Add(draft);
            }
            else
            {
                string problem;
                List<Float3> knots = ResolveRiver(spec.Knots, state, ground, oceanLevel, out problem);
                if (knots == null) return new PlacementVerdict(PlacementStatus.Invalid, problem, null);
                int oversized;
                // A river without a half-width is split as if it were 4 m wide, the same default
                // DraftOf gives its pieces.
                List<int> indices = Split(knots, spec.KnotHalfWidths, spec.HalfWidth ?? 4.0f, spec.Liquid.GetValueOrDefault(), oceanLevel, out oversized);
                if (indices == null) return new PlacementVerdict(PlacementStatus.TooLarge, string.Format("segment {0} (knot {0} to {1}) alone spans more than ", oversized, oversized + 1) + string.Format("{0:0} m", PlanCanonicalizer.DefaultMaxSpanMeters), null);
                // Neighbouring pieces share their cut knot: indices 0, 5, 9 give pieces over knots
                // 0 to 5 and 5 to 9.
                for (int i = 0; i + 1 < indices.Count; i++) drafts.Add(DraftOf(spec, knots, indices[i], indices[i + 1]));
                // Each pair of neighbouring pieces is rebuilt as one draft across their shared
                // knot. This catches a crossing that spans the cut even though each piece passed
                // alone.
                for (int i = 0; i + 2 < indices.Count; i++)
                {
                    if (CrossesItself(DraftOf(spec, knots, indices[i], indices[i + 2]), oceanLevel))
                        return new PlacementVerdict(PlacementStatus.Invalid, string.Format("the river crosses or overlaps itself (pieces {0} and {1} of {2})", i + 1, i + 2, indices.Count - 1), null);
                }
            }

            var intents = new List<WaterIntent>(drafts.Count);
            foreach (PlanDraft draft in drafts)
                intents.Add(new WaterIntent { Kind = IntentKind.Propose, Draft = draft });

            // Later pieces read the plan position of the state the earlier ones left, exactly as successive
            // committed placements would.
            FoldResult fold = PlanCanonicalizer.Fold(state, intents, oceanLevel, connectRadius, _ => newId == null ? (Guid?)null : newId());

            var ids = new List<Guid>(drafts.Count);
            // The first piece the fold refuses fails the whole spec.
            for (int i = 0; i < fold.Verdicts.Count; i++)
            {
                CommitResult verdict = fold.Verdicts[i];
                if (!verdict.Accepted || verdict.Document == null)
                {
                    // The piece prefix is numbered from 1 and is shown only when the river was
                    // split.
                    string piece = drafts.Count > 1 ? string.Format("piece {0} of {1}: ", i + 1, drafts.Count) : string.Empty;
                    return new PlacementVerdict(StatusOf(verdict.Status), piece + verdict.Reason, null);
                }
                ids.Add(verdict.Document.PlanId);
            }
            // This is checked on the folded registry before it is kept, so a river whose pieces
            // link wrongly is refused as a whole.
            string falseJunction = FalseJunction(fold.Registry, ids);
            if (falseJunction != null) return new PlacementVerdict(PlacementStatus.Invalid, falseJunction, null);
            // The registry only advances here, after every piece was accepted and linked. Any
            // earlier return leaves the state as the previous spec left it, and the pieces the
            // fold accepted are dropped with it.
            state = fold.Registry;
            return new PlacementVerdict(PlacementStatus.Placed, string.Empty, ids);
        }

        // Whether the river built from this draft crosses itself or its swept ribbon overlaps itself.
        private static bool CrossesItself(PlanDraft draft, float oceanLevel)
        {
            var knots = new List<Float3>(draft.Knots.Count);
            foreach (PlanKnot knot in draft.Knots) knots.Add(knot.Pos);
            var fall = FallDetector.Derive(knots, draft.Kind);
            var shape = RiverShape.Build(knots, RiverShape.KnotTensions(draft.Knots), RiverShape.KnotHalfWidths(draft.Knots, draft.HalfWidth), false, fall, draft.HalfWidth);
            var levels = StackRules.CenterlineLevels(draft.Kind, draft.Knots, fall, shape.Samples, oceanLevel, draft.Liquid);
            return SplineValidation.HasSelfIntersection(shape.Samples, false, levels) || SplineValidation.SweptRibbonSelfOverlaps(shape.Samples, shape.InterpolatedHalfWidths, false, shape.SectionRights, levels);
        }

        public static PlacementStatus StatusOf(CommitStatus status)
        {
            switch (status)
            {
                case CommitStatus.Accepted: return PlacementStatus.Placed;
                case CommitStatus.RejectedOverlapWithoutConnection: return PlacementStatus.Overlaps;
                case CommitStatus.RejectedBounds: return PlacementStatus.TooLarge;
                default: return PlacementStatus.Invalid;
            }
        }

        // Two pieces of one river only touch where the knots between them link them; a connection between
        // pieces further apart is a river that comes back to itself.
        private static string FalseJunction(IReadOnlyList<PlanDocument> registry, List<Guid> ids)
        {
            // A single piece has no neighbour to link to.
            if (ids.Count < 2) return null;
            var linked = new bool[ids.Count];
            foreach (PlanDocument document in registry)
            {
                int from = ids.IndexOf(document.PlanId);
                if (from < 0) continue;
                foreach (PlanConnection connection in document.Connections)
                {
                    int to = ids.IndexOf(connection.OtherPlanId);
                    if (to < 0) continue;
                    if (Math.Abs(to - from) != 1)
                        return string.Format("the river comes back to itself: pieces {0} and {1} would join", Math.Min(from, to) + 1, Math.Max(from, to) + 1);
                    // linked[k] marks the link between pieces k - 1 and k, in either direction;
                    // entry 0 is never used.
                    linked[Math.Max(from, to)] = true;
                }
            }
            for (int i = 1; i < ids.Count; i++)
                if (!linked[i]) return string.Format("pieces {0} and {1} did not link at their shared knot", i, i + 1);
            return null;
        }

        /// <summary>The checks every placement runs before anything is committed. Null when the spec is valid.</summary>
        public static string Validate(PlacementSpec spec, out PlacementStatus status)
        {
            // Every refusal is Invalid except a lake with too many knots.
            status = PlacementStatus.Invalid;
            if (spec == null) return "the spec is null";
            bool lake = spec.Kind == PlanKind.Lake;
            if (!lake && spec.Kind != PlanKind.River) return "only rivers and lakes can be placed";

            int minimum = lake ? 3 : 2;
            if (spec.Knots.Count < minimum) return string.Format("needs at least {0} knots", minimum);
            // A lake with too many knots is too large rather than invalid.
            if (lake && spec.Knots.Count > PlanCanonicalizer.MaxKnots)
            {
                status = PlacementStatus.TooLarge;
                return string.Format("a lake has at most {0} knots", PlanCanonicalizer.MaxKnots);
            }
            // Each per-knot list is either empty or holds one entry per knot, and a lake must
            // leave them all empty.
            if (spec.KnotHalfWidths.Count > 0 && (lake || spec.KnotHalfWidths.Count != spec.Knots.Count)) return "knot half-widths must be one per river knot";
            if (spec.KnotWhitewater.Count > 0 && (lake || spec.KnotWhitewater.Count != spec.Knots.Count)) return "knot whitewater must be one per river knot";
            for (int i = 0; i < spec.KnotWhitewater.Count; i++)
                if (spec.KnotWhitewater[i] != null && (byte)spec.KnotWhitewater[i].Value > 3)
                    return string.Format("knot {0}'s whitewater is unknown", i);
            if (spec.KnotGatheredWater.Count > 0 && (lake || spec.KnotGatheredWater.Count != spec.Knots.Count)) return "knot gathered water must be one per river knot";
            for (int i = 0; i < spec.KnotGatheredWater.Count; i++)
            {
                float? value = spec.KnotGatheredWater[i];
                if (value.HasValue && (!IsFinite(value.Value) || value.Value < 0f)) return string.Format("knot {0}'s gathered water must be finite and at least 0", i);
            }
            if (spec.CarveKeepOuts.Count > CarveKeepOut.MaxCount) return string.Format("at most {0} carve keep-outs", CarveKeepOut.MaxCount);
            for (int i = 0; i < spec.CarveKeepOuts.Count; i++)
                if (!spec.CarveKeepOuts[i].IsValid) return string.Format("carve keep-out {0} needs a finite centre and a radius in (0, {1}]", i, CarveKeepOut.MaxRadius);
            if (spec.FlowScale != null && !IsFinite(spec.FlowScale.Value)) return "the flow scale is not finite";
            if (spec.ShoreDepth != null && !IsFinite(spec.ShoreDepth.Value)) return "the shore depth is not finite";

            for (int i = 0; i < spec.Knots.Count; i++)
            {
                Float3 knot = spec.Knots[i];
                // A lake's heights are not checked because its level replaces them. A river knot
                // may have a NaN height, which ResolveRiver fills, but not an infinite one.
                if (!IsFinite(knot.X) || !IsFinite(knot.Z) || (!lake && float.IsInfinity(knot.Y))) return string.Format("knot {0} position is not finite", i);
                // The negated comparison also refuses a NaN distance, which a non-finite next knot
                // gives before its own check runs. A lake also checks the closing pair from its
                // last knot back to the first.
                if ((i + 1 < spec.Knots.Count || lake) && !(DistanceXZ(knot, spec.Knots[(i + 1) % spec.Knots.Count]) >= MinKnotSpacing))
                    return string.Format("knots {0} and {1} are closer than {2:0.#} m across", i, (i + 1) % spec.Knots.Count, MinKnotSpacing);
            }

            string widthProblem = CheckWidth(spec.HalfWidth, "the half-width");
            if (widthProblem != null) return widthProblem;
            for (int i = 0; i < spec.KnotHalfWidths.Count; i++)
            {
                widthProblem = CheckWidth(spec.KnotHalfWidths[i], string.Format("knot {0}'s half-width", i));
                if (widthProblem != null) return widthProblem;
            }
            if (spec.Level.HasValue && !IsFinite(spec.Level.Value)) return "the level is not finite";
            if (spec.Liquid.HasValue && spec.Liquid.Value != Liquid.Water && spec.Liquid.Value != Liquid.Lava) return "unknown liquid";
            // 0-6 are the preset palettes in order; everything above is unknown.
            if (spec.Look.HasValue && (byte)spec.Look.Value > 6) return "unknown look";
            if (spec.FlowDirection.HasValue && (lake || (byte)spec.FlowDirection.Value > 2)) return lake ? "a lake has no flow direction" : "unknown flow direction";
            return null;
        }

        private static string CheckWidth(float? width, string what)
        {
            // A missing width passes and later takes the default of 4; NaN fails the finiteness
            // test.
            return width == null || (IsFinite(width.Value) && width.Value >= MinHalfWidth) ? null : string.Format("{0} must be finite and at least {1:0.#} m", what, MinHalfWidth);
        }

        /// <summary>Whether a draft stays within the host's volume budget.</summary>
        public static bool Fits(PlanDraft draft)
        {
            // The 512 m here matches the bound named in PlaceOne's TooLarge messages.
            return draft.Knots.Count <= PlanCanonicalizer.MaxKnots && PlanCanonicalizer.WithinBounds(draft, PlanCanonicalizer.DefaultMaxSpanMeters);
        }

        /// <summary>
        /// Fills NaN knot heights with the default level over the ground there, taking the chains of committed
        /// plans into account whose reach holds a NaN knot still to be resolved. Every other height is left
        /// exactly as given. Null, with the <paramref name="problem"/>, when a NaN knot has no ground height.
        /// </summary>
        public static List<Float3> ResolveRiver(IReadOnlyList<Float3> knots, IReadOnlyList<PlanDocument> registry, Func<float, float, float> ground, float oceanLevel, out string problem)
        {
            problem = null;
            var resolved = new List<Float3>(knots.Count);
            // Peer chains are built only when a NaN knot uses them.
            List<ConnectionFinder.Chain> finitePeers = null;
            for (int index = 0; index < knots.Count; index++)
            {
                Float3 knot = knots[index];
                if (!float.IsNaN(knot.Y))
                {
                    resolved.Add(knot);
                    continue;
                }
                float here = ground != null ? ground(knot.X, knot.Z) : float.NaN;
                if (!IsFinite(here))
                {
                    problem = string.Format("no ground height under knot {0}", index);
                    return null;
                }
                // The peer chains are gathered once, at the first NaN knot, from plans whose reach
                // holds that knot or a later one. They are reused for every later NaN knot, and
                // heights already resolved in this river do not count as peers.
                if (finitePeers == null)
                {
                    // The chains of committed plans whose reach holds this or a later NaN knot.
                    finitePeers = new List<ConnectionFinder.Chain>();
                    // Sorting by id keeps the chain order the same whatever order the registry
                    // lists its plans in.
                    foreach (PlanDocument document in SortedById(registry))
                        if (HoldsNaNKnot(ReachBox.Of(document), knots, index))
                        {
                            ConnectionFinder.Chain chain = PlanRegistry.ChainOf(document);
                            if (chain != null) finitePeers.Add(chain);
                        }
                }
                // Water counts as reaching the ground when it lies no more than 2.5 m below it.
                float level = LinkTargets.DefaultLevel(new Float2(knot.X, knot.Z), here, finitePeers, oceanLevel, water => water >= here - 2.5f);
                resolved.Add(new Float3(knot.X, level, knot.Z));
            }
            return resolved;
        }

        /// <summary>Whether the box contains a NaN-height knot at or after <paramref name="from"/>.</summary>
        private static bool HoldsNaNKnot(ReachBox box, IReadOnlyList<Float3> knots, int from)
        {
            for (int i = from; i < knots.Count; i++)
                if (float.IsNaN(knots[i].Y) && box.Contains(knots[i].X, knots[i].Z)) return true;
            return false;
        }

        /// <summary>
        /// The knot level of a lake that is filled to its rim: the lowest ground height
        /// <paramref name="ground"/> reports along the closed rim, sampled at most
        /// <see cref="RimSampleSpacing"/> apart, raised to sea level.
        /// <para>False when the rim has fewer than three points or a sample is not finite.</para>
        /// </summary>
        public static bool TryLakeLevel(IReadOnlyList<Float3> knots, Func<float, float, float> ground, float oceanLevel, out float level)
        {
            level = float.NaN;
            var polygon = new List<Float2>(knots.Count);
            foreach (Float3 knot in knots) polygon.Add(new Float2(knot.X, knot.Z));
            var rim = LakePolygon.Rim(polygon);
            if (rim.Count < 3) return false;

            // This starts above any finite height. The rim has at least three points, so at least
            // three samples replace it.
            level = float.PositiveInfinity;
            for (int index = 0; index < rim.Count; index++)
            {
                Float2 from = rim[index];
                Float2 to = rim[(index + 1) % rim.Count];
                // Samples start at each rim point and stop short of the next, which the next edge
                // samples. A 2.5 m edge takes 3 samples about 0.83 m apart, and a zero-length edge
                // still takes one.
                int steps = Math.Max(1, (int)Math.Ceiling(Float2.Distance(from, to) / RimSampleSpacing));
                for (int step = 0; step < steps; step++)
                {
                    float t = (float)step / steps;
                    float height = ground(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
                    if (!IsFinite(height)) return false;
                    if (height < level) level = height;
                }
            }
            level = level < oceanLevel ? oceanLevel : level; // The sea floor reads as sea, not as land above sea level.
            return true;
        }

        /// <summary>
        /// The level <see cref="TryLakeLevel"/> finds, or NaN where it finds none.
        /// </summary>
        public static float LakeLevel(IReadOnlyList<Float3> knots, Func<float, float, float> ground, float oceanLevel)
        {
            float level;
            return TryLakeLevel(knots, ground, oceanLevel, out level) ? level : float.NaN;
        }

        /// <summary>
        /// Where to cut a river so that every resulting piece fits the bounds budget: knot indices from the
        /// first to the last, each neighbouring pair one piece. The cuts keep the pieces near the mean length of
        /// the fewest pieces that fit, and avoid sharp turns and free falls at a cut, tiny pieces and pieces
        /// that lie wholly at sea. Null, with <paramref name="oversized"/> set to its first knot, when a single
        /// segment does not fit.
        /// </summary>
        public static List<int> Split(IReadOnlyList<Float3> knots, IReadOnlyList<float?> knotHalfWidths, float halfWidth, Liquid liquid, float oceanLevel, out int oversized)
        {
            oversized = -1;
            var n = knots.Count;
            var next = new int[n];
            for (int i = 0; i + 1 < n; i++)
            {
                if (!Fits(Piece(knots, knotHalfWidths, halfWidth, i, i + 1)))
                {
                    oversized = i;
                    return null;
                }
                // The farthest knot a piece starting at i can reach while it still fits.
                int low = i + 1, high = Math.Min(n - 1, i + PlanCanonicalizer.MaxKnots - 1);
                while (low < high)
                {
                    // Rounding the midpoint up makes low move whenever the span fits, so the loop
                    // ends; with low 5 and high 6, mid is 6.
                    int mid = low + (high - low + 1) / 2;
                    if (Fits(Piece(knots, knotHalfWidths, halfWidth, i, mid))) low = mid; else high = mid - 1;
                }
                next[i] = low;
            }
            // A river that fits whole is one piece and is never scored.
            if (next[0] == n - 1) return new List<int> { 0, n - 1 };

            // The fewest pieces that fit, taken greedily.
            int pieces = 0;
            // Taking the farthest reach each time gives the fewest pieces. The mean length below
            // spreads the river over that many pieces: 300 m in 3 pieces gives 100 m.
            for (int at = 0; at < n - 1; at = next[at]) pieces++;

            var arcLength = new float[n];
            var wet = new int[n + 1];
            for (int k = 0; k < n; k++)
            {
                if (k > 0) arcLength[k] = arcLength[k - 1] + DistanceXZ(knots[k - 1], knots[k]);
                // A prefix count of knots that do not snap to the ocean. wet[j + 1] - wet[i]
                // counts them over knots i to j, and zero means the piece lies wholly at sea.
                wet[k + 1] = wet[k] + (OceanMergePolicy.ShouldSnapToOcean(liquid, knots[k].Y, oceanLevel) ? 0 : 1);
            }
            float average = arcLength[n - 1] / pieces;

            var cost = new float[n];
            var previous = new int[n];
            for (int i = 1; i < n; i++)
            {
                cost[i] = float.PositiveInfinity;
                previous[i] = -1;
            }
            for (int i = 0; i + 1 < n; i++)
            {
                if (float.IsPositiveInfinity(cost[i])) continue;
                // The cost of the cut at i is paid by every piece that starts there; knot 0 is the
                // river's start and costs nothing.
                var through = cost[i] + (i > 0 ? CutCost(knots, i) : 0f);
                // A piece ends no farther than next[i], so every piece the search can pick fits
                // the bounds budget.
                for (int j = i + 1; j <= next[i]; j++)
                {
                    float length = arcLength[j] - arcLength[i];
                    float balance = length / average - 1f;
                    // With a 100 m mean, a 150 m piece adds 4 * 0.5 * 0.5 = 1 to the 10 every
                    // piece costs, and a 20 m piece also pays 100 for being under 25 m.
                    float pieceCost = through + PieceCost + BalanceCost * balance * balance
                        + (length < TinyShare * average ? TinyPieceCost : 0f)
                        + (wet[j + 1] - wet[i] == 0 ? SeaPieceCost : 0f);
                    // The strict comparison keeps the earliest start on ties.
                    if (pieceCost < cost[j]) { cost[j] = pieceCost; previous[j] = i; }
                }
            }

            var cuts = new List<int>();
            // This walks the cheapest predecessors back from the last knot, so the list comes out
            // last to first and is reversed.
            for (int i = n - 1; i > 0; i = previous[i]) cuts.Add(i);
            cuts.Add(0);
            cuts.Reverse();
            return cuts;
        }

        // The cost of cutting at a knot: the turn the river makes there, and a free fall on either side.
        private static float CutCost(IReadOnlyList<Float3> knots, int index)
        {
            Float3 before = knots[index - 1];
            Float3 at = knots[index];
            Float3 after = knots[index + 1];
            float inX = at.X - before.X;
            float inZ = at.Z - before.Z;
            float outX = after.X - at.X;
            float outZ = after.Z - at.Z;
            float inLength = (float)Math.Sqrt(inX * inX + inZ * inZ);
            float outLength = (float)Math.Sqrt(outX * outX + outZ * outZ);
            // A zero-length neighbour segment counts as straight. A straight run costs 0, a right
            // angle 10 and a full reversal 20.
            float cosine = inLength > 0f && outLength > 0f ? (inX * outX + inZ * outZ) / (inLength * outLength) : 1f;
            float cutCost = TurnCost * (1f - cosine);
            if (FallDetector.IsFreeFall(FallDetector.ChordRun(before, at), at.Y - before.Y) || FallDetector.IsFreeFall(FallDetector.ChordRun(at, after), after.Y - at.Y))
                cutCost += FallCutCost;
            return cutCost;
        }

        // A bare river draft over the knots from..to, for the bounds check.
        private static PlanDraft Piece(IReadOnlyList<Float3> knots, IReadOnlyList<float?> widths, float halfWidth, int from, int to)
        {
            var draft = new PlanDraft { Kind = PlanKind.River, HalfWidth = halfWidth };
            for (int i = from; i <= to; i++)
                draft.Knots.Add(new PlanKnot(knots[i], widths.Count > 0 ? widths[i] : null));
            return draft;
        }

        /// <summary>The draft a spec makes over the knots from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static PlanDraft DraftOf(PlacementSpec spec, IReadOnlyList<Float3> knots, int from, int to)
        {
            var draft = new PlanDraft
            {
                Kind = spec.Kind,
                HalfWidth = spec.HalfWidth ?? 4f,
                Name = spec.Name ?? string.Empty,
                Fish = spec.Fish ?? PlanDocument.DefaultFish(spec.Kind),
                FlowScale = spec.FlowScale ?? 1f,
            };
            if (spec.Look.HasValue) draft.Look = WaterLook.FromPreset(spec.Look.Value);
            if (spec.Liquid.HasValue) draft.Liquid = spec.Liquid.Value;
            if (spec.ShoreEnabled.HasValue) draft.ShoreEnabled = spec.ShoreEnabled.Value;
            if (spec.PaintGround.HasValue) draft.PaintGround = spec.PaintGround.Value;
            if (spec.HideGrass.HasValue) draft.HideGrass = spec.HideGrass.Value;
            if (spec.FlowDirection.HasValue) draft.FlowDirection = spec.FlowDirection.Value;
            // Only lakes use the shore depth; a river spec's depth is ignored.
            if (spec.ShoreDepth.HasValue && spec.Kind == PlanKind.Lake)
                draft.Shore = draft.Shore.WithDepth(spec.ShoreDepth.Value).Clamped();
            // Each piece of a split river gets every keep-out, and the same name and look.
            CarveKeepOut.Canonical(spec.CarveKeepOuts, draft.CarveKeepOuts);
            for (int i = from; i <= to; i++)
            {
                // An empty list gives every knot the default. In a non-empty list, a null entry
                // takes the enum's default value.
                Whitewater whitewater = spec.KnotWhitewater.Count > 0 ? spec.KnotWhitewater[i].GetValueOrDefault() : Whitewater.Auto;
                float gatheredWater = spec.KnotGatheredWater.Count > 0 ? spec.KnotGatheredWater[i].GetValueOrDefault() : 0f;
                float? knotHalfWidth = spec.KnotHalfWidths.Count > 0 ? spec.KnotHalfWidths[i] : null;
                draft.Knots.Add(new PlanKnot(knots[i], knotHalfWidth, null, false, default(SegmentFlow), false, whitewater, gatheredWater));
            }
            return draft;
        }

        /// <summary>
        /// Removes the plans with these ids and resolves the plans that remain. Ids with no matching plan are
        /// ignored; when none match, the registry comes back as it was.
        /// </summary>
        public static PlacementRemoval RemoveAll(IReadOnlyList<PlanDocument> registry, IEnumerable<Guid> planIds, float oceanLevel)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            if (planIds == null) throw new ArgumentNullException("planIds");

            // Duplicate ids count once.
            var requested = new HashSet<Guid>(planIds);
            var removedSet = new HashSet<Guid>();
            var removed = new List<Guid>();
            var kept = new List<PlanDocument>(registry.Count);
            // Sorting by id makes the kept plans' order independent of the registry's order.
            foreach (PlanDocument document in SortedById(registry))
            {
                if (requested.Contains(document.PlanId))
                {
                    removed.Add(document.PlanId);
                    removedSet.Add(document.PlanId);
                }
                else
                {
                    kept.Add(document.Clone());
                }
            }
            // With nothing removed, the given registry comes back as the same list and is not
            // resolved again.
            if (removed.Count == 0) return new PlacementRemoval(registry, removed);
            foreach (PlanDocument document in kept)
                document.Connections.RemoveAll(connection => removedSet.Contains(connection.OtherPlanId));
            return new PlacementRemoval(PlanCanonicalizer.ResolveAll(kept, oceanLevel), removed);
        }

        /// <summary>The box around a plan's knots, levels and water; all zero for a plan without knots.</summary>
        public static void Bounds(PlanDocument document, out Float3 min, out Float3 max)
        {
            float minX = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxZ = float.NegativeInfinity;
            float minY = float.PositiveInfinity;
            float maxY = float.NegativeInfinity;
            foreach (PlanKnot knot in document.Knots)
            {
                minX = Math.Min(minX, knot.Pos.X);
                maxX = Math.Max(maxX, knot.Pos.X);
                minZ = Math.Min(minZ, knot.Pos.Z);
                maxZ = Math.Max(maxZ, knot.Pos.Z);
                minY = Math.Min(minY, knot.Pos.Y);
                maxY = Math.Max(maxY, knot.Pos.Y);
            }
            foreach (float level in document.Levels)
            {
                minY = Math.Min(minY, level);
                maxY = Math.Max(maxY, level);
            }
            // A lake with fewer than three knots, or a river with fewer than two, is bounded by
            // its knots and levels alone.
            if (document.Kind == PlanKind.Lake && document.Knots.Count >= 3)
            {
                foreach (Float2 point in LakePolygon.Rim(document.Knots))
                {
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    minZ = Math.Min(minZ, point.Y);
                    maxZ = Math.Max(maxZ, point.Y);
                }
            }
            else if (document.Kind != PlanKind.Lake && document.Knots.Count >= 2)
            {
                float waterMinX, waterMinZ, waterMaxX, waterMaxZ;
                PlanCanonicalizer.WaterBound(document, out waterMinX, out waterMinZ, out waterMaxX, out waterMaxZ);
                minX = Math.Min(minX, waterMinX);
                minZ = Math.Min(minZ, waterMinZ);
                maxX = Math.Max(maxX, waterMaxX);
                maxZ = Math.Max(maxZ, waterMaxZ);
            }
            if (document.Knots.Count == 0)
            {
                // A plan without knots would otherwise report infinite bounds.
                minX = minY = minZ = maxX = maxY = maxZ = 0f;
            }
            min = new Float3(minX, minY, minZ);
            max = new Float3(maxX, maxY, maxZ);
        }

        private static List<PlanDocument> SortedById(IReadOnlyList<PlanDocument> documents)
        {
            var sorted = new List<PlanDocument>(documents);
            sorted.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
            return sorted;
        }

        private static float DistanceXZ(Float3 from, Float3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// One stretch of a <see cref="PlacementRun"/>: the specs from <see cref="From"/> up to <see cref="To"/>,
    /// the registry they left and their verdicts in order.
    /// </summary>
    public sealed class PlacementAttempt
    {
        public PlacementAttempt(int from, int to, IReadOnlyList<PlanDocument> registry, IReadOnlyList<PlacementVerdict> verdicts)
        {
            From = from;
            To = to;
            Registry = registry;
            Verdicts = verdicts;
        }

        public int From { get; }
        public int To { get; }
        public IReadOnlyList<PlanDocument> Registry { get; }
        public IReadOnlyList<PlacementVerdict> Verdicts { get; }

        /// <summary>Whether any spec of the stretch was placed.</summary>
        public bool Changed
        {
            get
            {
                foreach (PlacementVerdict verdict in Verdicts)
                    if (verdict.Placed) return true;
                return false;
            }
        }
    }

    /// <summary>
    /// Places a list of specs in stretches: each <see cref="Place"/> goes on from the next unsettled spec, and
    /// <see cref="Settle"/> accepts a stretch's verdicts.
    /// </summary>
    public sealed class PlacementRun
    {
        private readonly IReadOnlyList<PlacementSpec> specs;
        private readonly Func<float, float, float> ground;
        private readonly float oceanLevel;
        private readonly float connectRadius;
        private readonly Func<int, int, Guid> newId;
        private readonly List<PlacementVerdict> settled = new List<PlacementVerdict>();

        /// <param name="newId">The id for a spec's piece, by spec index and piece number.</param>
        public PlacementRun(IReadOnlyList<PlacementSpec> specs, Func<float, float, float> ground, float oceanLevel, float connectRadius, Func<int, int, Guid> newId = null)
        {
            this.specs = specs ?? throw new ArgumentNullException("specs");
            this.ground = ground;
            this.oceanLevel = oceanLevel;
            this.connectRadius = connectRadius;
            this.newId = newId;
        }

        public int Count { get { return specs.Count; } }
        public int Next { get { return settled.Count; } }
        public bool Done { get { return settled.Count == specs.Count; } }
        public IReadOnlyList<PlacementVerdict> Verdicts { get { return settled; } }

        /// <summary>
        /// Places the unsettled specs in order against the registry, until <paramref name="stop"/> says so for a
        /// spec after the first one.
        /// </summary>
        public PlacementAttempt Place(IReadOnlyList<PlanDocument> registry, Func<int, bool> stop = null)
        {
            if (registry == null) throw new ArgumentNullException("registry");

            // Place does not settle anything, so calling it again before Settle repeats the same
            // specs.
            int from = settled.Count;
            var state = registry;
            var verdicts = new List<PlacementVerdict>();
            int index = from;
            for (; index < specs.Count; index++)
            {
                // The stop test is skipped for the first unsettled spec, so every call with specs
                // left places at least one.
                if (index > from && stop != null && stop(index)) break;
                int spec = index;
                int piece = 0;
                // spec and piece are fresh for every spec. Its pieces get ids (spec, 0), (spec, 1)
                // and so on, in the order the fold asks for them.
                Func<Guid> pieceId = newId != null ? new Func<Guid>(() => newId(spec, piece++)) : null;
                PlacementResult result = Placement.PlaceAll(state, new[] { specs[index] }, ground, oceanLevel, connectRadius, pieceId);
                verdicts.Add(result.Verdicts[0]);
                state = result.Registry;
            }
            // To is one past the last spec tried. Once Done, From and To are both Count and no
            // verdicts come back.
            return new PlacementAttempt(from, index, state, verdicts);
        }

        /// <summary>Accepts the verdicts of a stretch that starts at the next spec.</summary>
        public void Settle(PlacementAttempt attempt)
        {
            if (attempt == null) throw new ArgumentNullException("attempt");
            // A stretch that does not start at the next spec, such as one already settled, is
            // refused.
            if (attempt.From != settled.Count || attempt.To < attempt.From || attempt.To > specs.Count)
                throw new ArgumentException("the stretch does not start at the next spec", "attempt");
            settled.AddRange(attempt.Verdicts);
        }
    }
}
