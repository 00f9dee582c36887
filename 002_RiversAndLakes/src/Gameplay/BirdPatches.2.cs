/*
 * Hooks three flying-bird methods with Harmony so birds also treat plan water as something to
 * avoid. The two landing and update methods have their danger-nearby calls rerouted to a static
 * wrapper that adds a submerged test, and waypoint randomizing gets a postfix that lifts air
 * waypoints clear of plan water. Each hook is installed on its own, so a missing or throwing
 * target logs a warning and switches off only that hook. Both water checks return early while
 * PlanSurfaces holds no lattices, and both read the water height through
 * LocalLiquid.TryGetLocalSurface.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Persistence;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    internal static class BirdPatches
    {
        /// <summary>
        /// a point counts as submerged only when it lies more than this far below the surface: with
        /// the surface at 10, y 9.85 tests 9.95 &lt; 10 and is submerged, while y 9.95 tests 10.05
        /// and is not.
        /// </summary>
        private const float SubmergedDepth = 0.1f;

        /// <summary>
        /// each hook is independent, so Apply still installs the others when one target is missing.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Patch(harmony, "FindLandingPoint", null, "DangerTranspiler");
            Patch(harmony, "CustomFixedUpdate", null, "DangerTranspiler");
            Patch(harmony, "RandomizeWaypoint", "RandomizeWaypointPostfix", null);
        }

        /// <summary>
        /// the postfix and transpiler arguments name private static methods of BirdPatches and are
        /// looked up by name, so renaming them turns that hook off with a warning.
        /// </summary>
        private static void Patch(Harmony harmony, string method, string postfix = null, string transpiler = null)
        {
            try
            {
                var target = AccessTools.Method(typeof(RandomFlyingBird), method);
                if (target == null)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] birds: RandomFlyingBird." + method + " not found; that bird hook is off");
                    return;
                }
                harmony.Patch(target,
                    postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BirdPatches), postfix)),
                    transpiler: transpiler == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BirdPatches), transpiler)));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] birds: could not hook RandomFlyingBird." + method + " (" + ex.Message + "); that bird hook is off");
            }
        }

        // replace each DangerNearby call with BirdPatches.DangerNearby: the same test plus "submerged". they are instance
        // calls, so the bird is already on the stack; the static replacement takes it as its first argument.
        private static IEnumerable<CodeInstruction> DangerTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // only the Vector3 overload is matched; if it cannot be found, nothing is rewritten,
            // found stays 0, and the warning below fires.
            var target = AccessTools.Method(typeof(RandomFlyingBird), "DangerNearby", new[] { typeof(Vector3) });
            var replacement = AccessTools.Method(typeof(BirdPatches), "DangerNearby");
            var list = new List<CodeInstruction>(instructions);
            int found = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (target != null && list[i].Calls(target))
                {
                    // the opcode must become Call because the replacement is static; the stack
                    // already holds the bird and then the Vector3, which matches the replacement's
                    // parameter order.
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = replacement;
                    found++;
                }
            }
            // every match is still rewritten; the warning only flags a count other than one, so
            // zero matches leave that method ignoring plan water.
            if (found != 1)
                Plugin.Log.LogWarning("[RiversAndLakes] birds: RandomFlyingBird." + (original != null ? original.Name : "") + " has " + found + " danger test(s), expected 1; birds there ignore plan water");
            return list;
        }

        /// <summary>
        /// the bird's own test runs first, and Submerged is evaluated only when it reports no
        /// danger.
        /// </summary>
        private static bool DangerNearby(RandomFlyingBird bird, Vector3 p)
        {
            return bird.DangerNearby(p) || Submerged(p);
        }

        private static bool Submerged(Vector3 p)
        {
            // with no lattices there is no plan water to test against.
            if (PlanSurfaces.Instance.Lattices.Count == 0) return false;
            float surface; System.Guid plan;
            // the lookup and the comparison both use the point raised by SubmergedDepth, so a
            // point only barely under the surface does not count.
            return LocalLiquid.TryGetLocalSurface(new Vector3(p.x, p.y + SubmergedDepth, p.z), out surface, out plan)
                && p.y + SubmergedDepth < surface;
        }

        // an air waypoint that lies less than the clearance plus the minimum altitude above plan water is lifted to
        // the clearance plus a random altitude above that surface.
        private const float FlyClearance = 1f;

        private static void RandomizeWaypointPostfix(RandomFlyingBird __instance)
        {
            // ground waypoints are left untouched, and so is every waypoint while no plan water
            // exists.
            if (__instance == null || __instance.m_groundwp || PlanSurfaces.Instance.Lattices.Count == 0) return;
            var p = __instance.m_waypoint;
            float surface; System.Guid plan;
            // with the surface at 5, a minimum altitude of 2 and clearance 1, the threshold is 8;
            // a waypoint at y 7 is moved to 6 plus a random value between the minimum and maximum
            // altitude.
            if (LocalLiquid.TryGetLocalSurface(p, out surface, out plan) && p.y < surface + FlyClearance + __instance.m_minAlt)
                __instance.m_waypoint.y = surface + FlyClearance + UnityEngine.Random.Range(__instance.m_minAlt, __instance.m_maxAlt);
        }
    }
}
