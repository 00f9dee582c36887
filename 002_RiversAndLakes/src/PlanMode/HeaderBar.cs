/*
 * Draws the plan-mode header and a top-right overlay panel, then keeps them current each frame.
 * Show builds the widgets and clears every cached value, so the first Tick writes everything. Tick
 * packs the inputs of each area into a number, or keeps a string, and rewrites that area only when
 * the value differs from the one last shown. Revert takes two clicks when more than the selected
 * body would be lost. The first click arms a four-second window and shows a toast. The
 * changed-bodies list opens from the "+N changed" button and closes itself when the pointer clicks
 * elsewhere, an apply starts or the workspace changes.
 */
namespace RiversAndLakes.PlanMode;

using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The plan-mode header across the top of the screen: where you are, whether the change is applied, the other changed
/// bodies, how to revert, how to apply, and the overlay mode one short click away.
/// </summary>
internal static class HeaderBar
{
    /// <summary>
    /// Null whenever that panel is not built; s_list is non-null only while the changed-bodies list
    /// is open, and ToggleList and TickList read it as the open flag.
    /// </summary>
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
    /// The packed button state last written; -1 is never a real packed state, because every field
    /// in it is non-negative, so it forces a rewrite.
    /// </summary>
    private static long s_shownState = -1;
    private static string s_shownCrumbs;

    // Keyed on the inputs, so the crumb text is only rebuilt when they change.
    private static int s_shownCrumbKey;
    private static string s_shownCrumbName;
    /// <summary>
    /// The PlanKeys.Version the key labels were last written for; -1 forces the first write.
    /// </summary>
    private static int s_shownKeys = -1;

    private static RectTransform s_overlayKey;
    private static Text s_overlayKeyText;
    /// <summary>
    /// When Revert was first clicked. Starting far in the past keeps the four-second window closed
    /// until a click arms it.
    /// </summary>
    private static float s_revertArmedAt = -100f;

    /// <summary>
    /// Indexed the same way as ModeOrder, so s_modes[i] is the button for ModeOrder[i].
    /// </summary>
    private static readonly Button[] s_modes = new Button[3];
    private static readonly PlanOverlay.OverlayMode[] ModeOrder =
    {
        PlanOverlay.OverlayMode.Final,
        PlanOverlay.OverlayMode.Both,
        PlanOverlay.OverlayMode.Schematic,
    };
    /// <summary>
    /// The Workspace.Version at the moment the list was built; TickList closes the list when it
    /// moves on.
    /// </summary>
    private static int s_listVersion;
    private static PlanOverlay.OverlayMode s_shownMode;
    private static bool s_modeShown;

    private const float RevertConfirmSeconds = 4f;

    /// <summary>
    /// Reads the current binding each time, so the Apply text follows a rebind once Tick rewrites
    /// the buttons.
    /// </summary>
    private static string ApplyLabel => PlanKeys.Apply.Bound ? "Apply  (" + PlanKeys.Apply.Text + ")" : "Apply";

    /// <summary>
    /// Creates the widgets that Tick and Hide work on. Calling it again without Hide would replace
    /// the references and leave the old panels in place.
    /// </summary>
    public static void Show()
    {
        s_bar = UiKit.Panel("RiversAndLakes_Header", new Vector2(0.5f, 1f), new Vector2(0f, -10f), 900f, 48f);
        UiKit.HorizontalGroup(s_bar.gameObject, 10f, new RectOffset(18, 10, 8, 8));

        s_crumbs = UiKit.Label(s_bar, string.Empty, 16, UiKit.Beige, bold: true);
        s_crumbs.verticalOverflow = VerticalWrapMode.Truncate;
        UiKit.Layout(s_crumbs, height: 30f, flexibleWidth: 1f);

        // Hidden until Tick finds a change on a body other than the selected one.
        s_parked = UiKit.Button(s_bar, "+0 changed", 112f, 30f, ToggleList, 13);
        s_parked.gameObject.SetActive(false);

        s_pill = UiKit.Child(s_bar, "Pill");
        _ = s_pill.gameObject.AddComponent<Image>().color = UiKit.Gold;
        UiKit.HorizontalGroup(s_pill.gameObject, 0f, new RectOffset(10, 10, 2, 2), TextAnchor.MiddleCenter);
        s_pillText = UiKit.Label(s_pill, "Not applied", 12, new Color32(42, 27, 12, 255), true, TextAnchor.MiddleCenter, false);
        s_pillText.horizontalOverflow = HorizontalWrapMode.Overflow;
        UiKit.Layout(s_pill, 22f, -1f, -1f);

        s_revert = UiKit.Button(s_bar, "Revert", 104f, 32f, OnRevert);
        s_apply = UiKit.Button(s_bar, ApplyLabel, 176f, 32f, () => BuildMode.ApplyFromUi());

        // The overlay controls, top-right: a label, the mode buttons, then the key that toggles the overlay view.
        s_overlay = UiKit.Panel("RiversAndLakes_Overlay", new Vector2(1f, 1f), new Vector2(-16f, -10f), 420f, 48f);
        UiKit.HorizontalGroup(s_overlay.gameObject, 6f, new RectOffset(12, 10, 8, 8));

        Text olabel = UiKit.Label(s_overlay, "Overlay", 13, UiKit.Muted);
        olabel.horizontalOverflow = HorizontalWrapMode.Overflow;
        for (var i = 0; i < ModeOrder.Length; i++)
        {
            PlanOverlay.OverlayMode mode = ModeOrder[i];
            // The mode is copied to a local inside the loop so that each button's lambda gets its
            // own value; capturing i would give every button the value i has after the loop.
            s_modes[i] = UiKit.Button(s_overlay, mode.ToString(), 88f, 30f, () => PlanOverlay.SetMode(mode), 13);
        }

        s_overlayKey = UiKit.KeyCap(s_overlay, string.Empty);
        s_overlayKeyText = s_overlayKey.GetComponentInChildren<Text>();

        s_shownKeys = -1; // force the labels' first write
        // The new widgets start empty, so the cached values must not match anything Tick could
        // compute; otherwise a state equal to one shown before Hide would never be written.
        s_shownCrumbs = null;
        s_shownCrumbName = null;
        s_shownState = -1;
        s_modeShown = false;
        s_revertArmedAt = -100f;
    }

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
        s_overlayKey = null;
        s_overlayKeyText = null;
        // Clears the mode slots so nothing keeps the destroyed buttons; Tick has already stopped,
        // because s_bar is null.
        Array.Clear(s_modes, 0, s_modes.Length);
    }

    /// <summary><c>true</c> while the pointer is over the panel or the changed list — the world-input gate reads it so a header click is not also a landscape click.</summary>
    public static bool ContainsPointer(Vector2 screen) => UiKit.Contains(s_bar, screen) || UiKit.Contains(s_overlay, screen) || UiKit.Contains(s_list, screen);

    /// <summary>Per-frame refresh: labels and button states are rewritten only when their inputs change.</summary>
    public static void Tick()
    {
        // Before Show or after Hide the header has no widgets, so there is nothing to refresh.
        if (s_bar is null)
        {
            return;
        }

        // The crumb's inputs become one number plus the body name; Crumbs() builds a string, so it
        // runs only when one of them changes.
        int k = CrumbKey(out string name);
        if (s_shownCrumbs is null || k != s_shownCrumbKey || name != s_shownCrumbName)
        {
            s_shownCrumbKey = k;
            s_shownCrumbName = name;
            s_shownCrumbs = Crumbs();
            s_crumbs.text = s_shownCrumbs;
        }

        if (s_shownKeys != PlanKeys.Version)
        {
            s_shownKeys = PlanKeys.Version;
            // The Apply label includes the bound key's text, which the packed state does not hold,
            // so a rebind must force the buttons to be rewritten.
            s_shownState = -1;
            s_overlayKeyText.text = PlanKeys.OverlayView.Text;
            s_overlayKey.gameObject.SetActive(PlanKeys.OverlayView.Bound);
        }

        bool busy = SelectedBody.ApplyInFlight;
        int total = Workspace.ChangedCount;
        bool dirty = SelectedBody.Exists && SelectedBody.HasUnappliedChanges;
        // Changes waiting on bodies other than the selected one. Example: three changed bodies
        // with the selected one dirty gives 3 − 1 = 2, shown as "+2 changed".
        int parkedHere = total - (dirty ? 1 : 0);
        // A draft that is being drawn but cannot be finished yet would be thrown away, so Apply is
        // disabled while it lasts.
        bool abandon = BuildMode.IsDrawing && DraftSession.HasActiveDraft && !BuildMode.CanFinishDrawing;
        bool unsaved = SelectedBody.IsNew;
        bool discardable = total == 1 && Workspace.NewCount == 1;
        // Depends on the time, so four seconds after arming this flag drops, the state differs and
        // the button returns from "Confirm" to its usual label without a click.
        bool confirming = RevertConfirms(total, dirty) && Time.unscaledTime - s_revertArmedAt <= RevertConfirmSeconds;
        // Flags take bits 0–5, the total starts at bit 8 and the parked count at bit 24, so any
        // change to these inputs gives a different number and triggers the rewrite below.
        long state = (dirty ? 1 : 0) | (unsaved ? 2 : 0) | (busy ? 4 : 0) | (abandon ? 8 : 0) | (confirming ? 16 : 0) | (discardable ? 32 : 0) | ((long)total << 8) | ((long)parkedHere << 24);
        if (state != s_shownState)
        {
            s_shownState = state;
            s_pill.gameObject.SetActive(dirty || busy);
            s_pillText.text = busy ? "Applying…" : unsaved ? "New · not applied" : "Not applied";
            s_parked.gameObject.SetActive(parkedHere > 0);
            s_parked.ButtonText().text = $"+{parkedHere} changed";
            s_parked.interactable = !busy;
            s_revert.interactable = !busy && total > 0;
            // Tested in order. Example: with two changed bodies the label is "Revert all"; with
            // one change that is a new body it is "Discard"; while armed it is "Confirm" whatever
            // the count.
            s_revert.ButtonText().text = confirming ? "Confirm" : total > 1 ? "Revert all" : discardable ? "Discard" : "Revert";
            s_apply.interactable = !busy && total > 0 && !abandon;
            s_apply.ButtonText().text = total > 1 ? $"Apply {total} changes" : ApplyLabel;
        }

        TickList(busy);

        // Highlight the active overlay mode's button whenever the mode changes.
        PlanOverlay.OverlayMode mode = PlanOverlay.Mode;
        // s_modeShown is false after Show, so the highlight is written once even when the mode
        // matches the one cached before.
        if (!s_modeShown || mode != s_shownMode)
        {
            s_modeShown = true;
            s_shownMode = mode;
            for (var i = 0; i < ModeOrder.Length; i++)
            {
                s_modes[i].ButtonText().color = ModeOrder[i] == mode ? UiKit.Orange : UiKit.Muted;
            }
        }
    }

    /// <summary>A single-clean-body revert needs no confirmation; everything that discards edits arms one.</summary>
    private static bool RevertConfirms(int total, bool selectedDirty) => total > 1 || (total == 1 && !selectedDirty);

    /// <summary>
    /// First click arms the confirmation when it is needed; a click inside the window performs the
    /// revert. A revert that needs no confirmation runs on the first click.
    /// </summary>
    private static void OnRevert()
    {
        int total = Workspace.ChangedCount;
        bool selectedDirty = SelectedBody.Exists && SelectedBody.HasUnappliedChanges;
        // Outside the window, including the very first click, this arms it and returns without
        // reverting.
        if (RevertConfirms(total, selectedDirty) && Time.unscaledTime - s_revertArmedAt > RevertConfirmSeconds)
        {
            s_revertArmedAt = Time.unscaledTime;
            PlanUi.Toast(total > 1
                ? $"Revert all {total} changed bodies? Click Confirm within {RevertConfirmSeconds:0} s."
                : $"{ParkedVerb()}? It is not selected, so this cannot be undone. Click Confirm within {RevertConfirmSeconds:0} s.");
            return;
        }

        // Disarmed before acting, so the next Revert click starts the confirmation over.
        s_revertArmedAt = -100f;
        // The single change is the selected body's own, so only that body is reverted; every other
        // case reverts the whole workspace.
        if (total == 1 && selectedDirty)
        {
            SelectedBody.Revert();
        }
        else
        {
            Workspace.RevertAll();
        }
    }

    /// <summary>
    /// Names the one parked body for the toast, e.g. "Discard " plus its name for a new body; with
    /// no parked body it is just "Revert".
    /// </summary>
    private static string ParkedVerb()
    {
        var parked = new System.Collections.Generic.List<BodyEntry>();
        Workspace.Parked(parked);
        BodyEntry only = parked.Count > 0 ? parked[0] : null;
        return only is null ? "Revert" : (only.IsNew ? "Discard " : "Revert ") + only.Name;
    }

    /// <summary>
    /// The "+N changed" button: closes an open list, or else builds one row per parked body.
    /// </summary>
    private static void ToggleList()
    {
        if (s_list is not null)
        {
            UiKit.Destroy(ref s_list);
            return;
        }

        var parked = new System.Collections.Generic.List<BodyEntry>();
        Workspace.Parked(parked);
        // Nothing to show, or an apply is running; TickList would close a list opened now at once
        // anyway.
        if (parked.Count == 0 || SelectedBody.ApplyInFlight)
        {
            return;
        }

        // Placed just under the header; the size fitter below grows its height to fit the rows.
        s_list = UiKit.Panel("RiversAndLakes_Changed", new Vector2(0.5f, 1f), new Vector2(0f, -62f), 360f, 60f);
        UiKit.VerticalGroup(s_list.gameObject, 4f, new RectOffset(10, 10, 10, 10));
        _ = s_list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        foreach (BodyEntry body in parked)
        {
            string sub = body.Refusal is not null ? "Refused: " + body.Refusal : body.IsNew ? "New · not applied" : "Not applied";
            // The list is destroyed before the entry is selected, so the click never leaves it
            // open over a changed selection.
            UiKit.ListRow(s_list, body.Name, sub, null, body.Draft.PlanKind == RiversAndLakes.Core.PlanKind.Lake ? UiKit.Lake : UiKit.River, () =>
            {
                UiKit.Destroy(ref s_list);
                BuildMode.SelectEntry(body);
            });
        }

        s_listVersion = Workspace.Version;
    }

    private static void TickList(bool busy)
    {
        if (s_list is null)
        {
            return;
        }

        // A row click selects the body; the version check closes the panel when that changes the changed set.
        bool outside = Input.GetMouseButtonDown(0) && !ContainsPointer(Input.mousePosition);
        // A click on the header itself does not count as outside, so the "+N changed" button can
        // close the list through ToggleList.
        if (busy || outside || s_listVersion != Workspace.Version)
        {
            UiKit.Destroy(ref s_list);
        }
    }

    /// <summary>
    /// 0 with a null name when nothing is selected or drawn. Drawing sets bit 0, bit 1 for the lake
    /// tool and the knot count from bit 8.
    /// </summary>
    private static int CrumbKey(out string name)
    {
        name = null;
        if (BuildMode.IsDrawing)
        {
            return 1 | (BuildMode.CurrentTool == BuildMode.Tool.LakeShore ? 2 : 0) | (DraftSession.Draft.Knots.Count << 8);
        }

        if (!SelectedBody.Exists)
        {
            return 0;
        }

        name = SelectedBody.Draft.Name;
        // The selected knot is stored plus one so that "none" (−1) packs as 0; kind sits at bit 4
        // and the selection count at bit 20.
        return 4 | ((int)SelectedBody.Kind << 4) | ((SelectedBody.SelectedKnot + 1) << 8) | (SelectedBody.SelectedKnotCount << 20);
    }

    /// <summary>
    /// Example: drawing a river with three knots gives "River  ▸  Drawing · 3 knots"; a selected
    /// lake named Mere with point index 2 gives its kind label, " · Mere", then "  ▸  Shore point
    /// 3".
    /// </summary>
    private static string Crumbs()
    {
        if (BuildMode.IsDrawing)
        {
            var n = DraftSession.Draft.Knots.Count;
            var noun = n == 1 ? (BuildMode.CurrentTool == BuildMode.Tool.LakeShore ? " point" : " knot") : (BuildMode.CurrentTool == BuildMode.Tool.LakeShore ? " points" : " knots");
            return (BuildMode.CurrentTool == BuildMode.Tool.LakeShore ? "Lake  ▸  Drawing · " : "River  ▸  Drawing · ") + n + noun;
        }

        if (!SelectedBody.Exists)
        {
            return "Nothing selected";
        }

        RiversAndLakes.Core.PlanKind kind = SelectedBody.Kind;
        var crumb = SelectedBody.KindLabel(kind);
        var name = SelectedBody.Draft.Name;
        if (!string.IsNullOrEmpty(name))
        {
            crumb += " · " + name;
        }

        var selected = SelectedBody.SelectedKnot;
        var selectedCount = SelectedBody.SelectedKnotCount;
        if (selectedCount > 1)
        {
            return crumb + "  ▸  " + selectedCount + (kind == RiversAndLakes.Core.PlanKind.Lake ? " shore points" : " knots");
        }

        // The shown index is one-based; with no selected knot only the kind and name are shown.
        return selected >= 0 ? crumb + (kind == RiversAndLakes.Core.PlanKind.Lake ? "  ▸  Shore point " : "  ▸  Knot ") + (selected + 1) : crumb;
    }
}
