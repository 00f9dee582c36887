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
        public const string PluginGuid = "com.example.riversandlakes";
        public const string PluginName = "Rivers and Lakes";
        public const string PluginVersion = "1.0.0";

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
        internal static ConfigEntry<float> PlanFlySpeed;
        internal static ConfigEntry<bool> WavesEnabled;       // off: the water is drawn flat, calm level for gameplay
        internal static ConfigEntry<float> WavesRiverScale;    // multiplies the current deformation (chop, standing waves, boils)
        internal static ConfigEntry<bool> WavesAffectGameplay; // off: boats/swimmers/drift stay on the calm level even where waves render
        internal static ConfigEntry<float> WavesTessellationNear;
        internal static ConfigEntry<float> WavesTessellationFar;

        Harmony _harmony;

        void Awake()
        {
            Log = Logger;
            // The server and quality settings are bound first, before any other system's
            // BindConfig runs.
            ServerSettings.BindConfig(Config);
            WaterQuality.BindConfig(Config);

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

            CreateAboutSection();

            // All config entries are bound before any patch is applied, so patched code never
            // reads an entry that is still null.
            _harmony = new Harmony(PluginGuid);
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
            // Initialize comes before Apply so the hoe entry exists before the patches that use
            // it.
            PlanMode.HoeTool.Initialize();
            PlanMode.HoeTool.Apply(_harmony);
            Persistence.PlanStore.Initialize();
            // OnDestroy removes this handler, so a destroyed plugin does not keep rebuilding.
            Networking.PlanNetwork.RegistryChanged += OnRegistryChanged;

            Log.LogInfo(Plugin.PluginName + " " + PluginVersion + " loaded.");
        }

        // The small About panel in the base config drawer.
        void CreateAboutSection()
        {
            BindLink("❤️ Patreon", 100, "Support Ralderix on Patreon", "https://www.patreon.com/Ralderix");
            BindLink("☕ Ko-fi", 99, "Buy me a coffee", "https://ko-fi.com/ralderix");
            BindLink("💬 Discord", 98, "Join the Discord", "https://discord.gg/EXAMPLE");
        }

        void BindLink(string key, int order, string label, string url)
        {
            Config.Bind("About", key, "", new ConfigDescription("", null,
                new ConfigurationManagerAttributes { Order = order, CustomDrawer = (entry => DrawLink(label, "Open", url)) }));
        }

        static void DrawLink(string label, string buttonText, string url)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(buttonText, GUILayout.Width(80)))
                Application.OpenURL(url);
            GUILayout.EndHorizontal();
        }

        static float s_planTickErrorAt = float.NegativeInfinity;
        const float PlanTickErrorLogSeconds = 10f;
        static string s_planTickError;

        void Update()
        {
            try { PlanMode.PlanModeController.Tick(); }
            catch (Exception e)
            {
                string signature = e.GetType().FullName + ": " + e.Message;
                // The same error, by type and message, is logged at most once every 10 s. A
                // different error is logged right away. The error is caught here so that the ticks
                // below still run every frame even if plan mode fails.
                if (UnityEngine.Time.unscaledTime - s_planTickErrorAt >= PlanTickErrorLogSeconds || signature != s_planTickError)
                {
                    s_planTickErrorAt = UnityEngine.Time.unscaledTime;
                    s_planTickError = signature;
                    Log.LogError("[RiversAndLakes] plan mode tick failed (the same one logged at most every " +
                        PlanTickErrorLogSeconds.ToString("0") + " s): " + e);
                }
            }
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
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try { PlanSurfaces.Instance.Rebuild(); }
            finally { ShoreTerrain.PublishCommitted((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency); }
            BodyFlows.Rebuild();
            PlanGrass.Refresh();
            PlanFish.Refresh();
            PlanVolumeManager.NotifyRegistryChanged();
        }

        void OnDestroy()
        {
            // Plan mode exits first, before the volumes and the carve worker are shut down.
            PlanMode.PlanModeController.Exit();
            PlanVolumeManager.Shutdown();
            ShoreTerrain.Shutdown();
            Networking.PlanNetwork.RegistryChanged -= OnRegistryChanged;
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
        /// Until BindConfig has run, each property falls back to the same default that BindConfig
        /// binds, so early callers see the stock behaviour.
        /// </summary>
        internal static bool AccessForEveryone => Access == null || Access.Value == AccessMode.Everyone;
        internal static bool LavaAllowed => AllowLava == null || AllowLava.Value;
        internal static bool GroundChangesAllowed => AllowGroundChanges == null || AllowGroundChanges.Value;
        internal static bool TerrainProtected => ProtectTerrain == null || ProtectTerrain.Value;
        internal static float TerrainProtectDistance => ProtectTerrainDistance == null ? 4f : ProtectTerrainDistance.Value;
        internal static bool FishOn => Fish == null || Fish.Value;
        internal static float LinkRadius => ConnectRadius == null ? 2f : ConnectRadius.Value;

        public static void BindConfig(ConfigFile config)
        {
            Access = config.Bind(Section, "Access", AccessMode.Everyone,
                new ConfigDescription("Who may open plan mode (the hoe's \"Rivers & Lakes\") and change rivers and lakes: Everyone, AdminsOnly (the server's adminlist.txt) or Whitelist (the admins and AllowedPlayers). An allowed player may change and delete any body. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 3 }));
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
            ProtectTerrainDistance = config.Bind(Section, "ProtectTerrainDistance", 4f,
                new ConfigDescription("ProtectTerrain: how far from the water (metres, measured to the edit's edge) the ground is protected. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0f, 32f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Fish = config.Bind(Section, "Fish", true,
                new ConfigDescription("Fish spawn in rivers and lakes whose \"Fish\" is on. Off: none spawn, and those spawned there vanish. Server-synced (admin only).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ConnectRadius = config.Bind(Section, "ConnectRadius", 2f,
                new ConfigDescription("Auto-link distance between rivers and lakes (metres): ends this close join when applied. Server-synced (admin only).",
                    new AcceptableValueRange<float>(0.5f, 8f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}

namespace RiversAndLakes.Terrain
{
    // The background worker that runs shoreline carve jobs off the main thread on a single thread.
    // Each key has at most one pending job. Jobs are taken by priority class first, then by the
    // smallest order within the class. A job whose deadline has passed, or that is no longer wanted,
    // is dropped without running. Failures are logged on the main thread.
    internal static class CarveWorker
    {
        /// <summary>
        /// Lower values run first, so Gate jobs always go before Distant ones. Take walks the
        /// classes in this numeric order, so reordering the members reorders the work.
        /// </summary>
        internal enum Priority { Gate = 0, Rewrite, Overlay, Prewarm, Nature, Scatter, Distant }
        /// <summary>
        /// This must equal the number of Priority members. Each member indexes s_queues, and a
        /// missing queue would throw when a job is queued.
        /// </summary>
        const int PriorityCount = 7;
        static readonly object s_gate = new object();
        static readonly System.Collections.Generic.List<Job>[] s_queues = NewQueues();
        /// <summary>
        /// The one record per key. The same Job object also sits in exactly one of s_queues, and
        /// both must be changed together under s_gate.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<object, Job> s_pending = new System.Collections.Generic.Dictionary<object, Job>();
        static System.Threading.Thread s_thread;
        static bool s_stop;
        static int s_ran, s_dropped;

        /// <summary>
        /// This counts only jobs not yet taken. A job that is running has already left s_pending,
        /// so it is not counted here and IsQueued returns false for its key.
        /// </summary>
        internal static int Pending { get { lock (s_gate) return s_pending.Count; } }
        /// <summary>
        /// The counters change on the worker thread through Interlocked. Volatile reads give other
        /// threads a current value without taking the lock.
        /// </summary>
        internal static int Ran => System.Threading.Volatile.Read(ref s_ran);
        internal static int Dropped => System.Threading.Volatile.Read(ref s_dropped);

        static System.Collections.Generic.List<Job>[] NewQueues()
        {
            var queues = new System.Collections.Generic.List<Job>[PriorityCount];
            for (int i = 0; i < PriorityCount; i++) queues[i] = new System.Collections.Generic.List<Job>();
            return queues;
        }

        // Queues a job under its key; a job already pending under the same key is updated instead.
        // ttlSeconds <= 0 = no deadline. The worker thread starts on the first job.
        internal static void Enqueue(object key, Priority priority, float order, double ttlSeconds, System.Func<bool> wanted, System.Action work)
        {
            if (key == null) throw new System.ArgumentNullException("key");
            if (work == null) throw new System.ArgumentNullException("work");
            // The deadline is in Stopwatch ticks. For example, with a Frequency of 10,000,000, a
            // ttlSeconds of 0.5 gives now + 5,000,000. long.MaxValue means the job never expires.
            long expires = ttlSeconds > 0.0 ? System.Diagnostics.Stopwatch.GetTimestamp() + (long)(ttlSeconds * System.Diagnostics.Stopwatch.Frequency) : long.MaxValue;
            lock (s_gate)
            {
                // After Stop, new jobs are ignored without any error, so callers cannot restart
                // the worker.
                if (s_stop) return;
                Job pending;
                if (s_pending.TryGetValue(key, out pending))
                {
                    // Priorities only move toward Gate. The job moves to the new class's list so
                    // that it is never listed in two queues.
                    if (priority < pending.Priority) { s_queues[(int)pending.Priority].Remove(pending); pending.Priority = priority; s_queues[(int)priority].Add(pending); }
                    // A refresh may promote a job but never delay one already queued.
                    pending.Order = System.Math.Min(pending.Order, order);
                    // The later deadline wins, so a refresh can only extend a pending job's life.
                    // The newest Wanted and Work replace the old ones, so the job runs the latest
                    // request.
                    pending.Expires = System.Math.Max(pending.Expires, expires);
                    pending.Wanted = wanted; pending.Work = work;
                    return;
                }
                var job = new Job { Key = key, Priority = priority, Order = order, Expires = expires, Wanted = wanted, Work = work };
                s_pending.Add(key, job); s_queues[(int)priority].Add(job);
                // The thread is created under the lock, so two callers cannot both start one. As a
                // background thread, it does not keep the process alive.
                if (s_thread == null)
                {
                    s_thread = new System.Threading.Thread(Run); s_thread.IsBackground = true; s_thread.Name = "RiversAndLakes carve";
                    s_thread.Start();
                }
                // This wakes the worker if it is waiting. A refreshed job returns early without
                // pulsing, because the worker already has a pending job to wake for.
                System.Threading.Monitor.Pulse(s_gate);
            }
        }

        internal static bool IsQueued(object key) { lock (s_gate) return s_pending.ContainsKey(key); }

        // Stops the worker for good and drops every pending job.
        internal static void Stop()
        {
            lock (s_gate)
            {
                // Clearing both collections drops every queued job. A job that is already running
                // is not interrupted and still finishes.
                s_stop = true; s_pending.Clear();
                foreach (var queue in s_queues) queue.Clear();
                // This wakes the worker so it sees s_stop and leaves its loop.
                System.Threading.Monitor.PulseAll(s_gate);
            }
        }

        static void Run()
        {
            while (true)
            {
                Job job;
                lock (s_gate)
                {
                    while (!s_stop && s_pending.Count == 0) System.Threading.Monitor.Wait(s_gate);
                    if (s_stop) break;
                    // Take runs under s_gate because it changes s_pending and the queues.
                    job = Take();
                }
                // Take returns null when every pending job had expired and was dropped. The loop
                // then goes back to waiting.
                if (job == null) continue;
                try
                {
                    // The deadline and Wanted are checked again just before the work runs, outside
                    // the lock. This means Wanted and Work never run while s_gate is held, so
                    // Enqueue is not blocked by a long carve.
                    if (System.Diagnostics.Stopwatch.GetTimestamp() > job.Expires || (job.Wanted != null && !job.Wanted()))
                    { System.Threading.Interlocked.Increment(ref s_dropped); continue; }
                    job.Work();
                    System.Threading.Interlocked.Increment(ref s_ran);
                }
                catch (System.Exception e)
                {
                    // The failure is handed to the main thread to be logged there. One failed job
                    // does not stop the worker, which keeps taking jobs.
                    Job failed = job;
                    ShoreTerrain.PostToMain(() => Plugin.Log.LogWarning("[RiversAndLakes] shoreline carve job failed (" + failed.Key + "): " + e));
                }
            }
        }

        // The highest priority class with any work goes first; inside it the smallest order.
        // Expired jobs of every class checked are dropped on the way to the one taken.
        static Job Take()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int c = 0; c < PriorityCount; c++)
            {
                var queue = s_queues[c];
                // The loop walks backwards so that RemoveAt does not skip the entry that slides
                // into the freed slot.
                for (int i = queue.Count - 1; i >= 0; i--)
                    if (now > queue[i].Expires) { s_pending.Remove(queue[i].Key); queue.RemoveAt(i); System.Threading.Interlocked.Increment(ref s_dropped); }
                if (queue.Count == 0) continue;
                int best = 0;
                // A strict less-than means that among equal orders the job added first wins,
                // because promoted jobs are appended to the end of the list.
                for (int i = 1; i < queue.Count; i++) if (queue[i].Order < queue[best].Order) best = i;
                Job job = queue[best]; queue.RemoveAt(best); s_pending.Remove(job.Key);
                return job;
            }
            return null;
        }

        sealed class Job
        {
            public object Key;
            public Priority Priority;
            public float Order;
            public long Expires;
            public System.Func<bool> Wanted;
            public System.Action Work;
        }
    }
}
