using System;
using UnityEngine;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;

namespace RiversAndLakes.PlanMode
{
    // The workspace's selected body as its capability surface: metadata setters that snapshot undo,
    // apply gating, delete/armed/revert, and the display text the GUI reads. GUI calls these; the GUI never
    // reaches into draft fields or touches undo/dirty directly.
    internal static class SelectedBody
    {
        const float DeleteConfirmSeconds = 4f;
        static float s_draftDeleteArmedAt = -100f;
        static long s_draftDeleteToken;
        static float s_clearArmedAt = -100f;
        static long s_clearToken;
        static ClearKinds s_clearArmed;
        /// <summary>
        /// A selected entry without a body counts as no selection everywhere below.
        /// </summary>
        static BodyEntry Body { get { var b = Workspace.Selected; return b != null && b.HasBody ? b : null; } }

        public static bool Exists { get { return Body != null; } }
        public static bool IsNew { get { var b = Body; return b != null && b.IsNew; } }
        public static SplineDraft Draft { get { return Body?.Draft; } }
        // Logical body identity for host commands / undo-redo.
        public static Guid PlanId { get { return Body?.PlanId ?? Guid.Empty; } }
        // Opaque token over the selected entry's generation; zero when nothing is selected.
        public static long Token { get { return Workspace.Selected?.Generation ?? 0; } }
        // Expected revision for mutating/delete commands; -1 for a new body that has no commandable identity yet.
        public static int Revision { get { var b = Body; return (b == null || b.IsNew) ? -1 : b.ExpectedRevision; } }
        public static PlanKind Kind
        {
            get
            {
                var d = Draft;
                if (d == null) return PlanKind.River;
                // A closed draft is a lake unless it is a ring river; the tool check applies only
                // to open drafts.
                if (d.Closed) return d.IsRingRiver ? PlanKind.RingRiver : PlanKind.Lake;
                // A new body drawn with the lake-shore tool is a lake before it closes.
                if (IsNew && BuildMode.CurrentTool == BuildMode.Tool.LakeShore) return PlanKind.Lake;
                return PlanKind.River;
            }
        }
        public static string DisplayName { get { return NameOr(Draft?.Name, Kind); } }
        public static string NameOr(string name, PlanKind kind)
        {
            return string.IsNullOrEmpty(name) ? KindLabel(kind) : name;
        }
        public static string KindLabel(PlanKind kind)
        {
            switch (kind) { case PlanKind.Lake: return "Lake"; case PlanKind.RingRiver: return "Ring river"; default: return "River"; }
        }
        public static bool HasUnappliedChanges { get { var b = Body; return b != null && b.Changed; } }
        public static bool ApplyInFlight { get { return Workspace.ApplyInFlight; } }
        // An apply refusal is shown on the body it refused.
        public static string LastRefusal { get { return Body?.Refusal; } }

        // Selection through the view, not the tool — Select owns no knot state.
        public static int SelectedKnot { get { return BuildMode.SelectedKnotIndex; } }
        public static int SelectedKnotCount { get { return BuildMode.SelectedKnotCount; } }
        // Per-water metadata setters snapshot undo through Change.
        public static float FlowScale { get { return Draft?.FlowScale ?? 1f; } }
        // Project fallback once at the boundary through the canonical flow direction.
        public static FlowDirection FlowDirection { get { var d = Draft; return d == null ? default(FlowDirection) : PlanDocument.CanonicalFlowDirection(d.PlanKind, d.FlowDirection); } }
        public static Liquid Liquid { get { var draft = Draft; return draft == null ? Liquid.Water : draft.Liquid; } }
        /// <summary>
        /// Liquid and flow direction changes pass a null undo key; flow-scale passes "flow-scale".
        /// </summary>
        public static void SetLiquid(Liquid liquid) { Change(null, draft => draft.Liquid = liquid.Canonical()); }
        public static void SetFlowScale(float scale)
        {
            Change("flow-scale", draft => draft.FlowScale = PlanDocument.ClampFlowScale(scale));
        }
        public static void SetFlowDirection(FlowDirection direction)
        {
            Change(null, draft => draft.FlowDirection = PlanDocument.CanonicalFlowDirection(draft.PlanKind, direction));
        }
        // One undo step covering every supplied knot index; out-of-range indices are skipped.
        // A lake does not carry pass-flow, so the guard keeps it off there.
        public static void SetKnotPassFlow(System.Collections.Generic.IReadOnlyList<int> knots, bool passFlow)
        {
            Change(null, draft =>
            {
                foreach (var index in knots)
                {
                    // Pass-flow is written as false on kinds that do not carry it, even when true
                    // is asked for.
                    if (index >= 0 && index < draft.KnotPassFlow.Count) draft.KnotPassFlow[index] = passFlow && PlanDocument.CarriesPassFlow(draft.PlanKind);
                }
            });
        }
        public static SegmentFlow KnotSegmentFlow(int knot)
        {
            var draft = Draft;
            // An unknown knot reads as Suggested and is not stored.
            if (draft == null || knot < 0 || knot >= draft.KnotSegmentFlow.Count) return SegmentFlow.Auto;
            return PlanDocument.CanonicalSegmentFlow(draft.PlanKind, knot, draft.Knots.Count, draft.KnotSegmentFlow[knot]);
        }
        // Every selected incoming segment gets one canonical value.
        public static void SetKnotSegmentFlow(System.Collections.Generic.IReadOnlyList<int> knots, SegmentFlow flow)
        {
            Change(null, draft =>
            {
                foreach (var index in knots)
                {
                    if (index >= 0 && index < draft.KnotSegmentFlow.Count) draft.KnotSegmentFlow[index] = PlanDocument.CanonicalSegmentFlow(draft.PlanKind, index, draft.Knots.Count, flow);
                }
            });
        }
        public static bool KnotUnderground(int knot)
        {
            var draft = Draft;
            return draft != null && knot >= 0 && knot < draft.KnotUnderground.Count && PlanDocument.CanonicalUnderground(draft.PlanKind, knot, draft.Knots.Count, draft.KnotUnderground[knot]);
        }
        public static void SetKnotUnderground(System.Collections.Generic.IReadOnlyList<int> knots, bool underground)
        {
            Change(null, draft =>
            {
                foreach (var index in knots)
                {
                    if (index >= 0 && index < draft.KnotUnderground.Count) draft.KnotUnderground[index] = PlanDocument.CanonicalUnderground(draft.PlanKind, index, draft.Knots.Count, underground);
                }
            });
        }
        public static Whitewater KnotWhitewater(int knot)
        {
            var draft = Draft;
            if (draft == null || knot < 0 || knot >= draft.KnotWhitewater.Count) return Whitewater.Auto;
            return PlanDocument.CanonicalWhitewater(draft.PlanKind, draft.Liquid.Canonical(), knot, draft.Knots.Count, draft.KnotWhitewater[knot]);
        }
        public static void SetKnotWhitewater(System.Collections.Generic.IReadOnlyList<int> knots, Whitewater whitewater)
        {
            Change(null, draft =>
            {
                foreach (var index in knots)
                {
                    if (index >= 0 && index < draft.KnotWhitewater.Count) draft.KnotWhitewater[index] = PlanDocument.CanonicalWhitewater(draft.PlanKind, draft.Liquid.Canonical(), index, draft.Knots.Count, whitewater);
                }
            });
        }

        // Delete needs a second press within the window; any selection change, tab switch, or scene unload
        // (token/generation change) silently disarms — a stray click can never delete a body.
        public static bool DeleteArmed
        {
            get
            {
                if (EditSession.Active) return EditSession.DeleteArmed;
                // Draft-only: the arm state is guarded by the Workspace-sourced token.
                return Token == s_draftDeleteToken && Time.unscaledTime - s_draftDeleteArmedAt <= DeleteConfirmSeconds;
            }
        }

        public static void Reset()
        {
            // Moving the arm times far into the past disarms both delete and clear at once.
            s_draftDeleteArmedAt = -100f;
            s_clearArmedAt = -100f;
        }

        public static ClearKinds ClearArmed
        {
            get
            {
                return s_clearToken == Token && Time.unscaledTime - s_clearArmedAt <= DeleteConfirmSeconds ? s_clearArmed : ClearKinds.None;
            }
        }
        public static void ArmClear(ClearKinds kinds)
        {
            if (!Exists || IsNew || ApplyInFlight) return;
            // The first press, or a press for different kinds, only arms; a matching second press
            // inside the window disarms and then sends the request.
            if (ClearArmed != kinds) { s_clearArmed = kinds; s_clearArmedAt = Time.unscaledTime; s_clearToken = Token; return; }
            s_clearArmedAt = -100f;
            WaterClearing.Request(PlanId, kinds);
        }
        // Metadata setters share this: undo snapshot, then the change. A draft dirties on every touch.
        public static void Change(string undoKey, Action<SplineDraft> change)
        {
            var draft = Draft;
            // Nothing changes while an apply is in flight, and no undo step is pushed then.
            if (draft == null || ApplyInFlight) return;
            // The snapshot is taken before the change so undo restores the earlier value.
            PlanUndo.Push(undoKey);
            // Edit episode active: every metadata command goes through the session.
            if (EditSession.Active) { EditSession.Mutate(() => change(draft)); return; }
            change(draft);
            DraftSession.MarkDirty();
        }

        public static void Revert()
        {
            var body = Body;
            if (body == null || ApplyInFlight) return;
            // The refusal message is cleared before either branch, so it is gone whether the body
            // is reloaded or closed.
            body.Refusal = null;
            if (!body.IsNew)
            {
                // Reload the committed entry from the client registry before editing.
                var committed = PlanNetwork.Registry.Find(body.PlanId);
                // A committed body that is gone from the registry closes its tab instead of
                // reverting.
                if (committed == null) { PlanUi.Toast("This water no longer exists on the host."); Workspace.Close(body); return; }
                PlanUndo.Push(); // whole-document restore: snapshot the pre-revert state for redo
                // The name is read before the reseed, so the toast shows the name as it was before
                // reverting.
                var name = DisplayName;
                // Reseed the session from the committed entry.
                EditSession.Reseed(committed);
                BuildMode.OnAuthoringRestored(SelectedKnot, false, false, null);
                PlanUi.Toast("Reverted " + name);
                return;
            }
            // A new body has nothing committed, so reverting discards it and closes it.
            var new_name = DisplayName;
            Workspace.Close(body);
            PlanUi.Toast("Discarded " + new_name);
        }

        public static void ArmDelete()
        {
            if (!Exists || ApplyInFlight) return;
            if (EditSession.Active) { EditSession.ArmDeletePlan(); return; }
            // For a draft-only body the second press reverts through Revert: a new body is
            // discarded, and a committed one is reloaded rather than deleted.
            if (!DeleteArmed) { s_draftDeleteArmedAt = Time.unscaledTime; s_draftDeleteToken = Token; return; }
            Revert();
        }
    }
}
