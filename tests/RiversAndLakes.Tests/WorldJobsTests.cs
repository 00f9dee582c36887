using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host;
using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using RiversAndLakes.WorldGen;
using TMPro;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The world's jobs run from the start: world generation, water and carved ground from committed plans,
    /// what the player meets in that water, the plans in the world save, and the API as another mod uses it.
    /// </summary>
    [Collection("plug-in statics")]
    public class WorldJobsTests
    {
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Opens the world (made through the new-world dialog when new, with or without the default
        /// generator), with the given lines already in the plug-in's settings.</summary>
        private static Session Start(string world, string data, bool generate = false, string settings = null, float frameTime = 1f / 30f)
        {
            if (PlanNetwork.Registry.Count > 0)
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Load);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(data, "BepInEx", "config", Plugin.PluginGuid + ".cfg"), settings);
            }
            var options = new SessionOptions
            {
                WorldName = world,
                Seed = "worldjobs",
                DataDir = data,
                PluginPath = typeof(Plugin).Assembly.Location,
                FrameTime = frameTime,
                NewWorldDialog = startup =>
                {
                    if (generate) return;
                    TMP_Dropdown generator = startup.m_newWorldPanel.GetComponentsInChildren<TMP_Dropdown>().Single();
                    generator.value = generator.options.Count - 1;
                },
            };
            Session session = Session.Start(options);
            s_cheats = Terminal.m_cheat;
            if (!s_cheats) session.Console("devcommands");
            return session;
        }

        /// <summary>Whether cheat commands were on before the session turned them on.</summary>
        private static bool s_cheats;

        /// <summary>Ends the session and leaves the cheat commands as they were found.</summary>
        private static void Quit(Session session)
        {
            session.Quit();
            Terminal.m_cheat = s_cheats;
        }

        /// <summary>Runs frames, in real time, until the condition holds (at most 60 s).</summary>
        private static bool Until(Session session, Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > 60) return false;
                session.Frames(2);
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Places the bodies through the API and waits until they are water.</summary>
        private static IReadOnlyList<PlaceResult> Place(Session session, params BodySpec[] bodies)
        {
            IReadOnlyList<PlaceResult> results = null;
            RiversAndLakesApi.PlaceAllAsync(bodies, done => results = done);
            Assert.True(Until(session, () => results != null && PlanSurfaces.Instance.Current));
            session.Frames(30);
            return results;
        }

        /// <summary>A river down the slope west of the start, from z = 80 to z = -80.</summary>
        private static RiverSpec SlopeRiver()
        {
            var river = new RiverSpec { HalfWidth = 3f, FlowScale = 2f };
            for (int z = 80; z >= -80; z -= 20)
                river.Knots.Add(new RiverKnotSpec(new Vector3(-70f, ZoneSystem.instance.GetGroundHeight(new Vector3(-70f, 0f, z)) + 0.5f, z)));
            return river;
        }

        private static LakeSpec Square(float x, float z, float half)
        {
            var lake = new LakeSpec();
            foreach (Vector2 corner in new[] { new Vector2(x - half, z - half), new Vector2(x + half, z - half), new Vector2(x + half, z + half), new Vector2(x - half, z + half) })
                lake.Knots.Add(new LakeKnotSpec(corner));
            return lake;
        }

        [Fact]
        public void ANewWorldGeneratesItsRiversAndLakesAndGetsThemBackFromItsSaveAfterARestart()
        {
            string data = NewFolder();
            // A small world keeps the whole run short: set in the settings file, or on the plug-in already loaded.
            float radius = WorldGenConfig.WorldRadius?.Value ?? 0f;
            if (WorldGenConfig.WorldRadius != null) WorldGenConfig.WorldRadius.Value = 1000f;
            Session session = Start("generated", data, generate: true, settings: "[WorldGen]\nWorldRadius = 1000\n");
            string digest;
            int bodies;
            try
            {
                Assert.Equal(1000f, WorldGenConfig.WorldRadius.Value);
                Assert.True(Until(session, () => string.Join("\n", session.Console("riversandlakes_worldgen status")).Contains(" done: ")));
                string status = string.Join("\n", session.Console("riversandlakes_worldgen status"));
                var placed = System.Text.RegularExpressions.Regex.Match(status, @"done: (\d+) of \1 groups, Placed (\d+)");
                Assert.True(placed.Success, status);
                bodies = PlanNetwork.Registry.Count;
                Assert.True(bodies >= int.Parse(placed.Groups[2].Value) && bodies > 10, status);
                // Nearly every planned body is placed: rivers that fall out of a lake over its rim, or leave it a little
                // below its level, too.
                var refused = System.Text.RegularExpressions.Regex.Match(status, @"done: .*?Overlaps (\d+)");
                Assert.True(!refused.Success || 10 * int.Parse(refused.Groups[1].Value) <= bodies, status);
                digest = PlanNetwork.Registry.Digest();
            }
            finally
            {
                Quit(session);
                WorldGenConfig.WorldRadius.Value = radius;
            }

            // The host starts again on the same world: the plans come back from the save, and the finished run is not run again.
            session = Start("generated", data);
            try
            {
                Assert.Equal(bodies, PlanNetwork.Registry.Count);
                Assert.Equal(digest, PlanNetwork.Registry.Digest());
                string status = string.Join("\n", session.Console("riversandlakes_worldgen status"));
                Assert.Contains("run 1 Generated: Complete", status);
                Assert.DoesNotContain("running:", status);
                Assert.DoesNotContain("run 2", status);
            }
            finally
            {
                Quit(session);
            }
        }

        [Fact]
        public void ARiverLeavingALakeOverItsRimOrALittleBelowItsLevelIsPlacedButOneSunkUnderItIsRefused()
        {
            static PlacementSpec Lake(float x0, float level)
            {
                // A square 40 m across with a knot every 5 m, so its rim keeps to the edges.
                var lake = new PlacementSpec { Kind = PlanKind.Lake, Level = level };
                for (int i = 0; i < 32; i++)
                {
                    float along = 5f * (i % 8);
                    int side = i / 8;
                    lake.Knots.Add(side == 0 ? new Float3(x0 + along, 0f, 0f) : side == 1 ? new Float3(x0 + 40f, 0f, along)
                        : side == 2 ? new Float3(x0 + 40f - along, 0f, 40f) : new Float3(x0, 0f, 40f - along));
                }
                return lake;
            }
            static PlacementSpec River(params (float X, float Y)[] knots)
            {
                var river = new PlacementSpec { Kind = PlanKind.River, HalfWidth = 2f };
                foreach (var (x, y) in knots) river.Knots.Add(new Float3(x, y, 20f));
                return river;
            }
            PlacementResult lakes = Placement.PlaceAll(new List<PlanDocument>(), new[] { Lake(0f, 44.5f), Lake(100f, 43.6f) }, null, 30f, 2f);
            Assert.All(lakes.Verdicts, verdict => Assert.True(verdict.Placed, verdict.Reason));

            // Out of the first lake, down a fall at its rim.
            PlacementResult fall = Placement.PlaceAll(lakes.Registry, new[] { River((30f, 44.5f), (39.5f, 44.5f), (40.5f, 37f), (60f, 36.5f)) }, null, 30f, 2f);
            Assert.True(fall.Verdicts[0].Placed, fall.Verdicts[0].Reason);
            // From the first lake to the second one, 0.9 m lower, without a fall.
            PlacementResult linking = Placement.PlaceAll(lakes.Registry, new[] { River((30f, 44.5f), (55f, 44.2f), (80f, 43.9f), (110f, 43.6f)) }, null, 30f, 2f);
            Assert.True(linking.Verdicts[0].Placed, linking.Verdicts[0].Reason);
            // Into the first lake at its level, then down a fall inside it to run on 5 m under its surface.
            PlacementResult sunk = Placement.PlaceAll(lakes.Registry, new[] { River((-20f, 44.5f), (0f, 44.5f), (10f, 44.5f), (11f, 40f), (30f, 39.5f)) }, null, 30f, 2f);
            Assert.Equal(PlacementStatus.Overlaps, sunk.Verdicts[0].Status);
            Assert.StartsWith(PlanCanonicalizer.UnderLakeReason, sunk.Verdicts[0].Reason);
        }
            [Fact]
        public void AnotherModsGeneratorPlacesALakeThatClearsTheStoneInItAndTheApiListsAndRemovesIt()
        {
            int readies = 0;
            Action ready = () => readies++;
            var ponds = new WaterGenerator { Id = "ponds", DisplayName = "Ponds", Version = 1 };
            RiversAndLakesApi.Ready += ready;
            Session session = Start("modded", NewFolder());
            try
            {
                Assert.Equal(1, RiversAndLakesApi.ApiVersion);
                Assert.True(RiversAndLakesApi.IsReady);
                Assert.Equal(1, readies);
                // A stone stands in the loaded ground where the mod's pond will be.
                var centre = new Vector3(40f, 0f, 0f);
                centre.y = ZoneSystem.instance.GetGroundHeight(centre);
                ZDO stone = ZDOMan.instance.CreateNewZDO(centre, "Rock".GetStableHashCode());
                stone.Persistent = true;
                LakeSpec pond = Square(centre.x, centre.z, 12f);
                pond.Level = centre.y + 2f;
                ponds.Generate = context => context.Complete(new[] { new BodySpec[] { pond } });
                Assert.True(RiversAndLakesApi.RegisterGenerator(ponds));

                session.Console("riversandlakes_worldgen generate whole ponds");
                Assert.True(Until(session, () => ZDOMan.instance.GetZDO(stone.m_uid) == null));
                LakeInfo lake = Assert.IsType<LakeInfo>(Assert.Single(RiversAndLakesApi.GetBodies()));
                Assert.Equal(centre.y + 2f, lake.Level, 3);
                Assert.Contains("run 1 Whole: Complete, generator ponds v1, groups 1/1, Placed 1;", string.Join("\n", session.Console("riversandlakes_worldgen status")));

                Assert.Equal(new[] { lake.PlanId }, RiversAndLakesApi.RemoveBodies(new[] { lake.PlanId, Guid.NewGuid() }));
                Assert.Empty(RiversAndLakesApi.GetBodies());
            }
            finally
            {
                RiversAndLakesApi.Ready -= ready;
                Quit(session);
            }
        }
            [Fact]
        public void ALakeCarvesItsBedIntoTheGroundAndThePlayerSwimsInItAtItsLevel()
        {
            Session session = Start("lake", NewFolder());
            try
            {
                float before = ZoneSystem.instance.GetGroundHeight(Vector3.zero);
                Assert.True(Place(session, Square(0f, 0f, 30f))[0].Placed);
                float level = Assert.IsType<LakeInfo>(Assert.Single(RiversAndLakesApi.GetBodies())).Level;

                // The loaded ground under the water is cut down into a bed (carved on a worker), and the water stands over it.
                Until(session, () => ZoneSystem.instance.GetGroundHeight(Vector3.zero) < before - 1f);
                float bed = ZoneSystem.instance.GetGroundHeight(Vector3.zero);
                Assert.True(bed < before - 1f && bed < level - 1f, $"ground {before} -> {bed}, level {level}");
                Assert.Contains("surface [plan water]", session.Screen());

                Player player = Player.m_localPlayer;
                player.transform.position = new Vector3(0f, bed, 0f);
                session.Frames(60);
                // It swims, held at its swim depth under the surface.
                Assert.True(player.InWater());
                Assert.InRange(player.m_waterLevel, level - 0.5f, level + 0.5f);
                Assert.InRange(player.transform.position.y, level - 2f, level - 1f);
            }
            finally
            {
                Quit(session);
            }
        }

        [Fact]
        public void AnItemDroppedIntoARiverIsCarriedDownstream()
        {
            Session session = Start("river", NewFolder());
            try
            {
                float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(-70f, 0f, 30f));
                Assert.True(Place(session, SlopeRiver())[0].Placed);
                // The wood falls into the river's bed, carved on a worker.
                Until(session, () => ZoneSystem.instance.GetGroundHeight(new Vector3(-70f, 0f, 30f)) < ground - 1f);

                GameObject wood = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), new Vector3(-70f, 70f, 30f), Quaternion.identity);
                session.Frames(90);
                Assert.True(wood.GetComponent<Floating>().HaveLiquidLevel());
                float dropped = wood.transform.position.z;
                session.Frames(300);
                Assert.True(wood.transform.position.z < dropped - 1f, $"the wood stayed at z {wood.transform.position.z} (from {dropped})");
                Assert.InRange(wood.transform.position.x, -74f, -66f);
            }
            finally
            {
                Quit(session);
            }
        }

        [Fact]
        public void AnItemLeftInARiverDriftsDownstreamOnceThePlayerHasGone()
        {
            Session session = Start("drift", NewFolder());
            try
            {
                Assert.True(Place(session, SlopeRiver())[0].Placed);
                GameObject wood = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), new Vector3(-70f, 70f, 30f), Quaternion.identity);
                session.Frames(90);
                ZDO item = wood.GetComponent<ZNetView>().GetZDO();
                float left = item.GetPosition().z;

                // The player walks off beyond the near simulation distance; the host moves the unloaded item.
                Player.m_localPlayer.transform.position = new Vector3(-70f, ZoneSystem.instance.GetGroundHeight(new Vector3(-70f, 0f, 600f)) + 1f, 600f);
                session.Frames(300);
                Assert.True(wood == null, "the wood stayed loaded");
                Assert.True(item.GetPosition().z < left - 1f, $"the wood stayed at z {item.GetPosition().z} (from {left})");
            }
            finally
            {
                Quit(session);
            }
        }

        [Fact]
        public void PlanLavaBubblesAndBurnsThePlayerStandingInIt()
        {
            Session session = Start("lava", NewFolder());
            try
            {
                LakeSpec pond = Square(0f, 0f, 30f);
                pond.Name = "Crater";
                Assert.True(Place(session, pond)[0].Placed);
                // The player turns the lake to lava with the inspector's look drop-down; a host with AllowLava off refuses it.
                foreach (string line in new[] { "riversandlakes", "!frames 2", "!button Crater", "!pick Appearance = Lava" })
                    Assert.DoesNotContain(session.Execute(line), text => text.StartsWith("Host:"));
                ServerSettings.AllowLava.Value = false;
                session.Execute("!button Apply  (Enter)");
                Assert.True(Until(session, () => session.Screen().Contains("Apply refused: lava is turned off on this server")));
                ServerSettings.AllowLava.Value = true;
                session.Execute("!button Apply  (Enter)");
                Assert.True(Until(session, () => PlanNetwork.Registry.Documents.Single().Liquid == Liquid.Lava && PlanSurfaces.Instance.Current));
                session.Execute("riversandlakes");

                Player player = Player.m_localPlayer;
                player.transform.position = new Vector3(0f, 60f, 0f);
                float health = player.m_health;
                session.Frames(120);
                Assert.True(player.InLava());
                Assert.True(player.m_health < health);
                Assert.Contains(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
                    voice => voice.isPlaying && voice.gameObject.name.Contains("lavabubbling"));
            }
            finally
            {
                ServerSettings.AllowLava.Value = true;
                Quit(session);
            }
        }
            [Fact]
        public void GrassIsClearedOffALakesBedAndReedsGrowOnItsShore()
        {
            Session session = Start("grass", NewFolder());
            try
            {
                LakeSpec lake = Square(0f, 0f, 30f);
                lake.HideGrass = true;
                float ground = ZoneSystem.instance.GetGroundHeight(Vector3.zero);
                Assert.True(Place(session, lake)[0].Placed);
                // The grass grows again on the bed, carved on a worker.
                Until(session, () => ZoneSystem.instance.GetGroundHeight(Vector3.zero) < ground - 1f);
                // The grass is rolled around the camera, which stands at the east shore.
                Player.m_localPlayer.transform.position = new Vector3(40f, 60f, 0f);
                session.Frames(60);

                List<Vector3> grass = UnityEngine.Object.FindObjectsByType<InstanceRenderer>(FindObjectsSortMode.None)
                    .Where(patch => patch.gameObject.name == "instanced_vass").SelectMany(patch => patch.m_positions).ToList();
                Assert.DoesNotContain(grass, blade => blade.x < 20f && Math.Abs(blade.z) < 20f);
                Assert.Contains(grass, blade => blade.x > 50f);
                var reeds = System.Text.RegularExpressions.Regex.Match(string.Join("\n", session.Console("riversandlakes_carve scatter")), @"(\d+) reeds");
                Assert.True(reeds.Success && int.Parse(reeds.Groups[1].Value) > 0, reeds.Value);
            }
            finally
            {
                Quit(session);
            }
        }
            [Fact]
        public void FishSpawnInALakeThatHoldsThem()
        {
            // The spawner's clock runs in game time: long frames bring its rounds sooner.
            Session session = Start("fish", NewFolder(), frameTime: 0.25f);
            try
            {
                LakeSpec lake = Square(0f, 0f, 30f);
                lake.Fish = true;
                lake.Level = ZoneSystem.instance.GetGroundHeight(Vector3.zero) + 3f;
                Assert.True(Place(session, lake)[0].Placed);
                Guid pond = RiversAndLakesApi.GetBodies().Single().PlanId;
                // Fish come no nearer than 10 m to a player: the player stands at the shore.
                Player.m_localPlayer.transform.position = new Vector3(28f, 60f, 28f);
                Assert.True(Until(session, () => Fish.Instances.OfType<Fish>().Any(fish => Guid.TryParse(fish.m_nview.GetZDO().GetString("ww_fish_plan"), out Guid plan) && plan == pond)));
            }
            finally
            {
                Quit(session);
            }
        }
    }
}
