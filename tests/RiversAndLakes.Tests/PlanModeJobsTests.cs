/*
 * Drives the Rivers and Lakes plug-in end to end inside a Host session, the way a player would.
 * Each test starts a world, sends console lines, key presses, mouse moves and clicks, and frame
 * steps through Run, then checks the Host's screen dump and the plug-in's statics such as
 * PlanNetwork.Registry, Workspace and PlanModeController. Applying a plan and deriving a body's
 * data finish over later frames, so Until and Settle keep stepping frames against a real-time
 * limit. Plug-in statics and config entries outlive a session, so the class sits in an xUnit
 * collection, which keeps its tests from running in parallel. Each test puts back the settings it
 * changed and quits its session in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using Host;
using RiversAndLakes.Networking;
using RiversAndLakes.PlanMode;
using TMPro;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The plan-mode and menu jobs as a player runs them: the plug-in loaded by the Host, driven by
    /// the Host's keyboard, mouse, button and console lines.
    /// </summary>
    [Collection("plug-in statics")]
    public class PlanModeJobsTests
    {
        /// <summary>
        /// Returns a unique path under the temp folder and does not create it. The Guid's "N"
        /// format is 32 hex digits with no hyphens, so separate calls never share a data folder.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>A new world, made through the new-world dialog with no generator picked.</summary>
        private static Session Start(string world, string data = null)
        {
            // Tests that fill the registry without a world leave it filled; a world starts from its own plans.
            if (PlanNetwork.Registry.Count > 0)
                PlanNetwork.ApplyFullRegistry(new List<RiversAndLakes.Core.PlanDocument>(), "tests", PlanNetwork.RegistryChange.Load);
            // The seed is fixed, so every world starts from the same terrain. Screen points and
            // stone positions in the tests below depend on this.
            var options = new SessionOptions
            {
                WorldName = world,
                Seed = "planmode",
                DataDir = data ?? NewFolder(),
                PluginPath = typeof(Plugin).Assembly.Location,
                NewWorldDialog = startup =>
                {
                    // Single() fails the start unless the new-world panel holds exactly one
                    // dropdown. The generator dropdown must therefore be the only one there.
                    TMP_Dropdown generator = startup.m_newWorldPanel.GetComponentsInChildren<TMP_Dropdown>().Single();
                    // Picks the dropdown's last entry. For example, with three options the value
                    // becomes index 2.
                    generator.value = generator.options.Count - 1;
                },
            };
            return Session.Start(options);
        }

        /// <summary>Types the lines into the Host; each must be understood (no "Host:" complaint).</summary>
        private static List<string> Run(Session session, params string[] lines)
        {
            // Collects output from every line, in order, so callers can search everything a batch
            // printed.
            var printed = new List<string>();
            foreach (string line in lines)
            {
                List<string> output = session.Execute(line);
                // Any output line starting "Host:" means the Host did not understand the line, and
                // the test fails at the line that caused it. "Host: saved" is the one allowed
                // exception, because the !save command prints it.
                Assert.DoesNotContain(output, text => text.StartsWith("Host:") && text != "Host: saved");
                printed.AddRange(output);
            }
            return printed;
        }

        /// <summary>Clicks the left mouse button at a screen point.</summary>
        private static string[] ClickAt(float x, float y) => new[] { $"!mouse {x} {y}", "!frames 1", "!click left" };

        /// <summary>Runs frames, in real time, until the condition holds (at most 20 s).</summary>
        private static bool Until(Session session, Func<bool> condition)
        {
            // Measures wall-clock time rather than frames. Background work such as applying plans
            // runs on its own schedule, apart from frame count.
            var clock = Stopwatch.StartNew();
            // The condition is checked before any frame runs, so a condition that already holds
            // returns true at once.
            while (!condition())
            {
                // Gives up after 20 seconds and returns false instead of throwing. Every caller
                // wraps the call in Assert.True to turn a timeout into a failure.
                if (clock.Elapsed.TotalSeconds > 20) return false;
                // Two frames and then a short sleep per round. The frames advance the game, and
                // the sleep gives background threads time to finish.
                session.Frames(2);
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Runs frames until the open bodies' background derivations have landed and the panels show them.</summary>
        private static void Settle(Session session)
        {
            // Waits until the fold matches the open bodies and no derivation is still running. The
            // three extra frames let the panels redraw with the new results before the test reads
            // or clicks them.
            Assert.True(Until(session, () => WorkspaceFold.IsCurrent && !WorkspaceFold.Deriving));
            session.Frames(3);
        }

        /// <summary>Draws a lake shore of four points in front of the camera and finishes it with Enter.</summary>
        private static void DrawLake(Session session)
        {
            // Key 3 picks the lake tool. The four clicks below mark a 500 by 200 pixel rectangle
            // whose centre is at 950,350, which is why later tests select the lake by clicking
            // there.
            Run(session, "!key 3");
            Run(session, ClickAt(700, 250));
            Run(session, ClickAt(1200, 250));
            Run(session, ClickAt(1200, 450));
            Run(session, ClickAt(700, 450));
            // Enter finishes the shore. It does not apply the lake; ApplyLake sends a second Enter
            // to do that.
            Run(session, "!key enter");
        }

        [Fact]
        public void PlanModeOpensFromTheHoeTheKeyAndTheConsoleAndLeavingAsksAboutUnappliedWater()
        {
            Session session = Start("leaving");
            try
            {
                // Kept so the test can show the player's visual is hidden while plan mode is on
                // and shown again after leaving.
                GameObject avatar = Player.m_localPlayer.m_visual;
                // The hoe's build menu lists the tool; picking it opens plan mode with the free-fly camera.
                Run(session, "!click right", "!button Rivers & Lakes", "!frames 2");
                Assert.True(PlanModeController.Active);
                Assert.True(GameCamera.InFreeFly());
                Assert.False(avatar.activeSelf);
                Assert.Contains("button: River", session.Screen());
                // A single Esc with no tool active and nothing changed leaves plan mode at once,
                // with no prompt.
                Run(session, "!key esc", "!frames 1");
                Assert.False(PlanModeController.Active);
                Assert.False(GameCamera.InFreeFly());
                Assert.True(avatar.activeSelf);

                // The plan-mode key is unbound by default, so the test binds F8 to check the
                // toggle. The finally block sets it back to Empty so later tests in the collection
                // don't pick it up.
                Plugin.PlanModeKey.Value = new KeyboardShortcut(KeyCode.F8);
                Run(session, "!key F8", "!frames 1");
                Assert.True(PlanModeController.Active);
                Run(session, "!key F8", "!frames 1");
                Assert.False(PlanModeController.Active);

                // The console command enters plan mode and reports it in the console output that
                // Run returns.
                Assert.Contains("[riversandlakes] plan mode ON", Run(session, "riversandlakes"));
                Run(session, "!frames 2");
                DrawLake(session);
                // Esc backs out of the drawing tool first, then asks before the drawn lake is lost.
                Run(session, "!key esc", "!key esc", "!frames 1");
                // The prompt names the body with unapplied changes, here the lake that was just
                // drawn.
                Assert.True(LeavePrompt.Visible);
                Assert.Contains("Lake has changes that aren't applied", session.Screen());
                // Keep editing stays in plan mode and keeps the drawn lake as the single changed
                // body.
                Run(session, "!button Keep editing", "!frames 1");
                Assert.True(PlanModeController.Active);
                Assert.Equal(1, Workspace.ChangedCount);
                // Esc brings the prompt back, and Discard all leaves plan mode. The lake was never
                // applied, so the registry stays empty.
                Run(session, "!key esc", "!button Discard all", "!frames 1");
                Assert.False(PlanModeController.Active);
                Assert.Equal(0, PlanNetwork.Registry.Count);
            }
            finally
            {
                // Runs even if an assertion failed, so the binding is always restored before the
                // session quits.
                Plugin.PlanModeKey.Value = KeyboardShortcut.Empty;
                session.Quit();
            }
        }
        [Fact]
        public void AClientTheServerDoesNotAllowGetsNeitherTheToolNorPlanMode()
        {
            // The server, a Host of its own, lets only admins shape water.
            string serverData = NewFolder();
            // The server's config must exist before its process starts, so the AdminsOnly access
            // rule is read when the plug-in loads.
            Directory.CreateDirectory(Path.Combine(serverData, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(serverData, "BepInEx", "config", Plugin.PluginGuid + ".cfg"), "[Server]\nAccess = AdminsOnly\n");
            // Binding port 0 lets the OS choose a free port. The listener is stopped right away so
            // the server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);
            // Runs the Host as a separate dotnet process with stdin and stdout redirected. The
            // test reads the server's output and feeds it commands.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // ArgumentList quotes each argument on its own, so paths with spaces reach the Host
            // intact.
            foreach (string arg in new[] { Path.Combine(folder, "Host.dll"), "gated", "--data", serverData, "--server", port.ToString(),
                "--plugin", typeof(Plugin).Assembly.Location })
                start.ArgumentList.Add(arg);
            using Process server = Process.Start(start);
            using var ready = new ManualResetEventSlim();
            // The handler runs on a reader thread. It only sets the event when the exact ready
            // line arrives.
            server.OutputDataReceived += (_, line) => { if (line.Data == "Host: ready") ready.Set(); };
            server.BeginOutputReadLine();
            // Allows the server up to 60 seconds to start. If it isn't ready in that time the test
            // fails before a client connects.
            Assert.True(ready.Wait(60000));
            // Shared with the feeder thread, so it is read and written through Volatile.
            bool running = true;
            // The server runs frames while it is fed them.
            var clock = new Thread(() =>
            {
                // The server steps its game only when it receives "!frames" lines. This thread
                // sends two frames every 10 ms until the flag is cleared or the server exits.
                while (Volatile.Read(ref running) && !server.HasExited)
                {
                    server.StandardInput.WriteLine("!frames 2");
                    Thread.Sleep(10);
                }
            });
            clock.Start();
            Session session = null;
            try
            {
                var options = new SessionOptions
                {
                    DataDir = NewFolder(),
                    Connect = "127.0.0.1:" + port,
                    PluginPath = typeof(Plugin).Assembly.Location,
                };
                // The client connects to the local server on the chosen port. It starts with no
                // world of its own.
                session = Session.Start(options);
                // Access is decided by the server and arrives after connecting. The test therefore
                // waits for the denial, with its message, before trying the tool.
                Assert.True(Until(session, () => !PlanAccess.Granted && PlanAccess.DeniedMessage.Contains("not allowed")));
                // The console command prints the denial instead of turning plan mode on.
                Assert.Contains("[riversandlakes] You are not allowed to shape rivers and lakes on this server.", Run(session, "riversandlakes"));
                Run(session, "!frames 2");
                Assert.False(PlanModeController.Active);
                // Right-click opens the hoe's build menu. "Level ground" is still listed, which
                // shows the menu did open with only the Rivers and Lakes entry missing.
                Run(session, "!click right");
                Assert.DoesNotContain("button: Rivers & Lakes", session.Screen());
                Assert.Contains("button: Level ground", session.Screen());
            }
            finally
            {
                // The order matters: the client quits first, then the feeder stops and is joined.
                // After that no more "!frames" lines race the "!quit" written below.
                session?.Quit();
                Volatile.Write(ref running, false);
                clock.Join();
                if (!server.HasExited)
                {
                    server.StandardInput.WriteLine("!quit");
                    // The server gets 20 seconds to exit on its own and is killed after that.
                    if (!server.WaitForExit(20000)) server.Kill();
                }
            }
        }
        /// <summary>A lake drawn and applied; returns its saved plan once its water stands.</summary>
        private static RiversAndLakes.Core.PlanDocument ApplyLake(Session session)
        {
            // The count from before the lake is drawn lets this helper work when the registry
            // already holds plans.
            int before = PlanNetwork.Registry.Count;
            DrawLake(session);
            // DrawLake's Enter finished the shore, and this second Enter applies it.
            Run(session, "!key enter");
            // Waits for both signs: the registry gained one plan, and the screen shows a
            // plan-water surface.
            Assert.True(Until(session, () => PlanNetwork.Registry.Count == before + 1 && session.Screen().Contains("surface [plan water]")));
            // Takes the registry's last document to be the lake just applied.
            return PlanNetwork.Registry.Documents.Last();
        }

        [Fact]
        public void ADrawnRiverIsAppliedAndBecomesWaterAndALakeTheHostRefusesStaysDrawnWithTheReason()
        {
            Session session = Start("drawing");
            try
            {
                // Key 2 picks the river tool.
                Run(session, "riversandlakes", "!frames 2", "!key 2");
                Run(session, ClickAt(960, 250));
                Run(session, ClickAt(960, 450));
                // A double-click finishes the river, Enter applies it.
                Run(session, "!click left", "!frames 1");
                Assert.Equal(1, Workspace.ChangedCount);
                Assert.Contains("New · not applied", session.Screen());
                Run(session, "!key enter");
                // Start cleared the registry, so exactly one plan means this river. The screen
                // check waits until its water is drawn.
                Assert.True(Until(session, () => PlanNetwork.Registry.Count == 1 && session.Screen().Contains("surface [plan water]")));
                Assert.Equal(RiversAndLakes.Core.PlanKind.River, PlanNetwork.Registry.Documents.Single().Kind);
                Assert.Contains("River applied", session.Screen());
                // After a successful apply the body no longer counts as changed.
                Assert.Equal(0, Workspace.ChangedCount);

                // The server stops ground changes while a lake that carves its shore is drawn: the host refuses it.
                DrawLake(session);
                // The setting changes after the lake is drawn and before Enter, so it is the apply
                // that gets refused.
                ServerSettings.AllowGroundChanges.Value = false;
                Run(session, "!key enter", "!frames 2");
                string shown = session.Screen();
                Assert.True(shown.Contains("Lake refused: shoreline carve and ground paint are turned off on this server"), shown);
                // The refused lake adds no plan, and it stays as the one changed body, keeping the
                // reason on its Refusal.
                Assert.Equal(1, PlanNetwork.Registry.Count);
                Assert.Equal(1, Workspace.ChangedCount);
                Assert.StartsWith("shoreline carve and ground paint are turned off", Workspace.Selected.Refusal);
            }
            finally
            {
                // Restored in finally so later tests can carve shores again.
                ServerSettings.AllowGroundChanges.Value = true;
                session.Quit();
            }
        }

        [Fact]
        public void ALakesShorePointIsDraggedAndItsLevelRaisedAndTheEditIsApplied()
        {
            Session session = Start("knots");
            try
            {
                Run(session, "riversandlakes", "!frames 2");
                RiversAndLakes.Core.PlanDocument lake = ApplyLake(session);
                // The level is read before the drag so the drag's effect can be compared with it.
                float level = lake.PrimaryLevel;
                // Select picks the lake, then its first shore point; its upright arrow drags the lake down.
                Run(session, "!key 1");
                // Key 1 picks the Select tool. 950,350 is the middle of the rectangle DrawLake
                // drew, so this click picks the lake. The next click at 700,250 is the first shore
                // point drawn.
                Run(session, ClickAt(950, 350));
                Run(session, ClickAt(700, 250));
                Assert.Contains("Shore point 1 of 4", session.Screen());
                // Holds the button, moves the mouse 10 pixels from y 250 to y 240, and releases.
                // The frames in between let the gizmo see each step.
                Run(session, "!frames 2", "!hold Mouse0", "!frames 1", "!mouse 700 240", "!frames 2", "!release Mouse0", "!frames 1");
                float dragged = Workspace.Selected.Draft.Knots[0].y;
                // The message prints the dragged knot, the original knot and level, and the gizmo
                // mode, so a failed drag can be diagnosed.
                Assert.True(dragged < level - 0.1f, "dragged to " + Workspace.Selected.Draft.Knots[0] + " from " + lake.Knots[0].Pos.X + "," + lake.Knots[0].Pos.Y + "," + lake.Knots[0].Pos.Z + " level " + level + " mode " + TranslateGizmo.Mode);
                // PageUp raises the lake level. The test expects one press to add 0.25 to the
                // dragged height.
                Run(session, "!key PageUp", "!frames 1");
                Assert.Contains("Not applied", session.Screen());
                Run(session, "!key enter");
                // Waits for the registry to hold the plan's second revision, which the edit's
                // apply produces.
                Assert.True(Until(session, () => PlanNetwork.Registry.Find(lake.PlanId).Revision == 2));
                RiversAndLakes.Core.PlanDocument edited = PlanNetwork.Registry.Find(lake.PlanId);
                // A worked example: a knot dragged to 30.00 gives a level of 30.25 after the
                // PageUp, checked to 2 decimal places.
                Assert.Equal(dragged + 0.25f, edited.PrimaryLevel, 2);
                // After the apply every shore knot sits at the lake's level.
                Assert.All(edited.Knots, knot => Assert.Equal(edited.PrimaryLevel, knot.Pos.Y, 2));
            }
            finally
            {
                session.Quit();
            }
        }
        /// <summary>A river drawn down the screen's middle and applied.</summary>
        private static RiversAndLakes.Core.PlanDocument ApplyRiver(Session session)
        {
            // Uses the same river steps as the drawing test: two clicks straight down the middle
            // of the screen, a double-click to finish, and Enter to apply.
            int before = PlanNetwork.Registry.Count;
            Run(session, "!key 2");
            Run(session, ClickAt(960, 250));
            Run(session, ClickAt(960, 450));
            Run(session, "!click left", "!frames 1", "!key enter");
            Assert.True(Until(session, () => PlanNetwork.Registry.Count == before + 1 && session.Screen().Contains("surface [plan water]")));
            return PlanNetwork.Registry.Documents.Last();
        }

        [Fact]
        public void AnInspectorSettingIsUndoneAndRedoneWithTheKeysAndThenApplied()
        {
            Session session = Start("settings");
            try
            {
                Run(session, "riversandlakes", "!frames 2");
                RiversAndLakes.Core.PlanDocument river = ApplyRiver(session);
                Run(session, "!key 1");
                // 960,350 lies halfway between the river's two knots at y 250 and y 450, so Select
                // picks the river.
                Run(session, ClickAt(960, 350));
                Assert.Equal(river.PlanId, Workspace.Selected.PlanId);
                // Waits for the derivations so the inspector shows its full controls before its
                // buttons are pressed.
                Settle(session);
                Run(session, "!button End → start", "!frames 1");
                Assert.Equal(RiversAndLakes.Core.FlowDirection.EndToStart, Workspace.Selected.Draft.FlowDirection);
                Assert.Contains("Not applied", session.Screen());

                // Ctrl+Z puts the flow back to Auto. The draft then matches the applied plan, so
                // it is no longer changed.
                Run(session, "!hold ctrl", "!key z", "!release ctrl", "!frames 1");
                Assert.Equal(RiversAndLakes.Core.FlowDirection.Auto, Workspace.Selected.Draft.FlowDirection);
                Assert.False(Workspace.Selected.Changed);
                Assert.Contains("Undone", session.Screen());
                Run(session, "!hold ctrl", "!key y", "!release ctrl", "!frames 1");
                Assert.Equal(RiversAndLakes.Core.FlowDirection.EndToStart, Workspace.Selected.Draft.FlowDirection);
                // Ctrl+Z undoes and Ctrl+Shift+Z redoes, so the flow ends at End to start again
                // and the screen reports Redone.
                Run(session, "!hold ctrl", "!key z", "!hold shift", "!key z", "!release shift", "!release ctrl", "!frames 1");
                Assert.Equal(RiversAndLakes.Core.FlowDirection.EndToStart, Workspace.Selected.Draft.FlowDirection);
                Assert.Contains("Redone", session.Screen());
                // The name, fish, width, look and deep colour, worked as a player does.
                Run(session, "!type River = Mill race", "!toggle Fish", "!slider Width = 6", "!pick Appearance = Custom", "!button Deep", "!colour 200 10 30", "!button OK");

                Run(session, "!button Apply  (Enter)");
                Assert.True(Until(session, () => PlanNetwork.Registry.Find(river.PlanId).Revision == 2));
                RiversAndLakes.Core.PlanDocument applied = PlanNetwork.Registry.Find(river.PlanId);
                Assert.Equal(RiversAndLakes.Core.FlowDirection.EndToStart, applied.FlowDirection);
                // The width slider sets the full width, so 6 is stored as a HalfWidth of 3.
                // Toggling Fish flips the river's first value, and the Deep colour's red of 200 is
                // stored as DeepR.
                Assert.Equal(("Mill race", !river.Fish, 3f, RiversAndLakes.Core.WaterLookPreset.Custom, (byte)200),
                    (applied.Name, applied.Fish, applied.HalfWidth, applied.Look.Preset, applied.Look.DeepR));
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void AnEditIsRevertedANewRiverDiscardedAndALakeDeletedWithTwoClicks()
        {
            Session session = Start("removing");
            try
            {
                Run(session, "riversandlakes", "!frames 2");
                RiversAndLakes.Core.PlanDocument lake = ApplyLake(session);
                Run(session, "!key 1");
                Run(session, ClickAt(950, 350));
                Settle(session);
                // PageUp raises the level, which marks the lake as changed.
                Run(session, "!key PageUp", "!frames 1");
                Assert.True(Workspace.Selected.Changed);
                Run(session, "!button Revert", "!frames 1");
                Assert.Equal(0, Workspace.ChangedCount);
                // Revert brings the draft's level back to the applied plan's level, checked to 3
                // decimal places.
                Assert.Equal(lake.PrimaryLevel, Workspace.Selected.Draft.LakeLevel, 3);

                // The first click only arms the delete and the plan remains. The button then reads
                // "Click again to delete Lake", and the second click removes it.
                Run(session, "!button Delete lake", "!frames 1");
                Assert.Equal(1, PlanNetwork.Registry.Count);
                Run(session, "!button Click again to delete Lake");
                Assert.True(Until(session, () => PlanNetwork.Registry.Count == 0));
                Assert.Contains("Lake removed", session.Screen());

                Run(session, "!key 2");
                Run(session, ClickAt(960, 250));
                Run(session, ClickAt(960, 450));
                // Discard drops the new river, which was never applied, so neither the workspace
                // nor the registry holds it.
                Run(session, "!key enter", "!button Discard", "!frames 1");
                Assert.Equal(0, Workspace.ChangedCount);
                Assert.Equal(0, PlanNetwork.Registry.Count);
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void TabCyclesTheOverlayAndADrawnLakePreviewsItsCarvedGround()
        {
            Session session = Start("overlay");
            try
            {
                Run(session, "riversandlakes", "!frames 2");
                DrawLake(session);
                // The terrain preview is worked out while the lake is only drawn. The test waits
                // for its status to report digging and then finds that text on screen.
                Assert.True(Until(session, () => TerrainPreview.Status.StartsWith("Terrain preview: digs")));
                Assert.Contains("text: " + TerrainPreview.Status, session.Screen());
                Run(session, "!key enter");
                Assert.True(Until(session, () => PlanNetwork.Registry.Count == 1 && session.Screen().Contains("surface [plan water]")));
                // The applied lake's overlay lines show in Both and Schematic, not in Final.
                Assert.Contains("renderer: MeshRenderer Lines", session.Screen());
                // Each Tab moves the overlay one step: Both, then Schematic, then Final, then Both
                // again. The static mode therefore ends where it started for later tests.
                Run(session, "!key Tab", "!frames 1");
                Assert.Equal(PlanOverlay.OverlayMode.Schematic, PlanOverlay.Mode);
                Assert.Contains("renderer: MeshRenderer Lines", session.Screen());
                Run(session, "!key Tab", "!frames 1");
                Assert.Equal(PlanOverlay.OverlayMode.Final, PlanOverlay.Mode);
                Assert.DoesNotContain("renderer: MeshRenderer Lines", session.Screen());
                Run(session, "!key Tab", "!frames 1");
                Assert.Equal(PlanOverlay.OverlayMode.Both, PlanOverlay.Mode);
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void TheBarsShowTheToolsTheStateAndTheKeysAsConfigured()
        {
            Session session = Start("captions");
            // The key bindings are the plug-in's own config entries, reached through the loaded
            // plug-in instance.
            ConfigFile config = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            // Finds an entry in the Keys section by its name. First() throws if no entry has that
            // name.
            Func<string, ConfigEntry<KeyboardShortcut>> keys = name => (ConfigEntry<KeyboardShortcut>)config.First(pair => pair.Key.Section == "Keys" && pair.Key.Key == name).Value;
            ConfigEntry<KeyboardShortcut> riverTool = keys("RiverTool"), undo = keys("Undo");
            try
            {
                // Rebinding happens before plan mode opens, so the bars are built with the new
                // captions.
                riverTool.Value = new KeyboardShortcut(KeyCode.F2);
                undo.Value = new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt);
                Run(session, "riversandlakes", "!frames 2");
                string screen = session.Screen();
                foreach (string tool in new[] { "button: Select", "button: River", "button: Lake", "text: F2", "text: Leave plan mode" })
                    Assert.Contains(tool, screen);
                // The trailing newline matches only a whole text line reading "2". This shows the
                // old river key is gone from the captions.
                Assert.DoesNotContain("text: 2\n", screen);
                // The old key 2 no longer picks the river tool, so nothing is selected.
                Run(session, "!key 2", "!frames 1");
                Assert.Contains("text: Nothing selected", session.Screen());
                Run(session, "!key F2");
                Run(session, ClickAt(960, 250));
                screen = session.Screen();
                Assert.Contains("text: River  ▸  Drawing · 1 knot", screen);
                Assert.Contains("text: New · not applied", screen);
                Assert.Contains("button: Apply  (Enter)", screen);
                Assert.Contains("text: Remove last", screen);
                // Ctrl+Z is no longer bound to undo, so the knot stays. Alt+U, the new binding,
                // removes it.
                Run(session, "!hold ctrl", "!key z", "!release ctrl", "!frames 1");
                Assert.Contains("Drawing · 1 knot", session.Screen());
                Run(session, "!hold alt", "!key u", "!release alt", "!frames 1");
                Assert.Contains("Drawing · 0 knots", session.Screen());
            }
            finally
            {
                // Puts back the bindings the other tests press: 2 for the river tool and Ctrl+Z
                // for undo.
                riverTool.Value = new KeyboardShortcut(KeyCode.Alpha2);
                undo.Value = new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl);
                session.Quit();
            }
        }
        [Fact]
        public void TheNewWorldDialogsGeneratorChoiceIsWrittenForTheWorldsFirstLoad()
        {
            string data = NewFolder();
            var options = new SessionOptions
            {
                WorldName = "choosing",
                Seed = "planmode",
                DataDir = data,
                PluginPath = typeof(Plugin).Assembly.Location,
                // The player picks None, then changes their mind.
                NewWorldPicks = { "Rivers and Lakes=None", "Rivers and Lakes=Default Generator" },
            };
            Session session = Session.Start(options);
            try
            {
                // The world's choice is written to the pending folder under the world's name.
                // Single() shows the two picks left one file, not two.
                string choice = Directory.GetFiles(Path.Combine(data, "BepInEx", "RiversAndLakes", "worldgen", "pending"), "choosing-*.choice").Single();
                string[] lines = File.ReadAllLines(choice);
                // The file holds three lines: the mode, the world's seed, and the generator. The
                // later pick, the default generator, is what is stored.
                Assert.Equal(new[] { "Generated", "planmode", "default" }, lines);
                // The worldgen console command needs dev commands turned on first.
                session.Console("devcommands");
                Assert.Contains(session.Console("riversandlakes_worldgen status"), line => line.Contains("this world: Generated (new-world dialog), generator default"));
                // Cancels the pending choice through the console command.
                session.Console("riversandlakes_worldgen cancel");
            }
            finally
            {
                session.Quit();
            }
        }

        [Fact]
        public void TheNewWorldOptionMovesClearOfABarAnotherModAddsInItsOwnAwakePostfix()
        {
            // A Harmony instance with its own id stands in for another mod. Its postfix runs
            // AddOtherModsBar after FejdStartup.Awake.
            var other = new HarmonyLib.Harmony("tests.othermod");
            other.Patch(HarmonyLib.AccessTools.Method(typeof(FejdStartup), "Awake"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(PlanModeJobsTests), nameof(AddOtherModsBar)));
            // Filled inside the dialog callback, so the positions are still readable after the
            // session has quit.
            Rect row = default, bar = default;
            try
            {
                Session session = Session.Start(new SessionOptions
                {
                    WorldName = "crowded",
                    Seed = "planmode",
                    DataDir = NewFolder(),
                    PluginPath = typeof(Plugin).Assembly.Location,
                    NewWorldDialog = startup =>
                    {
                        // Find returns null for a missing child, and WorldRect would then fail, so
                        // both the option's row and the bar must exist.
                        row = WorldRect(startup.m_newWorldPanel.Find("RiversAndLakesGenerator"));
                        bar = WorldRect(startup.m_newWorldPanel.Find("OtherModBar"));
                        TMP_Dropdown generator = startup.m_newWorldPanel.GetComponentsInChildren<TMP_Dropdown>().Single();
                        generator.value = generator.options.Count - 1;
                    },
                });
                session.Quit();
            }
            finally
            {
                // UnpatchAll with this instance's id removes only this test's patch, leaving the
                // plug-in's own patches in place.
                other.UnpatchAll(other.Id);
            }
            // Both rectangles must have a size, which shows they were laid out before being
            // compared.
            Assert.True(row.width > 0f && bar.width > 0f);
            Assert.False(row.Overlaps(bar), $"the option's row {row} overlaps the other mod's bar {bar}");
        }

        /// <summary>Another mod's postfix: a bar right below the seed field, where the option's row would go.</summary>
        private static void AddOtherModsBar(FejdStartup __instance)
        {
            // The bar is 300 by 30 and placed 40 units below the panel's anchor point.
            var bar = (RectTransform)new GameObject("OtherModBar", typeof(RectTransform)).transform;
            // Passing false keeps the local size and position instead of the bar's world position.
            bar.SetParent(__instance.m_newWorldPanel, false);
            bar.sizeDelta = new Vector2(300f, 30f);
            bar.anchoredPosition = new Vector2(0f, -40f);
            // The image gives the bar a visible graphic on the panel.
            bar.gameObject.AddComponent<UnityEngine.UI.Image>();
        }

        /// <summary>
        /// Returns the rectangle's world-space bounds as a Rect, so two UI elements can be compared
        /// wherever they are parented.
        /// </summary>
        private static Rect WorldRect(Transform rect)
        {
            var corners = new Vector3[4];
            ((RectTransform)rect).GetWorldCorners(corners);
            // GetWorldCorners fills the corners in order bottom-left, top-left, top-right,
            // bottom-right. Corners 0 and 2 are therefore the minimum and maximum.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        [Fact]
        public void TheGraphicsPageShowsTheWaterRowsAndOkStoresThem()
        {
            Session session = Start("graphics");
            try
            {
                // Esc opens the game menu, and Settings opens the settings, where the water rows
                // are added.
                Run(session, "!key esc", "!button Settings", "!frames 1");
                string screen = session.Screen();
                // The newline after each name makes each row title match a whole text line.
                foreach (string row in new[] { "Water quality", "Reflections", "Wave detail", "Simulation", "Simulation area", "Caustics", "Surface detail" })
                    Assert.Contains("text: " + row + "\n", screen);
                // The player drags Caustics to Off: the preset turns Custom, and Ok stores both.
                Run(session, "!slider Caustics = 0");
                Assert.Contains("text: Custom", session.Screen());
                Run(session, "!button Ok");
                Assert.Equal(RiversAndLakes.Rendering.WaterQualityPreset.Custom, RiversAndLakes.Rendering.WaterQuality.Preset.Value);
                Assert.False(RiversAndLakes.Rendering.WaterQuality.CausticsOn.Value);
            }
            finally
            {
                // These are static config values, so they are put back to Auto and caustics on for
                // later tests.
                RiversAndLakes.Rendering.WaterQuality.Preset.Value = RiversAndLakes.Rendering.WaterQualityPreset.Auto;
                RiversAndLakes.Rendering.WaterQuality.CausticsOn.Value = true;
                session.Quit();
            }
        }

        [Fact]
        public void AWorldWhoseWaterCannotBeReadNorBackedUpAlertsAndHoldsTheLogout()
        {
            string data = NewFolder();
            // The same data folder is reused by the second session below, so that session loads
            // this world's save.
            Session session = Start("alerts", data);
            try
            {
                Run(session, "riversandlakes", "!frames 2");
                ApplyLake(session);
                // Saves the world with its applied lake. This is the save that prints "Host:
                // saved", the one Host line Run allows.
                Run(session, "!save");
            }
            finally
            {
                session.Quit();
            }
            // The stored water is damaged, and no backup of it can be written.
            string world = Path.Combine(data, "worlds", "alerts.db");
            byte[] bytes = File.ReadAllBytes(world);
            // A one-byte payload is encoded only to get the encoder's first 8 bytes. Those bytes
            // are then searched for in the saved world.
            byte[] stored = RiversAndLakes.Core.PlanStoreCodec.Encode(new byte[] { 7 });
            int at = IndexOf(bytes, stored.Take(8).ToArray());
            Assert.True(at >= 0);
            // XORs one byte 17 bytes after the marker with 0x5A, so the stored water no longer
            // reads back. For example, a marker at 100 changes byte 117.
            bytes[at + 8 + 4 + 5] ^= 0x5A;
            File.WriteAllBytes(world, bytes);
            string blocked = Path.Combine(data, "BepInEx", "RiversAndLakes", "failed-imports");
            // WriteAllText doesn't create folders, so the parent is made first. A plain empty file
            // then takes the failed-imports path.
            Directory.CreateDirectory(Path.GetDirectoryName(blocked));
            File.WriteAllText(blocked, "");

            // The second session opens the damaged world from the same data folder.
            session = Start("alerts", data);
            try
            {
                Assert.True(Until(session, () => session.Screen().Contains("RIVERS AND LAKES NOT LOADED")));
                // Water made now cannot be stored without losing the unreadable old water.
                Run(session, "riversandlakes", "!frames 2");
                ApplyLake(session);
                // Saving now would lose the unreadable old water. The save is refused and the
                // screen shows the alert instead.
                Run(session, "riversandlakes", "!save", "!frames 1");
                Assert.Contains("WORLD NOT SAVED", session.Screen());
                Run(session, "!key esc", "!button Logout", "!frames 1");
                Assert.False(session.Ended);
                Assert.Contains("text: World not saved", session.Screen());
                // No cancels the logout, so the session keeps running.
                Run(session, "!button No", "!frames 1");
                Assert.False(session.Ended);
                // The pause menu is still up: leaving anyway ends the session.
                Run(session, "!button Logout", "!button Yes", "!frames 1");
                Assert.True(session.Ended);
            }
            finally
            {
                session.Quit();
                // Removed after the session ends so the failed-imports path is free again.
                File.Delete(blocked);
            }
        }

        /// <summary>
        /// Returns the first index where the bytes contain part in order, or -1 if there is none.
        /// For example, with 10 bytes and an 8-byte part, the scan tries i = 0, 1 and 2. An empty
        /// part returns 0.
        /// </summary>
        private static int IndexOf(byte[] bytes, byte[] part)
        {
            for (int i = 0; i + part.Length <= bytes.Length; i++)
                if (bytes.Skip(i).Take(part.Length).SequenceEqual(part)) return i;
            return -1;
        }
        [Fact]
        public void StonesStandingInALakesWaterAreRemovedWithTwoClicks()
        {
            Session session = Start("clearing");
            try
            {
                // The player walks up to the nearest stone above the sea, which then lies ahead of the camera.
                Player player = Player.m_localPlayer;
                // Picks the nearest valid stone higher than 33. First() throws if the world has
                // none.
                ZNetView stone = GameObject.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(view => view.name.StartsWith("Rock") && view.IsValid() && view.transform.position.y > 33f)
                    .OrderBy(view => Vector3.Distance(view.transform.position, player.transform.position)).First();
                // The player stands 10 units toward negative z from the stone, at ground height
                // there.
                Vector3 stand = stone.transform.position - new Vector3(0f, 0f, 10f);
                ZoneSystem.instance.GetGroundHeight(stand, out float standGround);
                player.transform.position = new Vector3(stand.x, standGround, stand.z);
                // Waits until the area around the new position has loaded.
                Assert.True(Until(session, () => ZNetScene.instance.IsAreaReady(player.transform.position)));
                Run(session, "riversandlakes", "!frames 2");
                Camera camera = GameCamera.instance.GetComponent<Camera>();
                // The stone must appear inside the screen box OnScreen checks, or the clicks below
                // would miss.
                Assert.True(OnScreen(camera.WorldToScreenPoint(stone.transform.position)));
                Vector3 at = stone.transform.position;
                var corners = new List<Vector3>();
                // The four corners of a 10 by 10 square centred on the stone, each placed at
                // ground height.
                foreach (Vector2 offset in new[] { new Vector2(-5f, -5f), new Vector2(5f, -5f), new Vector2(5f, 5f), new Vector2(-5f, 5f) })
                {
                    Vector3 corner = new Vector3(at.x + offset.x, 0f, at.z + offset.y);
                    ZoneSystem.instance.GetGroundHeight(corner, out float ground);
                    corners.Add(new Vector3(corner.x, ground, corner.z));
                }
                // Finds the highest corner so the shore can be drawn starting from it.
                int highest = corners.IndexOf(corners.OrderByDescending(corner => corner.y).First());
                Run(session, "!key 3");
                for (int i = 0; i < 4; i++)
                {
                    // Goes around the square starting at the highest corner. For example, if
                    // corner 2 is highest the order is 2, 3, 0, 1.
                    Vector3 screen = camera.WorldToScreenPoint(corners[(highest + i) % 4]);
                    Run(session, ClickAt(screen.x, screen.y));
                }
                // The first Enter finishes the shore and the second applies the lake.
                Run(session, "!key enter", "!key enter");
                Assert.True(Until(session, () => PlanNetwork.Registry.Count == 1 && session.Screen().Contains("surface [plan water]")));
                Run(session, "!key 1");
                // The stone's screen point lies inside the lake, so clicking it with Select picks
                // the lake.
                Vector3 middle = camera.WorldToScreenPoint(at);
                Run(session, ClickAt(middle.x, middle.y));
                Settle(session);
                // The first button press arms the removal and the second carries it out.
                Run(session, "!button Remove stones in water", "!frames 1", "!button Click again to remove stones");
                Assert.True(Until(session, () => session.Screen().Contains("Removed")), session.Screen());
                // Unity's == treats a destroyed object as null, so this shows the stone was
                // removed.
                Assert.True(stone == null);
            }
            finally
            {
                session.Quit();
            }
        }

        /// <summary>
        /// z above 0 means the point is in front of the camera. The x and y limits keep the point
        /// inside a central part of the screen.
        /// </summary>
        private static bool OnScreen(Vector3 screen) => screen.z > 0f && screen.x > 300f && screen.x < 1500f && screen.y > 150f && screen.y < 800f;
    }
}
