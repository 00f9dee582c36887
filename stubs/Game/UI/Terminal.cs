// Stand-in for the game's console: registered commands run from a typed line, with their output kept as lines.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A typed command line: the words (the command first) and the console it was typed in.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>A console command; making one registers it.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        /// <summary>Runs the command when it is allowed here; false (with the reason printed) otherwise.</summary>
        public bool RunAction(ConsoleEventArgs args)
        {
            if (IsCheat && !m_cheat)
            {
                args.Context?.AddString("'" + Command + "' is a cheat command: enable it with devcommands");
                return false;
            }
            if (OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                args.Context?.AddString("'" + Command + "' runs on the server only");
                return false;
            }
            m_action(args);
            return true;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    private static bool s_terminalInitialized;

    public List<string> m_chatBuffer = new List<string>();
    public int m_maxLines = 200;

    protected virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Registers the game's own commands, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) args.Context.AddString(name + " - " + commands[name].Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("save", "Saves the world", args =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { args.Context.AddString("Only the server saves"); return; }
            ZNet.instance.Save(true);
            args.Context.AddString("World saved");
        });
        new ConsoleCommand("pos", "Prints the player's position", args =>
        {
            Player player = Player.m_localPlayer;
            args.Context.AddString(player != null ? "Player position (X,Y,Z): " + player.transform.position : "No player");
        });
        new ConsoleCommand("goto", "goto [x z] - moves the player (cheat)", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 3 || !float.TryParse(args[1], out float x) || !float.TryParse(args[2], out float z)) return;
            float y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
            player.transform.position = new Vector3(x, y, z);
        }, isCheat: true);
        new ConsoleCommand("freefly", "Toggles the free-flying camera (cheat)", args =>
        {
            if (GameCamera.instance == null) return;
            GameCamera.instance.ToggleFreeFly();
            args.Context.AddString("Free fly: " + GameCamera.InFreeFly());
        }, isCheat: true);
        new ConsoleCommand("spawn", "spawn [prefab] [count] - makes objects in front of the player (cheat)", args =>
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (player == null || prefab == null) { args.Context.AddString("No prefab '" + (args.Length > 1 ? args[1] : "") + "'"); return; }
            int count = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = player.transform.position + player.transform.forward * 2f + Vector3.up * (1f + i * 0.5f);
                Instantiate(prefab, at, Quaternion.identity).name = prefab.name;
            }
            args.Context.AddString("Spawned " + count + " " + prefab.name);
        }, isCheat: true);
        new ConsoleCommand("tool", "tool [hoe|hammer|none] - the build tool in hand", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 2) return;
            GameObject table = ZNetScene.instance != null && args[1] != "none" ? ZNetScene.instance.GetPrefab("_" + char.ToUpperInvariant(args[1][0]) + args[1].Substring(1).ToLowerInvariant() + "PieceTable") : null;
            player.m_buildPieces = table != null ? table.GetComponent<PieceTable>() : null;
            player.UpdateAvailablePiecesList();
            player.SetupPlacementGhost();
            args.Context.AddString("Tool: " + (table != null ? args[1] : "none"));
        });
        new ConsoleCommand("setkey", "setkey [name] - sets a global key (cheat)", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
    }

    /// <summary>Runs one typed line.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        AddString(text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            try
            {
                command.RunAction(args);
            }
            catch (Exception e)
            {
                AddString("Command '" + args[0] + "' failed: " + e.Message);
            }
        }
        else if (!silentFail)
        {
            AddString("Unknown command: " + args[0]);
        }
    }

    public void AddString(string text)
    {
        foreach (string line in text.Split('\n'))
        {
            m_chatBuffer.Add(line.TrimEnd('\r'));
            if (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
            if (this is Console console) console.RaiseLine(line.TrimEnd('\r'));
        }
        UpdateDisplay();
    }

    protected virtual void UpdateDisplay()
    {
    }
}
