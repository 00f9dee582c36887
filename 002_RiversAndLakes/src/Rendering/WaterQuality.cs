/*
 * Keeps six water-rendering config rows (reflections, wave tessellation, simulation and its area,
 * caustics, surface detail) in step with a preset, and gives the renderer values derived from
 * them. Choosing Low, Medium, High or Ultra writes that tier's rows through SetRows. Editing any
 * row by hand turns the preset to Custom, unless SetRows is the one writing, which the s_applying
 * flag marks. Auto maps the game's applied shadow quality to Low, Medium or High. It reads that on
 * the game's settings-changed event, and LateTick retries until the first read ends. PushGlobals
 * sends the reflection and surface switches to the shaders as one global vector.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiversAndLakes.Rendering {

// Water rendering budget presets: reflections (screen and the nearest-lake mirror),
// tessellated wave detail, the camera-local ripple and flow simulation and its area,
// caustics and the full surface effects. Low, Medium, High and Ultra set the rows;
// Custom keeps them as set; Auto follows the game's own graphics preset through its
// applied shadow quality (GraphicsSettingsManager.GraphicsSettingsChanged).
internal static class WaterQuality {
    /// <summary>
    /// The row values one preset stands for; Tier builds one and SetRows copies it into the config
    /// entries field by field.
    /// </summary>
    internal struct Levels {
        public WaterReflections Reflections;
        public WaterWaveDetail WaveDetail;
        public WaterSimulation Simulation;
        public WaterSimulationArea SimulationArea;
        public bool Caustics;
        public WaterSurfaceDetail SurfaceDetail;
    }

    internal static ConfigEntry<WaterQualityPreset> Preset;
    internal static ConfigEntry<WaterReflections> Reflections;
    internal static ConfigEntry<WaterWaveDetail> WaveDetail;
    internal static ConfigEntry<WaterSimulation> Simulation;
    internal static ConfigEntry<WaterSimulationArea> SimulationArea;
    internal static ConfigEntry<bool> CausticsOn;
    internal static ConfigEntry<WaterSurfaceDetail> SurfaceDetail;

    private static readonly int QualityOffId = Shader.PropertyToID("_WwQualityOff");
    /// <summary>
    /// s_applying is true while SetRows writes rows. s_autoKnown turns true once a read of the
    /// game's settings has ended, by success or by exception. s_hooked records whether subscribing
    /// to the game's event worked, and only shows up in a warning.
    /// </summary>
    private static bool s_applying, s_autoKnown, s_hooked;
    /// <summary>
    /// High until the game's settings have been read; until then ApplyPreset does nothing for Auto,
    /// so the rows keep their saved values.
    /// </summary>
    private static WaterQualityPreset s_autoTier = WaterQualityPreset.High;

    /// <summary>
    /// Any value other than Low, Medium or Ultra falls through to the High rows, Auto and Custom
    /// included, though ApplyPreset never passes either of those.
    /// </summary>
    internal static Levels Tier(WaterQualityPreset tier) {
        switch (tier) {
            case WaterQualityPreset.Low:
                // A plain water surface: no reflections, tessellation, simulation, caustics or full surface effects.
                return new Levels {
                    Reflections = WaterReflections.Off,
                    WaveDetail = WaterWaveDetail.Off,
                    Simulation = WaterSimulation.Off,
                    SimulationArea = WaterSimulationArea.Small,
                    Caustics = false,
                    SurfaceDetail = WaterSurfaceDetail.Simple,
                };
            case WaterQualityPreset.Medium:
                return new Levels {
                    Reflections = WaterReflections.ScreenAndMirror,
                    WaveDetail = WaterWaveDetail.Low,
                    Simulation = WaterSimulation.Ripples,
                    SimulationArea = WaterSimulationArea.Medium,
                    Caustics = true,
                    SurfaceDetail = WaterSurfaceDetail.Simple,
                };
            case WaterQualityPreset.Ultra:
                return new Levels {
                    Reflections = WaterReflections.ScreenAndMirror,
                    WaveDetail = WaterWaveDetail.High,
                    Simulation = WaterSimulation.RipplesAndFlow,
                    SimulationArea = WaterSimulationArea.Large,
                    Caustics = true,
                    SurfaceDetail = WaterSurfaceDetail.Full,
                };
            default: // High
                return new Levels {
                    Reflections = WaterReflections.ScreenAndMirror,
                    WaveDetail = WaterWaveDetail.Medium,
                    Simulation = WaterSimulation.RipplesAndFlow,
                    SimulationArea = WaterSimulationArea.Medium,
                    Caustics = true,
                    SurfaceDetail = WaterSurfaceDetail.Full,
                };
        }
    }

    /// <summary>
    /// The order matters. The handlers are attached before ApplyPreset so its writes go through
    /// OnRowChanged. At startup Auto applies nothing, because s_autoKnown is still false.
    /// PushGlobals runs last because ApplyPreset can return without reaching SetRows.
    /// </summary>
    public static void BindConfig(ConfigFile config) {
        Preset = config.Bind("Graphics", "WaterQuality", WaterQualityPreset.Auto,
            "How much of the GPU plan water may use (also in the game's Settings > Graphics). " +
            "Auto follows the game's own graphics preset (its shadow quality: low / medium / high); " +
            "Low, Medium, High and Ultra set the rows below; Custom keeps them as set. " +
            "Changing a row below turns this to Custom.");
        Reflections = config.Bind("Graphics", "WaterReflections", WaterReflections.ScreenAndMirror,
            "What the water mirrors: Off = the sky probe only; Screen = what is on screen; " +
            "ScreenAndMirror = also the whole world in the nearest lake (a second view of the scene). " +
            "Set by WaterQuality unless it is Custom.");
        WaveDetail = config.Bind("Graphics", "WaterWaveDetail", WaterWaveDetail.Medium,
            "Geometry of the waves near the camera (GPU tessellation): Off = a plain 1 m mesh, Low / Medium / High = finer triangles " +
            "(0.7 / 0.35 / 0.2 m). Changing it rebuilds the loaded water. Set by WaterQuality unless it is Custom.");
        Simulation = config.Bind("Graphics", "WaterSimulation", WaterSimulation.RipplesAndFlow,
            "Camera-local water simulation: Ripples = wakes and splashes of swimmers, boats and falls; " +
            "RipplesAndFlow = also the water's own eddies and waves around rocks. Visual only. Set by WaterQuality unless it is Custom.");
        SimulationArea = config.Bind("Graphics", "WaterSimulationArea", WaterSimulationArea.Medium,
            "Size of the simulated area around the camera: Small / Medium / Large = 128 / 256 / 512 cells per side " +
            "(32 / 64 / 128 m at the default [LocalWaves] CellSize). Set by WaterQuality unless it is Custom.");
        CausticsOn = config.Bind("Graphics", "WaterCaustics", true,
            "The moving net of sunlight on the bed under the water (its strength: [Water] Caustics). " +
            "Set by WaterQuality unless it is Custom.");
        SurfaceDetail = config.Bind("Graphics", "WaterSurfaceDetail", WaterSurfaceDetail.Full,
            "Full = sun glints, bubble clouds under whitewater and light through wave crests; " +
            "Simple = without them. Set by WaterQuality unless it is Custom.");

        Preset.SettingChanged += (_, __) => ApplyPreset();
        Reflections.SettingChanged += OnRowChanged;
        WaveDetail.SettingChanged += OnRowChanged;
        Simulation.SettingChanged += OnRowChanged;
        SimulationArea.SettingChanged += OnRowChanged;
        CausticsOn.SettingChanged += OnRowChanged;
        SurfaceDetail.SettingChanged += OnRowChanged;
        HookVanilla();
        ApplyPreset();
        PushGlobals();
    }

    /// <summary>
    /// Before BindConfig has run, a null entry reads as the feature on, or as Medium for the sized
    /// rows.
    /// </summary>
    internal static bool ScreenReflections => Reflections == null || Reflections.Value != WaterReflections.Off;
    internal static bool LakeMirror => Reflections == null || Reflections.Value == WaterReflections.ScreenAndMirror;
    /// <summary>
    /// Metres per tessellated triangle edge, e.g. High gives 0.2 and Off gives 0.
    /// </summary>
    internal static float TessellationEdge =>
        (WaveDetail != null ? WaveDetail.Value : WaterWaveDetail.Medium) switch {
            WaterWaveDetail.Off => 0f,
            WaterWaveDetail.Low => 0.7f,
            WaterWaveDetail.High => 0.2f,
            _ => 0.35f,
        };
    /// <summary>
    /// Off has no case of its own and gets 32, the same as Medium.
    /// </summary>
    internal static float TessellationMaxFactor =>
        (WaveDetail != null ? WaveDetail.Value : WaterWaveDetail.Medium) switch {
            WaterWaveDetail.Low => 16f,
            WaterWaveDetail.High => 48f,
            _ => 32f,
        };
    internal static bool Ripples => Simulation == null || Simulation.Value != WaterSimulation.Off;
    internal static bool Flow => Simulation == null || Simulation.Value == WaterSimulation.RipplesAndFlow;
    /// <summary>
    /// Simulation cells per side of the camera-local area, e.g. Large gives 512.
    /// </summary>
    internal static int SimulationResolution =>
        (SimulationArea != null ? SimulationArea.Value : WaterSimulationArea.Medium) switch {
            WaterSimulationArea.Small => 128,
            WaterSimulationArea.Large => 512,
            _ => 256,
        };
    internal static bool Caustics => CausticsOn == null || CausticsOn.Value;
    internal static bool SurfaceFull => SurfaceDetail == null || SurfaceDetail.Value == WaterSurfaceDetail.Full;

    /// The tier Auto currently resolves to (from the game's own graphics preset).
    internal static WaterQualityPreset AutoTier => s_autoTier;

    /// Sets the quality rows from a level (Auto resolves through this).
    internal static void SetRows(Levels levels) {
        // The old flag value is saved and restored in finally rather than cleared, so a nested
        // call or a throwing setter leaves it as it was. Each assignment that changes a value
        // raises SettingChanged inside this block, so OnRowChanged sees s_applying set and leaves
        // the preset alone.
        bool was = s_applying;
        s_applying = true;
        try {
            Reflections.Value = levels.Reflections;
            WaveDetail.Value = levels.WaveDetail;
            Simulation.Value = levels.Simulation;
            SimulationArea.Value = levels.SimulationArea;
            CausticsOn.Value = levels.Caustics;
            SurfaceDetail.Value = levels.SurfaceDetail;
        } finally {
            s_applying = was;
        }
        // Pushed here as well in case no row changed and no handler pushed the globals.
        PushGlobals();
    }

    /// LateUpdate: React to the game's graphics preset until Auto has been read once.
    public static void LateTick() {
        // Once the first read has ended, further updates come only from the game's
        // settings-changed event.
        if (!s_autoKnown) RefreshAuto();
    }

    public static string Describe() {
        WaterQualityPreset preset = Preset != null ? Preset.Value : WaterQualityPreset.Auto;
        // E.g. "water quality: Auto (High, game settings not read yet); ..." before the first
        // read.
        return "[riversandlakes] water quality: " + preset
            + (preset == WaterQualityPreset.Auto ? $" ({s_autoTier}{(s_autoKnown ? "" : ", game settings not read yet")})" : "")
            + $"; reflections {Reflections?.Value}, wave detail {WaveDetail?.Value}, simulation {Simulation?.Value} "
            + $"({SimulationResolution} cells), caustics {(Caustics ? "on" : "off")}, surface {SurfaceDetail?.Value}";
    }

    private static void OnRowChanged(object sender, EventArgs args) {
        PushGlobals();
        // Setting Custom raises Preset's SettingChanged, and ApplyPreset then returns at once for
        // Custom, so the hand-edited rows stay as they are.
        if (!s_applying && Preset.Value != WaterQualityPreset.Custom) Preset.Value = WaterQualityPreset.Custom;
    }

    private static void ApplyPreset() {
        WaterQualityPreset preset = Preset.Value;
        // With Custom the rows are left untouched.
        if (preset == WaterQualityPreset.Custom) return;
        if (preset == WaterQualityPreset.Auto) {
            // While the game's settings are unknown, Auto leaves the rows as they are rather than
            // applying the High default.
            if (!s_autoKnown) return;
            preset = s_autoTier;
        }
        SetRows(Tier(preset));
    }

    internal static void PushGlobals() {
        // x is 1 when screen reflections are off and y is 1 when the surface is Simple; z and w
        // are always 0.
        Shader.SetGlobalVector(QualityOffId, new Vector4(
            ScreenReflections ? 0f : 1f,
            SurfaceFull ? 0f : 1f, 0f, 0f));
    }

    private static void HookVanilla() {
        try {
            // If subscribing throws, Auto can still be resolved once through the LateTick retry,
            // but later changes in the game's settings are not followed.
            GraphicsSettingsManager.GraphicsSettingsChanged += RefreshAuto;
            s_hooked = true;
        } catch (Exception e) {
            Plugin.Log.LogWarning($"[RiversAndLakes] water quality: could not follow the game's graphics settings ({e.Message}); Auto stays at {s_autoTier}");
        }
    }

    private static void RefreshAuto() {
        try {
            GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
            // Returning here leaves s_autoKnown false, so LateTick calls this again next frame.
            if (manager == null || !manager.m_isInitialized) return; // early menu callbacks: retried each LateUpdate
            // A shadow quality of 0 or below gives Low, 1 gives Medium, and 2 or more gives High;
            // Auto never picks Ultra.
            int shadow = manager.GetCurrentSettingsWithCurrentPresetApplied(false, false).m_shadowQuality;
            WaterQualityPreset tier = shadow <= 0 ? WaterQualityPreset.Low
                : shadow == 1 ? WaterQualityPreset.Medium
                : WaterQualityPreset.High;
            // The first successful read counts as a change even when the tier equals the High
            // default, so Auto's rows are applied once.
            bool changed = !s_autoKnown || tier != s_autoTier;
            s_autoKnown = true;
            s_autoTier = tier;
            // When the preset is not Auto, the tier is still stored, so switching to Auto later
            // applies it through ApplyPreset.
            if (changed && Preset.Value == WaterQualityPreset.Auto) {
                Plugin.Log.LogInfo($"[RiversAndLakes] water quality Auto: the game's shadow quality {shadow} -> {tier}");
                ApplyPreset();
            }
        } catch (Exception e) {
            // After a failure Auto keeps resolving to the stored tier, which is High unless an
            // earlier read succeeded.
            s_autoKnown = true; // don't retry every LateUpdate
            Plugin.Log.LogWarning($"[RiversAndLakes] water quality: could not read the game's graphics settings ({e.Message}); Auto stays at {s_autoTier}{(s_hooked ? "" : " (not hooked)")}");
        }
    }
}
}
