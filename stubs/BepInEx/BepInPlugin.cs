// Stand-in for the plug-in loader's attributes: the plug-in's identity and what it needs loaded first.
using System;

namespace BepInEx
{
    /// <summary>
    /// Marks a <see cref="BaseUnityPlugin"/> class as a plug-in: its unique GUID, display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : new System.Version(0, 0);
        }

        internal string GUID { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }

    /// <summary>
    /// Names a plug-in (by GUID) that must be loaded before the marked one; without it the marked plug-in is
    /// not loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        internal string DependencyGUID { get; }
    }
}
