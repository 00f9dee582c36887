// Stand-in for the library's GUI manager: front canvas, the game's fonts and colours, plain UI factories.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        /// <summary>Set by the library's Awake.</summary>
        public static GUIManager Instance { get; internal set; }

        /// <summary>The canvas object plug-ins put their UI under, drawn in front of the game's UI.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>The game's orange.</summary>
        public Color ValheimOrange { get; } = new Color(1f, 0.64f, 0.2f, 1f);

        public Font AveriaSerif { get; private set; }

        public Font AveriaSerifBold { get; private set; }

        /// <summary>Sprites for the engine's DefaultControls, so built controls look like the game's.</summary>
        public DefaultControls.Resources ValheimControlResources { get; private set; }

        private Sprite _panel;
        private Sprite _field;

        internal void CreateCanvases()
        {
            AveriaSerif = Resources.GetBuiltinResource<Font>("AveriaSerifLibre-Regular");
            AveriaSerifBold = Resources.GetBuiltinResource<Font>("AveriaSerifLibre-Bold");
            // The panel, field and knob sprites are plain 4x4 single-colour squares made here, not
            // the game's textured sprites that the library takes from the game's assets, so built
            // controls only roughly match the game's look.
            _panel = PlainSprite("woodpanel", new Color32(92, 62, 38, 255));
            _field = PlainSprite("field", new Color32(36, 28, 20, 255));
            Sprite knob = PlainSprite("knob", new Color32(235, 220, 190, 255));
            var resources = new DefaultControls.Resources();
            resources.standard = _field;
            resources.background = _field;
            resources.inputField = _field;
            resources.knob = knob;
            resources.checkmark = knob;
            resources.dropdown = knob;
            resources.mask = _field;
            ValheimControlResources = resources;

            if (CustomGUIFront == null)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                CustomGUIFront.AddComponent<Canvas>();
                UnityEngine.Object.DontDestroyOnLoad(CustomGUIFront);
            }
        }

        private static Sprite PlainSprite(string name, Color32 color)
        {
            var texture = new Texture2D(4, 4);
            var pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = color;
            texture.SetPixels32(pixels);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        private static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            if (parent != null)
                rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void Stretch(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>A panel: an image with the wood sprite, <paramref name="width"/> x <paramref name="height"/>.</summary>
        /// <param name="draggable">Whether the player may drag it around (the stand-in's panels stay put).</param>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // draggable is ignored in this stub and the panel never moves, while the library adds
            // a drag handler to the panel when draggable is true.
            var go = new GameObject("Woodpanel", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = _panel;
            image.color = Color.white;
            return go;
        }

        /// <summary>A Text object, optionally outlined and sized to its text.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline)
            {
                Outline line = go.AddComponent<Outline>();
                line.effectColor = outlineColor;
                line.effectDistance = new Vector2(1f, -1f);
            }
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        /// <summary>A Button with a background image and a centred Text child holding <paramref name="text"/>.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject("Button", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = _field;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;

            GameObject label = Child(go.transform, "Text");
            Stretch(label);
            Text t = label.AddComponent<Text>();
            t.text = text;
            t.font = AveriaSerifBold;
            t.fontSize = 16;
            t.color = ValheimOrange;
            t.alignment = TextAnchor.MiddleCenter;
            ApplyButtonStyle(button);
            return go;
        }

        /// <summary>A Toggle: a box with a check mark, and a Text label beside it.</summary>
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = new GameObject("Toggle", typeof(RectTransform));
            Place(go, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            Toggle toggle = go.AddComponent<Toggle>();

            GameObject box = Child(go.transform, "Background");
            Stretch(box);
            Image background = box.AddComponent<Image>();
            background.sprite = _field;
            toggle.targetGraphic = background;

            GameObject check = Child(box.transform, "Checkmark");
            Stretch(check);
            Image mark = check.AddComponent<Image>();
            mark.sprite = ValheimControlResources.checkmark;
            mark.color = ValheimOrange;
            toggle.graphic = mark;

            GameObject label = Child(go.transform, "Label");
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = new Vector2(1f, 0f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            labelRect.pivot = new Vector2(0f, 0.5f);
            labelRect.anchoredPosition = new Vector2(6f, 0f);
            labelRect.sizeDelta = new Vector2(200f, 0f);
            Text t = label.AddComponent<Text>();
            t.font = AveriaSerif;
            t.fontSize = 14;
            t.color = Color.white;
            t.alignment = TextAnchor.MiddleLeft;
            return go;
        }

        /// <summary>A Dropdown with a caption Text showing the chosen option.</summary>
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = new GameObject("Dropdown", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = _field;
            Dropdown dropdown = go.AddComponent<Dropdown>();
            dropdown.targetGraphic = image;

            GameObject label = Child(go.transform, "Label");
            Stretch(label);
            Text caption = label.AddComponent<Text>();
            caption.font = AveriaSerif;
            caption.fontSize = fontSize;
            caption.color = Color.white;
            caption.alignment = TextAnchor.MiddleLeft;
            dropdown.captionText = caption;
            return go;
        }

        /// <summary>An InputField with its text and placeholder Text children.</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = new GameObject("InputField", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = _field;
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = image;

            GameObject placeholder = Child(go.transform, "Placeholder");
            Stretch(placeholder);
            Text hint = placeholder.AddComponent<Text>();
            hint.text = placeholderText;
            hint.font = AveriaSerif;
            hint.fontSize = fontSize;
            hint.fontStyle = FontStyle.Italic;
            hint.color = new Color(1f, 1f, 1f, 0.5f);

            GameObject textObject = Child(go.transform, "Text");
            Stretch(textObject);
            Text text = textObject.AddComponent<Text>();
            text.font = AveriaSerif;
            text.fontSize = fontSize;
            text.color = Color.white;

            field.textComponent = text;
            field.placeholder = hint;
            field.contentType = contentType;
            return go;
        }

        /// <summary>
        /// Opens a colour picker named "ColorPicker" on the front canvas (closing an open one): R, G, B (and A with
        /// <paramref name="useAlpha"/>) sliders starting at <paramref name="original"/>, reporting each change to
        /// <paramref name="changed"/>; Ok reports the colour to <paramref name="done"/>, Cancel restores the
        /// original. See <see cref="GUI.ColorPicker"/>.
        /// </summary>
        public void CreateColorPicker(Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Color original, string message,
            Action<Color> changed, Action<Color> done, bool useAlpha = false)
        {
            GUI.ColorPicker.Open(this, anchorMin, anchorMax, position, original, message, changed, done, useAlpha);
        }

        /// <summary>Gives a button the game's look: tinted states and its label in the bold font.</summary>
        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            ColorBlock colors = button.colors;
            colors.normalColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            button.colors = colors;
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                text.font = AveriaSerifBold;
                text.fontSize = fontSize;
                text.color = ValheimOrange;
            }
        }

        /// <summary>Gives a slider the game's look, its handle <paramref name="handleSize"/> big.</summary>
        public void ApplySliderStyle(Slider slider, Vector2 handleSize)
        {
            foreach (Image image in slider.GetComponentsInChildren<Image>(true))
            {
                image.color = image.gameObject.name == "Handle" ? ValheimOrange : new Color(0.3f, 0.25f, 0.2f, 1f);
            }
            if (slider.handleRect != null)
                slider.handleRect.sizeDelta = handleSize;
        }

        /// <summary>Gives a scrollbar the game's look: a dark track and an orange handle.</summary>
        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            foreach (Image image in scrollbar.GetComponentsInChildren<Image>(true))
            {
                image.color = image.gameObject.name == "Handle" ? ValheimOrange : new Color(0.2f, 0.16f, 0.12f, 1f);
            }
        }
    }
}
