// Stand-in for the modding library's own plug-in: loaded first by the loader, it sets up the managers.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>
    /// The library as a plug-in, so plug-ins can depend on <see cref="ModGuid"/>. Its Awake creates the GUI,
    /// prefab, piece and synchronization managers.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "stand-in.jotunn";
        internal const string ModName = "Jotunn";
        internal const string Version = "1.0.0";

        private void Awake()
        {
            PrefabManager.Instance = new PrefabManager();
            PieceManager.Instance = new PieceManager();
            GUIManager.Instance = new GUIManager();
            GUIManager.Instance.CreateCanvases();
            SynchronizationManager.Instance = new SynchronizationManager(new Harmony(ModGuid));
        }
    }
}
