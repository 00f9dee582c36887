/*
 * Holds the server-wide rules for water editing: who may edit, whether lava may be made, ground
 * shaping, terrain protection near water, fish, and the auto-link distance. BindConfig creates
 * each entry in the Server section as an admin-only setting. The rest of the mod reads the
 * settings through the getters. Each getter returns the entry's own bound default while the entry
 * is still null, so reads before BindConfig behave like a freshly created config.
 */
using BepInEx.Configuration;

namespace RiversAndLakes
{
    // "Server" in the config file, all pulled across to clients by
    // Jotunn's config-sync (admin only). Read through the static LavaAllowed too.
    internal static class ServerSettings
    {
        private const string Section = "Server";

        /// <summary>
        /// AccessForEveryone is true only for Everyone, or while unbound. AdminsOnly and Whitelist
        /// both give false, leaving the finer check to the caller.
        /// </summary>
        internal static ConfigEntry<AccessMode> Access;

        /// <summary>
        /// Kept as the raw comma-separated text. Nothing in this class splits or checks it.
        /// </summary>
        internal static ConfigEntry<string> AllowedPlayers;

        internal static ConfigEntry<bool> AllowLava;

        internal static ConfigEntry<bool> AllowGroundChanges;

        internal static ConfigEntry<bool> ProtectTerrain;

        internal static ConfigEntry<float> ProtectTerrainDistance;

        internal static ConfigEntry<bool> Fish;

        internal static ConfigEntry<float> ConnectRadius;

        /// <summary>
        /// Fallbacks match the bound defaults. Before BindConfig, access is Everyone, lava, ground
        /// changes, protection and fish all read true, TerrainProtectDistance returns 4 and
        /// LinkRadius returns 2.
        /// </summary>
        internal static bool AccessForEveryone => Access == null || Access.Value == AccessMode.Everyone;

        internal static bool LavaAllowed => AllowLava == null || AllowLava.Value;

        internal static bool GroundChangesAllowed => AllowGroundChanges == null || AllowGroundChanges.Value;

        internal static bool TerrainProtected => ProtectTerrain == null || ProtectTerrain.Value;

        internal static float TerrainProtectDistance => ProtectTerrainDistance == null ? 4f : ProtectTerrainDistance.Value;

        internal static bool FishOn => Fish == null || Fish.Value;

        /// <summary>Auto-link distance between rivers and lakes (metres).</summary>
        internal static float LinkRadius => ConnectRadius == null ? 2f : ConnectRadius.Value;

        public static void BindConfig(ConfigFile config)
        {
            // Order values 3, 2 and 1 fix the relative order of Access, AllowedPlayers and
            // AllowLava. The entries bound after them carry no Order.
            Access = config.Bind(
                Section,
                "Access",
                AccessMode.Everyone,
                new ConfigDescription(
                    "Who may open plan mode (the hoe's \"Rivers & Lakes\") and change rivers and " +
                    "lakes: Everyone, AdminsOnly (the server's adminlist.txt) or Whitelist (the " +
                    "admins and AllowedPlayers). An allowed player may change and delete any " +
                    "body. Server-synced (admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 3 }));

            AllowedPlayers = config.Bind(
                Section,
                "AllowedPlayers",
                string.Empty,
                new ConfigDescription(
                    "Access = Whitelist: the players besides the admins, as platform ids like" +
                    " in adminlist.txt (Steam_76561198000000000 or 76561198000000000), " +
                    "separated by commas. Server-synced (admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));

            AllowLava = config.Bind(
                Section,
                "AllowLava",
                true,
                new ConfigDescription(
                    "Players may make lava (it burns players and creatures and wears down " +
                    "buildings). Off: no new lava; existing lava stays until it is deleted. " +
                    "Server-synced (admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));

            AllowGroundChanges = config.Bind(
                Section,
                "AllowGroundChanges",
                true,
                new ConfigDescription(
                    "Players may let rivers and lakes shape the ground: \"Shoreline carve\" (digs the bed," +
                    " forms the banks) and \"Paint ground\" (dirt along the banks). Off: new rivers and" +
                    " lakes leave the ground as it is, and neither can be turned on; water that already" +
                    " carves or paints keeps doing so (also where it is edited) until it is turned off" +
                    " or deleted. Server-synced (admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            ProtectTerrain = config.Bind(
                Section,
                "ProtectTerrain",
                true,
                new ConfigDescription(
                    "Players who may not change rivers and lakes (Access) may not change the " +
                    "ground near them either: no digging, levelling or raising with the hoe, " +
                    "cultivator, pickaxe or ralderix's tools within ProtectTerrainDistance of the " +
                    "water, so its banks cannot be dug away. Off: anyone may. Server-synced " +
                    "(admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // BepInEx clamps the value into 0 to 32 metres, so 40 in the file is read as 32. A
            // value of 0 is allowed.
            ProtectTerrainDistance = config.Bind(
                Section,
                "ProtectTerrainDistance",
                4f,
                new ConfigDescription(
                    "ProtectTerrain: how far from the water (metres, measured to the edit's " +
                    "edge) the ground is protected. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0f, 32f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            Fish = config.Bind(
                Section,
                "Fish",
                true,
                new ConfigDescription(
                    "Fish spawn in rivers and lakes whose \"Fish\" is on. Off: none spawn, and those " +
                    "spawned there vanish. Server-synced (admin only).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Clamped into 0.5 to 8 metres, so a file value of 0.1 is read as 0.5 and ends always
            // need at least that much slack to join.
            ConnectRadius = config.Bind(
                Section,
                "ConnectRadius",
                2f,
                new ConfigDescription(
                    "Auto-link distance between rivers and lakes (metres): ends this close join " +
                    "when applied. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0.5f, 8f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
