// Stand-in for the plug-in loader: finds plug-in classes in given assemblies and in the data folder's
// BepInEx/plugins, and starts them in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Every loaded plug-in, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// The Host's entry: roots <see cref="Paths"/> in <paramref name="dataFolder"/> (the loader's folder is
        /// &lt;dataFolder&gt;/BepInEx, settings in its "config" folder), then finds every non-abstract
        /// <see cref="BaseUnityPlugin"/> class marked [BepInPlugin] in <paramref name="assemblies"/> and in the
        /// .dll files under its "plugins" folder (one that does not load is logged and skipped), and loads
        /// them, each after the plug-ins it names in [BepInDependency]: a GameObject named after the GUID, kept
        /// across scenes, with the plug-in added as a component (so its Awake runs). A plug-in whose
        /// dependency is missing, whose GUID is already taken, or that stands in a dependency cycle is not
        /// loaded; a plug-in whose Awake throws stays loaded (the error is logged).
        /// </summary>
        /// <returns>The plug-ins loaded by this call, in load order.</returns>
        public static List<PluginInfo> LoadPlugins(string dataFolder, params Assembly[] assemblies)
        {
            Paths.SetDataFolder(dataFolder);
            var all = new List<Assembly>(assemblies);
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    try { all.Add(System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(path)); }
                    catch (Exception error) { s_log.LogError($"Could not load {path}: {error.Message}"); }
                }
            }

            var found = new Dictionary<string, (Type Type, BepInPlugin Metadata, string[] Dependencies)>();
            foreach (Assembly assembly in all.Where(a => a != null).Distinct())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        continue;
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false);
                    if (metadata == null)
                        continue;
                    if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                    {
                        s_log.LogWarning($"Skipping {type.FullName}: a plug-in with GUID {metadata.GUID} is already there.");
                        continue;
                    }
                    string[] dependencies = type.GetCustomAttributes<BepInDependency>(true).Select(d => d.DependencyGUID).ToArray();
                    found.Add(metadata.GUID, (type, metadata, dependencies));
                }
            }

            // Depth-first order: every plug-in after its dependencies.
            var order = new List<string>();
            var state = new Dictionary<string, bool>(); // false: being visited, true: done (loadable or not)
            var loadable = new HashSet<string>();
            bool Visit(string guid)
            {
                if (PluginInfos.ContainsKey(guid))
                    return true;
                if (!found.ContainsKey(guid))
                    return false;
                if (state.TryGetValue(guid, out bool done))
                {
                    if (!done)
                        s_log.LogError($"Plug-in {guid} stands in a dependency cycle.");
                    return done && loadable.Contains(guid);
                }
                state[guid] = false;
                bool ok = true;
                foreach (string dependency in found[guid].Dependencies)
                {
                    if (!Visit(dependency))
                    {
                        s_log.LogError($"Not loading {found[guid].Metadata.Name}: it needs {dependency}, which is not loaded.");
                        ok = false;
                        break;
                    }
                }
                state[guid] = true;
                if (ok)
                {
                    loadable.Add(guid);
                    order.Add(guid);
                }
                return ok;
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Visit(guid);

            var loaded = new List<PluginInfo>();
            foreach (string guid in order)
            {
                (Type type, BepInPlugin metadata, string[] _) = found[guid];
                var info = new PluginInfo(metadata);
                PluginInfos[guid] = info;
                s_log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var host = new GameObject(guid);
                UnityEngine.Object.DontDestroyOnLoad(host);
                try
                {
                    info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                }
                catch (Exception error)
                {
                    s_log.LogError($"{metadata.Name} failed to start: {error}");
                    info.Instance = host.GetComponent(type) as BaseUnityPlugin;
                }
                if (info.Instance == null)
                {
                    PluginInfos.Remove(guid);
                    continue;
                }
                loaded.Add(info);
            }
            s_log.LogInfo($"{loaded.Count} plug-in(s) loaded.");
            return loaded;
        }
    }
}
