using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Host;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The gameplay rules over committed plans: grass, bank protection, fish quota, the sloped
    /// liquid level and the plan volumes. Every test publishes its plans through the registry
    /// and the surface deriver, as a commit does.
    /// </summary>
    [Collection("plug-in statics")]
    public class GameplayTests
    {
        private static PlanDocument Lake(float x, float z, float size, float level, bool hideGrass)
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.Lake, HalfWidth = 2f, HideGrass = hideGrass, Fish = true };
            document.Knots.Add(new PlanKnot(new Float3(x, level, z), null));
            document.Knots.Add(new PlanKnot(new Float3(x + size, level, z), null));
            document.Knots.Add(new PlanKnot(new Float3(x + size, level, z + size), null));
            document.Knots.Add(new PlanKnot(new Float3(x, level, z + size), null));
            document.Levels.Add(level);
            return document;
        }

        private static PlanDocument SlopedRiver()
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.River, HalfWidth = 3f };
            document.Knots.Add(new PlanKnot(new Float3(200f, 46f, 10f), null));
            document.Knots.Add(new PlanKnot(new Float3(240f, 43f, 10f), null));
            document.Knots.Add(new PlanKnot(new Float3(280f, 40f, 10f), null));
            // A level per reach, as a commit sets them; the falls carry the level down between them.
            document.Falls.AddRange(new[] { 0, 1 });
            document.Levels.AddRange(new[] { 46f, 43f, 40f });
            return document;
        }

        /// <summary>Commits the plans and waits for their surfaces, and every plan's footprint, to be published.</summary>
        private static void Publish(params PlanDocument[] documents)
        {
            Plugin.Log ??= new ManualLogSource("tests");
            PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(documents), "tests", PlanNetwork.RegistryChange.Load);
            if (PlanSurfaces.Instance.Request(PlanNetwork.LastChange, out _)) return;
            var clock = Stopwatch.StartNew();
            while (!PlanSurfaces.Instance.TryLand(out _) || !PlanSurfaces.Instance.Current
                || PlanSurfaces.Instance.Footprints.Count < documents.Length)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "the derivation never landed");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void GrassIsHiddenInsideABodyThatHidesItAndNowhereElse()
        {
            PlanDocument hiding = Lake(0f, 0f, 40f, 40f, hideGrass: true);
            PlanDocument keeping = Lake(100f, 0f, 40f, 40f, hideGrass: false);
            Publish(hiding, keeping);
            PlanGrass.Refresh();
            GrassFootprint footprint = GrassFootprint.Build(PlanSurfaces.Instance.Lattices,
                id => PlanGrass.Hides(PlanSurfaces.Instance.EntryOf(id)?.Document), PlanSurfaces.OceanLevel);

            Assert.True(footprint.Hides(20f, 38f, 20f));
            // Beside the hiding lake, and inside the lake that keeps its grass.
            Assert.False(footprint.Hides(70f, 38f, 20f));
            Assert.False(footprint.Hides(120f, 38f, 20f));
            // Lava hides grass whatever the switch says.
            keeping.Liquid = Liquid.Lava;
            Assert.True(PlanGrass.Hides(keeping));
        }

        [Fact]
        public void ABankEditNearPlanWaterIsRefusedWithoutAccessAndAllowedWithIt()
        {
            Session host = MultiplayerTests.StartHost("");
            MultiplayerTests.Client client = null;
            // The plug-in's own settings, which the server sends to its clients.
            ServerSettings.BindConfig(Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config);
            ServerSettings.Access.Value = AccessMode.AdminsOnly;
            try
            {
                // A lake just in front of where the players start, on the host before the client joins.
                Vector3 start = Player.m_localPlayer.transform.position;
                Publish(Lake(start.x - 5f, start.z + 1f, 9f, start.y + 0.5f, hideGrass: true));
                client = new MultiplayerTests.Client(host.Options.ServerPort);
                client.Await(host, line => line.Contains("map water:"));
                // The client levels the bank in front of it with the hoe.
                client.Type("!frames 5", "!click left", "!frames 2", "!screen");
                client.Await(host, line => line == "text: " + TerrainGuard.RefusedMessage);
                client.Await(host, line => line.StartsWith("player: "));

                ServerSettings.Access.Value = AccessMode.Everyone;
                client.Await(host, line => line.Contains("Took 1 admin-only setting(s) from the server."));
                // Once the refusal has faded, the same edit goes through.
                client.Type("!frames 150", "!click left", "!frames 2", "!screen");
                Assert.StartsWith("player: ", client.Await(host, line => line == "text: " + TerrainGuard.RefusedMessage || line.StartsWith("player: ")));
            }
            finally
            {
                ServerSettings.Access.Value = AccessMode.Everyone;
                client?.Dispose();
                host.Quit();
            }
        }

        [Fact]
        public void ABodysFishQuotaFollowsItsAreaUpToTheCap()
        {
            PlanDocument pond = Lake(0f, 0f, 40f, 40f, hideGrass: true);
            PlanDocument sea = Lake(1000f, 1000f, 640f, 40f, hideGrass: true);
            Publish(pond, sea);

            PlanSurfaces.Entry small = PlanSurfaces.Instance.FootprintOf(pond.PlanId);
            // The rim is the Catmull-Rom through the four corners, 5 m out past each side's middle.
            Assert.InRange(small.FootprintArea, 2100f, 2200f);
            // 1600 m² at 400 m² a fish is four fish, in whichever zone holds them all.
            Assert.Equal(4, FishQuota.ZoneQuota(1600f, FishQuota.AreaPerFishOf(1600f), pond.PlanId, 0, 0));

            PlanSurfaces.Entry large = PlanSurfaces.Instance.FootprintOf(sea.PlanId);
            float ruler = FishQuota.AreaPerFishOf(large.FootprintArea);
            Assert.True(ruler > FishQuota.AreaPerFish);
            Assert.Equal(FishQuota.MaxPerBody, large.FootprintArea / ruler, 3);
        }

        [Fact]
        public void TheLiquidLevelInsideASlopedRiverLiesOnItsSurface()
        {
            PlanDocument river = SlopedRiver();
            Publish(river);
            PlanSurfaces.Entry entry = PlanSurfaces.Instance.EntryOf(river.PlanId);

            float previous = float.PositiveInfinity;
            // Over a fall each cell holds one level, so the level is read at cell centres, away
            // from the knot where the two falls overlap.
            foreach (float x in new[] { 210.5f, 230.5f, 270.5f })
            {
                Assert.True(LocalLiquid.TryGetLocalWaterSurface(new Vector3(x, 30f, 10f), out float level, out Guid plan));
                Assert.Equal(river.PlanId, plan);
                Assert.Equal(MeshHeight(entry.Derivation, x, 10f), level, 2);
                // Downstream the level only falls.
                Assert.True(level < previous);
                previous = level;
            }
            Assert.False(LocalLiquid.TryGetLocalWaterSurface(new Vector3(240f, 30f, 30f), out _, out _));
        }

        [Fact]
        public void CommittedWaterGetsAPlanVolumeAndLosesItWithThePlan()
        {
            PlanDocument pond = Lake(0f, 0f, 40f, 40f, hideGrass: true);
            Publish(pond);
            var inside = new Vector3(20f, 39f, 20f);
            PlanVolumeManager.NotifyRegistryChanged();
            Assert.True(PlanVolumeManager.ZoneWaterPending(inside));

            PlanVolumeManager.Tick();
            Assert.False(PlanVolumeManager.ZoneWaterPending(inside));
            Assert.True(PlanVolumeManager.TryGetNearestGroup(inside, out _, out GameObject group));
            WaterVolume volume = group.GetComponentInChildren<WaterVolume>();
            Assert.True(PlanVolumeManager.IsPlanVolume(volume));
            Assert.Equal(40f, volume.m_level, 2);
            Assert.NotEmpty(group.GetComponentsInChildren<MeshRenderer>());

            Publish();
            PlanVolumeManager.NotifyRegistryChanged();
            PlanVolumeManager.Tick();
            Assert.False(PlanVolumeManager.IsPlanVolume(volume));
            Assert.False(PlanVolumeManager.TryGetNearestGroup(inside, out _, out _));
            PlanVolumeManager.Shutdown();
        }

        /// <summary>The height of the derived surface mesh over (x, z), by the triangle that holds it.</summary>
        private static float MeshHeight(PlanVolumes.Derivation derivation, float x, float z)
        {
            foreach (PlanVolumes.SurfacePatch patch in derivation.Surfaces)
                for (int t = 0; t + 2 < patch.Triangles.Count; t += 3)
                {
                    Float3 a = patch.Vertices[patch.Triangles[t]], b = patch.Vertices[patch.Triangles[t + 1]], c = patch.Vertices[patch.Triangles[t + 2]];
                    float d = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                    if (Math.Abs(d) < 1e-9f) continue;
                    float u = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / d;
                    float v = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / d;
                    if (u < -1e-4f || v < -1e-4f || u + v > 1f + 1e-4f) continue;
                    return u * a.Y + v * b.Y + (1f - u - v) * c.Y;
                }
            return float.NaN;
        }
    }
}
