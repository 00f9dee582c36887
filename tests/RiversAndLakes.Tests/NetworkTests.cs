using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Persistence;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The host's side of the network, the store and the API: the gates a request passes, the plans
    /// carried in the world save, and placement refusals.
    /// </summary>
    [Collection("plug-in statics")]
    public class NetworkTests
    {
        /// <summary>One end of an in-memory connection: what one end sends, the other receives.</summary>
        private sealed class Pipe : ISocket
        {
            private readonly ConcurrentQueue<ZPackage> m_inbox = new ConcurrentQueue<ZPackage>();
            private readonly string m_name;
            public Pipe Other;

            public Pipe(string name) { m_name = name; }
            public bool IsConnected() => true;
            public void Send(ZPackage pkg) => Other.m_inbox.Enqueue(new ZPackage(pkg.GetArray()));
            public ZPackage Recv() => m_inbox.TryDequeue(out ZPackage pkg) ? pkg : null;
            public int GetSendQueueSize() => 0;
            public string GetHostName() => m_name;
            public void Close() { }
        }

        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Opens (or loads) the world as a host does.</summary>
        private static ZNet StartHost(string folder, string world)
        {
            Plugin.Log ??= new ManualLogSource("tests");
            Directory.CreateDirectory(folder);
            ZNet.s_server = true;
            ZNet.s_serverPort = 0;
            ZNet.s_dataFolder = folder;
            ZNet.s_world = new World(world, "seed", folder);
            return new GameObject("host").AddComponent<ZNet>();
        }

        private static PlanDocument Lake(float x, float z, float size, float level)
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.Lake, HalfWidth = 2f };
            document.Knots.Add(new PlanKnot(new Float3(x, level, z), null));
            document.Knots.Add(new PlanKnot(new Float3(x + size, level, z), null));
            document.Knots.Add(new PlanKnot(new Float3(x + size, level, z + size), null));
            document.Knots.Add(new PlanKnot(new Float3(x, level, z + size), null));
            document.Levels.Add(level);
            return document;
        }

        /// <summary>
        /// Sends a removal of an unknown plan from the player, in the order a client writes a request,
        /// lets the host read it, and returns the host's answer.
        /// </summary>
        private static (CommitStatus Status, string Reason) Ask(ZRpc player, ZNetPeer peer, List<ZPackage> answers)
        {
            Guid requestId = Guid.NewGuid();
            var request = new ZPackage();
            request.Write((byte)1);
            request.Write(requestId.ToByteArray());
            request.Write((byte)IntentKind.Delete);
            request.Write(Guid.NewGuid().ToByteArray());
            request.Write(1);
            // The store revision the player last saw.
            request.Write(12);
            request.Write(Array.Empty<byte>());
            answers.Clear();
            player.Invoke(PlanTransport.RpcName, request);
            peer.m_rpc.Update();
            player.Update();
            foreach (ZPackage answer in answers)
            {
                if (answer.ReadByte() != 2 || new Guid(answer.ReadByteArray()) != requestId) continue;
                return ((CommitStatus)answer.ReadByte(), answer.ReadString());
            }
            throw new Xunit.Sdk.XunitException("the host did not answer the request");
        }

        [Fact]
        public void ARequestIsRefusedWithoutAccessAndPastTheRateLimit()
        {
            string folder = NewFolder();
            ZNet host = StartHost(folder, "requests");
            ServerSettings.BindConfig(new ConfigFile(Path.Combine(folder, "server.cfg"), true));
            var hostEnd = new Pipe("player");
            var playerEnd = new Pipe("host") { Other = hostEnd };
            hostEnd.Other = playerEnd;
            var peer = new ZNetPeer(hostEnd, false) { m_uid = 4242 };
            var player = new ZRpc(playerEnd);
            var answers = new List<ZPackage>();
            player.Register<ZPackage>(PlanTransport.RpcName, (_, package) => answers.Add(package));
            try
            {
                PlanTransport.BindInstance();
                PlanTransport.AddPeer(peer);

                ServerSettings.Access.Value = AccessMode.AdminsOnly;
                var refused = Ask(player, peer, answers);
                Assert.Equal(CommitStatus.RejectedNotPermitted, refused.Status);
                Assert.Contains("does not let you", refused.Reason);

                // The burst is 64 requests, the refused one included; time stands still, so none comes back.
                ServerSettings.Access.Value = AccessMode.Everyone;
                for (int i = 1; i < 64; i++)
                    Assert.Equal(CommitStatus.RejectedNotFound, Ask(player, peer, answers).Status);
                var busy = Ask(player, peer, answers);
                Assert.Equal(CommitStatus.RejectedNotPermitted, busy.Status);
                Assert.Contains("busy", busy.Reason);
            }
            finally
            {
                ServerSettings.Access.Value = AccessMode.Everyone;
                PlanTransport.AbandonInstance();
                UnityEngine.Object.DestroyImmediate(host.gameObject);
            }
        }

        [Fact]
        public void PlansSavedWithTheWorldAreImportedWhenItLoads()
        {
            string folder = NewFolder();
            var harmony = new Harmony("tests.planstore");
            harmony.CreateClassProcessor(typeof(PlanStorePatches.PlanStorePrepareSavePatches)).Patch();
            harmony.CreateClassProcessor(typeof(PlanStorePatches.PlanStoreWorldLoadPatches)).Patch();
            ZNet host = StartHost(folder, "saved");
            try
            {
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument> { Lake(0f, 0f, 40f, 40f), Lake(100f, 0f, 30f, 35f) },
                    "tests", PlanNetwork.RegistryChange.Commit);
                string digest = PlanNetwork.Registry.Digest();
                host.SaveWorld(true);

                // The world closes and opens again with nothing in memory.
                UnityEngine.Object.DestroyImmediate(host.gameObject);
                PlanStore.ResetForNewSession();
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Teardown);
                host = StartHost(folder, "saved");

                Assert.False(PlanStore.ImportFailed);
                Assert.Equal(2, PlanNetwork.Registry.Count);
                Assert.Equal(digest, PlanNetwork.Registry.Digest());
                // The stored value is taken out of the live store, so it never rides along to a client.
                Assert.DoesNotContain(ZDOExtraData.s_byteArrays.Values, zone => zone.ContainsKey(PlanStore.ContainerHash));
            }
            finally
            {
                harmony.UnpatchSelf();
                UnityEngine.Object.DestroyImmediate(host.gameObject);
                PlanStore.ResetForNewSession();
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Teardown);
            }
        }

        [Fact]
        public void UnreadableStoredPlansAreBackedUpInsteadOfLoaded()
        {
            string world = "unreadable" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ZNet host = StartHost(NewFolder(), world);
            byte[] stored = { 0x52, 0x4c, 0x01, 0xff, 0x00, 0x13, 0x37 };
            try
            {
                PlanStore.ResetForNewSession();
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Teardown);
                var zone = new BinarySearchDictionary<int, byte[]>();
                zone.Add(PlanStore.ContainerHash, stored);
                ZDOExtraData.s_byteArrays[new ZDOID(7L, 7u)] = zone;

                PlanStore.ImportAndScrub();

                Assert.True(PlanStore.ImportFailed);
                Assert.Equal(0, PlanNetwork.Registry.Count);
                string[] backups = Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "RiversAndLakes", "failed-imports"), world + "-*.plans");
                Assert.Single(backups);
                Assert.Equal(stored, File.ReadAllBytes(backups[0]));
                File.Delete(backups[0]);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(host.gameObject);
                PlanStore.ResetForNewSession();
            }
        }

        [Fact]
        public void PlaceAllAsyncAnswersABadSpecInvalidAndPlacesNothing()
        {
            ZNet host = StartHost(NewFolder(), "placing");
            ZoneSystem zones = new GameObject("zones").AddComponent<ZoneSystem>();
            try
            {
                PlanStore.ResetForNewSession();
                PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(), "tests", PlanNetwork.RegistryChange.Teardown);
                RiversAndLakesApi.OnServerWorldLoaded();
                // The zone system's first frame on the host generates the locations: the API is ready.
                EngineLoop.RunFrame(1f / 30f);
                Assert.True(RiversAndLakesApi.IsReady);

                var river = new RiverSpec();
                river.Knots.Add(new RiverKnotSpec(new Vector3(0f, 40f, 0f)));
                IReadOnlyList<PlaceResult> results = null;
                PlaceJob job = RiversAndLakesApi.PlaceAllAsync(new BodySpec[] { river, null }, done => results = done);
                for (int i = 0; results == null && i < 2000; i++)
                {
                    PlacementJobs.Tick();
                    Thread.Sleep(5);
                }

                Assert.NotNull(results);
                Assert.Equal(2, results.Count);
                Assert.All(results, result => Assert.Equal(PlaceStatus.Invalid, result.Status));
                Assert.Contains("knots", results[0].Reason);
                Assert.Empty(results[0].PlanIds);
                Assert.Equal(0, PlanNetwork.Registry.Count);
            }
            finally
            {
                RiversAndLakesApi.ResetForNewSession();
                UnityEngine.Object.DestroyImmediate(zones.gameObject);
                UnityEngine.Object.DestroyImmediate(host.gameObject);
            }
        }
    }
}
