/*
 * Drives the mod's console commands end to end in a Host session, as a player would type them.
 * Each test starts a fresh world in its own temporary data folder and sometimes also places and
 * builds a 40 m square lake through the public API. It then types commands and checks the console
 * text, the plug-in's static state and the files the commands write. Console output lines are
 * joined with newlines, so exact and partial matches both work on one string. Settings and
 * switches a test changes are set back in its finally block before the session quits, because
 * these tests share the plug-in's statics and xUnit runs one collection's tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using Host;
using RiversAndLakes.Api;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using RiversAndLakes.Rendering;
using TMPro;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>The console commands, typed into the game's console of a Host session as a player types them.</summary>
    [Collection("plug-in statics")]
    public class CommandTests
    {
        /// <summary>A new world (its ground above the sea at the player) made with no generator, dev commands on.</summary>
        private static Session Start(string world)
        {
            // Each session gets a new GUID-named folder under the temp path, so dumps, logs and
            // generated files from different tests never collide. Every test uses the same seed.
            Session session = Session.Start(new SessionOptions
            {
                WorldName = world,
                Seed = "lakeside",
                DataDir = Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N")),
                PluginPath = typeof(Plugin).Assembly.Location,
                NewWorldDialog = startup =>
                {
                    // Single throws if the new-world panel holds no dropdown or more than one. The
                    // last option of that dropdown is chosen.
                    TMP_Dropdown generator = startup.m_newWorldPanel.GetComponentsInChildren<TMP_Dropdown>().Single();
                    generator.value = generator.options.Count - 1;
                },
            });
            session.Console("devcommands");
            return session;
        }

        /// <summary>As <see cref="Start"/>, with a lake around the player placed through the public API and built.</summary>
        private static Session StartWithLake(string world)
        {
            Session session = Start(world);
            // Four knots in a loop from (-20, -20) to (20, 20) make a 40 m by 40 m lake centred on
            // the origin.
            var lake = new LakeSpec { Name = "Command Lake" };
            foreach (Vector2 corner in new[] { new Vector2(-20f, -20f), new Vector2(20f, -20f), new Vector2(20f, 20f), new Vector2(-20f, 20f) })
                lake.Knots.Add(new LakeKnotSpec(corner));
            IReadOnlyList<PlaceResult> results = null;
            // The callback only stores the per-body results, so results stays null until placement
            // finishes, which the loop below polls for while it advances frames.
            RiversAndLakesApi.PlaceAllAsync(new BodySpec[] { lake }, done => results = done);
            // The backreference \1 makes the spawned, total and baked counts equal and non-zero.
            // "4 zone group(s) spawned of 4 with plan water (4 baked" ends the wait, while "3 ...
            // of 4" or "(2 baked" keeps it going. After 60 s the loop simply stops and the assert
            // decides.
            var clock = Stopwatch.StartNew();
            // Until every zone group of the lake is spawned and baked.
            while ((results == null || !PlanSurfaces.Instance.Current
                    || !Regex.IsMatch(Text(session, "riversandlakes_volumes"), @"([1-9]\d*) zone group\(s\) spawned of \1 with plan water \(\1 baked"))
                   && clock.Elapsed.TotalSeconds < 60)
            {
                session.Frames(1);
                Thread.Sleep(5);
            }
            // results?[0] keeps the failure message itself from throwing when the callback never
            // ran.
            Assert.True(results != null && results[0].Placed, "the lake was not placed: " + results?[0].Reason);
            session.Frames(10);
            return session;
        }

        /// <summary>
        /// Session.Console gives the reply as lines. Joining them lets Assert.Equal match a
        /// single-line reply exactly.
        /// </summary>
        private static string Text(Session session, string line) => string.Join("\n", session.Console(line));

        private static void Wait(Session session, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The time is checked before each frame, so a condition that never holds fails the
                // test after about 60 s instead of hanging it. done is evaluated again after every
                // frame plus a 10 ms pause.
                Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out");
                session.Frames(1);
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void PlanModeTogglesOnAndOffAndStopsAtUnappliedChanges()
        {
            Session session = Start("commandsc1");
            try
            {
                // The bare command toggles: the first call turns plan mode on, the second turns it
                // off.
                Assert.Equal("[riversandlakes] plan mode ON", Text(session, "riversandlakes"));
                Assert.Equal("[riversandlakes] plan mode OFF", Text(session, "riversandlakes"));

                // A lake shore drawn and not applied: leaving asks first.
                Assert.Equal("[riversandlakes] plan mode ON", Text(session, "riversandlakes"));
                session.Frames(2);
                // Key 3 is pressed, then four clicks at points forming a 500 by 200 rectangle in
                // mouse coordinates, then Enter, leaving a drawn but unapplied shore.
                session.Key("3");
                foreach ((float x, float y) in new[] { (700f, 250f), (1200f, 250f), (1200f, 450f), (700f, 450f) })
                {
                    session.Mouse(x, y);
                    // A frame between moving and clicking lets the game see the new mouse position
                    // before the click.
                    session.Frames(1);
                    session.Click("left");
                }
                session.Key("enter");
                // With an unapplied draft, the toggle reports the pending changes instead of
                // turning off. Plan mode ends only after Discard all is pressed and two frames
                // pass.
                Assert.Contains("unapplied changes", Text(session, "riversandlakes"));
                Assert.True(session.Button("Discard all"));
                session.Frames(2);
                Assert.False(PlanMode.PlanModeController.Active);
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void CarveReportsTheLakesCarveAndScatterAtAPoint()
        {
            Session session = StartWithLake("commandsc2");
            try
            {
                Assert.Contains("1 carving / painting bodies", Text(session, "riversandlakes_carve status"));
                // Point (5, 5) lies inside the lake's ±20 square, so exactly one body, the lake,
                // is reported. A non-numeric coordinate gives the usage text instead.
                string here = Text(session, "riversandlakes_carve here 5 5");
                Assert.Contains("carve at vertex (5, 5)", here);
                Assert.Contains("1 body: Command Lake", here);
                Assert.Contains("usage: riversandlakes_carve", Text(session, "riversandlakes_carve here 5 nowhere"));
                Assert.Contains("shoreline scatter: on", Text(session, "riversandlakes_carve scatter"));
                // Only the start of the reply is fixed: the scatter point's x, printed with two
                // decimals, must be 0.00.
                Assert.Contains("scatter at (0.00, ", Text(session, "riversandlakes_carve scatter here"));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void SoundPlaysTheLakeAndItsSwitchesAndVolumesAreSetInTheConfig()
        {
            Session session = StartWithLake("commandsc3");
            try
            {
                // The lake's shore laps around the player.
                Wait(session, () => Text(session, "riversandlakes_sound status").Contains("lapping_"));
                Assert.Contains("water sounds: on", Text(session, "riversandlakes_sound status"));
                Assert.Contains("water sounds off", Text(session, "riversandlakes_sound off"));
                // The off command writes the Sound.Enabled config entry itself. A frame later, the
                // status names that entry as the reason.
                Assert.False(Audio.WaterSounds.Enabled.Value);
                session.Frames(1);
                Assert.Contains("water sounds: off (config Sound.Enabled = false)", Text(session, "riversandlakes_sound status"));
                Assert.Contains("water sounds on", Text(session, "riversandlakes_sound on"));

                // Setting the master volume to 1.5 leaves LakeVolume at 1.00, so the layers are
                // separate settings.
                Assert.Contains("Volume=1.50 LakeVolume=1.00", Text(session, "riversandlakes_sound volume 1.5"));
                // A layer's volume is clamped to 0..2.
                Assert.Contains("LavaVolume=2.00", Text(session, "riversandlakes_sound volume lava 3"));
                // This reply is not checked. The volumes listing afterwards shows the value was
                // stored.
                Text(session, "riversandlakes_sound volume stream 0.25");
                Assert.Contains("StreamVolume=0.25", Text(session, "riversandlakes_sound volumes"));
                Assert.Contains("usage: riversandlakes_sound", Text(session, "riversandlakes_sound volume bogus 1"));
            }
            finally
            {
                // Sets master, lava and stream back to 1 for later tests in the collection. The
                // empty layer gives the master form "volume 1".
                foreach (string layer in new[] { "", "lava ", "stream " }) Text(session, "riversandlakes_sound volume " + layer + "1");
                session.Quit();
            }
        }

        [Fact]
        public void HitchMonitorRecordsFramesAndWritesItsLog()
        {
            Session session = Start("commandsc4");
            try
            {
                // The 0.001 threshold is the command's argument. The reply contains the log file's
                // path.
                string on = Text(session, "riversandlakes_hitch on 0.001");
                Assert.Contains("hitch monitor on", on);
                // Cuts the log path out of the reply: from where DataDir first appears up to the
                // next space, minus a trailing full stop. For example, "... <DataDir>/a.log."
                // gives "<DataDir>/a.log".
                string log = on.Substring(on.IndexOf(session.Options.DataDir, StringComparison.Ordinal)).Split(' ')[0].TrimEnd('.');
                session.Frames(10);
                // After ten frames, the regex demands a non-zero count of recorded gameplay
                // frames.
                Assert.Matches(@"[1-9]\d* gameplay frames", Text(session, "riversandlakes_hitch report"));
                Assert.Contains("hitch monitor off", Text(session, "riversandlakes_hitch off"));
                // The log is read only after the monitor is off, and it must contain the report.
                Assert.Contains("report", File.ReadAllText(log));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void VolumesReportThePlanWaterAtThePlayer()
        {
            Session session = StartWithLake("commandsc5");
            try
            {
                string report = Text(session, "riversandlakes_volumes");
                // Spawned zone groups and live plan-owned WaterVolumes must both be non-zero, the
                // lake must be the only flow body, and there must be no lava body.
                Assert.Matches(@"plan volumes: [1-9]\d* zone group\(s\) spawned", report);
                Assert.Contains("flow bodies: 1,", report);
                Assert.Contains("LocalLiquid at player: level y=", report);
                // Every spawned volume is counted as the plans' own.
                Assert.Matches(@"live WaterVolumes owned by plans: [1-9]", report);
                Assert.Contains("lava: 0 plan lava bodies", report);
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void DumpWritesEveryCommittedPlanToTheConsoleAndFiles()
        {
            Session session = StartWithLake("commandsc6");
            try
            {
                string all = Text(session, "riversandlakes_dump all");
                Assert.Contains("(Lake)", all);
                Assert.Contains("Derivation: boxes=", all);
                // dump_all is a second spelling of dump all and must list the lake too.
                Assert.Contains("(Lake)", Text(session, "riversandlakes_dump_all"));
                string folder = Path.Combine(session.Options.DataDir, "RiversAndLakesDumps");
                // The per-plan files are found by the lake's PlanId in the "N" format (32 hex
                // digits, no hyphens): one .obj and one .txt in the dumps folder under DataDir.
                Guid lake = PlanNetwork.Registry.Documents.Single(document => document.Name == "Command Lake").PlanId;
                Assert.Contains(Directory.GetFiles(folder), file => file.Contains(lake.ToString("N")) && file.EndsWith(".obj"));
                Assert.Contains(Directory.GetFiles(folder), file => file.Contains(lake.ToString("N")) && file.EndsWith(".txt"));
                // Plan mode was never entered in this test, so there is no draft to dump.
                Assert.Contains("no active draft", Text(session, "riversandlakes_dump draft"));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void DebugSurfacesRestyleThePlanWaterAndBack()
        {
            Session session = StartWithLake("commandsc7");
            try
            {
                // on puts a flat blue debug material on the plan water renderers and sets the
                // static flag. The bare command toggles back and restores the materials.
                Assert.Matches(@"FLAT BLUE debug material \([1-9]\d* renderer", Text(session, "riversandlakes_debugsurfaces on"));
                Assert.True(PlanVolumeManager.DebugPlainSurfacesEnabled);
                Assert.Matches(@"restored .* \([1-9]\d* renderer", Text(session, "riversandlakes_debugsurfaces"));
                Assert.False(PlanVolumeManager.DebugPlainSurfacesEnabled);
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void ClearWipesTheRegistryOnlyWhenConfirmed()
        {
            Session session = StartWithLake("commandsc8");
            try
            {
                // The first, unconfirmed call only announces how many plans would go, and the
                // count is checked again to show nothing was wiped. With confirm the registry
                // empties, and a second confirm reports it already empty.
                int count = PlanNetwork.Registry.Count;
                Assert.Contains($"will wipe {count} plan(s)", Text(session, "riversandlakes_clear"));
                Assert.Equal(count, PlanNetwork.Registry.Count);
                Assert.Contains($"wiped {count} plan(s)", Text(session, "riversandlakes_clear confirm"));
                Assert.Equal(0, PlanNetwork.Registry.Count);
                Assert.Contains("registry already empty", Text(session, "riversandlakes_clear confirm"));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void WorldGenListsDumpsStartsCancelsAndResets()
        {
            Session session = Start("commandsc10");
            try
            {
                Assert.Contains("default: Default Generator, v1", Text(session, "riversandlakes_worldgen generators"));
                Assert.Contains("usage: riversandlakes_worldgen", Text(session, "riversandlakes_worldgen bogus"));

                // With the arguments 32 300 100 100, the reply must report 21 x 21 samples at 32 m
                // spacing. Exactly one .rlwg file with _32m_ in its name must then appear under
                // BepInEx/RiversAndLakes/worldgen in DataDir.
                Assert.Contains("worldgen dump started: 21 x 21 samples at 32 m", Text(session, "riversandlakes_worldgen dump 32 300 100 100"));
                string folder = Path.Combine(session.Options.DataDir, "BepInEx", "RiversAndLakes", "worldgen");
                Wait(session, () => Directory.Exists(folder) && Directory.GetFiles(folder, "*_32m_*.rlwg").Length == 1);
                Wait(session, () => Text(session, "riversandlakes_worldgen status").Contains("last dump:"));

                // A generator id that is not installed is refused. Without an id, the run starts
                // with generator default and is cancelled straight away, before anything is
                // stored.
                Assert.Contains("is not installed", Text(session, "riversandlakes_worldgen generate newland nosuch"));
                Assert.Contains("run starting (NewLand)", Text(session, "riversandlakes_worldgen generate newland"));
                Assert.Contains("running: generator default", Text(session, "riversandlakes_worldgen status"));
                Assert.Contains("nothing was stored", Text(session, "riversandlakes_worldgen cancel"));
                Assert.Contains("no generated water to remove", Text(session, "riversandlakes_worldgen remove"));
                // reset without confirm only asks for 'reset confirm'.
                Assert.Contains("'reset confirm'", Text(session, "riversandlakes_worldgen reset"));
                Assert.Contains("generation state is reset", Text(session, "riversandlakes_worldgen reset confirm"));
                // The cancelled run's sampling stops within a few frames.
                Wait(session, () => !Text(session, "riversandlakes_worldgen status").Contains("dumping ("));
                // After the reset, the world's generation mode reads Off (reset).
                Assert.Contains("this world: Off (reset)", Text(session, "riversandlakes_worldgen status"));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void WaterShaderSettingsReachTheConfigAndTheShader()
        {
            Session session = StartWithLake("commandsc11");
            try
            {
                Assert.Contains("water shader: custom shader 'RiversAndLakes/Water'", Text(session, "riversandlakes_watershader"));
                // visibility takes two numbers, 12 and 1.5, which land in the Visibility and
                // DepthTint config entries.
                Assert.Contains("visibility 12 m", Text(session, "riversandlakes_watershader visibility 12 1.5"));
                Assert.Equal(12f, WaterOptics.Visibility.Value);
                Assert.Equal(1.5f, WaterOptics.DepthTint.Value);
                Assert.Contains("strength 2", Text(session, "riversandlakes_watershader caustics 2"));
                Assert.Contains("shore debug view on", Text(session, "riversandlakes_watershader shore debug"));
                Assert.Contains("shore debug view off", Text(session, "riversandlakes_watershader shore debug 0"));
                Text(session, "riversandlakes_watershader mirror 0");
                // The mirror change shows as off only after a frame has run.
                session.Frames(1);
                Assert.Contains("lake mirror: off", Text(session, "riversandlakes_watershader mirror"));
                // set writes a named shader property on the plan water surfaces, and the reply's
                // surface count must be non-zero.
                Assert.Matches(@"_FlowChop = 0\.7 on [1-9]\d* surface", Text(session, "riversandlakes_watershader set _FlowChop 0.7"));
            }
            finally
            {
                // Sets back each value this test changed, so later tests in the collection do not
                // inherit them.
                foreach (string line in new[] { "visibility 5 1", "caustics 1", "mirror 150", "set _FlowChop 1" }) Text(session, "riversandlakes_watershader " + line);
                session.Quit();
            }
        }

        [Fact]
        public void WaveParametersAndSwitchesAreSetLive()
        {
            Session session = StartWithLake("commandsc12");
            try
            {
                Assert.Contains("waves: enabled", Text(session, "riversandlakes_waves"));
                Assert.Contains("ChopMax=", Text(session, "riversandlakes_waves list"));
                // The reply to set is not checked. get must then print exactly the new value.
                Text(session, "riversandlakes_waves set ChopMax 0.2");
                Assert.Equal("[riversandlakes] ChopMax = 0.2", Text(session, "riversandlakes_waves get ChopMax"));
                Assert.Contains("unknown wave parameter", Text(session, "riversandlakes_waves get Nonsense"));
                Assert.Contains("waves disabled", Text(session, "riversandlakes_waves off"));
                Assert.False(Plugin.WavesEnabled.Value);
                // Waves are turned back on so that the local sim waited for below can run.
                Text(session, "riversandlakes_waves on");
                Assert.Contains("usage", Text(session, "riversandlakes_waves gameplay maybe"));
                Assert.Contains("wave debug view 2", Text(session, "riversandlakes_waves debug 2"));
                // The sim runs once its env, built on a worker, is taken.
                Wait(session, () => Text(session, "riversandlakes_waves local").Contains("local waves: running"));
                // probe must name the lake's plan by its 32-hex-digit id and report a static
                // level.
                Assert.Matches(@"plan [0-9a-f]{32}: static level", Text(session, "riversandlakes_waves probe"));
            }
            finally
            {
                // reset, debug 0 and on undo this test's parameter, debug view and switch changes.
                foreach (string line in new[] { "reset", "debug 0", "on" }) Text(session, "riversandlakes_waves " + line);
                session.Quit();
            }
        }

        [Fact]
        public void WaveDumpWritesTheNearestZoneGroupAsJson()
        {
            Session session = StartWithLake("commandsc13");
            try
            {
                string path = Path.Combine(session.Options.DataDir, "dump", "lake.json");
                // The command writes the JSON at the given path, inside a dump folder the test
                // never creates, with lake_*.png images beside it.
                Assert.Contains("-> " + path, Text(session, "riversandlakes_wavedump " + path));
                string json = File.ReadAllText(path);
                Assert.Contains("\"flow_texture\"", json);
                Assert.Contains("\"plans\"", json);
                Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(path), "lake_*.png"));
            }
            finally
            {
                session.Quit();
            }
        }

        /// <summary>Sets a bound entry of the plug-in's settings, as a settings manager does; returns the undo.</summary>
        private static Action Change<T>(string section, string key, T value)
        {
            // Reads the running plug-in's ConfigFile through the BepInEx chainloader by its GUID.
            // First throws if no entry has that section and key, and the cast throws if the
            // entry's type is not T.
            var entry = (ConfigEntry<T>)BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config
                .First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;
            T before = entry.Value;
            // Setting Value on a bound ConfigEntry raises its SettingChanged event, so the plug-in
            // reacts as it does when a user edits the setting.
            entry.Value = value;
            // The undo writes back the value read before the change.
            return () => entry.Value = before;
        }

        [Fact]
        public void ChangedSettingsChangeWhatTheGameDoes()
        {
            Session session = Start("commandsk1");
            var undo = new List<Action>();
            try
            {
                undo.Add(Change("Sound", "Enabled", false));
                undo.Add(Change("Water", "LakeMirrorRange", 0f));
                undo.Add(Change("Water", "Underwater", false));
                undo.Add(Change("Lava", "Lights", false));
                undo.Add(Change("Waves", "Enabled", false));
                // Two frames pass so the new settings take effect before the reports are read.
                session.Frames(2);
                // Each report must name the config entry that turned its feature off.
                Assert.Contains("off (config Sound.Enabled = false)", Text(session, "riversandlakes_sound status"));
                string shader = Text(session, "riversandlakes_watershader");
                Assert.Contains("lake mirror: off (config Water.LakeMirrorRange = 0)", shader);
                Assert.Contains("underwater: off (config Water.Underwater = false)", shader);
                Assert.Contains("lava lights: off", Text(session, "riversandlakes_volumes"));
                Assert.Contains("local waves: off (config Waves.Enabled)", Text(session, "riversandlakes_waves local"));
            }
            finally
            {
                // Each undo restores only its own entry, so they can run in the order they were
                // added.
                undo.ForEach(action => action());
                session.Quit();
            }
        }
    }
}
