/*
 * Boots the mod and drives it every frame. Awake binds all config entries (the plugin's own, then
 * each subsystem's), applies the Harmony patches and hooks, and subscribes to plan registry
 * changes. OnDestroy undoes these steps roughly in reverse. Update and LateUpdate call the
 * subsystems' per-frame ticks in a fixed order, timing each block under a HitchMonitor phase; some
 * ticks are wrapped so a throw is logged without ending the frame. A registry change and a
 * finished background derivation both end in OnDerived, which publishes the derived ground to
 * ShoreTerrain and then rebuilds flows, grass, fish and water volumes from it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using RiversAndLakes.Gameplay;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Rendering;
using RiversAndLakes.Terrain;
using RiversAndLakes.WorldGen;
using UnityEngine;

namespace RiversAndLakes
{
    /// <summary>
    /// The dependency makes BepInEx load Jotunn before this plugin. The NetworkCompatibility
    /// attribute below is Jotunn's, and Patch strictness asks every peer to run this exact version.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // A plan has to match on every peer (server synces its copy); a client
    // with a different plan would log misses and draw a different map.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made through that instance.
        /// </summary>
        public const string PluginGuid = "com.riverwright.riversandlakes";
        public const string PluginName = "Rivers and Lakes";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Assigned first thing in Awake, so every later step of Awake, including the subsystems'
        /// config binders, can log through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Water plan mode.
        internal static ConfigEntry<KeyboardShortcut> PlanModeKey;
        /// <summary>
        /// Client-side settings, read by the rest of the mod through these statics. Each one is
        /// null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> SuppressGrass;
        internal static ConfigEntry<bool> NewRiverShore;
        internal static ConfigEntry<bool> NewLakeShore;
        internal static ConfigEntry<bool> NewRiverPaint;
        internal static ConfigEntry<bool> NewLakePaint;
        /// <summary>
        /// BepInEx clamps the bound value into 1 to 1000 m/s, so a hand-edited 0 is read as 1.
        /// </summary>
        internal static ConfigEntry<float> PlanFlySpeed;
        internal static ConfigEntry<bool> WavesEnabled;
        internal static ConfigEntry<float> WavesRiverScale;
        internal static ConfigEntry<bool> WavesAffectGameplay;
        internal static ConfigEntry<float> WavesTessellationNear;
        internal static ConfigEntry<float> WavesTessellationFar;

        // A plan mode fault must not flood the log: it runs every frame, and some
        // (a null object) fail identically every frame. At most one line per
        // PlanTickErrorLogSeconds, unless the error changes.
        private static float s_planTickErrorAt = float.NegativeInfinity;
        private const float PlanTickErrorLogSeconds = 10f;
        private static string s_planTickError;

        /// <summary>
        /// Names of steppers that have already logged a failure. Entries are only ever added, so
        /// each name is logged at most once per process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_tickErrors =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Kept so OnDestroy can unpatch. It stays null if Awake failed before creating it, which
        /// is why OnDestroy uses ?. on it.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // Every config entry is bound before any patch or hook further down is applied, so
            // none of them is still null when that code first runs.
            ServerSettings.BindConfig(Config);
            WaterQuality.BindConfig(Config);
            // The default KeyboardShortcut.Empty binds no key, which leaves the hoe entry and the
            // console command as the only ways in.
            PlanModeKey = Config.Bind(
                "RiversAndLakes",
                "PlanModeKey",
                KeyboardShortcut.Empty,
                "Toggles water plan mode (free-fly overview camera + planning menu; " +
                "in-game only, not in menus). Empty (the default) = no key: open it with " +
                "the hoe's \"Rivers & Lakes\" or the console command riversandlakes.");
            PlanKeys.BindConfig(Config);
            SuppressGrass = Config.Bind(
                "RiversAndLakes",
                "SuppressGrass",
                true,
                "Client-side master switch: off draws grass even in water whose 'Hide grass under water' is on.");
            // These four flags hold the starting checkbox state of a newly created body. They are
            // written back elsewhere when the user clicks the checkbox.
            NewRiverShore = Config.Bind(
                "RiversAndLakes",
                "NewRiverShorelineCarve",
                true,
                "Whether a new river starts with 'Shoreline carve' on. Remembers your last click of " +
                "that checkbox on a river.");
            NewLakeShore = Config.Bind(
                "RiversAndLakes",
                "NewLakeShorelineCarve",
                true,
                "Whether a new lake starts with 'Shoreline carve' on. Remembers your last click of " +
                "that checkbox on a lake.");
            NewRiverPaint = Config.Bind(
                "RiversAndLakes",
                "NewRiverPaintGround",
                true,
                "Whether a new river starts with 'Paint ground' on. Remembers your last click of " +
                "that checkbox on a river.");
            NewLakePaint = Config.Bind(
                "RiversAndLakes",
                "NewLakePaintGround",
                true,
                "Whether a new lake starts with 'Paint ground' on. Remembers your last click of " +
                "that checkbox on a lake.");
            PlanFlySpeed = Config.Bind(
                "RiversAndLakes",
                "PlanFlySpeed",
                20f,
                new ConfigDescription(
                    "Plan mode's camera speed in m/s (Shift held: 3x). Remembers the speed you " +
                    "last set with Shift + mouse wheel in plan mode.",
                    new AcceptableValueRange<float>(1f, 1000f)));
            // The Waves section: rendering strength and detail, and whether the gameplay float
            // height follows the waves.
            WavesEnabled = Config.Bind(
                "Waves",
                "Enabled",
                true,
                "Waves on rivers and lakes, driven by the current. Off: the water is drawn flat, " +
                "and boats and swimmers float on its calm level.");
            WavesRiverScale = Config.Bind(
                "Waves",
                "RiverScale",
                1f,
                new ConfigDescription(
                    "River current deformation strength: multiplies chop, standing waves and boils.",
                    new AcceptableValueRange<float>(0f, 2.5f)));
            WavesAffectGameplay = Config.Bind(
                "Waves",
                "AffectsGameplay",
                true,
                "Boats, swimmers, floating items and the underwater camera follow the rendered " +
                "waves. Off: they stay on the calm plan level (a visible mismatch in the surf, " +
                "but no bobbing).");
            // IsAdvanced hides both tessellation distances in the configuration manager unless its
            // advanced settings are shown. Nothing here enforces near being less than far.
            WavesTessellationNear = Config.Bind(
                "Waves",
                "TessellationNearDistance",
                12f,
                new ConfigDescription(
                    "Tessellation: full detail up to this camera distance (metres).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
            WavesTessellationFar = Config.Bind(
                "Waves",
                "TessellationFarDistance",
                120f,
                new ConfigDescription(
                    "Tessellation: the detail falls off to none (the base mesh) at this camera " +
                    "distance (metres).",
                    new AcceptableValueRange<float>(1f, 1000f),
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
            Gameplay.WaveSurfaces.BindConfig();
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
            Gameplay.PlanScatter.BindConfig(Config);
            MapWater.BindConfig(Config);
            Audio.WaterSounds.BindConfig(Config);
            LocalWaves.BindConfig(Config);
            Gameplay.WaterCurrents.BindConfig(Config);
            LavaLights.BindConfig(Config);
            LavaEffects.BindConfig(Config);
            LavaHaze.BindConfig(Config);
            WorldGenConfig.BindConfig(Config);
            // Added last, so the About entries come after every functional section in the file.
            CreateAboutSection();

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies the attribute-marked patch classes in this assembly. The Apply
            // calls that follow add hand-applied patches through the same instance, so UnpatchSelf
            // removes both kinds.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Gameplay.WaveGameplayPatches.Apply(_harmony);
            Gameplay.LavaGameplayPatches.Apply(_harmony);
            ShoreTerrain.Apply(_harmony);
            DefaultGenerator.Register();
            NewWorldOption.Apply(_harmony);
            WorldGenRunner.Hook();
            Gameplay.PlanScatter.Apply(_harmony);
            Gameplay.PlanFish.Apply(_harmony);
            Gameplay.LiquidFallback.Apply(_harmony);
            Gameplay.WaterPlacementPatches.Apply(_harmony);
            Gameplay.BirdPatches.Apply(_harmony);
            Gameplay.TerrainGuard.Apply(_harmony);
            WaterGraphicsMenu.Apply(_harmony);
            // Initialize runs before Apply, so the hoe tool is set up before its patches can reach
            // it.
            HoeTool.Initialize();
            HoeTool.Apply(_harmony);
            Persistence.PlanStore.Initialize();
            // Removed again in OnDestroy, so a destroyed plugin no longer receives registry
            // notifications.
            Networking.PlanNetwork.RegistryChanged += OnRegistryChanged;
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Three entries whose stored values are never read. Each exists only to carry a custom
        /// drawer showing a label and a button. Order values 100, 99 and 98 set their order among
        /// themselves.
        /// </summary>
        private void CreateAboutSection()
        {
            BindLink("❤️ Patreon", 100, "Support Ralderix on Patreon", "https://patreon.example/Ralderix");
            BindLink("☕ Ko-fi", 99, "Buy me a coffee", "https://kofi.example/ralderix");
            BindLink("💬 Discord", 98, "Join the Discord", "https://discord.example/invite");
        }

        /// <summary>
        /// The empty default and empty description leave nothing editable. The drawer lambda
        /// ignores the entry it receives and captures label and url instead.
        /// </summary>
        private void BindLink(string key, int order, string label, string url)
        {
            Config.Bind(
                "About",
                key,
                "",
                new ConfigDescription(
                    "",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = order,
                        CustomDrawer = _ => DrawLink(label, "Open", url),
                    }));
        }

        /// <summary>
        /// IMGUI code that runs on every GUI pass. FlexibleSpace pushes the 80-pixel button to the
        /// right edge, and OpenURL is called only on the pass where the button reports a click.
        /// </summary>
        private static void DrawLink(string label, string buttonText, string url)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(buttonText, GUILayout.Width(80f))) Application.OpenURL(url);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Runs the per-frame ticks in a fixed order. Each block is bracketed by
        /// HitchMonitor.Enter, which returns a start stamp, and Exit, which charges the elapsed
        /// time to the named phase.
        /// </summary>
        private void Update()
        {
            // The deriver's unit of work is one box (the threshold is few
            // cells): started request or publishing a finished derivation.
            long hitchTicks = HitchMonitor.Enter();
            try
            {
                // TickWants runs first, then the loop drains every derivation that has landed,
                // publishing each through OnDerived. A throw ends the draining for this frame and
                // is logged on every occurrence, without throttling.
                PlanSurfaces.Instance.TickWants();
                while (PlanSurfaces.Instance.TryLand(out PlanSurfaces.Derived landed))
                {
                    OnDerived(landed);
                }
            }
            catch (System.Exception error)
            {
                Log.LogError($"[RiversAndLakes] publishing a derivation failed: {error}");
            }
            finally
            {
                HitchMonitor.Exit(HitchMonitor.Phase.Derive, hitchTicks);
            }

            // Isolated: a fault here must not starve the pickers.
            hitchTicks = HitchMonitor.Enter();
            try
            {
                PlanModeController.Tick();
            }
            catch (System.Exception error)
            {
                // Type plus message is the identity of a failure. The stack trace is left out, so
                // the same fault repeating is seen as one error.
                string errorText = error.GetType() + ": " + error.Message;
                // Worked example: error A at t=5 is logged (negative infinity passes the time
                // test). A again at t=12 is skipped (7 < 10). Error B at t=13 is logged at once
                // and restarts the clock. A at t=14 is also logged, because it differs from the
                // last text, B.
                if (Time.unscaledTime - s_planTickErrorAt >= PlanTickErrorLogSeconds ||
                    errorText != s_planTickError)
                {
                    s_planTickErrorAt = Time.unscaledTime;
                    s_planTickError = errorText;
                    Log.LogError(
                        $"[RiversAndLakes] plan mode tick failed (the same one logged at most every " +
                        $"{PlanTickErrorLogSeconds:0} s): {error}");
                }
            }
            finally
            {
                HitchMonitor.Exit(HitchMonitor.Phase.PlanMode, hitchTicks);
            }
            hitchTicks = HitchMonitor.Enter();
            PlanVolumeManager.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Volumes, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.ItemDrift.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Items, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.LavaItems.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Lava, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            // All four networking steps are timed together under the Network phase.
            Networking.PlanTransport.Tick();
            Networking.PlanNetwork.Tick();
            Networking.PlacementJobs.Tick();
            Networking.PlanAccess.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Network, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.TerrainGuard.Tick();
            ShoreTerrain.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Shore, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.PlanGrass.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Grass, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.PlanScatter.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Scatter, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.PlanFish.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Fish, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Gameplay.WaterClearing.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Clearing, hitchTicks);
            // Each stepper is isolated: a fault in one must not
            // starve the rest, nor the card's completion beside it.
            hitchTicks = HitchMonitor.Enter();
            // Each worldgen stepper has its own try, so a throw in the generator still lets the
            // sampler and the runner advance in this frame.
            try { DefaultGenerator.Tick(); }
            catch (System.Exception error) { LogTickError("worldgen generator", error); }
            try { WorldSampler.Tick(); }
            catch (System.Exception error) { LogTickError("worldgen sampler", error); }
            try { WorldGenRunner.Tick(); }
            catch (System.Exception error) { LogTickError("worldgen run", error); }
            HitchMonitor.Exit(HitchMonitor.Phase.WorldGen, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Persistence.PlanStoreAlerts.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Other, hitchTicks);
            // After everything that consumes the snapshot (Recompute and
            // ItemDrift's profile reads): the back swap overwrites it.
            hitchTicks = HitchMonitor.Enter();
            // A throw (a dead water object mid-refresh) is logged once, not
            // every frame; the next refresh retries with a clean slate.
            try { MapWater.Tick(); }
            catch (System.Exception error) { LogTickError("map water", error); }
            HitchMonitor.Exit(HitchMonitor.Phase.Map, hitchTicks);
        }

        // A faulting stepper rethrows every frame; its error is not spammed
        // (the pattern of Plugin.Update's own catch above).
        private static void LogTickError(string tick, System.Exception error)
        {
            // Add returns false for a name already in the set. Only the first failure of each
            // stepper is logged, with its full exception; later ones, even different exceptions,
            // are dropped.
            if (s_tickErrors.Add(tick))
                Log.LogError($"[RiversAndLakes] {tick} tick failed (logged once): {error}");
        }

        /// <summary>
        /// Unity calls this after every Update of the frame. The lava block reuses the Lava phase
        /// that Update also times LavaItems under.
        /// </summary>
        private void LateUpdate()
        {
            long hitchTicks = HitchMonitor.Enter();
            PlanVolumeManager.LateTick();
            HitchMonitor.Exit(HitchMonitor.Phase.VolumesLate, hitchTicks);
            hitchTicks = HitchMonitor.Enter();
            Audio.SteamHiss.Tick();
            LavaLights.Tick();
            LavaEffects.Tick();
            LavaHaze.Tick();
            HitchMonitor.Exit(HitchMonitor.Phase.Lava, hitchTicks);
        }

        /// <summary>
        /// Handler for the network registry event. It refreshes the map, drops records of reaches
        /// others deleted, and asks for a new derivation. Only when Request hands one back at once
        /// does this method publish it.
        /// </summary>
        private static void OnRegistryChanged()
        {
            MapWater.Refresh();
            // Reaches deleted by someone else: drop their records, then (the
            // ShoreTerrain merge below sees the body set changed either way)
            // recompute the plan's ground.
            Gameplay.WaterClearing.ForgetReaches();
            if (PlanSurfaces.Instance.Request(
                Networking.PlanNetwork.LastChange, out PlanSurfaces.Derived derived))
            {
                OnDerived(derived);
            }
        }

        // Commits then activates (the guarded write stamp+Apply'd the ground
        // before this). Boot-committed items arrive here too.
        private static void OnDerived(PlanSurfaces.Derived derived)
        {
            // The finally makes the four refreshes run even if PublishCommitted throws. The
            // exception still reaches the caller afterwards: Update's catch, or whatever raised
            // the registry event.
            try
            {
                ShoreTerrain.PublishCommitted(
                    derived.World,
                    derived.WorldError,
                    derived.Change,
                    derived.Ms,
                    derived.ScopeOnly,
                    derived.Before,
                    derived.CommitAreas,
                    derived.Stamp);
            }
            finally
            {
                // After the commit (its perimeter marks are terrain-version
                // bumps): the flow columns follow the derived heightfield.
                Gameplay.BodyFlows.Rebuild();
                // The follower walk trusts its caches while the world grid is
                // unchanged; the grid just changed (the notify says so).
                Gameplay.PlanGrass.Refresh();
                // Fish spawn over the finished drops, not the placeholder.
                Gameplay.PlanFish.Refresh();
                // Notified last, after the flows, grass and fish have been rebuilt from the new
                // ground.
                PlanVolumeManager.NotifyRegistryChanged();
            }
        }

        /// <summary>
        /// Plan mode is exited before the systems it uses are shut down. The registry handler is
        /// detached before PlanSurfaces shuts down, and Harmony patches are removed last.
        /// </summary>
        private void OnDestroy()
        {
            PlanModeController.Exit();
            HitchMonitor.Off();
            PlanVolumeManager.Shutdown();
            ShoreTerrain.Shutdown();
            Networking.PlanNetwork.RegistryChanged -= OnRegistryChanged;
            PlanSurfaces.Instance.Shutdown();
            _harmony?.UnpatchSelf();
        }
    }
}
