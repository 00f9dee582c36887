/*
 * Shows the bottom bar of key hints for the current plan-mode state and a short-lived toast panel
 * above it. Tick hides the toast once its time has run out and, when the packed State value
 * differs from the last one, collects a fresh hint list and rebuilds the bar's rows from it.
 * Collect picks hints by priority: typing a name, then the leave prompt, then the current tool and
 * selection. ShowToast and Tick do nothing until Show has built the panels.
 */
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The bar at the bottom of plan mode: key hints for the current state, and a short
    /// toast above it.
    /// </summary>
    internal static class HintBar
    {
        /// <summary>
        /// Measured on unscaled time, so the toast expires at the same pace whatever the game's
        /// time scale.
        /// </summary>
        private const float ToastSeconds = 3.5f;

        private static RectTransform s_bar;
        private static RectTransform s_toast;
        private static Text s_toastText;
        private static float s_toastUntil;

        /// <summary>
        /// Last State painted; -1 forces a rebuild on the first Tick after Show.
        /// </summary>
        private static int s_shownState = -1;
        /// <summary>
        /// Reused buffer of hints; a null Keys array marks a plain note, drawn muted and italic.
        /// </summary>
        private static readonly List<(string[] Keys, string Label)> s_hints = new List<(string[] Keys, string Label)>();

        public static void Show()
        {
            // Both panels fit their width to content, so 400 is only a starting width.
            s_bar = UiKit.Panel("RiversAndLakes_Hints", new Vector2(0.5f, 0f), new Vector2(0f, 10f), 400f, 40f);
            UiKit.HorizontalGroup(s_bar.gameObject, 16f, new RectOffset(16, 16, 8, 8), TextAnchor.MiddleLeft);
            s_bar.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Sits 60 up, just above the 40-tall bar placed 10 up, and starts hidden until
            // ShowToast.
            s_toast = UiKit.Panel("RiversAndLakes_Toast", new Vector2(0.5f, 0f), new Vector2(0f, 60f), 400f, 40f);
            UiKit.HorizontalGroup(s_toast.gameObject, 0f, new RectOffset(16, 16, 9, 9), TextAnchor.MiddleCenter);
            s_toast.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            s_toastText = UiKit.Label(s_toast, "", 14, UiKit.Beige, false, TextAnchor.MiddleCenter, true);
            s_toastText.horizontalOverflow = HorizontalWrapMode.Overflow;
            s_toast.gameObject.SetActive(false);

            s_shownState = -1;
        }

        public static void Hide()
        {
            UiKit.Destroy(ref s_bar);
            UiKit.Destroy(ref s_toast);
            s_toastText = null;
        }

        /// <summary>
        /// Only the hint bar counts; the toast is not checked.
        /// </summary>
        public static bool ContainsPointer(Vector2 screen)
        {
            return UiKit.Contains(s_bar, screen);
        }

        public static void ShowToast(string text)
        {
            // Does nothing before Show or after Hide, and ignores empty text; a new toast replaces
            // the current one and restarts the timer.
            if (s_toast == null || string.IsNullOrEmpty(text))
                return;

            s_toastText.text = text;
            s_toast.gameObject.SetActive(true);
            s_toastUntil = Time.unscaledTime + ToastSeconds;
        }

        public static void Tick()
        {
            if (s_bar == null)
                return;

            if (s_toast.gameObject.activeSelf && Time.unscaledTime > s_toastUntil)
                s_toast.gameObject.SetActive(false);

            int state = State();
            if (state == s_shownState)
                return;

            s_shownState = state;
            s_hints.Clear();
            Collect();

            // Children are deactivated before Destroy because Destroy only takes effect at the end
            // of the frame; the layout group ignores inactive children, so the old rows do not
            // widen the bar meanwhile. For the same reason enumerating while destroying is fine.
            foreach (Transform child in s_bar)
            {
                child.gameObject.SetActive(false);
                Object.Destroy(child.gameObject);
            }

            foreach ((string[] Keys, string Label) hint in s_hints)
            {
                string[] keys = hint.Keys;
                string label = hint.Label;

                RectTransform row = UiKit.Child(s_bar, "Hint");
                UiKit.HorizontalGroup(row.gameObject, 3f, null, TextAnchor.MiddleLeft);

                // One key cap per key, then the label.
                if (keys != null)
                {
                    foreach (string key in keys)
                        UiKit.KeyCap(row, key, 12);
                }

                Text text = UiKit.Label(row, label, 13, keys == null ? UiKit.Muted : UiKit.Beige, false, TextAnchor.MiddleLeft, true);
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                if (keys == null)
                    text.fontStyle = FontStyle.Italic;
            }
        }

        /// <summary>
        /// The label comes first so keys can be params: Add("Redo", "Ctrl", "Y") gives two key caps
        /// and then the label.
        /// </summary>
        private static void Add(string label, params string[] keys)
        {
            s_hints.Add((keys, label));
        }

        private static void Note(string label)
        {
            s_hints.Add((null, label));
        }

        /// <summary>
        /// Camera hints shared by the drawing tools, extending and the idle state.
        /// </summary>
        private static void AddLook()
        {
            Add("Look", "RMB");
            Add("Orbit", "MMB");
        }

        /// <summary>
        /// Packs every input that Collect reads, so a new condition in Collect needs its own bit
        /// here or the bar will not rebuild when it changes. Bits 0 to 7 hold flags with bit 3
        /// unused. The tool starts at bit 8 and the kind at bit 12, which stay apart only while
        /// both enum values are below 16. Bit 16 marks several knots selected.
        /// </summary>
        private static int State()
        {
            return (PlanUi.Typing ? 1 : 0)
                | (LeavePrompt.Visible ? 2 : 0)
                | (DraftSession.HasActiveDraft ? 4 : 0)
                | (BuildMode.IsDrawing ? 16 : 0)
                | (SelectedBody.Exists ? 32 : 0)
                | (SelectedBody.SelectedKnot >= 0 ? 64 : 0)
                | (BuildMode.IsExtending ? 128 : 0)
                | ((int)BuildMode.CurrentTool << 8)
                | ((int)SelectedBody.Kind << 12)
                | (SelectedBody.SelectedKnotCount > 1 ? 65536 : 0);
        }

        /// <summary>
        /// Fills s_hints in display order. Typing and the leave prompt each replace all other
        /// hints; otherwise the tool decides, and the default tool splits into extending, nothing
        /// selected and a selected body.
        /// </summary>
        private static void Collect()
        {
            if (PlanUi.Typing)
            {
                Add("Keep the name", "Enter");
                Add("Cancel", "Esc");
                return;
            }

            if (LeavePrompt.Visible)
            {
                Add("Keep editing", "Esc");
                return;
            }

            switch (BuildMode.CurrentTool)
            {
                case BuildMode.Tool.River:
                    // River hints switch to drawing keys only once a draft exists; before that
                    // they explain how to start.
                    if (BuildMode.IsDrawing && DraftSession.HasActiveDraft)
                    {
                        Add("Add knot", "Click");
                        Add("Finish", "Double-click");
                        Add("Finish", "Enter");
                        Add("Remove last", "Backspace");
                        Add("Cancel", "Esc");
                    }
                    else
                    {
                        Add("Start a river", "Click");
                        Note("Start in a lake to drain it · end in water to join it");
                        Add("Back", "Esc");
                    }
                    AddLook();
                    return;

                case BuildMode.Tool.LakeShore:
                    // Listed before the draft check because clicking adds shore points both to
                    // start a lake and to continue it.
                    Add("Add shore point", "Click");
                    if (BuildMode.IsDrawing && DraftSession.HasActiveDraft)
                    {
                        Add("Close shore", "Enter");
                        Add("Remove last", "Backspace");
                        Add("Cancel", "Esc");
                    }
                    else
                    {
                        Add("Back", "Esc");
                    }
                    AddLook();
                    return;

                default:
                    // Extending gets the same keys as river drawing, except that Esc finishes
                    // instead of cancelling.
                    if (BuildMode.IsExtending)
                    {
                        Add("Add knot", "Click");
                        Add("Finish", "Double-click");
                        Add("Finish", "Enter");
                        Add("Remove last", "Backspace");
                        Add("Finish", "Esc");
                        AddLook();
                        return;
                    }

                    if (!SelectedBody.Exists)
                    {
                        Add("Select water", "Click");
                        Add("Tools", "1", "5");
                        Add("Overlay", "Tab");
                        Add("Undo", "Ctrl", "Z");
                        Add("Redo", "Ctrl", "Y");
                        AddLook();
                        Add("Fly", "W", "A", "S", "D");
                        Add("Glide over ground", "Q", "E");
                        Add("Fly faster", "Shift");
                        Add("Fly speed", "Shift", "Wheel");
                        Add("Leave plan mode", "Esc");
                        return;
                    }

                    // Wording follows the body's kind: a lake with several shore points selected
                    // shows Move points and Delete points, a river with one knot selected shows
                    // Move knot and Delete knot.
                    bool knotSelected = SelectedBody.SelectedKnot >= 0;
                    bool several = SelectedBody.SelectedKnotCount > 1;
                    bool lake = SelectedBody.Kind == PlanKind.Lake;
                    string one = lake ? "shore point" : "knot";
                    string many = lake ? "points" : "knots";

                    Add(knotSelected ? (several ? "Move " + many : "Move " + one) : "Select a " + one,
                        knotSelected ? "Drag gizmo" : "Click");
                    Add("Select more", "Shift", "Click");

                    // Without a knot selected, the selection-building keys are offered; with one,
                    // Delete is offered instead.
                    if (!knotSelected)
                    {
                        Add("Box select", "Shift", "Drag");
                        Add("All " + many, "Ctrl", "A");
                    }
                    else
                    {
                        Add(several ? "Delete " + many : "Delete " + (lake ? "point" : "knot"), "Del");
                    }

                    // Lakes always get the level keys; rivers get Level and Width only while a
                    // knot is selected.
                    if (lake)
                    {
                        Add("Lake level ±0.25 m", "PgUp", "PgDn");
                    }
                    else if (knotSelected)
                    {
                        Add("Level", "PgUp", "PgDn");
                        Add("Width", "-", "=");
                    }

                    Add("Apply", "Enter");
                    Add("Deselect", "Esc");
                    Add("Undo", "Ctrl", "Z");
                    return;
            }
        }
    }
}
