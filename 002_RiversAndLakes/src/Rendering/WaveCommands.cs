/*
 * Registers two cheat console commands when the game terminal initializes, through a Harmony
 * postfix that a static flag limits to one registration. The first command's handler passes its
 * argument array to Run, which switches on the first argument (default "status") and hands off to
 * helpers for listing, setting, local-wave controls and probing. Every path returns a message
 * string that the handler prints to the console and writes to the plugin log. Parameter edits go
 * to WaveSurfaces.BaseParams followed by MarkParamsDirty, while the on/off, gameplay and local
 * switches write config entries. The dump command passes the probe position and an optional path
 * to WaveDump.Write and turns any exception into a message.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Rendering;

// The “riversandlakes_waves” console command: status, parameter listing, per-parameter get/set with live
// rebuild, reset, config-backed on/off and gameplay switches, the debug views, the local
// wave controls, a geometry probe, and a forced rebuild; plus “riversandlakes_wavedump”.
// Registered on Terminal.InitTerminal.
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class WaveCommands
{
    /// <summary>
    /// Set on the first Postfix run and never cleared, so a later InitTerminal call does not
    /// register the two commands a second time.
    /// </summary>
    private static bool s_registered;

    // The per-parameter note for the lake-only parameters (they have no effect:
    // lake shoreline waves are off).
    private const string LakeDisabledNote =
        " — no effect: lake shoreline waves are off (lakes carry only the waves of their current)";

    /// <summary>
    /// Harmony calls this after Terminal.InitTerminal because the class is patched on that method
    /// and the method is named Postfix.
    /// </summary>
    private static void Postfix()
    {
        if (s_registered) return;
        s_registered = true;
        // Run reads the subcommand from index 1 of args.Args, so index 0 is never read as a
        // subcommand; the same message goes to the terminal and to the log.
        new Terminal.ConsoleCommand("riversandlakes_waves",
            "[RiversAndLakes] geometric waves (current-driven waves on rivers and lakes; "
            + "lake shoreline waves are off, lake parameters have no effect). Usage: riversandlakes_waves [status | "
            + "list | get <param> | set <param> <value> | reset | on | off | gameplay on|off | "
            + "debug <0..6> | local [on|off|flow on|off|flow amp <m>|spray density <per m²>|spray debug on|off|"
            + "debug on|off|splash [m]|trace [s]|probe] | rebuild | probe]",
            args => { var message = Run(args.Args); args.Context.AddString(message); Plugin.Log.LogInfo(message); },
            isCheat: true,
            optionsFetcher: null);
        new Terminal.ConsoleCommand("riversandlakes_wavedump",
            "[RiversAndLakes] write the nearest plan-water zone group's refined wave mesh, its "
                + "channels and the terrain around it as a wave-harness scene JSON. "
                + "Usage: riversandlakes_wavedump [path]",
            args =>
            {
                // Exec catches its own exceptions, so this handler always gets a message to print.
                var message = Exec(args);
                args.Context.AddString(message);
                Plugin.Log.LogInfo(message);
            },
            isCheat: true,
            optionsFetcher: null);
    }

    private static string Run(string[] args)
    {
        // With no argument the command shows status. Lowercasing makes subcommand names
        // case-insensitive, but later arguments such as parameter names and on/off are passed
        // through exactly as typed.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
        switch (sub)
        {
            case "status":
                return WaveSurfaces.Describe()
                    + $"\n[riversandlakes] zone groups waiting for terrain: {PlanVolumeManager.IncompleteGroupCount}";
            case "list":
                return List();
            case "get":
                if (args.Length < 3) return "[riversandlakes] usage: riversandlakes_waves get <param>";
                // Reads WaveSurfaces.Params, the effective parameter set, not the BaseParams that
                // set and debug write.
                return WaveSurfaces.Params.TryGet(args[2], out var value)
                    ? $"[riversandlakes] {args[2]} = {Format(value)}"
                    : $"[riversandlakes] unknown wave parameter '{args[2]}' (see 'riversandlakes_waves list')";
            case "set":
                return Set(args);
            case "reset":
                WaveSurfaces.ResetParams();
                return "[riversandlakes] wave parameters reset to the defaults (config scales kept); "
                    + "'riversandlakes_waves rebuild' re-bakes the loaded surfaces";
            case "off" or "on":
                // Only the config value changes here; nothing in this method starts the rebuild
                // that the reply mentions.
                Plugin.WavesEnabled.Value = sub == "on";
                return $"[riversandlakes] waves {(sub == "on" ? "enabled" : "disabled")} "
                    + "(saved to the config); surfaces rebuild over the next few ticks";
            case "gameplay":
                if (args.Length < 3 || (args[2] != "on" && args[2] != "off"))
                    return "[riversandlakes] usage: riversandlakes_waves gameplay on|off";
                Plugin.WavesAffectGameplay.Value = args[2] == "on";
                return $"[riversandlakes] waves affect gameplay: {args[2]} (saved to the config)";
            case "debug":
                // A missing or non-numeric argument leaves 0, because int.TryParse writes 0 when
                // it fails, so "debug x" selects view 0 ("off").
                var debug = 0;
                if (args.Length > 2)
                    int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out debug);
                // The upper bound comes from DebugViews, so the clamp and the lookup on the reply
                // line stay in step; for example, "debug 9" becomes 6 and reports "lakeScale".
                debug = Mathf.Clamp(debug, 0, DebugViews.Length - 1);
                WaveSurfaces.BaseParams.DebugView = debug;
                // The debug view lives in BaseParams like the other tunables, so it is flagged
                // dirty in the same way.
                WaveSurfaces.MarkParamsDirty();
                return $"[riversandlakes] wave debug view {debug}: {DebugViews[debug]}";
            case "local":
                return Local(args);
            case "rebuild":
                PlanVolumeManager.RefreshSurfaces();
                return "[riversandlakes] plan surfaces (and the terrain raster) rebuild over the next few ticks";
            case "probe":
                return Probe();
            default:
                return "[riversandlakes] usage: riversandlakes_waves [status | list | get <param> | set <param> <value> | "
                    + "reset | on | off | gameplay on|off | debug <0..6> | "
                    + "local [on|off|flow on|off|flow amp <m>|spray density <per m²>|spray debug on|off|"
                    + "debug on|off|splash [m]|trace [s]|probe] | rebuild | "
                    + "probe]";
        }
    }

    /// The local-wave sub-commands: toggle (saved to the config, like the master switch),
    /// the flow-detail cap, the spray settings, a source trace, the debug tint, a test splash
    /// ahead of the player, and a probe of what the sim holds at a position.
    private static string Local(string[] args)
    {
        var sub = args.Length > 2 ? args[2].ToLowerInvariant() : "status";
        switch (sub)
        {
            case "status":
                // Local wave state.
                return LocalWaves.Describe();
            case "on":
            case "off":
                // "on" selects the full RipplesAndFlow level and "off" turns the local simulation
                // off entirely, unlike "flow off" below, which keeps the ripples.
                WaterQuality.Simulation.Value = sub == "on" ? WaterSimulation.RipplesAndFlow : WaterSimulation.Off;
                return $"[riversandlakes] local waves {(sub == "on" ? "enabled" : "disabled")} "
                    + "(saved to the config)";
            case "flow":
                // "flow amp" sets the flow-detail amplitude cap; a bare "flow on|off"
                // switches the simulation level between flow and waves only.
                if (args.Length > 4 && args[3] == "amp")
                {
                    if (!float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var metres))
                        return "[riversandlakes] usage: riversandlakes_waves local flow amp <metres>";
                    // The cap is stored within 0.02..0.5 m; for example, "flow amp 1" stores 0.5,
                    // and the reply prints the stored value.
                    LocalWaves.FlowMaxAmplitude.Value = Mathf.Clamp(metres, 0.02f, 0.5f);
                    return "[riversandlakes] local flow detail limited to "
                        + LocalWaves.FlowMaxAmplitude.Value.ToString("0.##", CultureInfo.InvariantCulture)
                        + " m (saved to the config)";
                }

                if (args.Length < 4 || (args[3] != "on" && args[3] != "off"))
                    return "[riversandlakes] usage: riversandlakes_waves local flow on|off | flow amp <metres>";
                // Here "off" drops only to Ripples, not to WaterSimulation.Off.
                WaterQuality.Simulation.Value = args[3] == "on" ? WaterSimulation.RipplesAndFlow : WaterSimulation.Ripples;
                return $"[riversandlakes] local flow detail {(args[3] == "on" ? "on" : "off")} "
                    + "(saved to the config; the ripples stay)";
            // Spray tracer density ('local spray density <value>'), or the spray
            // diagnostics ('local spray debug on|off').
            case "spray":
                // If the density does not parse, control falls through to the debug check and then
                // to the usage text.
                if (args.Length > 4 && args[3] == "density"
                    && float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var density))
                {
                    // Stored within 0.05..4 tracers per m²; for example, 10 becomes 4.
                    LocalWaves.SprayDensity.Value = Mathf.Clamp(density, 0.05f, 4f);
                    return "[riversandlakes] spray tracers: "
                        + LocalWaves.SprayDensity.Value.ToString("0.##", CultureInfo.InvariantCulture)
                        + " per m² of water (saved to the config)";
                }

                if (args.Length > 4 && args[3] == "debug" && (args[4] == "on" || args[4] == "off"))
                    return LocalWaves.SetSprayDebug(args[4] == "on");
                // The default quoted in the usage text is a literal here, not read from the config
                // entry.
                return "[riversandlakes] usage: riversandlakes_waves local spray density <tracers per m², 0.05..4; default "
                    + 0.4f.ToString("0.##", CultureInfo.InvariantCulture)
                    + "> | spray debug on|off";
            // Frame-by-frame source trace for a window ('local trace [s]', default 3 s), log-only.
            case "trace":
            {
                var seconds = 3f;
                if (args.Length > 3)
                    float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                // Limits the trace window to 0.1..30 s; for example, "trace 60" logs for 30 s.
                seconds = Mathf.Clamp(seconds, 0.1f, 30f);
                LocalWaves.Trace(seconds);
                return $"[riversandlakes] local sources logged every frame for "
                    + seconds.ToString("0.#", CultureInfo.InvariantCulture)
                    + " s (BepInEx log, 'local trace' lines)\n"
                    + LocalWaves.Describe();
            }
            case "debug":
                if (args.Length < 4 || (args[3] != "on" && args[3] != "off"))
                    return "[riversandlakes] usage: riversandlakes_waves local debug on|off";
                LocalWaves.Debug = args[3] == "on";
                return $"[riversandlakes] local wave debug tint {args[3]} "
                    + "(red = up, blue = down, faint green = simulated area)";
            case "splash":
            {
                var height = 0.3f;
                // As with trace, a value that fails to parse becomes 0, and the clamp below then
                // gives the minimum 0.01 m.
                if (args.Length > 3)
                    float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height);
                // A fresh splash 4 m ahead of the player (camera forward, flattened).
                var target = ProbePosition();
                var camera = Camera.main;
                if (camera != null)
                {
                    var forward = camera.transform.forward;
                    forward.y = 0f;
                    // Looking almost straight up or down flattens forward to nearly zero length,
                    // and normalizing that would be unreliable, so the splash then lands at the
                    // probe position itself.
                    if (forward.sqrMagnitude > 1e-6f)
                        target += forward.normalized * 4f;
                }

                height = Mathf.Clamp(height, 0.01f, 2f);
                // The duration and radius are fixed here; only the height comes from the command.
                LocalWaves.Splash(target.x, target.z, height, seconds: 1.5f, radius: 0.25f);
                return $"[riversandlakes] local waves: test splash of "
                    + height.ToString("0.##", CultureInfo.InvariantCulture) + " m at ("
                    + target.x.ToString("0.#", CultureInfo.InvariantCulture) + ", "
                    + target.z.ToString("0.#", CultureInfo.InvariantCulture)
                    + "); 'riversandlakes_waves local probe' right after reads what the sim holds";
            }
            case "probe":
                // What the local wave sim holds at the player.
                return LocalWaves.Probe(ProbePosition());
            default:
                return "[riversandlakes] usage: riversandlakes_waves local [on|off|"
                    + "flow on|off|flow amp <m>|"
                    + "spray density <per m²>|spray debug on|off|debug on|off|"
                    + "splash [m]|trace [s]|probe]";
        }
    }

    private static string Set(string[] args)
    {
        // The value is parsed before the name is checked, so "set Foo x" gets the usage text
        // rather than the unknown-parameter message.
        if (args.Length < 4 || !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var value))
            return "[riversandlakes] usage: riversandlakes_waves set <param> <value>";
        var name = args[2];
        // RiverScale is a config entry; the config persists a chosen scale.
        if (string.Equals(name, "RiverScale", StringComparison.OrdinalIgnoreCase))
        {
            // RiverScale goes to the config entry instead of BaseParams, so it skips TrySet and
            // MarkParamsDirty; the reply reads the stored entry back.
            Plugin.WavesRiverScale.Value = value;
            return "[riversandlakes] RiverScale = "
                + Format(Plugin.WavesRiverScale.Value) + " (config, saved)";
        }

        // TrySet returning false covers both an unknown name and a value it rejects, which is why
        // one message names both cases.
        if (!WaveSurfaces.BaseParams.TrySet(name, value))
            return $"[riversandlakes] unknown wave parameter '{name}' or bad value "
                + "(see 'riversandlakes_waves list')";
        WaveSurfaces.MarkParamsDirty();
        // The reply shows the effective value from Params rather than echoing the typed number;
        // the TryGet result is ignored because TrySet has already accepted the name.
        WaveSurfaces.Params.TryGet(name, out var effective);
        // LakeOnlyParams is checked first, so a name found in both lists gets the lake note, not
        // the rebuild hint.
        var suffix = Array.Exists(LakeOnlyParams, p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
            ? LakeDisabledNote
            : Array.Exists(BakeParams, p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
                ? " — baked at spawn too: 'riversandlakes_waves rebuild' to re-bake the loaded surfaces"
                : string.Empty;
        return $"[riversandlakes] {name} = {Format(effective)} (live, not saved){suffix}";
    }

    private static string List()
    {
        var p = WaveSurfaces.Params;
        var sb = new StringBuilder("[riversandlakes] wave parameters (set with 'riversandlakes_waves set <param> <value>'):");
        // Lays out four parameters per line: when col is a multiple of 4 a new indented line
        // starts, otherwise three spaces separate entries, so the fifth name opens the second
        // line.
        var col = 0;
        foreach (var n in WaveParams.Names)
        {
            // The names come from WaveParams.Names itself, so the TryGet result is not checked.
            p.TryGet(n, out var val);
            _ = sb.Append(col % 4 == 0 ? "\n  " : "   ").Append(n).Append('=').Append(Format(val));
            col++;
        }

        _ = sb.Append("\n  (RiverScale is a config entry)")
            .Append("\n  Lake shoreline waves are off: their parameters (ADeep … ShoreA3, LakeScale, ")
            .Append("BeachSlope, LipK) have no effect (lakes carry the waves of their current).");
        return sb.ToString();
    }

    private static string Probe()
    {
        var pos = ProbePosition();
        var sb = new StringBuilder();
        _ = sb.Append("[riversandlakes] probe at ").Append(pos.ToString("F2"));
        // Without a static plan surface at the position there is no owner to query, so the probe
        // stops here.
        if (!LocalLiquid.TryGetLocalSurface(pos, out var staticY, out var staticOwner))
            return sb.Append(": no plan water here").ToString();
        var calm = WaveSurfaces.CalmWave(staticOwner, pos);
        // The result decides whether the wave value or "n/a" is printed, because wave is not
        // meaningful when this returns false.
        var hasWave = WaveSurfaces.TryGetWaveDisplacement(staticOwner, pos, out var wave);
        // The full wave offset (factor 1) is added; when no surface is found, Format prints
        // whatever value the out parameter holds.
        _ = LocalLiquid.TryGetDynamicSurface(pos, waveFactor: 1f, out var surface, out var owner);
        // Starts as null and is passed by ref, so after the call a non-null value names the volume
        // Floating.GetWaterLevel used.
        WaterVolume volume = null;
        var callerSees = Floating.GetWaterLevel(pos, ref volume);
        _ = sb.Append("\n[riversandlakes]   plan ").Append(staticOwner.ToString("N"))
            .Append(": static level ").Append(Format(staticY))
            .Append(", calm wave ").Append(Format(calm))
            .Append(", riversandlakes wave ").Append(hasWave ? Format(wave) : "n/a (no refined mesh here)")
            .Append("\n[riversandlakes]   gameplay level ").Append(Format(surface))
            .Append(WaveSurfaces.GameplayActive ? " (waves drive gameplay)" : " (waves do NOT drive gameplay: static)")
            .Append(", Floating.GetWaterLevel ").Append(Format(callerSees))
            .Append(volume != null ? " via " + volume.gameObject.name : " (no volume)");
        return sb.ToString();
    }

    private static Vector3 ProbePosition()
    {
        // Prefers the local player, falls back to the main camera, and uses the world origin when
        // neither exists, so callers always get a position.
        var player = Player.m_localPlayer;
        if (player != null) return player.transform.position;
        var main = Camera.main;
        return main != null ? main.transform.position : Vector3.zero;
    }

    /// "riversandlakes_wavedump [path]": writes the nearest plan-water zone group's refined wave
    /// mesh, its channels and the terrain around it as a wave-harness scene JSON.
    private static string Exec(Terminal.ConsoleEventArgs args)
    {
        string message;
        try
        {
            // Rejoins every argument after the command name with single spaces, so a path that
            // contains spaces survives the terminal's splitting; null passes no path to
            // WaveDump.Write.
            var path = args.Args.Length > 1
                ? string.Join(" ", args.Args, 1, args.Args.Length - 1).Trim()
                : null;
            message = WaveDump.Write(ProbePosition(), path);
        }
        catch (Exception ex)
        {
            // The console gets only the exception message, while the log warning gets the full
            // exception text.
            message = "[riversandlakes] wavedump failed: " + ex.Message;
            Plugin.Log.LogWarning("[RiversAndLakes] wavedump failed: " + ex);
        }

        return message;
    }

    private static string Format(float value)
    {
        // Prints up to four decimals in the invariant culture with no trailing zeros; for example,
        // 0.123456 prints as "0.1235" and 2 prints as "2".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    // Parameters the shoreline bake captures at spawn (or by 'rebuild').
    private static readonly string[] BakeParams =
    [
        "CMax", "HMin", "DMax", "DFull", "RunUp", "Period0", "Period1", "BeachSlope", "LipK",
        "ADeep", "WindMin", "WindMax", "Gamma2", "HRef", "GMax"
    ];

    // Lake-shore-only tunables: lake shoreline waves are off, so these have no effect.
    // 'set' warns and the help text documents it.
    private static readonly string[] LakeOnlyParams =
    [
        "ADeep", "WindMin", "WindMax", "Gamma2", "HRef", "GMax", "HMin", "CMax", "Period0", "Period1",
        "Amp1", "Seed1", "DFull", "DMax", "WallFade", "RunUp",
        "KappaDeep", "KappaBreak", "SigmaBreak", "SwashK", "SteepStart", "SteepSpan", "CrestTint",
        "ShoreQ1", "ShoreQ2", "ShoreQ3", "ShoreA1", "ShoreA2", "ShoreA3", "LakeScale", "BeachSlope", "LipK"
    ];

    /// <summary>
    /// The index is the view number that "debug" stores, so these seven entries set the 0..6 range
    /// that Run clamps to and that the help text states.
    /// </summary>
    private static readonly string[] DebugViews =
    [
        "off", "foam", "breaking", "dy (±0.4 m, blue = down)", "d (shore distance / 30 m)", "frac(tau)", "lakeScale"
    ];
}
