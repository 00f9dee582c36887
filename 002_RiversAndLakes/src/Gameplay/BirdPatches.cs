using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Keeps flying birds out of plan water:
    ///
    ///  - DANGER. The transpiler swaps the DangerNearby test in
    ///    RandomFlyingBird.FindLandingPoint and CustomFixedUpdate for one that
    ///    also treats a position submerged in plan water as danger.
    ///  - AIRSPACE. A postfix on RandomizeWaypoint raises a flight target that
    ///    lies at or under a plan water surface back above it.
    /// </summary>
    internal static class BirdPatches
    {
        // How far below a plan water surface a position must lie to count as
        // submerged.
        private const float SubmergedDepth = 0.1f;

        // Minimum height of a raised flight target above the plan water surface.
        private const float FlyClearance = 1f;

        /// <summary>
        /// Each hook is applied on its own, so a missing or failing target disables only that hook.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // The arguments are positional: postfix first, then transpiler.
            Patch(harmony, nameof(RandomFlyingBird.FindLandingPoint), null, nameof(DangerTranspiler));
            Patch(harmony, nameof(RandomFlyingBird.CustomFixedUpdate), null, nameof(DangerTranspiler));
            Patch(harmony, nameof(RandomFlyingBird.RandomizeWaypoint), nameof(RandomizeWaypointPostfix), null);
        }

        private static void Patch(Harmony harmony, string method, string postfix = null, string transpiler = null)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(RandomFlyingBird), method);
                // AccessTools.Method returns null when the method does not exist, such as on a
                // game build that renamed it.
                if (target == null)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] birds: RandomFlyingBird.{method} not found; that bird hook is off");
                    return;
                }
                harmony.Patch(target,
                    postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BirdPatches), postfix)),
                    transpiler: transpiler == null ? null : new HarmonyMethod(AccessTools.Method(typeof(BirdPatches), transpiler)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] birds: could not hook RandomFlyingBird.{method} ({e.Message}); that bird hook is off");
            }
        }

        /// <summary>
        /// Replaces the bird's danger test with one that keeps the original
        /// test and also counts submersion in plan water as danger.
        /// </summary>
        private static IEnumerable<CodeInstruction> DangerTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo from = AccessTools.Method(typeof(RandomFlyingBird), nameof(RandomFlyingBird.DangerNearby), new[] { typeof(Vector3) });
            MethodInfo to = AccessTools.Method(typeof(BirdPatches), nameof(DangerNearby));

            // Count what is actually hooked instead of asserting it: a
            // zero-match transpiler compiles to the identity method, and a
            // missed bird silently keeps landing and circling on plan water.
            var buffer = new List<CodeInstruction>(instructions);
            int hooked = 0;
            foreach (CodeInstruction instruction in buffer)
            {
                // If the original DangerNearby cannot be found, nothing is replaced and the count
                // below stays 0.
                if (from != null && instruction.Calls(from))
                {
                    // A callvirt on the instance method becomes a call to the static one. Its
                    // (bird, p) parameters match the instance-then-Vector3 stack layout exactly.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = to;
                    hooked++;
                }
            }
            // A count above 1 still replaces every match; the warning only reports the unexpected
            // shape.
            if (hooked != 1)
                Plugin.Log.LogWarning($"[RiversAndLakes] birds: RandomFlyingBird.{original?.Name} has {hooked} danger test(s), expected 1; birds there ignore plan water");
            return buffer;
        }

        private static bool DangerNearby(RandomFlyingBird bird, Vector3 p)
        {
            // The original test runs first, and a true result skips the water lookup.
            return bird.DangerNearby(p) || Submerged(p);
        }

        /// <summary>
        /// True when a position lies more than SubmergedDepth below a plan
        /// water surface.
        /// </summary>
        private static bool Submerged(Vector3 p)
        {
            // With no plan water loaded, the surface lookup is skipped entirely.
            if (PlanSurfaces.Instance.Lattices.Count == 0)
                return false;
            // The lookup is taken 0.1 above p. With a surface at 5, p.y 4.85 gives 4.95 < 5 and
            // counts as submerged; p.y 4.95 gives 5.05 and does not.
            if (!LocalLiquid.TryGetLocalSurface(new Vector3(p.x, p.y + SubmergedDepth, p.z), out float surface, out Guid _))
                return false;
            return p.y + SubmergedDepth < surface;
        }

        /// <summary>
        /// Raises a non-ground flight target that lies too close above or under
        /// a plan water surface into the bird's altitude band above it.
        /// Ground waypoints are left alone.
        /// </summary>
        private static void RandomizeWaypointPostfix(RandomFlyingBird __instance)
        {
            if (__instance == null || __instance.m_groundwp || PlanSurfaces.Instance.Lattices.Count == 0)
                return;
            Vector3 target = __instance.m_waypoint;
            if (LocalLiquid.TryGetLocalSurface(target, out float surface, out Guid _)
                && target.y < surface + FlyClearance + __instance.m_minAlt)
            {
                __instance.m_waypoint.y = surface + FlyClearance + UnityEngine.Random.Range(__instance.m_minAlt, __instance.m_maxAlt);
            }
        }
    }
}
