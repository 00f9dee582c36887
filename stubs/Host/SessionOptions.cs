// Stand-in start program: the options a session starts with (from the command line or a test).
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public sealed class SessionOptions
    {
        /// <summary>The world to open, or to create through the new-world dialog when it does not exist.</summary>
        public string WorldName = "World";
        /// <summary>The seed a new world gets; empty for a random one.</summary>
        public string Seed = "";
        /// <summary>Where the worlds, the loader's folder and the settings are kept.</summary>
        public string DataDir = Path.Combine(Path.GetTempPath(), "HostData");
        /// <summary>Listen for clients on this loopback port (0: no listening).</summary>
        public int ServerPort;
        /// <summary>Join the server at host:port (loopback only) instead of opening a world.</summary>
        public string Connect;
        /// <summary>The plug-in assembly; null looks for RiversAndLakes.dll next to the Host.</summary>
        public string PluginPath;
        /// <summary>Start with no plug-in.</summary>
        public bool NoPlugin;
        /// <summary>Options picked on the new-world dialog before it is confirmed, each "LABEL=OPTION": the option
        /// with that text in the drop-down with that label (--new-world-pick).</summary>
        public List<string> NewWorldPicks = new List<string>();
        /// <summary>Called with the open new-world dialog (name and seed already filled) before it is confirmed,
        /// when the world is created; a test can set the dialog's other fields here.</summary>
        public Action<FejdStartup> NewWorldDialog;
        /// <summary>Seconds per frame.</summary>
        public float FrameTime = 1f / 30f;

        /// <summary>Reads: [world name] [--data DIR] [--server PORT] [--connect 127.0.0.1:PORT] [--plugin PATH]
        /// [--no-plugin] [--seed SEED] [--new-world-pick LABEL=OPTION]...</summary>
        public static SessionOptions Parse(string[] args)
        {
            var options = new SessionOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(arg + " needs a value");
                switch (arg)
                {
                    case "--data": options.DataDir = Path.GetFullPath(Next()); break;
                    case "--server": options.ServerPort = int.Parse(Next()); break;
                    case "--connect": options.Connect = Next(); break;
                    case "--plugin": options.PluginPath = Path.GetFullPath(Next()); break;
                    case "--no-plugin": options.NoPlugin = true; break;
                    case "--seed": options.Seed = Next(); break;
                    case "--new-world-pick": options.NewWorldPicks.Add(Next()); break;
                    default:
                        if (arg.StartsWith("--")) throw new ArgumentException("unknown option " + arg);
                        options.WorldName = arg;
                        break;
                }
            }
            return options;
        }
    }
}
