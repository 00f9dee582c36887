// Stand-in for the game's popups: a stack of dialogs, the top one shown; a yes/no dialog with two buttons.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class PopupBase
{
    internal RectTransform m_window;

    internal abstract void Show();

    internal void Close()
    {
        if (m_window != null) UnityEngine.Object.Destroy(m_window.gameObject);
        m_window = null;
    }
}

public class YesNoPopup : PopupBase
{
    public string m_header;
    public string m_text;
    private readonly Action m_yes;
    private readonly Action m_no;

    /// <summary>
    /// In this stub localizeText and playSound are ignored: the header and text are shown exactly
    /// as given and no sound plays, while the game's popup localizes them when localizeText is
    /// true.
    /// </summary>
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool playSound = true)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }

    internal override void Show()
    {
        m_window = GameUI.Panel(GameUI.Root, "Popup", new Vector2(500f, 300f));
        GameUI.Label(m_window, "Header", m_header);
        GameUI.Label(m_window, "Text", m_text);
        GameUI.Button(m_window, "Yes", "Yes", () => m_yes?.Invoke());
        GameUI.Button(m_window, "No", "No", () => m_no?.Invoke());
    }
}

public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_stack = new List<PopupBase>();

    public static bool IsVisible() => s_stack.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (s_stack.Count > 0) s_stack[s_stack.Count - 1].Close();
        s_stack.Add(popup);
        popup.Show();
    }

    public static void Pop()
    {
        if (s_stack.Count == 0) return;
        s_stack[s_stack.Count - 1].Close();
        s_stack.RemoveAt(s_stack.Count - 1);
        if (s_stack.Count > 0) s_stack[s_stack.Count - 1].Show();
    }
}
