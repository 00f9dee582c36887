/*
 * Turns player water intents (propose, edit, delete) into new plan registries. Process dispatches
 * on the intent kind, and each branch validates and canonicalizes the draft, checks bounds and
 * geometry against the other plans and derives connections. It then returns a CommitResult whose
 * registry is built from Clone copies and new documents. Fold replays a log of intents over a seed
 * registry, passing each accepted change's registry, re-sorted by plan id, to the next intent, and
 * it records every verdict and intermediate state. Geometry checks share one DraftGeometry per
 * call, caching per-plan chain sides and water footprints by plan id, and XZ boxes cull pairs
 * before exact overlap tests. ResolveAll recomputes per-reach levels for every committed result
 * except an appearance-only edit.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The authoritative canonicalizer: the only path from a player's intent to a committed plan registry.
    /// Registries are ordered by plan id, so the caller's list order never reaches the result.
    /// </summary>
    public static class PlanCanonicalizer
    {
        /// <summary>
        /// A span limit in metres; the bounds checks below read their limit from
        /// context.MaxSpanMeters rather than from this constant.
        /// </summary>
        public const float DefaultMaxSpanMeters = 512f;
        /// <summary>
        /// Upper knot count accepted by ValidateDraft for every kind; the lower limit is 3 for
        /// closed kinds and 2 for an open river chain.
        /// </summary>
        public const int MaxKnots = 1024;
        /// <summary>
        /// Multiplier used by WithinLength: the XZ length of the knot chain may reach this many
        /// spans, e.g. 8 × 512 m = 4096 m for a 512 m span.
        /// </summary>
        public const float MaxLengthPerSpan = 8f;
        /// <summary>In metres.</summary>
        public const float MinChainLength = 0.5f;

        /// <summary>
        /// Dispatches one intent against context.Registry. A null context or intent throws rather
        /// than returning a rejection; Fold turns such throws into a RejectedMalformed verdict.
        /// </summary>
        public static CommitResult Process(CanonicalizationContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            WaterIntent intent = context.Intent;
            if (intent == null)
            {
                throw new ArgumentException("intent is required", "context");
            }

            switch (intent.Kind)
            {
                case IntentKind.Propose:
                    return ProcessPropose(context);
                case IntentKind.Edit:
                    return ProcessEdit(context);
                case IntentKind.Delete:
                    return ProcessDelete(context);
                default:
                    // Reached for an IntentKind value outside Propose, Edit and Delete, such as an
                    // integer cast to the enum; it is refused rather than thrown.
                    return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedUnsupported, "unknown intent kind");
            }
        }

        /// <param name="registry">Seed state; never changed.</param>
        /// <param name="intents">Log order, first is earliest.</param>
        /// <param name="oceanLevel">The baseline levels snap to. Never stored.</param>
        /// <param name="connectRadius">The radius within which connections are derived.</param>
        /// <param name="proposeId">
        /// The id every Propose intent in this fold takes. A log holding several proposals rejects the
        /// second with "plan id already exists".
        /// </param>
        public static FoldResult Fold(
            IReadOnlyList<PlanDocument> registry,
            IReadOnlyList<WaterIntent> intents,
            float oceanLevel,
            float connectRadius,
            Guid? proposeId)
        {
            // Every index gets the same id. With a non-null id the first Propose claims it and a
            // later one finds it already in the registry; with null, each Propose mints its own
            // Guid.
            return Fold(registry, intents, oceanLevel, connectRadius, _ => proposeId);
        }

        /// <param name="proposeIdAt">
        /// The id given to the Propose at that index of the intents, or null for a freshly minted one.
        /// A Propose whose id the registry already holds is rejected; edits and deletes ignore it.
        /// </param>
        public static FoldResult Fold(
            IReadOnlyList<PlanDocument> registry,
            IReadOnlyList<WaterIntent> intents,
            float oceanLevel,
            float connectRadius,
            Func<int, Guid?> proposeIdAt)
        {
            // Arguments are checked before anything is built, so a null argument throws and no
            // partial FoldResult is returned.
            if (proposeIdAt == null)
            {
                throw new ArgumentNullException("proposeIdAt");
            }
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            if (intents == null)
            {
                throw new ArgumentNullException("intents");
            }

            // States starts with the sorted seed, so it ends up one entry longer than Verdicts:
            // States[i + 1] is the registry after intent i.
            FoldResult fold = new FoldResult();
            // SortedById copies the list, so sorting never reorders the caller's registry.
            List<PlanDocument> state = SortedById(registry);
            fold.States.Add(state);
            for (int i = 0; i < intents.Count; i++)
            {
                WaterIntent intent = intents[i];
                CommitResult verdict;
                try
                {
                    // The id callback runs inside the try as well, so an exception from
                    // proposeIdAt is recorded as a malformed rejection instead of escaping the
                    // fold.
                    verdict = Process(new CanonicalizationContext
                    {
                        Registry = state,
                        Intent = intent,
                        OceanLevel = oceanLevel,
                        ConnectRadius = connectRadius,
                        ProposeId = proposeIdAt(i)
                    });
                }
                catch (Exception)
                {
                    // An intent that throws is refused; the next one sees the state before it.
                    verdict = CommitResult.Reject(
                        intent != null ? intent.RequestId : Guid.Empty,
                        CommitStatus.RejectedMalformed,
                        "intent failed canonicalization");
                }
                // Every intent yields exactly one verdict, accepted or not, in log order.
                fold.Verdicts.Add(verdict);
                // State advances only on an accepted change that carries a registry. Otherwise the
                // same list instance is added again, so several States entries may be the very
                // same object. Results are re-sorted because a proposal appends its new plan at
                // the end of the list.
                if (verdict.Accepted && verdict.Changed && verdict.NextRegistry != null)
                {
                    state = SortedById(verdict.NextRegistry);
                }
                fold.States.Add(state);
            }
            return fold;
        }

        /// <summary>
        /// Orders the documents by plan id, so the caller's list order is not an input.
        /// </summary>
        private static List<PlanDocument> SortedById(IReadOnlyList<PlanDocument> documents)
        {
            // Copies first, then sorts by Guid.CompareTo; the returned list is new and belongs to
            // the caller.
            List<PlanDocument> sorted = new List<PlanDocument>(documents);
            sorted.Sort(delegate (PlanDocument a, PlanDocument b) { return a.PlanId.CompareTo(b.PlanId); });
            return sorted;
        }

        /// <summary>
        /// Steps run in a fixed order: validation of the raw draft, canonicalization, bounds,
        /// geometry against the whole registry, connection derivation, then the id check. The first
        /// failure wins, so a draft that is both malformed and out of bounds reports only the
        /// malformed reason.
        /// </summary>
        private static CommitResult ProcessPropose(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;
            string invalid = ValidateDraft(intent.Draft);
            if (invalid != null)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, invalid);
            }
            // Bounds and every later check run on the canonical draft, whose knot heights, flags
            // and falls may differ from what the player sent.
            PlanDraft draft = Canonical(intent.Draft);
            if (!WithinBounds(draft, context.MaxSpanMeters))
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedBounds,
                    string.Format("plan spans more than {0:0} m", context.MaxSpanMeters));
            }

            CommitResult geometryFailure = CheckGeometry(context, draft, context.Registry, out DraftGeometry geometry);
            if (geometryFailure != null)
            {
                return geometryFailure;
            }

            // Connections are derived against every same-liquid plan in the registry, using the
            // geometry that CheckGeometry built.
            Dictionary<Guid, PlanConnection> links = DeriveConnections(geometry, context.Registry, context.ConnectRadius);

            // With no propose id a fresh Guid is minted. A supplied id that the registry already
            // holds is refused here, after the geometry work has been done.
            Guid planId = context.ProposeId ?? Guid.NewGuid();
            if (Exists(context.Registry, planId))
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, "plan id already exists");
            }

            // New plans start at revision 1, which later edits and deletes must name as their
            // expected revision.
            PlanDocument authored = Authored(draft, planId, 1);
            foreach (Guid otherId in links.Keys)
            {
                authored.Connections.Add(links[otherId]);
            }
            // Sorting by the other plan's id makes the connection order independent of the
            // dictionary's enumeration order.
            authored.Connections.Sort(delegate (PlanConnection a, PlanConnection b) { return a.OtherPlanId.CompareTo(b.OtherPlanId); });

            // Only the new plan gains connections here; the other plans' lists are not given a
            // link back.
            List<PlanDocument> next = BuildNextRegistry(context.Registry, authored, context.OceanLevel);
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                Document = FindById(next, authored.PlanId),
                NextRegistry = next
            };
        }

        /// <summary>
        /// Validation runs before the target lookup, so a malformed draft aimed at a missing plan
        /// reports the malformed reason. The revision check acts as an optimistic lock: with the
        /// plan at revision 3, an intent expecting 2 gets RejectedStaleRevision and nothing
        /// changes.
        /// </summary>
        private static CommitResult ProcessEdit(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;
            string invalid = ValidateDraft(intent.Draft);
            if (invalid != null)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, invalid);
            }

            PlanDraft draft = Canonical(intent.Draft);
            PlanDocument target = FindById(context.Registry, intent.TargetPlanId);
            if (target == null)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotFound, "no such plan");
            }
            if (target.Revision != intent.ExpectedRevision)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedStaleRevision,
                    string.Format("plan is at revision {0}, edit expected {1}", target.Revision, intent.ExpectedRevision));
            }
            // An edit that keeps the footprint skips the bounds and overlap checks entirely and
            // keeps its existing connections and levels.
            if (SameAuthoredGeometry(target, draft))
            {
                return AppearanceEdit(intent, target, draft, context.Registry);
            }
            if (!WithinBounds(draft, context.MaxSpanMeters))
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedBounds,
                    string.Format("plan spans more than {0:0} m", context.MaxSpanMeters));
            }

            // The target is left out of the plans it is checked against, so the new shape is never
            // weighed against its own previous shape.
            List<PlanDocument> others = new List<PlanDocument>(context.Registry.Count);
            foreach (PlanDocument existing in context.Registry)
            {
                if (!existing.PlanId.Equals(target.PlanId))
                {
                    others.Add(existing);
                }
            }

            CommitResult geometryFailure = CheckGeometry(context, draft, others, out DraftGeometry geometry);
            if (geometryFailure != null)
            {
                return geometryFailure;
            }

            Dictionary<Guid, PlanConnection> links = DeriveConnections(geometry, others, context.ConnectRadius);

            // The authored document replaces the target wholesale at revision + 1, carrying only
            // the links just derived against the others.
            PlanDocument authored = Authored(draft, target.PlanId, target.Revision + 1);
            authored.Connections.AddRange(links.Values);
            authored.Connections.Sort(delegate (PlanConnection a, PlanConnection b) { return a.OtherPlanId.CompareTo(b.OtherPlanId); });

            List<PlanDocument> next = new List<PlanDocument>(context.Registry.Count);
            foreach (PlanDocument existing in context.Registry)
            {
                // Other plans are cloned, so the connection pruning below works on the copies.
                next.Add(existing.PlanId.Equals(target.PlanId) ? authored : existing.Clone());
            }
            // Every link pointing at the edited plan is dropped from every plan in the new list.
            // The edited plan's own links were derived against the others only, so they never
            // point at itself.
            foreach (PlanDocument document in next)
            {
                document.Connections.RemoveAll(delegate (PlanConnection c) { return c.OtherPlanId.Equals(target.PlanId); });
            }

            // Levels are recomputed for all plans, not just the edited one.
            List<PlanDocument> resolved = ResolveAll(next, context.OceanLevel);
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                Document = FindById(resolved, authored.PlanId),
                NextRegistry = resolved
            };
        }

        /// <summary>
        /// An edit that keeps the footprint: appearance is not geometry, so nothing is re-checked and the
        /// plan keeps its connections. Revision still advances.
        /// </summary>
        private static CommitResult AppearanceEdit(
            WaterIntent intent, PlanDocument target, PlanDraft draft, IReadOnlyList<PlanDocument> registry)
        {
            // Every plan is cloned, but only the target's clone gets revision + 1, the new
            // appearance and the draft's canonical knots. Its kind, half-width, liquid, falls,
            // connections and levels stay as committed, and ResolveAll is not run.
            List<PlanDocument> next = new List<PlanDocument>(registry.Count);
            foreach (PlanDocument existing in registry)
            {
                PlanDocument clone = existing.Clone();
                if (existing.PlanId.Equals(target.PlanId))
                {
                    clone.Revision = target.Revision + 1;
                    ApplyAppearance(clone, draft);
                    clone.Knots.Clear();
                    // The knot list is replaced even though SameAuthoredGeometry matched, so any
                    // knot fields that SameGeometry does not compare take the draft's canonical
                    // values.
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
        /// Builds a fresh document with empty connections and levels; callers attach connections,
        /// and ResolveAll fills levels later. Appearance goes through ApplyAppearance, which the
        /// appearance-only edit also uses.
        /// </summary>
        private static PlanDocument Authored(PlanDraft draft, Guid planId, int revision)
        {
            PlanDocument document = new PlanDocument { PlanId = planId, Revision = revision, Kind = draft.Kind, HalfWidth = draft.HalfWidth, Liquid = draft.Liquid };
            ApplyAppearance(document, draft);
            document.Knots.AddRange(draft.Knots);
            document.Falls.AddRange(draft.Falls);
            return document;
        }

        /// <summary>
        /// The name goes through PlanDocument.SanitizeName and the look through Clamped. Flow
        /// scale, flow direction and shore arrive already canonicalized by Canonical, so they are
        /// copied as they are.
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
        }

        /// <summary>Kind, width, liquid and the knot list; appearance and flow are left out because they re-derive nothing.</summary>
        private static bool SameAuthoredGeometry(PlanDocument document, PlanDraft draft)
        {
            // Any difference in kind, liquid, half-width or knot count counts as a geometry change
            // and sends the edit down the full checking path.
            if (document.Kind != draft.Kind || document.Liquid != draft.Liquid ||
                !document.HalfWidth.Equals(draft.HalfWidth) || document.Knots.Count != draft.Knots.Count)
            {
                return false;
            }
            // Knots are compared pairwise by index, so the same points in a rotated order count as
            // a geometry change.
            for (int i = 0; i < document.Knots.Count; i++)
            {
                if (!document.Knots[i].SameGeometry(draft.Knots[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A delete needs no draft, only the target id and the expected revision, which is checked
        /// the same way as for an edit.
        /// </summary>
        private static CommitResult ProcessDelete(CanonicalizationContext context)
        {
            WaterIntent intent = context.Intent;
            PlanDocument target = FindById(context.Registry, intent.TargetPlanId);
            if (target == null)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotFound, "no such plan");
            }
            if (target.Revision != intent.ExpectedRevision)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedStaleRevision,
                    string.Format("plan is at revision {0}, delete expected {1}", target.Revision, intent.ExpectedRevision));
            }

            // The target was just found, so Count is at least 1 and the capacity Count - 1 is
            // never negative.
            List<PlanDocument> next = new List<PlanDocument>(context.Registry.Count - 1);
            foreach (PlanDocument existing in context.Registry)
            {
                if (!existing.PlanId.Equals(target.PlanId))
                {
                    next.Add(existing.Clone());
                }
            }
            // Links from the surviving plans to the deleted one are removed, so no connection
            // names a plan that is gone.
            foreach (PlanDocument document in next)
            {
                document.Connections.RemoveAll(delegate (PlanConnection c) { return c.OtherPlanId.Equals(target.PlanId); });
            }

            List<PlanDocument> resolved = ResolveAll(next, context.OceanLevel);
            // No Document is set because the plan no longer exists.
            return new CommitResult
            {
                RequestId = intent.RequestId,
                Status = CommitStatus.Accepted,
                Changed = true,
                NextRegistry = resolved
            };
        }

        /// <summary>
        /// Returns the first failing reason as text, or null when the draft passes. The checks run
        /// in order, so a draft with too few knots and a NaN half-width reports only the knot
        /// count.
        /// </summary>
        private static string ValidateDraft(PlanDraft draft)
        {
            if (draft == null)
            {
                return "draft is missing";
            }
            if (draft.Kind != PlanKind.Lake && draft.Kind != PlanKind.RiverChain && draft.Kind != PlanKind.RingRiver)
            {
                return "unknown plan kind";
            }
            // Lakes and ring rivers are closed loops and need three knots; an open river chain
            // needs two.
            bool closed = draft.Kind != PlanKind.RiverChain;
            int minimumKnots = closed ? 3 : 2;
            if (draft.Knots.Count < minimumKnots || draft.Knots.Count > MaxKnots)
            {
                return string.Format("needs between {0} and {1} knots", minimumKnots, MaxKnots);
            }
            if (!IsFinitePositive(draft.HalfWidth))
            {
                return "half-width must be finite and positive";
            }
            for (int i = 0; i < draft.Knots.Count; i++)
            {
                PlanKnot knot = draft.Knots[i];
                if (!IsFinite(knot.Pos.X) || !IsFinite(knot.Pos.Y) || !IsFinite(knot.Pos.Z))
                {
                    return string.Format("knot {0} position is not finite", i);
                }
                // A per-knot width is optional, but when present it must be finite and positive,
                // like the plan's half-width.
                if (knot.Width.HasValue && !IsFinitePositive(knot.Width.Value))
                {
                    return string.Format("knot {0} width must be finite and positive", i);
                }
            }
            // The XZ length, including the closing segment for closed kinds, must reach 0.5 m. For
            // example, two knots 0.3 m apart fail, and height differences alone add nothing.
            if (ChainLength(draft.Knots, closed) < MinChainLength)
            {
                return string.Format("the knots span less than {0:0.#} m across", MinChainLength);
            }
            return null;
        }

        /// <summary>
        /// The canonical form of a draft: knots keep their order, their per-knot flags are canonicalized
        /// for the plan's kind and liquid, and the falls are derived afresh from the knot positions.
        /// </summary>
        private static PlanDraft Canonical(PlanDraft draft)
        {
            // A new draft is built rather than the input being changed, so the caller's draft
            // keeps its own fields.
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
            // Pass flow survives only for kinds that carry it, and then only on knots that had it
            // set.
            bool keepsPass = PlanDocument.CarriesPassFlow(draft.Kind);
            // One shared level is computed from all the incoming knots before the loop, and each
            // knot's height is canonicalized against it together with the knot's own height.
            float level = PlanDocument.LakeKnotLevel(draft.Knots);
            int count = draft.Knots.Count;
            for (int index = 0; index < count; index++)
            {
                PlanKnot knot = draft.Knots[index];
                // Segment flow, underground and whitewater take the knot's index and the knot
                // count, so the ends of a chain can be treated apart from its interior. Whitewater
                // also depends on the canonical liquid.
                canonical.Knots.Add(knot.
                    WithHeight(PlanDocument.CanonicalKnotHeight(draft.Kind, knot.Pos.Y, level)).
                    WithPassFlow(keepsPass && knot.PassFlow).
                    WithSegmentFlow(PlanDocument.CanonicalSegmentFlow(draft.Kind, index, count, knot.SegmentFlow)).
                    WithUnderground(PlanDocument.CanonicalUnderground(draft.Kind, index, count, knot.Underground)).
                    WithWhitewater(PlanDocument.CanonicalWhitewater(draft.Kind, canonical.Liquid, index, count, knot.Whitewater)));
            }
            // Falls are derived from the draft's incoming knot positions, not from the
            // height-adjusted canonical knots.
            List<Float3> knotPoints = new List<Float3>(draft.Knots.Count);
            foreach (PlanKnot knot in draft.Knots)
            {
                knotPoints.Add(knot.Pos);
            }
            // Derived fresh, so the draft's own falls are never taken over.
            canonical.Falls.AddRange(FallDetector.Derive(knotPoints, draft.Kind));
            return canonical;
        }

        /// <summary>
        /// Whether the knots' extents, widened by the widest half-width on X and Z, and the chain's length
        /// stay within the span.
        /// </summary>
        private static bool WithinBounds(PlanDraft draft, float maxSpan)
        {
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            // Starts from the plan's half-width and widens to the largest per-knot width, so a
            // single wide knot pads the whole box.
            float maximumHalfWidth = draft.HalfWidth;
            foreach (PlanKnot knot in draft.Knots)
            {
                minX = Math.Min(minX, knot.Pos.X);
                minY = Math.Min(minY, knot.Pos.Y);
                minZ = Math.Min(minZ, knot.Pos.Z);
                maxX = Math.Max(maxX, knot.Pos.X);
                maxY = Math.Max(maxY, knot.Pos.Y);
                maxZ = Math.Max(maxZ, knot.Pos.Z);
                if (knot.Width.HasValue)
                {
                    maximumHalfWidth = Math.Max(maximumHalfWidth, knot.Width.Value);
                }
            }
            // The X and Z extents are padded by the full width on both sides, but the vertical
            // extent is not. For example, knots from x = 0 to x = 100 with half-width 5 give a
            // span of 110 m, well within 512.
            float span = maxX - minX + 2f * maximumHalfWidth;
            float height = maxY - minY;
            float depth = maxZ - minZ + 2f * maximumHalfWidth;
            // All three extents and the chain length must pass; a lake or ring river counts its
            // closing segment in the length.
            return span <= maxSpan && height <= maxSpan && depth <= maxSpan &&
                WithinLength(PointsOf(draft.Knots), draft.Kind != PlanKind.RiverChain, maxSpan);
        }

        /// <summary>
        /// Whether the knot chain's length in the XZ plane stays within MaxLengthPerSpan times the span.
        /// </summary>
        public static bool WithinLength(IReadOnlyList<Float3> knots, bool closed, float maxSpan)
        {
            // A 512 m span gives a 4096 m budget. The loop returns at the first segment that
            // pushes the running total over the budget, so a very long chain is not summed to the
            // end.
            float budget = MaxLengthPerSpan * maxSpan;
            float accumulated = 0f;
            // An open chain has one segment fewer than it has knots; a closed one wraps back to
            // knot 0 through the modulo.
            int segments = closed ? knots.Count : knots.Count - 1;
            for (int index = 0; index < segments; index++)
            {
                Float3 a = knots[index], b = knots[(index + 1) % knots.Count];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                accumulated += (float)Math.Sqrt(dx * dx + dz * dz);
                if (accumulated > budget)
                {
                    return false;
                }
            }
            return true;
        }

        // The chain's length in the XZ plane.
        private static float ChainLength(IReadOnlyList<PlanKnot> knots, bool closed)
        {
            // Same walk as WithinLength but without the early exit. An open chain with a single
            // knot has no segments, so its length is 0.
            float accumulated = 0f;
            int segments = closed ? knots.Count : knots.Count - 1;
            for (int index = 0; index < segments; index++)
            {
                Float3 a = knots[index].Pos, b = knots[(index + 1) % knots.Count].Pos;
                float dx = b.X - a.X, dz = b.Z - a.Z;
                accumulated += (float)Math.Sqrt(dx * dx + dz * dz);
            }
            return accumulated;
        }

        /// <summary>
        /// NaN and both infinities fail.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Zero fails as well, so a zero width is refused just like a negative one.
        /// </summary>
        private static bool IsFinitePositive(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        /// <summary>
        /// Weighs the draft against the other plans without touching the caller's registry; null when it
        /// passes, otherwise the rejection.
        /// </summary>
        private static CommitResult CheckGeometry(
            CanonicalizationContext context,
            PlanDraft draft,
            IReadOnlyList<PlanDocument> others,
            out DraftGeometry geometry)
        {
            // Builds the draft's geometry first, then tests it against each other plan in turn and
            // returns the first rejection. For each pair it decides whether the plans are near at
            // all, whether they connect, whether different liquids meet only where one ends in the
            // other, and whether any remaining water overlap is excused by a body that both
            // already join.
            Guid requestId = context.Intent.RequestId;
            float ocean = context.OceanLevel;
            bool closed = draft.Kind != PlanKind.RiverChain;
            List<Float3> knotPoints = new List<Float3>(draft.Knots.Count);
            foreach (PlanKnot knot in draft.Knots)
            {
                knotPoints.Add(knot.Pos);
            }
            // Per-knot levels come from the stacking rules with the ocean level as baseline; the
            // same array feeds the draft's chain and the connection search.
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
            // A lake's rim is flattened to Y = 0 for the self-intersection test, so only its XZ
            // outline matters. Its water sits at the first knot level, or at the ocean when there
            // are no levels.
            if (draft.Kind == PlanKind.Lake)
            {
                List<Float2> rim = LakeRim(knotPoints);
                List<Float3> rimPoints = new List<Float3>(rim.Count);
                foreach (Float2 point in rim)
                {
                    rimPoints.Add(new Float3(point.X, 0f, point.Y));
                }
                if (SplineValidation.HasSelfIntersection(rimPoints, true))
                {
                    return CommitResult.Reject(requestId, CommitStatus.RejectedSelfIntersection, "spline self-intersects");
                }
                geometry.Water = SplineValidation.WaterFootprint.Lake(rim, knotLevels.Length > 0 ? knotLevels[0] : ocean);
            }
            else
            {
                // Rivers are built into a sampled shape. Both self-tests get the centreline levels
                // along with the samples, so levels take part in the river's self-check, not just
                // its XZ path.
                RiverShape shape = RiverShape.Build(
                    knotPoints,
                    RiverShape.KnotTensions(draft.Knots),
                    RiverShape.KnotHalfWidths(draft.Knots, draft.HalfWidth),
                    closed,
                    draft.Falls,
                    draft.HalfWidth);
                float[] levels = StackRules.CenterlineLevels(draft.Kind, draft.Knots, draft.Falls, shape.Samples, ocean, draft.Liquid);
                if (SplineValidation.HasSelfIntersection(shape.Samples, closed, levels))
                {
                    return CommitResult.Reject(requestId, CommitStatus.RejectedSelfIntersection, "spline self-intersects");
                }
                if (SplineValidation.SweptRibbonSelfOverlaps(shape.Samples, shape.InterpolatedHalfWidths, closed, shape.SectionRights, levels))
                {
                    return CommitResult.Reject(requestId, CommitStatus.RejectedSelfIntersection, "river surface overlaps itself");
                }
                geometry.Water = SplineValidation.WaterFootprint.River(shape.Samples, shape.HalfWidths, levels);
                // The draft's chain water is built from ContactDocument's resolved copy of the
                // draft together with the shape just built.
                geometry.Side.Chain.Water = ConnectionFinder.RiverWater.Of(ContactDocument(context, draft), shape);
            }

            // The contacts are built lazily on the first pair of different liquids and then reused
            // for every later such pair.
            List<LiquidContact> contacts = null;
            Guid contactsId = Guid.Empty;
            // The draft's boxes are computed once; each other plan's boxes are computed from its
            // knots in its own iteration.
            List<BoxXZ> bounds = BoxXZ.Of(geometry.Water);
            // Each committed plan's water is built once, on first use.
            Dictionary<Guid, SplineValidation.WaterFootprint> committed = new Dictionary<Guid, SplineValidation.WaterFootprint>();
            Func<PlanDocument, SplineValidation.WaterFootprint> committedWater = delegate (PlanDocument document)
            {
                SplineValidation.WaterFootprint water;
                if (!committed.TryGetValue(document.PlanId, out water))
                {
                    water = WaterOf(document, ocean);
                    committed.Add(document.PlanId, water);
                }
                return water;
            };
            // For a proposal, others is the full registry; for an edit, it is the registry without
            // the target.
            foreach (PlanDocument other in others)
            {
                ChainSide otherSide = geometry.Others.Of(other);
                // Proximity classifies the two knot chains, with their levels, within
                // OverlapRadius. The water test in the condition below catches pairs whose knots
                // are far apart but whose surfaces still touch.
                SplineValidation.Overlap proximity = SplineValidation.ClassifyOverlap(
                    knotPoints, closed, knotLevels, otherSide.Chain.Points, otherSide.Chain.Closed, otherSide.Chain.Levels, context.OverlapRadius);
                // Without a proximity class, only overlapping water keeps the pair in play.
                if (proximity == SplineValidation.Overlap.None &&
                    !(BoxXZ.AnyMeet(bounds, BoxXZ.Bound(other, otherSide.Polygon)) &&
                      SplineValidation.WaterOverlapsUnstacked(geometry.Water, committedWater(other))))
                {
                    continue;
                }

                // Liquids are compared in canonical form, so variants that canonicalize alike
                // count as the same liquid.
                bool leveled = Liquids.Canonical(other.Liquid) == geometry.Liquid;
                // A connection between bodies of the same liquid is no overlap.
                if (leveled && (DraftKnotConnects(geometry, otherSide, context.ConnectRadius) ||
                                OtherKnotConnects(geometry.Side, other, otherSide.KnotLevels, context.ConnectRadius)))
                {
                    continue;
                }

                // The prefix is empty for the same liquid, so those rejection messages start
                // directly with the overlap text.
                string clash = leveled ? string.Empty : LiquidClash(geometry.Liquid, other.Liquid);
                if (!leveled)
                {
                    // Different liquids may meet only where one ends in the other.
                    if (contacts == null)
                    {
                        PlanDocument contact = ContactDocument(context, draft);
                        // The search runs over every other plan plus the draft under its contact
                        // id, so contacts between the draft and a given plan can be looked up by
                        // their id pair.
                        contacts = LiquidContacts.Find(new List<PlanDocument>(others) { contact }, ocean);
                        contactsId = contact.PlanId;
                    }
                    List<LiquidContact> meeting = LiquidContacts.Between(contacts, contactsId, other.PlanId);
                    if (meeting.Count > 0)
                    {
                        // With a meeting point, the overlap test is given sample pairs where
                        // either centre lies in a contact stretch as the excused ones. If nothing
                        // else overlaps, the pair is accepted; otherwise it is refused. Without a
                        // meeting point, the pair falls through to the checks below.
                        if (!SplineValidation.WaterOverlapsUnstacked(geometry.Water, committedWater(other),
                            delegate (SplineValidation.WaterSample a, SplineValidation.WaterSample b)
                            {
                                return meeting.Exists(delegate (LiquidContact c) { return c.InStretch(a.Centre) || c.InStretch(b.Centre); });
                            }))
                        {
                            continue;
                        }
                        return CommitResult.Reject(requestId, CommitStatus.RejectedOverlap,
                            clash + "overlaps plan " + other.PlanId.ToString("N") + " away from where it ends in it");
                    }
                }

                // The shared-body exemption exists only for same-liquid pairs; a different-liquid
                // pair continues with none.
                Func<SplineValidation.WaterSample, SplineValidation.WaterSample, bool> sharedBody = leveled
                    ? SharedBodyWater(geometry, other, others, context.ConnectRadius, committedWater)
                    : null;
                // A Near pair that does not connect is refused, unless every overlapping sample
                // pair lies in a body that both plans link to.
                if (proximity == SplineValidation.Overlap.Near)
                {
                    // Overlap inside a body both already connect to is excused.
                    if (sharedBody != null && !SplineValidation.WaterOverlapsUnstacked(geometry.Water, committedWater(other), sharedBody))
                    {
                        continue;
                    }

                    return CommitResult.Reject(requestId, CommitStatus.RejectedOverlap,
                        clash + "overlaps plan " + other.PlanId.ToString("N") + " without connecting");
                }

                // Reached for None pairs whose boxes and water met, and for Stacked pairs. Overlap
                // that the shared-body test does not excuse is refused, with the message chosen by
                // the proximity class.
                if (SplineValidation.WaterOverlapsUnstacked(geometry.Water, committedWater(other), sharedBody))
                {
                    string detail = proximity != SplineValidation.Overlap.Stacked
                        ? "overlaps plan " + other.PlanId.ToString("N") + "'s water without connecting"
                        : string.Format("passes within {0:0.0} m of plan ", 2.5f) + other.PlanId.ToString("N") + "'s water";
                    return CommitResult.Reject(requestId, CommitStatus.RejectedOverlap, clash + detail);
                }
            }
            // Null means the draft may commit. The geometry out parameter is filled either way and
            // feeds the connection search.
            return null;
        }

        /// <summary>
        /// A test for whether a pair of draft water samples lies inside a body of the same liquid that is
        /// linked to the other plan and that the draft connects to, or null when there is none.
        /// </summary>
        private static Func<SplineValidation.WaterSample, SplineValidation.WaterSample, bool> SharedBodyWater(
            DraftGeometry geometry,
            PlanDocument other,
            IReadOnlyList<PlanDocument> registry,
            float connectRadius,
            Func<PlanDocument, SplineValidation.WaterFootprint> waterOf)
        {
            // Lakes never take the exemption, whether as the draft or as the other plan.
            if (geometry.Kind == PlanKind.Lake || other.Kind == PlanKind.Lake)
            {
                return null;
            }

            List<SplineValidation.WaterFootprint> bodies = null;
            foreach (PlanDocument body in registry)
            {
                // A candidate body must be a plan other than the other one, linked to it in either
                // direction, of the draft's liquid, and reached by at least one of the draft's
                // knots.
                if (ReferenceEquals(body, other) || !Linked(other, body) || Liquids.Canonical(body.Liquid) != geometry.Liquid)
                {
                    continue;
                }
                ChainSide bodySide = geometry.Others.Of(body);
                if (!DraftKnotConnects(geometry, bodySide, connectRadius))
                {
                    continue;
                }
                if (bodies == null)
                {
                    bodies = new List<SplineValidation.WaterFootprint>();
                }
                // A lake body uses its cached rim polygon at its primary level; a river body uses
                // its cached water footprint.
                bodies.Add(body.Kind == PlanKind.Lake
                    ? SplineValidation.WaterFootprint.Lake(bodySide.Polygon, body.PrimaryLevel)
                    : waterOf(body));
            }
            if (bodies == null)
            {
                return null;
            }

            // The returned test is true when both samples' levels connect to a body's level and at
            // least one sample reaches that body. For a lake, reaching means a sample disc reaches
            // the polygon; for a river, it means meeting one of the river's sample discs whose
            // level connects.
            return delegate (SplineValidation.WaterSample a, SplineValidation.WaterSample b)
            {
                foreach (SplineValidation.WaterFootprint body in bodies)
                {
                    if (body.Polygon != null)
                    {
                        // Because && binds before ||, a polygon body is skipped when either level
                        // fails to connect or when neither disc reaches the polygon.
                        if (!StackRules.Connects(a.Level, body.PolygonLevel) || !StackRules.Connects(b.Level, body.PolygonLevel) ||
                            !SplineValidation.DiscReaches(a.Centre, a.HalfWidth, body.Polygon) && !SplineValidation.DiscReaches(b.Centre, b.HalfWidth, body.Polygon))
                        {
                            continue;
                        }
                        return true;
                    }
                    for (int sample = 0; sample < body.Samples.Count; sample++)
                    {
                        float level = body.Levels[sample];
                        if (!StackRules.Connects(a.Level, level) || !StackRules.Connects(b.Level, level))
                        {
                            continue;
                        }
                        if (DiscsMeet(a, body.Samples[sample], body.HalfWidths[sample]) ||
                            DiscsMeet(b, body.Samples[sample], body.HalfWidths[sample]))
                        {
                            return true;
                        }
                    }
                }
                return false;
            };
        }

        /// <summary>
        /// The comparison is strict, so discs whose centres are exactly the summed half-widths
        /// apart do not meet. For example, half-widths 2 and 3 with centres 5 m apart in XZ give 25
        /// &lt; 25, which is false. Heights are ignored.
        /// </summary>
        private static bool DiscsMeet(SplineValidation.WaterSample sample, Float3 centre, float halfWidth)
        {
            float touch = sample.HalfWidth + halfWidth;
            float dx = sample.Centre.X - centre.X;
            float dz = sample.Centre.Z - centre.Z;
            return dx * dx + dz * dz < touch * touch;
        }

        /// <summary>
        /// The uncommitted draft as a resolved plan. An edit keeps its target's id; a proposal takes the
        /// propose id, or the preview id when there is none.
        /// </summary>
        private static PlanDocument ContactDocument(CanonicalizationContext context, PlanDraft draft)
        {
            // An edit reuses the target's id, so contacts are found under the same id the
            // committed plan has.
            PlanDocument document = new PlanDocument
            {
                PlanId = context.Intent.Kind == IntentKind.Edit
                    ? context.Intent.TargetPlanId
                    : (context.ProposeId ?? PreviewIds.NewBody),
                Kind = draft.Kind,
                HalfWidth = draft.HalfWidth,
                Liquid = Liquids.Canonical(draft.Liquid)
            };
            document.Knots.AddRange(draft.Knots);
            // Falls are copied only for rivers; a lake document gets none.
            if (draft.Kind != PlanKind.Lake)
            {
                document.Falls.AddRange(draft.Falls);
            }
            // ResolveAll fills the document's levels in place; its return value, the same
            // one-element list, is not needed.
            ResolveAll(new List<PlanDocument> { document }, context.OceanLevel);
            return document;
        }

        /// <summary>"lava never joins water: "; names each side by its liquid.</summary>
        private static string LiquidClash(Liquid draft, Liquid other)
        {
            // Any liquid whose canonical form is not lava is named water, so both sides can read
            // water only if the caller passes two non-lava liquids.
            return Name(draft) + " never joins " + Name(other) + ": ";
        }

        private static string Name(Liquid liquid) { return Liquids.Canonical(liquid) == Liquid.Lava ? "lava" : "water"; }

        /// <summary>
        /// A link counts in either direction, so a connection stored on only one of the two plans
        /// is enough.
        /// </summary>
        private static bool Linked(PlanDocument a, PlanDocument b)
        {
            return a.Connections.Exists(delegate (PlanConnection c) { return c.OtherPlanId.Equals(b.PlanId); }) ||
                   b.Connections.Exists(delegate (PlanConnection c) { return c.OtherPlanId.Equals(a.PlanId); });
        }

        /// <summary>The committed plan's water: a lake's rim at its level, or a river's sweep with its levels.</summary>
        private static SplineValidation.WaterFootprint WaterOf(PlanDocument document, float oceanLevel)
        {
            if (document.Kind == PlanKind.Lake)
            {
                return SplineValidation.WaterFootprint.Lake(LakeRim(PointsOf(document)), document.PrimaryLevel);
            }
            RiverShape shape = RiverShape.FromDocument(document);
            return SplineValidation.WaterFootprint.River(
                shape.Samples, shape.HalfWidths, StackRules.CenterlineLevels(document, shape.Samples, oceanLevel));
        }

        /// <summary>
        /// The XZ rectangle bounding a document's committed footprint.
        /// </summary>
        internal static void WaterBound(PlanDocument document, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // No polygon is passed, so even a lake is bounded by its knot segments, and entry 0 is
            // their union. A plan with fewer than two knots yields the empty box, with infinite,
            // inverted extents.
            BoxXZ.Bound(document, null)[0].Extents(out minX, out minZ, out maxX, out maxZ);
        }

        /// <summary>
        /// The lake's rim polygon in the XZ plane, derived from its knots.
        /// </summary>
        private static List<Float2> LakeRim(IReadOnlyList<Float3> knotPoints)
        {
            // Float2.Y holds the world Z here, as in every XZ polygon in this class.
            List<Float2> points = new List<Float2>(knotPoints.Count);
            foreach (Float3 point in knotPoints)
            {
                points.Add(new Float2(point.X, point.Z));
            }
            return LakePolygon.Rim(points);
        }

        /// <summary>Whether the knot is the first or last of an open river chain.</summary>
        private static bool IsRiverEnd(PlanKind kind, int k, int count)
        {
            // Lakes and ring rivers have no ends. In a five-knot chain, for example, knots 0 and 4
            // are the ends.
            return kind == PlanKind.RiverChain && (k == 0 || k == count - 1);
        }

        private static ChainSide BuildChainSide(PlanKind kind, IReadOnlyList<Float3> knotPoints, IReadOnlyList<float> knotLevels)
        {
            // Every rim point gets the first knot's level, so a lake's chain is flat. When
            // RimChain returns null, the method throws instead.
            if (kind == PlanKind.Lake)
            {
                ConnectionFinder.Chain rim = LakePolygon.RimChain(knotPoints) ??
                    throw new ArgumentException("lakes need at least three knots", "knotPoints");
                float[] levels = new float[rim.Points.Count];
                for (int index = 0; index < levels.Length; index++)
                {
                    levels[index] = knotLevels[0];
                }
                rim.Levels = levels;
                return new ChainSide { Chain = rim, Polygon = rim.Polygon, KnotLevels = knotLevels };
            }
            // A ring river's chain wraps around. Neither river kind gets a polygon, so only lakes
            // take part in the inside-the-polygon tests.
            bool closed = kind != PlanKind.RiverChain;
            return new ChainSide { Chain = new ConnectionFinder.Chain(knotPoints, closed) { Levels = knotLevels }, KnotLevels = knotLevels };
        }

        private static List<Float3> PointsOf(PlanDocument document)
        {
            return PointsOf(document.Knots);
        }

        private static List<Float3> PointsOf(List<PlanKnot> knots)
        {
            List<Float3> points = new List<Float3>(knots.Count);
            foreach (PlanKnot knot in knots)
            {
                points.Add(knot.Pos);
            }
            return points;
        }

        /// <summary>
        /// Whether any draft knot connects to the other plan's chain.
        /// </summary>
        private static bool DraftKnotConnects(DraftGeometry draft, ChainSide otherSide, float connectRadius)
        {
            // FindNearest searches an array of chains, so a one-element array is used. Each draft
            // knot is tried with its own level and end flag, and the method stops at the first
            // hit.
            ConnectionFinder.Chain[] chains = { otherSide.Chain };
            int count = draft.KnotPoints.Count;
            for (int k = 0; k < count; k++)
            {
                if (ConnectionFinder.FindNearest(draft.KnotPoints[k], chains, connectRadius, draft.KnotLevels[k], IsRiverEnd(draft.Kind, k, count)).HasValue)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The reverse test tries each of the other plan's knots against the draft's chain. When
        /// the draft is a lake, it also tests whether the knot lies inside the rim at a level that
        /// connects with the lake's.
        /// </summary>
        private static bool OtherKnotConnects(ChainSide draftSide, PlanDocument other, IReadOnlyList<float> otherLevels, float connectRadius)
        {
            ConnectionFinder.Chain[] chains = { draftSide.Chain };
            int count = other.Knots.Count;
            for (int k = 0; k < count; k++)
            {
                Float3 point = other.Knots[k].Pos;
                if (ConnectionFinder.FindNearest(point, chains, connectRadius, otherLevels[k], IsRiverEnd(other.Kind, k, count)).HasValue)
                {
                    return true;
                }
                if (draftSide.Polygon != null && LakePolygon.Contains(new Float2(point.X, point.Z), draftSide.Polygon) && StackRules.Connects(otherLevels[k], draftSide.Chain.LevelAt(0)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The committed connections for a plan about to commit, at most one per other plan.</summary>
        private static Dictionary<Guid, PlanConnection> DeriveConnections(DraftGeometry draft, IReadOnlyList<PlanDocument> registry, float connectRadius)
        {
            // Three dictionaries keyed by the other plan's id hold the current best link, its
            // squared XZ distance and whether it is an end link, so at most one connection per
            // plan survives.
            Dictionary<Guid, PlanConnection> best = new Dictionary<Guid, PlanConnection>();
            Dictionary<Guid, float> bestScore = new Dictionary<Guid, float>();
            Dictionary<Guid, bool> bestEnd = new Dictionary<Guid, bool>();
            // An end link replaces a non-end one and is never replaced by one; otherwise the lower score
            // wins, and on an exact tie the lower kind rank does.
            void Consider(Guid otherId, PlanConnectKind kind, Float3 localPoint, Float3 remotePoint, bool end)
            {
                // The score is the squared XZ distance between the two points; height does not
                // enter it.
                float score = Float2.DistanceSquared(new Float2(localPoint.X, localPoint.Z), new Float2(remotePoint.X, remotePoint.Z));
                float existing;
                if (!bestScore.TryGetValue(otherId, out existing))
                {
                    existing = float.PositiveInfinity;
                }
                bool existingEnd;
                existingEnd = bestEnd.TryGetValue(otherId, out existingEnd) && existingEnd;
                int rank = KindRank(kind);
                // When the end status differs from the stored link's, the score is ignored. An end
                // link replaces a non-end one even when it is farther away, and a non-end
                // candidate is dropped. For example, a non-end link at score 1 is replaced by an
                // end link at score 9, which no later non-end link can displace.
                if (end != existingEnd && !float.IsPositiveInfinity(existing))
                {
                    if (end)
                    {
                        bestScore[otherId] = score;
                        bestEnd[otherId] = true;
                        best[otherId] = new PlanConnection(otherId, kind, localPoint, remotePoint);
                    }
                    return;
                }
                // With the same end status, a strictly smaller score replaces the stored link. On
                // an exact tie, a Knot or Interior link (rank 0) replaces a ChainProjection (rank
                // 2), but not the other way round.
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

            ConnectionFinder.Chain[] singleChain = new ConnectionFinder.Chain[1];
            int draftCount = draft.KnotPoints.Count;
            foreach (PlanDocument document in registry)
            {
                // Plans of another liquid never get a connection, whatever their distance.
                if (Liquids.Canonical(document.Liquid) != draft.Liquid)
                {
                    continue;
                }
                ChainSide otherSide = draft.Others.Of(document);
                IReadOnlyList<float> otherLevels = otherSide.KnotLevels;
                // Only links between two rivers count as ends.
                bool endOnly = draft.Kind != PlanKind.Lake && document.Kind != PlanKind.Lake;
                // The one-slot array is reused: first it holds the other plan's chain for our
                // knots, then our chain for theirs.
                singleChain[0] = otherSide.Chain;

                // Our knot against their chain.
                for (int k = 0; k < draftCount; k++)
                {
                    Float3 point = draft.KnotPoints[k];
                    bool end = IsRiverEnd(draft.Kind, k, draftCount);
                    ConnectionFinder.Candidate? candidate = ConnectionFinder.FindNearest(point, singleChain, connectRadius, draft.KnotLevels[k], end);
                    if (candidate.HasValue)
                    {
                        // localPoint is always on the draft and remotePoint on the other plan, in
                        // both loops.
                        Consider(document.PlanId, MapKind(candidate.Value.Kind), point, candidate.Value.Point, endOnly && end);
                    }
                }
                // Their knot against our chain.
                singleChain[0] = draft.Side.Chain;
                {
                    int otherCount = document.Knots.Count;
                    for (int k = 0; k < otherCount; k++)
                    {
                        Float3 point = document.Knots[k].Pos;
                        bool end = IsRiverEnd(document.Kind, k, otherCount);
                        ConnectionFinder.Candidate? candidate = ConnectionFinder.FindNearest(point, singleChain, connectRadius, otherLevels[k], end);
                        if (candidate.HasValue)
                        {
                            // The arguments are swapped here so that the draft-side point still
                            // comes first.
                            Consider(document.PlanId, MapKind(candidate.Value.Kind), candidate.Value.Point, point, endOnly && end);
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Any kind other than ChainProjection or Interior maps to Knot.
        /// </summary>
        private static PlanConnectKind MapKind(ConnectionFinder.ConnectKind kind)
        {
            return kind == ConnectionFinder.ConnectKind.ChainProjection ? PlanConnectKind.ChainProjection
                : kind == ConnectionFinder.ConnectKind.Interior ? PlanConnectKind.Interior
                : PlanConnectKind.Knot;
        }

        /// <summary>The lower rank wins a tie; a chain projection ranks above every other kind.</summary>
        private static int KindRank(PlanConnectKind kind)
        {
            // Knot and Interior share rank 0, so a tie between them keeps whichever was considered
            // first.
            return kind == PlanConnectKind.ChainProjection ? 2 : 0;
        }

        /// <summary>
        /// Existing plans are cloned and the new plan appended last, so the list is not sorted;
        /// Fold re-sorts it. Any connection naming an id absent from the new registry is dropped
        /// from every plan, and then levels are resolved for all plans.
        /// </summary>
        private static List<PlanDocument> BuildNextRegistry(IReadOnlyList<PlanDocument> registry, PlanDocument added, float oceanLevel)
        {
            List<PlanDocument> next = new List<PlanDocument>(registry.Count + 1);
            foreach (PlanDocument document in registry)
            {
                next.Add(document.Clone());
            }
            next.Add(added);
            foreach (PlanDocument document in next)
            {
                document.Connections.RemoveAll(delegate (PlanConnection c) { return !Exists(next, c.OtherPlanId); });
            }
            return ResolveAll(next, oceanLevel);
        }

        /// <summary>
        /// Recomputes every plan's per-reach levels: the lowest knot height of the reach (of any knot for a
        /// lake), snapped to the ocean where the ocean merge policy says so, and the ocean level when no
        /// finite height is found.
        /// </summary>
        public static List<PlanDocument> ResolveAll(List<PlanDocument> registry, float oceanLevel)
        {
            // Mutates each document's Levels in place and returns the same list. Levels are
            // cleared first, so calling it twice gives the same result.
            foreach (PlanDocument document in registry)
            {
                document.Levels.Clear();
                for (int reach = 0; reach < document.ReachCount; reach++)
                {
                    // For example, a reach whose knots sit at Y 12, 9.5 and 11 gets a hint of 9.5,
                    // unless the ocean policy snaps it to the ocean level.
                    float hint = ReachHint(document, reach);
                    if (OceanMergePolicy.ShouldSnapToOcean(document.Liquid, hint, oceanLevel))
                    {
                        hint = oceanLevel;
                    }
                    // A reach with no knots leaves the hint at +infinity, and a NaN height
                    // propagates through Math.Min; both cases fall back to the ocean level.
                    if (float.IsInfinity(hint) || float.IsNaN(hint))
                    {
                        hint = oceanLevel;
                    }
                    document.Levels.Add(hint);
                }
            }
            return registry;
        }

        private static float ReachHint(PlanDocument doc, int reach)
        {
            float hint = float.PositiveInfinity;
            for (int k = 0; k < doc.Knots.Count; k++)
            {
                // For a lake every knot counts toward each reach; for a river, ReachOfKnot selects
                // the knots of this reach.
                if (doc.Kind == PlanKind.Lake || doc.ReachOfKnot(k) == reach)
                {
                    hint = Math.Min(hint, doc.Knots[k].Pos.Y);
                }
            }
            return hint;
        }

        /// <summary>
        /// A linear scan that returns the first match, or null; Exists is built on it.
        /// </summary>
        private static PlanDocument FindById(IReadOnlyList<PlanDocument> registry, Guid id)
        {
            foreach (PlanDocument document in registry)
            {
                if (document.PlanId.Equals(id))
                {
                    return document;
                }
            }
            return null;
        }

        private static bool Exists(IReadOnlyList<PlanDocument> registry, Guid id)
        {
            return FindById(registry, id) != null;
        }

        /// <summary>
        /// The draft's derived geometry, built once and shared by the overlap checks and the connection
        /// derivation.
        /// </summary>
        private sealed class DraftGeometry
        {
            public PlanKind Kind;
            public List<Float3> KnotPoints;
            /// <summary>
            /// One level per knot, in knot order; the connection searches index it by knot index.
            /// </summary>
            public float[] KnotLevels;
            public bool Closed;
            /// <summary>
            /// The draft's own chain side, searched when other plans' knots are tested against the
            /// draft.
            /// </summary>
            public ChainSide Side;
            public SplineValidation.WaterFootprint Water;
            public Liquid Liquid;
            /// <summary>
            /// A per-check cache of the other plans' chain sides, keyed by plan id.
            /// </summary>
            public Sides Others;
        }

        /// <summary>
        /// XZ rectangles covering a footprint. The first entry bounds the whole footprint; the rest bound
        /// its pieces, so a pair that cannot meet at all is culled with one test.
        /// </summary>
        private readonly struct BoxXZ
        {
            // Samples per piece of a sampled sweep.
            private const int PieceSamples = 8;
            // A little extra width so an edge lying exactly on the band is not lost to rounding.
            private const float Slack = 0.05f;

            /// <summary>
            /// An empty box has min +infinity and max −infinity, so Meets is false against any box,
            /// and a Union with it returns the other box.
            /// </summary>
            private readonly float minX, minZ, maxX, maxZ;

            private BoxXZ(float minX, float minZ, float maxX, float maxZ)
            {
                this.minX = minX;
                this.minZ = minZ;
                this.maxX = maxX;
                this.maxZ = maxZ;
            }

            private static BoxXZ Empty
            {
                get { return new BoxXZ(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity); }
            }

            private BoxXZ Union(BoxXZ o)
            {
                return new BoxXZ(
                    Math.Min(minX, o.minX), Math.Min(minZ, o.minZ),
                    Math.Max(maxX, o.maxX), Math.Max(maxZ, o.maxZ));
            }

            /// <summary>
            /// Grows the box to take in a point padded by grow on both X and Z.
            /// </summary>
            private BoxXZ Add(float x, float z, float grow)
            {
                return new BoxXZ(
                    Math.Min(minX, x - grow), Math.Min(minZ, z - grow),
                    Math.Max(maxX, x + grow), Math.Max(maxZ, z + grow));
            }

            public void Extents(out float minX, out float minZ, out float maxX, out float maxZ)
            {
                minX = this.minX;
                minZ = this.minZ;
                maxX = this.maxX;
                maxZ = this.maxZ;
            }

            /// <summary>
            /// The intervals are closed, so boxes that share only an edge still meet.
            /// </summary>
            private bool Meets(BoxXZ other)
            {
                return minX <= other.maxX && other.minX <= maxX && minZ <= other.maxZ && other.minZ <= maxZ;
            }

            public static bool AnyMeet(List<BoxXZ> a, List<BoxXZ> b)
            {
                // Whole footprints first; pieces only when those meet.
                if (!a[0].Meets(b[0]))
                {
                    return false;
                }
                // When a holds only its whole box, index 0 serves as its single piece; otherwise
                // pieces start at 1. Each piece of a is tested against b's whole box before b's
                // pieces.
                for (int i = a.Count == 1 ? 0 : 1; i < a.Count; i++)
                {
                    if (!a[i].Meets(b[0]))
                    {
                        continue;
                    }
                    for (int j = b.Count == 1 ? 0 : 1; j < b.Count; j++)
                    {
                        if (a[i].Meets(b[j]))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>A footprint's water: its polygon, or its samples grown by their half-widths in pieces.</summary>
            public static List<BoxXZ> Of(SplineValidation.WaterFootprint water)
            {
                // A polygon footprint yields a single whole box from its vertices, with no padding
                // and no pieces.
                List<BoxXZ> boxes = new List<BoxXZ> { Empty };
                if (water.Polygon != null)
                {
                    foreach (Float2 vertex in water.Polygon)
                    {
                        boxes[0] = boxes[0].Add(vertex.X, vertex.Y, 0f);
                    }
                    return boxes;
                }
                BoxXZ part = Empty;
                for (int sample = 0; sample < water.Samples.Count; sample++)
                {
                    part = part.Add(water.Samples[sample].X, water.Samples[sample].Z, water.HalfWidths[sample]);
                    // A piece closes every PieceSamples samples and at the last sample. For
                    // example, 20 samples close pieces at indices 7, 15 and 19, giving the whole
                    // box plus three pieces.
                    if (sample % PieceSamples == PieceSamples - 1 || sample == water.Samples.Count - 1)
                    {
                        boxes.Add(part);
                        boxes[0] = boxes[0].Union(part);
                        // The next piece is seeded with the closing sample, so consecutive pieces
                        // share it and no gap opens between them.
                        part = Empty.Add(water.Samples[sample].X, water.Samples[sample].Z, water.HalfWidths[sample]);
                    }
                }
                return boxes;
            }

            /// <summary>
            /// A lake's polygon bounds itself; anything else gets one box per knot segment, widened by the
            /// spline's possible swing, the widest half-width and a little slack.
            /// </summary>
            public static List<BoxXZ> Bound(PlanDocument document, IReadOnlyList<Float2> polygon)
            {
                // Entry 0 grows to the union of every segment box appended after it.
                List<BoxXZ> boxes = new List<BoxXZ> { Empty };
                if (polygon != null)
                {
                    foreach (Float2 vertex in polygon)
                    {
                        boxes[0] = boxes[0].Add(vertex.X, vertex.Y, 0f);
                    }
                    return boxes;
                }

                List<PlanKnot> knots = document.Knots;
                int n = knots.Count;
                bool closed = document.IsClosed;
                // Fewer than two knots gives only the empty whole box, which meets nothing.
                if (n < 2)
                {
                    return boxes;
                }
                // The plan's widest half-width pads every segment, not only the segments near the
                // wide knot.
                float halfWidth = document.HalfWidth;
                foreach (PlanKnot knot in knots)
                {
                    if (knot.Width.HasValue && knot.Width.Value > halfWidth)
                    {
                        halfWidth = knot.Width.Value;
                    }
                }
                int segments = closed ? n : n - 1;
                for (int segment = 0; segment < segments; segment++)
                {
                    int i0 = segment;
                    int i1 = (segment + 1) % n;
                    Float3 p0 = knots[i0].Pos;
                    Float3 p1 = knots[i1].Pos;
                    Float3 chord = p1 - p0;
                    // At an open end the missing neighbour's offset is the chord itself.
                    bool hasBefore = closed || i0 > 0;
                    bool hasAfter = closed || i1 < n - 1;
                    // In an open chain, the first segment's before offset and the last segment's
                    // after offset fall back to the chord.
                    Float3 before = hasBefore ? p0 - knots[(i0 + n - 1) % n].Pos : chord;
                    Float3 after = hasAfter ? knots[(i1 + 1) % n].Pos - p1 : chord;
                    float dtIn = Interval(before);
                    float dtSeg = Interval(chord);
                    float dtOut = Interval(after);
                    // Missing tensions default to 0.5, and the larger of the two clamped tensions
                    // is used for the whole segment.
                    float tension = Math.Max(
                        SplineEval.ClampTension(knots[i0].Tension.GetValueOrDefault(0.5f)),
                        SplineEval.ClampTension(knots[i1].Tension.GetValueOrDefault(0.5f)));
                    // Tangent weights for unequal knot intervals at the segment's head and end.
                    float headBefore = tension * dtSeg * dtSeg / (dtIn * (dtIn + dtSeg));
                    float headChord = tension * dtIn / (dtIn + dtSeg);
                    float endChord = tension * dtOut / (dtSeg + dtOut);
                    float endAfter = tension * dtSeg * dtSeg / (dtOut * (dtSeg + dtOut));
                    float spanX = Math.Abs(before.X) * headBefore + Math.Abs(chord.X) * headChord;
                    float spanZ = Math.Abs(before.Z) * headBefore + Math.Abs(chord.Z) * headChord;
                    float spanX1 = Math.Abs(chord.X) * endChord + Math.Abs(after.X) * endAfter;
                    float spanZ1 = Math.Abs(chord.Z) * endChord + Math.Abs(after.Z) * endAfter;
                    // Beside a fall the tangent's direction is not bound per axis, so its full length counts.
                    if (FallAt(document, segment - 1, segments, closed))
                    {
                        // The full XZ length bounds both axes at once. For example, a before
                        // offset of (3, 4) contributes 5 to each axis instead of 3 and 4.
                        spanX = spanZ = Length(before) * headBefore + Length(chord) * headChord;
                    }
                    if (FallAt(document, segment + 1, segments, closed))
                    {
                        spanX1 = spanZ1 = Length(chord) * endChord + Length(after) * endAfter;
                    }
                    // Take an open two-knot plan from (0,0,0) to (10,0,0) with half-width 2 and
                    // default tension. Every interval is √10, every weight is 0.25 and spanX is 5,
                    // so boxHalfX = 1.25 + 2 + 0.05 = 3.3 and the box runs from x −3.3 to 13.3.
                    // SpanZ is 0, so Z runs ±2.05.
                    float boxHalfX = 0.25f * System.Math.Max(spanX, spanX1) + halfWidth + Slack;
                    float boxHalfZ = 0.25f * System.Math.Max(spanZ, spanZ1) + halfWidth + Slack;
                    BoxXZ part = new BoxXZ(
                        Math.Min(p0.X, p1.X) - boxHalfX, Math.Min(p0.Z, p1.Z) - boxHalfZ,
                        Math.Max(p0.X, p1.X) + boxHalfX, Math.Max(p0.Z, p1.Z) + boxHalfZ);
                    boxes.Add(part);
                    boxes[0] = boxes[0].Union(part);
                }
                return boxes;
            }

            // The square root of the chord's XZ length, floored so a degenerate chord never divides by zero.
            private static float Interval(Float3 chord)
            {
                // A chord of XZ length 16 gives 4; a zero or NaN length gives the 0.001 floor.
                float length = (float)Math.Sqrt(Length(chord));
                return length > 0.001f && !float.IsNaN(length) ? length : 0.001f;
            }

            /// <summary>
            /// Height is ignored; only X and Z count.
            /// </summary>
            private static float Length(Float3 v)
            {
                return (float)Math.Sqrt(v.X * v.X + v.Z * v.Z);
            }

            private static bool FallAt(PlanDocument document, int segment, int segments, bool closed)
            {
                if (closed)
                {
                    // A closed plan wraps indices, so −1 becomes segments − 1; for an open plan,
                    // an index out of range has no fall.
                    segment = ((segment % segments) + segments) % segments;
                }
                // Falls are looked up by segment index.
                return segment >= 0 && segment < segments && document.Falls.Contains(segment);
            }
        }

        private sealed class ChainSide
        {
            public ConnectionFinder.Chain Chain;
            // Non-null for a lake; inside it, a knot connects (or is connected to) as a surface.
            public IReadOnlyList<Float2> Polygon;
            /// <summary>
            /// One level per knot of this plan, used when its knots are searched against the
            /// draft's chain.
            /// </summary>
            public IReadOnlyList<float> KnotLevels;
        }

        /// <summary>
        /// Each committed plan's chain side, built once per check and shared by every test that needs it.
        /// </summary>
        private sealed class Sides
        {
            private readonly Dictionary<Guid, ChainSide> sides = new Dictionary<Guid, ChainSide>();

            public ChainSide Of(PlanDocument document)
            {
                ChainSide side;
                if (!sides.TryGetValue(document.PlanId, out side))
                {
                    // Built on first request from the committed document's knots and stacking
                    // levels, then reused for the rest of the check.
                    side = BuildChainSide(document.Kind, PointsOf(document), StackRules.KnotLevels(document));
                    // The chain's water comes from the document itself, with null where the
                    // draft's path passes its freshly built shape.
                    side.Chain.Water = ConnectionFinder.RiverWater.Of(document, null);
                    sides.Add(document.PlanId, side);
                }
                return side;
            }
        }
    }
}
