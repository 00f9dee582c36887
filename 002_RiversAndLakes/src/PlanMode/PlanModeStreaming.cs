using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Keeps the world streaming around the plan-mode camera instead of the player:
    ///  - ZNet's reference position follows the camera (Player.LateUpdate patch),
    ///  - the parked player's own ZDO is kept in RemoveObjects' current-near list.
    /// The player body is frozen while parked. On exit it is released once the area around it
    /// is ready and a floor is found, or after a timeout.
    /// </summary>
    internal static class PlanModeStreaming
    {
        private const float ReturnTimeout = 15f;

        private static bool s_following;
        private static Player s_parked;
        private static RigidbodyConstraints s_constraintsBefore;
        private static float s_returnSince;
        private static bool s_returnToasted;

        internal static bool Following
        {
            get { return s_following; }
        }

        internal static void Enter()
        {
            s_following = true;
            Player player = Player.m_localPlayer;
            // Only parks when nothing is parked yet, so re-entering does not overwrite the saved
            // constraints with FreezeAll.
            if (s_parked == null && player != null && player.m_body != null)
            {
                s_parked = player;
                s_constraintsBefore = player.m_body.constraints;
                // Freeze position and rotation so the parked body stays in place.
                player.m_body.constraints = RigidbodyConstraints.FreezeAll;
                ZeroVelocity(player.m_body);
            }
        }

        internal static void Exit()
        {
            s_following = false;
            // Starts the 15 s timeout after which the player is released even if the ground has
            // not loaded.
            s_returnSince = Time.time;
            s_returnToasted = false;
        }

        internal static void Tick()
        {
            // While still following, or with nobody parked, there is nothing to release.
            if (s_following || s_parked == null) return;
            // A destroyed body means the player is gone; dropping the reference stops further
            // ticks from touching it.
            if (s_parked.m_body == null)
            {
                s_parked = null;
                return;
            }
            // Outside a terrain burst, drop queued zones outside the active area around the parked player.
            if (!ClientSideTerrain.TerrainBursting)
                ZoneSystem.instance.DequeueOutsideActiveArea(((Component)s_parked).transform.position);
            // Waits until the area is ready and a floor exists below, or until the timeout
            // expires, whichever is first.
            if (!LandingReady(((Component)s_parked).transform.position) && Time.time - s_returnSince < ReturnTimeout)
            {
                // The loading message appears only after half a second and only once per exit, so
                // quick returns show nothing.
                if (!s_returnToasted && Time.time - s_returnSince > 0.5f)
                {
                    s_returnToasted = true;
                    MessageHud hud = MessageHud.instance;
                    if (hud != null)
                        hud.ShowMessage(MessageHud.MessageType.Center,
                            "Loading the area around you…");
                }
                return;
            }
            Unpark();
        }

        /// <summary>The parked player's ZDO, kept in RemoveObjects' current-near list so it is not removed.</summary>
        internal static ZDO KeptZdo()
        {
            if (s_parked == null || s_parked.m_nview == null) return null;
            return s_parked.m_nview.GetZDO();
        }

        private static bool LandingReady(Vector3 pos)
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (scene == null || zones == null || !scene.IsAreaReady(pos)) return false;
            float floor;
            return zones.FindFloor(pos, out floor);
        }

        private static void Unpark()
        {
            Player player = s_parked;
            // Cleared before restoring, so KeptZdo stops adding this ZDO from now on.
            s_parked = null;
            player.m_body.constraints = s_constraintsBefore;
            ZeroVelocity(player.m_body);
            // Resetting the highest air altitude to the current height keeps the wait in place
            // from counting as a fall.
            player.m_maxAirAltitude = ((Component)player).transform.position.y;
        }

        private static void ZeroVelocity(Rigidbody body)
        {
            // Velocities are only cleared on non-kinematic bodies.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>While following, ZNet's reference position is moved to the main camera.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.LateUpdate))]
        internal static class PlayerLateUpdatePlanModePatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update moves the reference position, and only while
                // following.
                if (!s_following || __instance != Player.m_localPlayer || ZNet.instance == null) return;
                Camera cam = Utils.GetMainCamera();
                if (cam != null) ZNet.instance.SetReferencePosition(((Component)cam).transform.position);
            }
        }

        /// <summary>Adds the parked player's ZDO to the current-near list (see KeptZdo).</summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
        internal static class ZNetSceneRemoveObjectsPlanModePatch
        {
            private static void Prefix(List<ZDO> currentNearObjects)
            {
                ZDO kept = KeptZdo();
                // Listing the ZDO as near keeps RemoveObjects from destroying the parked player
                // while the camera is far away.
                if (kept != null) currentNearObjects.Add(kept);
            }
        }
    }
}
