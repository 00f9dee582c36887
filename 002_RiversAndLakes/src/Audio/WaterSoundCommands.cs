/*
 * Registers a terminal command, once, when the game's terminal initializes; the command reports
 * and changes water sound settings. The Harmony postfix builds the command. Each call passes the
 * argument array to Run, which toggles WaterSounds.Enabled, clamps and stores a volume, or returns
 * status text. The reply is printed to the console context and also logged. Sound names resolve to
 * WaterSounds config entries through Entry, and Volumes formats all of them.
 */
using System;
using System.Text;
using BepInEx.Configuration;

namespace RiversAndLakes.Audio
{
    // Player-facing console toggle and tuning for the speed-banded riverbed loop.
    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class WaterSoundCommands
    {
        private const string Usage =
            "riversandlakes_sound [status | on | off | volumes" +
            " | volume <0..2> | volume <lake|stream|fastriver|rapids|waterfall|lava> <0..2>]";

        private static bool s_registered;

        private static void Postfix()
        {
            // The flag stops later InitTerminal calls from registering the command a second time.
            if (s_registered) return;
            s_registered = true;

            new Terminal.ConsoleCommand(
                "riversandlakes_sound",
                "[RiversAndLakes] plan water sounds. Usage: " + Usage,
                delegate(Terminal.ConsoleEventArgs args)
                {
                    // Each reply string goes both to the console and to the plugin log.
                    string msg = Run(args.Args);
                    args.Context.AddString(msg);
                    Plugin.Log.LogInfo(msg);
                });
        }

        private static string Run(string[] a)
        {
            // The subcommand is read from index 1. With no arguments it defaults to status, and
            // unknown words also reach the default branch.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";

            switch (sub)
            {
                case "on":
                case "off":
                    // Enabled may be null; guard before setting it.
                    if (WaterSounds.Enabled != null)
                        WaterSounds.Enabled.Value = sub == "on";
                    return "[riversandlakes] water sounds " + sub;

                case "volumes":
                    return Volumes();

                case "volume":
                    // Three args selects a sound; two controls the master.
                    ConfigEntry<float> entry =
                        a.Length == 3 ? WaterSounds.Volume :
                        a.Length == 4 ? Entry(a[2]) :
                        null;
                    float v;
                    // The value is always the last argument and is parsed with the invariant
                    // culture, so "0.5" works under any locale. An unknown sound name, a wrong
                    // argument count or an unparseable number returns usage and changes nothing.
                    if (entry == null ||
                        !float.TryParse(
                            a[a.Length - 1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out v))
                    {
                        return "[riversandlakes] usage: " + Usage;
                    }
                    // For example, "volume rapids 3.5" stores 2 and "volume -1" stores 0 on the
                    // master.
                    entry.Value = UnityEngine.Mathf.Clamp(v, 0f, 2f);
                    return Volumes();

                default:
                    return WaterSounds.Status();
            }
        }

        private static ConfigEntry<float> Entry(string name)
        {
            // Lowercasing and stripping a trailing "volume" lets "RapidsVolume" and "rapids" both
            // reach index 3. A bare "volume" becomes empty and selects the master.
            string key = name.ToLowerInvariant();
            if (key.EndsWith("volume", StringComparison.Ordinal))
                key = key.Substring(0, key.Length - "volume".Length);

            switch (key)
            {
                case "lake":
                case "lapping":
                    return WaterSounds.BedVolumes[0];
                case "stream":
                    return WaterSounds.BedVolumes[1];
                case "torrent":
                case "fastriver":
                    return WaterSounds.BedVolumes[2];
                case "rapids":
                    return WaterSounds.BedVolumes[3];
                case "fall":
                case "waterfall":
                    return WaterSounds.FallVolume;
                case "lava":
                    return WaterSounds.LavaVolume;
                case "master":
                case "all":
                case "":
                    return WaterSounds.Volume;
                default:
                    // Null makes Run answer with the usage text.
                    return null;
            }
        }

        private static string Volumes()
        {
            StringBuilder sb = new StringBuilder("[riversandlakes] [Sound] volumes:");
            sb.Append(" Volume=" + Value(WaterSounds.Volume));
            // Bed entries print under BedVolumeKeys names, so both arrays are read with the same
            // index.
            for (int i = 0; i < WaterSounds.BedVolumes.Length; i++)
                sb.Append(" " + WaterSounds.BedVolumeKeys[i] + "=" + Value(WaterSounds.BedVolumes[i]));
            sb.Append(" WaterfallVolume=" + Value(WaterSounds.FallVolume));
            sb.Append(" LavaVolume=" + Value(WaterSounds.LavaVolume));
            return sb.ToString();
        }

        private static string Value(ConfigEntry<float> entry)
        {
            // A null entry shows as "-". Values print with two decimals in the invariant culture,
            // so 1.5 becomes "1.50".
            return entry == null
                ? "-"
                : entry.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
