/*
 * Validates and canonicalises authored water plans (rivers, ring rivers and lakes) and decides
 * each proposal, edit or deletion against a registry of plan documents, returning either a
 * rejection with a status and reason or the complete next registry. Process dispatches on the
 * intent kind. Proposals and geometric edits share one pipeline: ValidateDraft, then Canonical
 * (which lifts knots onto lake surfaces), then WithinBounds, then CheckGeometry against nearby
 * plans, then DeriveConnections. A registry rebuild then re-derives every plan's levels through
 * ResolveAll. Accepted results are built from new lists of cloned documents. Fold chains Process
 * over a run of intents, feeding each accepted registry, sorted by id, to the next intent.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Turns a water edit into the plan registry's next value, or into the reason it is refused,
    /// and folds a run of edits into the registry after each one.
    /// </summary>
    public static class PlanCanonicalizer
    {
        /// <summary>The largest footprint of an authored plan.</summary>
        public const float DefaultMaxSpanMeters = 512f;

        /// <summary>The most knots an authored plan may carry.</summary>
        public const int MaxKnots = 1024;

        /// <summary>Longest polyline allowed, in multiples of the footprint limit.</summary>
        public const float MaxLengthPerSpan = 8f;

        /// <summary>
        /// The shortest an authored plan's knots may reach across, in metres. Knot spacing is what gives the spline
        /// its resolution, so a plan drawn from knots piled on one point could never carry terrain data worth keeping.
        /// </summary>
        public const float MinChainLength = 0.5f;

        /// <summary>The start of the reason given when a river's water runs under a lake's surface.</summary>
        public const string UnderLakeReason = "river water runs under ";

        /// <summary>
        /// Processes one edit against the registry it names, and returns the verdict. A bad edit is an ordinary
        /// outcome with a reason; only a broken program (a <c>null</c> intent) escapes.
        /// </summary>
        public static CommitResult Process(CanonicalizationContext context)
        {
            // Both guards throw rather than reject; Fold catches such throws and turns them into
            // RejectedMalformed verdicts, so a batch still gets one verdict per intent.
            if (context == null) throw new ArgumentNullException("context");
            WaterIntent intent = context.Intent ?? throw new ArgumentException("intent is required", "context");

            // Any kind value outside the three handled ones, such as an out-of-range enum cast, is
            // rejected as unsupported rather than thrown.
            switch (intent.Kind)
            {
                case IntentKind.Propose:
                    return ProcessPropose(context);
                case IntentKind.Edit:
                    return ProcessEdit(context);
                case IntentKind.Delete:
                    return ProcessDelete(context);
                default:
                    return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedUnsupported, "unknown intent kind");
            }
        }

        /// <summary>
        /// Folds a run of intents into the starting registry: every intent is processed against the registry the
        /// previous accepted change produced, and every verdict comes back in order, accepted or not.
        /// <paramref name="registry"/>'s sorted copy is the first entry of the states, followed by one entry per
        /// intent, each the registry after that intent was decided.
        /// </summary>
        /// <remarks>
        /// <paramref name="proposeId"/> is offered to every intent as the id of a new plan; only proposals use it.
        /// Each step is <see cref="Process(CanonicalizationContext)"/> with the same inputs as the single edit path.
        /// </remarks>
        public static FoldResult Fold(
            IReadOnlyList<PlanDocument> registry,
            IReadOnlyList<WaterIntent> intents,
            float oceanLevel,
            float connectRadius,
            Guid? proposeId)
        {
            // Wraps the single id in a per-index function. Because every intent sees the same id,
            // a second proposal in one run that passes its checks finds that id already in the
            // registry and is rejected with "plan id already exists". A null id lets each proposal
            // draw a fresh Guid.
            return Fold(registry, intents, oceanLevel, connectRadius, _ => proposeId);
        }

        /// <summary>
        /// As <see cref="Fold(IReadOnlyList{PlanDocument}, IReadOnlyList{WaterIntent}, float, float, Guid?)"/> with
        /// the id drawn for each intent by its index, instead of repeating one.
        /// </summary>
        public static FoldResult Fold(
            IReadOnlyList<PlanDocument> registry,
            IReadOnlyList<WaterIntent> intents,
            float oceanLevel,
            float connectRadius,
            Func<int, Guid?> proposeIdAt)
        {
            // The argument checks throw before anything is folded, so a bad call yields no partial
            // result.
            if (proposeIdAt == null) throw new ArgumentNullException("proposeIdAt");
            if (registry == null) throw new ArgumentNullException("registry");
            if (intents == null) throw new ArgumentNullException("intents");

            // The starting state is a sorted copy, so States[0] never aliases the caller's list
            // and every state is ordered by PlanId, whatever order Process produced.
            FoldResult result = new FoldResult();
            IReadOnlyList<PlanDocument> current = SortedById(registry);
            result.States.Add(current);

            for (int n = 0; n < intents.Count; n++)
            {
                // A null entry is not skipped: Process throws ArgumentException for it, and the
                // catch below converts that into a rejection carrying Guid.Empty as its request
                // id.
                WaterIntent intent = intents[n];
                CommitResult verdict;
                try
                {
                    // proposeIdAt is called inside the try, so an id source that throws also
                    // becomes a malformed verdict for that index instead of aborting the fold.
                    verdict = Process(new CanonicalizationContext
                    {
                        Registry = current,
                        Intent = intent,
                        OceanLevel = oceanLevel,
                        ConnectRadius = connectRadius,
                        ProposeId = proposeIdAt(n)
                    });
                }
                catch (Exception)
                {
                    // Broken input, but a verdict is still owed for it so the caller's list lines up one-to-one
                    // with its intents.
                    verdict = CommitResult.Reject(intent != null ? intent.RequestId : Guid.Empty,
                        CommitStatus.RejectedMalformed, "intent failed canonicalization");
                }

                result.Verdicts.Add(verdict);

                // Only an accepted change advances the registry; a rejection leaves current as it
                // was. Example: a proposal of A is accepted at revision 1, an edit expecting 1
                // moves A to revision 2, and a further edit still expecting 1 is rejected as
                // stale.
                if (verdict.Accepted && verdict.Changed && verdict.NextRegistry != null)
                {
                    current = SortedById(verdict.NextRegistry);
                }

                // A state is appended for every intent, rejected ones included, so States.Count is
                // always intents.Count + 1 and States[n + 1] is the registry after intent n.
                result.States.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Copies before sorting so the caller's list keeps its order; Guid.CompareTo gives a fixed
        /// total order, so runs with the same ids produce states in the same order.
        /// </summary>
        private static List<PlanDocument> SortedById(IReadOnlyList<PlanDocument> documents)
        {
            List<PlanDocument> sorted = new List<PlanDocument>(documents);
            sorted.Sort((a, b) => a.PlanId.CompareTo(b.PlanId));
            return sorted;
        }

        /// <summary>
        /// Order matters. The cheap structural check runs first, then canonicalisation against the
        /// full registry, since a proposal replaces nothing. The span limit follows, then the
        /// geometry checks that may reject. The id check runs last, so an id clash is reported only
        /// for a plan that is otherwise acceptable.
        /// </summary>
        private static CommitResult ProcessPropose(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;
            string invalid = ValidateDraft(intent.Draft);
            if (invalid != null)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, invalid);

            // Canonical must run before WithinBounds and CheckGeometry: lifting knots into lakes
            // changes their heights, which feeds the height span and every level used by the later
            // checks.
            PlanDraft draft = Canonical(intent.Draft, context.Registry);
            if (!WithinBounds(draft, context.MaxSpanMeters))
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedBounds,
                    string.Format("plan spans more than {0:0} m", context.MaxSpanMeters));

            CommitResult geometry = CheckGeometry(context, draft, context.Registry, out DraftGeometry committed);
            if (geometry != null) return geometry;

            // Connections are sought only among committed.Near, the neighbours CheckGeometry
            // gathered around the draft, not among the whole registry.
            Dictionary<Guid, PlanConnection> joined = DeriveConnections(committed, committed.Near, context.ConnectRadius);

            // Without a supplied id a fresh Guid is drawn, so repeated proposals of the same draft
            // produce distinct plans.
            Guid planId = context.ProposeId ?? Guid.NewGuid();
            if (Exists(context.Registry, planId))
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, "plan id already exists");

            // New plans start at revision 1, which is the value a later edit or delete must give
            // as ExpectedRevision.
            PlanDocument added = Authored(draft, planId, 1);
            // Only the new plan records these links; partners get no reverse entry here, and
            // Linked treats a record on either side as a link.
            foreach (Guid otherId in joined.Keys)
                added.Connections.Add(joined[otherId]);
            // Sorting by partner id makes the connection list independent of dictionary
            // enumeration order.
            added.Connections.Sort((a, b) => a.OtherPlanId.CompareTo(b.OtherPlanId));

            // BuildNextRegistry resolves levels for every plan in the next registry, not only the
            // new one.
            List<PlanDocument> next = BuildNextRegistry(context.Registry, added, context.OceanLevel);
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                Document = FindById(next, added.PlanId),
                NextRegistry = next
            };
        }

        /// <summary>
        /// Edits follow the proposal pipeline with two additions: an optimistic revision check
        /// against the stored plan, and a shortcut for changes that leave the authored geometry
        /// untouched.
        /// </summary>
        private static CommitResult ProcessEdit(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;

            string invalid = ValidateDraft(intent.Draft);
            if (invalid != null)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, invalid);

            PlanDocument target = FindById(context.Registry, intent.TargetPlanId);
            if (target == null)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotFound, "no such plan");
            // Example: the stored plan is at revision 3 and the intent expects 2, so the edit is
            // refused with "plan is at revision 3, edit expected 2" and no draft checks beyond
            // ValidateDraft are made.
            if (target.Revision != intent.ExpectedRevision)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedStaleRevision,
                    string.Format("plan is at revision {0}, edit expected {1}", target.Revision, intent.ExpectedRevision));

            // Every check runs against the registry as it will stand with the old copy gone, not as it stands now:
            // a plan must not be rejected for overlapping the copy it is replacing.
            List<PlanDocument> others = new List<PlanDocument>(context.Registry.Count);
            foreach (PlanDocument document in context.Registry)
                if (!document.PlanId.Equals(target.PlanId)) others.Add(document);

            // Canonicalisation comes before the geometry comparison, so the comparison sees
            // canonical knots on both sides: a draft whose knots are lifted to the stored heights
            // still counts as unchanged geometry.
            PlanDraft draft = Canonical(intent.Draft, others);

            // The same kind, liquid, width and knot geometry with only a different name, shore, flow, fish, recuts
            // or look is an appearance change: it keeps the id and the connections and bumps the revision.
            if (SameAuthoredGeometry(target, draft))
                return AppearanceEdit(intent, target, draft, context.Registry);

            // The bounds and geometry checks come after the appearance shortcut, so an
            // appearance-only edit is accepted without being measured against the span limit or
            // its neighbours.
            if (!WithinBounds(draft, context.MaxSpanMeters))
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedBounds,
                    string.Format("plan spans more than {0:0} m", context.MaxSpanMeters));

            CommitResult geometry = CheckGeometry(context, draft, others, out DraftGeometry committed);
            if (geometry != null) return geometry;

            Dictionary<Guid, PlanConnection> joined = DeriveConnections(committed, committed.Near, context.ConnectRadius);

            // The id is kept and the revision bumped by one; connections are recomputed from the
            // new geometry rather than carried over from the target.
            PlanDocument replacement = Authored(draft, target.PlanId, target.Revision + 1);
            replacement.Connections.AddRange(joined.Values);
            replacement.Connections.Sort((a, b) => a.OtherPlanId.CompareTo(b.OtherPlanId));

            // Every other plan is cloned before its connection list is edited below.
            List<PlanDocument> next = new List<PlanDocument>(context.Registry.Count);
            foreach (PlanDocument document in context.Registry)
                next.Add(document.PlanId.Equals(target.PlanId) ? replacement : document.Clone());
            // Links from other plans to the edited plan are dropped, since they were found against
            // its old geometry. The replacement's fresh links point only to other ids, because the
            // target was excluded from the neighbours, so this loop leaves them in place.
            foreach (PlanDocument document in next)
                document.Connections.RemoveAll(c => c.OtherPlanId.Equals(target.PlanId));

            // Levels are re-resolved for the whole registry, not only for the replacement.
            List<PlanDocument> resolved = ResolveAll(next, context.OceanLevel);
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                Document = FindById(resolved, replacement.PlanId),
                NextRegistry = resolved
            };
        }

        /// <summary>
        /// Skips the bounds, geometry, connection and level work. Every plan is cloned; the target
        /// keeps its connections and falls, and only its revision, appearance fields and knots
        /// change. ResolveAll is not run, so the target's Levels are those of its clone.
        /// </summary>
        private static CommitResult AppearanceEdit(
            WaterIntent intent, PlanDocument target, PlanDraft draft, IReadOnlyList<PlanDocument> registry)
        {
            List<PlanDocument> next = new List<PlanDocument>(registry.Count);
            foreach (PlanDocument document in registry)
            {
                PlanDocument clone = document.Clone();
                if (document.PlanId.Equals(target.PlanId))
                {
                    clone.Revision = target.Revision + 1;
                    ApplyAppearance(clone, draft);
                    // The geometry is the same, but the canonical knots carry the draft's current per-knot flags.
                    clone.Knots.Clear();
                    clone.Knots.AddRange(draft.Knots);
                }
                next.Add(clone);
            }
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                Document = FindById(next, target.PlanId),
                NextRegistry = next
            };
        }

        /// <summary>
        /// Builds a fresh document from a canonical draft, and the caller adds the connections.
        /// Kind, width and liquid are copied as given, so the draft must already have been through
        /// Canonical, which is where Liquid is canonicalised.
        /// </summary>
        private static PlanDocument Authored(PlanDraft draft, Guid planId, int revision)
        {
            PlanDocument document = new PlanDocument
            {
                PlanId = planId,
                Revision = revision,
                Kind = draft.Kind,
                HalfWidth = draft.HalfWidth,
                Liquid = draft.Liquid
            };
            ApplyAppearance(document, draft);
            document.Knots.AddRange(draft.Knots);
            document.Falls.AddRange(draft.Falls);
            return document;
        }

        /// <summary>
        /// Shared by new plans and appearance edits, so both paths store the same sanitised name
        /// and clamped look. Flow scale and shore are copied unchanged here because Canonical has
        /// already clamped them, which is why callers pass the canonical draft.
        /// </summary>
        private static void ApplyAppearance(PlanDocument document, PlanDraft draft)
        {
            document.Name = PlanDocument.SanitizeName(draft.Name);
            document.Look = draft.Look.Clamped();
            document.FlowScale = draft.FlowScale;
            document.FlowDirection = draft.FlowDirection;
            document.ShoreEnabled = draft.ShoreEnabled;
            document.Shore = draft.Shore;
            document.HideGrass = draft.HideGrass;
            document.PaintGround = draft.PaintGround;
            document.Fish = draft.Fish;
            // Recuts are canonicalised into the document's own list.
            CarveKeepOut.Canonical(draft.CarveKeepOuts, document.CarveKeepOuts);
        }

        private static bool SameAuthoredGeometry(PlanDocument document, PlanDraft draft)
        {
            // HalfWidth is compared with float.Equals, so any difference, however small, counts as
            // a geometry change and sends the edit through the full checks. Knots are compared
            // pairwise in order, so a reordered knot list counts as changed.
            if (document.Kind != draft.Kind || document.Liquid != draft.Liquid ||
                !document.HalfWidth.Equals(draft.HalfWidth) || document.Knots.Count != draft.Knots.Count)
                return false;

            for (int i = 0; i < document.Knots.Count; i++)
                if (!document.Knots[i].SameGeometry(draft.Knots[i])) return false;

            return true;
        }

        /// <summary>
        /// Deletion needs no draft, so ValidateDraft and Canonical are not run; only existence and
        /// the revision gate it.
        /// </summary>
        private static CommitResult ProcessDelete(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;

            PlanDocument target = FindById(context.Registry, intent.TargetPlanId);
            if (target == null)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotFound, "no such plan");
            if (target.Revision != intent.ExpectedRevision)
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedStaleRevision,
                    string.Format("plan is at revision {0}, delete expected {1}", target.Revision, intent.ExpectedRevision));

            // No geometry check: removing a plan only takes water away.
            List<PlanDocument> next = new List<PlanDocument>(context.Registry.Count - 1);
            // The target was found, so the registry holds at least one plan and the capacity above
            // is never negative. All survivors are cloned.
            foreach (PlanDocument document in context.Registry)
                if (!document.PlanId.Equals(target.PlanId)) next.Add(document.Clone());
            // Dangling links to the deleted plan are removed from every survivor.
            foreach (PlanDocument document in next)
                document.Connections.RemoveAll(c => c.OtherPlanId.Equals(target.PlanId));

            // Document is left unset, since no plan remains to report.
            List<PlanDocument> resolved = ResolveAll(next, context.OceanLevel);
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                NextRegistry = resolved
            };
        }

        // --------------------------------------------------------------------------------------------------
        // Validation and canonicalisation
        // --------------------------------------------------------------------------------------------------

        /// <summary>Returns the reason a draft has no canonical meaning, or <c>null</c> if it is well formed.</summary>
        private static string ValidateDraft(PlanDraft draft)
        {
            // Checks run from cheapest to costliest and stop at the first failure, so exactly one
            // reason is reported.
            if (draft == null) return "draft is missing";
            if (draft.Kind != PlanKind.River && draft.Kind != PlanKind.Lake && draft.Kind != PlanKind.RingRiver)
                return "unknown plan kind";

            // Lakes and ring rivers are closed loops and need three knots; an open river needs
            // two. Too few and too many knots give the same range message, for example "needs
            // between 3 and 1024 knots" for a two-knot lake.
            bool closed = draft.Kind != PlanKind.River;
            int requiredKnots = closed ? 3 : 2;
            if (draft.Knots.Count < requiredKnots)
                return string.Format("needs between {0} and {1} knots", requiredKnots, MaxKnots);

            if (draft.Knots.Count > MaxKnots)
                return string.Format("needs between {0} and {1} knots", requiredKnots, MaxKnots);

            // Finiteness is checked before ChainLength, so the length sum only ever sees finite
            // coordinates.
            if (!IsFinitePositive(draft.HalfWidth))
                return "half-width must be finite and positive";

            for (int k = 0; k < draft.Knots.Count; k++)
            {
                PlanKnot knot = draft.Knots[k];
                if (!IsFinite(knot.Pos.X) || !IsFinite(knot.Pos.Y) || !IsFinite(knot.Pos.Z))
                    return string.Format("knot {0} position is not finite", k);
                // A per-knot width is optional; when present it must meet the same rule as
                // HalfWidth.
                if (knot.Width.HasValue && !IsFinitePositive(knot.Width.Value))
                    return string.Format("knot {0} width must be finite and positive", k);
            }

            // Only horizontal X and Z distances count, with the closing segment included for
            // loops. Example: river knots at (0, 0, 0) and (0.3, 5, 0) span 0.3 m and fail the 0.5
            // m minimum despite the 5 m drop. The test is written negated so that a NaN length
            // also fails.
            if (!(ChainLength(draft.Knots, closed) >= MinChainLength))
                return string.Format("the knots span less than {0:0.#} m across", MinChainLength);

            return null;
        }

        /// <summary>Canonicalises a draft's numbers and lifts its knots into the lakes they stand in. Horizontal positions are kept as authored.</summary>
        private static PlanDraft Canonical(PlanDraft draft, IReadOnlyList<PlanDocument> others)
        {
            // Builds a new PlanDraft, so the intent's draft is not changed. Flow scale, flow
            // direction, shore and liquid go through their canonicalisers here. Name and Look are
            // copied raw and are sanitised and clamped later, in ApplyAppearance.
            PlanDraft canonical = new PlanDraft
            {
                Kind = draft.Kind,
                HalfWidth = draft.HalfWidth,
                Name = draft.Name,
                Look = draft.Look,
                FlowScale = PlanDocument.ClampFlowScale(draft.FlowScale),
                FlowDirection = PlanDocument.CanonicalFlowDirection(draft.Kind, draft.FlowDirection),
                ShoreEnabled = draft.ShoreEnabled,
                Shore = draft.Shore.Clamped(),
                HideGrass = draft.HideGrass,
                PaintGround = draft.PaintGround,
                Liquid = Liquids.Canonical(draft.Liquid),
                Fish = draft.Fish
            };
            CarveKeepOut.Canonical(draft.CarveKeepOuts, canonical.CarveKeepOuts);
            // Pass flow survives only for kinds that carry it; for other kinds the loop below
            // clears every knot's PassFlow flag.
            bool passFlow = PlanDocument.CarriesPassFlow(draft.Kind);
            // Computed from the authored knots before any knot is changed, so every lake knot is
            // measured against the same level.
            float authoredLevel = PlanDocument.LakeKnotLevel(draft.Knots);
            // Only lakes of the draft's canonical liquid can lift a knot, taken from the plans
            // passed in: the whole registry for a proposal, and every plan but the target for an
            // edit.
            LakesOf lakes = new LakesOf(others, canonical.Liquid);

            for (int k = 0; k < draft.Knots.Count; k++)
            {
                PlanKnot knot = draft.Knots[k];
                // A lake's knots are canonicalised against the lake's own knot level; any other knot is raised to
                // the surface of a lake it stands in.
                float height = draft.Kind == PlanKind.Lake
                    ? PlanDocument.CanonicalKnotHeight(draft.Kind, knot.Pos.Y, authoredLevel)
                    : IntoLakes(knot.Pos, lakes);
                // Each With* call replaces one field of the knot: height first, then pass flow,
                // then the segment, underground, whitewater and gathered-water flags, each
                // canonicalised from the kind, the knot's index and the knot count.
                canonical.Knots.Add(knot.WithHeight(height).WithPassFlow(passFlow && knot.PassFlow)
                    .WithSegmentFlow(PlanDocument.CanonicalSegmentFlow(
                        draft.Kind, k, draft.Knots.Count, knot.SegmentFlow))
                    .WithUnderground(PlanDocument.CanonicalUnderground(
                        draft.Kind, k, draft.Knots.Count, knot.Underground))
                    .WithWhitewater(PlanDocument.CanonicalWhitewater(
                        draft.Kind, canonical.Liquid, k, draft.Knots.Count, knot.Whitewater))
                    .WithGatheredWater(PlanDocument.CanonicalGatheredWater(
                        draft.Kind, canonical.Liquid, k, draft.Knots.Count, knot.GatheredWater)));
            }

            // Falls are derived once, here, from where the knots ended up.
            List<Float3> knotPoints = new List<Float3>(draft.Knots.Count);
            // For lakes the authored positions feed FallDetector; every other kind uses the
            // canonical, possibly lifted, positions.
            for (int k = 0; k < draft.Knots.Count; k++)
                knotPoints.Add(draft.Kind == PlanKind.Lake ? draft.Knots[k].Pos : canonical.Knots[k].Pos);
            canonical.Falls.AddRange(FallDetector.Derive(knotPoints, draft.Kind));
            return canonical;
        }

        /// <summary>
        /// Where a knot at this place belongs: the lowest surface above it among the connecting lakes it stands in,
        /// or its own height when there is none.
        /// </summary>
        private static float IntoLakes(Float3 knot, LakesOf lakes)
        {
            // The height starts at the knot's own Y. A surface replaces it only if it is strictly
            // above the knot and, once a surface has been taken, strictly below the one taken.
            // Example: a knot at Y 10 inside connecting lakes at 12 and 11 ends at 11 in either
            // order, and a lake at exactly 10 never takes it.
            float height = knot.Y;
            Float2 at = new Float2(knot.X, knot.Z);
            for (int i = 0; i < lakes.Count; i++)
            {
                float surface = lakes.Level(i);
                // Only a surface above the knot can take it.
                if (surface <= knot.Y) continue;
                // Once placed, only a lower surface can take the knot.
                if (height > knot.Y && surface >= height) continue;
                // The cheap level tests run before the containment test, which may build and cache
                // a rim polygon.
                if (!StackRules.Connects(knot.Y, surface)) continue;
                if (!lakes.Contains(i, at)) continue;
                height = surface;
            }
            return height;
        }

        /// <summary>True when the draft's footprint, height range and polyline length stay within the span limit.</summary>
        internal static bool WithinBounds(PlanDraft draft, float maxSpan)
        {
            // The bounds start inverted at plus and minus infinity so the first knot sets them; on
            // the propose and edit paths ValidateDraft has already guaranteed at least two knots.
            float minX = float.PositiveInfinity, minZ = float.PositiveInfinity, minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity, maxY = float.NegativeInfinity;
            // The channel is as wide as its widest knot, so the footprint limit has to allow for that too.
            float reach = RiverShape.DrawnHalfWidth(draft.HalfWidth);
            foreach (PlanKnot knot in draft.Knots)
            {
                minX = System.Math.Min(minX, knot.Pos.X);
                minY = System.Math.Min(minY, knot.Pos.Y);
                minZ = System.Math.Min(minZ, knot.Pos.Z);
                maxX = System.Math.Max(maxX, knot.Pos.X);
                maxY = System.Math.Max(maxY, knot.Pos.Y);
                maxZ = System.Math.Max(maxZ, knot.Pos.Z);
                if (knot.Width.HasValue) reach = System.Math.Max(reach, knot.Width.Value);
            }
            // The horizontal spans are padded by the reach on both sides; the vertical span is
            // not. Example with the default 512 m limit: knots from X 0 to 500 with a reach of 8 m
            // give 516 m and fail, though the knots alone span 500 m.
            float spanX = maxX - minX + 2f * reach;
            float spanY = maxY - minY;
            float spanZ = maxZ - minZ + 2f * reach;
            // Passing the footprint test is not enough: the horizontal polyline length must also
            // stay within MaxLengthPerSpan times the limit, which refuses a chain that doubles
            // back many times inside a small box.
            return spanX <= maxSpan && spanY <= maxSpan && spanZ <= maxSpan
                && WithinLength(PointsOf(draft.Knots), draft.Kind != PlanKind.River, maxSpan);
        }

        /// <summary>True when the polyline is no longer than <see cref="MaxLengthPerSpan"/> times <paramref name="maxSpan"/>.</summary>
        public static bool WithinLength(IReadOnlyList<Float3> knots, bool closed, float maxSpan)
        {
            // With the default limit this is 8 × 512 = 4096 m of horizontal polyline. The loop
            // returns as soon as the running total passes the limit. A closed chain adds the
            // segment from the last knot back to the first through the modulo.
            float limit = MaxLengthPerSpan * maxSpan;
            float total = 0f;
            int segments = closed ? knots.Count : knots.Count - 1;
            for (int k = 0; k < segments; k++)
            {
                Float3 a = knots[k];
                Float3 b = knots[(k + 1) % knots.Count];
                float dx = b.X - a.X;
                float dz = b.Z - a.Z;
                total += (float)System.Math.Sqrt(dx * dx + dz * dz);
                if (total > limit) return false;
            }
            return true;
        }

        private static float ChainLength(IReadOnlyList<PlanKnot> knots, bool closed)
        {
            // The same horizontal sum as WithinLength, but with no limit; an open chain of one
            // knot has no segments and yields 0.
            float total = 0f;
            int segments = closed ? knots.Count : knots.Count - 1;
            for (int k = 0; k < segments; k++)
            {
                Float3 a = knots[k].Pos;
                Float3 b = knots[(k + 1) % knots.Count].Pos;
                float dx = b.X - a.X;
                float dz = b.Z - a.Z;
                total += (float)System.Math.Sqrt(dx * dx + dz * dz);
            }
            return total;
        }

        private static bool IsFinite(float value)
        {
            // Both tests are needed: NaN compares false with everything and would otherwise slip
            // through later range checks.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinitePositive(float value)
        {
            // Zero is rejected along with negatives, NaN and infinities.
            return IsFinite(value) && value > 0f;
        }

        // --------------------------------------------------------------------------------------------------
        // Geometry checks for the draft
        // --------------------------------------------------------------------------------------------------

        private static List<PlanDocument> NearOf(CanonicalizationContext context, PlanDraft draft,
            IReadOnlyList<PlanDocument> others)
        {
            // The padding passed to ReachBox.Near is the larger of the overlap and connect radii
            // plus 1 m, so one neighbour list serves both the overlap checks and the connection
            // search.
            return ReachBox.Near(others, ReachBox.Of(draft.Kind, draft.Knots, draft.HalfWidth),
                System.Math.Max(context.OverlapRadius, context.ConnectRadius) + 1f);
        }

        private static CommitResult CheckGeometry(CanonicalizationContext context, PlanDraft draft,
            IReadOnlyList<PlanDocument> others, out DraftGeometry geometry)
        {
            // Returns null when the draft may be committed, otherwise the rejection. The geometry
            // out value is filled as the checks proceed, and Near is set only once the draft
            // passes its own self-intersection checks; the callers read Near and the chain sides
            // afterwards for DeriveConnections.
            Guid rejectedId = context.Intent.RequestId;
            float ocean = context.OceanLevel;
            bool closed = draft.Kind != PlanKind.River;
            List<Float3> knotPoints = new List<Float3>(draft.Knots.Count);
            foreach (PlanKnot knot in draft.Knots) knotPoints.Add(knot.Pos);
            // The knot levels are computed once and reused by the chain side, the overlap
            // classification and the connection search.
            float[] knotLevels = StackRules.KnotLevels(draft.Kind, draft.Knots, draft.Falls, ocean, draft.Liquid);
            geometry = new DraftGeometry
            {
                Kind = draft.Kind,
                KnotPoints = knotPoints,
                KnotLevels = knotLevels,
                Closed = closed,
                Side = BuildChainSide(draft.Kind, knotPoints, knotLevels),
                Liquid = Liquids.Canonical(draft.Liquid),
                Others = new Sides()
            };

            if (draft.Kind == PlanKind.Lake)
            {
                // The lake rim is flattened to Y = 0 for the self-intersection test, so the test
                // is purely horizontal; the footprint uses the first knot level, or the ocean
                // level when no levels came back.
                List<Float2> rim = LakeRim(knotPoints);
                List<Float3> rimPoints = new List<Float3>(rim.Count);
                foreach (Float2 point in rim) rimPoints.Add(new Float3(point.X, 0f, point.Y));
                if (SplineValidation.HasSelfIntersection(rimPoints, true))
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedSelfIntersection, "spline self-intersects");
                geometry.Water = SplineValidation.WaterFootprint.Lake(rim, knotLevels.Length != 0 ? knotLevels[0] : ocean);
            }
            else
            {
                // Rivers are tested on the built spline samples rather than on the knots: first
                // the sampled centreline, then the ribbon swept by its half-widths, and both tests
                // receive the sample levels as well as the positions.
                RiverShape shape = RiverShape.Build(knotPoints, RiverShape.KnotTensions(draft.Knots),
                    RiverShape.KnotHalfWidths(draft.Knots, draft.HalfWidth), closed, draft.Falls, draft.HalfWidth);
                float[] shapeLevels = StackRules.CenterlineLevels(draft.Kind, draft.Knots, draft.Falls,
                    shape.Samples, ocean, draft.Liquid);
                if (SplineValidation.HasSelfIntersection(shape.Samples, closed, shapeLevels))
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedSelfIntersection, "spline self-intersects");
                if (SplineValidation.SweptRibbonSelfOverlaps(shape.Samples, shape.InterpolatedHalfWidths, closed,
                        shape.SectionRights, shapeLevels))
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedSelfIntersection,
                        "river surface overlaps itself");
                // Shape, levels and knots are kept only for rivers and ring rivers;
                // UnderLinkedLake reads them when the draft is the river of a river-lake pair.
                geometry.Water = SplineValidation.WaterFootprint.River(shape.Samples, shape.HalfWidths, shapeLevels);
                geometry.Shape = shape;
                geometry.ShapeLevels = shapeLevels;
                geometry.Knots = draft.Knots;
                geometry.Side.Chain.Water = ConnectionFinder.RiverWater.Of(ContactDocument(context, draft), shape);
            }

            // contacts is built lazily, at most once per call, and only once a neighbour of a
            // different liquid is reached; WaterFor caches each neighbour's footprint by id in
            // waters.
            geometry.Near = NearOf(context, draft, others);
            List<LiquidContact> contacts = null;
            Guid contactId = Guid.Empty;
            // The draft water's whole bounds come first, followed by its pieces; they let the test
            // below skip neighbours cheaply.
            List<BoxXZ> boxes = BoxXZ.Of(geometry.Water);
            Dictionary<Guid, SplineValidation.WaterFootprint> waters = new Dictionary<Guid, SplineValidation.WaterFootprint>();

            foreach (PlanDocument other in geometry.Near)
            {
                ChainSide side = geometry.Others.Of(other);
                SplineValidation.Overlap overlap = SplineValidation.ClassifyOverlap(knotPoints, closed, knotLevels,
                    side.Chain.Points, side.Chain.Closed, side.Chain.Levels, context.OverlapRadius);
                // A neighbour is skipped outright when the knot chains show no overlap and either
                // its bounds miss the draft's water boxes or the footprints show no unstacked
                // overlap. The box test short-circuits the costlier footprint test.
                if (overlap == SplineValidation.Overlap.None &&
                    !(BoxXZ.AnyMeet(boxes, BoxXZ.Bound(other, side.Polygon)) &&
                      SplineValidation.WaterOverlapsUnstacked(geometry.Water, WaterFor(other))))
                    continue;

                bool sameLiquid = Liquids.Canonical(other.Liquid) == geometry.Liquid;
                // A same-liquid neighbour that connects from either side may overlap; the only
                // remaining reason to refuse it is river water running under a lake it is linked
                // to.
                if (sameLiquid && (DraftKnotConnects(geometry, side, context.ConnectRadius) ||
                                   OtherKnotConnects(geometry.Side, other, side.KnotLevels, context.ConnectRadius)))
                {
                    string under = UnderLinkedLake(geometry, other, ocean);
                    if (under == null) continue;
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedOverlapWithoutConnection, under);
                }

                // A different liquid puts a prefix such as "lava never joins water: " in front of
                // whichever reason follows.
                string prefix = sameLiquid ? string.Empty : LiquidClash(geometry.Liquid, other.Liquid);
                if (!sameLiquid)
                {
                    if (contacts == null)
                    {
                        // The draft joins the contact search as a resolved document, added to a
                        // copy of the neighbour list, so geometry.Near is not changed.
                        PlanDocument contact = ContactDocument(context, draft);
                        contacts = LiquidContacts.Find(new List<PlanDocument>(geometry.Near) { contact }, ocean);
                        contactId = contact.PlanId;
                    }
                    // Where the two liquids meet, the footprint test is rerun with a filter that
                    // is true for a sample pair when either centre lies in a stretch of one of
                    // these meetings, and the plan is refused only if that test still reports an
                    // overlap. With no meeting, the neighbour goes on to the ordinary checks
                    // below.
                    List<LiquidContact> meeting = LiquidContacts.Between(contacts, contactId, other.PlanId);
                    if (meeting.Count > 0)
                    {
                        if (!SplineValidation.WaterOverlapsUnstacked(geometry.Water, WaterFor(other),
                                (a, b) => meeting.Exists(c => c.InStretch(new Float2(a.Centre.X, a.Centre.Z)) || c.InStretch(new Float2(b.Centre.X, b.Centre.Z)))))
                            continue;
                        return CommitResult.Reject(rejectedId, CommitStatus.RejectedOverlapWithoutConnection,
                            prefix + "overlaps plan " + other.PlanId.ToString("N") + " away from where it ends in it");
                    }
                }

                // Only a same-liquid pair can get a shared-body filter; otherwise, or when
                // SharedBodyWater finds no common body, it is null and the footprint tests below
                // run unfiltered.
                Func<SplineValidation.WaterSample, SplineValidation.WaterSample, bool> shared = sameLiquid
                    ? SharedBodyWater(geometry, other, geometry.Near, context.ConnectRadius, WaterFor)
                    : null;
                // A Near overlap of the knot chains is refused unless a shared-body filter exists
                // and, with it, the footprints no longer overlap.
                if (overlap == SplineValidation.Overlap.Near)
                {
                    if (shared != null && !SplineValidation.WaterOverlapsUnstacked(geometry.Water, WaterFor(other), shared))
                        continue;
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedOverlapWithoutConnection,
                        prefix + "overlaps plan " + other.PlanId.ToString("N") + " without connecting");
                }

                // For any other classification the footprint test decides, and the message speaks
                // of a passing distance only when the chains were classified as stacked.
                if (SplineValidation.WaterOverlapsUnstacked(geometry.Water, WaterFor(other), shared))
                    return CommitResult.Reject(rejectedId, CommitStatus.RejectedOverlapWithoutConnection,
                        prefix + (overlap == SplineValidation.Overlap.Stacked
                            ? string.Format("passes within {0:0.0} m of plan ", 2.5f) + other.PlanId.ToString("N") + "'s water"
                            : "overlaps plan " + other.PlanId.ToString("N") + "'s water without connecting"));
            }

            return null;

            // A local function capturing waters and ocean, so each neighbour's footprint is built
            // at most once per call even when several checks ask for it.
            SplineValidation.WaterFootprint WaterFor(PlanDocument document)
            {
                if (!waters.TryGetValue(document.PlanId, out SplineValidation.WaterFootprint water))
                {
                    water = WaterOf(document, ocean);
                    waters.Add(document.PlanId, water);
                }
                return water;
            }
        }

        /// <summary>
        /// For two rivers, a test that says whether a pair of water samples touches a body the draft connects to
        /// and <paramref name="other"/> is linked with; <c>null</c> when there is no such body or either is a lake.
        /// </summary>
        private static Func<SplineValidation.WaterSample, SplineValidation.WaterSample, bool> SharedBodyWater(
            DraftGeometry geometry, PlanDocument other, IReadOnlyList<PlanDocument> others, float connectRadius,
            Func<PlanDocument, SplineValidation.WaterFootprint> waterOf)
        {
            // Lakes are excluded on both sides, so a lake pair or a lake-river pair never gets
            // this filter.
            if (geometry.Kind == PlanKind.Lake || other.Kind == PlanKind.Lake) return null;

            List<SplineValidation.WaterFootprint> bodies = null;
            foreach (PlanDocument document in others)
            {
                // A candidate body must be a plan other than other, linked to other in either
                // direction, of the draft's liquid, and reached by one of the draft's knots.
                if (ReferenceEquals(document, other) || !Linked(other, document) ||
                    Liquids.Canonical(document.Liquid) != geometry.Liquid)
                    continue;
                ChainSide side = geometry.Others.Of(document);
                if (!DraftKnotConnects(geometry, side, connectRadius)) continue;
                if (bodies == null) bodies = new List<SplineValidation.WaterFootprint>();
                // A lake body is its rim polygon at its primary level; a river body is its sampled
                // footprint.
                bodies.Add(document.Kind == PlanKind.Lake
                    ? SplineValidation.WaterFootprint.Lake(side.Polygon, document.PrimaryLevel)
                    : waterOf(document));
            }

            if (bodies == null) return null;

            // The returned test is true for a sample pair when either sample's disc reaches a
            // shared body at a level both samples connect with; for a river body each of its
            // samples is tried in turn.
            return (a, b) =>
            {
                foreach (SplineValidation.WaterFootprint body in bodies)
                {
                    if (body.Polygon != null)
                    {
                        if (StackRules.Connects(a.Level, body.PolygonLevel) &&
                            StackRules.Connects(b.Level, body.PolygonLevel) &&
                            (SplineValidation.DiscReaches(a.Centre, a.HalfWidth, body.Polygon) ||
                             SplineValidation.DiscReaches(b.Centre, b.HalfWidth, body.Polygon)))
                            return true;
                        continue;
                    }
                    for (int i = 0; i < body.Samples.Count; i++)
                    {
                        float level = body.Levels[i];
                        if (!StackRules.Connects(a.Level, level) || !StackRules.Connects(b.Level, level)) continue;
                        if (DiscsMeet(a, body.Samples[i], body.HalfWidths[i]) ||
                            DiscsMeet(b, body.Samples[i], body.HalfWidths[i]))
                            return true;
                    }
                }
                return false;
            };
        }

        private static bool DiscsMeet(SplineValidation.WaterSample sample, Float3 centre, float halfWidth)
        {
            // Compares the squared horizontal distance with the squared sum of the radii, so no
            // square root is taken. The test is strict: half-widths 2 and 3 with centres 5 apart
            // give 25 < 25, which is false, so touching discs do not meet.
            float reach = sample.HalfWidth + halfWidth;
            float dx = sample.Centre.X - centre.X;
            float dz = sample.Centre.Z - centre.Z;
            return dx * dx + dz * dz < reach * reach;
        }

        /// <summary>The draft as a resolved document, under the id it will have, for contact and water lookups.</summary>
        private static PlanDocument ContactDocument(CanonicalizationContext context, PlanDraft draft)
        {
            // An edit keeps the target's id so that contacts line up with the stored plan; a
            // proposal uses ProposeId or the preview id. Every call builds a new document, so
            // CheckGeometry may build two for one river draft.
            PlanDocument document = new PlanDocument
            {
                PlanId = context.Intent.Kind == IntentKind.Edit
                    ? context.Intent.TargetPlanId
                    : context.ProposeId ?? PreviewIds.NewBody,
                Kind = draft.Kind,
                HalfWidth = draft.HalfWidth,
                Liquid = Liquids.Canonical(draft.Liquid)
            };
            document.Knots.AddRange(draft.Knots);
            // Lakes get no falls; ResolveAll then fills Levels on this single-document list.
            if (draft.Kind != PlanKind.Lake) document.Falls.AddRange(draft.Falls);
            ResolveAll(new List<PlanDocument> { document }, context.OceanLevel);
            return document;
        }

        private static string LiquidClash(Liquid draft, Liquid other)
        {
            // Example: a lava draft against a water plan gives "lava never joins water: ".
            return Name(draft) + " never joins " + Name(other) + ": ";
        }

        private static string Name(Liquid liquid)
        {
            // Every liquid other than canonical lava is named water.
            return Liquids.Canonical(liquid) == Liquid.Lava ? "lava" : "water";
        }

        private static bool Linked(PlanDocument a, PlanDocument b)
        {
            // A link counts in either direction, which matters because a proposal records its
            // connections only on the new plan.
            return a.Connections.Exists(c => c.OtherPlanId.Equals(b.PlanId)) ||
                   b.Connections.Exists(c => c.OtherPlanId.Equals(a.PlanId));
        }

        /// <summary>
        /// Why a river connected to a lake has water under the lake's surface, or <c>null</c> when it does not or
        /// when the pair is not one river and one lake.
        /// </summary>
        private static string UnderLinkedLake(DraftGeometry geometry, PlanDocument other, float ocean)
        {
            bool draftIsLake = geometry.Kind == PlanKind.Lake;
            // The equality test returns null for two lakes or two non-lakes; only a mixed pair
            // goes on.
            if (draftIsLake == (other.Kind == PlanKind.Lake)) return null;

            Float3 under;
            float level;
            if (draftIsLake)
            {
                // Here the draft is the lake: the neighbour river's shape and levels are rebuilt
                // from its document and tested against the draft's rim and level.
                RiverShape shape = RiverShape.FromDocument(other);
                float[] levels = StackRules.CenterlineLevels(other, shape.Samples, ocean);
                level = geometry.Water.PolygonLevel;
                if (!SplineValidation.RunsUnderLake(shape, levels, other.Knots, other.Kind != PlanKind.River,
                        geometry.Water.Polygon, level, out under))
                    return null;
                // The depth is the lake level minus the height of the reported point: a level of
                // 20 and a point at 18.5 give "1.5 m under its level".
                return UnderLakeReason + string.Format("this lake's surface, {0:0.0} m under its level, near {1:0}, {2:0}",
                    level - under.Y, under.X, under.Z) + " (plan " + other.PlanId.ToString("N") + ")";
            }

            // Here the draft is the river: the shape, levels and knots kept by CheckGeometry are
            // tested against the neighbour lake's rim at its primary level.
            level = other.PrimaryLevel;
            if (!SplineValidation.RunsUnderLake(geometry.Shape, geometry.ShapeLevels, geometry.Knots, geometry.Closed,
                    LakeRim(PointsOf(other)), level, out under))
                return null;
            return UnderLakeReason + "the surface of plan " + other.PlanId.ToString("N") +
                   string.Format(", {0:0.0} m under its level, near {1:0}, {2:0}", level - under.Y, under.X, under.Z);
        }

        private static SplineValidation.WaterFootprint WaterOf(PlanDocument document, float oceanLevel)
        {
            // The same footprint construction CheckGeometry uses for the draft, rebuilt from a
            // stored document: a lake rim at PrimaryLevel, or river samples with their centreline
            // levels.
            if (document.Kind == PlanKind.Lake)
                return SplineValidation.WaterFootprint.Lake(LakeRim(PointsOf(document)), document.PrimaryLevel);

            RiverShape shape = RiverShape.FromDocument(document);
            return SplineValidation.WaterFootprint.River(shape.Samples, shape.HalfWidths,
                StackRules.CenterlineLevels(document, shape.Samples, oceanLevel));
        }

        /// <summary>The horizontal bounds a plan's water can reach.</summary>
        internal static void WaterBound(PlanDocument document, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // Only the first box, the whole bounds, is used. The polygon is passed as null, so
            // even a lake is bounded from its knot segments padded by the reach. A plan with fewer
            // than two knots gives the empty box, with minimum +inf and maximum -inf.
            BoxXZ.Bound(document, null)[0].Extents(out minX, out minZ, out maxX, out maxZ);
        }

        private static List<Float2> LakeRim(IReadOnlyList<Float3> knotPoints)
        {
            // Float2.Y holds the world Z coordinate, as in every flattened point in this class.
            List<Float2> flat = new List<Float2>(knotPoints.Count);
            foreach (Float3 point in knotPoints) flat.Add(new Float2(point.X, point.Z));
            return LakePolygon.Rim(flat);
        }

        /// <summary>True for the first and last knot of a river.</summary>
        private static bool IsRiverEnd(PlanKind kind, int k, int count)
        {
            // Ring rivers are closed and have no ends, and lakes never have ends.
            return kind == PlanKind.River && (k == 0 || k == count - 1);
        }

        private static ChainSide BuildChainSide(PlanKind kind, IReadOnlyList<Float3> knotPoints,
            IReadOnlyList<float> knotLevels)
        {
            // For a lake the chain is its rim, and a null rim chain throws. Every rim point gets
            // the first knot level, so knotLevels must not be empty.
            if (kind == PlanKind.Lake)
            {
                ConnectionFinder.Chain rim = LakePolygon.RimChain(knotPoints)
                    ?? throw new ArgumentException("lakes need at least three knots", "knotPoints");
                float[] levels = new float[rim.Points.Count];
                for (int i = 0; i < levels.Length; i++) levels[i] = knotLevels[0];
                rim.Levels = levels;
                return new ChainSide { Chain = rim, Polygon = rim.Polygon, KnotLevels = knotLevels };
            }

            // Rivers and ring rivers use their knots directly as the chain, with one level per
            // knot and no polygon.
            bool closed = kind != PlanKind.River;
            return new ChainSide
            {
                Chain = new ConnectionFinder.Chain(knotPoints, closed) { Levels = knotLevels },
                KnotLevels = knotLevels
            };
        }

        private static List<Float3> PointsOf(PlanDocument document)
        {
            return PointsOf(document.Knots);
        }

        private static List<Float3> PointsOf(List<PlanKnot> knots)
        {
            List<Float3> points = new List<Float3>(knots.Count);
            foreach (PlanKnot knot in knots) points.Add(knot.Pos);
            return points;
        }

        private static bool DraftKnotConnects(DraftGeometry draft, ChainSide otherSide, float connectRadius)
        {
            ConnectionFinder.Chain[] chains = { otherSide.Chain };
            // True as soon as any draft knot finds the other chain within connectRadius at its
            // knot level; river end knots are flagged to FindNearest.
            int count = draft.KnotPoints.Count;
            for (int k = 0; k < count; k++)
            {
                if (ConnectionFinder.FindNearest(draft.KnotPoints[k], chains, connectRadius, draft.KnotLevels[k],
                        IsRiverEnd(draft.Kind, k, count)).HasValue)
                    return true;
            }
            return false;
        }

        private static bool OtherKnotConnects(ChainSide draftSide, PlanDocument other,
            IReadOnlyList<float> otherLevels, float connectRadius)
        {
            ConnectionFinder.Chain[] chains = { draftSide.Chain };
            int count = other.Knots.Count;
            for (int k = 0; k < count; k++)
            {
                Float3 point = other.Knots[k].Pos;
                if (ConnectionFinder.FindNearest(point, chains, connectRadius, otherLevels[k],
                        IsRiverEnd(other.Kind, k, count)).HasValue)
                    return true;
                // Besides the radius test, a knot of other that stands inside the draft lake's
                // polygon, at a level that connects with the rim's first level, also counts;
                // Polygon is null unless the draft is a lake.
                if (draftSide.Polygon != null && LakePolygon.Contains(new Float2(point.X, point.Z), draftSide.Polygon) &&
                    StackRules.Connects(otherLevels[k], draftSide.Chain.LevelAt(0)))
                    return true;
            }
            return false;
        }

        // --------------------------------------------------------------------------------------------------
        // Connections and the committed registry
        // --------------------------------------------------------------------------------------------------

        /// <summary>
        /// Joins a candidate to the plans it touches: at most one connection per partner, the best touch found
        /// from either side's knots.
        /// </summary>
        private static Dictionary<Guid, PlanConnection> DeriveConnections(DraftGeometry draft,
            IReadOnlyList<PlanDocument> registry, float connectRadius)
        {
            // Best touch per partner: least squared distance, ties to the lower-ranked kind.
            Dictionary<Guid, PlanConnection> best = new Dictionary<Guid, PlanConnection>();
            // The three dictionaries, keyed by partner id, hold the current best connection, its
            // squared horizontal distance and whether it came from a river end.
            Dictionary<Guid, float> bestScore = new Dictionary<Guid, float>();
            Dictionary<Guid, bool> bestEnd = new Dictionary<Guid, bool>();

            // A touch on a river's end outranks any middle touch with the same partner, whatever the distances.
            void Consider(Guid otherId, PlanConnectKind kind, Float3 localPoint, Float3 remotePoint, bool end)
            {
                // Trace for one partner: a middle touch at squared distance 1 is stored; an end
                // touch at 9 then replaces it; a later middle touch at 0.25 is ignored. Among
                // touches with the same end status, the smaller distance wins, and an exact tie
                // goes to the lower KindRank.
                float score = Float2.DistanceSquared(
                    new Float2(localPoint.X, localPoint.Z), new Float2(remotePoint.X, remotePoint.Z));
                if (!bestScore.TryGetValue(otherId, out float existing)) existing = float.PositiveInfinity;
                bool ended = bestEnd.TryGetValue(otherId, out bool recorded) && recorded;
                int rank = KindRank(kind);
                // The check on existing keeps the first touch for a partner out of this branch,
                // since bestEnd reads as false before anything is recorded.
                if (end != ended && !float.IsPositiveInfinity(existing))
                {
                    if (end)
                    {
                        bestScore[otherId] = score;
                        bestEnd[otherId] = true;
                        best[otherId] = new PlanConnection(otherId, kind, localPoint, remotePoint);
                    }
                    return;
                }
                if (score < existing)
                {
                    bestScore[otherId] = score;
                    bestEnd[otherId] = end;
                    best[otherId] = new PlanConnection(otherId, kind, localPoint, remotePoint);
                }
                else if (score == existing && rank < KindRank(best[otherId].Kind))
                {
                    best[otherId] = new PlanConnection(otherId, kind, localPoint, remotePoint);
                }
            }

            // One reusable array holds the single chain being searched, switched between the
            // partner's chain and the draft's.
            ConnectionFinder.Chain[] chains = new ConnectionFinder.Chain[1];
            int draftCount = draft.KnotPoints.Count;
            foreach (PlanDocument document in registry)
            {
                // Only plans of the same liquid connect.
                if (Liquids.Canonical(document.Liquid) != draft.Liquid) continue;

                ChainSide side = draft.Others.Of(document);
                IReadOnlyList<float> otherLevels = side.KnotLevels;
                // The end flag reaches Consider only for a river-river pair; touches involving a
                // lake are ranked by distance and kind alone.
                bool riverPair = draft.Kind != PlanKind.Lake && document.Kind != PlanKind.Lake;

                chains[0] = side.Chain;
                // First pass: draft knots against the partner's chain, so the local point is the
                // draft knot and the remote point is the hit.
                for (int k = 0; k < draftCount; k++)
                {
                    Float3 point = draft.KnotPoints[k];
                    bool end = IsRiverEnd(draft.Kind, k, draftCount);
                    ConnectionFinder.Candidate? hit = ConnectionFinder.FindNearest(point, chains, connectRadius,
                        draft.KnotLevels[k], end);
                    if (hit.HasValue)
                        Consider(document.PlanId, MapKind(hit.Value.Kind), point, hit.Value.Point, riverPair && end);
                }

                // Second pass: partner knots against the draft chain, with the arguments swapped
                // so that the local point is still on the draft and the remote one on the partner.
                chains[0] = draft.Side.Chain;
                int otherCount = document.Knots.Count;
                for (int k = 0; k < otherCount; k++)
                {
                    Float3 point = document.Knots[k].Pos;
                    bool end = IsRiverEnd(document.Kind, k, otherCount);
                    ConnectionFinder.Candidate? hit = ConnectionFinder.FindNearest(point, chains, connectRadius,
                        otherLevels[k], end);
                    if (hit.HasValue)
                        Consider(document.PlanId, MapKind(hit.Value.Kind), hit.Value.Point, point, riverPair && end);
                }
            }

            return best;
        }

        private static PlanConnectKind MapKind(ConnectionFinder.ConnectKind kind)
        {
            // Any finder kind other than projection and interior is recorded as a knot connection.
            switch (kind)
            {
                case ConnectionFinder.ConnectKind.ChainProjection: return PlanConnectKind.ChainProjection;
                case ConnectionFinder.ConnectKind.Interior: return PlanConnectKind.Interior;
                default: return PlanConnectKind.Knot;
            }
        }

        private static int KindRank(PlanConnectKind kind)
        {
            // Knot and interior touches share rank 0 and win ties over chain projections at rank
            // 2.
            return kind == PlanConnectKind.ChainProjection ? 2 : 0;
        }

        /// <summary>Builds the next registry: the accepted plan added, links to missing plans dropped, and all levels resolved.</summary>
        private static List<PlanDocument> BuildNextRegistry(IReadOnlyList<PlanDocument> registry,
            PlanDocument added, float oceanLevel)
        {
            // Existing plans are cloned and the new plan appended last; the id set then drops
            // every link whose partner is not in the next registry.
            List<PlanDocument> next = new List<PlanDocument>(registry.Count + 1);
            foreach (PlanDocument document in registry)
                next.Add(document.Clone());
            next.Add(added);

            HashSet<Guid> ids = new HashSet<Guid>();
            foreach (PlanDocument document in next) ids.Add(document.PlanId);
            foreach (PlanDocument document in next)
                document.Connections.RemoveAll(c => !ids.Contains(c.OtherPlanId));

            return ResolveAll(next, oceanLevel);
        }

        /// <summary>
        /// Sets every plan's per-reach levels from the lowest knot height of each reach, snapping to the ocean where
        /// the ocean policy says so or where no usable height exists.
        /// </summary>
        public static List<PlanDocument> ResolveAll(List<PlanDocument> registry, float oceanLevel)
        {
            // Mutates the documents in place and returns the same list, rebuilding Levels from
            // scratch with one entry per reach. Example: a reach whose knots sit at 5, 3 and 7
            // gets 3, unless the ocean policy snaps it to the ocean level.
            foreach (PlanDocument document in registry)
            {
                document.Levels.Clear();
                for (int r = 0; r < document.ReachCount; r++)
                {
                    float hint = ReachHint(document, r);
                    if (OceanMergePolicy.ShouldSnapToOcean(document.Liquid, hint, oceanLevel)) hint = oceanLevel;
                    // If every hint was unusable, fall back to the ocean.
                    if (float.IsInfinity(hint) || float.IsNaN(hint)) hint = oceanLevel;
                    document.Levels.Add(hint);
                }
            }

            return registry;
        }

        /// <summary>The lowest height among the reach's knots (all knots for a lake), or <c>+inf</c> if none.</summary>
        private static float ReachHint(PlanDocument doc, int reach)
        {
            // Starts at +inf, so a reach that owns no knots reports infinity, which ResolveAll
            // replaces with the ocean level. Lakes ignore ReachOfKnot and take every knot.
            float hint = float.PositiveInfinity;
            for (int k = 0; k < doc.Knots.Count; k++)
            {
                if (doc.Kind != PlanKind.Lake && doc.ReachOfKnot(k) != reach) continue;
                hint = System.Math.Min(hint, doc.Knots[k].Pos.Y);
            }
            return hint;
        }

        private static PlanDocument FindById(IReadOnlyList<PlanDocument> registry, Guid id)
        {
            // A linear scan that returns the first match, or null.
            foreach (PlanDocument document in registry)
                if (document.PlanId.Equals(id)) return document;
            return null;
        }

        private static bool Exists(IReadOnlyList<PlanDocument> registry, Guid id)
        {
            return FindById(registry, id) != null;
        }

        /// <summary>The lakes of one liquid a knot may be lifted into, with their levels and padded bounds.</summary>
        private sealed class LakesOf
        {
            /// <summary>
            /// The four lists are parallel: index i in each refers to the same lake.
            /// </summary>
            private readonly List<PlanDocument> lakes = new List<PlanDocument>();
            private readonly List<float> levels = new List<float>();
            private readonly List<float[]> boxes = new List<float[]>();
            /// <summary>
            /// Rims start null; each is built by the first Contains call that passes the box test
            /// and is then cached.
            /// </summary>
            private readonly List<List<Float2>> rims = new List<List<Float2>>();

            public LakesOf(IReadOnlyList<PlanDocument> others, Liquid liquid)
            {
                // A null list yields no lakes, so IntoLakes then keeps every knot at its own
                // height.
                if (others == null) return;

                foreach (PlanDocument document in others)
                {
                    // Lakes with fewer than three knots, or of another canonical liquid, are left
                    // out.
                    if (document.Kind != PlanKind.Lake || document.Knots.Count < 3 ||
                        Liquids.Canonical(document.Liquid) != liquid)
                        continue;

                    float[] box = { float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity };
                    float longestSquared = 0f;
                    for (int k = 0; k < document.Knots.Count; k++)
                    {
                        Float3 a = document.Knots[k].Pos;
                        Float3 b = document.Knots[(k + 1) % document.Knots.Count].Pos;
                        box[0] = System.Math.Min(box[0], a.X);
                        box[1] = System.Math.Min(box[1], a.Z);
                        box[2] = System.Math.Max(box[2], a.X);
                        box[3] = System.Math.Max(box[3], a.Z);
                        longestSquared = System.Math.Max(longestSquared,
                            Float2.DistanceSquared(new Float2(a.X, a.Z), new Float2(b.X, b.Z)));
                    }
                    // The rim can bulge past its knots by about half the longest edge.
                    float grow = 0.5f * (float)System.Math.Sqrt(longestSquared) + 1f;
                    // Example: a lake whose longest edge is 10 m has its knot box grown by 0.5 ×
                    // 10 + 1 = 6 m on every side.
                    box[0] -= grow;
                    box[1] -= grow;
                    box[2] += grow;
                    box[3] += grow;

                    lakes.Add(document);
                    // A resolved lake uses its first stored level; an unresolved one falls back to
                    // the level computed from its knots.
                    levels.Add(document.Levels.Count > 0 ? document.Levels[0] : PlanDocument.LakeKnotLevel(document.Knots));
                    boxes.Add(box);
                    rims.Add(null);
                }
            }

            public int Count
            {
                get { return lakes.Count; }
            }

            public float Level(int i)
            {
                return levels[i];
            }

            public bool Contains(int i, Float2 at)
            {
                float[] box = boxes[i];
                // The padded box, stored as minX, minZ, maxX, maxZ, rejects far points before the
                // polygon test runs.
                if (at.X < box[0] || at.Y < box[1] || at.X > box[2] || at.Y > box[3]) return false;
                if (rims[i] == null) rims[i] = LakeRim(PointsOf(lakes[i]));
                return LakePolygon.Contains(at, rims[i]);
            }
        }

        /// <summary>A checked draft's points, levels, water footprint and neighbours.</summary>
        private sealed class DraftGeometry
        {
            /// <summary>
            /// Kind, KnotPoints, KnotLevels, Closed, Side, Liquid and Others are set at creation;
            /// Water is set by the branch for the plan's kind.
            /// </summary>
            public PlanKind Kind;
            public List<Float3> KnotPoints;
            public float[] KnotLevels;
            public bool Closed;
            public ChainSide Side;
            public SplineValidation.WaterFootprint Water;
            public Liquid Liquid;
            /// <summary>
            /// Shape, ShapeLevels and Knots are set only for rivers and ring rivers and stay null
            /// for lakes.
            /// </summary>
            public RiverShape Shape;
            public float[] ShapeLevels;
            public IReadOnlyList<PlanKnot> Knots;
            public Sides Others;
            /// <summary>
            /// Near is filled only after the draft passes its self-intersection checks.
            /// </summary>
            public List<PlanDocument> Near;
        }

        /// <summary>
        /// A horizontal box. Lists of boxes hold the whole bounds first, then one box per piece of the water, so
        /// pairs whose whole bounds never meet are skipped cheaply.
        /// </summary>
        private readonly struct BoxXZ
        {
            /// <summary>
            /// A river piece closes every eight samples and at the last sample.
            /// </summary>
            private const int PieceSamples = 8;
            /// <summary>
            /// Slack pads every knot-segment box in Bound beyond the estimated curve overshoot and
            /// the reach.
            /// </summary>
            private const float Slack = 0.05f;

            private readonly float minX;
            private readonly float minZ;
            private readonly float maxX;
            private readonly float maxZ;

            private BoxXZ(float minX, float minZ, float maxX, float maxZ)
            {
                this.minX = minX;
                this.minZ = minZ;
                this.maxX = maxX;
                this.maxZ = maxZ;
            }

            private static BoxXZ Empty
            {
                // Empty is inverted, with its minimum above its maximum, so the first Add or Union
                // adopts the other extents, and Meets against it is false.
                get { return new BoxXZ(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity); }
            }

            private BoxXZ Union(BoxXZ other)
            {
                return new BoxXZ(System.Math.Min(minX, other.minX), System.Math.Min(minZ, other.minZ),
                    System.Math.Max(maxX, other.maxX), System.Math.Max(maxZ, other.maxZ));
            }

            private BoxXZ Add(float x, float z, float grow)
            {
                return new BoxXZ(System.Math.Min(minX, x - grow), System.Math.Min(minZ, z - grow),
                    System.Math.Max(maxX, x + grow), System.Math.Max(maxZ, z + grow));
            }

            public void Extents(out float minX, out float minZ, out float maxX, out float maxZ)
            {
                minX = this.minX;
                minZ = this.minZ;
                maxX = this.maxX;
                maxZ = this.maxZ;
            }

            private bool Meets(BoxXZ other)
            {
                // The comparisons are inclusive, so boxes that share only an edge still meet.
                return minX <= other.maxX && other.minX <= maxX && minZ <= other.maxZ && other.minZ <= maxZ;
            }

            public static bool AnyMeet(List<BoxXZ> a, List<BoxXZ> b)
            {
                // The whole bounds are compared first. A list holding only whole bounds, as for a
                // lake polygon, starts its loop at index 0 so that box also serves as its only
                // piece.
                if (!a[0].Meets(b[0])) return false;
                for (int i = a.Count == 1 ? 0 : 1; i < a.Count; i++)
                {
                    if (!a[i].Meets(b[0])) continue;
                    // A piece of a must meet b's whole bounds before b's pieces are tried.
                    for (int j = b.Count == 1 ? 0 : 1; j < b.Count; j++)
                        if (a[i].Meets(b[j])) return true;
                }
                return false;
            }

            public static List<BoxXZ> Of(SplineValidation.WaterFootprint water)
            {
                // Polygon water yields only the whole bounds. River water yields the whole bounds
                // at index 0 followed by its pieces, with each sample padded by its half-width.
                List<BoxXZ> boxes = new List<BoxXZ> { Empty };
                if (water.Polygon != null)
                {
                    foreach (Float2 point in water.Polygon)
                        boxes[0] = boxes[0].Add(point.X, point.Y, 0f);
                    return boxes;
                }

                BoxXZ piece = Empty;
                for (int i = 0; i < water.Samples.Count; i++)
                {
                    piece = piece.Add(water.Samples[i].X, water.Samples[i].Z, water.HalfWidths[i]);
                    // Example: 20 samples close pieces at indices 7, 15 and 19, giving pieces over
                    // samples 0 to 7, 7 to 15 and 15 to 19.
                    if (i % PieceSamples == PieceSamples - 1 || i == water.Samples.Count - 1)
                    {
                        boxes.Add(piece);
                        boxes[0] = boxes[0].Union(piece);
                        // Pieces overlap by one sample so no stretch between them is left out.
                        piece = Empty.Add(water.Samples[i].X, water.Samples[i].Z, water.HalfWidths[i]);
                    }
                }
                return boxes;
            }

            public static List<BoxXZ> Bound(PlanDocument document, IReadOnlyList<Float2> polygon)
            {
                List<BoxXZ> boxes = new List<BoxXZ> { Empty };
                // With a polygon only the whole bounds are built. Otherwise each knot segment gets
                // a box grown by an estimate of how far the curve strays from its chord, plus the
                // widest reach and Slack.
                if (polygon != null)
                {
                    foreach (Float2 point in polygon)
                        boxes[0] = boxes[0].Add(point.X, point.Y, 0f);
                    return boxes;
                }

                List<PlanKnot> knots = document.Knots;
                int count = knots.Count;
                bool closed = document.IsClosed;
                // A plan with fewer than two knots returns only the empty whole box, which meets
                // nothing.
                if (count < 2) return boxes;

                float reach = RiverShape.DrawnHalfWidth(document.HalfWidth);
                foreach (PlanKnot knot in knots)
                    if (knot.Width.HasValue && knot.Width.Value > reach) reach = knot.Width.Value;

                int segments = closed ? count : count - 1;
                for (int segment = 0; segment < segments; segment++)
                {
                    int from = segment;
                    int to = (segment + 1) % count;
                    Float3 start = knots[from].Pos;
                    Float3 end = knots[to].Pos;
                    Float3 chord = end - start;
                    // At the open ends of a river the missing neighbouring segment is replaced by
                    // the chord itself.
                    Float3 before = closed || from > 0 ? start - knots[(from + count - 1) % count].Pos : chord;
                    Float3 after = closed || to < count - 1 ? knots[(to + 1) % count].Pos - end : chord;

                    // How far the spline's tangents can carry the curve past the chord's bounds.
                    float inBefore = Interval(before);
                    float inChord = Interval(chord);
                    float inAfter = Interval(after);
                    float tension = System.Math.Max(
                        SplineEval.ClampTension(knots[from].Tension.GetValueOrDefault(0.5f)),
                        SplineEval.ClampTension(knots[to].Tension.GetValueOrDefault(0.5f)));
                    // These four factors weigh the neighbouring segments and the chord by their
                    // square-root-of-length intervals and by the larger of the two knots'
                    // tensions; an unset tension counts as 0.5 before clamping.
                    float startBefore = tension * inChord * inChord / (inBefore * (inBefore + inChord));
                    float startChord = tension * inBefore / (inBefore + inChord);
                    float endChord = tension * inAfter / (inChord + inAfter);
                    float endAfter = tension * inChord * inChord / (inAfter * (inChord + inAfter));

                    float startReachX = System.Math.Abs(before.X) * startBefore + System.Math.Abs(chord.X) * startChord;
                    float startReachZ = System.Math.Abs(before.Z) * startBefore + System.Math.Abs(chord.Z) * startChord;
                    float endReachX = System.Math.Abs(chord.X) * endChord + System.Math.Abs(after.X) * endAfter;
                    float endReachZ = System.Math.Abs(chord.Z) * endChord + System.Math.Abs(after.Z) * endAfter;
                    // Next to a fall segment the per-axis estimate is replaced by the full
                    // horizontal lengths in both axes, which is never smaller.
                    if (FallAt(document, segment - 1, segments, closed))
                        startReachX = startReachZ = Length(before) * startBefore + Length(chord) * startChord;
                    if (FallAt(document, segment + 1, segments, closed))
                        endReachX = endReachZ = Length(chord) * endChord + Length(after) * endAfter;

                    // A quarter of the larger end overshoot is added to the chord's bounds, then
                    // the reach and Slack.
                    float growX = 0.25f * System.Math.Max(startReachX, endReachX) + reach + Slack;
                    float growZ = 0.25f * System.Math.Max(startReachZ, endReachZ) + reach + Slack;
                    BoxXZ piece = new BoxXZ(
                        System.Math.Min(start.X, end.X) - growX, System.Math.Min(start.Z, end.Z) - growZ,
                        System.Math.Max(start.X, end.X) + growX, System.Math.Max(start.Z, end.Z) + growZ);
                    boxes.Add(piece);
                    boxes[0] = boxes[0].Union(piece);
                }
                return boxes;
            }

            private static float Interval(Float3 chord)
            {
                // The interval is the square root of the horizontal length, floored at 0.001 so
                // that repeated knots never divide by zero in the factors above; NaN also falls
                // back to the floor.
                float interval = (float)System.Math.Sqrt(Length(chord));
                return interval > 0.001f && !float.IsNaN(interval) ? interval : 0.001f;
            }

            private static float Length(Float3 v)
            {
                return (float)System.Math.Sqrt(v.X * v.X + v.Z * v.Z);
            }

            private static bool FallAt(PlanDocument document, int segment, int segments, bool closed)
            {
                // On a closed chain the index wraps, so segment -1 of 5 becomes 4; on an open
                // chain an index out of range means no fall.
                if (closed) segment = (segment % segments + segments) % segments;
                return segment >= 0 && segment < segments && document.Falls.Contains(segment);
            }
        }

        /// <summary>One plan's chain, its rim polygon for a lake, and its knot levels.</summary>
        private sealed class ChainSide
        {
            public ConnectionFinder.Chain Chain;
            /// <summary>
            /// Polygon is set only for lakes, and OtherKnotConnects and the box bound both depend
            /// on that.
            /// </summary>
            public IReadOnlyList<Float2> Polygon;
            public IReadOnlyList<float> KnotLevels;
        }

        /// <summary>Chain sides of other plans, built once per plan.</summary>
        private sealed class Sides
        {
            /// <summary>
            /// Keyed by plan id, so each neighbour's chain side is built once per DraftGeometry,
            /// that is once per CheckGeometry call, and is shared by the overlap checks and
            /// DeriveConnections.
            /// </summary>
            private readonly Dictionary<Guid, ChainSide> sides = new Dictionary<Guid, ChainSide>();

            public ChainSide Of(PlanDocument document)
            {
                if (!sides.TryGetValue(document.PlanId, out ChainSide side))
                {
                    side = BuildChainSide(document.Kind, PointsOf(document), StackRules.KnotLevels(document));
                    // The plan's river water is attached from its document, with no prebuilt shape
                    // passed in.
                    side.Chain.Water = ConnectionFinder.RiverWater.Of(document, null);
                    sides.Add(document.PlanId, side);
                }
                return side;
            }
        }
    }
}
