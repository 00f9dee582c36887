/*
 * Stops the local player from reshaping ground near plan lakes and rivers. Apply patches the hoe's
 * placement ghost, its placement, and the pickaxe's terrain hit; each patch is applied on its own,
 * so a missing target only disables that one guard. Tick later looks once for the Voxheim assembly
 * and patches its sphere operation request. Every path asks Refuses, which checks the server
 * settings and a WaterProximity index built from PlanSurfaces and rebuilt whenever its Version
 * changes. The ghost postfix leaves its verdict in s_ghostRefused, and the placement postfix reads
 * it to decide whether to tell the player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    internal static class TerrainGuard
    {
        // The message the pickaxe and a refused hoe answer with.
        internal const string RefusedMessage =
            "You may not change the ground this close to rivers and lakes.";
        /// <summary>
        /// Minimum gap, in unscaled seconds, between two refusal messages from Tell.
        /// </summary>
        private const float MessageSeconds = 1f;

        /// <summary>
        /// Kept from Apply so that Tick can patch Voxheim later with the same instance.
        /// </summary>
        private static Harmony s_harmony;
        /// <summary>
        /// Set before the attempt, so Voxheim is searched for exactly once whether or not patching
        /// succeeds.
        /// </summary>
        private static bool s_voxheimTried;
        private static WaterProximity s_index;
        /// <summary>
        /// Paired with s_index: the cached index is reused only while this equals
        /// PlanSurfaces.Version.
        /// </summary>
        private static int s_indexVersion = -1;

        // TerrainOp/TerrainModifier radii per ground piece, -1 for every other prefab
        private static readonly Dictionary<GameObject, float> s_editRadius =
            new Dictionary<GameObject, float>();

        // the ghost's verdict is kept until the next ghost update, so the click
        // that follows answers with the same geometry
        private static bool s_ghostRefused;
        /// <summary>
        /// Unscaled time before which Tell stays silent.
        /// </summary>
        private static float s_nextMessageTime;

        internal static void Apply(Harmony harmony)
        {
            s_harmony = harmony;
            Patch(harmony, AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
                null, nameof(GhostPostfix), "the hoe's ghost");
            Patch(harmony, AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
                null, nameof(TryPlacePostfix), "the hoe's message");
            Patch(harmony, AccessTools.Method(typeof(Attack), nameof(Attack.SpawnOnHitTerrain)),
                nameof(SpawnOnHitTerrainPrefix), null, "the pickaxe");
        }

        private static void Patch(Harmony harmony, MethodInfo target, string prefix,
            string postfix, string what)
        {
            try
            {
                // AccessTools.Method returns null for an unknown method, and throwing here sends
                // that case to the same warning as a failed patch.
                if (target == null) throw new MissingMethodException("target is missing");
                harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(typeof(TerrainGuard), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(TerrainGuard), postfix) : null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] terrain protection near water " +
                    "disabled for " + what + ": " + ex.Message);
            }
        }

        // looks for Voxheim once, on the first tick after Apply
        internal static void Tick()
        {
            if (s_voxheimTried || s_harmony == null) return;
            s_voxheimTried = true;
            PatchVoxheim(s_harmony);
        }

        /// <summary>
        /// Returns false without checking geometry when protection is off, open to everyone, or
        /// plan access is granted, and when no plan surfaces exist. Otherwise distance is measured
        /// on x and z only, and a negative radius counts as 0. Example: a piece radius of 2 with a
        /// protect distance of 8 refuses anything within 10 of a lake or river.
        /// </summary>
        internal static bool Refuses(Vector3 center, float radius)
        {
            if (!ServerSettings.TerrainProtected || ServerSettings.AccessForEveryone ||
                Networking.PlanAccess.Granted) return false;
            PlanSurfaces surfaces = PlanSurfaces.Instance;
            if (surfaces.Entries.Count == 0) return false;
            return Index().Near(center.x, center.z, Mathf.Max(0f, radius) +
                ServerSettings.TerrainProtectDistance);
        }

        /// <summary>
        /// The whole index is rebuilt on a version change: lakes are added by polygon, and every
        /// other kind is added as a river from its samples, half widths and closed flag.
        /// </summary>
        private static WaterProximity Index()
        {
            PlanSurfaces surfaces = PlanSurfaces.Instance;
            if (s_index != null && s_indexVersion == surfaces.Version) return s_index;
            var index = new WaterProximity();
            foreach (PlanSurfaces.Entry entry in surfaces.Entries)
                if (entry.Kind == PlanKind.Lake) index.AddLake(entry.Polygon);
                else index.AddRiver(entry.Samples, entry.HalfWidths, entry.Closed);
            s_index = index;
            s_indexVersion = surfaces.Version;
            return index;
        }

        /// <summary>
        /// Takes the largest enabled radius among TerrainOp level, raise and smooth and
        /// TerrainModifier level and smooth, including inactive children. Example: level 3 and
        /// smooth 4.5 give 4.5. The result -1 means no ground edit, and it is cached too, so such
        /// prefabs are never refused.
        /// </summary>
        private static float EditRadius(GameObject prefab)
        {
            if (prefab == null) return -1f;
            float cached;
            if (s_editRadius.TryGetValue(prefab, out cached)) return cached;
            float radius = -1f;
            var op = prefab.GetComponentInChildren<TerrainOp>(true);
            if (op != null && op.m_settings != null)
            {
                TerrainOp.Settings settings = op.m_settings;
                if (settings.m_level) radius = Mathf.Max(radius, settings.m_levelRadius);
                if (settings.m_raise) radius = Mathf.Max(radius, settings.m_raiseRadius);
                if (settings.m_smooth) radius = Mathf.Max(radius, settings.m_smoothRadius);
            }
            var modifier = prefab.GetComponentInChildren<TerrainModifier>(true);
            if (modifier != null)
            {
                if (modifier.m_level) radius = Mathf.Max(radius, modifier.m_levelRadius);
                if (modifier.m_smooth) radius = Mathf.Max(radius, modifier.m_smoothRadius);
            }
            s_editRadius[prefab] = radius;
            return radius;
        }

        private static void Tell(Player player)
        {
            float now = Time.unscaledTime;
            if (player != null && now >= s_nextMessageTime)
            {
                s_nextMessageTime = now + MessageSeconds;
                player.Message(MessageHud.MessageType.Center, RefusedMessage);
            }
        }

        // ---- the hoe: ghost and placement -----------------------------------

        private static void GhostPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Cleared on every update, so a refusal from an earlier ghost position cannot carry
            // into the next click.
            s_ghostRefused = false;
            GameObject ghost = __instance.m_placementGhost;
            // Only a ghost that vanilla already judged valid is downgraded; an invalid ghost keeps
            // its own reason.
            if (ghost == null || !ghost.activeSelf ||
                __instance.m_placementStatus != Player.PlacementStatus.Valid) return;
            Piece piece = __instance.GetSelectedPiece();
            float radius = piece != null ? EditRadius(piece.gameObject) : -1f;
            if (radius < 0f || !Refuses(ghost.transform.position, radius)) return;
            s_ghostRefused = true;
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            __instance.SetPlacementGhostValid(false);
        }

        private static void TryPlacePostfix(Player __instance, bool __result)
        {
            // A message is shown only when placement failed and the latest ghost update was a
            // refusal by this guard.
            if (__result || !s_ghostRefused || __instance != Player.m_localPlayer) return;
            // the refusal is told on the click itself, whatever the throttle says
            s_nextMessageTime = 0f;
            Tell(__instance);
        }

        // ---- the pickaxe: ground breaking -----------------------------------

        private static bool SpawnOnHitTerrainPrefix(Vector3 hitPoint, GameObject prefab,
            Character character, ref GameObject __result)
        {
            // Hits by other characters or with no character run vanilla unchanged.
            if (character == null || character != Player.m_localPlayer) return true;
            float radius = EditRadius(prefab);
            if (radius < 0f || !Refuses(hitPoint, radius)) return true;
            Tell(Player.m_localPlayer);
            // Skipping the original with a null result means no terrain operation is spawned for
            // this hit.
            __result = null;
            return false;
        }

        // a shaping sphere requested through Voxheim's VoxelZone near a lake or
        // river body is refused exactly like vanilla ground.
        private static readonly HashSet<string> s_voxheimShapedKinds = new HashSet<string>(
            StringComparer.Ordinal) { "Carve", "Add", "Tear", "Level", "Raise", "Smooth",
                                      "Erode", "Blend", "Fill" };

        private static void PatchVoxheim(Harmony harmony)
        {
            // The assembly is matched by its simple name; when it is absent, Voxheim support is
            // skipped without a log line.
            Assembly voxheim = null;
            foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
                if (candidate.GetName().Name == "Voxheim") { voxheim = candidate; break; }
            if (voxheim == null) return;
            try
            {
                Type zone = voxheim.GetType("Voxheim.Unity.VoxelZone", false);
                MethodInfo request = zone != null ? AccessTools.Method(zone,
                    "RequestAuthoritySphereOperation") : null;
                // A bool return is required because the prefix writes __result as a bool.
                if (request == null || request.ReturnType != typeof(bool))
                    throw new MissingMethodException(
                        "VoxelZone.RequestAuthoritySphereOperation is missing");
                harmony.Patch(request,
                    prefix: new HarmonyMethod(typeof(TerrainGuard), nameof(VoxheimSubmitPrefix)));
                Plugin.Log.LogInfo("[RiversAndLakes] voxheim found: its terrain tools are " +
                    "protected near water too");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] voxheim found, but its terrain tools " +
                    "are not protected near water: " + ex.Message);
            }
        }

        /// <summary>
        /// Position and radius are bound by parameter name, while the kind is read positionally
        /// from __args and compared through ToString. Kinds outside the set, or a null kind, pass
        /// through. A refusal fills in the message, sets requestId to 0, and returns false in place
        /// of the original.
        /// </summary>
        private static bool VoxheimSubmitPrefix(Vector3 position, float radius,
            object[] __args, ref string message, ref ulong requestId, ref bool __result)
        {
            // the fourth argument names the operation kind
            string kind = __args != null && __args.Length > 3 ? __args[3]?.ToString() : null;
            if (kind == null || !s_voxheimShapedKinds.Contains(kind) ||
                !Refuses(position, radius)) return true;
            message = RefusedMessage;
            requestId = 0;
            __result = false;
            return false;
        }
    }
}
