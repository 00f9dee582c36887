using System;
using System.Globalization;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// The world generation console command: generate, regenerate, cancel or remove rivers and
    /// lakes, show progress and generators, reset the world's generation state, and dump the
    /// world's sampled terrain (.rlwg) to BepInEx/RiversAndLakes/worldgen. On a guest the line is
    /// sent to the server, which runs it for admins only and sends the answer back; where the
    /// game is hosted locally it runs here.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class WorldGenCommands
    {
        /// <summary>
        /// Postfix runs after every InitTerminal call. This flag makes sure only the first call
        /// adds the command.
        /// </summary>
        private static bool s_registered;
        private const string Usage =
            "riversandlakes_worldgen [status | generators" +
            " | generate whole|newland [generator] | regenerate [generator]" +
            " | cancel | remove | clearstones | reset confirm | dump [cellSize=16] [radius] [x z]]";
        /// <summary>
        /// This limit applies to every number dump takes, including cell size and radius, not only
        /// the coordinates.
        /// </summary>
        private const float MaxCoordinate = 100000f;
        /// <summary>
        /// This cap only shortens a refused line in the log. Accepted lines are logged in full.
        /// </summary>
        private const int MaxPeerLine = 200;

        private static void Postfix()
        {
            if (s_registered)
                return;
            s_registered = true;

            new Terminal.ConsoleCommand("riversandlakes_worldgen",
                "[RiversAndLakes] world generation (host; admins): generate rivers and lakes" +
                " for this world, its progress, undo; dump writes the world's sampled" +
                " terrain (.rlwg) to BepInEx/RiversAndLakes/worldgen. Usage: " + Usage,
                (args) =>
                {
                    // Args[0] is the command name. The remaining words are joined back with single
                    // spaces.
                    string line = args.Args.Length > 1
                        ? string.Join(" ", args.Args, 1, args.Args.Length - 1)
                        : string.Empty;
                    string resultInGame;
                    // Any exception turns into a message line, so a failure shows on the console
                    // instead of escaping into the terminal.
                    try
                    {
                        resultInGame = Execute(line);
                    }
                    catch (Exception e)
                    {
                        resultInGame = "[riversandlakes] worldgen failed: " + e.Message;
                    }
                    // BepInEx console / log.
                    Plugin.Log.LogInfo(resultInGame);
                    // In-game dev console (the game's Console window).
                    args.Context?.AddString(resultInGame);
                }, true);
        }

        /// <summary>
        /// The console on this machine typed the line. On a guest it goes to the server, whose
        /// answer comes back; where the game is hosted locally the command runs here.
        /// </summary>
        private static string Execute(string line)
        {
            // A null ZNet.instance, as outside a world, means the command runs locally. Only a
            // connected non-server client forwards the line, and its answer arrives later through
            // ShowHostText.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                if (!PlanTransport.SendWorldGen(line))
                    return "[riversandlakes] worldgen: not connected to a server";
                return "[riversandlakes] worldgen: sent to the server (\"" + line +
                       "\"); its answer follows here";
            }
            // ToConsole is passed as the reply, so later messages from the run also reach this
            // console.
            return Run(line, ToConsole, LocalName());
        }

        /// <summary>Who typed a locally-run command: the local player's name, "the server console"
        /// when there is none, "the host" when reading it fails.</summary>
        private static string LocalName()
        {
            try
            {
                // A dedicated server has no local player.
                string player = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetPlayerName()
                    : null;
                return string.IsNullOrEmpty(player) ? "the server console" : player;
            }
            catch (Exception) { return "the host"; }
        }

        /// <summary>
        /// A peer typed the line, via the console command; the answer goes back to that peer
        /// (PlanTransport.SendWorldGenText). Only admins may run it, and every use is logged on
        /// the server.
        /// </summary>
        internal static void RunForPeer(long peerId, string line)
        {
            Action<string> reply = (text) =>
                PlanTransport.SendWorldGenText(peerId, text);
            // The admin check happens before the line is parsed, so a refused peer's line never
            // reaches Run.
            if (!PlanAccess.IsAdmin(peerId))
            {
                // A long refused line is logged as its first 200 characters followed by "…". A
                // null line is logged as empty.
                string shown = line == null ? string.Empty
                    : (line.Length > MaxPeerLine ? line.Substring(0, MaxPeerLine) + "…"
                                                 : line);
                Plugin.Log.LogInfo(string.Format(
                    "[RiversAndLakes] worldgen command from peer {0} refused (not an admin): {1}",
                    peerId, shown));
                reply("[riversandlakes] worldgen: only the server's admins may run this");
                return;
            }
            Plugin.Log.LogInfo(
                string.Format("[RiversAndLakes] worldgen command from peer {0}: {1}", peerId, line));
            string result;
            try
            {
                // When no name is found, the peer is named by id, e.g. "peer 12345".
                string who = ZNet.instance?.GetPeer(peerId)?.m_playerName;
                result = Run(line, reply,
                    string.IsNullOrEmpty(who) ? "peer " + peerId.ToString() : who);
            }
            catch (Exception e)
            {
                result = "[riversandlakes] worldgen failed on the server: " + e.Message;
            }
            Plugin.Log.LogInfo(result);
            // The final answer goes to the peer as well, after any messages Run already sent
            // through reply.
            reply(result);
        }

        /// <summary>
        /// The server's answer to a locally typed worldgen line: show it on this machine's
        /// console and in the log.
        /// </summary>
        internal static void ShowHostText(string text)
        {
            Plugin.Log.LogInfo(text);
            ToConsole(text);
        }

        /// <summary>
        /// One worldgen command line -- status, cancel, generators, generate, regenerate,
        /// remove, clearstones, reset, or dump. Returns the answer, or the usage line when the
        /// line is not understood.
        /// </summary>
        private static string Run(string line, Action<string> reply, string who)
        {
            // A null, empty or blank line has no tokens and runs status.
            var tokens = (line ?? string.Empty)
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = tokens.Length > 0 ? tokens[0].ToLowerInvariant() : "status";
            switch (verb)
            {
                case "status":
                    return WorldSampler.Status() + WorldGenRunner.Status();
                case "cancel":
                    // When WorldGenRunner.Cancel returns null, the sampler's cancel answer is used
                    // instead.
                    return WorldGenRunner.Cancel() ?? WorldSampler.Cancel();
                case "generators":
                    return WorldGenRunner.Generators();
                case "generate":
                {
                    string mode = tokens.Length > 1 ? tokens[1].ToLowerInvariant() : string.Empty;
                    // Only 2 or 3 tokens are accepted. The generator word is lowercased to match
                    // the lowercase-only ids.
                    if (tokens.Length < 2 || tokens.Length > 3 ||
                        (mode != "whole" && mode != "newland"))
                        return "[riversandlakes] usage: riversandlakes_worldgen generate whole|newland " +
                               "[generator] ('generators' lists them)";
                    return WorldGenRunner.Generate(mode == "whole" ? WorldGenMode.Whole : WorldGenMode.NewLand,
                        tokens.Length == 3 ? tokens[2].ToLowerInvariant() : null, who, reply);
                }
                case "regenerate":
                    if (tokens.Length > 2)
                        return "[riversandlakes] usage: riversandlakes_worldgen regenerate [generator] " +
                               "(remove, then generate again)";
                    return WorldGenRunner.Regenerate(
                        tokens.Length == 2 ? tokens[1].ToLowerInvariant() : null, who, reply);
                case "remove":
                    return WorldGenRunner.Remove();
                case "clearstones":
                    return WorldGenRunner.ClearStones();
                case "reset":
                    // Reset needs the exact word "confirm", so a bare "reset" only explains what
                    // it would do.
                    if (tokens.Length != 2 || tokens[1].ToLowerInvariant() != "confirm")
                        return "[riversandlakes] worldgen: 'reset confirm' forgets this world's " +
                               "generation state (its choice and runs; placed water stays, " +
                               "'remove' first to take it away)";
                    return WorldGenRunner.ResetState();
                case "dump":
                    float cellSize = 16f;
                    float radius = 0f;
                    Vector2? center = null;
                    // Dump accepts 1, 2, 3 or 5 tokens. Four tokens would give x without z, so
                    // that count is refused.
                    if ((tokens.Length > 1 && !TryNumber(tokens[1], out cellSize)) ||
                        (tokens.Length > 2 && !TryNumber(tokens[2], out radius)) ||
                        tokens.Length == 4 || tokens.Length > 5)
                        return "[riversandlakes] usage: " + Usage;
                    if (tokens.Length == 5)
                    {
                        if (!TryNumber(tokens[3], out float x) || !TryNumber(tokens[4], out float z))
                            return "[riversandlakes] usage: " + Usage;
                        center = new Vector2(x, z);
                    }
                    return WorldSampler.Start(cellSize, radius, center, reply);
                default:
                    return "[riversandlakes] usage: " + Usage;
            }
        }

        private static bool TryNumber(string text, out float value)
        {
            // Invariant culture makes "12.5" parse the same on every locale. Float style also
            // accepts exponents such as "1e3" = 1000. NaN and infinity fail the range check.
            return float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) &&
                   Math.Abs(value) <= MaxCoordinate;
        }

        /// <summary>
        /// Console.instance is null when there is no console window, and then the text is dropped.
        /// </summary>
        private static void ToConsole(string text)
        {
            ((Terminal)Console.instance)?.AddString(text);
        }
    }
}
