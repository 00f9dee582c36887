// Stand-in for the loader's record of one loaded plug-in.
namespace BepInEx
{
    /// <summary>
    /// A plug-in the <see cref="Bootstrap.Chainloader"/> found: its metadata and, once created, its instance.
    /// </summary>
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }

        public BaseUnityPlugin Instance { get; internal set; }
    }
}
