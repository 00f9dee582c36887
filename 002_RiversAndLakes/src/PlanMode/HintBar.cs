/*
 * Shows a bottom-centre bar of key-and-action hints and a toast panel just above it. Tick packs
 * the inputs that decide which hints apply into one number. When that number or the key-binding
 * version changes, Collect gathers the hints in priority order and the bar's rows are rebuilt from
 * them. Hints for rebindable keys drop any key that is not bound. Toasts hide themselves once
 * their time is up.
 */
namespace RiversAndLakes.PlanMode;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The context bar at the bottom: a pill of "[key] action" hints that changes with what the pointer is doing,
/// plus a toast that shows a short line of text. Hints for rebindable keys only show the keys that are bound.
/// </summary>
internal static class HintBar
{
    private static RectTransform s_bar;
    private static RectTransform s_toast;
    private static Text s_toastText;
    /// <summary>
    /// The unscaled time at which the current toast disappears.
    /// </summary>
    private static float s_toastUntil;
    private const float ToastSeconds = 3.5f;

    /// <summary>The state the pill was last built for; a change rebuilds it — cheap, a handful of pill objects.</summary>
    private static long s_shownState = -1;
    /// <summary>
    /// Rebuilt by Collect on every state change; a null Caps array marks a keyless note.
    /// </summary>
    private static readonly List<(string[] Caps, string Action)> s_hints = new List<(string[], string)>();

    public static void Show()
    {
        s_bar = UiKit.Panel("RiversAndLakes_Hints", new Vector2(0.5f, 0f), new Vector2(0f, 10f), 400f, 40f);
        UiKit.HorizontalGroup(s_bar.gameObject, 16f, new RectOffset(16, 16, 8, 8));
        // Sizes the bar to its hint rows, so the width follows however many hints are shown.
        _ = s_bar.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        s_toast = UiKit.Panel("RiversAndLakes_Toast", new Vector2(0.5f, 0f), new Vector2(0f, 60f), 400f, 40f);
        UiKit.HorizontalGroup(s_toast.gameObject, 0f, new RectOffset(16, 16, 9, 9), TextAnchor.MiddleCenter);
        _ = s_toast.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        s_toastText = UiKit.Label(s_toast, string.Empty, 14, UiKit.Beige, alignment: TextAnchor.MiddleCenter);
        s_toastText.horizontalOverflow = HorizontalWrapMode.Overflow;
        s_toast.gameObject.SetActive(false);
        // Forces the first Tick to build the rows in the new bar.
        s_shownState = -1;
    }

    /// <summary>
    /// The cached state is not reset here; Show does that, so a later Show still builds its rows.
    /// </summary>
    public static void Hide()
    {
        UiKit.Destroy(ref s_bar);
        UiKit.Destroy(ref s_toast);
        s_toastText = null;
    }

    /// <summary><c>true</c> while the pointer is over the pill — the world-input gate reads it (the toast is decoration, not chrome).</summary>
    public static bool ContainsPointer(Vector2 screen) => UiKit.Contains(s_bar, screen);

    /// <summary>Shows a short line of text above the pill for a few seconds.</summary>
    public static void ShowToast(string text)
    {
        // Ignored before Show, after Hide and for empty text.
        if (s_toast is null || string.IsNullOrEmpty(text))
        {
            return;
        }

        s_toastText.text = text;
        s_toast.gameObject.SetActive(true);
        // A new toast while one is showing replaces its text and restarts the timer.
        s_toastUntil = Time.unscaledTime + ToastSeconds;
    }

    /// <summary>Per-frame: rebuild the pill when its state (or a chord's label) changed, age the toast out otherwise.</summary>
    public static void Tick()
    {
        if (s_bar is null)
        {
            return;
        }

        // Runs every frame, before the early return below, so a toast expires even when the hints
        // do not change.
        if (s_toast.gameObject.activeSelf && Time.unscaledTime > s_toastUntil)
        {
            s_toast.gameObject.SetActive(false);
        }

        var state = State();
        // Both the hint context and the binding labels must be unchanged to keep the current rows.
        if (state == s_shownState && s_shownKeys == PlanKeys.Version)
        {
            return;
        }

        s_shownState = state;
        s_shownKeys = PlanKeys.Version;

        s_hints.Clear();
        Collect();
        // Destroy only takes effect at the end of the frame, so each old row is also deactivated
        // to drop it from the layout and from view right away.
        foreach (Transform child in s_bar)
        {
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }

        foreach ((string[] caps, string action) in s_hints)
        {
            RectTransform row = UiKit.Child(s_bar, "Hint");
            UiKit.HorizontalGroup(row.gameObject, 3f, null, TextAnchor.MiddleLeft);
            if (caps is not null)
            {
                foreach (var cap in caps)
                {
                    UiKit.KeyCap(row, cap);
                }
            }

            // Keyless notes are muted and italic, so they read as advice rather than as a key to
            // press.
            Text label = UiKit.Label(row, action, 13, caps is null ? UiKit.Muted : UiKit.Beige, alignment: TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (caps is null)
            {
                label.fontStyle = FontStyle.Italic;
            }
        }
    }

    /// <summary>
    /// Fixed keys, written as given; each string becomes one key cap.
    /// </summary>
    private static void Add(string label, params string[] keys) => s_hints.Add((keys, label));

    /// <summary>A chain of keys, each fixed or rebound. Unbound ones are left out of the written cap, so a rebind can never make a hint advertise a key that does nothing.</summary>
    private static void Add(string label, params PlanKeys.Binding[] bindings)
    {
        // A single binding contributes all of its caps if it is bound; unbound, the hint is left
        // out entirely.
        if (bindings.Length == 1)
        {
            if (bindings[0].Bound)
            {
                Add(label, bindings[0].Caps);
            }

            return;
        }

        // Several bindings contribute one cap each from their text. Example: with LevelUp bound
        // and LevelDown unbound the hint shows one cap, and with neither bound it is dropped.
        var caps = new List<string>();
        foreach (PlanKeys.Binding b in bindings)
        {
            if (b.Bound)
            {
                caps.Add(b.Text);
            }
        }

        if (caps.Count > 0)
        {
            Add(label, caps.ToArray());
        }
    }

    /// <summary>A hint without keys, shown in italics.</summary>
    private static void Note(string label) => s_hints.Add((null, label));

    /// <summary>The camera look and orbit hints.</summary>
    private static void AddLook()
    {
        Add("Look", "RMB");
        Add("Orbit", "MMB");
    }

    /// <summary>
    /// Must cover every input Collect reads, or a change in one of them would leave stale hints on
    /// screen. Flags use bits 0–7, the tool starts at bit 8, the kind at bit 12 and multi-selection
    /// is bit 16.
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
            | (SelectedBody.SelectedKnotCount > 1 ? 1 << 16 : 0);
    }
    /// <summary>
    /// The PlanKeys.Version the rows were built for; -1 forces the first build.
    /// </summary>
    private static int s_shownKeys = -1;

    /// <summary>
    /// Checks the contexts in priority order and returns after the first that applies, so the
    /// naming prompt and the leave prompt hide every other hint.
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

        if (BuildMode.CurrentTool == BuildMode.Tool.River)
        {
            // Knot-drawing hints appear only while a draft exists; with the river tool picked but
            // nothing started, the bar offers starting one.
            if (BuildMode.IsDrawing && DraftSession.HasActiveDraft)
            {
                Add("Add knot", "Click");
                Add("Finish", "Double-click");
                Add("Finish", PlanKeys.FinishDrawing);
                Add("Remove last", PlanKeys.RemoveLastKnot);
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
        }

        if (BuildMode.CurrentTool == BuildMode.Tool.LakeShore)
        {
            // Adding a point is offered whether or not a shore is being drawn; closing and
            // removing need a draft.
            Add("Add shore point", "Click");
            if (BuildMode.IsDrawing && DraftSession.HasActiveDraft)
            {
                Add("Close shore", PlanKeys.FinishDrawing);
                Add("Remove last", PlanKeys.RemoveLastKnot);
                Add("Cancel", "Esc");
            }
            else
            {
                Add("Back", "Esc");
            }

            AddLook();
            return;
        }

        // Extending reuses the drawing hints, except that Esc is labelled as finishing the
        // extension.
        if (BuildMode.IsExtending)
        {
            Add("Add knot", "Click");
            Add("Finish", "Double-click");
            Add("Finish", PlanKeys.FinishDrawing);
            Add("Remove last", PlanKeys.RemoveLastKnot);
            Add("Finish", "Esc");
            AddLook();
            return;
        }

        // With no body selected the bar lists the general controls: selection, tools, overlay,
        // undo and the flight keys.
        if (!SelectedBody.Exists)
        {
            Add("Select water", "Click");
            Add("Tools", PlanKeys.Tools);
            Add("Overlay", PlanKeys.OverlayView);
            Add("Undo", PlanKeys.Undo);
            Add("Redo", PlanKeys.Redo);
            AddLook();
            Add("Fly", "W", "A", "S", "D");
            Add("Glide over ground", PlanKeys.GlideBack, PlanKeys.GlideForward);
            Add("Fly faster", "Shift");
            Add("Fly speed", "Shift", "Wheel");
            Add("Leave plan mode", "Esc");
            return;
        }

        var knot = SelectedBody.SelectedKnot >= 0;
        var multi = SelectedBody.SelectedKnotCount > 1;
        var shore = SelectedBody.Kind == RiversAndLakes.Core.PlanKind.Lake;
        var noun = shore ? "shore point" : "knot";
        var plural = shore ? "points" : "knots";
        // Example: one selected lake point gives "Move shore point · Drag gizmo"; no selected
        // river knot gives "Select a knot · Click".
        Add(knot ? (multi ? "Move " + plural : "Move " + noun) : "Select a " + noun, knot ? "Drag gizmo" : "Click");
        Add("Select more", "Shift", "Click");
        if (!knot)
        {
            Add("Box select", "Shift", "Drag");
            Add("All " + plural, PlanKeys.SelectAllKnots);
        }
        else
        {
            Add(multi ? "Delete " + plural : "Delete " + (shore ? "point" : "knot"), PlanKeys.DeleteKnot);
        }

        // Lakes always get the level hint; rivers get level and width only while a knot is
        // selected.
        if (shore)
        {
            Add("Lake level ±0.25 m", PlanKeys.LevelUp, PlanKeys.LevelDown);
        }
        else if (knot)
        {
            Add("Level", PlanKeys.LevelUp, PlanKeys.LevelDown);
            Add("Width", PlanKeys.WidthDown, PlanKeys.WidthUp);
        }

        Add("Apply", PlanKeys.Apply);
        Add("Deselect", "Esc");
        Add("Undo", PlanKeys.Undo);
    }
}
