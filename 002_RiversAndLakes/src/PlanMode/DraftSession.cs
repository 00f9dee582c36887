using System;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Rendering;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The river being drawn NOW: the workspace's new-river entry, its knots,
    /// and the submission of its regenerated boundary to the host.</summary>
    internal static class DraftSession
    {
        /// <summary>Whether the session currently holds a river being drawn whose result can
        /// be applied — the guard for every interaction with an empty draft.</summary>
        public static bool HasActiveDraft => Workspace.Drafting.HasBody;

        /// <summary>The session's one new-river workspace entry, in full.</summary>
        internal static BodyEntry Entry => Workspace.Drafting;

        /// <summary>The session's one new-river geometry: knots, centreline, boundaries and
        /// the per-draft settings. The entry's own geometry.</summary>
        internal static SplineDraft Draft => Workspace.Drafting.Draft;

        /// <summary>Flag the new river's preview stale.</summary>
        public static void MarkDirty() => Workspace.Drafting.Dirty = true;

        /// <summary>Discards whatever was in progress and starts a new river: the workspace
        /// opens a fresh new-river entry.</summary>
        public static void BeginNewRiver()
        {
            // Opening a new entry replaces the previous new-river entry, so any unapplied draft is
            // lost.
            Workspace.BeginNew();

            Plugin.Log.LogInfo("[RiversAndLakes] new river — place the first knot");
        }

        public static void Cancel()
        {
            // Without a draft there is nothing to close, and no cancel message is logged.
            if (!HasActiveDraft)
                return;

            Workspace.Close(Workspace.Drafting);
            Plugin.Log.LogInfo("[RiversAndLakes] draft cancelled");
        }
        /// <summary>Gives up the new-river draft. Applied rivers are unaffected.</summary>
        public static void CancelAll()
        {
            Workspace.CloseNew();

            Plugin.Log.LogInfo("[RiversAndLakes] drafts cancelled");
        }

        public static void UndoPoint()
        {
            Draft.Undo();
            MarkDirty();
        }

        public static void Empty()
        {
            // Clears knots only: loop state must not outlive the river it described, so
            // both flags reset here and the preview regenerates from whatever is left.
            Draft.ClearKnots();
            Draft.Closed = false;
            Draft.IsRingRiver = false;
            MarkDirty();
        }

        /// <summary>Adds a knot at <paramref name="position"/>; returns whether it closed
        /// the loop.</summary>
        public static bool PlaceKnot(Vector3 position, bool allowClose)
        {
            var draft = Draft;
            bool closed = draft.AddKnot(position, allowClose);
            MarkDirty();
            Plugin.Log.LogInfo(closed
                ? "[RiversAndLakes] loop closed — river is complete"
                : $"[RiversAndLakes] knot {draft.Knots.Count} placed at {position:F1}");
            return closed;
        }

        /// <summary>Drag a knot while it is still in this in-progress draft.</summary>
        public static void MoveKnot(int index, Vector3 position, bool lake)
        {
            if (index < 0 || index >= Draft.Knots.Count)
                return;

            // A knot is moved in place without validating the new shape; the local checks run
            // again when the draft is submitted.
            Draft.Knots[index] = position;
            if (lake)
                Draft.SetLakeLevel(position.y);
            MarkDirty();
        }

        public static bool DeleteKnotAt(int index)
        {
            var draft = Draft;
            if (index < 0 || index >= draft.Knots.Count)
                return false;

            draft.RemoveKnot(index, true);
            MarkDirty();
            // When the last knot is removed, true tells the caller the draft is now empty; only
            // Closed is reset here, not IsRingRiver.
            if (!draft.HasKnots)
            {
                draft.Closed = false;
                return true;
            }

            // A closed loop needs at least 3 knots; once fewer remain the shape reverts to an open
            // river.
            if (draft.Closed && draft.Knots.Count < 3)
            {
                draft.Closed = false;
                draft.IsRingRiver = false;
            }

            return false;
        }

        /// <summary>Regenerate this draft's boundary from its knots and hand the result to
        /// the host. Drafts refused locally never leave the client. The host's reply
        /// arrives through <see cref="OnCommitVerdict"/>, which passes it on to
        /// <paramref name="onVerdict"/>.</summary>
        internal static void SubmitForCommit(BodyEntry entry, Action<CommitResult> onVerdict = null)
        {
            // An edit entry or an empty draft is answered at once with an Incomplete rejection and
            // is never sent.
            if (!entry.IsNew || !entry.HasBody)
            {
                onVerdict?.Invoke(CommitResult.Reject(
                    Guid.Empty, CommitStatus.RejectedMalformed, "nothing to apply — draw a river first"));
                return;
            }

            // The dirty flag is cleared before regeneration so the preview is not rebuilt again
            // from the same knots.
            entry.Dirty = false;
            entry.Draft.Regenerate(entry.Ground, PlanModeSession.OceanLevel, entry.Joint);

            // Local checks run on the freshly regenerated boundary, so they judge the shape
            // actually being sent.
            var refusal = LocalRefusal(entry.Draft);
            if (refusal != null)
            {
                Plugin.Log.LogInfo("[RiversAndLakes] apply refused locally: " + refusal);
                onVerdict?.Invoke(CommitResult.Reject(Guid.Empty, CommitStatus.RejectedMalformed, refusal));
                return;
            }

            var intent = BuildIntent(entry);
            // The request id is stored before sending so that OnCommitVerdict can tell this
            // draft's reply from a reply to an older request.
            entry.LastSubmittedId = intent.RequestId;
            entry.OnVerdict = onVerdict;
            PlanNetwork.Submit(intent, result => OnCommitVerdict(entry, result));
        }

        /// <summary>Why the draft cannot be applied as it is — too large, or a boundary that
        /// crosses or folds back on itself — or null when it may go to the host, whose
        /// overlap rule is the authority on geometry this client does not see.</summary>
        internal static string LocalRefusal(SplineDraft draft)
        {
            if (draft.TooLarge)
                return TooLargeText;

            if (draft.SelfIntersecting)
                return "the outline crosses itself — reshape it first";

            if (draft.SelfOverlapping)
                return "the river overlaps itself — widen the bends or reduce the width";

            return null;
        }

        /// <summary>The host's refusal of this draft, explained — null when there is no
        /// refusal, when the draft is refused locally, or when it has too few knots.</summary>
        internal static string ApplyProblem(SplineDraft draft, CommitResult verdict)
        {
            // A host refusal is shown only when the local checks pass and the draft has enough
            // knots (3 closed, 2 open); otherwise the local message or knot count is what the
            // player needs to see.
            if (verdict != null && !verdict.Accepted && LocalRefusal(draft) == null && draft.Knots.Count >= (draft.Closed ? 3 : 2))
            {
                return Describe(verdict);
            }
            return null;
        }

        /// <summary>The create request for a new river: the draft's settings, knots and
        /// falls.</summary>
        internal static WaterIntent BuildIntent(BodyEntry entry)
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

            // Knots are converted one at a time through PlanKnotAt rather than copied raw.
            for (int i = 0; i < draft.Knots.Count; i++)
                inner.Knots.Add(draft.PlanKnotAt(i));
            inner.Falls.AddRange(draft.Falls);

            return new WaterIntent
            {
                RequestId = Guid.NewGuid(),
                Kind = IntentKind.Propose,
                Draft = inner
            };
        }

        /// <summary>The host's verdict for this draft's request arrived. An acceptance
        /// closes the entry; a refusal is explained on screen and the draft is left as it
        /// was for the player to fix and apply again. A verdict whose request this draft
        /// did not send is shown, but closes nothing and reaches no callback.</summary>
        private static void OnCommitVerdict(BodyEntry entry, CommitResult result)
        {
            string text = Describe(result);
            Plugin.Log.LogInfo("[RiversAndLakes] commit " + (result.Accepted ? "accepted: " : "refused: ") + text);

            // Captured before the close below: the reported reason should name the river
            // that was drawn.
            string name = entry.Name;

            // Only a reply matching the last submitted id may close the entry or run its callback;
            // an older reply is shown but changes nothing.
            bool mine = result.RequestId == entry.LastSubmittedId;
            var onVerdict = mine ? entry.OnVerdict : null;
            if (mine)
            {
                entry.OnVerdict = null;
                // Clearing the id makes any later duplicate of this reply count as not mine.
                entry.LastSubmittedId = Guid.Empty;
                if (result.Accepted)
                    Workspace.Close(entry);
            }

            ShowVerdict(result.Accepted ? name + " applied" : name + " refused: " + text);

            onVerdict?.Invoke(result);
        }

        internal static void ShowVerdict(string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        /// <summary>What a host verdict means on this client: on acceptance, the committed
        /// kind, level, zones, revision and connections; otherwise the explained refusal.</summary>
        internal static string Describe(CommitResult result)
        {
            if (!result.Accepted)
                return Refusal(result);

            var document = result.Document;
            if (document == null)
                return "applied";

            int zones = PlanChunks.DeriveZones(document).Count;
            string kind = document.Kind switch
            {
                PlanKind.River => "river",
                PlanKind.Lake => "lake",
                _ => "ring river"
            };
            string text = $"{kind} committed · level {document.PrimaryLevel:0.00} m"
                + $" · {zones} zone(s) · rev {document.Revision}";
            if (document.Connections.Count > 0)
                text += $" · {document.Connections.Count} connection(s)";
            // SnappedReaches returns one flag per reach; any true flag means a reach was levelled
            // to the ocean.
            if (Array.IndexOf(LevelProfile.SnappedReaches(document, PlanModeSession.OceanLevel), true) >= 0)
                text += " · merged with OCEAN plane";
            return text;
        }

        /// <summary>A refusal in readable form. Plan ids embedded in the host's text are
        /// replaced with readable names (<see cref="NameOfPlan"/>); overlap refusals also
        /// name the road to success.</summary>
        private static string Refusal(CommitResult result)
        {
            // With an empty reason the status name is shown instead.
            string reason = string.IsNullOrEmpty(result.Reason) ? result.Status.ToString() : result.Reason;

            // Host text names plans as "plan " followed by 32 lowercase hex digits (Guid "N"
            // format); each such id is replaced by a readable name.
            reason = PlanIdPattern.Replace(reason, match => NameOfPlan(match.Groups[1].Value));
            if (result.Status != CommitStatus.RejectedOverlapWithoutConnection)
                return reason;

            // The three overlap texts are told apart by wording in the host's reason, so changing
            // that wording on the host changes which hint appears.
            if (reason.Contains(" never joins "))
                return reason + $" — end a river in it to meet it (steam), keep {VerticalSeparation:0.#} m above or "
                    + "below it, or keep away from it";

            if (!reason.StartsWith("overlaps", StringComparison.Ordinal))
                return reason + $" — keep {VerticalSeparation:0.#} m above or below it, or join it";

            return reason + " — end it in that water (a river end in a lake's or a river's water, or a knot within "
                + $"{PlanModeSession.ConnectRadius:0.#} m of its shore or centre line, less than {VerticalSeparation:0.#} m "
                + "above or below its level), or keep away from it";
        }

        private const float VerticalSeparation = 2.5f;

        private static string NameOfPlan(string hex)
        {
            // Anything that is not a valid "N" Guid, or a plan this client has neither open nor
            // registered, is named "other water".
            if (!Guid.TryParseExact(hex, "N", out var id))
                return "other water";

            string name;
            PlanKind kind;
            // An open workspace entry is checked first, so its unapplied name and kind win over
            // the registry copy.
            var open = Workspace.FindOpen(id);
            if (open != null)
            {
                name = open.Draft.Name;
                kind = open.Draft.PlanKind;
            }
            else
            {
                var document = PlanNetwork.Registry.Find(id);
                if (document == null)
                    return "other water";
                name = document.Name;
                kind = document.Kind;
            }

            if (!string.IsNullOrEmpty(name))
                return "\"" + name + "\"";

            switch (kind)
            {
                case PlanKind.Lake:
                    return "a lake";
                case PlanKind.RingRiver:
                    return "a ring river";
                default:
                    return "another river";
            }
        }

        /// <summary>
        /// These limits are fixed in the message text only; the size check itself is done by
        /// SplineDraft.TooLarge.
        /// </summary>
        internal static readonly string TooLargeText =
            $"the water is larger than the host accepts (over {512f:0} m across, "
            + $"{4096f:0} m of knot chain or {1024} knots) — undo (Ctrl+Z) or move a knot back";

        private static readonly Regex PlanIdPattern =
            new Regex("plan ([0-9a-f]{32})", RegexOptions.CultureInvariant);
    }
}
