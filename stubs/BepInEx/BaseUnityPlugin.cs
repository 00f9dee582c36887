// Stand-in for the base class of every plug-in: a MonoBehaviour with its own settings file and log source.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in component. Created by the <see cref="Bootstrap.Chainloader"/> on its own GameObject; before
    /// its Awake runs it has <see cref="Config"/> (&lt;GUID&gt;.cfg in the config folder) and
    /// <see cref="Logger"/> (named after the plug-in).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        /// <summary>This plug-in's settings.</summary>
        public ConfigFile Config { get; }

        /// <summary>This plug-in's log source.</summary>
        protected ManualLogSource Logger { get; }
    }
}
