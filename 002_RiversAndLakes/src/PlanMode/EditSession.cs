using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Rendering;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>Plan mode's state for changing an applied river: which plan is being changed and its latest host-confirmed shape. Every visible edit is a <see cref="SplineDraft"/> until the player explicitly re-applies it.</summary>
    internal static class EditSession
    {
        // Each request id is kept on the submitting entry until the host's verdict
        // names it: a verdict for an older request closes nothing and reaches no
        // callback.

        /// <summary>The selected water's workspace entry — null when nothing is selected
        /// or the selection is the new-river draft.</summary>
        private static BodyEntry Entry
        {
            get
            {
                var entry = Workspace.Selected;
                // The new-river entry is excluded, so every member here acts only on applied
                // water.
                return entry != null && !entry.IsNew ? entry : null;
            }
        }

        /// <summary>Whether an applied river's edit state exists.</summary>
        public static bool Active => Entry != null;

        /// <summary>The selected entry's editable knots. Null when no entry is focused.</summary>
        public static SplineDraft Draft => Entry?.Draft;

        /// <summary>The selected entry's target snapshot. Null when no edit is focused.</summary>
        public static PlanDocument TargetSnapshot => Entry?.Target;

        /// <summary>The index of the focused knot, or -1.</summary>
        public static int FocusKnotIndex => Entry?.FocusKnot ?? -1;

        /// <summary>Whether the selected plan's delete button is between its two clicks: a single
        /// stray click must never destroy a river the player built by hand.</summary>
        public static bool DeleteArmed => Entry != null && Entry.DeleteArmed;

        public static bool HasUnappliedChanges => Entry != null && Entry.Changed;

        /// <summary>Adopt a host-confirmed document for the selected plan through
        /// <see cref="Workspace.Seed"/>, dropping a focus that no longer fits and an armed
        /// delete. A document for a plan OTHER than the selected one is ignored.</summary>
        public static void Reseed(PlanDocument document)
        {
            var entry = Entry;
            if (entry == null || document == null || !document.PlanId.Equals(entry.PlanId))
                return;

            Workspace.Seed(entry, document);
            // The seeded document may have fewer knots; a focus past the end is dropped rather
            // than left dangling.
            if (entry.FocusKnot >= entry.Draft.Knots.Count)
                entry.FocusKnot = -1;

            // A new shape from the host cancels an armed delete, so a confirm click never acts on
            // a shape the player has not seen.
            entry.DeleteArmed = false;
        }

        public static void MoveFocusedKnot(Vector3 position, bool lake)
        {
            Mutate(() =>
            {
                // Mutate only checks that an entry exists; the caller must make sure FocusKnot is
                // a valid index.
                Entry.Draft.Knots[Entry.FocusKnot] = position;
                if (lake)
                    Entry.Draft.SetLakeLevel(position.y);
            });
        }

        /// <summary>Put the selected river back to a previously captured shape.</summary>
        public static void RestoreAuthoring(AuthoringState state)
        {
            Mutate(() =>
            {
                state.ApplyTo(Entry.Draft);
                // The restored shape may have fewer knots than the current focus index.
                if (Entry.FocusKnot >= Entry.Draft.Knots.Count)
                    Entry.FocusKnot = -1;
            });
        }

        private const float DeleteConfirmSeconds = 6f;

        /// <summary>First click of the two-step delete: announce how many links it will break and
        /// arm the button. A second click inside the window submits the delete; nothing
        /// changes until the host accepts it.</summary>
        public static void ArmDeletePlan()
        {
            var entry = Entry;
            if (entry == null)
                return;

            // An armed delete older than DeleteConfirmSeconds counts as unarmed, so a late click
            // arms it again rather than deleting.
            if (!DeleteArmedNow(entry))
            {
                entry.DeleteArmed = true;
                // Unscaled time keeps the confirm window in real seconds even when game time is
                // paused or slowed.
                entry.DeleteArmedTime = Time.unscaledTime;
                int affected = CountLinksAffectingOthers(entry);
                PlanUi.Toast(
                    "Delete this water? It breaks " + affected + " link(s). Press again within "
                    + $"{DeleteConfirmSeconds:0}s to confirm.");
                return;
            }

            // Disarmed before submitting, so a third click starts a fresh two-step delete.
            entry.DeleteArmed = false;
            SubmitDelete(entry);
        }

        private static bool DeleteArmedNow(BodyEntry entry)
            => entry.DeleteArmed && Time.unscaledTime - entry.DeleteArmedTime <= DeleteConfirmSeconds;

        /// <summary>An armed delete that was not confirmed stands down rather than lingering.</summary>
        public static void ExpireDelete()
        {
            var entry = Entry;
            if (entry != null && entry.DeleteArmed && !DeleteArmedNow(entry))
                entry.DeleteArmed = false;
        }

        private static int CountLinksAffectingOthers(BodyEntry entry)
        {
            // Counts this plan's own links plus every other plan's link that points at it; a link
            // recorded on both sides is counted twice.
            int broken = entry.Target.Connections.Count;
            foreach (var other in PlanNetwork.Registry.Documents)
            {
                if (other.PlanId.Equals(entry.PlanId))
                    continue;
                foreach (var link in other.Connections)
                {
                    if (link.OtherPlanId.Equals(entry.PlanId))
                        broken++;
                }
            }
            return broken;
        }

        public static bool KnotFocused =>
            Entry is { FocusKnot: >= 0 } entry && entry.FocusKnot < entry.Draft.Knots.Count;

        /// <summary>Focus one knot of the selected river.</summary>
        public static bool SelectKnot(int index)
        {
            var entry = Entry;
            if (entry == null || index < 0 || index >= entry.Draft.Knots.Count)
                return false;

            entry.FocusKnot = index;
            PreviewRenderer.HighlightFocusedKnot(index);
            return true;
        }

        public static void DeselectFocus()
        {
            if (Entry != null)
                Entry.FocusKnot = -1;
            TranslateGizmo.Hide();
            PreviewRenderer.HighlightFocusedKnot(-1);
        }

        /// <summary>Add a knot into an applied river's editable draft. It reaches everyone
        /// only after the same apply flow as moves.</summary>
        public static int InsertKnotAfter(int index, Vector3 position)
        {
            var entry = Entry;
            if (entry == null || index < 0 || index >= entry.Draft.Knots.Count)
                return -1;

            int inserted = entry.Draft.InsertKnot(index, position);
            if (inserted >= 0)
            {
                entry.Dirty = true;
                Plugin.Log.LogInfo($"[RiversAndLakes] inserted knot {inserted} after {index}");
            }
            return inserted;
        }

        public static bool DeleteKnotAt(int index)
        {
            var entry = Entry;
            if (entry == null || index < 0 || index >= entry.Draft.Knots.Count)
                return false;

            // RemoveKnot with false refuses to go below the minimum knot count, leaving the draft
            // unchanged.
            if (!entry.Draft.RemoveKnot(index, false))
            {
                PlanUi.Toast("A river keeps at least 2 knots and a lake 3 shore points. Delete the water instead.");
                return false;
            }

            // Focus moves to the knot that took the removed one's place, or to the new last knot
            // when the last one was removed.
            entry.FocusKnot = Mathf.Clamp(index, 0, entry.Draft.Knots.Count - 1);
            entry.Dirty = true;
            return true;
        }

        /// <summary>Apply the selected post-apply edit to the host. <paramref name="onVerdict"/>
        /// receives the host's answer.</summary>
        public static void Submit(BodyEntry entry, Action<CommitResult> onVerdict)
        {
            // A null entry passes the IsOpen check only if Workspace accepts null; the ternary
            // below still guards null.
            if (!Workspace.IsOpen(entry) || entry.IsNew || entry.SubmitInFlight)
            {
                // No entry-backed change in hand — or an answer still awaited: a second
                // apply would overtake the first request's id.
                onVerdict?.Invoke(CommitResult.Reject(Guid.Empty, CommitStatus.RejectedNotPermitted,
                    entry != null && entry.SubmitInFlight
                        ? "the host has not answered the last request yet"
                        : "nothing to apply"));
                return;
            }

            entry.Dirty = false;
            entry.Draft.Regenerate(entry.Ground, PlanModeSession.OceanLevel, entry.Joint);
            var refusal = DraftSession.LocalRefusal(entry.Draft);
            if (refusal != null)
            {
                Plugin.Log.LogInfo("[RiversAndLakes] apply refused locally: " + refusal);
                onVerdict?.Invoke(CommitResult.Reject(Guid.Empty, CommitStatus.RejectedMalformed, refusal));
                return;
            }
            var intent = BuildEditIntent(entry);

            // Set before sending and cleared in the reply, so an edit and a delete on the same
            // entry cannot both be waiting.
            entry.SubmitInFlight = true;
            entry.LastSubmittedId = intent.RequestId;
            entry.OnVerdict = onVerdict;
            PlanNetwork.Submit(intent, result =>
            {
                // The in-flight flag is cleared for any reply, even one for an older request.
                entry.SubmitInFlight = false;
                var summary = DraftSession.Describe(result);
                Plugin.Log.LogInfo("[RiversAndLakes] edit " + (result.Accepted ? "accepted: " : "refused: ") + summary);
                bool mine = result.RequestId == entry.LastSubmittedId;
                var callback = mine ? entry.OnVerdict : null;
                if (mine)
                    entry.OnVerdict = null;
                // An EditStale refusal means the revision sent no longer matches the host's.
                string stale = result.Status == CommitStatus.RejectedStaleRevision
                    ? " (someone edited this water first — revert to see their version)" : string.Empty;
                DraftSession.ShowVerdict(result.Accepted ? entry.Name + " applied" : entry.Name + " refused: " + summary + stale);
                if (result.Accepted && mine)
                    Workspace.Close(entry);

                callback?.Invoke(result);
            });
        }

        internal static WaterIntent BuildEditIntent(BodyEntry entry)
        {
            var draft = entry.Draft;
            var inner = new PlanDraft
            {
                Kind = draft.Kind switch
                {
                    SplineDraft.DraftKind.River => PlanKind.River,
                    SplineDraft.DraftKind.Lake => PlanKind.Lake,
                    _ => PlanKind.RingRiver
                },
                HalfWidth = draft.HalfWidth,
                Name = draft.Name,
                Look = draft.Look,
                FlowScale = draft.FlowScale,
                FlowDirection = draft.FlowDirection,
                ShoreEnabled = draft.ShoreEnabled,
                Shore = draft.Shore,
                HideGrass = draft.HideGrass,
                PaintGround = draft.PaintGround,
                Liquid = draft.Liquid,
                Fish = draft.FishOn
            };

            for (int i = 0; i < draft.Knots.Count; i++)
                inner.Knots.Add(draft.PlanKnotAt(i));
            inner.Falls.AddRange(draft.Falls);

            return new WaterIntent
            {
                RequestId = Guid.NewGuid(),
                Kind = IntentKind.Edit,
                TargetPlanId = entry.PlanId,
                ExpectedRevision = entry.ExpectedRevision,
                Draft = inner
            };
        }

        private static void SubmitDelete(BodyEntry entry)
        {
            // A delete clicked while another request awaits its answer is silently dropped.
            if (entry.SubmitInFlight)
                return;

            var intent = new WaterIntent
            {
                RequestId = Guid.NewGuid(),
                Kind = IntentKind.Delete,
                TargetPlanId = entry.PlanId,
                ExpectedRevision = entry.ExpectedRevision
            };
            entry.SubmitInFlight = true;
            // Delete keeps no request id, so any reply clears the flag and may close the entry.
            PlanNetwork.Submit(intent, result =>
            {
                entry.SubmitInFlight = false;
                string summary = result.Accepted ? "water removed" : result.Reason;
                Plugin.Log.LogInfo("[RiversAndLakes] delete " + (result.Accepted ? "accepted: " : "refused: ") + summary);
                DraftSession.ShowVerdict(result.Accepted ? entry.Name + " removed" : "Removing " + entry.Name + " refused: " + summary);
                // The entry may already have been closed meanwhile; it is only closed while still
                // open.
                if (result.Accepted && Workspace.IsOpen(entry))
                    Workspace.Close(entry);
                else if (!result.Accepted)
                    PlanUi.Toast("Delete refused: " + summary);
            });
        }

        public static void Mutate(Action mutation)
        {
            var entry = Entry;
            if (entry == null)
                return;

            mutation();
            // Marked dirty even if the mutation changed nothing, so the preview regenerates.
            entry.Dirty = true;
        }
    }
}
