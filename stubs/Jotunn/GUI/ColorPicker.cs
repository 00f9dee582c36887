// Stand-in for the library's colour picker: one at a time on the front canvas, with sliders, Ok and Cancel.
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.GUI
{
    /// <summary>
    /// The open colour picker (made by <see cref="GUIManager.CreateColorPicker"/>): an object named "ColorPicker"
    /// under <see cref="GUIManager.CustomGUIFront"/> while it is open.
    /// </summary>
    public static class ColorPicker
    {
        private static GameObject s_picker;
        private static Color s_original;
        private static Color s_color;
        private static Action<Color> s_changed;
        private static Action<Color> s_done;
        private static Image s_swatch;

        /// <summary>Closes the open picker, if any, restoring its original colour; the done callback is not called.</summary>
        public static void Cancel()
        {
            if (s_picker == null)
                return;
            Action<Color> changed = s_changed;
            Color original = s_original;
            Close();
            changed?.Invoke(original);
        }

        internal static void Open(GUIManager gui, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Color original,
            string message, Action<Color> changed, Action<Color> done, bool useAlpha)
        {
            Cancel();
            s_original = original;
            s_color = original;
            s_changed = changed;
            s_done = done;

            int rows = useAlpha ? 4 : 3;
            float height = 130f + rows * 34f;
            GameObject panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, anchorMin, anchorMax, position,
                320f, height, false);
            panel.name = "ColorPicker";
            s_picker = panel;

            gui.CreateText(message, panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f),
                gui.AveriaSerifBold, 18, gui.ValheimOrange, true, Color.black, 280f, 30f, false);

            GameObject swatch = new GameObject("Swatch", typeof(RectTransform));
            var swatchRect = (RectTransform)swatch.transform;
            swatchRect.SetParent(panel.transform, false);
            swatchRect.anchorMin = new Vector2(0.5f, 1f);
            swatchRect.anchorMax = new Vector2(0.5f, 1f);
            swatchRect.anchoredPosition = new Vector2(0f, -62f);
            swatchRect.sizeDelta = new Vector2(260f, 28f);
            s_swatch = swatch.AddComponent<Image>();
            s_swatch.color = original;

            string[] names = { "R", "G", "B", "A" };
            for (int i = 0; i < rows; i++)
            {
                int channel = i;
                float y = -100f - i * 34f;
                gui.CreateText(names[i], panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, y),
                    gui.AveriaSerifBold, 16, Color.white, true, Color.black, 24f, 24f, false);
                GameObject sliderObject = DefaultControls.CreateSlider(gui.ValheimControlResources);
                sliderObject.name = "Slider" + names[i];
                var sliderRect = (RectTransform)sliderObject.transform;
                sliderRect.SetParent(panel.transform, false);
                sliderRect.anchorMin = new Vector2(0f, 1f);
                sliderRect.anchorMax = new Vector2(0f, 1f);
                sliderRect.anchoredPosition = new Vector2(170f, y);
                sliderRect.sizeDelta = new Vector2(240f, 20f);
                Slider slider = sliderObject.GetComponent<Slider>();
                gui.ApplySliderStyle(slider, new Vector2(14f, 18f));
                slider.minValue = 0f;
                slider.maxValue = 1f;
                slider.SetValueWithoutNotify(channel == 0 ? original.r : channel == 1 ? original.g : channel == 2 ? original.b : original.a);
                slider.onValueChanged.AddListener(v => SetChannel(channel, v));
            }

            GameObject ok = gui.CreateButton("OK", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(-70f, 30f), 120f, 32f);
            ok.GetComponent<Button>().onClick.AddListener(Ok);
            GameObject cancel = gui.CreateButton("Cancel", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(70f, 30f), 120f, 32f);
            cancel.GetComponent<Button>().onClick.AddListener(Cancel);
        }

        private static void SetChannel(int channel, float value)
        {
            if (s_picker == null)
                return;
            switch (channel)
            {
                case 0: s_color.r = value; break;
                case 1: s_color.g = value; break;
                case 2: s_color.b = value; break;
                default: s_color.a = value; break;
            }
            s_swatch.color = s_color;
            s_changed?.Invoke(s_color);
        }

        private static void Ok()
        {
            if (s_picker == null)
                return;
            Action<Color> done = s_done;
            Color color = s_color;
            Close();
            done?.Invoke(color);
        }

        private static void Close()
        {
            GameObject picker = s_picker;
            s_picker = null;
            s_changed = null;
            s_done = null;
            s_swatch = null;
            picker.SetActive(false);
            UnityEngine.Object.Destroy(picker);
        }
    }
}
