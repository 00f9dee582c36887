using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Host;
using RiversAndLakes.Networking;
using TMPro;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// Two Hosts on loopback: this process hosts the world, a child Host joins it as a client and is
    /// driven through its input lines the way a player drives it.
    /// </summary>
    [Collection("plug-in statics")]
    public class MultiplayerTests
    {
        /// <summary>A Host started as a client of the given port, with what it printed so far.</summary>
        internal sealed class Client : IDisposable
        {
            private readonly Process m_process;
            private readonly List<string> m_lines = new List<string>();
            private int m_seen;

            public Client(int port)
            {
                string data = Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));
                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", data, "--connect", "127.0.0.1:" + port })
                    start.ArgumentList.Add(arg);
                m_process = Process.Start(start);
                DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
                m_process.OutputDataReceived += keep;
                m_process.ErrorDataReceived += keep;
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
            }

            public void Type(params string[] lines)
            {
                foreach (string line in lines) m_process.StandardInput.WriteLine(line);
                m_process.StandardInput.Flush();
            }

            /// <summary>Runs the frames of both until the client prints a line that matches (at most 60 s) and returns it;
            /// each line is matched once.</summary>
            public string Await(Session host, Func<string, bool> match)
            {
                var clock = Stopwatch.StartNew();
                for (int round = 0; clock.Elapsed.TotalSeconds < 60 && !m_process.HasExited; round++)
                {
                    lock (m_lines)
                    {
                        for (; m_seen < m_lines.Count; m_seen++)
                            if (match(m_lines[m_seen])) return m_lines[m_seen++];
                    }
                    host.Frames(2);
                    // The client reads its connection only while it runs frames.
                    if (round % 20 == 19) Type("!frames 2");
                    Thread.Sleep(5);
                }
                lock (m_lines) throw new Xunit.Sdk.XunitException("the client never printed the line; it printed:\n" + string.Join("\n", m_lines));
            }

            public void Dispose()
            {
                try
                {
                    Type("!quit");
                    m_process.StandardInput.Close();
                    if (!m_process.WaitForExit(10000)) m_process.Kill(true);
                }
                catch (Exception)
                {
                    if (!m_process.HasExited) m_process.Kill(true);
                }
                m_process.Dispose();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Opens a new world (no generator) that listens on a free loopback port; the admin list names
        /// <paramref name="admins"/>.</summary>
        internal static Session StartHost(string admins)
        {
            string data = Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "worlds"));
            File.WriteAllText(Path.Combine(data, "worlds", "adminlist.txt"), admins);
            return Session.Start(new SessionOptions
            {
                WorldName = "shared",
                Seed = "netjobs",
                DataDir = data,
                ServerPort = FreePort(),
                PluginPath = typeof(Plugin).Assembly.Location,
                NewWorldDialog = startup =>
                {
                    TMP_Dropdown generator = startup.m_newWorldPanel.GetComponentsInChildren<TMP_Dropdown>().Single();
                    generator.value = generator.options.Count - 1;
                },
            });
        }

        [Fact]
        public void AClientsAppliedLakeReachesTheHostAndBothHoldTheSameRegistry()
        {
            Session host = StartHost("127.0.0.1");
            Client client = null;
            try
            {
                client = new Client(host.Options.ServerPort);
                client.Await(host, line => line == "Host: ready");
                // An admin's world-generation command runs on the host, whose answer comes back.
                client.Type("devcommands", "riversandlakes_worldgen generators");
                client.Await(host, line => line.Contains("worldgen: water generators"));

                // A lake shore of four points drawn in front of the camera, then applied.
                client.Type("riversandlakes", "!frames 2", "!key 3");
                foreach ((int x, int y) in new[] { (500, 200), (1400, 200), (1400, 600), (500, 600) })
                    client.Type($"!mouse {x} {y}", "!frames 1", "!click left");
                client.Type("!key enter", "!frames 2", "!button Apply  (Enter)");
                client.Await(host, line => line.Contains("commit accepted"));
                Assert.Equal(1, PlanNetwork.Registry.Count);

                // The change reaches the client as the host's registry: the same plans, the same digest.
                client.Type("!frames 5", "riversandlakes_store");
                string seen = client.Await(host, line => line.StartsWith("[riversandlakes] registry:"));
                Assert.EndsWith("registry: 1 plan(s), digest " + PlanNetwork.Registry.Digest().Substring(0, 12) + ", synced=True", seen);
            }
            finally
            {
                client?.Dispose();
                host.Quit();
            }
        }

        [Fact]
        public void AClientWithoutAccessIsToldSoAndItsWorldGenCommandIsRefused()
        {
            Session host = StartHost("");
            Client client = null;
            ServerSettings.Access.Value = AccessMode.AdminsOnly;
            try
            {
                client = new Client(host.Options.ServerPort);
                client.Await(host, line => line.Contains("this server does not let you shape rivers and lakes"));
                client.Await(host, line => line == "Host: ready");
                client.Type("devcommands", "riversandlakes");
                client.Await(host, line => line.Contains("You are not allowed to shape rivers and lakes on this server."));
                client.Type("riversandlakes_worldgen status");
                client.Await(host, line => line.Contains("worldgen: only the server's admins may run this"));
            }
            finally
            {
                ServerSettings.Access.Value = AccessMode.Everyone;
                client?.Dispose();
                host.Quit();
            }
        }
    }
}
