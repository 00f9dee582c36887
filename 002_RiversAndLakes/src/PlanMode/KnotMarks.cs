using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Draws the plan editor's knots as screen-space marks on a UGUI layer under Jotunn's
    /// CustomGUIFront: a ring per knot, a reticle for the focused knot, a hover ring and the
    /// rubber-band box. The symbols are painted into textures once and tinted per mark.
    ///
    /// The overlay owns no data: the session hands over positions, selection, focus and hover.
    /// The ui-layer is built lazily from Refresh once CustomGUIFront exists, and marks are
    /// positioned every frame just before the canvases render.
    ///
    /// Sizes depend on camera distance: full size up close, shrinking toward
    /// <see cref="FarScale"/> farther out. Beyond <see cref="MarkDistance"/> a knot takes no mark.
    /// </summary>
    internal static class KnotMarks
    {
        /// <summary>A knot takes no mark beyond this distance from the camera.</summary>
        private const float MarkDistance = 600f;

        /// <summary>The knot mark's diameter at full scale, UI units.</summary>
        private const float KnotSize = 44f;

        /// <summary>The scale a mark reaches at <see cref="FarDistance"/> and beyond; at
        /// <see cref="NearDistance"/> and closer it is drawn at full size.</summary>
        private const float FarScale = 0.65f;

        /// <summary>At or below this camera distance a mark is drawn at full size.</summary>
        private const float NearDistance = 20f;

        /// <summary>At or beyond this camera distance a mark is drawn at <see cref="FarScale"/>.</summary>
        private const float FarDistance = 300f;

        /// <summary>The focused knot's mark is this much larger than a plain one.</summary>
        private const float FocusScale = 1.35f;

        /// <summary>Diameter of the hover ring, UI units.</summary>
        private const float HoverSize = 72f;

        /// <summary>Marks dim to this alpha (rather than hide) when terrain lies between the eye
        /// and the knot.</summary>
        private const float OccludedAlpha = 0.5f;

        // Outer reach of the painted symbol in unit-square coordinates: the faint tail ends here,
        // and the hit radius uses the same fraction of the mark's size.
        private const float SymbolReach = 0.93f;

        // The occlusion ray stops this far short of the knot, so the knot's own ground never
        // counts as cover.
        private const float OcclusionSlack = 0.5f;

        /// <summary>Corners of the rubber-band box in screen coordinates; the box shows only
        /// while both are set.</summary>
        private static Vector2? s_marqueeFrom;
        /// <summary>
        /// The second corner of the rubber-band box; PlaceMarquee orders the two corners, so either
        /// may be the larger.
        /// </summary>
        private static Vector2? s_marqueeTo;

        /// <summary>World position the hover ring marks, if any.</summary>
        private static Vector3? s_hover;

        /// <summary>
        /// Knot world positions copied from the session; index i here matches mark s_items[i] and
        /// selection s_selected[i].
        /// </summary>
        private static readonly List<Vector3> s_knots = new List<Vector3>();

        /// <summary>Per-knot selection, parallel to <see cref="s_knots"/> (grown on demand,
        /// absent = unselected).</summary>
        private static readonly List<bool> s_selected = new List<bool>();

        /// <summary>Which knot shows the focus reticle instead of its plain mark. -1 = none.</summary>
        private static int s_focused = -1;

        /// <summary>Live ui-layer root; null between builds (scene load / not in game).</summary>
        private static GameObject s_uiRoot;
        /// <summary>
        /// Parent of the per-knot marks, so the focus and hover marks, created after it under the
        /// root, draw above every knot mark.
        /// </summary>
        private static Transform s_knotLayer;

        /// <summary>
        /// One pooled mark. Visible mirrors the active state so SetVisible skips redundant
        /// SetActive calls.
        /// </summary>
        private sealed class Item
        {
            public GameObject Go;
            public RectTransform Rect;
            public Image Image;
            public bool Visible;
        }

        /// <summary>One mark per knot; grows on demand and never shrinks within a build --
        /// surplus items sit deactivated.</summary>
        private static readonly List<Item> s_items = new List<Item>();

        /// <summary>
        /// The single reticle mark, moved to whichever knot is focused; that knot's plain mark is
        /// hidden.
        /// </summary>
        private static Item s_focus;

        private static Item s_hoverItem;

        private static RectTransform s_marquee;

        // The painted sprites, built once and shared by every mark; destroyed with the overlay.
        private static Sprite s_knotSprite;
        /// <summary>
        /// Painted once and reused across rebuilds; destroyed only by Destroy.
        /// </summary>
        private static Sprite s_focusSprite;
        private static Sprite s_hoverSprite;

        /// <summary>
        /// True while Place is subscribed to Canvas.willRenderCanvases; guards against a double
        /// subscription on rebuild.
        /// </summary>
        private static bool s_hooked;

        /// <summary>"terrain" layer mask for the occlusion test.</summary>
        private static int s_terrainMask;

        /// <summary>
        /// Plain knot tint; selected knots take ToolOverlay.Gold instead, while alpha stays under
        /// the occlusion test's control.
        /// </summary>
        private static readonly Color32 KnotTint = new Color32(230, 244, 255, 255);

        /// <summary>The hover ring's tint, independent of any knot state.</summary>
        private static readonly Color32 HoverTint = new Color32(255, 255, 255, 255);

        /// <summary>Dark under-stroke so the marks read against bright snow and foam.</summary>
        private static readonly Color32 Ink = new Color32(36, 44, 54, 255);

        /// <summary>Side of the painted symbol texture, in texels.</summary>
        private const int SymbolSize = 128;
        /// <summary>
        /// One texel in unit-square coordinates: the square spans 2 units over 128 texels, so 2 /
        /// 128 = 1/64.
        /// </summary>
        private const float SymbolPixel = 1f / 64f;

        /// <summary>
        /// Every texture Paint creates, so Destroy can free them along with the sprites.
        /// </summary>
        private static readonly List<Texture2D> s_textures = new List<Texture2D>();

        /// <summary>
        /// Copies the positions, so later changes to the caller's list are not seen. Null is
        /// treated as no knots.
        /// </summary>
        public static void SetKnots(IList<Vector3> knots)
        {
            s_knots.Clear();
            if (knots != null)
            {
                for (int i = 0; i < knots.Count; i++)
                {
                    s_knots.Add(knots[i]);
                }
            }

            // A focus index past the new count would point at no knot; it is reset rather than
            // left dangling.
            if (s_focused >= s_knots.Count)
            {
                s_focused = -1;
            }

            Refresh();
        }

        /// <summary>Knot index that shows the focus reticle; -1 clears it.</summary>
        public static void SetFocused(int index)
        {
            s_focused = index;
            Refresh();
        }

        /// <summary>
        /// Replaces the whole selection. Indices may arrive in any order; the list grows with false
        /// up to the largest index, so with indices 2 and 5 the list holds six entries, true at 2
        /// and 5. A negative index would throw, and a null list is not accepted.
        /// </summary>
        public static void SetSelected(IList<int> knots)
        {
            s_selected.Clear();
            foreach (int index in knots)
            {
                while (s_selected.Count <= index)
                {
                    s_selected.Add(false);
                }

                s_selected[index] = true;
            }

            Refresh();
        }

        /// <summary>Rubber-band box in screen coordinates, both corners or neither; null clears.</summary>
        public static void SetMarquee(Vector2? from, Vector2? to)
        {
            // Called on every pointer move while dragging; an unchanged box skips the refresh.
            if (from == s_marqueeFrom && to == s_marqueeTo)
            {
                return;
            }

            s_marqueeFrom = from;
            s_marqueeTo = to;
            Refresh();
        }

        /// <summary>Hover target, world space; null clears.</summary>
        public static void SetHover(Vector3? at)
        {
            s_hover = at;
            Refresh();
        }

        /// <summary>Radius of a knot's drawn symbol in screen pixels -- the same size math as the
        /// drawn mark, for hit testing.</summary>
        public static float RadiusPixels(Vector3 eye, Vector3 world, bool focused)
        {
            // Marks are sized in UI units, but hit testing is in screen pixels, so the root's
            // canvas scale converts between them. The floor of 0.001 avoids a zero scale.
            float stageScale = s_uiRoot != null ? Mathf.Max(0.001f, s_uiRoot.transform.lossyScale.x) : 1f;
            // For example, a plain knot 160 units away: DistanceScale gives 0.825, so 0.5 * 44 *
            // 0.93 * 0.825 ≈ 16.9 UI units, times the canvas scale.
            return 0.5f * KnotSize * SymbolReach * (focused ? FocusScale : 1f) * DistanceScale(Vector3.Distance(eye, world))
                   * stageScale;
        }

        /// <summary>Symbol scale for a camera distance: full size up to <see cref="NearDistance"/>,
        /// shrinking linearly to <see cref="FarScale"/> at <see cref="FarDistance"/> and beyond.</summary>
        private static float DistanceScale(float distance)
        {
            // For example, at 160 units the ratio is (160 - 20) / 280 = 0.5, giving a scale of 1 +
            // (0.65 - 1) * 0.5 = 0.825. The clamp holds the result at 1 inside 20 units and at
            // 0.65 beyond 300.
            return Mathf.Lerp(1f, FarScale, Mathf.Clamp01((distance - NearDistance) / (FarDistance - NearDistance)));
        }

        /// <summary>
        /// Unhooks Place first, so no render callback runs against half-torn-down state, then frees
        /// the UI, sprites and textures and clears all session state.
        /// </summary>
        public static void Destroy()
        {
            if (s_hooked)
            {
                Canvas.willRenderCanvases -= Place;
                s_hooked = false;
            }

            if (s_uiRoot != null)
            {
                UnityEngine.Object.Destroy(s_uiRoot);
            }

            s_uiRoot = null;
            s_knotLayer = null;
            s_items.Clear();
            s_focus = null;
            s_hoverItem = null;
            s_marquee = null;
            if (s_knotSprite != null) { UnityEngine.Object.Destroy(s_knotSprite); }
            if (s_focusSprite != null) { UnityEngine.Object.Destroy(s_focusSprite); }
            if (s_hoverSprite != null) { UnityEngine.Object.Destroy(s_hoverSprite); }
            s_knotSprite = null;
            s_focusSprite = null;
            s_hoverSprite = null;
            foreach (Texture2D texture in s_textures)
            {
                UnityEngine.Object.Destroy(texture);
            }

            s_textures.Clear();
            s_knots.Clear();
            s_selected.Clear();
            s_focused = -1;
            s_hover = null;
            s_marqueeFrom = null;
            s_marqueeTo = null;
        }

        /// <summary>
        /// Grows the mark pool to the knot count, hides surplus marks, colours each mark for its
        /// selection, lays out the rubber-band and hides the focus and hover marks when unused.
        /// Per-frame positioning is <see cref="Place"/>.
        /// </summary>
        private static void Refresh()
        {
            // With nothing to draw and no layer built yet, nothing is created. Once a layer
            // exists, the refresh still runs so that stale marks get hidden.
            if (s_knots.Count == 0 && s_hover == null && s_marqueeFrom == null && s_uiRoot == null)
            {
                return; // nothing wanted, and no ui-layer to hide
            }

            EnsureUi();
            if (s_uiRoot == null)
            {
                // no CustomGUI instance yet, so the overlay waits for the next refresh
                return;
            }

            // The pool never shrinks; when the knot count drops, the surplus marks are deactivated
            // and kept for reuse.
            while (s_items.Count < s_knots.Count)
            {
                s_items.Add(CreateItem(s_knotLayer, s_knotSprite, KnotTint, KnotSize));
            }

            for (int i = s_knots.Count; i < s_items.Count; i++)
            {
                SetVisible(s_items[i], false);
            }

            for (int i = 0; i < s_knots.Count; i++)
            {
                // Only the RGB is compared and written, so a tint change never resets the
                // occlusion dimming that Place set on alpha.
                Color desired = Selected(i) ? ToolOverlay.Gold : (Color)KnotTint;
                Color current = s_items[i].Image.color;
                if (current.r != desired.r || current.g != desired.g || current.b != desired.b)
                {
                    desired.a = current.a; // the occlusion test may be dimming this knot
                    s_items[i].Image.color = desired;
                }
            }

            PlaceMarquee();
            // Only hiding happens here. Showing the focus and hover marks waits for Place, which
            // knows whether each projects on screen.
            if (s_focused < 0)
            {
                SetVisible(s_focus, false);
            }

            if (s_hover == null)
            {
                SetVisible(s_hoverItem, false);
            }
        }

        /// <summary>
        /// Builds the click-through ui-layer under Jotunn's CustomGUIFront once it exists (null
        /// until the first CustomGUI instance is created): a stretched root with a knot container,
        /// the focus and hover marks and the rubber-band box, then hooks <see cref="Place"/>
        /// into the canvas render pass.
        /// </summary>
        private static void EnsureUi()
        {
            // Also guards a missing GUIManager, such as on the main menu; Refresh then treats a
            // null root as not ready.
            if (s_uiRoot != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // After a scene load the old marks are gone with their root; the stale pool is dropped
            // so new marks are created under the new layer.
            s_items.Clear();
            s_uiRoot = new GameObject("RiversAndLakes_KnotMarks", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rootRect = (RectTransform)s_uiRoot.transform;
            rootRect.SetParent(GUIManager.CustomGUIFront.transform, false);
            Stretch(rootRect);
            // First sibling, so every other custom UI draws over the marks.
            rootRect.SetAsFirstSibling();

            CanvasGroup group = s_uiRoot.GetComponent<CanvasGroup>();
            // The overlay must not swallow clicks meant for the world or for other UI.
            group.blocksRaycasts = false;
            group.interactable = false;

            GameObject knotLayer = new GameObject("knots", typeof(RectTransform));
            knotLayer.transform.SetParent(s_uiRoot.transform, false);
            Stretch((RectTransform)knotLayer.transform);
            s_knotLayer = knotLayer.transform;
            // The symbols are painted once and reused across rebuilds.
            if (s_knotSprite == null)
            {
                s_knotSprite = Symbol(reticle: false);
                s_focusSprite = Symbol(reticle: true);
                s_hoverSprite = HoverRing();
            }

            s_focus = CreateItem(s_uiRoot.transform, s_focusSprite, ToolOverlay.Gold, KnotSize * FocusScale);
            s_hoverItem = CreateItem(s_uiRoot.transform, s_hoverSprite, HoverTint, HoverSize);
            s_marquee = CreateMarquee(s_uiRoot.transform);
            // Resolved on each build; it is only needed once a layer exists for Place to run.
            s_terrainMask = LayerMask.GetMask("terrain");
            if (!s_hooked)
            {
                Canvas.willRenderCanvases += Place;
                s_hooked = true;
            }
        }

        /// <summary>
        /// Fills the parent completely, so children anchored at its bottom-left line up with screen
        /// positions.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>A hidden, non-raycasting sprite image under <paramref name="parent"/>.</summary>
        private static Item CreateItem(Transform parent, Sprite sprite, Color32 tint, float size)
        {
            // Anchored at the parent's bottom-left with a centred pivot, so setting the world
            // position centres the mark on its screen point.
            GameObject go = new GameObject("mark", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = sprite;
            image.color = tint;
            go.SetActive(false);
            return new Item { Go = go, Rect = rect, Image = image };
        }

        /// <summary>
        /// Knots beyond the selection list's length count as unselected.
        /// </summary>
        private static bool Selected(int knot)
        {
            return knot < s_selected.Count && s_selected[knot];
        }

        /// <summary>The rubber-band box: a faint gold wash with four thin gold edges, anchored
        /// at its bottom-left corner.</summary>
        private static RectTransform CreateMarquee(Transform parent)
        {
            GameObject go = new GameObject("marquee", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            Image wash = go.AddComponent<Image>();
            wash.raycastTarget = false;
            Color gold = ToolOverlay.Gold;
            wash.color = new Color(gold.r, gold.g, gold.b, 0.12f);
            Edge(rect, new Vector2(0f, 0f), new Vector2(1f, 0f), gold);
            Edge(rect, new Vector2(0f, 1f), new Vector2(1f, 1f), gold);
            Edge(rect, new Vector2(0f, 0f), new Vector2(0f, 1f), gold);
            Edge(rect, new Vector2(1f, 0f), new Vector2(1f, 1f), gold);
            go.SetActive(false);
            return rect;
        }

        /// <summary>
        /// A 1.5-unit stroke along one side of the box. A horizontal edge stretches across x
        /// through its anchors, and a vertical edge across y.
        /// </summary>
        private static void Edge(RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            GameObject go = new GameObject("edge", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            bool horizontal = anchorMin.y == anchorMax.y; // spans the parent on x
            rect.sizeDelta = horizontal ? new Vector2(0f, 1.5f) : new Vector2(1.5f, 0f);
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            image.color = color;
        }

        private static void PlaceMarquee()
        {
            if (s_marquee == null)
            {
                return;
            }

            bool want = s_marqueeFrom != null && s_marqueeTo != null;
            if (s_marquee.gameObject.activeSelf != want)
            {
                s_marquee.gameObject.SetActive(want);
            }

            if (!want)
            {
                return;
            }

            // The corners are normalised, so dragging in any direction gives a positive size.
            Vector2 lo = Vector2.Min(s_marqueeFrom.Value, s_marqueeTo.Value);
            Vector2 hi = Vector2.Max(s_marqueeFrom.Value, s_marqueeTo.Value);
            float stageScale = Mathf.Max(0.001f, s_marquee.transform.lossyScale.x);
            s_marquee.transform.position = new Vector3(lo.x, lo.y, 0f); // the rect's pivot is its bottom-left
            // For example, a 300 by 120 pixel drag at canvas scale 1.5 gives a rect of 200 by 80
            // UI units.
            s_marquee.sizeDelta = (hi - lo) / stageScale; // screen box size -> rect UI units
        }

        /// <summary>
        /// Null-tolerant, because the focus and hover items stay null until the layer is built.
        /// </summary>
        private static void SetVisible(Item item, bool visible)
        {
            if (item != null && item.Visible != visible && item.Go != null)
            {
                item.Visible = visible;
                item.Go.SetActive(visible);
            }
        }

        /// <summary>
        /// Runs before the canvases render each frame: skips when there is no ui-layer, nothing
        /// to mark or no camera; otherwise positions every knot mark (the focused knot takes the
        /// focus mark instead) and the hover ring at their projected screen points.
        /// </summary>
        private static void Place()
        {
            // Nothing to mark. The focus and hover marks keep whatever state Refresh last gave
            // them.
            if (s_uiRoot == null || (s_knots.Count == 0 && s_hover == null))
            {
                return;
            }

            // The game's own camera is preferred; Camera.main is the fallback when GameCamera is
            // not present.
            Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (camera == null)
            {
                return;
            }

            Vector3 eye = camera.transform.position;
            // Both bounds are checked because Refresh, which grows the pool, runs only on state
            // changes, while Place runs every frame.
            for (int i = 0; i < s_knots.Count && i < s_items.Count; i++)
            {
                bool focused = i == s_focused;
                // When focused, the plain mark is hidden and Put is skipped by short-circuit, so
                // only the reticle is drawn for that knot.
                SetVisible(s_items[i], !focused && Put(s_items[i], camera, eye, s_knots[i], dimOccluded: true));
                if (focused)
                {
                    SetVisible(s_focus, Put(s_focus, camera, eye, s_knots[i], dimOccluded: true));
                }
            }

            if (s_hover != null)
            {
                SetVisible(s_hoverItem, Put(s_hoverItem, camera, eye, s_hover.Value, dimOccluded: false));
            }
        }

        /// <summary>Positions one mark at a world point; false = hidden (beyond mark range or
        /// behind the camera).</summary>
        private static bool Put(Item item, Camera camera, Vector3 eye, Vector3 world, bool dimOccluded)
        {
            if (item.Go == null)
            {
                return false;
            }

            // Measured from the knot toward the eye, so a step along it is a step back toward the
            // camera.
            Vector3 toEye = eye - world;
            float distance = toEye.magnitude;
            if (distance > MarkDistance)
            {
                return false;
            }

            // Scaled screen point, matching the UI canvas; z is the depth along the camera's view,
            // which is negative behind it.
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, world);
            if (screen.z <= 0f)
            {
                return false; // behind the camera
            }

            item.Rect.position = new Vector3(screen.x, screen.y, 0f);
            item.Rect.localScale = Vector3.one * DistanceScale(distance);
            // Terrain between the eye and the knot dims the mark instead of hiding it. The ray
            // stops short of the knot so its own ground never counts as cover.
            float targetAlpha = 1f;
            // Stepping toward the eye by 0.5 units stops the ray short of the knot. The distance
            // guard avoids dividing by zero when the eye sits on the knot.
            if (dimOccluded && distance > OcclusionSlack
                && Physics.Linecast(eye, world + toEye * (OcclusionSlack / distance), s_terrainMask))
            {
                targetAlpha = OccludedAlpha;
            }

            Color color = item.Image.color;
            // Writes only on change, since assigning Image.color dirties the graphic and costs a
            // rebuild.
            if (!Mathf.Approximately(color.a, targetAlpha))
            {
                color.a = targetAlpha;
                item.Image.color = color;
            }

            return true;
        }

        // === Painted symbols: one white-and-ink sprite per purpose, tinted per mark through
        // Image.color. Each shape is layered from anti-aliased coverage of analytic distances
        // over the unit square.
        private static Sprite Symbol(bool reticle)
        {
            // Layers are applied back to front: tail, ring outline, ring, dot outline, dot, then
            // the ticks on top.
            return Paint((float u, float v, float r) =>
            {
                Color c = default;

                // (A) a faint outer tail that softens the silhouette, then the ring.
                c = Layer(c, Ink, 0.30f * Coverage(SymbolReach - r));

                // A ring at r = 0.76: the ink band is 0.34 wide and the white band 0.18 wide,
                // leaving an ink rim of 0.08 on each side.
                c = Layer(c, Ink, Coverage(0.17f - Mathf.Abs(r - 0.76f)));
                c = Layer(c, Color.white, Coverage(0.09f - Mathf.Abs(r - 0.76f)));

                // (B) the centre dot, smaller on the reticle, and the reticle's four ticks.
                float body = reticle ? 0.13f : 0.17f;
                // The dot's ink outline extends 0.09 past the white dot.
                c = Layer(c, Ink, Coverage(body + 0.09f - r));
                c = Layer(c, Color.white, Coverage(body - r));

                if (reticle)
                {
                    // The four ticks are one horizontal capsule mirrored in u and rotated by
                    // swapping the axes, running from 0.36 to 0.56 from the centre. The max merges
                    // them.
                    float white = Mathf.Max(
                        Mathf.Max(Tick(u, v, 0.36f, 0.56f, 0.045f),
                                  Tick(-u, v, 0.36f, 0.56f, 0.045f)),
                        Mathf.Max(Tick(v, u, 0.36f, 0.56f, 0.045f),
                                  Tick(-v, u, 0.36f, 0.56f, 0.045f)));
                    // The same ticks at double half-width form the ink outline under the white
                    // ones.
                    float halo = Mathf.Max(
                        Mathf.Max(Tick(u, v, 0.36f, 0.56f, 0.09f),
                                  Tick(-u, v, 0.36f, 0.56f, 0.09f)),
                        Mathf.Max(Tick(v, u, 0.36f, 0.56f, 0.09f),
                                  Tick(-v, u, 0.36f, 0.56f, 0.09f)));

                    c = Layer(c, Ink, halo);
                    c = Layer(c, Color.white, white);
                }

                return c;
            });
        }

        /// <summary>Hover ring: a thin white ring with an ink outline.</summary>
        private static Sprite HoverRing()
        {
            // The ink band is 0.18 wide around r = 0.88, with white 0.08 wide inside it, so the
            // whole ring stays within the unit square.
            return Paint((float u, float v, float r) =>
                Layer(Layer(default, Ink, Coverage(0.09f - Mathf.Abs(r - 0.88f))),
                    Color.white, Coverage(0.04f - Mathf.Abs(r - 0.88f))));
        }

        /// <summary>
        /// One horizontal stroke of the reticle: a capsule from (<paramref name="from"/>, 0) to
        /// (<paramref name="to"/>, 0) with round caps and half-width <paramref name="half"/>,
        /// returned as anti-aliased coverage.
        /// </summary>
        private static float Tick(float along, float across, float from, float to, float half = 0.045f)
        {
            // Clamping the position along the axis to the segment gives the closest point on it;
            // the distance to that point yields the rounded ends.
            float x = Mathf.Clamp(along, from, to);
            float dx = along - x;
            return Coverage(half - Mathf.Sqrt((dx * dx) + (across * across)));
        }

        /// <summary>
        /// Source-over composite of <paramref name="color"/> at <paramref name="amount"/> over
        /// <paramref name="under"/>, in straight (non-premultiplied) alpha.
        /// </summary>
        private static Color Layer(Color under, Color color, float amount)
        {
            float a = amount + (under.a * (1f - amount));
            // Both layers are fully transparent, and returning early avoids dividing by zero.
            if (a <= 0f)
            {
                return default;
            }

            float underWeight = under.a * (1f - amount) / a;
            float colorWeight = amount / a;
            return new Color(
                color.r * colorWeight + under.r * underWeight,
                color.g * colorWeight + under.g * underWeight,
                color.b * colorWeight + under.b * underWeight,
                a);
        }

        /// <summary>Coverage of a signed distance (positive inside): 1 half a texel inside, 0 half
        /// a texel outside, linear in between.</summary>
        private static float Coverage(float signedInside)
        {
            // For example, a signed distance of 1/128 (half a texel inside) gives 0.5 + 0.5 = 1,
            // and a distance of 0 gives 0.5.
            return Mathf.Clamp01((signedInside / SymbolPixel) + 0.5f);
        }

        /// <summary>
        /// Paints a <see cref="SymbolSize"/> square texture by evaluating <paramref name="shade"/>
        /// at every texel centre (u, v in -1..1, r = distance from the centre) and wraps it in a
        /// centred sprite.
        /// </summary>
        private static Sprite Paint(System.Func<float, float, float, Color> shade)
        {
            // No mipmaps; the texture is painted once, so Apply then frees the CPU copy with
            // makeNoLongerReadable.
            Texture2D tex = new Texture2D(SymbolSize, SymbolSize, TextureFormat.RGBA32, false) { name = "RiversAndLakes_KnotMark" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            const float Pixel = SymbolPixel;
            Color32[] pixels = new Color32[SymbolSize * SymbolSize];
            for (int y = 0; y < SymbolSize; y++)
            {
                for (int x = 0; x < SymbolSize; x++)
                {
                    // Texel centres: texel 0 maps to -1 + 1/128 and texel 127 to 1 - 1/128.
                    float u = ((x + 0.5f) * Pixel) - 1f; // relative to the texture's centre, ±1
                    float v = ((y + 0.5f) * Pixel) - 1f;
                    // Row-major with y up, the layout SetPixels32 expects; each float Color
                    // converts to Color32 implicitly.
                    pixels[(y * SymbolSize) + x] = shade(u, v, Mathf.Sqrt((u * u) + (v * v)));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            s_textures.Add(tex);
            return Sprite.Create(tex, new Rect(0f, 0f, SymbolSize, SymbolSize), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
