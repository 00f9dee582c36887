using System;
using System.Collections.Generic;
using System.Linq;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Plan mode's build tools: select a water body and drag its knots, draw a new river
    /// or lake shore, extend an open river from its last knot, and fit a lake's shore to
    /// the ground. Also draws the link and waterfall hints while editing.
    /// </summary>
    internal static class BuildMode
    {
        internal enum Tool { Select, River, LakeShore }
        private static Tool s_tool = Tool.Select;
        private static int s_draftKnot = -1;
        private static int s_escapeFrame = -1;
        // Reused scratch for the level lookups.
        private static readonly List<ConnectionFinder.Chain> s_levelChains =
            new List<ConnectionFinder.Chain>();

        // Knot dragging through the translate gizmo.
        private static bool s_dragging;
        private static bool s_dragMoved;
        private static bool s_dragLake;
        private static float s_dragLakeLevel;
        private static float s_dragKnotY;

        // Multi-select (Shift+click): the focused knot's index is in DraftSession's Draft
        // when drawing a new river, in EditSession's Draft when editing an existing one.
        // The others name knots of that same draft — stored as plain indices, so a knot
        // moved mid-drag stays selected.
        private static float s_lastClickTime = -10f;
        private static Vector2 s_lastClickScreen;
        private static readonly List<int> s_extraKnots = new List<int>();
        private static readonly List<int> s_selectedScratch = new List<int>();
        private static readonly List<Vector3> s_groupStart = new List<Vector3>();
        private static bool s_boxing;
        private static Vector2 s_boxStart;
        public static int KnotSelectionVersion { get; private set; }
        public static int SelectedKnotCount
            => SelectedKnotIndex < 0 ? 0 : 1 + s_extraKnots.Count;

        public static Tool CurrentTool => s_tool;
        public static int SelectedKnotIndex
        {
            get
            {
                // In an edit session the focus lives in EditSession. Otherwise the draft index is
                // honoured only for a new body and only while it is in range.
                if (EditSession.Active) return EditSession.KnotFocused ? EditSession.FocusKnotIndex : -1;
                return SelectedBody.IsNew && s_draftKnot >= 0 && s_draftKnot < DraftSession.Draft.Knots.Count
                    ? s_draftKnot : -1;
            }
        }

        public static bool CameraLookSuppressed => s_dragging;

        private static SplineDraft Draft => SelectedEntry.Draft;

        private static BodyEntry SelectedEntry => Workspace.Selected ?? Workspace.Drafting;

        public static void Reset()
        {
            s_tool = Tool.Select;
            s_draftKnot = -1;
            s_dragging = false;
            s_extending = null;
            ClearExtraKnots();
            ResetDrawState();
            PlanUndo.Clear();
            TranslateGizmo.Hide();
            PreviewRenderer.HighlightFocusedKnot(-1);
            PreviewRenderer.ShowCommittedHover(null);
        }

        public static void Tick()
        {
            // If the zone system is gone, the last known ocean level is kept.
            PlanModeSession.OceanLevel = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : PlanModeSession.OceanLevel;
            Workspace.Tick(PlanModeSession.OceanLevel);
            // A draft focus that went out of range, or lost its new body, is dropped here so the
            // highlight doesn't point at a missing knot.
            if (s_draftKnot >= 0 && !EditSession.Active && SelectedKnotIndex < 0)
            {
                s_draftKnot = -1;
                PreviewRenderer.HighlightFocusedKnot(-1);
            }
            PruneExtraKnots();
            Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            // ToolOverlay.End runs even if a tool throws, so the Begin/End pairing is never left
            // open.
            ToolOverlay.Begin();
            try
            {
                TickTools(camera, !PlanUi.Typing);
            }
            finally
            {
                ToolOverlay.End();
            }
        }

        private static void TickTools(Camera camera, bool keys)
        {
            bool escape = keys && Input.GetKeyDown(KeyCode.Escape);
            if (LeavePrompt.Visible)
            {
                if (escape)
                {
                    // The Escape frame is recorded so EscapeClaimed tells other handlers this
                    // press was already used.
                    s_escapeFrame = Time.frameCount;
                    // A busy prompt can't be dismissed, so a second Escape forces the exit request
                    // instead.
                    if (!LeavePrompt.Busy) LeavePrompt.Dismiss();
                    else PlanModeController.RequestExit();
                }
                PreviewRenderer.ShowCommittedHover(null);
                return;
            }
            if (PlanUi.ModalOpen)
            {
                if (escape) s_escapeFrame = Time.frameCount;
                PreviewRenderer.ShowCommittedHover(null);
                return;
            }
            // While an apply is in flight, all tools are frozen. Only Escape, which requests exit,
            // gets through.
            if (SelectedBody.ApplyInFlight)
            {
                if (escape)
                {
                    s_escapeFrame = Time.frameCount;
                    PlanModeController.RequestExit();
                }
                return;
            }
            if (keys && HandleGlobalKeys()) return;
            // Global keys run first, so undo and tool switching work before Escape handling.
            if (escape && HandleEscape())
            {
                s_escapeFrame = Time.frameCount;
                return;
            }
            if (s_tool != Tool.Select)
            {
                TranslateGizmo.Hide();
                PreviewRenderer.ShowCommittedHover(null);
            }
            if (s_tool == Tool.River || s_tool == Tool.LakeShore)
            {
                TickDraw(camera, keys);
                return;
            }
            if (IsExtending)
            {
                TickExtend(camera, keys);
                return;
            }
            TickSelect(camera, keys);
        }

        private static bool HandleGlobalKeys()
        {
            if (PlanKeys.Undo.Pressed())
            {
                Undo();
                return true;
            }
            if (PlanKeys.Redo.Pressed())
            {
                Redo();
                return true;
            }
            if (PlanKeys.OverlayView.Pressed()) PlanOverlay.CycleMode();
            // The tool keys pick Select, River, Lake shore; being Ctrl-exclusive, they leave Ctrl chords to others.
            for (int i = 0; i <= 2; i++)
            {
                if (PlanKeys.Tools[i].Pressed())
                {
                    // The cast relies on Tool's order: 0 Select, 1 River, 2 LakeShore.
                    SetTool((Tool)i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Escape backs out one step at a time: drag, marquee, drawing, extending, tool,
        /// knot, body, and finally plan mode itself.
        /// </summary>
        private static bool HandleEscape()
        {
            // A drag swallows Escape without ending it. The drag ends only on mouse-up.
            if (s_dragging) return true;
            if (s_boxing)
            {
                s_boxing = false;
                KnotMarks.SetMarquee(null, null);
                return true;
            }
            if (IsDrawing && DraftSession.HasActiveDraft)
            {
                CancelDrawing();
                return true;
            }
            if (IsExtending)
            {
                StopExtending();
                return true;
            }
            if (s_tool != Tool.Select)
            {
                SetTool(Tool.Select);
                return true;
            }
            if (SelectedKnotIndex >= 0)
            {
                DeselectKnot();
                return true;
            }
            if (SelectedBody.Exists)
            {
                LeaveBody();
                return true;
            }
            PlanModeController.RequestExit();
            return true;
        }

        public static bool EscapeUsedThisFrame => s_escapeFrame == Time.frameCount;

        /// <summary>
        /// True if Escape was consumed this frame, or would be consumed by tools that are still due
        /// to tick this frame.
        /// </summary>
        public static bool EscapeClaimed()
        {
            if (EscapeUsedThisFrame) return true;
            return PlanModeController.ToolsTicking && !PlanUi.Typing && Input.GetKeyDown(KeyCode.Escape);
        }

        public static void SetTool(Tool tool)
        {
            // The tool never changes mid-drag, so a drag can't be orphaned.
            if (s_dragging || tool == s_tool) return;
            // Switching away from drawing finishes the current drawing as if leaving. A drawing
            // too short to finish is dropped.
            if (IsDrawing) FinishDrawing(true);
            StopExtending();
            ResetDrawState();
            if (tool != Tool.River && tool != Tool.LakeShore)
            {
                s_tool = tool;
                return;
            }
            // The drawing tools start from no selection, so a new body is drafted rather than an
            // existing one edited.
            DeselectKnot();
            Workspace.Select(null, true, false);
            s_tool = tool;
        }

        private static void TickSelect(Camera camera, bool keys)
        {
            if (keys) HandleSelectKeys();
            int focus = SelectedKnotIndex;
            if (focus >= 0) TickGizmo(camera, focus);
            else TranslateGizmo.Hide();
            UpdateHover(camera);
            if (s_boxing)
            {
                TickBox(camera);
                return;
            }
            // While a drag is active, new presses are ignored, so a drag can't pick something
            // else.
            if (!Input.GetMouseButtonDown(0) || s_dragging) return;
            if (!ClickAllowed(camera, out Vector2 mouse)) return;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (TryPickKnot(camera, mouse, out bool committed, out int index, out PlanPicker.Hit hit))
            {
                if (shift)
                {
                    ToggleKnot(index);
                    return;
                }
                if (!committed)
                {
                    SelectDraftKnot(index);
                    return;
                }
                SelectPlan(hit.PlanId, hit.KnotIndex);
                return;
            }
            // Shift on empty space starts a marquee, but only when a body is open to select knots
            // from.
            if (shift && SelectedBody.Exists)
            {
                BeginBox(mouse);
                return;
            }
            if (TryPickBody(camera, mouse, out Guid planId))
            {
                // Clicking the already-open body only clears the knot focus and keeps the body.
                if (SelectedBody.Exists && planId == SelectedBody.PlanId)
                {
                    DeselectKnot();
                    return;
                }
                BodyEntry open = Workspace.FindOpen(planId);
                if (open != null)
                {
                    SelectEntry(open);
                    return;
                }
                SelectPlan(planId, -1);
                return;
            }
            // A click on empty space first drops the knot focus, and a second click leaves the
            // body.
            if (SelectedKnotIndex >= 0)
            {
                DeselectKnot();
                return;
            }
            if (SelectedBody.Exists) LeaveBody();
        }

        private static void HandleSelectKeys()
        {
            if (PlanKeys.SelectAllKnots.Pressed()) SelectAllKnots();
            if (PlanKeys.DeleteKnot.Pressed()) DeleteSelectedKnot();
            // Width keys apply to rivers only: per selected knot when there is a selection,
            // otherwise the whole river, down to a 0.5 half-width floor.
            if (PlanKeys.WidthDown.Pressed()) AdjustWidth(-1f);
            else if (PlanKeys.WidthUp.Pressed()) AdjustWidth(1f);
            if (PlanKeys.LevelUp.Pressed()) NudgeLevel(0.25f);
            else if (PlanKeys.LevelDown.Pressed()) NudgeLevel(-0.25f);
            if (PlanKeys.Apply.Pressed()) ApplyFromUi(null);
        }

        private static void TickGizmo(Camera camera, int knotIndex)
        {
            if (camera == null || knotIndex < 0 || knotIndex >= Draft.Knots.Count)
            {
                TranslateGizmo.Hide();
                return;
            }
            Vector3 knot = Draft.Knots[knotIndex];
            TranslateGizmo.UpdateScale(camera, knot);
            Vector2 mouse = Input.mousePosition;
            bool pressed = Input.GetMouseButtonDown(0);
            bool held = Input.GetMouseButton(0);
            if (s_dragging)
            {
                if (!held)
                {
                    s_dragging = false;
                    TranslateGizmo.EndDrag();
                    TranslateGizmo.SetHover(TranslateGizmo.DragMode.None);
                    if (s_dragMoved)
                    {
                        // Cave defaults run once at mouse-up, not on every drag frame. The focus
                        // is handled here and the extras in EndGroupDrag.
                        CaveDefaults(SelectedEntry, knotIndex, knotIndex + 1, Draft.PlanKind == PlanKind.Lake);
                        EndGroupDrag(Draft.PlanKind == PlanKind.Lake);
                    }
                    return;
                }
                if (TranslateGizmo.Tick(camera, knot, mouse, false, true, out Vector3 movedTo))
                    MoveDraggedKnot(knotIndex, movedTo);
                LinkFeedback(knotIndex);
            }
            else
            {
                // While the cursor is locked or over the UI, the gizmo shows no hover and can't
                // start a drag.
                TranslateGizmo.DragMode hover = Cursor.lockState == CursorLockMode.None && !PlanUi.BlocksWorld(mouse)
                    ? TranslateGizmo.HitTest(camera, knot, mouse) : TranslateGizmo.DragMode.None;
                // A knot under the cursor takes the press before the gizmo does.
                if (hover != TranslateGizmo.DragMode.None && KnotTakesPress(camera, mouse, knotIndex))
                    hover = TranslateGizmo.DragMode.None;
                TranslateGizmo.SetHover(hover);
                if (pressed && hover != TranslateGizmo.DragMode.None)
                {
                    s_dragging = true;
                    s_dragMoved = false;
                    // The lake flag and the level are captured at press. The whole drag then works
                    // from those values even as LakeFollow moves the level.
                    s_dragLake = SelectedBody.Kind == PlanKind.Lake;
                    s_dragLakeLevel = Draft.LakeLevel;
                    s_dragKnotY = knot.y;
                    BeginGroupDrag(knot);
                    TranslateGizmo.SetHover(TranslateGizmo.DragMode.None);
                    // The press frame also feeds the gizmo, with the begin flag set, so it records
                    // its grab point.
                    if (TranslateGizmo.Tick(camera, knot, mouse, true, true, out Vector3 movedTo))
                        MoveDraggedKnot(knotIndex, movedTo);
                }
            }
            // The gizmo is shown at the knot's position after this frame's move, not the stale
            // copy read above.
            TranslateGizmo.Show(Draft.Knots[knotIndex]);
        }

        private static bool KnotTakesPress(Camera camera, Vector2 mouse, int focus)
        {
            if (!TryPickKnot(camera, mouse, out bool _, out int index, out PlanPicker.Hit _)) return false;
            // With Shift, or on a knot that isn't already selected, the click goes to picking
            // instead of dragging. A knot already in the selection lets the gizmo keep the press.
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || (index != focus && !s_extraKnots.Contains(index));
        }

        private static void MoveDraggedKnot(int knotIndex, Vector3 movedTo)
        {
            SplineDraft draft = Draft;
            // A river end dragged sideways over other water settles on that water's level,
            // unless the two levels already connect.
            if (!s_dragLake && draft.Kind == SplineDraft.DraftKind.River && s_extraKnots.Count == 0
                && (knotIndex == 0 || knotIndex == draft.Knots.Count - 1))
            {
                // The water-level snap applies only to a single, unselected-group river end in a
                // horizontal or plane drag. Vertical drags keep the height the user chose.
                if (TranslateGizmo.Mode != TranslateGizmo.DragMode.Vertical
                    && TranslateGizmo.Mode != TranslateGizmo.DragMode.None
                    && WaterUnder(movedTo, draft, out float level) && !StackRules.Connects(movedTo.y, level))
                    movedTo.y = level;
            }
            // An unchanged position would still push an undo snapshot on the first call, so it is
            // filtered here.
            if (movedTo != draft.Knots[knotIndex]) ApplyKnotMove(knotIndex, movedTo);
        }

        private static void ApplyKnotMove(int knotIndex, Vector3 position)
        {
            if (s_dragLake)
            {
                // A lake knot's height follows the gizmo's vertical offset from where the drag
                // began, applied to the lake level at that moment. For example, with the level at
                // 30, a knot that started at 31.2 and is now at 32.0 gives 30 + 0.8 = 30.8. The
                // knot's own height before the drag doesn't leak into the new level.
                position.y = s_dragLakeLevel + (position.y - s_dragKnotY);
                // After the first move, a lake drag that lands on the same position at the same
                // level adds nothing. This skips a redundant MoveKnot and LakeFollow pass.
                if (s_dragMoved && Draft.Knots[knotIndex] == position && Draft.OnLakeLevel(position.y)) return;
            }
            // Only the first real move of a drag pushes an undo snapshot, so one whole drag undoes
            // in a single step. A press that never moves pushes nothing.
            if (!s_dragMoved)
            {
                s_dragMoved = true;
                // For a lake, the snapshot carries LakeFollow's starting state, so undo also
                // restores whatever followed the level.
                PlanUndo.Push(null, s_dragLake && Workspace.Selected != null ? LakeFollow.Begin(Workspace.Selected) : null);
            }
            // The extras are moved before the focus so they all share the same delta from their
            // recorded starts.
            MoveGroup(position);
            if (EditSession.Active) EditSession.MoveFocusedKnot(position, s_dragLake);
            else DraftSession.MoveKnot(knotIndex, position, s_dragLake);
            if (s_dragLake) LakeFollow.Follow(Draft.LakeLevel);
        }

        private static void UpdateHover(Camera camera)
        {
            Vector2 mouse = Input.mousePosition;
            if (camera == null || Cursor.lockState != CursorLockMode.None || PlanUi.BlocksWorld(mouse) || s_dragging)
            {
                PreviewRenderer.ShowCommittedHover(null);
                return;
            }
            if (TryPickKnot(camera, mouse, out bool _, out int _, out PlanPicker.Hit knotHit))
                PreviewRenderer.ShowCommittedHover(knotHit.WorldPoint);
            else if (TryPickAny(camera, mouse, out PlanPicker.Hit anyHit))
                PreviewRenderer.ShowCommittedHover(anyHit.WorldPoint);
            else
                PreviewRenderer.ShowCommittedHover(null);

            PlanSchematic.Link? link = PlanOverlay.PickLink(mouse);
            if (link.HasValue)
            {
                ToolOverlay.Ring(V(link.Value.Position), ToolOverlay.Gold);
                ToolOverlay.Pill(V(link.Value.Position), -30f, GlyphText(link.Value), ToolOverlay.Gold);
            }
        }

        internal static void OnSelectionChanged(bool keepTool)
        {
            s_draftKnot = -1;
            s_dragging = false;
            s_extending = null;
            ClearExtraKnots();
            TranslateGizmo.Hide();
            PreviewRenderer.HighlightFocusedKnot(-1);
            PreviewRenderer.ShowCommittedHover(null);
            // Selection changes end drawing unless the caller keeps the tool, so a drawing tool
            // never stays on with an existing body selected.
            if (!keepTool && (s_tool == Tool.River || s_tool == Tool.LakeShore))
            {
                s_tool = Tool.Select;
                ResetDrawState();
            }
        }

        internal static void OnAuthoringRestored(int knot, bool shoreReopened = false, bool shoreClosed = false, int[] extra = null)
        {
            s_dragging = false;
            if (shoreReopened && s_tool != Tool.LakeShore)
            {
                ResetDrawState();
                s_tool = Tool.LakeShore;
            }
            else if (shoreClosed && IsDrawing)
            {
                ResetDrawState();
                s_tool = Tool.Select;
            }
            // Knot focus is restored only outside drawing. During drawing the restored draft
            // leaves nothing focused.
            if (knot >= 0 && knot < Draft.Knots.Count && !IsDrawing)
            {
                SelectBodyKnot(knot);
                RestoreExtraKnots(extra);
                return;
            }
            DeselectKnot();
        }

        public static void SelectBodyKnot(int index)
        {
            ClearExtraKnots();
            if (EditSession.Active)
            {
                EditSession.SelectKnot(index);
                return;
            }
            if (index >= 0 && index < DraftSession.Draft.Knots.Count) SelectDraftKnot(index);
        }

        private static void SelectDraftKnot(int index)
        {
            // Selecting a knot ends any multi-selection.
            ClearExtraKnots();
            s_draftKnot = index;
            PreviewRenderer.HighlightFocusedKnot(index);
        }

        public static void DeselectKnot()
        {
            s_dragging = false;
            ClearExtraKnots();
            TranslateGizmo.Hide();
            PreviewRenderer.ShowCommittedHover(null);
            if (EditSession.Active)
            {
                EditSession.DeselectFocus();
                return;
            }
            s_draftKnot = -1;
            PreviewRenderer.HighlightFocusedKnot(-1);
        }

        public static void SelectPlan(Guid planId, int knot)
        {
            if (EditSession.Active && planId == EditSession.TargetSnapshot.PlanId)
            {
                if (knot >= 0) SelectBodyKnot(knot);
                else DeselectKnot();
                return;
            }
            OpenPlan(PlanNetwork.Registry.Find(planId), knot);
        }

        internal static void OpenPlan(PlanDocument document, int knot)
        {
            if (document == null || !PlanModeController.Active) return;
            // Opening a different plan finishes any drawing first, as if leaving.
            if (IsDrawing && DraftSession.HasActiveDraft) FinishDrawing(true);
            DeselectKnot();
            if (Workspace.Open(document) != null && knot >= 0) EditSession.SelectKnot(knot);
        }

        public static void SelectEntry(BodyEntry entry)
        {
            if (s_dragging || SelectedBody.ApplyInFlight || !Workspace.IsOpen(entry)
                || ReferenceEquals(entry, Workspace.Selected)) return;
            if (IsDrawing && DraftSession.HasActiveDraft) FinishDrawing(true);
            DeselectKnot();
            // Finishing a drawing can close entries; check again.
            if (Workspace.IsOpen(entry)) Workspace.Select(entry, false, false);
        }

        public static void LeaveBody()
        {
            DeselectKnot();
            Workspace.Select(null, false, false);
        }

        public static bool ApplyFromUi(Action<bool> onDone = null)
        {
            if (s_dragging) return false;
            StopExtending();
            if (IsDrawing && DraftSession.HasActiveDraft)
            {
                // An unfinishable drawing keeps IsDrawing true. The apply is then refused, so no
                // half-drawn body is sent.
                FinishDrawing(false);
                if (IsDrawing) return false;
            }
            return Workspace.ApplyAll(onDone);
        }

        public static void InsertKnotAfterSelected()
        {
            int knot = SelectedKnotIndex;
            if (knot < 0 || s_dragging) return;
            ClearExtraKnots();
            SplineDraft draft = Draft;
            // After an open river's last knot there is no next one: continue the river instead.
            if (Extendable(draft) && knot == draft.Knots.Count - 1)
            {
                BeginExtending();
                return;
            }
            // The modulo wraps to knot 0, so on a closed body the knot after the last one is the
            // first.
            Vector3 next = draft.Knots[(knot + 1) % draft.Knots.Count];
            Vector3 position = (draft.Knots[knot] + next) * 0.5f;
            if (draft.PlanKind == PlanKind.Lake && draft.Knots.Count >= 3)
            {
                var outline = new List<Float2>(draft.Knots.Count);
                foreach (Vector3 k in draft.Knots) outline.Add(new Float2(k.x, k.z));
                // A lake's new point goes halfway along its rim curve rather than on the straight
                // chord, keeping the shore's shape.
                Float2 rim = LakePolygon.RimPoint(outline, knot, 0.5f);
                position = new Vector3(rim.X, draft.Knots[knot].y, rim.Y);
            }
            else if (draft.Falls.Contains(knot))
            {
                // A new knot on a waterfall stays at the top of the fall.
                position.y = Mathf.Max(draft.Knots[knot].y, next.y);
            }
            PlanUndo.Push(null, null);
            InsertSelectedAfter(knot, position);
        }

        private static void InsertSelectedAfter(int knot, Vector3 position)
        {
            bool lake = Draft.PlanKind == PlanKind.Lake;
            if (EditSession.Active)
            {
                int inserted = EditSession.InsertKnotAfter(knot, position);
                if (inserted >= 0)
                {
                    CaveDefaults(SelectedEntry, inserted, inserted + 1, lake);
                    EditSession.SelectKnot(inserted);
                }
                return;
            }
            int index = Draft.InsertKnot(knot, position);
            DraftSession.MarkDirty();
            if (index >= 0)
            {
                CaveDefaults(SelectedEntry, index, index + 1, lake);
                SelectDraftKnot(index);
            }
        }

        public static void DeleteSelectedKnot()
        {
            int knot = SelectedKnotIndex;
            if (knot < 0 || s_dragging) return;
            if (s_extraKnots.Count > 0)
            {
                DeleteSelectedKnots();
                return;
            }
            if (EditSession.Active)
            {
                SplineDraft draft = EditSession.Draft;
                // Closed bodies need 3 knots and open ones need 2. The message branches on
                // IsRingRiver because a closed ring river is still a river.
                int floor = draft.Closed ? 3 : 2;
                if (draft.Knots.Count <= floor)
                {
                    PlanUi.Toast(draft.Closed && !draft.IsRingRiver
                        ? "A lake needs at least 3 shore points. Delete the lake instead."
                        : $"This river needs at least {floor} knots. Delete the river instead.");
                    return;
                }
                PlanUndo.Push(null, null);
                EditSession.DeleteKnotAt(knot);
                return;
            }
            PlanUndo.Push(null, null);
            if (DraftSession.DeleteKnotAt(knot))
            {
                s_draftKnot = -1;
                PreviewRenderer.HighlightFocusedKnot(-1);
                PlanUi.Toast("Deleted the new water \u2014 Ctrl+Z restores it");
                return;
            }
            // Keeps a focus near where the deleted knot was. Clamping covers the case where the
            // last knot was deleted.
            SelectDraftKnot(Mathf.Clamp(knot, 0, DraftSession.Draft.Knots.Count - 1));
        }

        private static void AdjustWidth(float direction)
        {
            if (!SelectedBody.Exists || SelectedBody.Kind == PlanKind.Lake) return;
            bool fine = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            int[] knots = SelectedKnotsCopy();
            SelectedBody.Change("key-width", d =>
            {
                if (knots.Length != 0)
                {
                    foreach (int k in knots) d.AdjustKnotWidth(k, direction, fine);
                    return;
                }
                // Shift gives a step of 0.25 instead of 1. The half-width never drops below 0.5.
                d.HalfWidth = Mathf.Max(0.5f, d.HalfWidth + direction * (fine ? 0.25f : 1f));
            });
        }

        private static void NudgeLevel(float delta)
        {
            if (!SelectedBody.Exists) return;
            if (SelectedBody.Kind == PlanKind.Lake)
            {
                // A lake's level moves as a whole. A river nudges only its selected knots, and
                // does nothing with none selected.
                LakeFollow.SetLevel("key-level", SelectedBody.Draft.LakeLevel + delta);
                return;
            }
            int[] knots = SelectedKnotsCopy();
            if (knots.Length != 0)
                SelectedBody.Change("key-level", d =>
                {
                    foreach (int k in knots) d.NudgeLevel(k, delta);
                });
        }

        public static void Undo()
        {
            if (s_dragging) return;
            PlanUi.Toast(PlanUndo.Undo() ? "Undone" : "Nothing to undo");
        }

        public static void Redo()
        {
            if (s_dragging) return;
            PlanUi.Toast(PlanUndo.Redo() ? "Redone" : "Nothing to redo");
        }

        private static bool ClickAllowed(Camera camera, out Vector2 mouse)
        {
            mouse = Input.mousePosition;
            return camera != null && Cursor.lockState == CursorLockMode.None && !PlanUi.BlocksWorld(mouse) && !PlanUi.Typing;
        }

        private static bool CursorGround(Camera camera, out Vector3 ground)
        {
            ground = default;
            Vector2 mouse = Input.mousePosition;
            return camera != null && Cursor.lockState == CursorLockMode.None && !PlanUi.BlocksWorld(mouse)
                && TerrainSampler.RaycastNaturalFromCamera(camera, mouse, 2000f, out ground);
        }

        /// <summary>
        /// The level a new knot at this point takes: the ground, or the surface of water it
        /// lands in (the body's own links and any other liquid's), when reachable.
        /// </summary>
        private static float DefaultKnotLevel(Vector3 point, float ground, SplineDraft draft)
        {
            float level = LinkTargets.DefaultLevel(new Float2(point.x, point.z), ground, LevelChains(draft),
                PlanModeSession.OceanLevel, Unblocked(new Vector3(point.x, ground, point.z)));
            // The scratch list is cleared after use so it doesn't keep other bodies' chains alive
            // between calls.
            s_levelChains.Clear();
            return level;
        }

        private static bool WaterUnder(Vector3 point, SplineDraft draft, out float level)
        {
            bool found = LinkTargets.WaterLevel(new Float2(point.x, point.z), LevelChains(draft), point.y,
                out level, Unblocked(point));
            s_levelChains.Clear();
            return found;
        }

        /// <summary>
        /// Whether a water level is reachable from this point: no terrain between them, and
        /// a level below the point not buried under more than 2.5 m of rock.
        /// </summary>
        private static Func<float, bool> Unblocked(Vector3 point)
        {
            return level => !TerrainSampler.TerrainBetween(point.x, point.z, point.y, level)
                && !(level < point.y && TerrainSampler.RockOver(new Vector3(point.x, level + 0.05f, point.z)) > 2.5f);
        }

        private static List<ConnectionFinder.Chain> LevelChains(SplineDraft draft)
        {
            // The body's own liquid supplies its chains, and the other liquid's chains are added
            // too, so water can find tar levels and tar can find water levels.
            Liquid other = Liquids.Canonical(draft.Liquid) == Liquid.Lava ? Liquid.Water : Liquid.Lava;
            s_levelChains.Clear();
            s_levelChains.AddRange(draft.Connectable.Chains);
            s_levelChains.AddRange(PlanModeSession.ConnectableFor(draft.Id, other).Chains);
            return s_levelChains;
        }

        private static bool TryPickKnot(Camera camera, Vector2 mouse, out bool committed, out int index, out PlanPicker.Hit hit)
        {
            committed = false;
            index = -1;
            hit = default;
            if (camera == null) return false;
            // A new body's live knots are tried first. The committed flag is false only for that
            // case.
            if (SelectedBody.IsNew && PlanPicker.PickLiveKnot(camera, mouse, DraftSession.Entry.PlanId,
                    DraftSession.Draft.Knots, SelectedKnotIndex, out hit))
            {
                index = hit.KnotIndex;
                return true;
            }
            committed = true;
            if (EditSession.Active && PlanPicker.PickLiveKnot(camera, mouse, EditSession.TargetSnapshot.PlanId,
                    EditSession.Draft.Knots, SelectedKnotIndex, out hit))
            {
                index = hit.KnotIndex;
                return true;
            }
            committed = false;
            return false;
        }

        private static bool TryPickAny(Camera camera, Vector2 mouse, out PlanPicker.Hit hit)
        {
            hit = default;
            if (camera == null) return false;
            if (EditSession.Active)
            {
                SplineDraft draft = EditSession.Draft;
                if (PlanPicker.PickLiveAny(camera, mouse, EditSession.TargetSnapshot.PlanId, draft.Knots, draft.Closed,
                        SelectedKnotIndex, out hit))
                    return true;
            }
            BodyEntry selected = Workspace.Selected;
            return PlanPicker.PickAny(camera, mouse, selected?.PlanId, out hit);
        }

        private static bool TryPickBody(Camera camera, Vector2 mouse, out Guid planId)
        {
            planId = Guid.Empty;
            if (SelectedBody.IsNew && PickNewBody(camera, mouse))
            {
                planId = DraftSession.Entry.PlanId;
                return true;
            }
            if (TryPickAny(camera, mouse, out PlanPicker.Hit hit))
            {
                planId = hit.PlanId;
                return true;
            }
            return PlanPicker.PickWater(camera, mouse, null, out planId);
        }

        private static bool PickNewBody(Camera camera, Vector2 mouse)
        {
            return PlanPicker.PickLiveAny(camera, mouse, DraftSession.Entry.PlanId, DraftSession.Draft.Knots,
                DraftSession.Draft.Closed, SelectedKnotIndex, out PlanPicker.Hit _);
        }

        private static string PlanName(Guid planId)
        {
            BodyEntry open = Workspace.FindOpen(planId);
            if (open != null) return open.Name;
            PlanDocument document = PlanNetwork.Registry.Find(planId);
            if (document == null) return "water";
            return SelectedBody.NameOr(document.Name, document.Kind);
        }

        public static bool IsDrawing
            => (s_tool == Tool.River || s_tool == Tool.LakeShore)
               && (Workspace.Selected == null || Workspace.Selected.IsNew);

        public static bool CanFinishDrawing
            => IsDrawing && !(DraftSession.Draft.Knots.Count < PointsToFinish);

        private static int PointsToFinish => s_tool != Tool.LakeShore ? 2 : 3;

        public static IReadOnlyList<int> SelectedKnots
        {
            get
            {
                s_selectedScratch.Clear();
                int focus = SelectedKnotIndex;
                if (focus >= 0)
                {
                    s_selectedScratch.Add(focus);
                    s_selectedScratch.AddRange(s_extraKnots);
                }
                return s_selectedScratch;
            }
        }

        public static int[] SelectedKnotsCopy()
        {
            IReadOnlyList<int> knots = SelectedKnots;
            int[] snapshot = new int[knots.Count];
            for (int i = 0; i < snapshot.Length; i++) snapshot[i] = knots[i];
            return snapshot;
        }

        /// <summary>
        /// The extra knots for an undo snapshot, or null when there are none worth storing.
        /// Paired with the plan snapshot so undoing a multi-knot edit puts the whole
        /// selection back, not just its focus.
        /// </summary>
        internal static int[] ExtraKnotsSnapshot()
            => s_extraKnots.Count == 0 ? null : s_extraKnots.ToArray();

        /// <summary>
        /// Put back the knots an undo snapshot recorded, filtered to ones that still exist
        /// in the focused plan and aren't the focus itself.
        /// </summary>
        internal static void RestoreExtraKnots(int[] knots)
        {
            ClearExtraKnots();
            int focus = SelectedKnotIndex;
            // With no focus there is nothing for the extras to be relative to, so none are
            // restored.
            if (knots == null || focus < 0) return;
            int count = Draft.Knots.Count;
            foreach (int index in knots)
                if (index >= 0 && index < count && index != focus && !s_extraKnots.Contains(index))
                    s_extraKnots.Add(index);
            ExtraChanged();
        }

        private static void ClearExtraKnots()
        {
            s_boxing = false;
            KnotMarks.SetMarquee(null, null);
            if (s_extraKnots.Count == 0) return;
            s_extraKnots.Clear();
            ExtraChanged();
        }

        private static void ExtraChanged()
        {
            KnotSelectionVersion++;
            KnotMarks.SetSelected(s_extraKnots);
        }

        /// <summary>
        /// Drop extra knots the selection can't keep: past the draft's end (an insert, a
        /// delete or an undo shortened it) or equal to the focused knot. With no focus the
        /// whole multi-selection goes.
        /// </summary>
        private static void PruneExtraKnots()
        {
            if (s_extraKnots.Count == 0) return;
            int focus = SelectedKnotIndex;
            if (focus < 0)
            {
                ClearExtraKnots();
                return;
            }
            int count = Draft.Knots.Count;
            bool removed = false;
            // The loop goes backwards so RemoveAt doesn't skip entries.
            for (int i = s_extraKnots.Count - 1; i >= 0; i--)
                if (s_extraKnots[i] >= count || s_extraKnots[i] == focus)
                {
                    s_extraKnots.RemoveAt(i);
                    removed = true;
                }
            if (removed) ExtraChanged();
        }

        /// <summary>
        /// Move just the focus pointer onto another selected knot, keeping the selection
        /// around it (SelectBodyKnot / SelectDraftKnot would clear the multi-selection).
        /// </summary>
        private static void FocusKeepingSelection(int index)
        {
            if (EditSession.Active) EditSession.SelectKnot(index);
            else
            {
                s_draftKnot = index;
                PreviewRenderer.HighlightFocusedKnot(index);
            }
        }

        private static void ToggleKnot(int index)
        {
            int focus = SelectedKnotIndex;
            // No selection: this click is the first knot selected — a plain select.
            if (focus < 0) { SelectBodyKnot(index); return; }
            if (index == focus)
            {
                // Shift-removing the focus promotes the latest extra to focus so
                // subsequent shift-clicks still extend from a real knot.
                if (s_extraKnots.Count == 0) { DeselectKnot(); return; }
                // The newest extra becomes the focus.
                int promoted = s_extraKnots[s_extraKnots.Count - 1];
                s_extraKnots.RemoveAt(s_extraKnots.Count - 1);
                FocusKeepingSelection(promoted);
            }
            else
            {
                // The clicked knot becomes the focus; the old focus joins the extras.
                s_extraKnots.Remove(index);
                s_extraKnots.Add(focus);
                FocusKeepingSelection(index);
            }
            ExtraChanged();
        }

        /// <summary>
        /// Select all: select every knot of the open body, the focus one included.
        /// </summary>
        private static void SelectAllKnots()
        {
            SplineDraft body = SelectedBody.Draft;
            if (body == null || body.Knots.Count == 0 || s_dragging) return;
            int focus = SelectedKnotIndex;
            // With no focus, knot 0 becomes the focus before the rest are added as extras.
            if (focus < 0) { focus = 0; SelectBodyKnot(0); }
            s_extraKnots.Clear();
            for (int i = 0; i < body.Knots.Count; i++)
                if (i != focus) s_extraKnots.Add(i);
            ExtraChanged();
        }

        /// <summary>
        /// Shift+click on empty space: a screen-rect marquee over the open body's knots.
        /// Ends with the mouse button.
        /// </summary>
        private static void BeginBox(Vector2 mouse)
        {
            s_boxing = true;
            s_boxStart = mouse;
        }

        private const float MinBoxPixels = 6f;

        private static void TickBox(Camera camera)
        {
            Vector2 mouse = Input.mousePosition;
            if (camera == null || !SelectedBody.Exists || Cursor.lockState != CursorLockMode.None)
            {
                s_boxing = false;
                KnotMarks.SetMarquee(null, null);
                return;
            }
            if (Input.GetMouseButton(0))
            {
                KnotMarks.SetMarquee(s_boxStart, mouse);
                return;
            }

            s_boxing = false;
            KnotMarks.SetMarquee(null, null);
            // A press that barely moved selects nothing.
            Vector2 rectMin = Vector2.Min(s_boxStart, mouse);
            Vector2 rectMax = Vector2.Max(s_boxStart, mouse);
            // The press counts as a click rather than a box only when both sides are under 6 px.
            if (rectMax.x - rectMin.x < MinBoxPixels && rectMax.y - rectMin.y < MinBoxPixels) return;

            IList<Vector3> knots = Draft.Knots;
            int focus = SelectedKnotIndex;
            // New focus: the selection's anchor, so the handles (which act on the focus)
            // appear where the box is.
            int newFocus = -1;
            float newFocusDistance = float.MaxValue;
            bool added = false;
            for (int i = 0; i < knots.Count; i++)
            {
                Vector3 onScreen = Utils.WorldToScreenPointScaled(camera, knots[i]);
                // Knots behind the camera have z ≤ 0 and are skipped.
                if (onScreen.z <= 0f) continue;
                if (onScreen.x < rectMin.x || onScreen.x > rectMax.x
                    || onScreen.y < rectMin.y || onScreen.y > rectMax.y) continue;
                // Knots already selected are skipped, so a box adds to the selection rather than
                // toggling it.
                if (i == focus || s_extraKnots.Contains(i)) continue;
                // Swap the lead knot out for a nearer knot inside the box — the old lead
                // becomes an extra rather than disappearing from it.
                if (focus < 0)
                {
                    float distance = Vector2.Distance(onScreen, mouse);
                    if (distance < newFocusDistance)
                    {
                        if (newFocus >= 0) s_extraKnots.Add(newFocus);
                        newFocus = i;
                        newFocusDistance = distance;
                        added = true;
                        continue;
                    }
                }
                s_extraKnots.Add(i);
                added = true;
            }
            // A new focus is chosen only when there was none. It is the boxed knot nearest the
            // mouse at release.
            if (newFocus >= 0) FocusKeepingSelection(newFocus);
            if (added) ExtraChanged();
        }

        // The focus knot's start position for a group drag; s_groupStart holds the extra
        // knots' starts in s_extraKnots order. The offset preserves formation.
        private static Vector3 s_focusStart;

        /// <summary>
        /// Records the starts once at press, so every frame moves the group by an absolute delta
        /// and rounding never accumulates.
        /// </summary>
        private static void BeginGroupDrag(Vector3 focus)
        {
            s_focusStart = focus;
            s_groupStart.Clear();
            foreach (int i in s_extraKnots) s_groupStart.Add(Draft.Knots[i]);
        }

        /// <summary>
        /// Shift every extra knot by the focus knot's drag delta. Y is left untouched
        /// outside the vertical gizmo mode.
        /// </summary>
        private static void MoveGroup(Vector3 focus)
        {
            // If the starts and the extras disagree in count, the selection changed after
            // BeginGroupDrag. The group is then left where it is rather than paired with the wrong
            // starts.
            if (s_extraKnots.Count == 0 || s_groupStart.Count != s_extraKnots.Count) return;
            bool vertical = TranslateGizmo.Mode == TranslateGizmo.DragMode.Vertical;
            Vector3 delta = focus - s_focusStart;
            IList<Vector3> knots = Draft.Knots;
            for (int e = 0; e < s_extraKnots.Count; e++)
            {
                int index = s_extraKnots[e];
                // A knot deleted mid-drag can leave an index past the end. That entry is skipped
                // rather than written out of range.
                if (index >= knots.Count) continue; // removed mid-drag, no longer our concern
                Vector3 s = s_groupStart[e];
                // Horizontal modes keep each extra knot's own height. Only the vertical mode
                // carries the focus's Y change to the group.
                knots[index] = new Vector3(s.x + delta.x, s.y + (vertical ? delta.y : 0f), s.z + delta.z);
            }
        }

        /// <summary>
        /// End of a group drag: applies the underground cave defaults to each moved extra
        /// knot (the focus knot is handled by the gizmo's own mouse-up).
        /// </summary>
        private static void EndGroupDrag(bool lake)
        {
            foreach (int index in s_extraKnots)
                CaveDefaults(SelectedEntry, index, index + 1, lake);
            s_groupStart.Clear();
        }

        /// <summary>
        /// Delete every selected knot under one undo snapshot. An existing body refuses
        /// when fewer than its minimum (3 closed, 2 open) would remain.
        /// </summary>
        private static void DeleteSelectedKnots()
        {
            var indices = new List<int>(SelectedKnots);
            indices.Sort();
            SplineDraft body = Draft;
            string noun = SelectedBody.Kind == PlanKind.Lake ? "shore points" : "knots";
            if (EditSession.Active)
            {
                int floor = body.Closed ? 3 : 2;
                // Checked before any deletion, so a refused multi-delete leaves the body and the
                // undo stack untouched.
                int remaining = body.Knots.Count - indices.Count;
                if (remaining < floor)
                {
                    PlanUi.Toast(body.Closed && !body.IsRingRiver
                        ? $"A lake needs at least 3 shore points: deleting {indices.Count} would leave {remaining}."
                        : $"This river needs at least {floor} knots: deleting {indices.Count} would leave {remaining}.");
                    return;
                }
                PlanUndo.Push(null, null);
                // The extras are cleared before deleting, because their indices go stale as knots
                // shift.
                ClearExtraKnots();
                // Deletes from the highest index down, so each earlier index still names the same
                // knot.
                for (int i = indices.Count - 1; i >= 0; i--) EditSession.DeleteKnotAt(indices[i]);
                PlanUi.Toast($"Deleted {indices.Count} {noun}");
                return;
            }
            PlanUndo.Push(null, null);
            ClearExtraKnots();
            // Last index first so the shifting indices below it stay valid.
            bool emptied = false;
            // The loop stops once the draft empties. Later indices would then point into a draft
            // that has no knots.
            for (int i = indices.Count - 1; i >= 0 && !emptied; i--)
                emptied = DraftSession.DeleteKnotAt(indices[i]);
            if (emptied)
            {
                s_draftKnot = -1;
                PreviewRenderer.HighlightFocusedKnot(-1);
                PlanUi.Toast("Deleted the new water \u2014 Ctrl+Z restores it");
                return;
            }
            // The focus moves to the lowest deleted index, clamped into the shorter draft. For
            // example, with 5 knots and 3 and 4 deleted, index 3 clamps to 2.
            SelectDraftKnot(Mathf.Clamp(indices[0], 0, DraftSession.Draft.Knots.Count - 1));
            PlanUi.Toast($"Deleted {indices.Count} {noun}");
        }

        private const float DoubleClickSeconds = 0.5f;
        private const float DoubleClickPixels = 8f;
        private const float CloseShorePixels = 14f;
        private const float MinKnotSpacing = 0.5f;

        // The shore fit samples the real heightmaps (NaN where none covers a cell), with
        // a margin past the outline and a cap on the grid's size.
        private const int FitMargin = 16;  // cells sampled past the outline
        private const int FitMaxCells = 320; // hard cap on the sampled grid, per side
        private const float NearWater = 10f; // reach around another body's water for the link hint

        private static void ResetDrawState()
        {
            s_lastClickTime = -10f;
            s_cliffsValid = false;
            s_cliffFound = false;
        }

        private static void TickDraw(Camera camera, bool keys)
        {
            // Drawing ends once the selection becomes an existing body, and the tool drops back to
            // Select.
            if (!IsDrawing) { s_tool = Tool.Select; return; }
            bool lake = s_tool == Tool.LakeShore;

            if (keys)
            {
                if (PlanKeys.FinishDrawing.Pressed())
                {
                    FinishDrawing(false);
                    return;
                }
                if (PlanKeys.RemoveLastKnot.Pressed() && DraftSession.Draft.HasKnots)
                {
                    // A no-op remove (before the first knot draws) must not bury the
                    // previous change under a snapshot that restores nothing.
                    PlanUndo.Push(null, null);
                    DraftSession.UndoPoint();
                    // The last knot goes, so the cached segment start no longer
                    // matches.
                    s_cliffsValid = false; // the preview line moved to a different knot
                }
            }

            if (!CursorGround(camera, out Vector3 ground)) return;

            // A lake's later shore points stay on the first point's level; a river's
            // knots take the default level at the cursor.
            Vector3 point = lake
                ? DraftSession.Draft.HasKnots ? CursorOnLevel(camera, DraftSession.Draft.Knots[0].y, ground) : ground
                : new Vector3(ground.x, DefaultKnotLevel(ground, ground.y, DraftSession.Draft), ground.z);
            // Closing is offered only when the cursor is within 14 px of the first knot's screen
            // position, and the draft must already allow a closed loop.
            bool closeShore = lake && DraftSession.Draft.CanCloseLoop && NearFirstKnotOnScreen(camera, DraftSession.Draft);

            PreviewDraw(DraftSession.Draft, point, lake, closeShore);

            if (!Input.GetMouseButtonDown(0) || !ClickAllowed(camera, out Vector2 mouse)) return;

            // A second click counts as a double-click when it comes within 0.5 s and 8 px of the
            // first. After a double-click the time resets to -10, so a third click starts a new
            // pair instead of chaining.
            bool second = Time.unscaledTime - s_lastClickTime <= DoubleClickSeconds
                && Vector2.Distance(mouse, s_lastClickScreen) <= DoubleClickPixels;
            // -10 is far enough in the past that the next click can never count as a double-click.
            s_lastClickTime = second ? -10f : Time.unscaledTime;
            s_lastClickScreen = mouse;

            // A double-click on a lake only eats the click. The shore is finished by closing it or
            // by the Finish key, not by a double-click.
            if (second && DraftSession.Draft.HasKnots) { if (!lake) FinishDrawing(false); return; }
            if (closeShore) { CloseShore(); return; }
            AddDrawnKnot(point, lake);
        }

        /// <summary>
        /// Where the cursor's screen ray meets a level plane — the lake's level that
        /// already exists, so new shore points land on it.
        /// Falls back to the ground point when the ray won't reach that height.
        /// </summary>
        private static Vector3 CursorOnLevel(Camera camera, float level, Vector3 ground)
        {
            Ray ray = PlanPicker.ScreenRay(camera, Input.mousePosition);
            // This solves for the distance along the ray where it reaches the plane's height. A
            // nearly flat ray, or a plane behind the camera or beyond 2000 m, gives up and uses
            // the ground point instead.
            float along = Mathf.Abs(ray.direction.y) > 0.0001f
                ? (level - ray.origin.y) / ray.direction.y : -1f;
            if (along > 0f && along <= 2000f)
            {
                Vector3 point = ray.origin + ray.direction * along;
                return new Vector3(point.x, level, point.z);
            }
            // The fallback keeps the level but takes the ground's x and z, so the point still lies
            // on the lake's plane.
            return new Vector3(ground.x, level, ground.z);
        }

        // The draw cursor: a dashed line from the last knot to the point, a waterfall hint
        // over cliffs, and, near other water, where the new water would hook up.
        private static void PreviewDraw(SplineDraft draft, Vector3 point, bool lake, bool closeShore)
        {
            Color32 color = lake ? ToolOverlay.Lake : ToolOverlay.Gold;
            if (draft.HasKnots)
            {
                Vector3 from = draft.Knots[draft.Knots.Count - 1];
                ToolOverlay.Dashed(from, point, color);
                // A cliff between these knots resolves — through the same helper the
                // shape walk uses — to a waterfall: mark its would-be knots.
                if (!lake && CliffCached(draft, from, point, out Vector3 lip, out Vector3 foot))
                {
                    ToolOverlay.Dashed(lip, foot, ToolOverlay.Fall);
                    ToolOverlay.Ring(lip, ToolOverlay.Fall);
                    ToolOverlay.Ring(foot, ToolOverlay.Fall);
                    ToolOverlay.Pill((lip + foot) * 0.5f, 30f, "Cliff: knots at its edge and foot make a waterfall", ToolOverlay.Fall);
                }
            }
            if (closeShore)
            {
                ToolOverlay.Ring(draft.Knots[0], ToolOverlay.Lake);
                ToolOverlay.Pill(draft.Knots[0], -30f, "Close the shore", ToolOverlay.Lake);
                return;
            }
            if (!lake)
            {
                // The snap target shows wherever the cursor is, not only at a knot.
                PlanModeSession.Connectable set = draft.Connectable;
                // The connect search runs wherever the cursor is. When nothing is found, a plain
                // dot is drawn.
                var target = LinkTargets.Find(
                    new Float3(point.x, point.y, point.z), set.Chains,
                    PlanModeSession.ConnectRadius, PlanModeSession.OceanLevel, draft.Liquid, true);
                if (target.Found)
                {
                    Vector3 at = new Vector3(target.Point.X, target.Point.Y, target.Point.Z);
                    ToolOverlay.Ring(at, ToolOverlay.KindColor(target.Kind));
                    ToolOverlay.Pill(at, -30f, LinkLabel(target, set, !draft.HasKnots, drawing: true), ToolOverlay.Link);
                    return;
                }
            }
            ToolOverlay.Dot(point, color);
        }

        private static void AddDrawnKnot(Vector3 point, bool lake)
        {
            if (!DraftSession.HasActiveDraft)
            {
                DraftSession.BeginNewRiver();
                // Plan-wide flags, set before the first knot is placed.
                bool paintable = ServerSettings.GroundChangesAllowed;
                DraftSession.Draft.ShoreEnabled = paintable && (lake ? Plugin.NewLakeShore : Plugin.NewRiverShore).Value;
                DraftSession.Draft.PaintGround = paintable && (lake ? Plugin.NewLakePaint : Plugin.NewRiverPaint).Value;
            }
            var draft = DraftSession.Draft;
            // Nearly coincident knots (a double-click's second click can land a few
            // centimetres from the first) make a useless segment — skipped.
            if (draft.HasKnots && HorizontalDistance(draft.Knots[draft.Knots.Count - 1], point) < MinKnotSpacing)
            {
                // The toast is river-only: lake shore clicks near the last point are dropped
                // silently.
                if (!lake) PlanUi.Toast($"No knot added: within {MinKnotSpacing:0.#} m across of the last one. " +
                    "Double-click or press Enter to finish.");
                return;
            }
            PlanUndo.Push(null, null);
            // Everything from here to the new count is passed to CaveDefaults, because PlaceKnot
            // may insert more than one knot.
            int firstNew = draft.Knots.Count;
            bool cliff = false;
            if (!lake && draft.HasKnots)
            {
                // The cliff test is forced to recompute against the exact click point rather than
                // reuse the cached cursor result.
                s_cliffsValid = false;
                cliff = CliffCached(draft, draft.Knots[draft.Knots.Count - 1], point,
                    out Vector3 _, out Vector3 _);
            }
            // PlaceKnot reports when the placement itself finished the drawing, for example by
            // closing a shore.
            bool finished = DraftSession.PlaceKnot(point, lake);
            CaveDefaults(DraftSession.Entry, firstNew, draft.Knots.Count, lake);
            if (cliff) PlanUi.Toast(FallBlocked);
            if (finished)
                EndDrawing(ShoreClosedToast(SelectedBody.DisplayName, draft));
            // After placing, the preview segment starts at a new knot, so the cached cliff result
            // no longer applies.
            s_cliffsValid = false;
        }

        private const string FallBlocked =
            "No waterfall: this segment slopes down the cliff. For a fall, press Backspace" +
            " and click the cliff's edge first (and its foot, if the river goes on past it).";

        /// <summary>
        /// A knot placed underground turns off a lake's shoreline carve and ground paint,
        /// or marks a river's knot (and the one before it) as underground, and says so
        /// once per body.
        /// </summary>
        internal static void CaveDefaults(BodyEntry entry, int from, int to, bool lake)
        {
            SplineDraft draft = entry.Draft;
            int count = draft.Knots.Count;
            bool changed = false;
            for (int i = Mathf.Max(0, from); i < Mathf.Min(to, count); i++)
            {
                // A lake already defaulted, or with nothing left to turn off, needs no pass.
                if (lake && (entry.CaveDefaulted || (!draft.ShoreEnabled && !draft.PaintGround))) return;
                if (!TerrainSampler.IsUnderground(draft.Knots[i])) continue;
                if (lake)
                {
                    draft.ShoreEnabled = false;
                    draft.PaintGround = false;
                    changed = true;
                    // One underground shore point is enough to turn off the whole lake's shore
                    // options.
                    break;
                }
                // A river marks the knot and the one before it (wrapping on a closed
                // river), so both segments touching it count as underground.
                int above = i > 0 ? i - 1 : draft.Closed ? count - 1 : -1;
                changed |= MarkUnderground(draft, i);
                changed |= above >= 0 && MarkUnderground(draft, above);
            }
            if (!changed) return;
            entry.Dirty = true;
            // Dirty is set on every change, but the toast appears only the first time for each
            // body.
            if (entry.CaveDefaulted) return;
            entry.CaveDefaulted = true;
            PlanUi.Toast(lake
                ? "A shore point is underground: shoreline carve and ground paint are off." +
                  " Turn them back on in the inspector if you want them."
                : "A knot is underground: the stretch through the cave gets no shoreline" +
                  " carve or ground paint (the knot's \"Underground to the next knot\").");
        }

        private static bool MarkUnderground(SplineDraft draft, int knot)
        {
            if (draft.KnotUnderground[knot]) return false;
            draft.KnotUnderground[knot] = true;
            return true;
        }

        /// <summary>
        /// The preview's last cliff analysis, remembered so it isn't re-run every frame
        /// while the segment barely moves; cleared by edits that move the segment's start.
        /// </summary>
        private static bool s_cliffsValid;
        private static Vector3 s_cliffFrom;
        private static Vector3 s_cliffTo;
        private static bool s_cliffFound;
        private static Vector3 s_cliffLip;
        private static Vector3 s_cliffFoot;

        private static bool CliffCached(SplineDraft draft, Vector3 from, Vector3 to,
            out Vector3 lip, out Vector3 foot)
        {
            // Under a quarter metre of drift at the cursor end the result is reused; the
            // real walk at commit time decides anyway.
            if (!s_cliffsValid || (from - s_cliffFrom).sqrMagnitude >= 1e-6f
                || (to - s_cliffTo).sqrMagnitude >= 0.0625f)
            {
                s_cliffFrom = from;
                s_cliffTo = to;
                s_cliffsValid = true;
                s_cliffFound = FindCliff(draft, from, to, out s_cliffLip, out s_cliffFoot);
            }
            lip = s_cliffLip;
            foot = s_cliffFoot;
            return s_cliffFound;
        }

        /// <summary>
        /// Whether the segment between two endpoint positions resolves, in the walk's
        /// own analysis, to a waterfall, and the two knots it would insert if so — the
        /// detection goes through Core's CliffKnots helper, the same one the real walk
        /// uses.
        /// </summary>
        private static bool FindCliff(SplineDraft draft, Vector3 from, Vector3 to,
            out Vector3 lipKnot, out Vector3 foot)
        {
            lipKnot = foot = default;
            // A segment that already is a free fall needs no cliff knots.
            if (IsFreeFall(from, to)) return false;

            Func<float, float, float> ground = GroundAlong(from, to);
            Float2 lip = default, footXZ = default;
            if (!CliffKnots.TryFind(new Float2(from.x, from.z), new Float2(to.x, to.z), ground,
                out lip, out footXZ))
                return false;
            lipKnot = KnotOnGround(lip, draft, ground);
            foot = KnotOnGround(footXZ, draft, ground);
            // Only a real drop between the two knots counts.
            return IsFreeFall(lipKnot, foot);
        }

        /// <summary>
        /// Whether the drop between two points is a free fall, through Core's FallDetector.
        /// </summary>
        private static bool IsFreeFall(Vector3 a, Vector3 b)
        {
            // The run is measured with both points flattened to y = 0, so only horizontal distance
            // feeds ChordRun. The drop is passed separately as b.y - a.y.
            float run = FallDetector.ChordRun(new Float3(a.x, 0f, a.z), new Float3(b.x, 0f, b.z));
            return FallDetector.IsFreeFall(run, b.y - a.y);
        }

        private static Func<float, float, float> GroundAlong(Vector3 from, Vector3 to)
        {
            Vector2 run = new Vector2(to.x - from.x, to.z - from.z);
            float runSq = run.sqrMagnitude;
            return (x, z) =>
            {
                // Each sample's height guess is interpolated along the segment by its projected
                // progress. The progress is clamped to 0..1, and a zero-length run uses the start
                // height. This biases the ground lookup toward the surface near the segment.
                float progress = runSq > 1e-6f
                    ? Mathf.Clamp01(Vector2.Dot(new Vector2(x - from.x, z - from.z), run) / runSq) : 0f;
                return TerrainSampler.SampleNaturalGroundNear(new Vector3(
                    x, Mathf.Lerp(from.y, to.y, progress), z));
            };
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
            => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        private static Vector3 KnotOnGround(Float2 xz, SplineDraft draft, Func<float, float, float> ground)
        {
            var knot = new Vector3(xz.X, 0f, xz.Y);
            // The level goes through DefaultKnotLevel, so a lip or foot in water sits at the
            // water's surface rather than on the ground under it.
            knot.y = DefaultKnotLevel(knot, ground(xz.X, xz.Y), draft);
            return knot;
        }

        private static bool NearFirstKnotOnScreen(Camera camera, SplineDraft draft)
        {
            // A point behind the camera has z ≤ 0, and its projection is meaningless, so it never
            // matches.
            Vector3 sp = Utils.WorldToScreenPointScaled(camera, draft.Knots[0]);
            return sp.z > 0f && Vector2.Distance(new Vector2(sp.x, sp.y), Input.mousePosition) <= CloseShorePixels;
        }

        private static void FinishDrawing(bool leaving)
        {
            var draft = DraftSession.Draft;
            bool lake = s_tool == Tool.LakeShore;
            if (!draft.HasKnots) return;
            if (draft.Knots.Count < PointsToFinish)
            {
                // When leaving the tool, an unfinishable draft is dropped. When not leaving, the
                // user is told and can keep drawing.
                if (leaving) { DraftSession.Cancel(); PlanUi.Toast(lake ? "Lake dropped: a shore needs at least 3 points." : "River dropped: it needs at least 2 knots."); }
                else PlanUi.Toast(lake ? "A lake needs at least 3 shore points." : "A river needs at least 2 knots.");
                return;
            }
            // Finishing a lake always closes the shore. Closing pushes its own undo snapshot.
            if (lake) CloseShore();
            else EndDrawing(SelectedBody.DisplayName + " drawn. Press Enter to apply it.");
        }

        private static void CloseShore()
        {
            PlanUndo.Push(null, null);
            DraftSession.Draft.Closed = true;
            DraftSession.MarkDirty();
            EndDrawing(ShoreClosedToast("Lake", DraftSession.Draft));
        }

        /// <summary>The finish note with the lake's level; a lake at sea level is told
        /// it merges with the sea.</summary>
        private static string ShoreClosedToast(string name, SplineDraft draft)
        {
            float level = draft.LakeLevel;
            // The wording depends on whether this liquid at this level would merge with the sea.
            return OceanMergePolicy.ShouldSnapToOcean(draft.Liquid, level, PlanModeSession.OceanLevel)
                ? $"{name} drawn: its level ({level:0.00} m) is at sea level, so it merges with the sea." +
                  " Press Enter to apply it."
                : $"{name} drawn at {level:0.00} m, the first shore point's height." +
                  " Drag any point up or down to move the whole lake." +
                  " Press Enter to apply it.";
        }

        private static void EndDrawing(string toast)
        {
            // This logs the point count at the end of every drawing, whether it finished or was
            // closed.
            Plugin.Log.LogInfo($"[RiversAndLakes] drawing finished: {DraftSession.Draft.Knots.Count} point(s)");
            s_tool = Tool.Select;
            ResetDrawState();
            DeselectKnot();
            PlanUi.Toast(toast);
        }

        private static void CancelDrawing()
        {
            PlanUndo.Push(null, null);
            DraftSession.Empty();
            ResetDrawState();
            PlanUi.Toast("Drawing cancelled. Ctrl+Z brings it back.");
        }

        /// <summary>
        /// While extending: the open river the next click appends a knot to. Extending
        /// holds only while that body stays selected and open.
        /// </summary>
        private static BodyEntry s_extending;

        public static bool IsExtending
            => s_extending != null && s_tool == Tool.Select
               && ReferenceEquals(s_extending, Workspace.Selected) && Extendable(s_extending.Draft);

        private static bool Extendable(SplineDraft draft)
            => !draft.Closed && draft.HasKnots;

        /// <summary>
        /// Enter extend mode: clicks continue the selected open river from its last knot,
        /// with the same level rules as drawing.
        /// </summary>
        private static void BeginExtending()
        {
            if (Workspace.Selected == null || !Extendable(Workspace.Selected.Draft)) return;
            s_extending = Workspace.Selected;
            ResetDrawState();
            TranslateGizmo.Hide();
            PlanUi.Toast("Click to place the next knot. Double-click, Enter or Esc to finish.");
        }

        private static void StopExtending()
        {
            if (s_extending == null) return;
            s_extending = null;
            ResetDrawState();
        }

        /// <summary>
        /// Extend mode's tick: keeps the last knot selected, previews the next segment and
        /// adds a knot per click. The Finish key or a double-click stops extending; Remove last
        /// deletes the last knot.
        /// </summary>
        private static void TickExtend(Camera camera, bool keys)
        {
            SplineDraft draft = Draft;
            int last = draft.Knots.Count - 1;
            // The focus is kept on the last knot every frame, because deleting or inserting moves
            // the end.
            if (SelectedKnotIndex != last) SelectBodyKnot(last);
            TranslateGizmo.Hide();
            PreviewRenderer.ShowCommittedHover(null);

            if (keys)
            {
                if (PlanKeys.FinishDrawing.Pressed())
                {
                    StopExtending();
                    return;
                }
                if (PlanKeys.RemoveLastKnot.Pressed())
                {
                    DeleteSelectedKnot();
                    // Remove last here deletes the focused knot, which is the last one, so the
                    // preview now runs from a different knot.
                    s_cliffsValid = false; // the preview line moved with the plan's end
                    return;
                }
            }

            if (!CursorGround(camera, out Vector3 ground)) return;
            float level = DefaultKnotLevel(ground, ground.y, draft);
            Vector3 point = new Vector3(ground.x, level, ground.z);
            PreviewDraw(draft, point, false, false);

            if (!Input.GetMouseButtonDown(0) || !ClickAllowed(camera, out Vector2 mouse)) return;
            bool second = Time.unscaledTime - s_lastClickTime <= DoubleClickSeconds
                && Vector2.Distance(mouse, s_lastClickScreen) <= DoubleClickPixels;
            s_lastClickTime = second ? -10f : Time.unscaledTime;
            s_lastClickScreen = mouse;
            if (second) { StopExtending(); return; }
            AddExtendedKnot(draft, point);
        }

        private static void AddExtendedKnot(SplineDraft draft, Vector3 point)
        {
            int last = draft.Knots.Count - 1;
            if (HorizontalDistance(draft.Knots[last], point) < MinKnotSpacing)
            {
                PlanUi.Toast($"No knot added: within {MinKnotSpacing:0.#} m across of the last one. " +
                    "Double-click or press Enter to finish.");
                return;
            }
            // The cache key is the segment start, which here is the last knot. Invalidating forces
            // the cliff test to use the exact click point.
            s_cliffsValid = false; // the run it caches starts at the previous knot
            bool cliff = CliffCached(draft, draft.Knots[last], point, out _, out _);
            PlanUndo.Push(null, null);
            // This goes through the same insert as a mid-river knot, so CaveDefaults runs and the
            // new knot becomes the focus. That makes it the last knot for the next tick.
            InsertSelectedAfter(last, point);
            if (cliff) PlanUi.Toast(FallBlocked);
            s_cliffsValid = false; // the preview line now starts at the knot just added
        }

        /// <summary>
        /// "Fit shore to ground": at the lake's current level, flood the basin from the
        /// lowest ground inside the outline and replace the shore with the fitted contour.
        /// Closed shores only: an open river's ends are mouths, not a rim.
        /// </summary>
        public static void FitShoreToGround()
        {
            var draft = SelectedBody.Draft;
            // Only true lakes with at least 3 shore points qualify. Ring rivers are closed but
            // excluded.
            if (draft == null || !draft.Closed || draft.IsRingRiver || draft.Knots.Count < 3 || s_dragging) return;
            float level = draft.LakeLevel;

            // The outline: the settled rim when there is one, the knots' own loop for a
            // lake that was never applied.
            var centres = new List<Float2>();
            if (draft.RimPolygon != null && draft.RimPolygon.Count >= 3)
                centres.AddRange(draft.RimPolygon);
            else foreach (Vector3 knot in draft.Knots) centres.Add(new Float2(knot.x, knot.z));

            // Sample a grid covering the outline plus a margin.
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            foreach (Float2 c in centres)
            {
                minX = Mathf.Min(minX, c.X); minY = Mathf.Min(minY, c.Y);
                maxX = Mathf.Max(maxX, c.X); maxY = Mathf.Max(maxY, c.Y);
            }
            // The grid is on 1 m cells, from the floor of the outline's minimum minus 16 to its
            // ceiling plus 16. For example, x from 100.4 to 140.2 gives x0 = 84 and width =
            // min(320, 141 + 16 - 84 + 1) = 74.
            int x0 = Mathf.FloorToInt(minX) - FitMargin;
            int z0 = Mathf.FloorToInt(minY) - FitMargin;
            // The cap means an outline wider than about 288 m is sampled only from its minimum
            // corner, and the far side falls outside the grid.
            int width = Mathf.Min(FitMaxCells, Mathf.CeilToInt(maxX) + FitMargin - x0 + 1);
            int depth = Mathf.Min(FitMaxCells, Mathf.CeilToInt(maxY) + FitMargin - z0 + 1);
            var grid = SampleGround(x0, z0, width, depth);

            // No ground inside the outline below the level: nothing to fit to.
            Float2 origin = default;
            // The negated comparison also treats NaN ground as "nothing below the level".
            if (!BasinFill.LowestInside(grid, centres, out origin) || !(grid.Sample(origin.X, origin.Y) < level))
            {
                PlanUi.Toast("No water inside this outline at this level. Raise the level first.");
                return;
            }

            // Flood the basin from its lowest point and resample the shore along it.
            var shore = BasinFill.FitShore(grid, origin, level, 32,
                (float)Mathf.Max(width, depth), 0.9f);
            if (shore.Count < 3) { PlanUi.Toast("Couldn't fit a shore at this level."); return; }

            // The old knot indices vanish when the knots are replaced, so any selection is dropped
            // first.
            DeselectKnot();
            SelectedBody.Change(null, d =>
            {
                // Fitted knots are plain and all set at the lake level. Per-knot data from the old
                // shore does not carry over.
                d.ClearKnots();
                foreach (Float2 p in shore) d.AppendPlainKnot(new Vector3(p.X, level, p.Y));
            });
            PlanUi.Toast($"The shore now follows the ground at {level:0.00} m.");
        }

        /// <summary>
        /// Natural ground heights on a 1 m grid whose origin is the world cell (x0, z0),
        /// read from the loaded heightmaps (distant LODs excluded); NaN where no heightmap
        /// covers a cell.
        /// </summary>
        private static HeightGrid SampleGround(int x0, int z0, int width, int depth)
        {
            var covering = new List<Heightmap>();
            List<Heightmap> all = Heightmap.s_heightmaps;
            // Heightmaps are prefiltered once with a probe at the grid centre and a range of the
            // larger side, so the per-cell search loops over only those.
            Vector3 probe = new Vector3(x0 + width * 0.5f, 0f, z0 + depth * 0.5f);
            float probeRange = Mathf.Max(width, depth);
            if (all != null)
                foreach (Heightmap h in all)
                    if (h != null && !h.IsDistantLod && h.m_heights != null && h.m_width > 0
                        && h.m_heights.Count >= (h.m_width + 1) * (h.m_width + 1)
                        && h.IsPointInside(probe, probeRange))
                        covering.Add(h);

            var samples = new float[width * depth];
            Heightmap covered = null;
            float[] covDeltas = null;
            for (int row = 0; row < depth; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    var p = new Vector3(x0 + col, 0f, z0 + row);
                    // Consecutive cells usually share a heightmap, so the last match is tried
                    // first. Its deltas are refetched only when the heightmap changes.
                    if (covered == null || !covered.IsPointInside(p))
                    {
                        covered = null;
                        foreach (Heightmap h in covering)
                            if (h.IsPointInside(p)) { covered = h; break; }
                        covDeltas = covered != null
                            ? RiversAndLakes.Terrain.ShoreTerrain.AppliedDeltas(covered)
                            : null;
                    }
                    // Cells no heightmap covers, or where no natural height is found, stay NaN.
                    samples[row * width + col] = covered != null
                        && RiversAndLakes.Terrain.ShoreTerrain.NaturalWorldHeight(
                            covered, p, covDeltas, out float y) ? y : float.NaN;
                }
            }
            // The grid's origin is the world cell (x0, z0) with a 1 m cell size, matching the
            // sampling loop.
            return new HeightGrid(samples, width, depth,
                new Float2(x0, z0), 1f);
        }

        // === Links: connecting plans ===

        // The plan that owns a link: the body being edited when it's a non-lake side of
        // it; else the non-lake side, and with two such sides the one whose end is nearer.
        private static Guid LinkOwner(PlanSchematic.Link link)
        {
            PlanDocument a = PlanNetwork.Registry.Find(link.A);
            PlanDocument b = PlanNetwork.Registry.Find(link.B);
            bool aIsWater = a != null && a.Kind != PlanKind.Lake;
            bool bIsWater = b != null && b.Kind != PlanKind.Lake;
            if (EditSession.Active)
            {
                Guid active = EditSession.TargetSnapshot.PlanId;
                // The body being edited takes ownership whenever it is a non-lake side of the
                // link.
                if ((active == link.A && aIsWater) || (active == link.B && bIsWater)) return active;
            }
            if (aIsWater && bIsWater)
                return EndDistance(a, link.Position) <= EndDistance(b, link.Position) ? link.A : link.B;
            // When both sides are lakes, or neither is found, the owner is Guid.Empty. GlyphText
            // then falls back to A and B as written.
            return aIsWater ? link.A : bIsWater ? link.B : Guid.Empty;
        }

        private static float EndDistance(PlanDocument river, Float3 point)
            => river.Kind != PlanKind.River || river.Knots.Count == 0 ? float.PositiveInfinity
                : Mathf.Min(DistanceXZ(river.Knots[0].Pos, point),
                    DistanceXZ(river.Knots[river.Knots.Count - 1].Pos, point));

        private static float DistanceXZ(Float3 a, Float3 b)
            => Mathf.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

        private static string GlyphText(PlanSchematic.Link link)
        {
            // An empty B means the link goes to the ocean.
            if (link.B == Guid.Empty) return PlanName(link.A) + " meets the ocean";
            Guid owner = LinkOwner(link);
            Guid mine = owner == link.A ? link.B : link.A;
            string me = PlanName(owner != Guid.Empty ? owner : link.A);
            string other = PlanName(owner != Guid.Empty ? mine : link.B);
            string words;
            switch (link.Kind)
            {
                case PlanSchematic.LinkKind.Inlet: words = me + " flows into " + other; break;
                case PlanSchematic.LinkKind.Outlet: words = me + " drains " + other; break;
                default: words = me + " joins " + other; break;
            }
            return "Link · " + words;
        }

        /// <summary>
        /// What a link at this end would be called, for the draw cursor and the link hints.
        /// For the sea, <paramref name="oceanSnap"/> tells whether the end snaps to the
        /// ocean (true), keeps its slope (false) or is unknown (null).
        /// </summary>
        private static string LinkLabel(LinkTargets.Target target, PlanModeSession.Connectable set, bool atStart, bool drawing,
            bool? oceanSnap = null)
        {
            // A negative chain index, such as the sea, has no owner name.
            string owner = target.Chain >= 0 ? PlanName(set.Owners[target.Chain]) : string.Empty;
            switch (target.Kind)
            {
                case LinkTargets.Kind.Through:
                    if (atStart) return "Starts in the sea";
                    return oceanSnap == null ? "Ends in the sea"
                        : oceanSnap.Value ? "Meets the ocean" : "Ends in the sea (keeps its slope)";
                case LinkTargets.Kind.River: return !atStart ? "Flows into " + owner
                    : drawing ? "Starts as the outlet of " + owner : "Drains " + owner;
                default: return atStart ? "Branches from " + owner : "Joins " + owner;
            }
        }

        /// <summary>
        /// While dragging a river knot: a pill naming the link it makes there, or, at an
        /// end not yet linked, a line and distance to the nearest water it could link to.
        /// </summary>
        private static void LinkFeedback(int knot)
        {
            var draft = Draft;
            if (draft.Closed || draft.Knots.Count < 2 || knot < 0 || knot >= draft.Knots.Count) return;
            bool end = knot == 0 || knot == draft.Knots.Count - 1;
            Vector3 from = draft.Knots[knot];
            var set = draft.Connectable;
            float radius = PlanModeSession.ConnectRadius;

            var current = LinkTargets.Find(new Float3(from.x, from.y, from.z),
                set.Chains, radius, PlanModeSession.OceanLevel, draft.Liquid, end);
            // An end knot accepts any target. A middle knot does not treat the sea ("Through") as
            // a link.
            if (current.Found && (end || current.Kind != LinkTargets.Kind.Through))
            {
                Guid owner = current.Chain >= 0 ? set.Owners[current.Chain] : Guid.Empty;
                PlanDocument doc = draft.PreviewDocument;
                // The ocean snap is asked only when the preview document matches the draft's knot
                // count. Otherwise the knot index could point at a different knot, and the result
                // stays unknown.
                bool? oceanSnap = current.Kind == LinkTargets.Kind.Through && doc != null && doc.Knots.Count == draft.Knots.Count
                    ? (bool?)LinkTargets.EndSnapsToOcean(doc, knot == 0, PlanModeSession.OceanLevel) : null;
                string words = end ? LinkLabel(current, set, knot == 0, drawing: false, oceanSnap) : "Touches " + PlanName(owner);
                ToolOverlay.Ring(V(current.Point), ToolOverlay.Gold);
                ToolOverlay.Pill(from, -40f, "Linked · " + words, ToolOverlay.Gold);
                return;
            }

            // Not linked at this point (yet): show how far the nearest water is.
            if (!end) return;
            var nearest = LinkTargets.Nearest(
                new Float2(from.x, from.z), set.Chains, NearWater, radius);
            if (!nearest.Found) return;
            string other = PlanName(set.Owners[nearest.Chain]);
            ToolOverlay.Dashed(from, V(nearest.Point), ToolOverlay.Link);
            // Within reach but still unlinked means the height is what's off, so the pill gives
            // the vertical gap.
            if (nearest.Distance <= nearest.Reach)
            {
                float dy = nearest.Point.Y - from.y;
                ToolOverlay.Pill(from, -40f,
                    $"{other} is {Mathf.Abs(dy):0.0} m {(dy > 0f ? "higher" : "lower")} · " +
                    $"links within {2.5f:0.#} m of its level",
                    ToolOverlay.Muted);
            }
            else
            {
                string mark = nearest.Kind == LinkTargets.Kind.River
                    ? $"inside it or within {radius:0.#} m of its shore"
                    : $"in its water or within {radius:0.#} m of its centre";
                ToolOverlay.Pill(from, -40f,
                    $"{(nearest.Distance - nearest.Reach):0.0} m short of {other} · an end links {mark}",
                    ToolOverlay.Muted);
            }
        }

        private static Vector3 V(Float3 p) => new Vector3(p.X, p.Y, p.Z);
    }
}
