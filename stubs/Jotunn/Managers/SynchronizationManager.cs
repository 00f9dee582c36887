// Stand-in for the library's config sync: the server's admin-only settings reach every client.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Jotunn.Managers
{
    /// <summary>
    /// The settings of the loaded plug-ins that a ConfigurationManagerAttributes tag marks IsAdminOnly are sent by
    /// the server to each client as it joins, and to all clients whenever one changes; the client sets them.
    /// </summary>
    public class SynchronizationManager
    {
        private const string RpcName = "ConfigSync";
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");
        private readonly HashSet<ConfigFile> m_watched = new HashSet<ConfigFile>();

        /// <summary>Set by the library's Awake.</summary>
        public static SynchronizationManager Instance { get; internal set; }

        internal SynchronizationManager(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer)),
                postfix: new HarmonyMethod(typeof(SynchronizationManager), nameof(PeerAdded)));
        }

        /// <summary>Every admin-only setting of the loaded plug-ins, with its plug-in's GUID.</summary>
        private static IEnumerable<(string Plugin, ConfigEntryBase Entry)> AdminOnly() =>
            from info in Chainloader.PluginInfos where info.Value.Instance != null
            from pair in info.Value.Instance.Config where IsAdminOnly(pair.Value)
            select (info.Key, pair.Value);

        private static bool IsAdminOnly(ConfigEntryBase entry) => entry.Description.Tags.Any(tag =>
            tag != null && tag.GetType().Name == "ConfigurationManagerAttributes"
            && Equals(tag.GetType().GetField("IsAdminOnly")?.GetValue(tag), true));

        /// <summary>A joined peer: the server sends it every admin-only setting; a client listens for them.</summary>
        private static void PeerAdded(ZNetPeer peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(RpcName, (rpc, package) => Receive(package));
                return;
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && Instance.m_watched.Add(info.Instance.Config))
                    info.Instance.Config.SettingChanged += (sender, args) => Changed(args.ChangedSetting);
            Send(peer, AdminOnly().ToList());
        }

        private static void Changed(ConfigEntryBase entry)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var changed = AdminOnly().Where(setting => setting.Entry == entry).ToList();
            if (changed.Count > 0)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Send(peer, changed);
        }

        private static void Send(ZNetPeer peer, List<(string Plugin, ConfigEntryBase Entry)> settings)
        {
            var package = new ZPackage();
            package.Write(settings.Count);
            foreach ((string plugin, ConfigEntryBase entry) in settings)
            {
                package.Write(plugin);
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            peer.m_rpc.Invoke(RpcName, package);
        }

        /// <summary>A client sets the server's values on its own admin-only settings.</summary>
        private static void Receive(ZPackage package)
        {
            var settings = AdminOnly().ToList();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string plugin = package.ReadString(), section = package.ReadString(), key = package.ReadString();
                string value = package.ReadString();
                foreach ((string owner, ConfigEntryBase entry) in settings)
                    if (owner == plugin && entry.Definition.Section == section && entry.Definition.Key == key)
                        entry.TrySetSerializedValue(value);
            }
            s_log.LogInfo("Took " + count + " admin-only setting(s) from the server.");
        }
    }
}
