// Stand-in helper: builds the game's plain UI objects (panels, labels, buttons) under one canvas.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class GameUI
{
    private static GameObject s_canvas;

    /// <summary>The canvas every game window hangs under.</summary>
    public static Transform Root
    {
        get
        {
            if (s_canvas == null)
            {
                s_canvas = new GameObject("GUI", typeof(RectTransform));
                s_canvas.AddComponent<Canvas>();
                RectTransform rect = (RectTransform)s_canvas.transform;
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            }
            return s_canvas.transform;
        }
    }

    public static RectTransform Panel(Transform parent, string name, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        return rect;
    }

    public static Text Label(Transform parent, string name, string text)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text label = go.AddComponent<Text>();
        label.text = text;
        ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 30f);
        return label;
    }

    public static Button Button(Transform parent, string name, string text, UnityAction onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 40f);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        Label(go.transform, "Text", text);
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }
}
