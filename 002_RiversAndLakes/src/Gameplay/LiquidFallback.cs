using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    // Vanilla Fish, Floating and Character all decide whether they are in water from the
    // WaterVolume of their zone. A zone whose volume isn't built yet reads its plan water as empty
    // air. While that is so, the owner's prefix below sets the same surface level from a local
    // plan hit instead; where a volume measured the body, vanilla stays in charge.
    internal static class LiquidFallback
    {
        static readonly HashSet<Component> s_held = new HashSet<Component>();
        /// <summary>
        /// The held set is pruned once its count reaches this value.
        /// </summary>
        static int s_pruneAt = PruneStart;

        // Held bodies can be destroyed while held, so a set that keeps growing is pruned of dead
        // references now and then.
        const int PruneStart = 256;

        internal static void Apply(Harmony harmony)
        {
            Hook(harmony, typeof(Fish), "CustomFixedUpdate", new[] { typeof(float) }, nameof(FishPrefix), null);
            Hook(harmony, typeof(Floating), "CustomFixedUpdate", new[] { typeof(float) }, nameof(FloatingPrefix), null);
            Hook(harmony, typeof(Character), "CustomFixedUpdate", new[] { typeof(float) }, nameof(CharacterPrefix), null);
            Hook(harmony, typeof(Fish), "GetWaterLevel", new[] { typeof(Vector3) }, null, nameof(FishWaterLevelPostfix));
        }

        static void Hook(Harmony harmony, Type type, string name, Type[] arguments, string prefix, string postfix)
        {
            try
            {
                var original = AccessTools.Method(type, name, arguments);
                if (original == null) throw new MissingMethodException(type.Name + "." + name + " is missing");
                harmony.Patch(original,
                    prefix != null ? new HarmonyMethod(typeof(LiquidFallback), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(LiquidFallback), postfix) : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] " + type.Name + " keeps vanilla's volume-only water (no plan-water fallback): " + e.Message);
            }
        }

        internal static void OnVolumePush(Component receiver)
        {
            // A volume that now measures the body takes it back from the fallback.
            if (s_held.Count > 0) s_held.Remove(receiver);
        }

        // Only the owner simulates the body, so only the owner's copy is held.
        static void FishPrefix(Fish __instance)
        {
            if (Owned(__instance.m_nview)) Hold(__instance, __instance, __instance.m_inWater);
        }

        static void FloatingPrefix(Floating __instance)
        {
            if (Owned(__instance.m_nview)) Hold(__instance, __instance, __instance.m_waterLevel);
        }

        static void CharacterPrefix(Character __instance)
        {
            if (Owned(__instance.m_nview)) Hold(__instance, __instance, __instance.m_waterLevel);
        }

        static void FishWaterLevelPostfix(Fish __instance, Vector3 point, ref float __result)
        {
            // Only fish with no water volume use plan water; a lava plan yields nothing here.
            if (__instance.m_waterVolume == null && LocalLiquid.TryGetWaterSurface(point, 1f, out float level, out _)) __result = level;
        }

        static bool Owned(ZNetView view) => view != null && view.IsValid() && view.IsOwner();

        static void Hold(Component receiver, IWaterInteractable water, float reported)
        {
            bool held = s_held.Count > 0 && s_held.Contains(receiver);
            // -10000 and below means vanilla found no water; any higher level came from a real
            // volume.
            if (!held && reported > -9999f) return; // the volume measured it: vanilla is in charge

            var position = receiver.transform.position;
            // Only while the zone's water volume is still pending; once built, vanilla measures
            // the surface itself.
            if (!held && !PlanVolumeManager.ZoneWaterPending(position)) return;
            if (LocalLiquid.TryGetWaterSurface(position, 1f, out float level, out _))
            {
                water.SetLiquidLevel(level, LiquidType.Water, null);
                if (!held)
                {
                    s_held.Add(receiver);
                    if (s_held.Count >= s_pruneAt)
                    {
                        s_held.RemoveWhere(component => component == null);
                        // The prune threshold doubles with the survivors and never drops below
                        // PruneStart, so the cost of pruning averages out over many adds.
                        s_pruneAt = Math.Max(PruneStart, s_held.Count * 2);
                    }
                }
            }
            else if (held)
            {
                // -10000 is vanilla's value for no water, so the body falls back to being out of
                // water when it leaves plan water.
                water.SetLiquidLevel(-10000f, LiquidType.Water, null);
                s_held.Remove(receiver);
            }
        }
    }
}
