using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The bodies open in plan mode: new bodies being drawn, saved plans being edited and the
    /// ones parked beside the selection, each a <see cref="BodyEntry"/>. Owns the selection,
    /// counts what is not applied, sends everything to the host in <see cref="ApplyOrder"/>
    /// (Apply all) or puts it back (Revert all), and keeps every open body's preview current.
    /// </summary>
    internal static class Workspace
    {
        /// <summary>An apply whose host answer has not come for this long counts as stalled.</summary>
        private const float StallSeconds = 10f;

        /// <summary>One Apply all: the entries in the order they go out, one at a time.</summary>
        private sealed class ApplyBatch
        {
            public List<BodyEntry> Order;
            public int Next;
            public bool AllAccepted = true;
            public bool Done;
            public float WaitingSince;
            public Action<bool> OnDone;
        }

        private static readonly List<BodyEntry> s_entries = new List<BodyEntry>();
        private static BodyEntry s_selected;
        // The new-river entry while no new body is selected: empty and never open, so drawing
        // starts from it and BeginNew opens a real entry at the first knot.
        private static BodyEntry s_blank = new BodyEntry();
        private static int s_generation;
        private static ApplyBatch s_apply;
        private static int s_registryVersion = -1;
        private static SplineDraft s_shownDraft;
        private static int s_shownRevision = -1;

        /// <summary>Bumps whenever the set of open bodies, the selection, a seed or the apply
        /// state changes.</summary>
        public static int Version { get; private set; }

        /// <summary>The selected open body, or null.</summary>
        public static BodyEntry Selected => s_selected;

        /// <summary>The new-river entry drawing acts on: the selected body when it is new,
        /// otherwise an empty entry that is not open.</summary>
        public static BodyEntry Drafting => s_selected != null && s_selected.IsNew ? s_selected : s_blank;

        /// <summary>Open bodies with changes the host has not applied.</summary>
        public static int ChangedCount
        {
            get
            {
                int count = 0;
                foreach (BodyEntry entry in s_entries)
                {
                    if (entry.Changed)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>New bodies among the changed ones.</summary>
        public static int NewCount
        {
            get
            {
                int count = 0;
                foreach (BodyEntry entry in s_entries)
                {
                    if (entry.IsNew && entry.Changed)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>From Apply all until the host has answered every body and the workspace has
        /// been rebased on the result.</summary>
        public static bool ApplyInFlight => s_apply != null;

        /// <summary>An apply still waiting for an answer that has not come for
        /// <see cref="StallSeconds"/>.</summary>
        public static bool ApplyStalled =>
            s_apply != null && !s_apply.Done && Time.unscaledTime - s_apply.WaitingSince > StallSeconds;

        /// <summary>Fills <paramref name="entries"/> with the open bodies in the order they were opened.</summary>
        public static void Entries(List<BodyEntry> entries)
        {
            entries.Clear();
            entries.AddRange(s_entries);
        }

        /// <summary>Fills <paramref name="parked"/> with the changed bodies other than the selected one.</summary>
        public static void Parked(List<BodyEntry> parked)
        {
            parked.Clear();
            foreach (BodyEntry entry in s_entries)
            {
                if (entry.Changed && !ReferenceEquals(entry, s_selected))
                {
                    parked.Add(entry);
                }
            }
        }

        public static bool IsOpen(BodyEntry entry) => entry != null && s_entries.Contains(entry);

        /// <summary>The open body with this id: a saved plan's id, or a new body's preview id.</summary>
        public static BodyEntry FindOpen(Guid planId)
        {
            foreach (BodyEntry entry in s_entries)
            {
                if (entry.PlanId == planId)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>The open edit of this saved plan, or null.</summary>
        public static BodyEntry FindByPlan(Guid planId)
        {
            foreach (BodyEntry entry in s_entries)
            {
                if (!entry.IsNew && entry.Target.PlanId == planId)
                {
                    return entry;
                }
            }
            return null;
        }

        public static BodyEntry FindByGeneration(int generation)
        {
            foreach (BodyEntry entry in s_entries)
            {
                if (entry.Generation == generation)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>Whether an open body stands in for this saved plan, so the plan's own
        /// surface is neither drawn nor picked.</summary>
        public static bool Suppresses(Guid planId) => FindByPlan(planId) != null;

        /// <summary>Whether the open body with this id has changes that are not applied.</summary>
        public static bool IsChanged(Guid planId)
        {
            BodyEntry entry = FindOpen(planId);
            return entry != null && entry.Changed;
        }

        /// <summary>
        /// Fills <paramref name="order"/> with the changed bodies in the order the host is to
        /// receive them: new bodies first, then edits, each in the order they were opened. An
        /// edit may end in water that only a new body brings, so the host must hold that water
        /// before it judges the edit.
        /// </summary>
        public static void ApplyOrder(List<BodyEntry> order)
        {
            order.Clear();
            foreach (BodyEntry entry in s_entries)
            {
                if (entry.IsNew && entry.Changed)
                {
                    order.Add(entry);
                }
            }
            foreach (BodyEntry entry in s_entries)
            {
                if (!entry.IsNew && entry.Changed)
                {
                    order.Add(entry);
                }
            }
        }

        /// <summary>Opens a saved plan, or finds its open entry, and selects it. Null while an
        /// apply is in flight.</summary>
        public static BodyEntry Open(PlanDocument document)
        {
            BodyEntry entry = OpenParked(document);
            if (entry != null)
            {
                Select(entry, false, false);
            }
            return entry;
        }

        /// <summary>Opens a saved plan beside the selection without selecting it, or returns its
        /// open entry. Null for no plan or while an apply is in flight.</summary>
        public static BodyEntry OpenParked(PlanDocument document)
        {
            if (document == null || ApplyInFlight)
            {
                return null;
            }
            BodyEntry entry = FindByPlan(document.PlanId);
            if (entry != null)
            {
                return entry;
            }
            entry = NewEntry();
            Seed(entry, document);
            s_entries.Add(entry);
            Version++;
            return entry;
        }

        /// <summary>
        /// Starts a new body: the new-river entry the selection held, which has nothing drawn
        /// when this is asked, is replaced by a fresh entry that becomes the selection. The
        /// drawing tool stays on.
        /// </summary>
        public static void BeginNew()
        {
            if (IsOpen(Drafting))
            {
                Close(Drafting);
            }
            BodyEntry entry = NewEntry();
            // Each new body has its own preview id, so several can fold and preview side by side.
            entry.PreviewId = PreviewIds.New(entry.Generation);
            entry.Draft.NewBodyId = entry.PreviewId;
            s_entries.Add(entry);
            Version++;
            Select(entry, true, false);
        }

        /// <summary>Gives up every new body; edits of saved plans stay open.</summary>
        public static void CloseNew()
        {
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                if (s_entries[i].IsNew)
                {
                    Close(s_entries[i]);
                }
            }
        }

        /// <summary>Removes the body from the workspace with its preview. Closing the selected
        /// body leaves nothing selected.</summary>
        public static void Close(BodyEntry entry)
        {
            if (entry == null || !s_entries.Remove(entry))
            {
                return;
            }
            entry.Preview.Clear();
            entry.DropWaterPick();
            if (ReferenceEquals(entry, s_selected))
            {
                s_selected = null;
            }
            Version++;
        }

        /// <summary>
        /// Selects an open body, or nothing for null. <paramref name="keepTool"/> keeps a drawing
        /// tool on. Unless <paramref name="keepIdle"/> is set, bodies left with nothing to keep
        /// them open are closed (<see cref="CloseIdle"/>); a history step sets it, since the
        /// bodies its moment carries must still be found after the selection moves.
        /// </summary>
        public static void Select(BodyEntry entry, bool keepTool, bool keepIdle)
        {
            if ((entry != null && !IsOpen(entry)) || ReferenceEquals(entry, s_selected))
            {
                return;
            }
            // Any selection change disarms the body's pending delete.
            if (s_selected != null)
            {
                s_selected.DeleteArmed = false;
            }
            s_selected = entry;
            Version++;
            BuildMode.OnSelectionChanged(keepTool);
            if (!keepIdle)
            {
                CloseIdle();
            }
        }

        /// <summary>
        /// Adopts <paramref name="document"/> as the body's saved plan: the draft is seeded from
        /// it and it becomes the baseline the body's changes are measured against and the
        /// revision its edit expects. The body keeps its generation, so undo still finds it.
        /// </summary>
        public static void Seed(BodyEntry entry, PlanDocument document)
        {
            entry.Target = document;
            entry.ExpectedRevision = document.Revision;
            entry.Draft.SeedFrom(document);
            entry.Seed = AuthoringState.Capture(entry.Draft);
            entry.DropWaterPick();
            entry.Dirty = true;
            Version++;
        }

        /// <summary>
        /// Closes the open bodies nothing keeps open: not selected, unchanged (a new body with
        /// nothing drawn), not waiting for the host, and not named by any undo or redo moment.
        /// </summary>
        public static void CloseIdle()
        {
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                BodyEntry entry = s_entries[i];
                if (!ReferenceEquals(entry, s_selected) && !entry.Changed && !entry.SubmitInFlight
                    && !PlanUndo.References(entry.Generation))
                {
                    Close(entry);
                }
            }
        }

        /// <summary>Closes the new bodies whose shape has emptied, unless one is selected and
        /// still being drawn: closing them would commit nothing.</summary>
        public static void DropEmptySources()
        {
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                BodyEntry entry = s_entries[i];
                if (entry.IsNew && !entry.HasBody && !ReferenceEquals(entry, s_selected))
                {
                    Close(entry);
                }
            }
        }

        /// <summary>
        /// Sends every changed body to the host, one at a time in <see cref="ApplyOrder"/>, each
        /// after the host has answered the one before. A refused body stays open as edited with
        /// the refusal on it; an accepted one is closed by its session. <paramref name="onDone"/>
        /// hears whether all were accepted. False when nothing went out (nothing changed, or an
        /// apply is already in flight); then <paramref name="onDone"/> is never called.
        /// </summary>
        public static bool ApplyAll(Action<bool> onDone)
        {
            if (ApplyInFlight)
            {
                return false;
            }
            var order = new List<BodyEntry>();
            ApplyOrder(order);
            if (order.Count == 0)
            {
                return false;
            }
            var batch = new ApplyBatch { Order = order, OnDone = onDone };
            s_apply = batch;
            Version++;
            SubmitNext(batch);
            return true;
        }

        private static void SubmitNext(ApplyBatch batch)
        {
            batch.WaitingSince = Time.unscaledTime;
            while (batch.Next < batch.Order.Count)
            {
                BodyEntry entry = batch.Order[batch.Next++];
                // A body closed or reverted since the apply began has nothing to send.
                if (!IsOpen(entry) || !entry.Changed)
                {
                    continue;
                }
                Action<CommitResult> verdict = result => OnVerdict(batch, entry, result);
                if (entry.IsNew)
                {
                    DraftSession.SubmitForCommit(entry, verdict);
                }
                else
                {
                    EditSession.Submit(entry, verdict);
                }
                return;
            }
            batch.Done = true;
            // The rebase waits for the next tick, so the apply stays in flight through onDone.
            s_registryVersion = -1;
            Version++;
            batch.OnDone?.Invoke(batch.AllAccepted);
        }

        private static void OnVerdict(ApplyBatch batch, BodyEntry entry, CommitResult result)
        {
            // An answer that arrives after the workspace was reset belongs to no apply.
            if (!ReferenceEquals(batch, s_apply))
            {
                return;
            }
            if (result.Accepted)
            {
                entry.Refusal = null;
            }
            else
            {
                entry.Refusal = DraftSession.Describe(result);
                batch.AllAccepted = false;
            }
            SubmitNext(batch);
        }

        /// <summary>
        /// Puts every changed body back: a new body is discarded, an edit goes back to its saved
        /// plan. The selected edit is reseeded and stays selected; the others are closed.
        /// </summary>
        public static void RevertAll()
        {
            if (ApplyInFlight)
            {
                return;
            }
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                BodyEntry entry = s_entries[i];
                if (!entry.Changed)
                {
                    continue;
                }
                entry.Refusal = null;
                PlanDocument committed = entry.IsNew ? null : PlanNetwork.Registry.Find(entry.PlanId);
                if (committed != null && ReferenceEquals(entry, s_selected))
                {
                    EditSession.Reseed(committed);
                }
                else
                {
                    Close(entry);
                }
            }
        }

        /// <summary>Closes every body and forgets the selection and any apply; the fold starts over.</summary>
        public static void Reset()
        {
            foreach (BodyEntry entry in s_entries)
            {
                entry.Preview.Clear();
                entry.DropWaterPick();
            }
            s_entries.Clear();
            s_selected = null;
            s_blank = new BodyEntry();
            s_apply = null;
            s_registryVersion = PlanNetwork.Version;
            s_shownDraft = null;
            s_shownRevision = -1;
            WorkspaceFold.Reset();
            Version++;
        }

        /// <summary>
        /// Once per frame: finishes an answered apply, rebases the open bodies when the
        /// registry moved, folds the workspace, regenerates every body whose draft or joint
        /// source changed, and shows the selected draft's knots.
        /// </summary>
        public static void Tick(float oceanLevel)
        {
            if (s_apply != null && s_apply.Done)
            {
                s_apply = null;
                Version++;
            }
            if (s_apply == null && s_registryVersion != PlanNetwork.Version)
            {
                s_registryVersion = PlanNetwork.Version;
                Rebase();
            }

            // Finished background derivations are delivered before the fold, which folds them in.
            PreviewDerivations.Pump();
            WorkspaceFold.Refold(oceanLevel);

            foreach (BodyEntry entry in s_entries)
            {
                // A background derivation landing is picked up by regenerating from the same knots.
                if (entry.Draft.TakeDerivationLanded())
                {
                    entry.Dirty = true;
                }
                if (!entry.Dirty)
                {
                    continue;
                }
                entry.Dirty = false;
                entry.Draft.Regenerate(entry.Ground, oceanLevel, entry.Joint);
                entry.Preview.Rebuild(entry.Draft);
            }

            // Regenerating bumps the draft's revision, so moved knots are shown again too.
            SplineDraft shown = (s_selected ?? Drafting).Draft;
            if (!ReferenceEquals(shown, s_shownDraft) || shown.Revision != s_shownRevision)
            {
                s_shownDraft = shown;
                s_shownRevision = shown.Revision;
                PreviewRenderer.ShowKnots(shown);
            }
        }

        /// <summary>
        /// The registry moved (an apply landed, or another player changed water): the fold is
        /// discarded, an unchanged edit takes its plan's new saved copy, an unchanged edit of a
        /// plan that is gone closes, and every body previews again.
        /// </summary>
        private static void Rebase()
        {
            WorkspaceFold.Invalidate();
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                BodyEntry entry = s_entries[i];
                entry.DropWaterPick();
                entry.Dirty = true;
                if (entry.IsNew || entry.Changed || entry.SubmitInFlight)
                {
                    continue;
                }
                PlanDocument current = PlanNetwork.Registry.Find(entry.PlanId);
                if (current == null)
                {
                    Close(entry);
                }
                else if (!ReferenceEquals(current, entry.Target))
                {
                    Seed(entry, current);
                }
            }
            Version++;
        }

        private static BodyEntry NewEntry()
        {
            return new BodyEntry { Generation = ++s_generation };
        }
    }
}
