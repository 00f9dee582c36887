/*
 * Registers one terminal command, riversandlakes_watershader, by patching the terminal's
 * initialisation with a Harmony postfix, and routes its subcommands to the water rendering
 * modules. The handler compares the first argument case-insensitively against each subcommand in
 * turn. On a match it parses any further arguments with the invariant culture, clamps them, writes
 * them into that module's settings or a shader global, prints the module's status line and
 * returns. Anything unmatched, including no argument at all, prints the full diagnostic report to
 * the terminal and the log. The foam and glint toggles read the current material value back before
 * writing, and the glint toggle keeps the last non-zero strength in a static field so 'on' can
 * restore it.
 */
namespace RiversAndLakes.Rendering;

using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using RiversAndLakes.Gameplay;
using UnityEngine;

/// <summary>Debug terminal commands for the bundled water shader.</summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class WaterShaderCommands
{
    /// <summary>
    /// Set on the first postfix run so that later calls of the patched method don't build the
    /// command a second time.
    /// </summary>
    private static bool s_registered;

    /// <summary>
    /// Last shore debug state written to the _WwShoreDebug global, 0 or 1. It starts at 0, and the
    /// toggle flips this copy rather than reading the global back.
    /// </summary>
    private static int s_shoreDebug;

    /// <summary>
    /// Runs after every call of the patched terminal initialisation; the flag lets only the first
    /// call do anything.
    /// </summary>
    private static void Postfix()
    {
        if (s_registered)
        {
            return;
        }

        s_registered = true;

        // The lambda checks the subcommands in the order written below, and each matching branch
        // ends with return, so exactly one branch runs per invocation.
        new Terminal.ConsoleCommand(
            "riversandlakes_watershader",
            "[RiversAndLakes] custom water shader status. Usage: " +
            "riversandlakes_watershader [reload | tuning | set <_Property> <value> | foam [on|off] | glints [on|off] | refraction <0..1> | reflection [on|off] | " +
            "terms <0..16> | bloomcap [on|off] | visibility [<m> [<tint>]] | blueness [<0..1>] | murk [<0..2>] | caustics [<0..5>] | " +
            "rain [<0..1>|auto|strength <0..2>] | mirror [<m>|scale <n>|lod <x>|shadows [cascades|off]|bench] | underwater [on|off] | shore [debug [0|1]]] — " +
            "reload re-reads the bundle and rebuilds surfaces; tuning lists the current/waterfall knobs; set changes one live (not saved; _Lava* " +
            "properties set the lava shader's, e.g. set _LavaCore 6); foam switches the foam lace between translated along " +
            "the current (on, the default) and the old flow-oriented, stretched one (off), no argument flips it (live, not saved); glints switches the sun " +
            "glints on/off (_SunGlints, no argument flips it; live, not saved); visibility sets how far you see into the water (saved to the config, 0 = vanilla); " +
            "blueness blends the water colour from the game's green-ish to blue (saved to the config, 0 = vanilla); murk sets how much silt agitated water stirs up near the banks " +
            "(saved to the config, 0 = off); caustics sets the strength of the sunlight net on the bed (saved to the config, 0 = off); rain forces an amount of rain for the " +
            "ripples (not saved; auto = the weather's), rain strength sets their strength (saved, 0 = off); mirror sets how near a lake's shore must be for the " +
            "lake mirror (saved, 0 = off), mirror scale / lod its size and detail (live), mirror shadows how the mirrored world is shadowed (live; cascades = shaded from the " +
            "game's own shadow map, the default; off = none), mirror bench times the reflection modes in this view; underwater lets the camera go under plan water and draws the view " +
            "from inside (saved to the config); shore debug toggles the shoreline debug view (contact foam cyan, shore murk orange)",
            _ =>
           {
               // Args[0] is the command word itself, so every branch looks at Args[1] and reads
               // its own parameters from index 2 on. 'shore' alone only prints the state; only
               // 'shore debug' changes it.
               if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "shore", StringComparison.OrdinalIgnoreCase))
               {
                    // Missing positions become empty strings, so the comparisons and TryParse
                    // calls below need no further length checks, because TryParse on an empty
                    // string fails.
                    var sub = _.Args.Length > 2 ? _.Args[2] : string.Empty;
                   var arg = _.Args.Length > 3 ? _.Args[3] : string.Empty;
                    if (string.Equals(sub, "debug", StringComparison.OrdinalIgnoreCase))
                    {
                        // A number is clamped to 0..1, so 'shore debug 5' gives 1. No number, or
                        // an unparseable one, flips the current state from 0 to 1 or from 1 to 0.
                        s_shoreDebug = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dbg)
                            ? Mathf.Clamp(dbg, 0, 1)
                            : s_shoreDebug == 0 ? 1 : 0;
                        // Set as a global float rather than per material, so no surface list is
                        // needed for this view.
                        Shader.SetGlobalFloat(ShoreDebugProperty, s_shoreDebug);
                    }

                   // The message describes the state after any change, so it also serves as the
                   // answer for a plain 'shore'.
                   var msg = "[riversandlakes] shore debug view " + (s_shoreDebug > 0
                        ? "on (contact foam cyan, shore murk orange)"
                        : "off");
                    Plugin.Log.LogInfo(msg);
                    _.Context.AddString(msg + " — 'shore debug' toggles the view");
                    return;
               }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "blueness", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or unparseable value leaves the setting alone and only prints the
                    // status, so 'blueness' by itself is a query. Values outside 0..1 are clamped,
                    // e.g. 1.5 stores 1.
                    if (_.Args.Length > 2 &&
                        float.TryParse(_.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        WaterOptics.DefaultBlueness.Value = Mathf.Clamp01(value);
                    }

                    _.Context.AddString("[riversandlakes] " + WaterOptics.Describe() +
                        " — 'blueness <0..1>', 0 = the game's water colours");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "murk", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2 &&
                        float.TryParse(_.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        // Clamped to 0..2; a negative entry such as -1 stores 0, which the usage
                        // text calls off.
                        WaterOptics.ShoreMurk.Value = Mathf.Clamp(value, 0.0f, 2.0f);
                    }

                    _.Context.AddString("[riversandlakes] " + WaterOptics.Describe() +
                        " — 'murk <0..2>', 0 = off, 1 = default");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "caustics", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2 &&
                        float.TryParse(_.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        // Clamped to 0..5, e.g. 7 stores 5; without a valid number only the status
                        // is printed.
                        Caustics.Strength.Value = Mathf.Clamp(value, 0.0f, 5.0f);
                    }

                    _.Context.AddString("[riversandlakes] " + Caustics.Describe() +
                        " — 'caustics <0..5>', 0 = off, 1 = default (the status follows on the next frame)");
                    return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "rain", StringComparison.OrdinalIgnoreCase))
                {
                    // The second word picks one of three forms: 'strength <n>', 'auto', or a bare
                    // number. Anything else, including nothing, only prints the status.
                    var sub = _.Args.Length > 2 ? _.Args[2] : string.Empty;
                    if (string.Equals(sub, "strength", StringComparison.OrdinalIgnoreCase))
                    {
                        // 'rain strength' with a missing or bad number changes nothing and falls
                        // through to the status line.
                        if (_.Args.Length > 3 &&
                            float.TryParse(_.Args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        {
                            RainRipples.Strength.Value = Mathf.Clamp(value, 0.0f, 2.0f);
                        }
                    }
                    else if (string.Equals(sub, "auto", StringComparison.OrdinalIgnoreCase))
                    {
                        // -1 is what 'auto' stores, and forced amounts are clamped to 0..1, so the
                        // two never collide.
                        RainRipples.Override = -1.0f;
                    }
                    else if (float.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        // Clamp01 keeps a forced amount in 0..1, so 'rain 3' forces 1.
                        RainRipples.Override = Mathf.Clamp01(value);
                    }

                    _.Context.AddString("[riversandlakes] " + RainRipples.Describe() +
                        " — 'rain <0..1>' forces the rain (eased in over a few seconds), 'rain auto' follows the weather, " +
                        "'rain strength <0..2>' (saved, 0 = off)");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "underwater", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2)
                    {
                        // Only 'on', in any case, enables; every other word, such as 'yes' or '1',
                        // disables. With no word the value is left unchanged.
                        Underwater.Enabled.Value = string.Equals(_.Args[2], "on", StringComparison.OrdinalIgnoreCase);
                    }

                    _.Context.AddString("[riversandlakes] " + Underwater.Describe() +
                        " — 'underwater on|off' (the status follows on the next frame)");
                    return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "visibility", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2 &&
                        float.TryParse(_.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var metres))
                    {
                        // Metres are clamped to 0..40, so 'visibility 100' stores 40.
                        WaterOptics.Visibility.Value = Mathf.Clamp(metres, 0.0f, 40.0f);
                    }

                    // The tint is parsed independently of the distance, so 'visibility x 1.5'
                    // still sets the tint to 1.5 while leaving the distance unchanged.
                    if (_.Args.Length > 3 &&
                        float.TryParse(_.Args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tint))
                    {
                        WaterOptics.DepthTint.Value = Mathf.Clamp(tint, 0.0f, 2.0f);
                    }

                    _.Context.AddString("[riversandlakes] " + WaterOptics.Describe() +
                        " — 'visibility <m> [<tint 0..2>]', 0 m = vanilla fade");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "reload", StringComparison.OrdinalIgnoreCase))
                {
                    // The bundle is reset before the surfaces are asked to refresh, and the status
                    // printed afterwards is the one read after the reset.
                    WaterShaderBundle.Reset();
                    PlanVolumeManager.RefreshSurfaces();
                    _.Context.AddString("[riversandlakes] shader reloaded: " + WaterShaderBundle.Status +
                        " — surfaces rebuild over the next few ticks");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "bloomcap", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2)
                    {
                        // Anything but 'off' (any case) or exactly '0' enables, so 'bloomcap no'
                        // turns the cap on. No word leaves it as it is.
                        BloomGuard.Enabled = !string.Equals(_.Args[2], "off", StringComparison.OrdinalIgnoreCase) &&
                            _.Args[2] != "0";
                    }

                    _.Context.AddString("[riversandlakes] " + BloomGuard.Describe() +
                        " — 'bloomcap off' lets water and mist bloom like vanilla");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "mirror", StringComparison.OrdinalIgnoreCase))
                {
                    // As with 'shore', absent words become empty strings. A bare number is tried
                    // last, so the words 'scale', 'shadows', 'lod' and 'bench' are never read as a
                    // range.
                    var sub = _.Args.Length > 2 ? _.Args[2] : string.Empty;
                    var arg = _.Args.Length > 3 ? _.Args[3] : string.Empty;
                    if (string.Equals(sub, "bench", StringComparison.OrdinalIgnoreCase))
                    {
                        // The bench answers with its own message and skips the mirror status line.
                        _.Context.AddString(ReflectionBench.Start());
                        return;
                    }

                    // When the number after 'scale' doesn't parse, the else chain still runs, but
                    // none of its tests match 'scale', so nothing changes. A factor is clamped to
                    // 1..8, e.g. 12 gives 8.
                    if (string.Equals(sub, "scale", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var factor))
                    {
                        LakeMirror.Downscale = Mathf.Clamp(factor, 1, 8);
                    }
                    else if (string.Equals(sub, "shadows", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any other shadow word, or none, leaves the mode as it was.
                        if (string.Equals(arg, "cascades", StringComparison.OrdinalIgnoreCase))
                        {
                            LakeMirror.Shadows = PlanarMirror.MirrorShadows.Cascades;
                        }
                        else if (string.Equals(arg, "off", StringComparison.OrdinalIgnoreCase))
                        {
                            LakeMirror.Shadows = PlanarMirror.MirrorShadows.Off;
                        }
                    }
                    else if (string.Equals(sub, "lod", StringComparison.OrdinalIgnoreCase) &&
                        float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var bias))
                    {
                        // Clamped to 0.1..4, so 'mirror lod 0' stores 0.1.
                        LakeMirror.LodScale = Mathf.Clamp(bias, 0.1f, 4.0f);
                    }
                    else if (float.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out var metres))
                    {
                        // Only a lower bound is applied: 'mirror -3' stores 0 and 'mirror 500'
                        // stores 500.
                        LakeMirror.Range.Value = Mathf.Max(0.0f, metres);
                    }

                    _.Context.AddString("[riversandlakes] " + LakeMirror.Describe() +
                        " — 'mirror <m>' sets the range a lake's shore must lie within (saved, 0 = off), " +
                        "'mirror scale <1..8>' the mirror's size as 1/n of the screen's, " +
                        "'mirror lod <x>' its LOD bias over the game's, 'mirror shadows cascades|off' its shadows " +
                        "(shaded from the game's cascades / none; all live, not saved), 'mirror bench' times the reflection modes (hold the camera still on a lake); " +
                        "'terms 16' shows where the reflection comes from");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "terms", StringComparison.OrdinalIgnoreCase))
                {
                    // The view index starts at 0 so that 'terms' alone switches the view off.
                    var index = 0;
                    if (_.Args.Length > 2)
                    {
                        // The parse result is ignored. On failure TryParse sets index to 0, so
                        // 'terms abc' also turns the view off.
                        int.TryParse(_.Args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
                    }

                    // LightTerms has 17 entries, so the range is 0..16: 'terms 20' shows 16 and
                    // 'terms -2' shows 0. The same clamped index names the term in the reply.
                    index = Mathf.Clamp(index, 0, LightTerms.Length - 1);
                    Shader.SetGlobalFloat(LightDebugProperty, index);
                    _.Context.AddString($"[riversandlakes] lighting term view {index}: {LightTerms[index]} " +
                        "(plan water only, opaque; 'terms 0' = off)");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "reflection", StringComparison.OrdinalIgnoreCase))
                {
                    if (_.Args.Length > 2)
                    {
                        // Same rule as bloomcap: only 'off' (any case) or exactly '0' disables,
                        // and no word leaves the setting unchanged.
                        ReflectionBlend.Enabled = !string.Equals(_.Args[2], "off", StringComparison.OrdinalIgnoreCase) &&
                            _.Args[2] != "0";
                    }

                    _.Context.AddString("[riversandlakes] " + ReflectionBlend.Describe() +
                        " — 'reflection off' hands the water back to Unity's probe (snaps on refresh)");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "foam", StringComparison.OrdinalIgnoreCase))
                {
                    // With no third word null is passed, which ToggleFoamFlow treats as a request
                    // to flip.
                    _.Context.AddString(ToggleFoamFlow(_.Args.Length > 2 ? _.Args[2] : null));
                    return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "glints", StringComparison.OrdinalIgnoreCase))
                {
                    // Same convention as foam: null means flip the current state.
                    _.Context.AddString(ToggleGlints(_.Args.Length > 2 ? _.Args[2] : null));
                    return;
                }

               if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "refraction", StringComparison.OrdinalIgnoreCase))
               {
                    // With no argument the amount is 1. A given argument replaces it even when
                    // unparseable, because TryParse then writes 0, so 'refraction x' applies 0.
                    // The value is not clamped here.
                    var amount = 1.0f;
                    if (_.Args.Length > 2)
                    {
                        float.TryParse(_.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
                    }

                    // The returned count is how many plan surfaces took the value, and it is
                    // echoed in the reply.
                    var count = PlanVolumeManager.SetDebugRefraction(amount);
                    _.Context.AddString(
                        $"[riversandlakes] refraction amount {amount:0.##} applied to " +
                        $"{count} plan surface(s)");
                   return;
               }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "set", StringComparison.OrdinalIgnoreCase))
                {
                    float value;
                    // Both a property name and a parseable number are required. Fewer than four
                    // words, or a bad number, only print the usage.
                    if (_.Args.Length < 4 ||
                        !float.TryParse(_.Args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        _.Context.AddString("[riversandlakes] usage: riversandlakes_watershader set <_Property> <value>");
                        return;
                    }

                   var property = _.Args[2];
                    // The prefix test is ordinal and case-sensitive, so only names starting
                    // exactly with _Ww are turned away here. They are not written to the surfaces.
                    if (property.StartsWith("_Ww", StringComparison.Ordinal))
                    {
                        _.Context.AddString("[riversandlakes] _Ww* are wave globals: use 'riversandlakes_waves set <param> <value>' (see 'riversandlakes_waves list')");
                        return;
                    }

                    // A negative count is read as the name not being a property of the active
                    // shader. Zero or more is reported as the number of surfaces changed.
                    var count = PlanVolumeManager.SetSurfaceFloat(property, value);
                    _.Context.AddString(count < 0
                        ? "[riversandlakes] '" + property + "' is not a property of the active water shader"
                        : $"[riversandlakes] {property} = {value.ToString(CultureInfo.InvariantCulture)} on {count} surface(s)");
                   return;
                }

                if (_.Args.Length > 1 &&
                    string.Equals(_.Args[1], "tuning", StringComparison.OrdinalIgnoreCase))
                {
                    _.Context.AddString(TuningReport());
                    return;
                }

                // No subcommand or an unknown one lands here: the full report goes to the terminal
                // and the log.
                var report = Report();
               _.Context.AddString(report);
               Plugin.Log.LogInfo(report);
           },
            isCheat: true);
    }

    /// <summary>
    /// Flips or sets the _FoamFlow surface float between 1 and 0 and returns the reply. mode is
    /// null or empty for a flip, and 'on'/'1' or 'off'/'0' otherwise; 'on' and 'off' ignore case,
    /// the digits must match exactly.
    /// </summary>
    private static string ToggleFoamFlow(string? mode)
    {
        var current = PlanVolumeManager.GetSurfaceFloat("_FoamFlow");
        // A null reading is answered as the custom shader not being in use, and nothing is
        // written.
        if (current == null)
        {
            return "[riversandlakes] foam: the custom water shader is not in use";
        }

        bool enable;
        if (string.IsNullOrEmpty(mode))
        {
            // The flip treats anything below 0.5 as off: a current 0 or 0.3 turns on, and 1 turns
            // off.
            enable = current.Value < 0.5f;
        }
        else if (string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase) || mode == "1")
        {
            enable = true;
        }
        else if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase) || mode == "0")
        {
            enable = false;
        }
        else
        {
            // An unknown word returns the usage text and changes nothing.
            return "[riversandlakes] usage: riversandlakes_watershader foam [on|off]";
        }

        // The reply names the new mode and how many surfaces received it.
        var count = PlanVolumeManager.SetSurfaceFloat("_FoamFlow", enable ? 1.0f : 0.0f);
        return "[riversandlakes] foam: " +
            (enable ? "translated along the current (new)" : "flow-oriented, stretched (old)") +
            $" on {count} surface(s)";
    }

    /// <summary>
    /// Last non-zero _SunGlints strength seen by ToggleGlints, restored by 'on'. It starts at 1 and
    /// is kept for as long as the process runs.
    /// </summary>
    private static float s_glintsOn = 1.0f;

    /// <summary>
    /// Works like ToggleFoamFlow, but 'on' writes the remembered strength instead of 1, so a tuned
    /// value survives an off/on cycle.
    /// </summary>
    private static string ToggleGlints(string? mode)
    {
        var current = PlanVolumeManager.GetSurfaceFloat("_SunGlints");
        if (current == null)
        {
            return "[riversandlakes] glints: the custom water shader is not in use";
        }

        bool enable;
        if (string.IsNullOrEmpty(mode))
        {
            // Here the flip treats any value at or below 0 as off.
            enable = current.Value <= 0.0f;
        }
        else if (string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase) || mode == "1")
        {
            enable = true;
        }
        else if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase) || mode == "0")
        {
            enable = false;
        }
        else
        {
            return "[riversandlakes] usage: riversandlakes_watershader glints [on|off]";
        }

        // Recording happens before the write, so the strength is captured while glints are still
        // on. Trace: a current 0.6 with 'off' stores 0.6 and writes 0; a later 'on' reads 0, keeps
        // 0.6 and writes 0.6. If glints were never above 0, 'on' writes 1.
        if (current.Value > 0.0f)
        {
            s_glintsOn = current.Value;     // Remember the user's strength even after 'off'.
        }

        var count = PlanVolumeManager.SetSurfaceFloat("_SunGlints", enable ? s_glintsOn : 0.0f);
        return "[riversandlakes] sun glints: " +
            (enable ? "on (" + s_glintsOn.ToString("0.###", CultureInfo.InvariantCulture) + ")" : "off") +
            $" on {count} surface(s)";
    }

    /// <summary>Lighting terms, <c>_WwLightDebug</c> values 1..16 (0 = off).</summary>
    private static readonly int LightDebugProperty = Shader.PropertyToID("_WwLightDebug");

    /// <summary>Shoreline debug view, <c>_WwShoreDebug</c> (contact foam cyan, shore murk orange).</summary>
    private static readonly int ShoreDebugProperty = Shader.PropertyToID("_WwShoreDebug");

    /// <summary>
    /// Names of the _WwLightDebug views, indexed by the value written. Its length sets the upper
    /// clamp used by 'terms'.
    /// </summary>
    private static readonly string[] LightTerms =
    {
        "off",
        "direct sun / moon (+ emission)",
        "ambient diffuse (+ emission)",
        "reflection after Fresnel (+ emission)",
        "environment as sampled (SSR over the probe)",
        "alpha (grey)",
        "full lit colour, opaque",
        "SSR hit weight (+ emission)",
        "body's scattered light alone",
        "refracted bed alone",
        "sun shadow at the surface (grey)",
        "sun shadow of the body (grey)",
        "sun shadow from the cascades at the bed (grey)",
        "Unity's sun shadow mask at the bed (grey)",
        "whitewater churn sources (R crests, G wave crest foam, B pour over rocks)",
        "bubble clouds (R hidden share, G density, B top depth)",
        "reflection sources (R lake mirror, G screen hits, B screen sky; the probe the rest)"
    };

    /// <summary>Surface properties ``tuning`` reports: the flow, diagnostic and waterfall knobs in one view.</summary>
    internal static readonly string[] TuningProperties =
    {
        "_FlowCycle", "_FlowFastCycle", "_FlowMaxDrag", "_FlowNormalScale",
        "_FlowNormalStrength", "_FlowRippleFineScale", "_FlowRippleFineStrength", "_FlowChop",
        "_FlowChopScale", "_FlowChopSun", "_FlowChopReflect", "_WaveFaceLight",
        "_SunGlints", "_CrestLight", "_SsrStrength",
        "_FlowFoamScale", "_FoamFlow", "_FoamCycle", "_FlowFoamAmount", "_FlowStreak", "_FoamBump",
        "_FoamBrightness", "_FoamSparkle", "_FoamVeil", "_ObstacleFoam", "_WhitewaterFoam", "_FlowDetailDistance",
        "_FallStart", "_FallFull", "_FallSpeed", "_FallStreakScale", "_FallFoam", "_FallOpacity"
    };

    /// <summary>
    /// Lists each TuningProperties entry with its current surface value to three decimals, or 'n/a'
    /// when GetSurfaceFloat returns null for it. Each entry goes on its own indented line.
    /// </summary>
    private static string TuningReport()
    {
        var builder = new System.Text.StringBuilder("[riversandlakes] water tuning (change with 'riversandlakes_watershader set <_Property> <value>'):");
        foreach (var property in TuningProperties)
        {
            var value = PlanVolumeManager.GetSurfaceFloat(property);
            builder.Append("\n  ").Append(property).Append(" = ")
                .Append(value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "n/a");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the default reply: the bundle status, the shader's name and support flag or a note
    /// that it is unavailable, one status line per rendering module, then the reflection
    /// diagnostics.
    /// </summary>
    private static string Report()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("[riversandlakes] water shader: " + WaterShaderBundle.Status);

        var shader = WaterShaderBundle.Shader;
        // A null shader selects the fallback message instead of reading its fields.
        builder.AppendLine(shader != null
            ? $"[riversandlakes] shader '{shader.name}' supported={shader.isSupported}, " +
              "pipelines: vanilla water replica (Standard surface shader)"
            : "[riversandlakes] custom shader unavailable — plan surfaces use the cloned vanilla " +
              "water material (build ShaderBundle/ to enable it)");
        builder.AppendLine("[riversandlakes] the replica is driven by the cloned vanilla material plus " +
                           "WaterVolume's _depth/_WaterTime and EnvMan's global wind");
        builder.AppendLine("[riversandlakes] " + ReflectionBlend.Describe());
        builder.AppendLine("[riversandlakes] " + BloomGuard.Describe());
        builder.AppendLine("[riversandlakes] " + WaterOptics.Describe());
        builder.AppendLine("[riversandlakes] " + SunShadowMask.Describe());
        builder.AppendLine("[riversandlakes] " + ReflectionBlur.Describe());
        builder.AppendLine("[riversandlakes] " + Caustics.Describe());
        builder.AppendLine("[riversandlakes] " + RainRipples.Describe());
        builder.AppendLine("[riversandlakes] " + LakeMirror.Describe());
        builder.AppendLine("[riversandlakes] " + Underwater.Describe());
        builder.AppendLine("[riversandlakes] " + FogSoftEdge.Describe());
        builder.AppendLine("[riversandlakes] " + PostFogFlag.Describe());
        builder.AppendLine(ReflectionReport());
        builder.AppendLine("[riversandlakes] 'riversandlakes_watershader reload' re-reads the bundle and rebuilds " +
                           "surfaces (use after digging terrain under existing water)");
        // TrimEnd removes the newline left by the last AppendLine, so the reply doesn't end with
        // an empty line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>Diagnostic report about what feeds the plan-surface reflections.</summary>
    private static string ReflectionReport()
    {
        var builder = new System.Text.StringBuilder();
        // Global reflection settings come first, with 'none' printed when no custom reflection
        // texture is set, followed by the plan surface's own reflection description.
        builder.AppendLine("[riversandlakes] renderSettings: defaultReflectionMode=" +
            $"{RenderSettings.defaultReflectionMode}, " +
            $"reflectionIntensity={RenderSettings.reflectionIntensity:0.##}, " +
            "customReflection=" + (
                RenderSettings.customReflectionTexture == null
                    ? "none"
                    : RenderSettings.customReflectionTexture.name));
        builder.AppendLine("[riversandlakes] plan surface: " + PlanVolumeManager.DescribeSurfaceReflection());

        var player = Player.m_localPlayer;
        // Player lines are skipped when there is no local player; the probe list below is printed
        // either way.
        if (player != null)
        {
            builder.AppendLine($"[riversandlakes] local player: pos={player.transform.position} " +
                               $"layer={player.gameObject.layer}");
            var visual = player.GetVisual();
            if (visual != null)
            {
                builder.AppendLine($"[riversandlakes] player visual: layer={visual.layer}");
                // SortedSet drops repeated layers and prints them in ascending order, so a visual
                // with many renderers on two layers gives two numbers.
                var layers = new SortedSet<int>();
                foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
                {
                    layers.Add(renderer.gameObject.layer);
                }

                builder.AppendLine("[riversandlakes] player visual renderer layers: " + string.Join(", ", layers));
            }
        }

        // Sorting by instance ID keeps the listing in the same order between runs of the command
        // while the same probes exist.
        var probes = UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.InstanceID);
        // The count covers every probe found, even though at most eight are detailed below.
        builder.AppendLine($"[riversandlakes] reflection probes in scene: {probes.Length}");
        var shown = 0;
        foreach (var probe in probes)
        {
            // Null entries are skipped without being counted. Once eight probes are shown, the
            // rest are passed over one by one rather than ending the loop.
            if (probe == null || shown >= 8)
            {
                continue;
            }

            shown++;
            // Tests bit 9 of the culling mask, i.e. whether the probe renders layer 9, printed as
            // includesCharacterLayer.
            var includesCharacters = (probe.cullingMask & (1 << 9)) != 0;
            builder.AppendLine($"  '{probe.name}' pos={probe.transform.position} size={probe.size} " +
                               $"mask=0x{probe.cullingMask:X} importance={probe.importance} " +
                               $"box={probe.boxProjection} mode={probe.mode} " +
                               $"includesCharacterLayer={includesCharacters}");
        }

        // Trimmed for the same reason as in Report, since the caller appends this text with
        // AppendLine.
        return builder.ToString().TrimEnd();
    }
}
