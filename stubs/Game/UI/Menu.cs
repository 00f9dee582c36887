// Stand-in for the game's pause menu: Escape opens it; it offers Continue, Save, Logout and Quit.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;

    private void Awake()
    {
        instance = this;
        m_root = GameUI.Panel(GameUI.Root, "Menu", new Vector2(300f, 300f));
        GameUI.Button(m_root, "Continue", "Continue", Hide);
        GameUI.Button(m_root, "Save", "Save", () =>
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true);
        });
        GameUI.Button(m_root, "Settings", "Settings", () =>
        {
            Hide();
            if (Valheim.SettingsGui.GraphicsSettings.instance == null)
                new GameObject("GraphicsSettings").AddComponent<Valheim.SettingsGui.GraphicsSettings>();
        });
        GameUI.Button(m_root, "Logout", "Logout", () => Logout());
        GameUI.Button(m_root, "Quit", "Quit", () => Application.Quit());
        m_root.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_root != null) Destroy(m_root.gameObject);
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.gameObject.activeSelf;

    public void Show() => m_root.gameObject.SetActive(true);

    public void Hide() => m_root.gameObject.SetActive(false);

    /// <summary>Escape opens the menu, or closes it when open (unless another window has the key).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || (Console.instance != null && Console.instance.m_closedFrame == Time.frameCount)) return;
        if (IsVisible()) Hide();
        else if (!Console.IsVisible() && !Minimap.IsOpen() && (Hud.instance == null || !Hud.instance.IsPieceSelectionVisible())) Show();
    }

    /// <summary>Leaves the world: saves it (on the server) and ends the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        Hide();
        Game.instance?.Logout();
    }
}

/// <summary>The text entry dialog (used by signs and names); the stand-in never opens it.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The trader's window; the stand-in world has no trader.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The inventory window; the stand-in player carries nothing to show.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}
