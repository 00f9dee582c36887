using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// "Rivers & Lakes": one building piece in the hoe's own list. Selecting it, or
    /// trying to place it, opens plan mode. The piece itself is never built.
    ///
    /// The piece is registered after the vanilla tables exist and only in the hoe's table.
    /// Only its name, icon and description are meaningful. Patches are guarded; losing
    /// them degrades to "no button".
    /// </summary>
    internal static class HoeTool
    {
        internal const string PrefabName = "RiversAndLakes_Hoe";

        private const string IconResourceName = "RiversAndLakes.HoeIcon.png";

        private static bool s_initialized;
        private static bool s_patched;
        private static Piece s_piece;

        /// <summary>
        /// Starts once per session: <see cref="PrefabManager.OnVanillaPrefabsAvailable"/>
        /// registers the piece.
        /// </summary>
        internal static void Initialize()
        {
            // Initialize may be called more than once; the flag keeps Register from being
            // subscribed twice.
            if (s_initialized)
                return;

            s_initialized = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        // ------------------------------------------------------------ registration

        private static void Register()
        {
            // Unsubscribes first so a later raise of the event cannot register the piece a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            var config = new PieceConfig
            {
                Name = "Rivers & Lakes",
                Description = "Opens the water designer: draw rivers, lakes and waterfalls on the terrain.",
                PieceTable = PieceTables.Hoe,
                Icon = MakeIcon()
            };

            var custom = new CustomPiece(PrefabName, false, config);

            // A null prefab means the name is already taken, and then the piece is left
            // unregistered and s_piece stays null.
            if (custom.PiecePrefab == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] hoe tool prefab already present; the hoe's \"Rivers & Lakes\" is not registered");
                return;
            }

            // The piece is never built, so it needs no collider or mesh.
            UnityEngine.Object.DestroyImmediate(custom.PiecePrefab.GetComponent<BoxCollider>());
            UnityEngine.Object.DestroyImmediate(custom.PiecePrefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(custom.PiecePrefab.GetComponent<MeshFilter>());

            // s_piece stays null when registration bails out early, and SetAvailable then only
            // records the flag.
            s_piece = custom.Piece;

            // Availability can be set before the vanilla prefabs exist, so the value stored in
            // s_available is copied onto the piece here.
            if (s_piece != null)
                s_piece.m_enabled = s_available; // SetAvailable() may already have run

            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// Shows the piece in the hoe's list while this session needs the tool; otherwise
        /// it stays hidden and unselectable.
        /// </summary>
        internal static void SetAvailable(bool available)
        {
            // Stored even while the piece does not exist yet, so Register can apply it later.
            s_available = available;

            if (s_piece == null)
                return;

            s_piece.m_enabled = available;

            // The list of available pieces must be reloaded for the flag to take effect.
            Player player = Player.m_localPlayer;
            // No local player or no hoe table means there is no list to rebuild; the flag is read
            // when one is built.
            if (player != null && player.m_buildPieces != null)
            {
                try
                {
                    player.UpdateAvailablePiecesList();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] hoe piece list refresh failed: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------ the selection plumbing

        /// <summary>
        /// Hooks selection, placement and the placement ghost. Every patch below is a
        /// no-op while patching failed.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo setSelected = AccessTools.Method(typeof(Player), "SetSelectedPiece",
                    new[] { typeof(Vector2Int) });
                MethodInfo tryPlace = AccessTools.Method(typeof(Player), "TryPlacePiece",
                    new[] { typeof(Piece) });
                MethodInfo ghost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");

                // AccessTools returns null for a missing method, so the throw turns a partial
                // lookup into one failure and no patch is applied.
                if (setSelected == null || tryPlace == null || ghost == null)
                    throw new MissingMethodException("Player.SetSelectedPiece / TryPlacePiece / UpdatePlacementGhost is missing");

                harmony.Patch(setSelected,
                    prefix: new HarmonyMethod(typeof(HoeTool), nameof(SelectPrefix)),
                    postfix: new HarmonyMethod(typeof(HoeTool), nameof(SelectPostfix)));

                harmony.Patch(tryPlace,
                    prefix: new HarmonyMethod(typeof(HoeTool), nameof(PlacePrefix)));

                // Plan mode draws no ghost.
                harmony.Patch(ghost,
                    prefix: new HarmonyMethod(typeof(HoeTool), nameof(GhostPrefix)));

                // Set only after all three patches succeeded; every prefix and postfix checks it
                // and passes through while it is false.
                s_patched = true;
            }
            catch (Exception ex)
            {
                s_patched = false;
                Plugin.Log.LogWarning("[RiversAndLakes] the hoe's \"Rivers & Lakes\" disabled (Player changed): " + ex.Message);
            }
        }

        private static bool IsTool(Piece piece)
        {
            // The tool is recognised by object name alone, so no other piece may use PrefabName.
            return piece != null && piece.name == PrefabName;
        }

        // ------------------------------------------------------------- patches (targeted)

        private static void SelectPrefix(Player __instance, out Vector2Int __state)
        {
            PieceTable table = __instance.m_buildPieces;
            // Remembers the selection before the call; (-1, -1) stands for no table, and GetPiece
            // of it is expected to give null.
            __state = table != null ? table.GetSelectedIndex() : new Vector2Int(-1, -1);
        }

        private static void SelectPostfix(Player __instance, Vector2Int __state)
        {
            // Only the local player's selection opens plan mode.
            if (!s_patched || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
                return;

            PieceTable table = __instance.m_buildPieces;
            if (table == null || !IsTool(table.GetSelectedPiece()))
                return;

            // Hand back the piece that was selected before, so the hoe keeps it.
            if (__state != table.GetSelectedIndex() && table.GetPiece(__state) != null && !IsTool(table.GetPiece(__state)))
            {
                table.SetSelected(__state);
                // The ghost is rebuilt for the restored piece, since SetSelectedPiece built it for
                // the tool.
                __instance.SetupPlacementGhost();
            }

            // Runs whether or not the old selection could be restored.
            PlanModeController.RequestEnter();
        }

        private static bool PlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            // Every other piece, and every piece while unpatched, places as usual.
            if (!s_patched || !IsTool(piece))
                return true;

            if ((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer)
                PlanModeController.RequestEnter();

            // Placement reports failure and the original never runs, so the tool piece is never
            // built.
            __result = false;
            return false;
        }

        private static bool GhostPrefix(Player __instance)
        {
            // Outside plan mode, or for other players, the vanilla ghost update runs unchanged.
            if (!s_patched || !PlanModeController.Active || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
                return true;

            // Ghost and marker are hidden instead of destroyed, so the game can show them again
            // after plan mode.
            if ((UnityEngine.Object)__instance.m_placementGhost != (UnityEngine.Object)null)
                __instance.m_placementGhost.SetActive(false);

            if ((UnityEngine.Object)__instance.m_placementMarkerInstance != (UnityEngine.Object)null)
                __instance.m_placementMarkerInstance.SetActive(false);

            // Skipping the original keeps it from reactivating the ghost each frame.
            return false;
        }

        // ------------------------------------------------------------------- icon

        // Loaded from the embedded PNG; on any failure the piece registers without an icon.
        private static Sprite MakeIcon()
        {
            byte[] png;
            Stream src = typeof(HoeTool).Assembly.GetManifestResourceStream(IconResourceName);
            if (src == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] embedded " + IconResourceName + " missing; the hoe's \"Rivers & Lakes\" has no icon");
                return null;
            }

            // The using disposes the resource stream; the MemoryStream is only read through
            // ToArray.
            using (src)
            {
                MemoryStream buffer = new MemoryStream();
                src.CopyTo(buffer);
                png = buffer.ToArray();
            }

            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RiversAndLakesHoeIcon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // LoadImage is reached via reflection so the build links wherever it is exposed.
            MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // A missing method or a false return both leave the piece without an icon, never an
            // exception.
            if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, png, true }))
            {
                Plugin.Log.LogWarning("[RiversAndLakes] " + IconResourceName + " did not decode; the hoe's \"Rivers & Lakes\" has no icon");
                return null;
            }

            // Pivot at the centre and 100 pixels per unit; the rect covers the whole decoded
            // image.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Available until <see cref="SetAvailable"/> says otherwise.
        /// </summary>
        private static bool s_available = true;
    }
}
