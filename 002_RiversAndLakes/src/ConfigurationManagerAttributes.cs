using System;
using BepInEx.Configuration;

namespace RiversAndLakes
{
    /// <summary>
    /// Display hints a configuration manager reads from a config entry's tags: it finds this class by
    /// its name and reads the fields by name, so the names must stay as they are. The loader's
    /// config-sync reads IsAdminOnly to decide which entries the server pushes to clients.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;

        public bool? IsAdvanced;

        public int? Order;

        public Action<ConfigEntryBase> CustomDrawer;
    }
}
