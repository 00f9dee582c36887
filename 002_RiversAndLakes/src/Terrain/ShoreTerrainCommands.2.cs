/*
 * A Harmony postfix on Terminal.InitTerminal registers the cheat command riversandlakes_carve the
 * first time it runs. The handler passes the arguments to Run, which picks a subcommand and
 * returns a report string from ShoreTerrain or PlanScatter; the report goes to the plugin log and
 * to the console context. The scatter here and here subcommands without coordinates take their
 * point from Viewer.
 */
using System;
using System.Globalization;
using HarmonyLib;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    // Console commands for the shoreline carve:
    // `riversandlakes_carve [here [<x> <z>] | status | scatter [here]]`.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class ShoreTerrainCommands
    {
        private const string Usage = "riversandlakes_carve [status | here [<x> <z>] | scatter [here]]";
        /// <summary>
        /// The negated comparisons against this bound also reject NaN and infinity, because any
        /// comparison with NaN is false.
        /// </summary>
        private const float MaxCoordinate = 1000000f;

        /// <summary>
        /// Makes sure the command is registered only once, however many times the postfix runs.
        /// </summary>
        private static bool s_registered;

        private static void Postfix()
        {
            if (s_registered)
            {
                return;
            }

            s_registered = true;

            new Terminal.ConsoleCommand("riversandlakes_carve", "[RiversAndLakes] shoreline carve in the terrain. Usage: " + Usage, args =>
            {
                string report;
                try
                {
                    // An exception becomes the report text, so it is shown in the console instead
                    // of escaping the command handler.
                    report = Run(args.Args);
                }
                catch (Exception error)
                {
                    report = "[riversandlakes] carve report failed: " + error.Message;
                }

                Plugin.Log.LogInfo(report);
                // The context can be null, so the report is always logged but only echoed to the
                // console when one exists.
                args.Context?.AddString(report);
            }, isCheat: true);
        }

        private static string Run(string[] a)
        {
            // Subcommands start at index 1 and ignore case; with no argument the command reports
            // the status.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            if (sub == "scatter")
            {
                if (a.Length < 3 || a[2].ToLowerInvariant() != "here")
                {
                    return PlanScatter.Status();
                }

                return Viewer(out Vector3 viewScatter)
                    ? PlanScatter.Describe(viewScatter)
                    : "[riversandlakes] no player or camera";
            }

            // Any word other than here also gets the carve status, so an unknown subcommand is not
            // an error.
            if (sub != "here")
            {
                return ShoreTerrain.Status();
            }

            Vector3 point;
            // At least two values after here are needed: "here 100 -20" describes (100, 0, -20),
            // while "here 100" falls back to the viewer's position.
            if (a.Length >= 4)
            {
                if (!float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                    !(Math.Abs(x) <= MaxCoordinate) || !(Math.Abs(z) <= MaxCoordinate))
                {
                    return "[riversandlakes] usage: " + Usage;
                }

                // Only x and z are used, so y is set to 0.
                point = new Vector3(x, 0f, z);
            }
            else if (!Viewer(out point))
            {
                return "[riversandlakes] no player or camera: use riversandlakes_carve here <x> <z>";
            }

            return ShoreTerrain.Describe(point);
        }

        // The console viewer's position: the player, else the main camera. A dedicated server console has
        // no camera viewer, so this declines and the command asks for explicit coordinates.
        private static bool Viewer(out Vector3 point)
        {
            if (Player.m_localPlayer != null)
            {
                point = Player.m_localPlayer.transform.position;
                return true;
            }

            Camera camera = Camera.main;
            // The dedicated-server check keeps a server-side camera from being used as the viewer.
            if (camera != null && !(ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                point = camera.transform.position;
                return true;
            }

            point = default;
            return false;
        }
    }
}
