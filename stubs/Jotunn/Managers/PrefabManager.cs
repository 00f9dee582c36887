// Stand-in for the library's prefab manager: builds and registers custom prefabs and finds prefabs by name.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the custom prefabs (inactive templates under a hidden container) and adds them to the game's
    /// <see cref="ZNetScene"/> once the game's prefabs exist; see <see cref="InvokeOnVanillaPrefabsAvailable"/>.
    /// </summary>
    public class PrefabManager
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private GameObject _container;

        /// <summary>Set by the library's Awake.</summary>
        public static PrefabManager Instance { get; internal set; }

        /// <summary>
        /// Raised each time the game's prefabs have been created (<see cref="InvokeOnVanillaPrefabsAvailable"/>);
        /// the place to build custom prefabs and pieces from them.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// The Host (playing the game) calls this once ZNetScene.instance holds the game's prefabs, again for
        /// every new ZNetScene. It raises <see cref="OnVanillaPrefabsAvailable"/>, then adds every custom prefab
        /// to the ZNetScene and every custom piece to its piece table.
        /// </summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception error)
                    {
                        s_log.LogWarning($"An OnVanillaPrefabsAvailable handler failed: {error}");
                    }
                }
            }
            if (Instance != null)
            {
                foreach (GameObject prefab in Instance._prefabs.ToList())
                    Instance.RegisterToScene(prefab);
            }
            PieceManager.Instance?.RegisterInPieceTables();
        }

        /// <summary>
        /// A new inactive prefab named <paramref name="name"/>, with a BoxCollider, a MeshRenderer and a
        /// MeshFilter, and a ZNetView when <paramref name="addZNetView"/>. Null when a prefab of that name exists.
        /// </summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (Cache.GetPrefab<GameObject>(name) != null)
            {
                s_log.LogWarning($"A prefab named {name} already exists.");
                return null;
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container().transform, false);
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<MeshFilter>();
            if (addZNetView)
                prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>
        /// Registers <paramref name="prefab"/>: the prefab cache finds it, and it joins the game's ZNetScene (now,
        /// if one exists, and every later one). A second prefab of the same name is refused.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));
            if (_prefabs.Contains(prefab))
                return;
            if (_prefabs.Any(p => p != null && p.name == prefab.name))
            {
                s_log.LogWarning($"A custom prefab named {prefab.name} is already added.");
                return;
            }
            _prefabs.Add(prefab);
            RegisterToScene(prefab);
        }

        internal bool HasPrefab(GameObject prefab) => _prefabs.Contains(prefab);

        private void RegisterToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null)
                return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash))
                return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs.Add(hash, prefab);
        }

        private GameObject Container()
        {
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            return _container;
        }

        /// <summary>Finds the game's and the custom prefabs, and what they hold, by name.</summary>
        public static class Cache
        {
            /// <summary>
            /// The object named <paramref name="name"/> (case ignored) of type <typeparamref name="T"/>: a prefab
            /// (custom ones first, then the ZNetScene's), a component of such a prefab, or a material used by
            /// a renderer in one. Null when there is none.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name))
                    return null;
                List<GameObject> prefabs = AllPrefabs();
                GameObject named = prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
                if (typeof(T) == typeof(GameObject))
                    return named as T;
                if (typeof(Component).IsAssignableFrom(typeof(T)))
                    return named != null ? named.GetComponent<T>() : null;
                if (typeof(T) == typeof(Material))
                {
                    foreach (GameObject prefab in prefabs)
                    {
                        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            Material material = renderer.sharedMaterial;
                            if (material != null && string.Equals(material.name, name, StringComparison.OrdinalIgnoreCase))
                                return material as T;
                        }
                    }
                }
                return null;
            }

            private static List<GameObject> AllPrefabs()
            {
                var all = new List<GameObject>();
                if (Instance != null)
                    all.AddRange(Instance._prefabs);
                if (ZNetScene.instance != null)
                    all.AddRange(ZNetScene.instance.m_prefabs);
                return all.Where(p => p != null).ToList();
            }
        }
    }
}
