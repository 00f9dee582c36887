/*
 * Decides whether a ground edit of a given radius lands near a plan's published water footprint,
 * and uses that to refuse edits through Harmony patches on the hoe ghost, the place attempt, the
 * pickaxe's terrain spawn and, when its assembly is loaded, a voxel zone's sphere operation. Every
 * check goes through Refuses, which reads footprints via Indices. That cache keeps one proximity
 * index and bounding box per plan, rebuilds only when the published version changes, and reuses a
 * plan's entry while its Built stamp matches. The ghost postfix records a refusal so the place
 * postfix can then show the message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Refuses ground edits near rivers and lakes while the server protects terrain:
    /// the hoe's placement ghost turns invalid (with a message when placing fails),
    /// and a pickaxe blow spawns no terrain edit. Players with plan access, or everyone
    /// when access is open to all, are not restricted. If Voxheim is loaded, its
    /// terrain edits are refused near plans as well.
    /// </summary>
    internal static class TerrainGuard
    {
        /// <summary>
        /// The voxel request's message out-parameter is set to this text too, so both refusal paths
        /// show the same words.
        /// </summary>
        internal const string RefusedMessage = "You may not change the ground this close to rivers and lakes.";

        /// <summary>
        /// Kept from Apply so Tick can patch the late-loaded assembly later; while it is null, Tick
        /// does nothing.
        /// </summary>
        private static Harmony s_harmony;
        private static bool s_voxheimTried;
        /// <summary>
        /// Written by the ghost postfix and read by the place postfix. It is reset right after the
        /// local-player check, so a refusal from an earlier frame does not carry over to a valid
        /// ghost.
        /// </summary>
        private static bool s_ghostRefused;
        /// <summary>
        /// Next unscaled time at which Tell may show a message; TryPlacePostfix zeroes it to force
        /// one at once.
        /// </summary>
        private static float s_nextMessageTime;
        private const float MessageSeconds = 1f;

        /// <summary>
        /// Per-plan cache: the exact proximity index plus an XZ box, padded by river half-widths,
        /// used as a cheap reject before Near. Built is the footprint's stamp at build time.
        /// </summary>
        sealed class PlanIndex
        {
            public int Built;
            public WaterProximity Index;
            public float MinX, MinZ, MaxX, MaxZ;
        }

        static Dictionary<Guid, PlanIndex> s_indices = new Dictionary<Guid, PlanIndex>();
        static readonly List<PlanIndex> s_indexList = new List<PlanIndex>();
        // Rebuilt only when the published footprints change; a plan's index is reused
        // while its Built stamp stays the same.
        static int s_indexVersion = -1;
        /// <summary>
        /// Largest terrain-edit radius per prefab, or -1 when the prefab edits nothing. Misses are
        /// cached too, so the component search runs once per prefab.
        /// </summary>
        static readonly Dictionary<GameObject, float> s_editRadius = new Dictionary<GameObject, float>();

        internal static void Apply(Harmony harmony)
        {
            s_harmony = harmony;
            Patch(harmony, AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), null, nameof(GhostPostfix), "the hoe's ghost");
            Patch(harmony, AccessTools.Method(typeof(Player), "TryPlacePiece"), null, nameof(TryPlacePostfix), "the hoe's message");
            Patch(harmony, AccessTools.Method(typeof(Attack), "SpawnOnHitTerrain"), nameof(SpawnOnHitTerrainPrefix), null, "the pickaxe");
        }

        /// <summary>
        /// A null target or a Harmony failure is caught and logged with the label, so only that one
        /// guard is lost and the rest stay patched.
        /// </summary>
        static void Patch(Harmony harmony, MethodInfo target, string prefix, string postfix, string what)
        {
            try
            {
                if (target == null) throw new MissingMethodException("target is missing");
                harmony.Patch(target,
                    prefix: prefix != null ? new HarmonyMethod(typeof(TerrainGuard), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(TerrainGuard), postfix) : null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] terrain protection near water disabled for " + what + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Patches Voxheim once other mods have loaded. Attempted once per session.
        /// </summary>
        internal static void Tick()
        {
            if (s_voxheimTried || s_harmony == null) return;
            // Set before patching so an absent or failing assembly is not searched for again.
            s_voxheimTried = true;
            PatchVoxheim(s_harmony);
        }

        /// <summary>Whether a ground edit of the given radius at the center must be refused.</summary>
        internal static bool Refuses(Vector3 center, float radius)
        {
            // No refusal when protection is off, access is open to all, this client has plan
            // access, or no footprints are published.
            if (!ServerSettings.TerrainProtected || ServerSettings.AccessForEveryone
                || PlanAccess.Granted || PlanSurfaces.Instance.Footprints.Count == 0) return false;
            // Reach is the radius, with negatives clamped to 0, plus the server distance. For
            // example, a radius 2 edit with distance 3 is tested at reach 5, first against each
            // box grown by 5 and then with Near.
            float reach = Mathf.Max(0f, radius) + ServerSettings.TerrainProtectDistance;
            foreach (var ix in Indices())
                if (center.x >= ix.MinX - reach && center.x <= ix.MaxX + reach
                    && center.z >= ix.MinZ - reach && center.z <= ix.MaxZ + reach
                    && ix.Index.Near(center.x, center.z, reach))
                    return true;
            return false;
        }

        static List<PlanIndex> Indices()
        {
            var surfaces = PlanSurfaces.Instance;
            // While the version is unchanged, the shared list is returned as is.
            if (s_indexVersion == surfaces.Version) return s_indexList;
            // A fresh map drops plans no longer published, while unchanged plans keep their index
            // object.
            var next = new Dictionary<Guid, PlanIndex>();
            s_indexList.Clear();
            foreach (var entry in surfaces.Footprints)
            {
                // Rebuilt when the plan is new or its Built stamp differs.
                if (!s_indices.TryGetValue(entry.PlanId, out var ix) || ix.Built != entry.Built)
                    ix = Build(entry);
                next[entry.PlanId] = ix;
                s_indexList.Add(ix);
            }
            s_indices = next;
            s_indexVersion = surfaces.Version;
            return s_indexList;
        }

        static PlanIndex Build(PlanSurfaces.Entry entry)
        {
            // Bounds start inverted so the first Grow sets them. With no points they stay
            // inverted, and the box test then rejects every center.
            var ix = new PlanIndex { Built = entry.Built, Index = new WaterProximity(), MinX = float.PositiveInfinity, MinZ = float.PositiveInfinity, MaxX = float.NegativeInfinity, MaxZ = float.NegativeInfinity };
            if (entry.Kind == PlanKind.Lake)
            {
                ix.Index.AddLake(entry.Polygon);
                if (entry.Polygon != null)
                    foreach (var v in entry.Polygon) Grow(ix, v.X, v.Y, 0f);
            }
            else
            {
                ix.Index.AddRiver(entry.Samples, entry.HalfWidths, entry.Closed);
                for (int i = 0; entry.Samples != null && i < entry.Samples.Count; i++)
                {
                    // Each sample is padded by its own half-width if present, otherwise 0, and
                    // negatives clamp to 0. For example, x=10 with half-width 4 widens the box to
                    // 6..14.
                    float pad = entry.HalfWidths != null && i < entry.HalfWidths.Count ? entry.HalfWidths[i] : 0f;
                    Grow(ix, entry.Samples[i].X, entry.Samples[i].Z, Mathf.Max(0f, pad));
                }
            }
            return ix;
        }

        static void Grow(PlanIndex index, float x, float z, float pad)
        {
            index.MinX = Mathf.Min(index.MinX, x - pad);
            index.MinZ = Mathf.Min(index.MinZ, z - pad);
            index.MaxX = Mathf.Max(index.MaxX, x + pad);
            index.MaxZ = Mathf.Max(index.MaxZ, z + pad);
        }

        /// <summary>
        /// Takes the largest enabled radius across TerrainOp settings (level, raise, smooth) and
        /// TerrainModifier (level, smooth), searching inactive children too.
        /// </summary>
        static float EditRadius(GameObject prefab)
        {
            if (prefab == null) return -1f;
            if (s_editRadius.TryGetValue(prefab, out float known)) return known;
            float radius = -1f;
            var op = prefab.GetComponentInChildren<TerrainOp>(true);
            if (op != null && op.m_settings != null)
            {
                var s = op.m_settings;
                if (s.m_level) radius = Mathf.Max(radius, s.m_levelRadius);
                if (s.m_raise) radius = Mathf.Max(radius, s.m_raiseRadius);
                if (s.m_smooth) radius = Mathf.Max(radius, s.m_smoothRadius);
            }
            var mod = prefab.GetComponentInChildren<TerrainModifier>(true);
            if (mod != null)
            {
                if (mod.m_level) radius = Mathf.Max(radius, mod.m_levelRadius);
                if (mod.m_smooth) radius = Mathf.Max(radius, mod.m_smoothRadius);
            }
            s_editRadius[prefab] = radius;
            return radius;
        }

        static void Tell(Player player)
        {
            float now = Time.unscaledTime;
            // Throttled to one message per MessageSeconds of unscaled time, so pausing or time
            // scale does not change the spacing.
            if (player != null && now >= s_nextMessageTime)
            {
                s_nextMessageTime = now + MessageSeconds;
                player.Message(MessageHud.MessageType.Center, RefusedMessage);
            }
        }

        static void GhostPostfix(Player __instance)
        {
            // Only the local player's ghost is judged, since Refuses reads this client's plan
            // access.
            if (__instance != Player.m_localPlayer) return;
            s_ghostRefused = false;
            var ghost = __instance.m_placementGhost;
            // Only a ghost still valid is checked, so any earlier invalid reason is kept.
            if (ghost == null || !ghost.activeSelf || __instance.m_placementStatus != Player.PlacementStatus.Valid) return;
            var piece = __instance.GetSelectedPiece();
            float radius = piece != null ? EditRadius(piece.gameObject) : -1f;
            if (radius < 0f || !Refuses(ghost.transform.position, radius)) return;
            s_ghostRefused = true;
            // Both the status and the ghost's valid flag are set, so the refusal shows on the
            // ghost as well as in the status.
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            __instance.SetPlacementGhostValid(false);
        }

        static void TryPlacePostfix(Player __instance, bool __result)
        {
            // The message appears only for a failed placement that follows a refused ghost.
            if (__result || !s_ghostRefused || __instance != Player.m_localPlayer) return;
            // Clearing the throttle makes every refused click show the message.
            s_nextMessageTime = 0f;
            Tell(__instance);
        }

        static bool SpawnOnHitTerrainPrefix(Vector3 hitPoint, GameObject prefab, Character character, ref GameObject __result)
        {
            // Hits by other characters are left alone.
            if (character == null || character != Player.m_localPlayer) return true;
            float radius = EditRadius(prefab);
            if (radius < 0f || !Refuses(hitPoint, radius)) return true;
            Tell(Player.m_localPlayer);
            // Returning false with a null result skips the original spawn, so no terrain edit
            // object appears.
            __result = null;
            return false;
        }

        /// <summary>
        /// Voxheim's terrain edits go through VoxelZone.RequestAuthoritySphereOperation.
        /// A prefix on that method refuses the edit kinds listed here near a plan.
        /// </summary>
        static readonly HashSet<string> s_voxheimShapedKinds = new HashSet<string>(StringComparer.Ordinal)
        {
            "Carve", "Add", "Tear", "Level", "Raise", "Smooth", "Erode", "Blend", "Fill",
        };

        /// <summary>
        /// The assembly is found by simple name, and the target is patched only if it returns bool,
        /// because the prefix writes __result as bool.
        /// </summary>
        static void PatchVoxheim(Harmony harmony)
        {
            Assembly voxheim = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == "Voxheim") { voxheim = asm; break; }
            if (voxheim == null) return;
            try
            {
                var zoneType = voxheim.GetType("Voxheim.Unity.VoxelZone", false);
                MethodInfo target = zoneType != null ? AccessTools.Method(zoneType, "RequestAuthoritySphereOperation") : null;
                if (target == null || target.ReturnType != typeof(bool))
                    throw new MissingMethodException("VoxelZone.RequestAuthoritySphereOperation is missing");
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(TerrainGuard), nameof(VoxheimSubmitPrefix)));
                Plugin.Log.LogInfo("[RiversAndLakes] voxheim found: its terrain tools are protected near water too");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] voxheim found, but its terrain tools are not protected near water: " + ex.Message);
            }
        }

        static bool VoxheimSubmitPrefix(Vector3 position, float radius, object[] __args,
            ref string message, ref ulong requestId, ref bool __result)
        {
            // The edit kind is read from the fourth argument as a string. A missing or unlisted
            // kind lets the request through.
            string kind = __args != null && __args.Length > 3 ? __args[3]?.ToString() : null;
            if (kind == null || !s_voxheimShapedKinds.Contains(kind) || !Refuses(position, radius)) return true;
            // On refusal the out-values are filled and false is returned, so the original method
            // is skipped and reports failure.
            message = RefusedMessage;
            requestId = 0UL;
            __result = false;
            return false;
        }
    }
}
