// Stand-in for the game's console window and chat: terminals with a window of their last lines.
using System;
using UnityEngine;
using UnityEngine.UI;

public class Console : Terminal
{
    public static Console instance;

    public RectTransform m_chatWindow;
    public Text m_output;
    public int m_visibleLines = 20;
    /// <summary>Called with every line the console prints.</summary>
    public Action<string> m_lineAdded;

    protected override void Awake()
    {
        instance = this;
        m_chatWindow = GameUI.Panel(GameUI.Root, "Console", new Vector2(800f, 400f));
        m_output = GameUI.Label(m_chatWindow, "Output", "");
        m_chatWindow.gameObject.SetActive(false);
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_chatWindow != null) Destroy(m_chatWindow.gameObject);
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;

    public void SetVisible(bool visible)
    {
        if (m_chatWindow != null) m_chatWindow.gameObject.SetActive(visible);
    }

    /// <summary>The frame Escape closed the window in; that Escape is used up.</summary>
    public int m_closedFrame = -1;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) SetVisible(!IsVisible());
        else if (IsVisible() && Input.GetKeyDown(KeyCode.Escape))
        {
            SetVisible(false);
            m_closedFrame = Time.frameCount;
        }
    }

    public void Print(string text) => AddString(text);

    protected override void UpdateDisplay()
    {
        if (m_output == null) return;
        int first = Math.Max(0, m_chatBuffer.Count - m_visibleLines);
        m_output.text = string.Join("\n", m_chatBuffer.GetRange(first, m_chatBuffer.Count - first));
    }

    internal void RaiseLine(string line) => m_lineAdded?.Invoke(line);
}

/// <summary>The chat: a terminal whose lines show in the corner; it has the keys only while typing.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    /// <summary>The chat shares the console's commands; it registers none of its own.</summary>
    protected override void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused;
}
