/*
 * Hooks vanilla lava code so plan lava acts like Ashlands lava: terrain lava queries report plan
 * lava values, the character heat check also admits plan lava outside the Ashlands, and building
 * pieces outside that biome take wear damage from it. Each hook is installed on its own, and one
 * that can't be found or patched is logged and left off while the rest still apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    internal static class LavaGameplayPatches
    {
        /// <summary>
        /// Wear applies only above this lava value and within WearGroundDistance of the ground,
        /// with hits every WearInterval seconds.
        /// </summary>
        const float WearLavaThreshold = 0.2f;
        const float WearGroundDistance = 1.5f;
        const float WearInterval = 2f;
        /// <summary>
        /// Damage per hit as a percentage of m_health, scaled by the lava value: with lava 0.5, no
        /// shield and no resist, 70 × 0.5 = 35, so a piece with m_health 400 loses 140; with ash
        /// resist it is 35 × 0.33 = 11.55, or 46.2.
        /// </summary>
        const float WearDamage = 70f;
        const float WearDamageShielded = 30f;
        const float WearResist = 0.33f;

        public static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(Heightmap), "GetLava", new[] { typeof(Vector3) }, "GetLavaPostfix");
            Patch(harmony, typeof(Heightmap), "IsLava", new[] { typeof(Vector3), typeof(float) }, "IsLavaPostfix");
            Patch(harmony, typeof(Character), "UpdateLava", new[] { typeof(float) }, null, "UpdateLavaTranspiler");
            Patch(harmony, typeof(WearNTear), "UpdateWear", new[] { typeof(float) }, "UpdateWearPostfix");
        }

        static void Patch(Harmony harmony, Type type, string method, Type[] args,
            string postfix = null, string transpiler = null)
        {
            try
            {
                // The exact parameter types pick the overload; the postfix and transpiler are
                // found by name on this class.
                var original = AccessTools.Method(type, method, args);
                if (original == null)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] lava: " + type.Name + "." + method + " not found; that lava hook is off");
                    return;
                }
                harmony.Patch(original,
                    null,
                    postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(LavaGameplayPatches), postfix)) : null,
                    transpiler != null ? new HarmonyMethod(AccessTools.Method(typeof(LavaGameplayPatches), transpiler)) : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] lava: could not hook " + type.Name + "." + method + " (" + e.Message + "); that lava hook is off");
            }
        }

        static void GetLavaPostfix(Heightmap __instance, Vector3 worldPos, ref float __result)
        {
            // The result becomes the larger of vanilla's value and the plan lava value; at 1 or
            // more it is already full and plan lava is not sampled.
            if (__result >= 1f || !PlanLava.Any) return;
            float v = PlanLava.ValueAt(__instance, worldPos);
            if (v > __result) __result = v;
        }

        static void IsLavaPostfix(Heightmap __instance, Vector3 worldPos, float lavaValue, ref bool __result)
        {
            // Only turns false into true, never the reverse.
            if (!__result && PlanLava.Any && PlanLava.ValueAt(__instance, worldPos) > lavaValue) __result = true;
        }

        static IEnumerable<CodeInstruction> UpdateLavaTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var isAshlands = AccessTools.Method(typeof(WorldGenerator), "IsAshlands", new[] { typeof(float), typeof(float) });
            var gate = AccessTools.Method(typeof(LavaGameplayPatches), nameof(LavaGate));
            var code = new List<CodeInstruction>(instructions);
            // The rewrite needs exactly one IsAshlands call; with any other count the method is
            // left unchanged.
            int hits = isAshlands == null ? 0 : code.FindAll(c => c.Calls(isAshlands)).Count;
            if (hits != 1)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] lava: Character.UpdateLava has " + hits + " Ashlands test(s), expected 1; plan lava heats only in the Ashlands");
                return code;
            }
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(isAshlands))
                {
                    // UpdateLava is an instance method, so argument 0 is the Character; loading it
                    // just before the call turns the stack x, z into x, z, character to match
                    // LavaGate.
                    var arg = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the inserted load so branches that targeted the call still
                    // push the argument first.
                    arg.labels.AddRange(code[i].labels);
                    code[i].labels.Clear();
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = gate;
                    code.Insert(i, arg);
                    break;
                }
            }
            return code;
        }

        static bool LavaGate(float x, float z, Character character)
        {
            if (WorldGenerator.IsAshlands(x, z)) return true;
            // Outside the Ashlands, plan lava heats a character that already has lava heat or that
            // PlanLava.Near finds within a margin of 4.
            return PlanLava.Any && character != null && (character.m_lavaHeatLevel > 0f || PlanLava.Near(x, z, 4f));
        }

        static void UpdateWearPostfix(WearNTear __instance, float time)
        {
            if (!PlanLava.Any || __instance == null) return;
            var nview = __instance.m_nview;
            // Only the owner applies wear, and the AshLands biome is left to vanilla.
            if (__instance.m_biome == Heightmap.Biome.AshLands || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var heightmap = __instance.m_heightmap;
            var position = __instance.transform.position;
            if (heightmap == null || !PlanLava.Near(position.x, position.z, 0f))
            {
                __instance.m_lavaTimer = 0f;
                return;
            }
            float lava = heightmap.GetLava(position);
            __instance.m_lavaValue = lava;
            // The negated comparisons also treat a NaN lava value or ground distance as no contact
            // and reset the timer.
            if (!(lava > WearLavaThreshold) || !(__instance.m_groundDist < WearGroundDistance) || __instance.m_ashDamageImmune)
            {
                __instance.m_lavaTimer = 0f;
                return;
            }
            // A zero timer means contact has just begun: the first pass only stores the time, and
            // damage waits a full interval.
            if (__instance.m_lavaTimer == 0f)
            {
                __instance.m_lavaTimer = time;
                return;
            }
            if (time - __instance.m_lavaTimer <= WearInterval) return;
            // The timer restarts before the removal and global key checks, so a blocked hit still
            // waits another interval.
            __instance.m_lavaTimer = time;
            float damage = (ShieldGenerator.IsInsideShieldCached(position, ref __instance.m_shieldChangeID)
                ? WearDamageShielded : WearDamage) * lava * (__instance.m_ashDamageResist ? WearResist : 1f);
            if (!__instance.CanBeRemoved() || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey((GlobalKeys)37)) return;
            __instance.ApplyDamage(damage / 100f * __instance.m_health, null);
        }
    }
}
