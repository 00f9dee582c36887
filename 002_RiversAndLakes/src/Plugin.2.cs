/*
 * Entry point of a BepInEx/Jotunn mod for rivers and lakes. Awake binds every config entry (server
 * settings first, then client options, then each subsystem's own entries), adds an About panel,
 * applies all Harmony patches and subscribes to plan registry changes. Update and LateUpdate then
 * drive the subsystems each frame in a fixed order. Plan mode's tick is wrapped so that a throwing
 * tick is logged with throttling while the later ticks still run. OnRegistryChanged rebuilds
 * derived water data after edits, and OnDestroy reverses the subscription and patches;
 * ServerSettings exposes admin-only, server-synced entries through accessors that fall back to
 * defaults before binding.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes
{
    // Jotunn requires the plugin be a BaseUnityPlugin with these attributes so the
    // server/version handshake works and Jotunn gets initialized.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.example.riversandlakes";
        public const string PluginName = "Rivers and Lakes";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned at the very start of Awake, so everything bound or patched afterwards can log
        /// through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Opens plan mode (the free-fly overview camera + planning menu). Empty by default: open it with
        // the hoe's "Rivers & Lakes" menu entry or the riversandlakes console command.
        internal static ConfigEntry<KeyboardShortcut> PlanModeKey;
        // Hides vanilla grass fields that overlap water.
        internal static ConfigEntry<bool> SuppressGrass;
        // New-body defaults for "Shoreline carve" and "Paint ground". The last pick is remembered.
        internal static ConfigEntry<bool> NewRiverShore;
        internal static ConfigEntry<bool> NewLakeShore;
        internal static ConfigEntry<bool> NewRiverPaint;
        internal static ConfigEntry<bool> NewLakePaint;
        /// <summary>
        /// Kept within 1–1000 m/s by its acceptable range; Shift triples whatever value is stored
        /// here.
        /// </summary>
        internal static ConfigEntry<float> PlanFlySpeed;
        internal static ConfigEntry<bool> WavesEnabled;       // off: the water is drawn flat, calm level for gameplay
        internal static ConfigEntry<float> WavesRiverScale;    // multiplies the current deformation (chop, standing waves, boils)
        internal static ConfigEntry<bool> WavesAffectGameplay; // off: boats/swimmers/drift stay on the calm level even where waves render
        /// <summary>
        /// Near and Far bound the tessellation falloff in camera metres: full detail up to Near,
        /// base mesh from Far on; both are marked advanced for the configuration manager.
        /// </summary>
        internal static ConfigEntry<float> WavesTessellationNear;
        internal static ConfigEntry<float> WavesTessellationFar;

        /// <summary>
        /// Held so OnDestroy can remove every patch applied in Awake through this one instance.
        /// </summary>
        Harmony _harmony;

        void Awake()
        {
            // Server settings are bound before anything else, so their accessors return real
            // config values rather than their null fallbacks from here on.
            Log = Logger;
            ServerSettings.BindConfig(Config);
            WaterQuality.BindConfig(Config);

            // KeyboardShortcut.Empty means no key is bound until the user sets one.
            PlanModeKey = Config.Bind("RiversAndLakes", "PlanModeKey", KeyboardShortcut.Empty,
                "Toggles water plan mode (free-fly overview camera + planning menu; in-game only, not in menus). " +
                "Empty (the default) = no key: open it with the hoe's \"Rivers & Lakes\" or the console command riversandlakes.");
            SuppressGrass = Config.Bind("RiversAndLakes", "SuppressGrass", true,
                "Client-side master switch: off draws grass even in water whose 'Hide grass under water' is on.");
            NewRiverShore = Config.Bind("RiversAndLakes", "NewRiverShorelineCarve", true,
                "Whether a new river starts with 'Shoreline carve' on. Remembers your last click of that checkbox on a river.");
            NewLakeShore = Config.Bind("RiversAndLakes", "NewLakeShorelineCarve", true,
                "Whether a new lake starts with 'Shoreline carve' on. Remembers your last click of that checkbox on a lake.");
            NewRiverPaint = Config.Bind("RiversAndLakes", "NewRiverPaintGround", true,
                "Whether a new river starts with 'Paint ground' on. Remembers your last click of that checkbox on a river.");
            NewLakePaint = Config.Bind("RiversAndLakes", "NewLakePaintGround", true,
                "Whether a new lake starts with 'Paint ground' on. Remembers your last click of that checkbox on a lake.");
            PlanFlySpeed = Config.Bind("RiversAndLakes", "PlanFlySpeed", 20f,
                new ConfigDescription("Plan mode's camera speed in m/s (Shift held: 3x). " +
                    "Remembers the speed you last set with Shift + mouse wheel in plan mode.",
                    new AcceptableValueRange<float>(1f, 1000f)));
            WavesEnabled = Config.Bind("Waves", "Enabled", true,
                "Waves on rivers and lakes, driven by the current. Off: the water is drawn flat, and boats and swimmers " +
                "float on its calm level.");
            WavesRiverScale = Config.Bind("Waves", "RiverScale", 1.0f,
                new ConfigDescription("River current deformation strength: multiplies chop, standing waves and boils.",
                    new AcceptableValueRange<float>(0f, 2.5f)));
            WavesAffectGameplay = Config.Bind("Waves", "AffectsGameplay", true,
                "Boats, swimmers, floating items and the underwater camera follow the rendered waves. " +
                "Off: they stay on the calm plan level (a visible mismatch in the surf, but no bobbing).");
            WavesTessellationNear = Config.Bind("Waves", "TessellationNearDistance", 12f,
                new ConfigDescription("Tessellation: full detail up to this camera distance (metres).",
                    new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            WavesTessellationFar = Config.Bind("Waves", "TessellationFarDistance", 120f,
                new ConfigDescription("Tessellation: the detail falls off to none (the base mesh) at this camera distance (metres).",
                    new AcceptableValueRange<float>(1f, 1000f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Each subsystem binds its own entries into the same config file; WaveSurfaces is the
            // only one called without the file.
            WaveSurfaces.BindConfig();
            WaterOptics.BindConfig(Config);
            WhitewaterSpray.BindConfig(Config);
            FallGrounds.BindConfig(Config);
            DistantWater.BindConfig(Config);
            TerrainLift.BindConfig(Config);
            Caustics.BindConfig(Config);
            RainRipples.BindConfig(Config);
            LakeMirror.BindConfig(Config);
            Underwater.BindConfig(Config);
            FogSoftEdge.BindConfig(Config);
            PlanScatter.BindConfig(Config);
            Audio.WaterSounds.BindConfig(Config);
            LocalWaves.BindConfig(Config);
            WaterCurrents.BindConfig(Config);
            LavaLights.BindConfig(Config);
            LavaEffects.BindConfig(Config);
            LavaHaze.BindConfig(Config);

            // The About entries are bound before patching, with the rest of the configuration.
            CreateAboutSection();

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies the attribute-declared patches in this assembly; the Apply calls
            // that follow add further patches on the same instance, so a single UnpatchSelf covers
            // them all.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            WaveGameplayPatches.Apply(_harmony);
            LavaGameplayPatches.Apply(_harmony);
            ShoreTerrain.Apply(_harmony);
            PlanScatter.Apply(_harmony);
            PlanFish.Apply(_harmony);
            LiquidFallback.Apply(_harmony);
            WaterPlacementPatches.Apply(_harmony);
            BirdPatches.Apply(_harmony);
            TerrainGuard.Apply(_harmony);
            WaterGraphicsMenu.Apply(_harmony);
            // The hoe tool is initialized before its patches are applied.
            PlanMode.HoeTool.Initialize();
            PlanMode.HoeTool.Apply(_harmony);
            // The plan store is initialized before the registry-change handler is attached.
            Persistence.PlanStore.Initialize();
            Networking.PlanNetwork.RegistryChanged += OnRegistryChanged;

            Log.LogInfo(Plugin.PluginName + " " + PluginVersion + " loaded.");
        }

        // The small About panel in the base config drawer.
        void CreateAboutSection()
        {
            // Orders 100, 99, 98 fix the display order of the three link rows in the configuration
            // manager.
            BindLink("❤️ Patreon", 100, "Support Ralderix on Patreon", "https://www.patreon.com/Ralderix");
            BindLink("☕ Ko-fi", 99, "Buy me a coffee", "https://ko-fi.com/ralderix");
            BindLink("💬 Discord", 98, "Join the Discord", "https://discord.gg/EXAMPLE");
        }

        /// <summary>
        /// Binds a string entry whose stored value is never read; the CustomDrawer replaces its
        /// editor with a label and button, and the lambda captures label and url for that row.
        /// </summary>
        void BindLink(string key, int order, string label, string url)
        {
            Config.Bind("About", key, "", new ConfigDescription("", null,
                new ConfigurationManagerAttributes { Order = order, CustomDrawer = (entry => DrawLink(label, "Open", url)) }));
        }

        /// <summary>
        /// Immediate-mode GUI row: the label sits left, FlexibleSpace pushes the 80-pixel button
        /// right, and a click opens the url. BeginHorizontal and EndHorizontal must stay paired on
        /// every path.
        /// </summary>
        static void DrawLink(string label, string buttonText, string url)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(buttonText, GUILayout.Width(80)))
                Application.OpenURL(url);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Starts at negative infinity so the first failure always passes the time check;
        /// s_planTickError holds the signature last logged.
        /// </summary>
        static float s_planTickErrorAt = float.NegativeInfinity;
        const float PlanTickErrorLogSeconds = 10f;
        static string s_planTickError;

        void Update()
        {
            // Only the plan-mode tick is caught, so a failure there still lets every tick below
            // run this frame.
            try { PlanMode.PlanModeController.Tick(); }
            catch (Exception e)
            {
                // Type name plus message, without the stack trace, so the same failure repeated
                // each frame yields an equal signature.
                string signature = e.GetType().FullName + ": " + e.Message;
                // Logs when 10 s have passed or the signature differs. Example: an error logged at
                // t=5 is suppressed on later frames until t=15, while a different message at t=6
                // logs at once and restarts the window. unscaledTime keeps pauses and time scale
                // from stretching the window.
                if (UnityEngine.Time.unscaledTime - s_planTickErrorAt >= PlanTickErrorLogSeconds || signature != s_planTickError)
                {
                    s_planTickErrorAt = UnityEngine.Time.unscaledTime;
                    s_planTickError = signature;
                    Log.LogError("[RiversAndLakes] plan mode tick failed (the same one logged at most every " +
                        PlanTickErrorLogSeconds.ToString("0") + " s): " + e);
                }
            }
            // These ticks are not wrapped, so an exception in one skips the ticks after it for
            // that frame.
            PlanVolumeManager.Tick();
            ItemDrift.Tick();
            LavaItems.Tick();
            Networking.PlanTransport.Tick();
            Networking.PlanNetwork.Tick();
            Networking.PlanAccess.Tick();
            TerrainGuard.Tick();
            ShoreTerrain.Tick();
            PlanGrass.Tick();
            PlanScatter.Tick();
            PlanFish.Tick();
            WaterClearing.Tick();
            Persistence.PlanStoreAlerts.Tick();
        }

        /// <summary>
        /// Runs after all Update calls of the frame, so these ticks see the state left by this
        /// frame's Update ticks.
        /// </summary>
        void LateUpdate()
        {
            PlanVolumeManager.LateTick();
            Audio.SteamHiss.Tick();
            LavaLights.Tick();
            LavaEffects.Tick();
            LavaHaze.Tick();
        }

        // A registry change rebuilds the surfaces, flows, grass and fish and notifies the volumes.
        static void OnRegistryChanged()
        {
            // Elapsed rebuild time in milliseconds is ticks × 1000 / Frequency; e.g. 2,000,000
            // ticks at a 10 MHz frequency gives 200 ms.
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            // The finally publishes the timing even when Rebuild throws; the exception then
            // propagates and the rebuilds below are skipped.
            try { PlanSurfaces.Instance.Rebuild(); }
            finally { ShoreTerrain.PublishCommitted((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency); }
            // Flows, grass and fish are rebuilt after the surfaces, and the volumes are notified
            // last.
            BodyFlows.Rebuild();
            PlanGrass.Refresh();
            PlanFish.Refresh();
            PlanVolumeManager.NotifyRegistryChanged();
        }

        void OnDestroy()
        {
            // Plan mode is exited first, then the volumes and shore terrain are shut down, before
            // the handler is detached and patches removed.
            PlanMode.PlanModeController.Exit();
            PlanVolumeManager.Shutdown();
            ShoreTerrain.Shutdown();
            Networking.PlanNetwork.RegistryChanged -= OnRegistryChanged;
            // The null-conditional covers an Awake that failed before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }

    // Server-side knobs, editable by admins from the configuration manager.
    internal static class ServerSettings
    {
        const string Section = "Server";
        internal static ConfigEntry<AccessMode> Access;
        internal static ConfigEntry<string> AllowedPlayers;
        internal static ConfigEntry<bool> AllowLava;
        internal static ConfigEntry<bool> AllowGroundChanges;
        internal static ConfigEntry<bool> ProtectTerrain;
        internal static ConfigEntry<float> ProtectTerrainDistance;
        internal static ConfigEntry<bool> Fish;
        internal static ConfigEntry<float> ConnectRadius;

        /// <summary>
        /// Each accessor returns a default while its entry is unbound (null): access for everyone,
        /// lava, ground changes, terrain protection and fish on, a 4 m protect distance and a 2 m
        /// link radius.
        /// </summary>
        internal static bool AccessForEveryone => Access == null || Access.Value == AccessMode.Everyone;
        internal static bool LavaAllowed => AllowLava == null || AllowLava.Value;
        internal static bool GroundChangesAllowed => AllowGroundChanges == null || AllowGroundChanges.Value;
        internal static bool TerrainProtected => ProtectTerrain == null || ProtectTerrain.Value;
        internal static float TerrainProtectDistance => ProtectTerrainDistance == null ? 4f : ProtectTerrainDistance.Value;
        internal static bool FishOn => Fish == null || Fish.Value;
        internal static float LinkRadius => ConnectRadius == null ? 2f : ConnectRadius.Value;

        /// <summary>
        /// Order 3, 2 and 1 place Access, AllowedPlayers and AllowLava in that sequence; the
        /// remaining entries carry no explicit order.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            Access = config.Bind(Section, "Access", AccessMode.Everyone,
                new ConfigDescription("Who may open plan mode (the hoe's \"Rivers & Lakes\") and change rivers and lakes: Everyone, AdminsOnly (the server's adminlist.txt) or Whitelist (the admins and AllowedPlayers). An allowed player may change and delete any body. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 3 }));
            // Stored as one comma-separated string; it is not parsed here.
            AllowedPlayers = config.Bind(Section, "AllowedPlayers", string.Empty,
                new ConfigDescription("Access = Whitelist: the players besides the admins, as platform ids like in adminlist.txt (Steam_76561198000000000 or 76561198000000000), separated by commas. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 2 }));
            AllowLava = config.Bind(Section, "AllowLava", true,
                new ConfigDescription("Players may make lava (it burns players and creatures and wears down buildings). Off: no new lava; existing lava stays until it is deleted. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }));
            AllowGroundChanges = config.Bind(Section, "AllowGroundChanges", true,
                new ConfigDescription("Players may let rivers and lakes shape the ground: \"Shoreline carve\" (digs the bed, forms the banks) and \"Paint ground\" (dirt along the banks). Off: new rivers and lakes leave the ground as it is, and neither can be turned on; water that already carves or paints keeps doing so (also where it is edited) until it is turned off or deleted. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ProtectTerrain = config.Bind(Section, "ProtectTerrain", true,
                new ConfigDescription("Players who may not change rivers and lakes (Access) may not change the ground near them either: no digging, levelling or raising with the hoe, cultivator, pickaxe or ralderix's tools within ProtectTerrainDistance of the water, so its banks cannot be dug away. Off: anyone may. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Clamped by its acceptable range to 0–32 m, matching the 4 m fallback in
            // TerrainProtectDistance.
            ProtectTerrainDistance = config.Bind(Section, "ProtectTerrainDistance", 4f,
                new ConfigDescription("ProtectTerrain: how far from the water (metres, measured to the edit's edge) the ground is protected. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0f, 32f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Fish = config.Bind(Section, "Fish", true,
                new ConfigDescription("Fish spawn in rivers and lakes whose \"Fish\" is on. Off: none spawn, and those spawned there vanish. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Kept within 0.5–8 m by its acceptable range; LinkRadius reads it, falling back to 2
            // m while unbound.
            ConnectRadius = config.Bind(Section, "ConnectRadius", 2f,
                new ConfigDescription("Auto-link distance between rivers and lakes (metres): ends this close join when applied. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0.5f, 8f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
