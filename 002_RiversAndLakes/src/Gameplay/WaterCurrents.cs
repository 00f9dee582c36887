using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Gameplay {
    // carries what swims, floats and sails in a plan's water along with that water's current.
    // Swimmers and floating item drops get the current's velocity times their configured factor.
    // A boat has the current taken off its velocity before the game's own ship update and given
    // back after it. The game then steers the boat through the water while the current carries it.
    // Only the owner of an object moves it
    [HarmonyPatch]
    internal static class WaterCurrents {
        // per kind ×0…×3 against the current's own speed, synced like every other world setting
        internal static ConfigEntry<float> Players;
        internal static ConfigEntry<float> Mobs;
        internal static ConfigEntry<float> Items;
        internal static ConfigEntry<float> Boats;
        // the least a boat under power is moved along its heading against the current (m/s, 0 = off:
        // then a current faster than the boat sweeps it back downstream)
        internal static ConfigEntry<float> BoatMinSpeed;
        internal static ConfigEntry<bool> UnloadedItems;

        public static void BindConfig(ConfigFile config) {
            Players = BindFactor(config, "Players", "Swimming players");
            Mobs = BindFactor(config, "Mobs", "Swimming creatures (wild and tamed)");
            Items = BindFactor(config, "Items", "Floating item drops");
            Boats = BindFactor(config, "Boats", "Boats with someone aboard (empty boats stay put)");
            BoatMinSpeed = config.Bind("Currents", "BoatMinSpeed", 0f,
                new ConfigDescription("Boats under sail or paddles keep at least this ground speed (m/s) along their " +
                    "heading against the current, never more than they make through the water, so they can travel " +
                    "upstream. 0 = off: a current faster than the boat sweeps it back. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes {IsAdminOnly = true}));
            UnloadedItems = config.Bind("Currents", "UnloadedItems", true,
                new ConfigDescription("Floating items keep drifting down rivers where no player is near (the " +
                    "host moves them; at the Items factor) until they reach a lake, a river end or a player " +
                    "again. Off: they wait where the last player left them. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes {IsAdminOnly = true}));
        }

        static ConfigEntry<float> BindFactor(ConfigFile config, string key, string who)
            => config.Bind("Currents", key, 1f,
                new ConfigDescription(who + " drift with the current of plan water: 0 = not carried by the " +
                    "current, 1 = carried at the current's speed, up to 3 = faster. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes {IsAdminOnly = true}));

        public static bool TryGetCurrent(Vector3 point, out Float2 current)
            => TryGetCurrent(point, out current, out _);

        // `level` is the surface height of the plan water under the point
        public static bool TryGetCurrent(Vector3 point, out Float2 current, out float level) {
            current = default;
            // No plan water under the point means there is no current.
            if (!LocalLiquid.TryGetLocalWaterSurface(point, out level, out var planId)) return false;
            // the body's captured velocity field at the point, or failing that the plan's own flow
            var layer = BodyFlows.Snapshot.Sample(point.x, level, point.z);
            if (layer.Found) { current = new Float2(layer.VelocityX, layer.VelocityZ); return true; }
            var flow = PlanSurfaces.Instance.EntryOf(planId)?.Flow;
            if (flow == null) return false;
            var sample = flow.Sample(new Float3(point.x, level, point.z));
            current = new Float2(sample.VelocityX, sample.VelocityZ);
            return true;
        }

        // ---- Players and mobs: pushed by the current after the game's own swimming update
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        [HarmonyPostfix]
        static void CarrySwimmer(Character __instance) {
            // Players and creatures each use their own factor setting.
            float factor = CurrentCarry.ClampFactor((__instance.IsPlayer() ? Players : Mobs).Value);
            var nview = __instance.m_nview;
            var body = __instance.m_body;
            // Only the owner of an object moves it, so the push is not applied twice on different
            // clients.
            if (factor <= 0f || body == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (!TryGetCurrent(__instance.transform.position, out var current)) return;
            var drift = CurrentCarry.SwimDrift(current, factor);
            body.AddForce(new Vector3(drift.X, 0f, drift.Y), ForceMode.VelocityChange);
        }

        // ---- Item drops: shifted by the current after the game's own floating update
        [HarmonyPatch(typeof(Floating), "CustomFixedUpdate")]
        [HarmonyPostfix]
        static void CarryItem(Floating __instance) {
            float factor = CurrentCarry.ClampFactor(Items.Value);
            var body = __instance.m_body;
            var nview = __instance.m_nview;
            if (factor <= 0f || body == null || nview == null || !nview.IsValid() || !nview.IsOwner()
                || !__instance.HaveLiquidLevel()) return;
            var zdo = nview.GetZDO();
            // A NaN float offset means the prefab is not one of ItemDrift's, so it is left alone.
            if (zdo == null || float.IsNaN(ItemDrift.FloatOffset(zdo.GetPrefab()))) return; // not one of ours
            // only while it sits at or under the surface
            float depth = __instance.GetFloatDepth();
            if (depth > 0f || !TryGetCurrent(__instance.transform.position, out var current)) return;
            // The fraction of the float distance the item is under water, clamped to 0…1; the Max
            // keeps a zero distance from dividing by zero.
            float submerged = Mathf.Clamp01(-depth / Mathf.Max(__instance.m_forceDistance, 0.0001f));
            var shift = CurrentCarry.FloaterShift(current, factor, __instance.m_damping, submerged);
            body.linearVelocity += new Vector3(shift.X, 0f, shift.Y);
        }

        // ---- Boats: take the current off the hull's velocity, so the game sees its velocity through the water
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        [HarmonyPrefix]
        static void EnterWaterFrame(Ship __instance, out BoatFrame __state) {
            __state = default;
            float factor = CurrentCarry.ClampFactor(Boats.Value);
            var body = __instance.m_body;
            var nview = __instance.m_nview;
            var box = __instance.m_floatCollider;
            if (factor <= 0f || body == null || box == null || nview == null || !nview.IsValid() || !nview.IsOwner()
                || __instance.m_players.Count == 0) return;
            // only while the hull is low enough in the water for the game to drive it
            var center = body.worldCenterOfMass;
            if (!TryGetCurrent(center, out var current, out float surface)
                || center.y - surface - __instance.m_waterLevelOffset > __instance.m_disableLevel) return;
            // the current's difference between bow and stern turns the hull; both are read at the
            // float collider's front and back faces
            var box_t = box.transform;
            var ahead = box_t.forward * (box.size.z * 0.5f);
            float yaw = 0f;
            if (TryGetCurrent(box_t.position + ahead, out var at_bow)
                && TryGetCurrent(box_t.position - ahead, out var at_stern)) {
                var right = __instance.transform.right;
                yaw = CurrentCarry.BoatYawRate(at_bow * factor, at_stern * factor,
                    new Float2(right.x, right.z), box.size.z);
            }
            var carried = current * factor;
            var before = body.linearVelocity;
            // The game's update then sees the velocity through the water; the postfix adds the
            // carried part back.
            body.linearVelocity = before - new Vector3(carried.X, 0f, carried.Y);
            // The current's yaw is taken off here and added back in the postfix, the same way as
            // the linear carry.
            body.angularVelocity -= new Vector3(0f, yaw, 0f);
            var forward = __instance.transform.forward;
            __state = new BoatFrame {
                Shifted = true,
                Carried = carried,
                Yaw = yaw,
                ForwardThroughWater = Vector3.Dot(body.linearVelocity, forward),
                ForwardOverGround = Vector3.Dot(before, forward),
            };
        }

        // gives the current's velocity back after the game's own ship update
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        [HarmonyPostfix]
        static void LeaveWaterFrame(Ship __instance, float fixedDeltaTime, BoatFrame __state) {
            // Nothing was changed in the prefix, so there is nothing to give back.
            if (!__state.Shifted) return;
            var body = __instance.m_body;
            var before = body.linearVelocity;
            var carried = __state.Carried;
            // a boat under power keeps headway along its heading (backwards when reversing),
            // with the configured floor against the current
            var setting = __instance.GetSpeedSetting();
            var forward = __instance.transform.forward;
            var heading = new Float2(forward.x, forward.z);
            float heading_length = Mathf.Sqrt(heading.LengthSquared());
            // A heading that is nearly vertical is too short to normalize, so no headway floor is
            // applied to it.
            if (setting != Ship.Speed.Stop && heading_length > 0.1f) {
                // Turns the heading into a unit vector, reversed when the boat is going backwards.
                heading *= (setting == Ship.Speed.Back ? -1f : 1f) / heading_length;
                carried = CurrentCarry.BoatHeadway(new Float2(before.x, before.z), carried, heading, BoatMinSpeed.Value);
            }
            body.linearVelocity = before + new Vector3(carried.X, 0f, carried.Y);
            body.angularVelocity += new Vector3(0f, __state.Yaw, 0f);
            // the rudder's steering force is driven by the speed through the water; this adds the part
            // it misses where the current makes the speed over ground differ
            float drift = CurrentCarry.RudderSpeed(__state.ForwardThroughWater, __state.ForwardOverGround)
                - __state.ForwardThroughWater;
            float rudder = __instance.GetRudderValue();
            if (drift != 0f && rudder != 0f) {
                var transform = __instance.transform;
                var offset = transform.position + transform.forward * __instance.m_stearForceOffset;
                // An impulse scaled by fixedDeltaTime, so the steering force stays the same at any
                // physics step.
                float force = body.mass * __instance.m_stearVelForceFactor * drift * -rudder * fixedDeltaTime;
                body.AddForceAtPosition(transform.right * force, offset, ForceMode.Impulse);
            }
        }

        struct BoatFrame {
            public bool Shifted;
            public Float2 Carried;
            public float Yaw;
            public float ForwardThroughWater;
            public float ForwardOverGround;
        }
    }
}
