using HarmonyLib;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Skips the local player's input processing while plan mode is on — movement, combat and interaction stop with it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class PlayerTakeInputPlanModePatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!PlanModeController.Active)
                return true;
            // Returning false skips Player.TakeInput itself; the false result tells its callers
            // there is no input to take.
            __result = false;
            return false;
        }
    }
}
