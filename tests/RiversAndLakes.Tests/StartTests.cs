using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>The plug-in started the way the Host starts it.</summary>
    [Collection("plug-in statics")]
    public class StartTests
    {
        [Fact]
        public void ThePluginLoadsPatchesTheGameAndAnswersItsCommands()
        {
            var options = new SessionOptions
            {
                WorldName = "start",
                DataDir = Path.Combine(Path.GetTempPath(), "rl-tests-" + Guid.NewGuid().ToString("N")),
                PluginPath = typeof(Plugin).Assembly.Location,
            };
            TextWriter console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            Session session;
            try
            {
                session = Session.Start(options);
            }
            finally
            {
                System.Console.SetOut(console);
            }
            try
            {
                Assert.Same(typeof(Plugin).Assembly, session.Plugin);
                // The plug-ins stay loaded for the whole process: only the first session in it loads them.
                Assert.NotNull(BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
                if (output.ToString().Contains("Loading [Rivers and Lakes 1.1.0]"))
                    Assert.Contains("Rivers and Lakes 1.1.0 loaded.", output.ToString());
                // Both the attribute patches and the hand-applied ones are the plug-in's.
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld))).Finalizers,
                    patch => patch.owner == Plugin.PluginGuid);
                Patches placing = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) }));
                Assert.Contains(placing.Prefixes.Concat(placing.Postfixes), patch => patch.owner == Plugin.PluginGuid);
                // Jotunn registered the hoe piece and the save carrier once the game's prefabs were there.
                Assert.NotNull(ZNetScene.instance.GetPrefab("RiversAndLakes_Hoe"));
                Assert.NotNull(ZNetScene.instance.GetPrefab("ww_planstore_carrier"));

                session.Console("devcommands");
                List<string> printed = session.Console("riversandlakes_store");
                Assert.Contains(printed, line => line.Contains("role=server"));
            }
            finally
            {
                session.Quit();
            }
        }
    }
}
