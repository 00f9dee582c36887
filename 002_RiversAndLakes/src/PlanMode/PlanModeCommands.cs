using HarmonyLib;
using RiversAndLakes.Networking;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Client console command "riversandlakes" — toggles Plan Mode and reports back in the terminal (registered by
    /// patching Terminal.InitTerminal). The same permission gate as the hotkey applies.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class PlanModeCommands
    {
        static bool s_registered;

        static void Postfix()
        {
            // InitTerminal can run more than once; the flag keeps the command from being
            // registered twice.
            if (s_registered) return;
            s_registered = true;
            // The constructor registers the command, so the instance itself is not kept.
            _ = new Terminal.ConsoleCommand("riversandlakes",
                "[RiversAndLakes] toggle water plan mode (free-fly overview camera + planning menu)",
                (args) => PlanModeController.ToggleViaConsole(args.Context));
        }
    }
}
