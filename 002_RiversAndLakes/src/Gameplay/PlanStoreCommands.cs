/*
 * Adds a console command, registered once after the game terminal initialises. It prints the
 * persistence status and the plan registry's plan count, a 12-character digest prefix and its sync
 * flag.
 */
using System.Text;
using HarmonyLib;
using RiversAndLakes.Networking;
using RiversAndLakes.Persistence;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Diagnostics for the plan document registry.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class PlanStoreCommands
    {
        /// <summary>
        /// Guards against registering the command twice, because the postfix runs after every
        /// InitTerminal call.
        /// </summary>
        private static bool s_registered;

        private static void Postfix()
        {
            if (s_registered) return;
            s_registered = true;

            new Terminal.ConsoleCommand(
                "riversandlakes_store",
                "[RiversAndLakes] dump plan registry + persistence status",
                args =>
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[riversandlakes] {PlanStore.DescribeStatus()}");
                    // The digest is cut to its first 12 characters to keep the line short.
                    sb.AppendLine($"[riversandlakes] registry: {PlanNetwork.Registry.Count} plan(s), digest {PlanNetwork.Registry.Digest().Substring(0, 12)}, synced={PlanNetwork.RegistrySynced}");
                    // TrimEnd drops the newline that the last AppendLine leaves, so the console
                    // gets no blank trailing line.
                    args.Context.AddString(sb.ToString().TrimEnd());
                },
                true);
        }
    }
}
