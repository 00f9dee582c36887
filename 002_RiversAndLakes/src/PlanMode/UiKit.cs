/*
 * Wraps the Jotunn GUIManager factories into small builders for plan-mode panels and controls, and
 * applies one fixed palette, fonts and layout sizing to them. Panel roots registered through
 * Pausable are kept in a static list of CanvasGroups, so SetInteractive can dim and disable all of
 * them at once. Destroyed roots are pruned from that list lazily. Buttons, list rows, toggles and
 * dropdowns clear the EventSystem selection before running their handler. Sizing goes through
 * LayoutElement values inside horizontal or vertical groups that control child sizes. Check Ready
 * before building, because Panel and Label dereference GUIManager.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace RiversAndLakes.PlanMode
{
    internal static class UiKit
    {
        public static GUIManager Gui => GUIManager.Instance;

        public static readonly Color Beige = new Color32(241, 225, 194, 255);
        public static readonly Color Muted = new Color32(188, 167, 128, 255);
        public static readonly Color Gold = new Color32(255, 210, 74, 255);
        public static readonly Color Error = new Color32(255, 93, 77, 255);
        public static readonly Color Warn = new Color32(255, 179, 59, 255);
        public static readonly Color River = new Color32(108, 188, 255, 255);
        public static readonly Color Lake = new Color32(63, 202, 180, 255);
        public static readonly Color Fall = new Color32(255, 143, 58, 255);
        public static readonly Color Link = new Color32(243, 230, 200, 255);
        static readonly Color KeyCapFill = new Color32(234, 216, 180, 255);
        static readonly Color KeyCapInk = new Color32(42, 29, 18, 255);
        static readonly Color ErrorFill = new Color32(90, 26, 18, 192);
        static readonly Color WarnFill = new Color32(74, 54, 16, 192);
        static readonly Color RowFill = new Color32(31, 23, 16, 192);
        public static Color Orange => GUIManager.Instance.ValheimOrange;
        static readonly List<CanvasGroup> s_roots = new List<CanvasGroup>();

        /// <summary>
        /// Panel parents to CustomGUIFront, so building before both exist would throw.
        /// </summary>
        public static bool Ready => GUIManager.Instance != null && GUIManager.CustomGUIFront != null;

        public static RectTransform Panel(string name, Vector2 anchor, Vector2 offset, float width, float height)
        {
            GameObject go = Gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, anchor, anchor, offset, width, height, false);
            go.name = name;

            RectTransform rect = (RectTransform)go.transform;
            // The pivot matches the anchor, so the offset is measured from the same corner. For
            // example, anchor (1,0) with offset (-10,10) puts the panel's bottom-right corner 10
            // units in from the screen's bottom-right.
            rect.pivot = anchor;
            rect.anchoredPosition = offset;

            Pausable(rect);
            return rect;
        }

        public static void Pausable(RectTransform root)
        {
            CanvasGroup existing = root.GetComponent<CanvasGroup>();
            // An existing CanvasGroup is reused. Registering the same root twice adds a second
            // entry, which SetInteractive's equality check then skips.
            s_roots.Add(existing != null ? existing : root.gameObject.AddComponent<CanvasGroup>());
        }

        public static void SetInteractive(bool on)
        {
            // Iterating backwards lets destroyed groups, which compare equal to null in Unity, be
            // removed without skipping the next entry.
            for (int i = s_roots.Count - 1; i >= 0; i--)
            {
                CanvasGroup g = s_roots[i];
                if (g == null) { s_roots.RemoveAt(i); continue; }
                // Groups already in the requested state are left alone. Disabled roots are drawn
                // at half alpha and stop blocking raycasts.
                if (g.interactable == on) continue;

                g.interactable = on;
                g.blocksRaycasts = on;
                g.alpha = on ? 1f : 0.5f;
            }
        }

        public static bool Contains(RectTransform rect, Vector2 screen)
        {
            // Inactive or null rects never contain the point, so hidden panels don't swallow
            // screen positions.
            return rect != null && rect.gameObject.activeInHierarchy &&
                   RectTransformUtility.RectangleContainsScreenPoint(rect, screen);
        }

        public static RectTransform Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static void Stretch(RectTransform rect, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Arguments are insets from each edge. Right and top are negated because offsetMax is
            // measured from the top-right corner. For example, Stretch(r, 4, 4, 4, 4) gives
            // offsetMin (4,4) and offsetMax (-4,-4).
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// -1 means "unset" for LayoutElement, so the defaults clear the fixed height and width.
        /// Repeated calls on one component overwrite the same element.
        /// </summary>
        public static LayoutElement Layout(Component component, float height = -1f, float width = -1f, float flexibleWidth = -1f)
        {
            LayoutElement element = component.GetComponent<LayoutElement>();
            if (element == null)
                element = component.gameObject.AddComponent<LayoutElement>();

            element.preferredHeight = height;
            element.minHeight = height;
            // An explicit width wins. Otherwise a positive flexible width sets the preferred width
            // to 0, so the element grows only from leftover space. Layout(texts, flexibleWidth:
            // 1f) yields preferred 0, min -1, flexible 1.
            element.preferredWidth = width >= 0f ? width : (flexibleWidth > 0f ? 0f : -1f);
            element.minWidth = width;
            element.flexibleWidth = flexibleWidth;
            return element;
        }

        public static HorizontalLayoutGroup HorizontalGroup(GameObject go, float spacing,
            RectOffset padding = null, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.padding = padding ?? new RectOffset();
            group.childAlignment = alignment;
            // Children are sized by their LayoutElement values and are not stretched, so a row
            // packs its items at their preferred widths.
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            return group;
        }

        public static VerticalLayoutGroup VerticalGroup(GameObject go, float spacing, RectOffset padding = null)
        {
            VerticalLayoutGroup group = go.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.padding = padding ?? new RectOffset();
            group.childAlignment = TextAnchor.UpperLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            // Unlike rows, columns stretch every child to the full width.
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        public static RectTransform Row(Transform parent, float height, float spacing = 6f)
        {
            RectTransform row = Child(parent, "Row");
            HorizontalGroup(row.gameObject, spacing);
            Layout(row, height);
            return row;
        }

        public static Text Label(Transform parent, string text, int size, Color color,
            bool bold = false, TextAnchor alignment = TextAnchor.MiddleLeft, bool outline = true)
        {
            // The text rect starts 100 wide and size+8 tall. Horizontal overflow keeps long text
            // from being clipped. Turning off raycastTarget lets clicks pass through labels to the
            // controls behind them.
            Text t = Gui.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                bold ? Gui.AveriaSerifBold : Gui.AveriaSerif, size, color, outline, Color.black, 100f, size + 8f, false)
                .GetComponent<Text>();
            t.alignment = alignment;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.raycastTarget = false;
            return t;
        }

        public static Button Button(Transform parent, string text, float width, float height, Action onClick, int fontSize = 14)
        {
            Button button = Gui.CreateButton(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height)
                .GetComponent<Button>();
            Gui.ApplyButtonStyle(button, fontSize);
            // Selection is cleared before the handler runs, so the clicked button does not stay
            // selected afterwards.
            button.onClick.AddListener(delegate { ClearSelection(); onClick(); });
            Layout(button, height, width);
            return button;
        }

        /// <summary>
        /// The search includes inactive children.
        /// </summary>
        public static Text ButtonText(this Button button) => button.GetComponentInChildren<Text>(true);

        public static Button ListRow(Transform parent, string title, string subtitle, string right, Color titleColor, Action onClick)
        {
            RectTransform row = Child(parent, "ListRow");
            Image fill = row.gameObject.AddComponent<Image>();
            fill.color = RowFill;

            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            ColorBlock colors = button.colors;
            // The tint multiplies the RowFill colour, so components above 1 brighten the row on
            // hover and 0.8 darkens it when pressed.
            colors.highlightedColor = new Color(1.4f, 1.2f, 0.9f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            button.onClick.AddListener(delegate { ClearSelection(); onClick(); });

            // RectOffset takes left, right, top, bottom.
            HorizontalGroup(row.gameObject, 6f, new RectOffset(8, 8, 4, 4));

            RectTransform texts = Child(row, "Texts");
            VerticalGroup(texts.gameObject, 0f);
            // The text column takes all flexible width, which pushes the optional right-hand text
            // to the row's right edge.
            Layout(texts, flexibleWidth: 1f);
            Label(texts, title, 14, titleColor);
            if (!string.IsNullOrEmpty(subtitle)) Label(texts, subtitle, 12, Muted);

            if (!string.IsNullOrEmpty(right))
            {
                Text rightText = Label(row, right, 13, Gold, alignment: TextAnchor.MiddleRight);
                // The right-hand text wraps instead of overflowing, because it sits beside a
                // flexible column.
                rightText.horizontalOverflow = HorizontalWrapMode.Wrap;
            }

            return button;
        }

        public static void Banner(Transform parent, string text, bool error)
        {
            RectTransform banner = Child(parent, "Banner");
            Image fill = banner.gameObject.AddComponent<Image>();
            fill.color = error ? ErrorFill : WarnFill;
            HorizontalGroup(banner.gameObject, 6f, new RectOffset(8, 8, 5, 5), TextAnchor.UpperLeft);
            // The marker gets a fixed 12-unit column, and the message takes the rest and wraps at
            // the row width.
            Layout(Label(banner, "!", 15, error ? Error : Warn, true, TextAnchor.UpperCenter), width: 12f);
            Layout(Label(banner, text, 13, Beige, false, TextAnchor.UpperLeft), flexibleWidth: 1f);
        }

        public static RectTransform KeyCap(Transform parent, string key, int size = 12)
        {
            RectTransform cap = Child(parent, "Key");
            Image fill = cap.gameObject.AddComponent<Image>();
            fill.color = KeyCapFill;
            HorizontalGroup(cap.gameObject, 0f, new RectOffset(5, 5, 2, 2), TextAnchor.MiddleCenter);
            Text text = Label(cap, key, size, KeyCapInk, true, TextAnchor.MiddleCenter, false);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The cap height follows the font size. The default size 12 gives a 20-unit cap.
            Layout(cap, size + 8f);
            return cap;
        }

        public static Slider Slider(Transform parent, float min, float max, float value, Action<float> onChange)
        {
            GameObject go = DefaultControls.CreateSlider(Gui.ValheimControlResources);
            go.transform.SetParent(parent, false);
            Slider slider = go.GetComponent<Slider>();
            Gui.ApplySliderStyle(slider, new Vector2(14f, 18f));
            slider.minValue = min;
            slider.maxValue = max;
            // The value is clamped into the range and set without notify, so onChange never fires
            // during construction. Toggle, Input and Dropdown follow the same pattern.
            slider.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            // Unlike buttons and toggles, dragging a slider does not clear the selection.
            slider.onValueChanged.AddListener(delegate (float v) { onChange(v); });
            Layout(slider, 18f);
            return slider;
        }

        public static Toggle Toggle(Transform parent, string text, bool on, Action<bool> onChange)
        {
            GameObject go = Gui.CreateToggle(parent, 20f, 20f);
            Toggle toggle = go.GetComponent<Toggle>();
            toggle.SetIsOnWithoutNotify(on);
            toggle.onValueChanged.AddListener(delegate (bool v) { ClearSelection(); onChange(v); });
            Text label = go.GetComponentInChildren<Text>(true);
            // Text is applied only if the toggle prefab has a Text child. Otherwise the toggle has
            // no caption.
            if (label != null)
            {
                label.text = text;
                label.font = Gui.AveriaSerif;
                label.fontSize = 13;
                label.color = Muted;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            Layout(toggle, 22f);
            return toggle;
        }

        public static InputField Input(Transform parent, string text, string placeholder, float width, float height, int fontSize, int characterLimit, Action<string> onEndEdit)
        {
            InputField field = Gui.CreateInputField(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                InputField.ContentType.Standard, placeholder, fontSize, width, height).GetComponent<InputField>();
            field.characterLimit = characterLimit;
            field.lineType = InputField.LineType.SingleLine;
            // Null text becomes empty, and onEndEdit is not triggered by this initial value.
            field.SetTextWithoutNotify(text ?? string.Empty);
            field.onEndEdit.AddListener(delegate (string v) { onEndEdit(v); });
            // The given width is the preferred width, and flexible 1 lets the field grow into
            // spare row space.
            Layout(field, height, width, 1f);
            return field;
        }

        public static Dropdown Dropdown(Transform parent, List<string> options, int index, float width, Action<int> onChange)
        {
            Dropdown drop = Gui.CreateDropDown(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                14, width, 28f).GetComponent<Dropdown>();
            drop.AddOptions(options);
            drop.SetValueWithoutNotify(index);
            drop.onValueChanged.AddListener(delegate (int v) { ClearSelection(); onChange(v); });
            Layout(drop, 28f, width);
            return drop;
        }

        public static bool IsExpanded(Dropdown dropdown)
        {
            // Unity's Dropdown creates a child named "Dropdown List" only while its list is open,
            // so finding that child means the dropdown is expanded.
            return dropdown != null && dropdown.transform.Find("Dropdown List") != null;
        }

        public static void ClearSelection()
        {
            EventSystem es = EventSystem.current;
            // Does nothing when there is no EventSystem or nothing is selected.
            if (es != null && es.currentSelectedGameObject != null)
                es.SetSelectedGameObject(null);
        }

        public static void Destroy(ref RectTransform rect)
        {
            // Unity destroys the object at the end of the frame. Nulling the caller's reference
            // makes later checks treat it as gone at once. Its CanvasGroup entry, if any, is
            // pruned by SetInteractive.
            if (rect != null) UnityEngine.Object.Destroy(rect.gameObject);
            rect = null;
        }
    }
}
