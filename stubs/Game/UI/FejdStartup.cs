// Stand-in for the game's start screen: the new-world dialog (name and seed) that makes and saves a world.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    /// <summary>Where worlds are kept; set by the start program.</summary>
    public static string s_worldFolder = ".";

    public World m_world;
    public RectTransform m_startPanel;
    public RectTransform m_newWorldPanel;
    public InputField m_newWorldName;
    public InputField m_newWorldSeed;
    public GameObject m_settingsPrefab;
    public Color m_toggleColor = new Color(1f, 0.63f, 0.24f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // The panels, fields and buttons are built in code here; the game's start screen takes
        // them ready-made from its scene.
        m_startPanel = GameUI.Panel(GameUI.Root, "StartGui", new Vector2(Screen.width, Screen.height));
        GameUI.Button(m_startPanel, "New", "New world", OnWorldNew);
        m_newWorldPanel = GameUI.Panel(m_startPanel, "NewWorld", new Vector2(600f, 400f));
        GameUI.Label(m_newWorldPanel, "Title", "New world");
        m_newWorldName = InputField(m_newWorldPanel, "WorldName");
        m_newWorldSeed = InputField(m_newWorldPanel, "Seed");
        GameUI.Button(m_newWorldPanel, "Done", "Create", () => OnNewWorldDone(false));
        GameUI.Button(m_newWorldPanel, "Cancel", "Cancel", () => m_newWorldPanel.gameObject.SetActive(false));
        m_newWorldPanel.gameObject.SetActive(false);
        m_settingsPrefab = BuildSettingsPrefab();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_settingsPrefab != null) Destroy(m_settingsPrefab);
        if (m_startPanel != null) Destroy(m_startPanel.gameObject);
    }

    private static InputField InputField(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 30f);
        InputField field = go.AddComponent<InputField>();
        field.textComponent = GameUI.Label(go.transform, "Text", "");
        return field;
    }

    /// <summary>The settings window's template: holds a complete drop-down (caption, template and item text inside it).</summary>
    private static GameObject BuildSettingsPrefab()
    {
        GameObject prefab = new GameObject("Settings", typeof(RectTransform));
        prefab.SetActive(false);
        GameObject dropdownGo = new GameObject("Dropdown", typeof(RectTransform));
        dropdownGo.transform.SetParent(prefab.transform, false);
        TMP_Dropdown dropdown = dropdownGo.AddComponent<TMP_Dropdown>();
        GameObject caption = new GameObject("Label", typeof(RectTransform));
        caption.transform.SetParent(dropdownGo.transform, false);
        dropdown.captionText = caption.AddComponent<TextMeshProUGUI>();
        GameObject template = new GameObject("Template", typeof(RectTransform));
        template.transform.SetParent(dropdownGo.transform, false);
        template.SetActive(false);
        dropdown.template = (RectTransform)template.transform;
        GameObject item = new GameObject("Item", typeof(RectTransform));
        item.transform.SetParent(template.transform, false);
        item.AddComponent<Toggle>();
        GameObject itemLabel = new GameObject("Item Label", typeof(RectTransform));
        itemLabel.transform.SetParent(item.transform, false);
        dropdown.itemText = itemLabel.AddComponent<TextMeshProUGUI>();
        return prefab;
    }

    /// <summary>Opens the new-world dialog with a fresh name and seed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldNew()
    {
        m_newWorldPanel.gameObject.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = RandomSeed();
    }

    private static string RandomSeed()
    {
        const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        char[] seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = letters[Random.Range(0, letters.Length)];
        return new string(seed);
    }

    /// <summary>Makes the world from the dialog's name and seed and saves its metadata; an empty or taken name is refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldDone(bool forceLocal)
    {
        string name = m_newWorldName.text.Trim();
        string seed = m_newWorldSeed.text.Trim();
        if (name.Length < 3 || World.LoadWorld(name, s_worldFolder) != null) return;
        // forceLocal is ignored, so the world always goes to s_worldFolder; the game uses this
        // flag to keep a new world in local storage rather than the cloud.
        World world = new World(name, seed, s_worldFolder);
        world.SaveWorldMetaData();
        m_world = world;
        m_newWorldPanel.gameObject.SetActive(false);
    }
}
