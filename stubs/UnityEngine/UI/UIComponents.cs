// Stand-in for the engine: UI components keep their state and run their events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; they live on RectTransforms.</summary>
    public class UIBehaviour : MonoBehaviour
    {
        internal override void OnStandInAdded()
        {
            if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject m_selected;

        /// <summary>The event system enabled last.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            // Only stores the object, unlike Unity's SetSelectedGameObject, which also sends a
            // deselect event to the old selection and a select event to the new one.
            m_selected = selected;
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string m_text = "";

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        /// <summary>Width of the longest line at an average glyph of 0.5 em.</summary>
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in m_text.Split('\n')) longest = Math.Max(longest, line.Length);
                // A fixed estimate from character count and fontSize, unlike Unity, which measures
                // the font's glyphs. For example, "abc\nde" at size 14 gives 3 * 14 * 0.5 = 21.
                return longest * fontSize * 0.5f;
            }
        }

        /// <summary>Line count times a line height of 1.15 em.</summary>
        internal float preferredHeight => m_text.Split('\n').Length * fontSize * 1.15f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_isOn;

        /// <summary>The check mark shown while on.</summary>
        public Graphic graphic { get; set; }

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                // Only the event is raised here. The check mark in graphic is never shown or
                // hidden, unlike Unity's Toggle, which fades it as isOn changes.
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_value;
        private float m_min;
        private float m_max = 1f;
        private bool m_wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform handleRect { get; set; }

        public float minValue
        {
            get => m_min;
            set
            {
                m_min = value;
                // Clamps silently. Unity's minValue and maxValue setters go through the notifying
                // setter, so a value moved by the new bound raises onValueChanged there.
                m_value = Clamp(m_value);
            }
        }

        public float maxValue
        {
            get => m_max;
            set
            {
                m_max = value;
                m_value = Clamp(m_value);
            }
        }

        public bool wholeNumbers
        {
            get => m_wholeNumbers;
            set
            {
                m_wholeNumbers = value;
                m_value = Clamp(m_value);
            }
        }

        /// <summary>Clamped to the range (rounded when whole numbers); a change raises onValueChanged.</summary>
        public float value
        {
            get => m_value;
            set
            {
                float v = Clamp(value);
                if (v == m_value) return;
                m_value = v;
                // Nothing moves. handleRect is never used, while Unity's Slider repositions its
                // handle and fill on every change.
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => m_value = Clamp(input);

        private float Clamp(float v)
        {
            v = Mathf.Clamp(v, Math.Min(m_min, m_max), Math.Max(m_min, m_max));
            return m_wholeNumbers ? (float)Math.Round(v) : v;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        public Direction direction { get; set; }
    }

    public class Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int>
        {
        }

        public class OptionData
        {
            public string text { get; set; }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int m_value;

        public List<OptionData> options { get; set; } = new List<OptionData>();

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>Shows the chosen option's text.</summary>
        public Text captionText { get; set; }

        /// <summary>Index of the chosen option; a change shows it in the caption and raises onValueChanged.</summary>
        public int value
        {
            get => m_value;
            set
            {
                int v = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (v == m_value) return;
                m_value = v;
                ShowValue();
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            m_value = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            ShowValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string o in options) this.options.Add(new OptionData(o));
            ShowValue();
        }

        private void ShowValue()
        {
            if (captionText != null) captionText.text = m_value >= 0 && m_value < options.Count ? options[m_value].text : "";
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2,
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_text = "";

        public string text
        {
            get => m_text;
            // Unlike Unity's InputField, setting text here raises no event and does no character
            // validation for contentType or lineType. Only characterLimit truncates.
            set => SetTextWithoutNotify(value);
        }

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }

        /// <summary>Whether the field has the keyboard: it is the event system's selection.</summary>
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public void SetTextWithoutNotify(string input)
        {
            string t = input ?? "";
            if (characterLimit > 0 && t.Length > characterLimit) t = t.Substring(0, characterLimit);
            m_text = t;
            if (textComponent != null) textComponent.text = t;
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2,
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool vertical { get; set; } = true;
        public bool horizontal { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Outline : UIBehaviour
    {
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite inputField;
            public Sprite knob;
            public Sprite checkmark;
            public Sprite dropdown;
            public Sprite mask;
        }

        private static GameObject Element(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A slider: Background, Fill Area/Fill and Handle Slide Area/Handle.</summary>
        public static GameObject CreateSlider(Resources resources)
        {
            GameObject root = Element("Slider", null);
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            GameObject background = Element("Background", root.transform);
            background.AddComponent<Image>().sprite = resources.background;
            GameObject fillArea = Element("Fill Area", root.transform);
            GameObject fill = Element("Fill", fillArea.transform);
            fill.AddComponent<Image>().sprite = resources.standard;
            GameObject handleArea = Element("Handle Slide Area", root.transform);
            GameObject handle = Element("Handle", handleArea.transform);
            Image handleImage = handle.AddComponent<Image>();
            handleImage.sprite = resources.knob;
            Slider slider = root.AddComponent<Slider>();
            // Unity's CreateSlider also assigns fillRect and handleRect and sets anchors and
            // colours. Here only targetGraphic is set, so handleRect stays null.
            slider.targetGraphic = handleImage;
            return root;
        }

        /// <summary>A scrollbar: Sliding Area/Handle.</summary>
        public static GameObject CreateScrollbar(Resources resources)
        {
            GameObject root = Element("Scrollbar", null);
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            root.AddComponent<Image>().sprite = resources.background;
            GameObject area = Element("Sliding Area", root.transform);
            GameObject handle = Element("Handle", area.transform);
            Image handleImage = handle.AddComponent<Image>();
            handleImage.sprite = resources.standard;
            Scrollbar bar = root.AddComponent<Scrollbar>();
            // Unity's CreateScrollbar also wires the scrollbar's handleRect, which this stub
            // Scrollbar does not have.
            bar.targetGraphic = handleImage;
            return root;
        }
    }
}
