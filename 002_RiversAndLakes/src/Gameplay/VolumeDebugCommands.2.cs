/*
 * Adds a cheat console command that prints a multi-line status report about plan water volumes and
 * liquid queries. The command is registered once, from a postfix on Terminal.InitTerminal. The
 * report starts with the volume manager status and one line per body flow. With a local player, it
 * adds that player's plan surface, the game's water level, character liquid state, the count of
 * plan-owned volumes, lava state, and the status lines of the lava renderers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class VolumeDebugCommands
    {
        /// <summary>
        /// Set on the first InitTerminal call, so later calls do not register the command again.
        /// </summary>
        private static bool s_registered;

        private static void Postfix()
        {
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("riversandlakes_volumes",
                "[RiversAndLakes] dump plan volume/liquid-query status at the player position",
                args => args.Context.AddString(StatusReport()), isCheat: true);
        }

        private static string StatusReport()
        {
            var report = new StringBuilder();
            report.Append("[riversandlakes] " + PlanVolumeManager.DescribeStatus());
            foreach (string flow in BodyFlows.Describe())
                report.AppendLine().Append("[riversandlakes] " + flow);

            Player player = Player.m_localPlayer;
            // Without a local player, the report ends after the manager and flow lines, since all
            // remaining queries need a position.
            if (player == null)
            {
                report.AppendLine().Append("[riversandlakes] no local player (dedicated server?) — " +
                    "position queries skipped");
                return report.ToString().TrimEnd();
            }

            Vector3 p = player.transform.position;
            if (LocalLiquid.TryGetLocalSurface(p, out float level, out Guid body))
                report.AppendLine().Append(string.Format(
                    "[riversandlakes] LocalLiquid at player: level y={0:0.00}, plan {1:N}", level, body));
            else
                report.AppendLine().Append("[riversandlakes] LocalLiquid at player: no plan surface here");

            WaterVolume via = null;
            // This call passes through the ExactGetWaterLevel postfix, so the printed level
            // already includes any higher plan surface; "via" names the volume the game reported.
            float vanilla = Floating.GetWaterLevel(p, ref via);
            report.AppendLine().Append("[riversandlakes] Floating.GetWaterLevel: y=" +
                vanilla.ToString("0.00", CultureInfo.InvariantCulture) +
                (via != null ? " via " + via.gameObject.name : " (no volume)"));

            Character player_c = player;
            report.AppendLine().Append(string.Format(
                "[riversandlakes] character: InLiquid={0}, InWater={1}, ", player_c.InLiquid(),
                player_c.InWater()) + string.Format("IsSwimming={0}, depth={1}",
                player_c.IsSwimming(),
                player_c.InLiquidDepth().ToString("0.00", CultureInfo.InvariantCulture)));

            int owned = 0;
            // Plan ownership is counted by the "plan_" name prefix, not through PlanVolumeManager,
            // so any volume with that name prefix is counted.
            foreach (WaterVolume v in WaterVolume.Instances)
                if (v.gameObject.name.StartsWith("plan_", StringComparison.Ordinal)) owned++;
            report.AppendLine().Append("[riversandlakes] live WaterVolumes owned by plans: " + owned);
            // Invariant culture keeps '.' as the decimal separator in the lava figures, whatever
            // the system locale.
            CultureInfo i = CultureInfo.InvariantCulture;
            // FindHeightmap can return null away from loaded terrain, in which case the lava value
            // is reported as missing.
            Heightmap heightmap = Heightmap.FindHeightmap(p);
            report.AppendLine().Append(string.Format(i,
                "[riversandlakes] lava: {0} plan lava bodies (any={1}), here GetLava=", PlanLava.Lattices.Count,
                PlanLava.Any) + (heightmap != null ? heightmap.GetLava(p).ToString("0.00", i) : "no heightmap") +
                string.Format(i, ", heat={0}, InLava={1}", player_c.m_lavaHeatLevel.ToString("0.00", i),
                    player_c.InLava()));
            report.AppendLine().Append("[riversandlakes] " + Rendering.LavaLights.Describe());
            report.AppendLine().Append("[riversandlakes] " + Rendering.LavaEffects.Describe());
            report.AppendLine().Append("[riversandlakes] " + Rendering.LavaHaze.Describe());

            // Every line after the first is started with AppendLine, and TrimEnd strips trailing
            // whitespace left by the last entry.
            return report.ToString().TrimEnd();
        }
    }
}
