// Stand-in for the loader's folder layout, rooted in the data folder the Host chooses.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// The loader's folders. Everything lives under "BepInEx" in the data folder given to
    /// <see cref="Bootstrap.Chainloader.LoadPlugins"/>; before that, under the current directory.
    /// </summary>
    public static class Paths
    {
        private static string s_root = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>The loader's own folder: &lt;data folder&gt;/BepInEx.</summary>
        public static string BepInExRootPath => s_root;

        /// <summary>Where more plug-ins are found: &lt;data folder&gt;/BepInEx/plugins.</summary>
        internal static string PluginPath => Path.Combine(s_root, "plugins");

        /// <summary>Where each plug-in's .cfg file is kept: &lt;data folder&gt;/BepInEx/config.</summary>
        internal static string ConfigPath => Path.Combine(s_root, "config");

        internal static void SetDataFolder(string dataFolder)
        {
            s_root = Path.Combine(Path.GetFullPath(dataFolder), "BepInEx");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
