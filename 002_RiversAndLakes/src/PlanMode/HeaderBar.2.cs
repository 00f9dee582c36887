/*
 * Builds and refreshes the plan-mode header: a top bar with breadcrumbs for the current drawing or
 * selection, a button counting changed bodies other than the selected one that opens a clickable
 * list of them, a not-applied pill, and Revert and Apply buttons. A separate top-right panel holds
 * the overlay mode buttons. Tick does nothing until Show has built the panels, and Hide tears them
 * down again. Tick packs what it reads into keys and only rewrites texts and button states when a
 * key differs from the one last shown.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The bar at the top of plan mode: breadcrumbs, the changed-bodies list, the
    /// "not applied" pill, Revert and Apply, plus the overlay mode switch.
    /// </summary>
    internal static class HeaderBar
    {
        /// <summary>
        /// Window after an arming click in which a second Revert click goes through; the toast
        /// prints it with the {1:0} format, which renders 4.
        /// </summary>
        private const float RevertConfirmSeconds = 4f;

        private static RectTransform s_bar;
        private static RectTransform s_overlay;
        private static RectTransform s_list;
        private static Text s_crumbs;
        private static Button s_parked;
        private static RectTransform s_pill;
        private static Text s_pillText;
        private static Button s_revert;
        private static Button s_apply;

        /// <summary>
        /// Last breadcrumb text plus the key and name it was built from; Tick rebuilds the text
        /// only when CrumbKey yields a different key or a different name reference.
        /// </summary>
        private static string s_shownCrumbs;
        private static int s_shownCrumbKey;
        private static string s_shownCrumbName;
        /// <summary>
        /// Workspace.Version when the changed list was opened; TickList closes the list once the
        /// workspace moves past it, so its rows never go stale.
        /// </summary>
        private static int s_listVersion;
        /// <summary>
        /// Overlay mode last painted onto the mode buttons; s_modeShown false forces a repaint on
        /// the first Tick after Show.
        /// </summary>
        private static PlanOverlay.OverlayMode s_shownMode;
        private static bool s_modeShown;

        /// <summary>
        /// Indexed like ModeOrder, so Tick can color s_modes[i] by comparing ModeOrder[i] with the
        /// current mode.
        /// </summary>
        private static readonly Button[] s_modes = new Button[3];

        private static readonly PlanOverlay.OverlayMode[] ModeOrder =
        {
            PlanOverlay.OverlayMode.Final,
            PlanOverlay.OverlayMode.Both,
            PlanOverlay.OverlayMode.Schematic
        };

        /// <summary>
        /// Starts at -1 so the first Tick after Show repaints the pill and buttons.
        /// </summary>
        private static long s_shownState = -1L;
        /// <summary>
        /// Time the Revert button was armed; -100 lies far outside the confirm window, so the next
        /// click that needs confirming arms rather than reverts.
        /// </summary>
        private static float s_revertArmedAt = -100f;

        /// <summary>
        /// Builds both panels from scratch; the parked button starts hidden until Tick finds parked
        /// bodies.
        /// </summary>
        public static void Show()
        {
            s_bar = UiKit.Panel("RiversAndLakes_Header", new Vector2(0.5f, 1f), new Vector2(0f, -10f), 900f, 48f);
            UiKit.HorizontalGroup(s_bar.gameObject, 10f, new RectOffset(18, 10, 8, 8), TextAnchor.MiddleLeft);

            s_crumbs = UiKit.Label(s_bar, "", 16, UiKit.Beige, true, TextAnchor.MiddleLeft, true);
            s_crumbs.verticalOverflow = VerticalWrapMode.Truncate;
            UiKit.Layout(s_crumbs, 30f, -1f, 1f);

            s_parked = UiKit.Button(s_bar, "+0 changed", 112f, 30f, ToggleList, 13);
            s_parked.gameObject.SetActive(false);

            s_pill = UiKit.Child(s_bar, "Pill");
            s_pill.gameObject.AddComponent<Image>().color = UiKit.Gold;
            UiKit.HorizontalGroup(s_pill.gameObject, 0f, new RectOffset(10, 10, 2, 2), TextAnchor.MiddleCenter);
            s_pillText = UiKit.Label(s_pill, "Not applied", 12, new Color32(42, 27, 12, 255), true, TextAnchor.MiddleCenter, false);
            s_pillText.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiKit.Layout(s_pill, 22f, -1f, -1f);

            s_revert = UiKit.Button(s_bar, "Revert", 104f, 32f, OnRevert, 14);
            s_apply = UiKit.Button(s_bar, "Apply  (Enter)", 176f, 32f, () => BuildMode.ApplyFromUi(null), 14);

            s_overlay = UiKit.Panel("RiversAndLakes_Overlay", new Vector2(1f, 1f), new Vector2(-16f, -10f), 420f, 48f);
            UiKit.HorizontalGroup(s_overlay.gameObject, 6f, new RectOffset(12, 10, 8, 8), TextAnchor.MiddleLeft);
            UiKit.Label(s_overlay, "Overlay", 13, UiKit.Muted, false, TextAnchor.MiddleLeft, true).horizontalOverflow = HorizontalWrapMode.Overflow;

            for (int i = 0; i < ModeOrder.Length; i++)
            {
                // Copied per iteration so each button's lambda sets its own mode.
                PlanOverlay.OverlayMode mode = ModeOrder[i];
                s_modes[i] = UiKit.Button(s_overlay, mode.ToString(), 88f, 30f, () => PlanOverlay.SetMode(mode), 13);
            }

            UiKit.KeyCap(s_overlay, "Tab", 12);

            // Clearing the caches makes the next Tick paint the crumbs, buttons and mode colors,
            // and leaves Revert unarmed.
            s_shownCrumbs = null;
            s_shownCrumbName = null;
            s_shownState = -1L;
            s_modeShown = false;
            s_revertArmedAt = -100f;
        }

        /// <summary>
        /// Cached shown values are left in place because Show resets them before they are read
        /// again.
        /// </summary>
        public static void Hide()
        {
            UiKit.Destroy(ref s_bar);
            UiKit.Destroy(ref s_overlay);
            UiKit.Destroy(ref s_list);
            s_crumbs = null;
            s_parked = null;
            s_pill = null;
            s_pillText = null;
            s_revert = null;
            s_apply = null;
            Array.Clear(s_modes, 0, s_modes.Length);
        }

        public static bool ContainsPointer(Vector2 screen)
        {
            // Includes the changed list, so a click on one of its rows does not count as a click
            // outside that TickList would answer by closing it.
            return UiKit.Contains(s_bar, screen) || UiKit.Contains(s_overlay, screen) || UiKit.Contains(s_list, screen);
        }

        public static void Tick()
        {
            if (s_bar == null)
                return;

            string name;
            int key = CrumbKey(out name);
            // A null s_shownCrumbs forces the first paint after Show. Names are compared by
            // reference, so assigning a new name string repaints even when the key is unchanged.
            if (s_shownCrumbs == null || key != s_shownCrumbKey || !ReferenceEquals(name, s_shownCrumbName))
            {
                s_shownCrumbKey = key;
                s_shownCrumbName = name;
                s_shownCrumbs = Crumbs();
                s_crumbs.text = s_shownCrumbs;
            }

            bool applying = SelectedBody.ApplyInFlight;
            int changed = Workspace.ChangedCount;
            bool selectedDirty = SelectedBody.Exists && SelectedBody.HasUnappliedChanges;
            // Bodies changed besides the selection: with 3 changed and the selection dirty, parked
            // is 2 and the button reads +2 changed.
            int parked = changed - (selectedDirty ? 1 : 0);
            // Apply stays disabled while a draft is being drawn that cannot be finished yet.
            bool drawingBlocked = BuildMode.IsDrawing && DraftSession.HasActiveDraft && !BuildMode.CanFinishDrawing;
            bool isNew = SelectedBody.IsNew;
            bool singleNew = changed == 1 && Workspace.NewCount == 1;
            // Confirming depends on time, so it is part of the state: when the window runs out the
            // state changes and the label falls back from Confirm without any click.
            bool confirming = RevertConfirms(changed, selectedDirty)
                && Time.unscaledTime - s_revertArmedAt <= RevertConfirmSeconds;

            // Flags use bits 0 to 5, changed starts at bit 8 and parked at bit 24. Example:
            // selection dirty, 3 changed, 2 parked gives 1 | 768 | 33554432 = 33555201.
            long state = (selectedDirty ? 1L : 0L)
                | (isNew ? 2L : 0L)
                | (applying ? 4L : 0L)
                | (drawingBlocked ? 8L : 0L)
                | (confirming ? 16L : 0L)
                | (singleNew ? 32L : 0L)
                | ((long)changed << 8)
                | ((long)parked << 24);

            if (state != s_shownState)
            {
                s_shownState = state;

                // The pill shows while the selection has unapplied changes or an apply is running;
                // Applying wins over the New wording.
                s_pill.gameObject.SetActive(selectedDirty | applying);
                s_pillText.text = applying ? "Applying…" : isNew ? "New · not applied" : "Not applied";

                s_parked.gameObject.SetActive(parked > 0);
                UiKit.ButtonText(s_parked).text = string.Format("+{0} changed", parked);
                s_parked.interactable = !applying;

                s_revert.interactable = !applying && changed > 0;
                // Label priority: Confirm while armed, then Revert all for several bodies, Discard
                // when the only change is a new body, otherwise Revert.
                UiKit.ButtonText(s_revert).text = confirming ? "Confirm" : changed > 1 ? "Revert all" : singleNew ? "Discard" : "Revert";

                s_apply.interactable = !applying && changed > 0 && !drawingBlocked;
                UiKit.ButtonText(s_apply).text = changed > 1 ? string.Format("Apply {0} changes", changed) : "Apply  (Enter)";
            }

            // Runs every frame, not only on state change, because it has to catch clicks outside
            // the list.
            TickList(applying);

            PlanOverlay.OverlayMode mode = PlanOverlay.Mode;
            // Recolors the buttons only when the mode changes; the active one is orange, the rest
            // muted.
            if (!s_modeShown || mode != s_shownMode)
            {
                s_modeShown = true;
                s_shownMode = mode;
                for (int i = 0; i < ModeOrder.Length; i++)
                    UiKit.ButtonText(s_modes[i]).color = ModeOrder[i] == mode ? UiKit.Orange : UiKit.Muted;
            }
        }

        /// <summary>
        /// True when a revert would touch more than the dirty selection: several changed bodies, or
        /// one body that is not the dirty selection. Zero changes never need confirming, nor does
        /// reverting the selection alone (1 changed, selection dirty).
        /// </summary>
        private static bool RevertConfirms(int total, bool selectedDirty)
        {
            return total > 1 || (total == 1 && !selectedDirty);
        }

        /// <summary>
        /// A first click on a revert that needs confirming arms the timer, toasts what will be lost
        /// and returns; a click within RevertConfirmSeconds falls through to the revert.
        /// </summary>
        private static void OnRevert()
        {
            int changed = Workspace.ChangedCount;
            bool selectedDirty = SelectedBody.Exists && SelectedBody.HasUnappliedChanges;

            // Reverting more than the selection, or a body that is not selected, needs a second click.
            if (RevertConfirms(changed, selectedDirty) && Time.unscaledTime - s_revertArmedAt > RevertConfirmSeconds)
            {
                s_revertArmedAt = Time.unscaledTime;
                PlanUi.Toast(changed > 1
                    ? string.Format("Revert all {0} changed bodies? Click Confirm within {1:0} s.", changed, RevertConfirmSeconds)
                    : string.Format("{0}? It is not selected, so this cannot be undone. Click Confirm within {1:0} s.", ParkedVerb(), RevertConfirmSeconds));
                return;
            }

            // Disarms, so a later revert needs its own confirmation.
            s_revertArmedAt = -100f;

            // The only change is the selection itself, so only it is reverted; every other case
            // reverts all changed bodies.
            if (changed == 1 && selectedDirty)
            {
                SelectedBody.Revert();
                return;
            }

            Workspace.RevertAll();
        }

        /// <summary>
        /// Names the first parked body for the single-body toast: Discard for a new body, Revert
        /// otherwise. With no parked body it returns just Revert.
        /// </summary>
        private static string ParkedVerb()
        {
            List<BodyEntry> parked = new List<BodyEntry>();
            Workspace.Parked(parked);
            BodyEntry first = parked.Count > 0 ? parked[0] : null;
            if (first != null)
                return (first.IsNew ? "Discard " : "Revert ") + first.Name;

            return "Revert";
        }

        /// <summary>
        /// A second press closes the list. It does not open while nothing is parked or an apply is
        /// in flight.
        /// </summary>
        private static void ToggleList()
        {
            if (s_list != null)
            {
                UiKit.Destroy(ref s_list);
                return;
            }

            List<BodyEntry> parked = new List<BodyEntry>();
            Workspace.Parked(parked);
            if (parked.Count == 0 || SelectedBody.ApplyInFlight)
                return;

            // Placed just below the header, which sits 10 down and is 48 tall; the size fitter
            // grows it to one row per parked body.
            s_list = UiKit.Panel("RiversAndLakes_Changed", new Vector2(0.5f, 1f), new Vector2(0f, -62f), 360f, 60f);
            UiKit.VerticalGroup(s_list.gameObject, 4f, new RectOffset(10, 10, 10, 10));
            s_list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            foreach (BodyEntry entry in parked)
            {
                BodyEntry body = entry;
                // A refusal reason, when present, replaces the not-applied wording.
                string status = body.Refusal != null ? "Refused: " + body.Refusal : body.IsNew ? "New · not applied" : "Not applied";
                UiKit.ListRow(s_list, body.Name, status, null,
                    body.Draft.PlanKind == PlanKind.Lake ? UiKit.Lake : UiKit.River,
                    () =>
                    {
                        UiKit.Destroy(ref s_list);
                        BuildMode.SelectEntry(body);
                    });
            }

            // Stamped after the rows are built so TickList can tell when they no longer match the
            // workspace.
            s_listVersion = Workspace.Version;
        }

        /// <summary>
        /// Closes the open list when an apply is running, when the left button goes down outside
        /// the header, overlay and list, or when the workspace version differs from the one
        /// ToggleList stamped.
        /// </summary>
        private static void TickList(bool busy)
        {
            if (s_list == null)
                return;

            bool clickedOutside = Input.GetMouseButtonDown(0) && !ContainsPointer(Input.mousePosition);
            if (busy || clickedOutside || s_listVersion != Workspace.Version)
                UiKit.Destroy(ref s_list);
        }

        /// <summary>
        /// Packs what the breadcrumb text depends on, except the body name, which comes back
        /// through name. Drawing sets bit 0, bit 1 for the lake tool and the knot count from bit 8.
        /// A selection sets bit 2, the kind from bit 4, the selected knot plus one from bit 8 (none
        /// selected gives 0) and the selected count from bit 20. Nothing selected gives 0. Example:
        /// a river being drawn with 3 knots gives 1 | 768 = 769.
        /// </summary>
        private static int CrumbKey(out string name)
        {
            name = null;

            if (BuildMode.IsDrawing)
                return 1 | (BuildMode.CurrentTool == BuildMode.Tool.LakeShore ? 2 : 0) | (DraftSession.Draft.Knots.Count << 8);

            if (!SelectedBody.Exists)
                return 0;

            name = SelectedBody.Draft.Name;
            return 4
                | ((int)SelectedBody.Kind << 4)
                | ((SelectedBody.SelectedKnot + 1) << 8)
                | (SelectedBody.SelectedKnotCount << 20);
        }

        /// <summary>
        /// Reads the same inputs CrumbKey packs. While drawing, a river with 3 knots reads River ▸
        /// Drawing · 3 knots, and a count of 1 drops the s.
        /// </summary>
        private static string Crumbs()
        {
            if (BuildMode.IsDrawing)
            {
                int count = DraftSession.Draft.Knots.Count;
                bool lake = BuildMode.CurrentTool == BuildMode.Tool.LakeShore;
                return (lake ? "Lake  ▸  Drawing · " : "River  ▸  Drawing · ") + count.ToString()
                    + (lake ? " point" : " knot") + (count == 1 ? "" : "s");
            }

            if (!SelectedBody.Exists)
                return "Nothing selected";

            PlanKind kind = SelectedBody.Kind;
            string text = SelectedBody.KindLabel(kind);
            string bodyName = SelectedBody.Draft.Name;
            if (!string.IsNullOrEmpty(bodyName))
                text = text + " · " + bodyName;

            int knot = SelectedBody.SelectedKnot;
            int knotCount = SelectedBody.SelectedKnotCount;

            // Several selected knots show their count; one shows its 1-based index, so knot 0
            // reads Knot 1.
            if (knotCount > 1)
                return text + "  ▸  " + knotCount.ToString() + (kind == PlanKind.Lake ? " shore points" : " knots");

            if (knot >= 0)
                return text + (kind == PlanKind.Lake ? "  ▸  Shore point " : "  ▸  Knot ") + (knot + 1).ToString();

            return text;
        }
    }
}
