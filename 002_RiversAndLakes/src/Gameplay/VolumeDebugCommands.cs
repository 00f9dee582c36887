/*
 * Registers a console command, once, through a postfix on terminal initialization, and builds a
 * multi-line status report for it. The report starts with the plan volume and flow descriptions.
 * For the local player it compares the exact plan surface with the game's water level and the
 * character's liquid flags, counts live plan-named water volumes, and ends with lava state and the
 * lava renderers' descriptions.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Runtime diagnostics for plan liquid volumes. Type `riversandlakes_volumes` in the
    /// valheim console (F5) to dump what valheim's own liquid machinery sees right now:
    /// the plan volume status, what Floating.GetWaterLevel and the local character say
    /// at the player's position versus the exact surface, and the lava state there.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class VolumeDebugCommands
    {
        /// <summary>
        /// The postfix may run on each terminal initialization; this flag keeps the command from
        /// being registered twice.
        /// </summary>
        static bool s_registered;

        static void Postfix()
        {
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("riversandlakes_volumes",
                "[RiversAndLakes] dump plan volume/liquid-query status at the player position",
                args => args.Context.AddString(StatusReport()), true);
        }

        static string StatusReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("[riversandlakes] " + PlanVolumeManager.DescribeStatus());
            foreach (var line in BodyFlows.Describe()) sb.AppendLine("[riversandlakes] " + line);

            var player = Player.m_localPlayer;
            if (player == null)
            {
                sb.AppendLine("[riversandlakes] no local player (dedicated server?) — position queries skipped");
                return sb.ToString().TrimEnd();
            }
            var pos = player.transform.position;

            if (LocalLiquid.TryGetLocalSurface(pos, out var localLevel, out var lakeId))
                sb.AppendLine($"[riversandlakes] LocalLiquid at player: level y={localLevel:0.00}, plan {lakeId:N}");
            else
                sb.AppendLine("[riversandlakes] LocalLiquid at player: no plan surface here");

            WaterVolume hitVolume = null;
            // The game's own water query at the player; hitVolume receives the volume it used or
            // stays null.
            float vanillaLevel = Floating.GetWaterLevel(pos, ref hitVolume);
            sb.AppendLine($"[riversandlakes] Floating.GetWaterLevel: y={vanillaLevel.ToString("0.00", CultureInfo.InvariantCulture)}"
                + (hitVolume != null ? " via " + hitVolume.gameObject.name : " (no volume)"));

            var ch = (Character)player;
            sb.AppendLine($"[riversandlakes] character: InLiquid={ch.InLiquid()}, InWater={ch.InWater()}, " +
                $"IsSwimming={ch.IsSwimming()}, depth={ch.InLiquidDepth().ToString("0.00", CultureInfo.InvariantCulture)}");
            int planVolumes = 0;
            // Plan volumes are recognized here only by the plan_ name prefix.
            foreach (var wv in WaterVolume.Instances)
                if (wv.gameObject.name.StartsWith("plan_", StringComparison.Ordinal))
                    planVolumes++;
            sb.AppendLine($"[riversandlakes] live WaterVolumes owned by plans: {planVolumes}");

            // Lava: the heightmap's lava value here and the character's heat level.
            var inv = CultureInfo.InvariantCulture;
            // The heightmap may be missing at this spot, in which case the lava value is reported
            // as absent.
            var hm = Heightmap.FindHeightmap(pos);
            sb.AppendLine($"[riversandlakes] lava: {PlanLava.Lattices.Count} plan lava bodies (any={PlanLava.Any}), here GetLava="
                + (hm != null ? hm.GetLava(pos).ToString("0.00", inv) : "no heightmap")
                + $", heat={ch.m_lavaHeatLevel.ToString("0.00", inv)}, InLava={ch.InLava()}");
            sb.AppendLine("[riversandlakes] " + Rendering.LavaLights.Describe());
            sb.AppendLine("[riversandlakes] " + Rendering.LavaEffects.Describe());
            sb.AppendLine("[riversandlakes] " + Rendering.LavaHaze.Describe());
            // TrimEnd drops the final newline so the console shows no trailing blank line.
            return sb.ToString().TrimEnd();
        }
    }
}
