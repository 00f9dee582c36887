/*
 * Builds and maintains a two-pane Unity UI inspector for the water planning mode, plus one
 * floating tooltip. Show must run first; it creates the panes and resets the record of what was
 * last built. Tick then takes a snapshot of the selection, draft and mode state as a ViewKey. It
 * rebuilds every control only when that snapshot differs from the last one built. All builder
 * helpers append to whichever pane s_content points at, and Rebuild points it at the body pane,
 * then the knot pane, then back. Hide destroys the panes and the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static Jotunn.GUI.ColorPicker;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using UnityEngine.UI;
using PlanSurfaces = RiversAndLakes.Gameplay.PlanSurfaces;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The world inspector panel. It shows one of three things: the draft being drawn, the selected
    /// body's controls, or an overview of the area. It has two panes. The first is this one. The
    /// second is the knot inspector beside it, which appears while a live body has a knot selected.
    /// Controls rebuild when the observed model changes, never per frame, and never while the user
    /// is in the middle of an interaction with the panel.
    /// </summary>
    internal static class Inspector
    {
        /// <summary>
        /// Width of both panes. The knot pane's offset in Show and its height fit in FitKnotPane
        /// both rely on it.
        /// </summary>
        private const float PanelWidth = 336f;
        /// <summary>
        /// Row width that Buttons divides among a row's buttons, after 6-unit gaps. The name field
        /// and look dropdown also use it.
        /// </summary>
        private const float ContentWidth = 292f;
        private const float HeaderHeight = 68f;
        private const float HintHeight = 62f;
        private const float Margin = 16f;
        private const float KnotGap = 8f;             // between the two panes
        private const float PaneChrome = 24f;            // scroll rect insets + content margins

        /// <summary>
        /// The main pane. It is null whenever the inspector is hidden, and most entry points test
        /// it before doing anything.
        /// </summary>
        private static Pane s_body;
        /// <summary>
        /// The second pane, shown only when Rebuild's BuildKnot call reports a valid selected knot.
        /// </summary>
        private static Pane s_knot;
        private static RectTransform s_content;          // the pane new controls are being built into
        private static Dropdown s_dropdown;
        /// <summary>
        /// The key the current controls were built from. Tick compares each new snapshot against
        /// it.
        /// </summary>
        private static ViewKey s_shown;
        /// <summary>
        /// False until the first build after Show, which forces that build even if the key happens
        /// to equal a default ViewKey.
        /// </summary>
        private static bool s_hasShown;
        /// <summary>
        /// Body token of the last build, or long.MinValue when no body was selected. Rebuild keeps
        /// the scroll position only while this matches.
        /// </summary>
        private static long s_shownBody = long.MinValue;
        /// <summary>
        /// Selected knot of the last build. Rebuild keeps the knot pane's scroll position only
        /// while both this and the body match.
        /// </summary>
        private static int s_shownKnot = -1;

        /// <summary>
        /// Fixed tooltip width. The ContentSizeFitter added in Show lets the height follow the
        /// text.
        /// </summary>
        private const float TipWidth = 260f;
        private const float TipGap = 8f;
        private static RectTransform s_tip;
        private static Text s_tipText;
        /// <summary>
        /// Tooltip targets registered by Tip during the current build. Rebuild empties the list so
        /// entries never point at destroyed controls.
        /// </summary>
        private static readonly List<TipEntry> s_tips = new List<TipEntry>();
        /// <summary>
        /// Index into s_tips of the tooltip being shown, or -1 for none. TickTip only repositions
        /// when this changes.
        /// </summary>
        private static int s_shownTip = -1;
        /// <summary>
        /// Reused four-corner buffer for GetWorldCorners, filled twice per tooltip placement.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// Index of "Lava" in PresetNames, the ninth and last entry. Lower dropdown indices are
        /// cast straight to WaterLookPreset, so the list order must match that enum.
        /// </summary>
        private const int LavaEntry = 8;
        /// <summary>
        /// Upper bound of the width sliders, which show diameter in metres. The clarity slider
        /// reuses it as its maximum depth.
        /// </summary>
        private const float MaxWidth = 40f;

        /// <summary>
        /// True while the look dropdown's list is open. Tick and TickTip both hold off while it is,
        /// so the open list is not destroyed under the user.
        /// </summary>
        public static bool DropdownExpanded => UiKit.IsExpanded(s_dropdown);

        private static readonly List<string> PresetNames = new List<string>
            { "Auto (biome look)", "Clear stream", "Glacial", "Forest pond", "Bog", "Mountain tarn", "Mistlands", "Custom", "Lava" };

        /// <summary>
        /// Must run before Tick or ContainsPointer return anything useful. It replaces any pane
        /// references without destroying the old ones.
        /// </summary>
        public static void Show()
        {
            // The body pane is anchored to the right edge and stretched vertically. Its negative
            // height delta makes it 130 units shorter than its parent.
            s_body = CreatePane("RiversAndLakes_Inspector", new Vector2(1f, 0.5f));
            RectTransform bodyRoot = s_body.Root;
            bodyRoot.anchorMin = new Vector2(1f, 0f);
            bodyRoot.anchorMax = new Vector2(1f, 1f);
            bodyRoot.sizeDelta = new Vector2(PanelWidth, -(Margin + 114f));
            bodyRoot.anchoredPosition = new Vector2(-Margin, -3f);

            // The knot pane is anchored top-right and pushed left past the body pane: x = -(16 +
            // 336 + 8) = -360, so the two panes sit side by side with an 8-unit gap.
            s_knot = CreatePane("RiversAndLakes_KnotInspector", new Vector2(1f, 1f));
            s_knot.Root.anchoredPosition = new Vector2(-(Margin + PanelWidth + KnotGap), -(Margin + 52f));
            // Starts hidden. Rebuild turns it on only when a live body has a selected knot in
            // range.
            s_knot.Root.gameObject.SetActive(false);

            // Clearing these makes the next Tick rebuild unconditionally and start both panes
            // scrolled to the top.
            s_hasShown = false;
            s_shownBody = long.MinValue;
            s_shownKnot = -1;

            // One shared hover tooltip for every control that has a hint: created here, parented
            // under the canvas so it can float outside the scroll views it annotates.
            s_tip = UiKit.Panel("RiversAndLakes_InspectorTip", new Vector2(1f, 0.5f), Vector2.zero, TipWidth, 40f);
            UiKit.VerticalGroup(s_tip.gameObject, 0f, new RectOffset(12, 12, 8, 8));
            // The tooltip's height follows the wrapped label, so long hints grow downward instead
            // of clipping.
            s_tip.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            s_tipText = UiKit.Label(s_tip, "", 12, UiKit.Beige, false, TextAnchor.UpperLeft, true);
            s_tip.gameObject.SetActive(false);
            s_tips.Clear();
            s_shownTip = -1;
        }

        // A scrollable pane: backdrop panel + ScrollView (content sized to fit) + theme scrollbar.
        private static Pane CreatePane(string name, Vector2 anchor)
        {
            // The 400 starting height is temporary. Show re-stretches the body pane, and
            // FitKnotPane resizes the knot pane to its content.
            Pane pane = new Pane { Root = UiKit.Panel(name, anchor, Vector2.zero, PanelWidth, 400f) };
            RectTransform area = UiKit.Child(pane.Root, "Scroll");
            UiKit.Stretch(area, 12f, 12f, 10f, 12f);
            // A fully transparent Image still receives raycasts, so scroll-wheel and drag input
            // over gaps between controls reaches the ScrollRect.
            area.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            ScrollRect scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 30f;

            RectTransform viewport = UiKit.Child(area, "Viewport");
            // The 14-unit right inset leaves room for the 10-wide scrollbar anchored to the area's
            // right edge.
            UiKit.Stretch(viewport, 0f, 0f, 14f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();  // clips without needing an Image
            scroll.viewport = viewport;

            RectTransform content = UiKit.Child(viewport, "Content");
            // Top-anchored with a top pivot, so anchoredPosition.y is the scroll offset in units.
            // Rebuild reads it before clearing and writes it back afterwards.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            // The size fitter makes the content height equal the stacked children. FitKnotPane
            // reads that height to size the knot pane.
            UiKit.VerticalGroup(content.gameObject, 6f, new RectOffset(2, 2, 2, 8));
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;
            pane.Content = content;
            // Tick toggles this group's interactable flag to lock every control in the pane at
            // once while an apply is in flight.
            pane.Group = content.gameObject.AddComponent<CanvasGroup>();

            GameObject sb = DefaultControls.CreateScrollbar(UiKit.Gui.ValheimControlResources);
            sb.transform.SetParent(area, false);
            RectTransform sbt = (RectTransform)sb.transform;
            sbt.anchorMin = new Vector2(1f, 0f);
            sbt.anchorMax = new Vector2(1f, 1f);
            sbt.pivot = new Vector2(1f, 0.5f);
            sbt.sizeDelta = new Vector2(10f, 0f);
            sbt.anchoredPosition = Vector2.zero;
            Scrollbar bar = sb.GetComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            UiKit.Gui.ApplyScrollbarStyle(bar);
            scroll.verticalScrollbar = bar;
            // The scrollbar only appears when the content is taller than the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return pane;
        }

        /// <summary>
        /// Safe to call when nothing is shown. Show resets the rest of the shown-state fields on
        /// the next open.
        /// </summary>
        public static void Hide()
        {
            // Both panes are destroyed together because Show always creates them as a pair.
            if (s_body != null) { UiKit.Destroy(ref s_body.Root); UiKit.Destroy(ref s_knot.Root); }
            s_body = null;
            s_knot = null;
            s_content = null;
            s_dropdown = null;
            s_hasShown = false;
            UiKit.Destroy(ref s_tip);
            s_tipText = null;
            s_tips.Clear();
        }

        /// <summary>
        /// False while the inspector is hidden. Otherwise true if the screen point falls inside
        /// either pane, including the knot pane even while it is inactive.
        /// </summary>
        public static bool ContainsPointer(Vector2 screen) =>
            s_body != null && (UiKit.Contains(s_body.Root, screen) || UiKit.Contains(s_knot.Root, screen));

        /// <summary>
        /// Returns immediately while hidden. Otherwise it updates lock state and the terrain
        /// readout, rebuilds if needed, then fits the knot pane and updates the tooltip, in that
        /// order.
        /// </summary>
        public static void Tick()
        {
            if (s_body == null) return;
            // The panes are locked while an apply is in flight. Both groups are written only on a
            // change, not every tick.
            bool free = !SelectedBody.ApplyInFlight;
            if (s_body.Group.interactable != free) { s_body.Group.interactable = free; s_knot.Group.interactable = free; }
            // Runs before the rebuild check because the terrain readout changes without changing
            // the key.
            TickTerrainStatus();
            ViewKey key = CurrentKey();
            // A key that changes during a deferral is not recorded in s_shown, so a later Tick
            // retries until the user is idle and the latest state gets built.
            if (!s_hasShown || !key.Equals(s_shown))
            {
                // Defer while the user is mid-flight on a panel interaction (pointer held on the
                // inspector or a field being typed into), a dropdown list is open, or the camera
                // is being looked around: rebuilding would destroy the control under them.
                if (!PlanUi.PointerCaptured && !PlanUi.Typing && !DropdownExpanded && !BuildMode.CameraLookSuppressed)
                {
                    s_shown = key;
                    s_hasShown = true;
                    Rebuild(key);
                }
            }
            // Runs every tick, after any rebuild, so the knot pane also follows content height
            // changes that settle later.
            FitKnotPane();
            TickTip();
        }

        /// <summary>
        /// Reads every outside value the controls depend on into one comparable value.
        /// DraftRevision is -1 when there is no draft, and Unapplied is only set for an existing
        /// body.
        /// </summary>
        private static ViewKey CurrentKey()
        {
            SplineDraft draft = SelectedBody.Draft;
            return new ViewKey
            {
                Exists = SelectedBody.Exists, Body = SelectedBody.Token, PlanId = SelectedBody.PlanId,
                DraftRevision = draft != null ? draft.Revision : -1, Knot = SelectedBody.SelectedKnot, KnotSelection = BuildMode.KnotSelectionVersion,
                DeleteArmed = SelectedBody.DeleteArmed, ClearArmed = SelectedBody.ClearArmed, Busy = SelectedBody.ApplyInFlight,
                Refusal = SelectedBody.LastRefusal, Surfaces = PlanSurfaces.Instance.Version,
                Drawing = BuildMode.IsDrawing, Tool = BuildMode.CurrentTool,
                Unapplied = SelectedBody.Exists && SelectedBody.HasUnappliedChanges,
                WorkspaceVersion = Workspace.Version,
            };
        }

        /// <summary>
        /// Tears down both panes and rebuilds them for the given key. It saves and restores scroll
        /// offsets and resets the per-build state (tooltips, dropdown, terrain label) that the
        /// builders fill again.
        /// </summary>
        private static void Rebuild(ViewKey key)
        {
            // long.MinValue stands for "no body", matching the sentinel Show and Hide leave in
            // s_shownBody.
            long bodyKey = key.Exists ? key.Body : long.MinValue;
            // Keeps the scroll position only when the same body is rebuilt. Selecting a different
            // body, or moving from a body to the area view, starts at the top (offset 0).
            float bodyScroll = bodyKey == s_shownBody ? s_body.Content.anchoredPosition.y : 0f;
            // The knot pane keeps its offset only if both body and knot are unchanged. Picking
            // another knot starts its pane at the top.
            float knotScroll = bodyKey == s_shownBody && key.Knot == s_shownKnot ? s_knot.Content.anchoredPosition.y : 0f;
            s_shownBody = bodyKey;
            s_shownKnot = key.Knot;
            // Shoreline recreates this label when the status is non-empty. Nulling it first stops
            // TickTerrainStatus writing into a destroyed Text.
            s_terrainStatus = null;
            s_tips.Clear();
            s_shownTip = -1;
            // Hides any visible tooltip because its target is about to be destroyed.
            s_tip.gameObject.SetActive(false);
            Clear(s_body.Content);
            Clear(s_knot.Content);
            // LookDropdown sets this again if the body view is built. Otherwise DropdownExpanded
            // keeps reporting false.
            s_dropdown = null;
            s_content = s_body.Content;
            // Drawing takes priority over a selection, and the area overview is the fallback when
            // nothing exists.
            if (key.Drawing) BuildDrawing();
            else if (!key.Exists) BuildArea();
            else BuildBody();
            s_content = s_knot.Content;
            // Short-circuits so BuildKnot only runs for a live, non-drawing body. s_content is
            // switched to the knot pane first, so its controls and tooltips land there.
            bool showKnot = key.Exists && !key.Drawing && BuildKnot();
            // Points back at the body pane so any helper called outside a build still targets the
            // main pane.
            s_content = s_body.Content;
            s_knot.Root.gameObject.SetActive(showKnot);

            // Forces layout now so the content has its new height before the old offset is
            // restored. Otherwise the ScrollRect could clamp against the stale size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(s_body.Content);
            s_body.Content.anchoredPosition = new Vector2(0f, bodyScroll);
            if (showKnot)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(s_knot.Content);
                s_knot.Content.anchoredPosition = new Vector2(0f, knotScroll);
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame. Deactivating each child first takes it out
        /// of the vertical layout at once, so the forced layout later in Rebuild measures only the
        /// new controls.
        /// </summary>
        private static void Clear(RectTransform content)
        {
            foreach (Transform child in content)
            {
                Component c = child;
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        // The knot pane hugs its content without outgrowing the screen.
        private static void FitKnotPane()
        {
            RectTransform root = s_knot.Root;
            // Nothing to fit while the knot pane is hidden.
            if (!root.gameObject.activeSelf) return;
            // Same 130-unit vertical margin the body pane gets from its sizeDelta in Show.
            float parentHeight = ((RectTransform)root.parent).rect.height - (Margin + 114f);
            // Content height plus scroll insets, capped at the screen. For example, 300 of content
            // gives 324, unless the available height is smaller.
            float wanted = Mathf.Min(s_knot.Content.rect.height + PaneChrome, parentHeight);
            // The half-unit tolerance keeps float jitter in the measured height from resizing the
            // pane every tick.
            if (Mathf.Abs(root.sizeDelta.y - wanted) > 0.5f)
                root.sizeDelta = new Vector2(PanelWidth, wanted);
        }

        // Registers a hover tooltip for one control and hands the control back so a single call can
        // both label and build a control. Rebuild() forgets them all and rebuilds the set, so a
        // tooltip can never outlive its control.
        private static T Tip<T>(T target, string text) where T : Component
        {
            if (target != null && !string.IsNullOrEmpty(text))
                s_tips.Add(new TipEntry
                {
                    Target = (RectTransform)target.transform,
                    Viewport = (RectTransform)s_content.parent,
                    Pane = ReferenceEquals(s_content, s_knot.Content) ? s_knot.Root : s_body.Root,
                    Text = text,
                });
            return target;
        }

        // Shows the tooltip of whichever control the pointer rests over, to the left of its pane.
        private static void TickTip()
        {
            int hovered = -1;
            if (!PlanUi.PointerCaptured && !DropdownExpanded && s_body.Root.GetComponent<CanvasGroup>().interactable)
            {
                Vector2 cursor = Input.mousePosition;
                for (int i = 0; i < s_tips.Count; i++)
                {
                    TipEntry e = s_tips[i];
                    if (UiKit.Contains(e.Target, cursor) && UiKit.Contains(e.Viewport, cursor)) { hovered = i; break; }
                }
            }
            // Repositions only when the hovered control changes, so the tooltip stays put while
            // the cursor moves within one control.
            if (hovered == s_shownTip) return;
            s_shownTip = hovered;
            s_tip.gameObject.SetActive(hovered >= 0);
            if (hovered < 0) return;
            TipEntry e2 = s_tips[hovered];
            s_tipText.text = e2.Text;
            e2.Pane.GetWorldCorners(s_corners);
            // Corner 0 is bottom-left, so this is the pane's left edge in world units. The tooltip
            // is placed TipGap units to the left of it, scaled by the tooltip's lossy scale.
            float right = s_corners[0].x;
            e2.Target.GetWorldCorners(s_corners);
            // Vertically the tooltip is centred on the control: the average of its bottom-left and
            // top-left corner heights.
            s_tip.position = new Vector3(right - TipGap * s_tip.lossyScale.x, (s_corners[0].y + s_corners[1].y) * 0.5f, 0f);
            // Moved to the end of its siblings so it draws over the panes.
            s_tip.SetAsLastSibling();
        }

        // ---------------------------------------------------------------------------- sections

        private static void BuildArea()
        {
            Title("This area");
            Note("Click water to edit it, or pick a tool on the left.");
            // Sorts a copy, leaving the registry's list untouched. Display names are compared
            // case-insensitively, and PlanId breaks ties so equal names keep a stable order across
            // rebuilds.
            List<PlanDocument> documents = new List<PlanDocument>(PlanNetwork.Registry.Documents);
            documents.Sort((a, b) =>
            {
                int byName = string.Compare(SelectedBody.NameOr(a.Name, a.Kind), SelectedBody.NameOr(b.Name, b.Kind), StringComparison.OrdinalIgnoreCase);
                return byName == 0 ? a.PlanId.CompareTo(b.PlanId) : byName;
            });
            List<BodyEntry> unsaved = new List<BodyEntry>();
            Workspace.Entries(unsaved);
            // Keeps only workspace entries that are new. Entries for stored bodies already appear
            // through the registry documents.
            unsaved.RemoveAll(entry => !entry.IsNew);

            // The count covers both sources, so a single unsaved river on an empty map shows "1".
            Section("Water", documents.Count + unsaved.Count);
            if (documents.Count == 0 && unsaved.Count == 0)
                Note("No water yet. Pick River (2) or Lake shore (3) to start.");
            foreach (BodyEntry localBody in unsaved)
            {
                BodyEntry row = localBody;
                UiKit.ListRow(s_content, row.Name, "New · not applied", "●", KindColor(row.Draft.PlanKind),
                    () => BuildMode.SelectEntry(row));
            }
            // A document whose PlanId has no published surface entry is listed again under
            // Problems.
            HashSet<Guid> built = new HashSet<Guid>();
            foreach (PlanSurfaces.Entry entry in PlanSurfaces.Instance.Entries) built.Add(entry.PlanId);
            List<PlanDocument> needsAttention = new List<PlanDocument>();
            foreach (PlanDocument doc in documents)
            {
                Guid id = doc.PlanId;
                // A lake shows its primary level, for example "Lake · 12.50 m". Other kinds show
                // their label and waterfall count, for example "River · 2 waterfalls".
                string stats = doc.Kind == PlanKind.Lake
                    ? $"Lake · {doc.PrimaryLevel:0.00} m"
                    : $"{SelectedBody.KindLabel(doc.Kind)} · {Plural(doc.Falls.Count, "waterfall")}";
                // Stored documents with workspace changes get the ● marker, like the unsaved rows
                // above.
                bool changed = Workspace.IsChanged(id);
                UiKit.ListRow(s_content, SelectedBody.NameOr(doc.Name, doc.Kind), stats, changed ? "●" : null, KindColor(doc.Kind),
                    () => BuildMode.SelectPlan(id, -1));
                if (!built.Contains(id)) needsAttention.Add(doc);
            }

            Section("Problems", needsAttention.Count);
            if (needsAttention.Count == 0)
                Note("None. Everything here builds.");
            foreach (PlanDocument doc in needsAttention)
            {
                Guid id = doc.PlanId;
                UiKit.ListRow(s_content, "Couldn't build " + SelectedBody.NameOr(doc.Name, doc.Kind),
                    "The host stored it, but its water failed to build here. Reshape it.", null, UiKit.Error,
                    () => BuildMode.SelectPlan(id, -1));
            }

            Section("Overlay legend");
            Legend(UiKit.River, "River: banks and flow chevrons, a level per reach");
            Legend(new Color32(154, 164, 174, 255), "Grey chevrons: still water, no flow reaches it");
            Legend(UiKit.Error, "Red chevrons: the water's current runs against them (a flow bug: dump it)");
            Legend(UiKit.Lake, "Lake: dashed shore and ▼ water level");
            Legend(UiKit.Fall, "Waterfall: where the river drops 0.75 m or more at 40° or steeper");
            Legend(UiKit.Link, "Link: river into a lake, out of a lake, joining a river, or meeting the ocean");
            Legend(UiKit.Gold, "Gold: the selected water");
            Legend(UiKit.Error, "Red marker: the drawn water can't be applied (the panel says why)");
        }

        /// <summary>
        /// Shown while a new lake or river is being drawn. A lake gets instructions only. A river
        /// also gets the draft's problem banners and a running list of waterfall drops.
        /// </summary>
        private static void BuildDrawing()
        {
            bool lake = BuildMode.CurrentTool == BuildMode.Tool.LakeShore;
            Title(lake ? "New lake" : "New river");
            Meta("Drawing");
            if (lake)
            {
                Note("Click to add shore points. Click the first point or press Enter to close the shore. The water level becomes the lowest shore point. Afterwards, \"Fit shore to the ground\" makes the shore follow the terrain.");
                return;
            }
            Note("Click to add knots downstream. A waterfall needs your own knots at a cliff's edge and foot (the hover marks them). Double-click or press Enter to finish; Apply finishes and applies.");
            SplineDraft draft = DraftSession.Draft;
            Problems(draft);
            if (draft.Falls.Count > 0)
            {
                StringBuilder falls = new StringBuilder();
                // Joins the drops with commas, giving for example "2 waterfalls so far: ↓ 3.2 m, ↓
                // 1.0 m".
                foreach (int knot in draft.Falls)
                    falls.Append(falls.Length > 0 ? ", " : "").Append($"↓ {FallDrop(draft, knot):0.0} m");
                UiKit.Banner(s_content, $"{Plural(draft.Falls.Count, "waterfall")} so far: {falls}", false);
            }
        }

        private static void Title(string text) =>
            UiKit.Label(s_content, text, 18, UiKit.Orange, true, TextAnchor.MiddleLeft);

        private static void Meta(string text) =>
            UiKit.Label(s_content, text, 12, UiKit.Muted, false, TextAnchor.MiddleLeft);

        private static void Note(string text) =>
            UiKit.Label(s_content, text, 12, UiKit.Muted, false, TextAnchor.MiddleLeft);

        // A small gap, then the group's title and an optional count.
        private static void Section(string title, int count = -1)
        {
            UiKit.Layout(UiKit.Child(s_content, "Gap"), 4f);
            RectTransform row = UiKit.Row(s_content, 22f, 6f);
            UiKit.Layout(UiKit.Label(row, title.ToUpperInvariant(), 14, UiKit.Orange, true, TextAnchor.MiddleLeft), 22f, -1f, 1f);
            if (count >= 0)
                UiKit.Label(row, count.ToString(), 12, UiKit.Muted, false, TextAnchor.MiddleRight);
        }

        // Label on the left, live value on the right.
        private static Text ValueRow(string label, string value, string tip = null)
        {
            RectTransform row = UiKit.Row(s_content, 20f, 6f);
            Text name = UiKit.Label(row, label, 13, UiKit.Beige, false, TextAnchor.MiddleLeft);
            UiKit.Layout(name, 20f, -1f, 1f);
            Tip(name, tip);
            Text shown = UiKit.Label(row, value, 13, UiKit.Gold, false, TextAnchor.MiddleRight);
            shown.horizontalOverflow = HorizontalWrapMode.Overflow;
            return shown;
        }

        // Snaps to `step` so the saved value matches what the label promised.
        private static Slider SliderRow(string label, float min, float max, float step, float value, Func<float, string> format, Action<float> onChange, string tip = null)
        {
            Text shown = ValueRow(label, format(value), tip);
            return UiKit.Slider(s_content, min, max, value, v =>
            {
                // Example with step 0.2: a raw value of 3.37 gives round(16.85) = 17, so 3.4. The
                // clamp keeps rounding at the ends from leaving [min, max]. The label and the
                // callback receive the same snapped value.
                float snapped = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
                shown.text = format(snapped);
                onChange(snapped);
            });
        }

        // Buttons split the content width evenly.
        private static Button[] Buttons(params (string, Action)[] buttons)
        {
            RectTransform row = UiKit.Row(s_content, 30f, 6f);
            // Example: two buttons are (292 − 6) / 2 = 143 wide each, and three are (292 − 12) / 3
            // ≈ 93.3.
            float width = (ContentWidth - 6f * (buttons.Length - 1)) / buttons.Length;
            Button[] result = new Button[buttons.Length];
            for (int i = 0; i < buttons.Length; i++)
                result[i] = UiKit.Button(row, buttons[i].Item1, width, 30f, buttons[i].Item2, 13);
            return result;
        }

        private static void Legend(Color color, string text)
        {
            RectTransform row = UiKit.Child(s_content, "Legend");
            UiKit.HorizontalGroup(row.gameObject, 8f);
            Component swatch = UiKit.Child(row, "Swatch");
            swatch.gameObject.AddComponent<Image>().color = color;
            UiKit.Layout(swatch, 12f, 12f);
            UiKit.Layout(UiKit.Label(row, text, 12, UiKit.Beige, false, TextAnchor.UpperLeft), -1f, -1f, 1f);
        }

        private static Color KindColor(PlanKind kind) => kind == PlanKind.Lake ? UiKit.Lake : UiKit.River;

        // ---------------------------------------------------------------------------- bodies

        private static string Plural(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";

        /// <summary>
        /// Height difference from the fall's knot to the following knot. The modulo wraps the last
        /// knot to knot 0, so with 4 knots a fall at knot 3 measures knot3.y − knot0.y.
        /// </summary>
        private static float FallDrop(SplineDraft draft, int fall)
        {
            int lower = (fall + 1) % draft.Knots.Count;
            return draft.Knots[fall].y - draft.Knots[lower].y;
        }

        /// <summary>
        /// Builds the body pane in a fixed top-to-bottom order: name, problems, properties,
        /// shoreline, appearance. Revert, clear and delete buttons follow after a wider gap.
        /// </summary>
        private static void BuildBody()
        {
            SplineDraft draft = SelectedBody.Draft;
            PlanKind kind = SelectedBody.Kind;
            long token = SelectedBody.Token;
            Header(draft, kind, token);
            Problems(draft);
            Properties(draft, kind);
            Shoreline(draft);
            Appearance(draft, kind, token);

            UiKit.Layout(UiKit.Child(s_content, "Gap"), 8f);             // destruction + cleanup, apart
            // Revert is offered only for stored bodies with unapplied edits. New bodies have
            // nothing stored to revert to.
            if (!SelectedBody.IsNew && SelectedBody.HasUnappliedChanges)
                Buttons(("Revert this water's changes", SelectedBody.Revert));
            // Clearing acts on applied water, so it is offered only for bodies that are not new.
            if (!SelectedBody.IsNew)
            {
                ClearButton(ClearKinds.Stones, "Remove stones in water",
                    "Removes the rocks and boulders standing in this water (ore deposits stay).");
                ClearButton(ClearKinds.Trees, "Remove trees in water",
                    "Removes the trees, stumps, bushes and other wild plants standing in this water: what the shoreline carve removes on its own.");
                ClearButton(ClearKinds.Ore, "Remove ore in water",
                    "Removes the ore deposits standing in this water: copper, tin, silver and any other rock whose drop goes into a furnace.");
            }
            string name = SelectedBody.DisplayName;
            // Delete arms on the first click and the label asks for a second. Both states are
            // drawn in the error colour.
            UiKit.ButtonText(Buttons((SelectedBody.DeleteArmed ? "Click again to delete " + name : "Delete " + SelectedBody.KindLabel(kind).ToLowerInvariant(),
                          SelectedBody.ArmDelete))[0]).color = UiKit.Error;
        }

        // Removes the kind of world stuff standing in the water on click; a second click on the
        // armed row confirms. The tooltip says exactly what goes: trees, stones, or ore.
        private static void ClearButton(ClearKinds kinds, string label, string tip)
        {
            // ClearArmed holds a single ClearKinds value, so only the button matching it shows the
            // confirm label.
            bool armed = SelectedBody.ClearArmed == kinds;
            Button button = Buttons((armed ? "Click again to remove " + WaterClearing.Noun(kinds) : label,
                                     () => SelectedBody.ArmClear(kinds)))[0];
            if (armed) UiKit.ButtonText(button).color = UiKit.Error;
            Tip(button, tip + " Acts on the applied water at once and can't be undone; the objects are gone for everyone.");
        }

        /// <summary>
        /// Guard for callbacks that fire after the build. It fails once the panel is hidden, the
        /// body is gone, or another body (a different token) is selected.
        /// </summary>
        private static bool Still(long token) => PlanUi.Shown && SelectedBody.Exists && SelectedBody.Token == token;

        // The name field; typed names are sanitised before they reach the draft.
        private static void Header(SplineDraft draft, PlanKind kind, long token)
        {
            // Declared before assignment so the change callback can capture it. The
            // null-conditional covers a callback arriving before the assignment finishes.
            InputField nameField = null;
            nameField = UiKit.Input(s_content, draft.Name, SelectedBody.KindLabel(kind), ContentWidth, 32f, 18, 32, text =>
            {
                if (!Still(token)) return;
                string typed = PlanDocument.SanitizeName(text);
                // Writes the sanitised text back without triggering the callback again, so
                // characters the sanitiser removes disappear from the field as they are typed.
                nameField?.SetTextWithoutNotify(typed);
                // A null draft name counts as empty, so typing nothing into an unnamed body makes
                // no change.
                if (!string.Equals(typed, SelectedBody.Draft.Name ?? string.Empty, StringComparison.Ordinal))
                    SelectedBody.Change(null, d => d.Name = typed);
            });
            ((Text)nameField.textComponent).color = UiKit.Orange;
        }

        /// <summary>
        /// Stacks error banners. The draft's apply problem is skipped when its text equals the
        /// refusal already shown, so the same message never appears twice.
        /// </summary>
        private static void Problems(SplineDraft draft)
        {
            string refused = SelectedBody.LastRefusal;
            if (!string.IsNullOrEmpty(refused)) UiKit.Banner(s_content, "Apply refused: " + refused, true);
            if (draft.ApplyProblem != null && draft.ApplyProblem != refused)
                UiKit.Banner(s_content, "Can't apply: " + draft.ApplyProblem, true);
            if (draft.TooLarge) UiKit.Banner(s_content, "Too large: " + DraftSession.TooLargeText + ".", true);
            if (draft.SelfIntersecting) UiKit.Banner(s_content, "The outline crosses itself. Reshape it before applying.", true);
            if (draft.SelfOverlapping) UiKit.Banner(s_content, "The river overlaps itself. Widen the bends or make it narrower.", true);
        }

        /// <summary>
        /// False when there is no draft or the selected index is negative or past the last knot.
        /// Rebuild then keeps the knot pane hidden.
        /// </summary>
        private static bool BuildKnot()
        {
            SplineDraft draft = SelectedBody.Draft;
            int index = SelectedBody.SelectedKnot;
            if (draft == null || index < 0 || index >= draft.Knots.Count) return false;
            KnotSection(draft, SelectedBody.Kind, index, BuildMode.SelectedKnotsCopy());
            return true;
        }

        /// <summary>
        /// Builds the knot pane. knot is the primary selection whose values seed the controls, and
        /// knots is the whole selection each change is applied to. Lake shore points get only
        /// insert and delete.
        /// </summary>
        private static void KnotSection(SplineDraft draft, PlanKind kind, int knot, int[] knots)
        {
            int knotCount = draft.Knots.Count;
            bool many = knots.Length > 1;
            if (kind == PlanKind.Lake)
            {
                Title(many ? $"{knots.Length} shore points" : $"Shore point {knot + 1} of {knotCount}");
                Meta(many ? $"{SelectedBody.DisplayName} · they move together" : SelectedBody.DisplayName);
                if (many) Buttons(("Delete points", BuildMode.DeleteSelectedKnot));
                else Buttons(("Insert point after", BuildMode.InsertKnotAfterSelected),
                             ("Delete point", BuildMode.DeleteSelectedKnot));
                return;
            }
            Title(many ? $"{knots.Length} knots" : $"Knot {knot + 1} of {knotCount}");
            Meta(many ? $"{SelectedBody.DisplayName} · they move and change together" : SelectedBody.DisplayName);
            // One width, tension, flow, pass and underground toggle per knot: many knots say it applies to all of them.
            string who = many ? "these knots" : "this knot";

            Toggle inherit = null;
            // The slider shows diameter: a stored half-width of 2.5 appears as 5.0 m, and a chosen
            // value is halved before storing.
            SliderRow("Width here", 1f, MaxWidth, 0.2f, 2f * draft.EffectiveKnotWidth(knot), Metres1, v =>
            {
                // Skips indices no longer in the draft when the change runs, in case knots were
                // removed since the pane was built.
                SelectedBody.Change("knot-width", d => { foreach (int k in knots) if (k < d.Knots.Count) d.KnotWidths[k] = v * 0.5f; });
                // Setting an explicit width unticks the inherit toggle without firing its
                // callback, which would otherwise reset the widths just set.
                inherit?.SetIsOnWithoutNotify(false);
            }, "How wide the river is at " + who + ".");   // Width = diameter
            // Each knot supplies its own width, or runs at the river's overall width.
            inherit = Tip(UiKit.Toggle(s_content, "Use the river's width", draft.KnotWidths[knot] == null, on =>
                SelectedBody.Change(null, d => { foreach (int k in knots) if (k < d.Knots.Count) d.KnotWidths[k] = on ? (float?)null : d.HalfWidth; })),
                "Use the river's overall width at " + who + " instead of a width of " + (many ? "their" : "its") + " own.");
            SliderRow("Curve", 0f, 1f, 0.05f, draft.EffectiveKnotTension(knot), Curve, v =>
            {
                SelectedBody.Change("knot-curve", d => { foreach (int k in knots) if (k < d.Knots.Count) d.KnotTensions[k] = v; });
            }, "How the river turns at " + who + ": a sharp corner or a loose sweep.");
            // The water-level and ground readouts describe a single point, so they are left out
            // for a multi-knot selection.
            if (!many)
            {
                ValueRow("Water level", $"{KnotWaterLevel(draft, knot):0.00} m", "The height of the water surface at this knot.");
                ValueRow("Ground", $"{TerrainSampler.SampleNaturalGroundNear(draft.Knots[knot]):0.00} m", "The height of the natural ground here, before any shoreline carve.");
            }
            // Per-segment settings need a segment after at least one of the knots.
            bool hasNext = kind == PlanKind.RingRiver;
            foreach (int k in knots) hasNext |= k < knotCount - 1;
            if (hasNext)
            {
                SegmentFlow last = SelectedBody.KnotSegmentFlow(knot);
                bool differs = false;
                // Set when any selected knot that has a segment disagrees with the primary one.
                // always then lets a click on the highlighted option still push it to every
                // selected knot.
                foreach (int k in knots) differs |= (kind == PlanKind.RingRiver || k < knotCount - 1) && SelectedBody.KnotSegmentFlow(k) != last;
                Choice("Flow to the next knot", (byte)last, new[] { "Auto", "Forward", "Backward" }, index =>
                    SelectedBody.SetKnotSegmentFlow(knots, (SegmentFlow)index), "Which way the water runs to the next knot. Auto lets it run downhill.", always: differs);
                Tip(UiKit.Toggle(s_content, "Underground to the next knot (no carve or paint)", SelectedBody.KnotUnderground(knot), on =>
                    SelectedBody.SetKnotUnderground(knots, on)), "This stretch runs through a cave: the ground is neither dug nor painted along it.");
                // Whitewater options apply only to water; a lava body never shows them.
                if (draft.Liquid != Core.Liquid.Lava)
                {
                    Whitewater lastWhite = SelectedBody.KnotWhitewater(knot);
                    bool whiteDiffers = false;
                    foreach (int k in knots) whiteDiffers |= (kind == PlanKind.RingRiver || k < knotCount - 1) && SelectedBody.KnotWhitewater(k) != lastWhite;
                    // perRow 2 lays the four whitewater options out as two rows of two buttons.
                    Choice("Whitewater to the next knot", (byte)lastWhite, new[] { "Auto", "Standing wave rapids", "White chute rapids", "Calm" }, index =>
                        SelectedBody.SetKnotWhitewater(knots, (Whitewater)index), "How white this stretch runs. Auto follows the slope; the rapids make it white whatever the slope; Calm keeps it glassy (falls stay falls).", always: whiteDiffers, perRow: 2);
                }
            }
            Tip(UiKit.Toggle(s_content, "Let water pass a low point here", draft.KnotPassFlow[knot], on => SelectedBody.SetKnotPassFlow(knots, on)),
                "If the river dips here, the water flows on through the dip instead of collecting in it.");
            if (many) Buttons(("Delete knots", BuildMode.DeleteSelectedKnot));
            else Buttons(("Insert knot after", BuildMode.InsertKnotAfterSelected), ("Delete knot", BuildMode.DeleteSelectedKnot));
        }

        // ---------------------------------------------------------------------------- properties

        private static void Properties(SplineDraft draft, PlanKind kind)
        {
            Section("Properties");
            if (draft.Liquid != Core.Liquid.Lava)
                Tip(UiKit.Toggle(s_content, "Fish", draft.FishOn, on =>
                    SelectedBody.Change(null, d => d.Fish = on)), "Fish of the local biome live in this water.");
            Shape(draft, kind);
            Flow(draft, kind);
            if (kind == PlanKind.Lake && draft.Closed)
            {
                Button fit = Buttons(("Fit shore to the ground", BuildMode.FitShoreToGround))[0];
                Tip(fit, "Moves the shore to where the ground meets the water level.");
                Button ring = Buttons(("Make it a ring river", ToggleRing))[0];
                Tip(ring, "Turns the lake into a river that flows around in a loop.");
            }
            else if (kind == PlanKind.RingRiver)
            {
                Button ring = Buttons(("Make it a lake", ToggleRing))[0];
                Tip(ring, "Turns the ring river back into a lake of still water.");
            }
        }

        private static void Shape(SplineDraft draft, PlanKind kind)
        {
            if (kind == PlanKind.Lake)
            {
                // The level slider derives its range from ground samples at the knots, so it is
                // skipped when there are none.
                if (draft.Knots.Count > 0) LakeLevelSlider(draft);
                if (draft.SnapsToOcean) Note("At this level the lake merges with the ocean.");
            }
            else
                SliderRow("Width", 1f, MaxWidth, 0.2f, 2f * draft.HalfWidth, Metres1,
                    v => SelectedBody.Change("width", d => d.HalfWidth = Mathf.Max(0.5f, v * 0.5f)),
                    "How wide the river is. Knots with a width of their own keep it.");   // diameter
        }

        private static void Flow(SplineDraft draft, PlanKind kind)
        {
            SliderRow("Flow amount", 0.25f, 4f, 0.05f, draft.FlowScale, Times,
                v => SelectedBody.SetFlowScale(v), kind == PlanKind.Lake
                    ? "How much water the lake lets out into the rivers leaving it."
                    : "How much water the river carries. More water flows faster.");
            // Lakes get only the flow amount. Direction and summaries are river-only.
            if (kind == PlanKind.Lake) return;
            // Ring rivers have no start or end, so their direction options are named by knot order
            // instead.
            Choice("Direction", (int)SelectedBody.FlowDirection, kind == PlanKind.River ? new[] { "Auto", "Start → end", "End → start" } : new[] { "Auto", "Knot order", "Reverse" },
                index => SelectedBody.SetFlowDirection((FlowDirection)index), "Which way the river flows. Auto lets it run downhill.");
            // The Water and Meets rows appear only when the preview has produced the data their
            // summaries need.
            string routing = RoutingSummary(draft);
            if (routing != null) ValueRow("Water", routing, "Where this river's water ends up, and how much of it stands still.");
            string meets = ContactSummary(draft);
            if (meets != null) ValueRow("Meets", meets, "What the river runs into at its end.");
        }

        /// <summary>
        /// Describes what the river flows into, using the preview's contacts where this plan is the
        /// entering side. It returns null when there is no preview or no such contact.
        /// </summary>
        private static string ContactSummary(SplineDraft draft)
        {
            PlanDocument doc = draft.PreviewDocument;
            System.Collections.Generic.IReadOnlyList<LiquidContact> contacts = draft.PreviewDerivation?.Lattice?.Contacts;
            if (doc == null || contacts == null) return null;
            string names = null; int count = 0; bool hotAny = false;
            foreach (LiquidContact contact in contacts)
            {
                if (contact.Entering != doc.PlanId) continue;
                count++; hotAny |= contact.Hot;
                string name = contact.Ocean ? "the sea" : contact.ReceiverLiquid == Liquid.Lava ? "lava" : "water";
                // Repeated names collapse and a different one is joined with " and ". One ocean
                // contact gives "the sea at its end", and water plus lava gives "water and lava at
                // both ends", with " · steam" added if any contact is hot.
                names = names == null || names == name ? name : names + " and " + name;
            }
            return count == 0 ? null : names + (count > 1 ? " at both ends" : " at its end") + (hotAny ? " · steam" : "");
        }

        /// <summary>
        /// Summarises the preview route of this river: how many pits it ends in and what share of
        /// its segments are still. It returns null when the route or its still flags are missing or
        /// empty.
        /// </summary>
        private static string RoutingSummary(SplineDraft draft)
        {
            FlowRouting.RiverRoute route = draft.PreviewDocument != null
                ? draft.PreviewDerivation?.Routing?.RiverOf(draft.PreviewDocument.PlanId) : null;
            if (route == null || route.Still == null || route.Still.Length == 0) return null;
            int still = 0; foreach (bool isStill in route.Still) if (isStill) still++;
            string waterEnds = route.Pits.Count == 0 ? "flows through" : "ends in " + Plural(route.Pits.Count, "low point");
            // Integer percent, truncated. Two still segments out of 8 with one pit give "ends in 1
            // low point · 25% still", and 1 of 3 gives 33%.
            return still == 0 ? waterEnds : $"{waterEnds} · {100 * still / route.Still.Length}% still";
        }

        // Selects the active option; can also kick off an action rather than merely recording it
        // (flow direction, per-segment flow). always: the action replays even when the option is already
        // active, for values that may differ between the selected knots.
        // One labelled row of option buttons, wrapped into rows of perRow (0 = all in one).
        private static void Choice(string label, int current, string[] options, Action<int> pick, string tip = null, bool always = false, int perRow = 0)
        {
            // Clamped so an out-of-range current value shows the first or last label instead of
            // throwing.
            ValueRow(label, options[Mathf.Clamp(current, 0, options.Length - 1)], tip);
            int width = perRow > 0 ? perRow : options.Length;
            for (int i = 0; i < options.Length; i += width)
            {
                (string, Action)[] row = new (string, Action)[Math.Min(width, options.Length - i)];
                for (int j = 0; j < row.Length; j++)
                {
                    // A for-loop variable is shared across iterations, so each button captures its
                    // own copy of the index.
                    int index = i + j;
                    row[j] = (options[index], () => { if (always || index != current) pick(index); });
                }
                Button[] buttons = Buttons(row);
                // Gold marks the current option, but only in the row that contains it.
                if (current >= i && current < i + buttons.Length) UiKit.ButtonText(buttons[current - i]).color = UiKit.Gold;
            }
        }

        // ---------------------------------------------------------------------------- shoreline

        private static void Shoreline(SplineDraft draft)
        {
            Section("Shoreline");
            // When the server forbids ground changes, the toggle is replaced by a note, but only
            // if carving is already off. A body with carving on keeps the toggle so it can be
            // turned off.
            if (!draft.ShoreEnabled && !ServerSettings.GroundChangesAllowed)
                Note("Shoreline carve is turned off on this server.");
            else
            {
                Tip(UiKit.Toggle(s_content, "Shoreline carve", draft.ShoreEnabled, on =>
                {
                    (SelectedBody.Kind == PlanKind.Lake ? Plugin.NewLakeShore : Plugin.NewRiverShore).Value = on;
                    SelectedBody.Change(null, d => d.ShoreEnabled = on);
                }), "Shapes the terrain to fit the water: digs a bed under it and forms banks beside it.");
            }
            int underground = 0;
            // Counts flagged stretches across the draft's KnotUnderground list, read through
            // SelectedBody.
            for (int i = 0; i < draft.KnotUnderground.Count; i++) if (SelectedBody.KnotUnderground(i)) underground++;
            if (underground > 0)
                Note($"{(underground == 1 ? "1 stretch runs" : $"{underground} stretches run")} underground: no carve or ground paint there (knot panel).");
            // The live label is only created if the status is non-empty at build time. A status
            // that appears later shows up at the next rebuild.
            if (TerrainPreview.Status.Length > 0)
                s_terrainStatus = UiKit.Label(s_content, TerrainPreview.Status, 12, UiKit.Gold, false, TextAnchor.MiddleLeft);
            if (draft.ShoreEnabled)
            {
                ShoreSettings shore = draft.Shore;
                SliderRow("Target depth", 0.5f, 8f, 0.1f, shore.Depth, Metres1,
                    v => ChangeShore("shore-depth", s => s.WithDepth(v)), "How deep the bed is dug below the water surface.");
                SliderRow("Shore jitter", 0f, 1f, 0.05f, shore.Jitter, Jitter,
                    v => ChangeShore("shore-jitter", s => s.WithJitter(v)),
                    "How uneven the shoreline is. Higher values make the banks wiggle in and out more.");
                // The label pairs an angle with the raw value: a slope of 1.0 shows "45° · 1.00",
                // and 0.1 shows "6° · 0.10".
                SliderRow("Shore slope", 0.1f, 1.5f, 0.05f, shore.Slope,
                    v => $"{SlopeDegrees(v):0}° · {v:0.00}",
                    v => ChangeShore("shore-slope", s => s.WithSlope(v)), "How steep the shore is, from a gentle beach to a steep bank.");
                SliderRow("Bank height", 0f, 3f, 0.1f, shore.BankHeight, Metres1,
                    v => ChangeShore("shore-bank", s => s.WithBankHeight(v)),
                    "How high the banks stand above the water. Low ground beside the water is raised to it.");
                SliderRow("Bank height variation", 0f, 2f, 0.1f, shore.BankVariation,
                    v => v < 0.05f ? "None" : $"± {v:0.0} m",
                    v => ChangeShore("shore-bank-variation", s => s.WithBankVariation(v)),
                    "How much the bank height rises and falls along the shore.");
                SliderRow("Bends", 0f, 1f, 0.05f, shore.Bends, Bends,
                    v => ChangeShore("shore-bends", s => s.WithBends(v)),
                    "How much bends shape the banks: steep and deep on the outside of a bend, a gentle slope on the inside.");
                SliderRow("Pebbles", 0f, 2f, 0.05f, shore.Pebbles, Amount,
                    v => ChangeShore("shore-pebbles", s => s.WithPebbles(v)),
                    "How many pebbles lie in the shallows.");
                // Rerolls only the seed; every other shore setting is kept.
                Button reroll = Buttons(("New jitter", () => ChangeShore(null, s => s.WithSeed(NewShoreSeed(s.Seed)))))[0];
                Tip(reroll, "Rolls a new random pattern for the uneven shoreline and the painted ground.");
            }
        }

        /// <summary>
        /// Set by Shoreline and cleared by Rebuild, so it is null whenever the pane holds no status
        /// label.
        /// </summary>
        private static Text s_terrainStatus;   // live: TickTerrainStatus repaints it

        // The readout can change while its panel stays still (nothing to rebuild), so it refreshes
        // itself: the preview task finishes (or re-queues) long after any control was last actioned.
        private static void TickTerrainStatus()
        {
            if (s_terrainStatus != null && s_terrainStatus.text != TerrainPreview.Status)
                s_terrainStatus.text = TerrainPreview.Status;
        }

        /// <summary>
        /// Runs change on the current settings first and returns if nothing differs, so a slider
        /// snapping back to its old value records no change. The same function is then applied to
        /// the draft inside SelectedBody.Change.
        /// </summary>
        private static void ChangeShore(string undoKey, Func<ShoreSettings, ShoreSettings> change)
        {
            SplineDraft draft = SelectedBody.Draft;
            if (draft == null || change(draft.Shore).Equals(draft.Shore)) return;
            SelectedBody.Change(undoKey, d => d.Shore = change(d.Shore));
        }

        private static int NewShoreSeed(int current)
        {
            // Unity's integer Range excludes its upper bound, so the result lies in [1,
            // int.MaxValue − 1] before the collision check.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            return seed == current ? seed - 1 : seed;   // never the seed already in use
        }

        /// <summary>
        /// Treats the slope as rise over run and converts it to whole degrees.
        /// </summary>
        private static float SlopeDegrees(float slope) => Mathf.Round(Mathf.Atan(slope) * Mathf.Rad2Deg);

        private static string Jitter(float v) =>
            v < 0.05f ? "Smooth" : v < 0.5f ? $"Some · {v:0.00}" : $"Rugged · {v:0.00}";

        private static string Bends(float v) =>
            v < 0.05f ? "Off" : v < 0.5f ? $"Gentle · {v:0.00}" : $"Strong · {v:0.00}";   // strength of the bend banking

        // Reeds / Pebbles: 2 is twice the usual amount, None at zero.
        private static string Amount(float v) => v < 0.025f ? "None" : $"{v * 100f:0}%";

        /// <summary>
        /// Has no effect on an open draft: only a closed outline can switch between lake and ring
        /// river.
        /// </summary>
        private static void ToggleRing()
        {
            SelectedBody.Change(null, d => { if (d.Closed) d.IsRingRiver = !d.IsRingRiver; });
        }

        // Level slider spanning the lake's ground in both directions, so the shore can be re-traced
        // both above and below the water.
        private static void LakeLevelSlider(SplineDraft draft)
        {
            float level = draft.LakeLevel;
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            foreach (Vector3 knot in draft.Knots)
            {
                float ground = TerrainSampler.SampleNaturalGroundNear(knot);
                low = Mathf.Min(low, ground);
                high = Mathf.Max(high, ground);
            }
            // Whole-metre ends, four metres past the ground and at least a metre past the level.
            float min = Mathf.Floor(Mathf.Min(low - 4f, level - 1f));
            float max = Mathf.Ceil(Mathf.Max(high + 4f, level + 1f));
            SliderRow("Water level", min, max, 0.05f, level, Metres2, v => LakeFollow.SetLevel("lake-level", v));
        }

        // ---------------------------------------------------------------------------- look

        private static void Appearance(SplineDraft draft, PlanKind kind, long token)
        {
            Section("Appearance");
            bool lava = draft.Liquid == Core.Liquid.Lava;
            WaterLook look = draft.Look;
            LookDropdown(lava, look);
            if (!lava)
            {
                Tip(UiKit.Toggle(s_content, "Hide grass under water", draft.HideGrass,
                    on => SelectedBody.Change(null, d => d.HideGrass = on)),
                    "Removes grass that would poke through the water.");
                SliderRow("Reeds", 0f, 2f, 0.05f, draft.Shore.Reeds, Amount,
                    v => ChangeShore("shore-reeds", s => s.WithReeds(v)), "How many reeds grow along the shore.");
            }
            // Same server rule as the carve toggle: paint that is already on stays switchable so
            // it can be turned off.
            if (!draft.PaintGround && !ServerSettings.GroundChangesAllowed)
                Note("Paint ground is turned off on this server.");
            else
            {
                Tip(UiKit.Toggle(s_content, "Paint ground", draft.PaintGround, on =>
                {
                    (SelectedBody.Kind == PlanKind.Lake ? Plugin.NewLakePaint : Plugin.NewRiverPaint).Value = on;
                    SelectedBody.Change(null, d => d.PaintGround = on);
                }), "Paints a band of dirt along the banks.");
            }
            // The paint-width slider appears only while painting is on.
            if (draft.PaintGround)
                SliderRow("Paint width", 0.5f, 1.5f, 0.05f, draft.Shore.PaintWidth, v => $"{v:0.00}×",
                    v => ChangeShore("shore-paint-width", s => s.WithPaintWidth(v)), "How wide the band of dirt is.");

            if (lava)
            {
                LavaLook(look);
                return;
            }
            SliderRow("Foam", 0f, 3f, 0.05f, look.Foam, Times, v =>
                SelectedBody.Change("foam", d => d.Look = d.Look.WithMultipliers(v, d.Look.Ripples, d.Look.Mist)),
                "How much white foam forms on rapids, falls and around rocks.");
            string ripples = kind == PlanKind.Lake ? "Waves" : "Ripples";
            SliderRow(ripples, 0f, 3f, 0.05f, look.Ripples, Times, v =>
                SelectedBody.Change("ripples", d => d.Look = d.Look.WithMultipliers(d.Look.Foam, v, d.Look.Mist)),
                kind == PlanKind.Lake ? "How big the waves on the lake are." : "How rough the river's surface is.");
            SliderRow("Murk", 0f, 3f, 0.05f, look.Murk, Times, v =>
                SelectedBody.Change("murk", d => d.Look = d.Look.WithMurk(v)),
                "How much mud is stirred up where moving water meets the bank.");
            // Spray is offered only on plain rivers, and 0 reads "None".
            if (kind == PlanKind.River)
                SliderRow("Spray", 0f, 3f, 0.05f, look.Spray, v => v > 0f ? Times(v) : "None",
                    v => SelectedBody.Change("spray", d => d.Look = d.Look.WithSpray(v)),
                    "Spray thrown up by rapids and rocks. Off by default.");
            // Mist applies where falls land, so the slider appears only when the draft has falls.
            if (draft.Falls.Count > 0)
                SliderRow("Waterfall mist", 0f, 3f, 0.05f, look.Mist, Times,
                    v => SelectedBody.Change("mist", d => d.Look = d.Look.WithMultipliers(d.Look.Foam, d.Look.Ripples, v)),
                    "How much mist rises where the waterfalls land.");

            // Colours: swatches open the picker, and one undoable change commits on Ok.
            RectTransform colours = UiKit.Row(s_content, 30f, 8f);
            ColorSwatch(colours, "Deep", new Color32(look.DeepR, look.DeepG, look.DeepB, 255), true, token);
            ColorSwatch(colours, "Shallow", new Color32(look.ShallowR, look.ShallowG, look.ShallowB, 255), false, token);

            // Going through With marks the look as Custom while keeping its colours and
            // multipliers.
            SliderRow("Clarity", 0.25f, MaxWidth, 0.25f, look.Clarity,
                v => $"see {v:0.0} m down", v => SelectedBody.Change("clarity", d => d.Look = With(d.Look, clarity: v)),
                "How far you can see down into the water.");
        }

        /// <summary>
        /// Lava is offered when the server allows it, and always for a body that is already lava so
        /// its selected index 8 exists in the list.
        /// </summary>
        private static void LookDropdown(bool lava, WaterLook look)
        {
            List<string> options = lava || ServerSettings.LavaAllowed
                ? PresetNames : PresetNames.GetRange(0, PresetNames.Count - 1);
            // Kept in s_dropdown so DropdownExpanded can tell when its list is open.
            s_dropdown = Tip(UiKit.Dropdown(s_content, options, lava ? LavaEntry : (int)look.Preset, ContentWidth, index =>
            {
                // Switching to Lava flips this water's fluid; any other entry is an ordinary look
                // and turns the body back into water.
                if (index == LavaEntry) SelectedBody.SetLiquid(Core.Liquid.Lava);
                else SelectedBody.Change(null, d =>
                {
                    WaterLookPreset preset = (WaterLookPreset)index;
                    d.Liquid = Core.Liquid.Water;
                    // Custom keeps the current look and only relabels it. Any other preset
                    // replaces the look with the preset's values, carrying over the current
                    // multipliers through WithMultipliersOf.
                    d.Look = preset == WaterLookPreset.Custom ? d.Look.WithPreset(WaterLookPreset.Custom) : WaterLook.FromPreset(preset).WithMultipliersOf(d.Look);
                });
            }), options.Count > LavaEntry ? "The water's look. Auto matches the biome; Lava turns this water into lava." : "The water's look. Auto matches the biome.");
        }

        // Lava reuses the foam and ripple numbers as its crust and glow.
        private static void LavaLook(WaterLook look)
        {
            SliderRow("Crust", 0f, 3f, 0.05f, look.Foam, Times, v =>
                SelectedBody.Change("foam", d => d.Look = d.Look.WithMultipliers(v, d.Look.Ripples, d.Look.Mist)),
                "How much dark, cooled crust floats on the lava.");
            SliderRow("Glow", 0f, 3f, 0.05f, look.Ripples, Times, v =>
                SelectedBody.Change("ripples", d => d.Look = d.Look.WithMultipliers(d.Look.Foam, v, d.Look.Mist)),
                "How brightly the lava glows.");
        }

        /// <summary>
        /// The swatch shows the colour as of the build. The button reads the draft's colour again
        /// when clicked, so the picker starts from the current value.
        /// </summary>
        private static void ColorSwatch(Transform row, string label, Color32 color, bool deep, long token)
        {
            Component swatch = UiKit.Child(row, "Swatch");
            swatch.gameObject.AddComponent<Image>().color = color;
            UiKit.Layout(swatch, 26f, 26f);
            Tip(UiKit.Button(row, label, 100f, 30f, () =>
            {
                Color32 original = deep
                    ? new Color32(SelectedBody.Draft.Look.DeepR, SelectedBody.Draft.Look.DeepG, SelectedBody.Draft.Look.DeepB, 255)
                    : new Color32(SelectedBody.Draft.Look.ShallowR, SelectedBody.Draft.Look.ShallowG, SelectedBody.Draft.Look.ShallowB, 255);
                GUIManager.Instance.CreateColorPicker(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                    original, deep ? "Deep water colour" : "Shallow water colour",
                    // Intermediate value-changed events are ignored: only Ok commits.
                    _ => { },
                    picked =>
                    {
                        Color32 c = picked;
                        // Commits only if the same body is still selected and the RGB actually
                        // changed. Alpha is ignored.
                        if (!Still(token) || (c.r == original.r && c.g == original.g && c.b == original.b)) return;
                        SelectedBody.Change(null, d =>
                            d.Look = deep ? With(d.Look, deepColor: c) : With(d.Look, shallowColor: c));
                    }, false);
            }, 13), deep ? "The colour of deep water." : "The colour of shallow water near the shore.");
        }

        // A custom look with the named overrides; unnamed fields pass through from the given look.
        private static WaterLook With(WaterLook look, Color32? deepColor = null, Color32? shallowColor = null, float? clarity = null)
        {
            Color32 deep = deepColor ?? new Color32(look.DeepR, look.DeepG, look.DeepB, 255);
            Color32 shallow = shallowColor ?? new Color32(look.ShallowR, look.ShallowG, look.ShallowB, 255);
            return new WaterLook(WaterLookPreset.Custom, deep.r, deep.g, deep.b, shallow.r, shallow.g, shallow.b,
                clarity ?? look.Clarity, look.Foam, look.Ripples, look.Mist, look.Murk, look.Spray);
        }

        // The live water level at a knot, taken from the preview's derived level graph. Falls back
        // to the raw knot height when no preview has landed yet.
        private static float KnotWaterLevel(SplineDraft draft, int knot)
        {
            try
            {
                if (draft.PreviewDocument != null && draft.PreviewDocument.Levels.Count > 0)
                {
                    float[] levels = LevelProfile.KnotLevels(draft.PreviewDocument);
                    // Also falls back when the derived array is shorter than the knot index.
                    if (knot < levels.Length) return levels[knot];
                }
            }
            catch (Exception)
            {
                // No level graph yet; the knot height is the fallback.
            }
            return draft.Knots[knot].y;
        }

        private static string Metres1(float v) => $"{v:0.0} m";
        private static string Metres2(float v) => $"{v:0.00} m";
        private static string Times(float v) => $"×{v:0.00}";
        /// <summary>
        /// Example: 0.1 reads "Sharp · 0.10", 0.5 reads "Smooth · 0.50", and 0.9 reads "Loose ·
        /// 0.90".
        /// </summary>
        private static string Curve(float v) => (v < 0.2f ? "Sharp" : v > 0.8f ? "Loose" : "Smooth") + $" · {v:0.00}";

        // Everything observed from outside the body as a value, so a rebuild happens exactly when
        // one of these changes: the effective draft, the visible selection, apply-in-flight,
        // refusals, delete and clear arming, published surfaces, drawing mode and tool.
        private struct ViewKey : IEquatable<ViewKey>
        {
            public bool Exists;
            public long Body;
            public Guid PlanId;
            public int DraftRevision, Knot, KnotSelection;
            public bool DeleteArmed, Busy, Drawing, Unapplied;
            public ClearKinds ClearArmed;
            public string Refusal;
            public int Surfaces;
            public BuildMode.Tool Tool;
            public int WorkspaceVersion;
            /// <summary>
            /// Refusal is compared by reference, not by text, so a newly created refusal string
            /// triggers a rebuild even when its message is unchanged.
            /// </summary>
            public bool Equals(ViewKey other) => Exists == other.Exists && Body == other.Body && PlanId == other.PlanId && DraftRevision == other.DraftRevision
                && Knot == other.Knot && KnotSelection == other.KnotSelection && DeleteArmed == other.DeleteArmed
                && ClearArmed == other.ClearArmed && Busy == other.Busy && (object)Refusal == (object)other.Refusal
                && Surfaces == other.Surfaces && Drawing == other.Drawing && Tool == other.Tool && Unapplied == other.Unapplied
                && WorkspaceVersion == other.WorkspaceVersion;
        }

        /// <summary>
        /// Holds one pane: its backdrop Root, the scroll Content that builders fill, and the
        /// CanvasGroup Tick locks.
        /// </summary>
        private sealed class Pane
        {
            public RectTransform Root;
            public RectTransform Content;
            public CanvasGroup Group;
        }

        /// <summary>
        /// One registered tooltip: the control, the viewport that must also contain the cursor, the
        /// pane to place against, and the hint text.
        /// </summary>
        private struct TipEntry
        {
            public RectTransform Target, Viewport, Pane;
            public string Text;
        }
    }
}
