// Stand-in for the game's small singletons: the game root, post effects, reflections, light and terrain level of detail, settings.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The running game: present while a world is played.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>Set once the player left the world (logout); the session then ends.</summary>
    public bool m_shuttingDown;

    private void Awake() => instance = this;

    /// <summary>Leaves the world: the server saves it, then the network shuts down.</summary>
    public void Logout()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (ZNet.instance != null) ZNet.instance.Shutdown(ZNet.instance.IsServer());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The camera's post effects; the post-processing stack is modelled by its settings alone.</summary>
public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    public PostProcessing m_postProcessing;

    private void Awake()
    {
        instance = this;
        m_postProcessing = GetComponent<PostProcessing>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The post-processing behaviour: a profile with bloom, eye adaptation and fog.</summary>
    public class PostProcessing : MonoBehaviour
    {
        public Profile profile = new Profile();
        public EyeAdaptationComponent m_EyeAdaptation = new EyeAdaptationComponent();
        public FogComponent m_FogComponent = new FogComponent();
    }

    public class Profile
    {
        public BloomModel bloom = new BloomModel();
    }

    public class BloomModel
    {
        public bool enabled { get; set; } = true;
        public Settings settings { get; set; } = new Settings();

        public struct Settings
        {
            public BloomSettings bloom;
        }

        public struct BloomSettings
        {
            public float threshold;
            public float softKnee;
            /// <summary>The threshold in linear space.</summary>
            public float thresholdLinear => Mathf.Pow(threshold, 2.2f);
        }
    }

    public class EyeAdaptationComponent
    {
        public RenderTexture m_CurrentAutoExposure;
        public bool active { get; set; }
    }

    public class FogComponent
    {
        public bool active { get; set; }
    }
}

/// <summary>The reflection probe captures, one after another.</summary>
public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public ReflectionProbe m_current;
    public int m_renderID;
    public float m_interval = 3f;
    private float m_timer;

    private void Awake()
    {
        instance = this;
        m_current = GetComponent<ReflectionProbe>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_interval || m_current == null) return;
        m_timer = 0f;
        m_renderID++;
    }
}

/// <summary>A light switched by distance to the camera.</summary>
public class LightLod : MonoBehaviour
{
    public static int m_lightLimit = -1;

    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    private Light m_light;

    private void Awake() => m_light = GetComponent<Light>();

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (m_light == null || camera == null || !m_lightLod) return;
        m_light.enabled = Vector3.Distance(camera.transform.position, transform.position) < m_lightDistance;
    }
}

/// <summary>The distant ground: one coarse heightmap that follows the camera.</summary>
public class TerrainLod : MonoBehaviour
{
    public float m_terrainSize = 2048f;
    public int m_regionsPerAxis = 1;
    public float m_updateStepDistance = 256f;
    public Vector3 m_lastPoint = new Vector3(float.MaxValue, 0f, float.MaxValue);
    private Heightmap m_heightmap;

    private void Awake()
    {
        GameObject go = new GameObject("Terrain_Lod");
        go.transform.SetParent(transform, false);
        m_heightmap = go.AddComponent<Heightmap>();
        m_heightmap.m_isDistantLod = true;
        m_heightmap.m_width = 64;
        m_heightmap.m_scale = m_terrainSize / 64f;
    }

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || m_heightmap == null) return;
        Vector3 point = camera.transform.position;
        point.y = 0f;
        if (Vector3.Distance(point, m_lastPoint) < m_updateStepDistance) return;
        m_lastPoint = new Vector3(Mathf.Round(point.x / m_updateStepDistance) * m_updateStepDistance, 0f, Mathf.Round(point.z / m_updateStepDistance) * m_updateStepDistance);
        m_heightmap.transform.position = m_lastPoint;
        m_heightmap.Poke(0f, true);
    }
}

/// <summary>The client's terrain streaming state.</summary>
public static class ClientSideTerrain
{
    /// <summary>True while the client loads many zones at once; the stand-in streams zone by zone.</summary>
    public static bool TerrainBursting { get; set; }
}

/// <summary>The player's accessibility settings.</summary>
public static class Settings
{
    public static bool ReduceFlashingLights;
}

/// <summary>The graphics settings in force and their change event.</summary>
public class GraphicsSettingsManager
{
    public class GraphicsQualitySettings
    {
        public int m_shadowQuality = 2;
    }

    public static GraphicsSettingsManager Instance { get; } = new GraphicsSettingsManager();
    public static event Action GraphicsSettingsChanged;

    public bool m_isInitialized = true;
    private readonly GraphicsQualitySettings m_current = new GraphicsQualitySettings();

    public GraphicsQualitySettings GetCurrentSettingsWithCurrentPresetApplied(bool a, bool b) => m_current;

    public void SetShadowQuality(int quality)
    {
        m_current.m_shadowQuality = quality;
        GraphicsSettingsChanged?.Invoke();
    }
}

/// <summary>The loading-screen depth the game keeps while it saves or loads.</summary>
public static class SystemResourceManager
{
    private static int s_loadingDepth;

    public static bool IsInLoadingScreen => s_loadingDepth > 0;

    public static void PushIsInLoadingScreen() => s_loadingDepth++;

    public static void PopIsInLoadingScreen()
    {
        if (s_loadingDepth > 0) s_loadingDepth--;
    }
}
