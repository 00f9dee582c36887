using BepInEx.Configuration;
using UnityEngine;

namespace RiversAndLakes.Rendering {

/// WaterOptics: how you look into plan water. It sets how far the bed and banks show through the
/// river or lake surface, how murky the shallows near the banks get, and how blue the water is
/// instead of the milky light green the game's own colours give rivers and lakes above sea level.
/// The main knob is Visibility: after that many metres of water along the view about 95% of what
/// lies behind the surface is hidden. Visibility = 0 turns the fade off and Valheim's own fade
/// (tuned for the deep sea) comes back. Everything is pushed to the shaders as global values.
internal static class WaterOptics {
    // Extinction per metre is this divided by Visibility, so e^-3 (about 5%) of the bed light is
    // left after Visibility metres of water. A lower `Visibility` means murkier water.
    private const float ExtinctionPerVisibility = 3f;

    /// The strongest shore murk the shaders get; ShoreMurk is clamped to it.
    public const float MaxShoreMurk = 2f;

    /// <summary>
    /// Config entries stay null until BindConfig runs, so every reader below checks for null and
    /// falls back to a default.
    /// </summary>
    internal static ConfigEntry<float> Visibility;
    internal static ConfigEntry<float> DepthTint;
    internal static ConfigEntry<float> DefaultBlueness;
    internal static ConfigEntry<float> ShoreMurk;
    /// <summary>
    /// Property ids are hashed once here; the names must match the shader globals exactly or the
    /// values are silently dropped.
    /// </summary>
    private static readonly int OpticsProperty = Shader.PropertyToID("_WwOptics");
    private static readonly int BlueDeepProperty = Shader.PropertyToID("_WwBlueDeep");
    private static readonly int BlueShallowProperty = Shader.PropertyToID("_WwBlueShallow");
    private static readonly int ShoreMurkProperty = Shader.PropertyToID("_WwShoreMurk");

    /// The clear freshwater blues for deep and shallow plan water, pushed to the shaders every frame.
    internal static readonly Color BlueDeep = new Color(0.07f, 0.18f, 0.30f);
    internal static readonly Color BlueShallow = new Color(0.16f, 0.2f, 0.22f);

    public static void BindConfig(ConfigFile config) {
        // The range lets 0 through as the off switch; any other value under 0.25 is raised to 0.25
        // when pushed.
        Visibility = config.Bind("Water", "Visibility", 5f, new ConfigDescription(
            "How far you can see through plan water, in metres of water along the view: after this distance ~95% of the river bed (or anything else behind the surface) is hidden, and half of it after roughly a quarter of that distance. Lower = murkier. 0 = vanilla's fade (tuned for the deep sea; very clear over shallow rivers).",
            new AcceptableValueRange<float>(0f, 40f)));
        DepthTint = config.Bind("Water", "DepthTint", 1f, new ConfigDescription(
            "How strongly things seen through deeper water take on the water's colour (the colours the water is dark in fade first). 0 = neutral grey fade.",
            new AcceptableValueRange<float>(0f, 2f)));
        DefaultBlueness = config.Bind("Water", "DefaultBlueness", 1f, new ConfigDescription(
            "How blue plan water is. 0 = the game's own water colours, which turn a milky light green on rivers and lakes above sea level (meadows, hills); 1 = clear freshwater blue. Ashlands water colours are unaffected.",
            new AcceptableValueRange<float>(0f, 1f)));
        ShoreMurk = config.Bind("Water", "ShoreMurk", 1f, new ConfigDescription(
            "Silt stirred up near the banks: where wind or a current pushing into the bank agitates shallow water, it turns cloudier and a lighter grey-brown, fading out a few metres from the shore and with depth (calm water at a calm shore stays clear). 0 = off, 1 = the default, 2 = strong.",
            new AcceptableValueRange<float>(0f, 2f)));
    }

    /// <summary>
    /// False before BindConfig has run, so LateTick then leaves the vanilla fade in place.
    /// </summary>
    public static bool Enabled => Visibility != null && Visibility.Value > 0f;

    public static void LateTick() {
        // Blueness and shore murk are pushed even with the fade off, so the colour and murk
        // settings work with Visibility = 0.
        float blueness = DefaultBlueness != null ? Mathf.Clamp01(DefaultBlueness.Value) : 0f;
        Shader.SetGlobalColor(BlueDeepProperty, BlueDeep);
        Shader.SetGlobalColor(BlueShallowProperty, BlueShallow);
        Shader.SetGlobalFloat(ShoreMurkProperty,
            ShoreMurk != null ? Mathf.Clamp(ShoreMurk.Value, 0f, MaxShoreMurk) : 0f);
        if (!Enabled) {
            // The w component is the on/off flag for the fade; x and y are zeroed because the
            // shaders ignore them when w is 0.
            Shader.SetGlobalVector(OpticsProperty, new Vector4(0f, 0f, blueness, 0f));
            return;
        }
        // Extinction per metre of water: ~95% of the bed light is hidden after `visibility` metres.
        float visibility = Mathf.Clamp(Visibility.Value, 0.25f, 40f);
        // An unbound DepthTint falls back to 1, the config default, not to 0.
        float tint = DepthTint != null ? Mathf.Clamp(DepthTint.Value, 0f, 2f) : 1f;
        // Packs extinction per metre, tint, blueness and the on flag; at Visibility 5 the
        // extinction is 3 / 5 = 0.6 per metre.
        Shader.SetGlobalVector(OpticsProperty,
            new Vector4(ExtinctionPerVisibility / visibility, tint, blueness, 1f));
    }

    public static string Describe() {
        string extra = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            ", blueness {0:0.##}, shore murk {1:0.##}",
            DefaultBlueness != null ? DefaultBlueness.Value : 0f,
            ShoreMurk != null ? ShoreMurk.Value : 0f);
        if (!Enabled) return "water optics: vanilla fade (Visibility = 0)" + extra;
        // The same clamp as LateTick, so the reported distance matches what the shaders get.
        float visibility = Mathf.Clamp(Visibility.Value, 0.25f, 40f);
        // Half the bed light is gone after this much water along the view
        // (e^(-3 L / visibility) = 1/2).
        float half = visibility * Mathf.Log(2f) / ExtinctionPerVisibility;
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "water optics: visibility {0:0.##} m (half hidden after {1:0.##} m), depth tint {2:0.##}",
            visibility, half, DepthTint != null ? DepthTint.Value : 1f) + extra;
    }
}
}
