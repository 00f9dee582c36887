// Stand-in for the game's map: textures of height, biome and forest drawn from the world generator; M opens it.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;
    public bool m_hasGenerated;
    public RectTransform m_largeRoot;
    public bool m_textInput;

    private void Awake()
    {
        instance = this;
        m_largeRoot = GameUI.Panel(GameUI.Root, "Map", new Vector2(Screen.width, Screen.height));
        GameUI.Label(m_largeRoot, "Title", "Map");
        m_largeRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_largeRoot != null) Destroy(m_largeRoot.gameObject);
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot != null && instance.m_largeRoot.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => instance != null && instance.m_textInput;

    private void Update()
    {
        if (!m_hasGenerated && WorldGenerator.instance != null) GenerateWorldMap();
        if (InTextInput() || Console.IsVisible() || Menu.IsVisible()) return;
        if (ZInput.GetButtonDown("Map")) m_largeRoot.gameObject.SetActive(!IsOpen());
        else if (IsOpen() && Input.GetKeyDown(KeyCode.Escape)) m_largeRoot.gameObject.SetActive(false);
    }

    /// <summary>Draws the three map textures, centred on the world's origin.</summary>
    public void GenerateWorldMap()
    {
        WorldGenerator generator = WorldGenerator.instance;
        int size = m_textureSize;
        m_mapTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        m_forestMaskTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        m_heightTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float half = size * m_pixelSize * 0.5f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float wx = x * m_pixelSize - half + m_pixelSize * 0.5f;
            float wz = y * m_pixelSize - half + m_pixelSize * 0.5f;
            float height = generator.GetHeight(wx, wz);
            Heightmap.Biome biome = generator.GetBiome(wx, wz);
            m_heightTexture.SetPixel(x, y, new Color(height, 0f, 0f, 1f));
            m_mapTexture.SetPixel(x, y, BiomeColor(biome));
            bool forest = biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Meadows && Mathf.Sin(wx * 0.01f) * Mathf.Sin(wz * 0.01f) > 0.5f;
            m_forestMaskTexture.SetPixel(x, y, new Color(forest ? 1f : 0f, 0f, 0f, 1f));
        }
        m_mapTexture.Apply();
        m_forestMaskTexture.Apply();
        m_heightTexture.Apply();
        m_hasGenerated = true;
    }

    private static Color BiomeColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.57f, 0.65f, 0.36f, 1f);
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.45f, 0.29f, 1f);
            case Heightmap.Biome.Swamp: return new Color(0.64f, 0.45f, 0.31f, 1f);
            case Heightmap.Biome.Mountain: return Color.white;
            case Heightmap.Biome.Plains: return new Color(0.91f, 0.85f, 0.47f, 1f);
            case Heightmap.Biome.AshLands: return new Color(0.69f, 0.19f, 0.06f, 1f);
            case Heightmap.Biome.DeepNorth: return new Color(0.85f, 0.9f, 1f, 1f);
            case Heightmap.Biome.Mistlands: return new Color(0.2f, 0.2f, 0.2f, 1f);
            default: return new Color(0.2f, 0.3f, 0.6f, 1f);
        }
    }
}
