/*
 * Registers a cheat console command after the terminal initialises and sends each call to a
 * report. The report covers carve status, the carve at a point, or scatter status and detail.
 * Every report, including a failure message, goes to the session log and, when a terminal context
 * exists, to the terminal.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    // A diagnostics console command that reports the shoreline carve at one place, or the
    // scatter status.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class ShoreTerrainCommands
    {
        const string Usage = "riversandlakes_carve [status | here [<x> <z>] | scatter [here]]";
        const float MaxCoordinate = 1e+06f;

        static bool s_registered;

        static void Postfix()
        {
            // InitTerminal can run more than once, and this flag keeps the command from being
            // registered twice.
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("riversandlakes_carve",
                "[RiversAndLakes] shoreline carve in the terrain. Usage: " + Usage,
                args =>
                {
                    string report;
                    // Catching here still yields a report line, so a failure is logged instead of
                    // being lost.
                    try { report = Run(args.Args); }
                    catch (Exception e) { report = "[riversandlakes] carve report failed: " + e.Message; }
                    Plugin.Log.LogInfo(report);     // always to the session log
                    args.Context?.AddString(report); // and to the terminal, when open
                },
                isCheat: true);
        }

        static string Run(string[] a)
        {
            // a[0] is the command name itself. With no subcommand, and for any unrecognised one
            // (see below), the status report is shown.
            var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            if (sub == "scatter")
            {
                // "scatter" alone, or followed by anything other than "here", gives the scatter
                // status.
                if (a.Length < 3 || a[2].ToLowerInvariant() != "here")
                    return Gameplay.PlanScatter.Status();
                return Viewer(out var viewer)
                    ? Gameplay.PlanScatter.Describe(viewer)
                    : "[riversandlakes] no player or camera";
            }
            if (sub != "here") return ShoreTerrain.Status();

            // From the given point, else the viewer.
            Vector3 pos;
            // Both coordinates are needed. "here 100" has only three arguments, so it falls back
            // to the viewer position.
            if (a.Length >= 4)
            {
                // Invariant culture makes "1.5" parse the same under every locale. The negated
                // comparisons reject NaN, because NaN fails every comparison, and infinity fails
                // the bound.
                if (!float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                    || !(Math.Abs(x) <= MaxCoordinate) || !(Math.Abs(z) <= MaxCoordinate))
                    return "[riversandlakes] usage: " + Usage;
                pos = new Vector3(x, 0, z);
            }
            else if (!Viewer(out pos))
                return "[riversandlakes] no player or camera: use riversandlakes_carve here <x> <z>";
            return ShoreTerrain.Describe(pos);
        }

        static bool Viewer(out Vector3 point)
        {
            if (Player.m_localPlayer)     { point = Player.m_localPlayer.transform.position; return true; }
            // The camera is used only when no local player exists, and never on a dedicated
            // server.
            if (Camera.main && !(ZNet.instance && ZNet.instance.IsDedicated()))
            { point = Camera.main.transform.position; return true; }
            point = default;
            return false;
        }
    }
}
