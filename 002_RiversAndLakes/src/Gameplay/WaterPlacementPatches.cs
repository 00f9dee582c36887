using System;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Gameplay {
    // boats and rafts are pieces placed on water. Player.PieceRayTest is the test the build
    // ghost runs every frame. After it, a plan's water surface up to RayLength metres along
    // the camera's look ray becomes a valid water target. That target is used only within
    // the player's placement range
    internal static class WaterPlacementPatches {
        const float RayLength = 50f;
        static bool s_patched;
        static Collider s_standIn;
        // only water counts, not the other liquid
        static readonly Predicate<Guid> s_water = id => PlanSurfaces.Instance.LiquidOf(id) != Liquid.Lava;

        internal static void Apply(Harmony harmony) {
            try {
                var ray_test = AccessTools.Method(typeof(Player), "PieceRayTest");
                if (ray_test == null) throw new MissingMethodException("Player.PieceRayTest is missing");
                harmony.Patch(ray_test, postfix: new HarmonyMethod(typeof(WaterPlacementPatches), nameof(PieceRayTestPostfix)));
                s_patched = true;
            } catch (Exception ex) {
                s_patched = false;
                Plugin.Log.LogWarning("[RiversAndLakes] placing boats on plan water disabled (Player changed): " + ex.Message);
            }
        }

        // after the game's own test. Over a plan's water in range, the target becomes that
        // water's surface point. Out of range, the placement is cancelled
        static void PieceRayTestPostfix(Player __instance,
            ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap,
            ref Collider waterSurface, bool water, ref bool __result) {
            // Runs only for water placement tests, and only while at least one plan surface
            // exists.
            if (!s_patched || !water || PlanSurfaces.Instance.Lattices.Count == 0 || GameCamera.instance == null) return;
            var camera = GameCamera.instance.transform;
            var origin = camera.position;
            var direction = camera.forward;
            // the look ray stops at the first thing the game's water placement mask hits
            float max = Physics.Raycast(origin, direction, out var hit, RayLength, __instance.m_placeWaterRayMask)
                ? hit.distance : RayLength;
            if (!PlanSurfaces.Instance.RayPick.TryHit(
                    new Float3(origin.x, origin.y, origin.z),
                    new Float3(direction.x, direction.y, direction.z),
                    max, null, s_water,
                    out _, out _, out var position)) return;
            var target = new Vector3(position.X, position.Y, position.Z);
            // Matches the game's own reach: the player's range plus the ghost piece's extra
            // distance.
            float distance = __instance.m_maxPlaceDistance;
            var ghost = __instance.m_placementGhost != null ? __instance.m_placementGhost.GetComponent<Piece>() : null;
            if (ghost != null) distance += ghost.m_extraPlacementDistance;
            if (Vector3.Distance(__instance.m_eye.position, target) >= distance) {
                // out of reach: no placement at all
                point = Vector3.zero;
                normal = Vector3.zero;
                piece = null;
                heightmap = null;
                waterSurface = null;
                __result = false;
                return;
            }
            point = target;
            normal = Vector3.up;
            piece = null;
            heightmap = null;
            // one shared stand-in collider serves as the water surface that was hit
            waterSurface = StandIn();
            __result = true;
        }

        static Collider StandIn() {
            if (s_standIn == null) {
                // a hidden, inactive object that lives across scene loads, with a disabled trigger collider
                var host = new GameObject("riversandlakes_plan_water_placement");
                host.SetActive(false);
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                var collider = host.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.enabled = false;
                s_standIn = collider;
            }
            return s_standIn;
        }
    }
}
