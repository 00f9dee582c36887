// Stand-in start program: one game session (engine, plug-ins, world) driven by lines of input; tests use it too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Host
{
    public sealed class Session
    {
        private readonly SessionOptions m_options;
        private readonly Action<string> m_log;
        private readonly List<string> m_consoleLines = new List<string>();
        private bool m_quit;

        /// <summary>The plug-in assembly loaded, or null when running without one.</summary>
        public Assembly Plugin { get; private set; }

        public SessionOptions Options => m_options;

        /// <summary>True once the session ended (quit, logout, or the game asked to quit).</summary>
        public bool Ended => m_quit || (Game.instance != null && Game.instance.m_shuttingDown) || EngineLoop.QuitRequested;

        private Session(SessionOptions options, Action<string> log)
        {
            m_options = options;
            m_log = log ?? (_ => { });
        }

        /// <summary>Boots the engine stand-in, loads the plug-ins, opens (or creates) the world or joins a server,
        /// places the local player and runs frames until the ground under it is loaded.</summary>
        public static Session Start(SessionOptions options, Action<string> log = null)
        {
            var session = new Session(options, log);
            session.Boot();
            return session;
        }

        private void Boot()
        {
            string data = m_options.DataDir;
            string worlds = Path.Combine(data, "worlds");
            Directory.CreateDirectory(worlds);
            EngineLoop.SetPersistentDataPath(data);
            GameScene.DefineLayers();

            Plugin = m_options.NoPlugin ? null : LoadPluginAssembly();
            var assemblies = new List<Assembly> { typeof(Jotunn.Main).Assembly };
            if (Plugin != null) assemblies.Add(Plugin);
            Chainloader.LoadPlugins(data, assemblies.ToArray());
            EngineLoop.RunFrame(m_options.FrameTime);

            ZNet.s_dataFolder = worlds;
            FejdStartup.s_worldFolder = worlds;
            if (string.IsNullOrEmpty(m_options.Connect))
            {
                ZNet.s_server = true;
                ZNet.s_serverPort = m_options.ServerPort;
                ZNet.s_world = World.LoadWorld(m_options.WorldName, worlds) ?? CreateWorld(worlds);
                m_log("Host: world '" + ZNet.s_world.m_name + "' (seed " + ZNet.s_world.m_seedName + ")");
            }
            else
            {
                ZNet.s_server = false;
                ZNet.s_connectAddress = m_options.Connect;
            }

            GameScene.BuildPrefabs();
            GameScene.LoadGameScene(PrefabManager.InvokeOnVanillaPrefabsAvailable);
            if (!ZNet.instance.IsServer())
            {
                // The client waits (up to 30 s) for the server's world before it places its player; the server
                // answers while it runs frames.
                var waited = System.Diagnostics.Stopwatch.StartNew();
                while (ZNet.instance.GetWorld() == null && waited.Elapsed.TotalSeconds < 30)
                {
                    EngineLoop.RunFrame(m_options.FrameTime);
                    System.Threading.Thread.Sleep(10);
                }
                if (ZNet.instance.GetWorld() == null) throw new InvalidOperationException("no answer from the server at " + m_options.Connect);
                m_log("Host: joined world '" + ZNet.instance.GetWorld().m_name + "'");
            }
            Player player = GameScene.SpawnPlayer(Vector3.zero);
            global::Console.instance.m_lineAdded = m_consoleLines.Add;
            // A session starts as the game does, with dev commands off (the plug-ins may stay loaded from an earlier one).
            Terminal.m_cheat = false;
            // The ground is built on the terrain worker; frames run (up to 30 s) until the player's zone stands.
            var loading = System.Diagnostics.Stopwatch.StartNew();
            while (!ZNetScene.instance.IsAreaReady(player.transform.position) && loading.Elapsed.TotalSeconds < 30)
            {
                EngineLoop.RunFrame(m_options.FrameTime);
                if (!ZNetScene.instance.IsAreaReady(player.transform.position)) System.Threading.Thread.Sleep(2);
            }
            Vector3 at = player.transform.position;
            m_log(string.Format("Host: player at {0:0.0}, {1:0.0}, {2:0.0}", at.x, at.y, at.z));
        }

        private Assembly LoadPluginAssembly()
        {
            string path = m_options.PluginPath ?? Path.Combine(AppContext.BaseDirectory, "RiversAndLakes.dll");
            if (!File.Exists(path))
            {
                if (m_options.PluginPath != null) throw new FileNotFoundException("no plug-in at " + path);
                m_log("Host: no plug-in (RiversAndLakes.dll not found next to the Host)");
                return null;
            }
            string folder = Path.GetDirectoryName(path);
            // The plug-in's own dependencies are looked up beside it.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string candidate = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
            m_log("Host: plug-in " + assembly.GetName().Name + " from " + path);
            return assembly;
        }

        /// <summary>Makes the world through the start screen's new-world dialog.</summary>
        private World CreateWorld(string worlds)
        {
            FejdStartup startup = GameScene.LoadStartScene(worlds);
            EngineLoop.RunFrame(m_options.FrameTime);
            startup.OnWorldNew();
            startup.m_newWorldName.text = m_options.WorldName;
            if (!string.IsNullOrEmpty(m_options.Seed)) startup.m_newWorldSeed.text = m_options.Seed;
            EngineLoop.RunFrame(m_options.FrameTime);
            foreach (string pick in m_options.NewWorldPicks)
            {
                string[] parts = pick.Split('=', 2);
                if (parts.Length < 2 || !Pick(parts[0], parts[1])) throw new InvalidOperationException("the new-world dialog has no drop-down offering '" + pick + "'");
            }
            m_options.NewWorldDialog?.Invoke(startup);
            startup.OnNewWorldDone(false);
            World world = startup.m_world;
            if (world == null) throw new InvalidOperationException("the new-world dialog refused the name '" + m_options.WorldName + "'");
            m_log("Host: created world '" + world.m_name + "'");
            GameScene.Unload();
            EngineLoop.RunFrame(m_options.FrameTime);
            return world;
        }

        // ---- the clock, the keyboard, the mouse and the screen ---------------------------------

        public void Frames(int count)
        {
            for (int i = 0; i < count && !Ended; i++) EngineLoop.RunFrame(m_options.FrameTime);
        }

        /// <summary>Runs a line in the game's console and returns what it printed.</summary>
        public List<string> Console(string line)
        {
            m_consoleLines.Clear();
            global::Console.instance.TryRunCommand(line);
            var printed = new List<string>(m_consoleLines);
            // The console echoes the typed line first.
            if (printed.Count > 0 && printed[0] == line.Trim()) printed.RemoveAt(0);
            m_consoleLines.Clear();
            return printed;
        }

        /// <summary>Presses and releases a key over the next frame.</summary>
        public void Key(string key)
        {
            InputFeed.TapKey(ParseKey(key));
            Frames(1);
        }

        public void Hold(string key) => InputFeed.PressKey(ParseKey(key));

        public void Release(string key) => InputFeed.ReleaseKey(ParseKey(key));

        public void Mouse(float x, float y) => InputFeed.SetMousePosition(x, y);

        public void Click(string button)
        {
            InputFeed.ClickMouse(MouseButton(button));
            Frames(1);
        }

        /// <summary>Clicks the visible button with this label; false when there is none.</summary>
        public bool Button(string label) => Work<Button>(label, button => button.onClick.Invoke);

        /// <summary>Clicks the visible toggle with this label, flipping it; false when there is none.</summary>
        public bool Toggle(string label) => Work<Toggle>(label, toggle => () => toggle.isOn = !toggle.isOn);

        /// <summary>Drags the visible slider with this label to the value (kept in its range); false when there is none.</summary>
        public bool Slider(string label, float value) => Work<Slider>(label, slider => () => slider.value = value);

        /// <summary>Types the text into the visible text field with this label and ends the edit; false when there is none.</summary>
        public bool Type(string label, string text) => Work<InputField>(label, field => () =>
        {
            field.text = text;
            field.onEndEdit.Invoke(field.text);
        });

        /// <summary>Picks the option with this text in the visible drop-down with this label; false when there is none.</summary>
        public bool Pick(string label, string option)
        {
            int Index(IEnumerable<string> options) => options.ToList().FindIndex(o => string.Equals(o, option.Trim(), StringComparison.OrdinalIgnoreCase));
            return Work<Dropdown>(label, d => Index(d.options.Select(o => o.text)) is int i && i >= 0 ? () => d.value = i : null)
                || Work<TMP_Dropdown>(label, d => Index(d.options.Select(o => o.text)) is int i && i >= 0 ? () => d.value = i : null);
        }

        /// <summary>Drags the open colour picker's R, G, B (and A) sliders to these values (0–255); false when none is open.</summary>
        public bool Colour(float[] values)
        {
            bool open = false;
            if (Ended) return false;
            UiInput.Queue(() =>
            {
                foreach (Slider slider in UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.InstanceID))
                {
                    int channel = Array.IndexOf(new[] { "R", "G", "B", "A" }, ControlLabel(slider));
                    if (slider.transform.parent == null || slider.transform.parent.name != "ColorPicker" || channel < 0 || channel >= values.Length) continue;
                    slider.value = values[channel] / 255f;
                    open = true;
                }
            });
            Frames(1);
            return open;
        }

        /// <summary>Works the visible, interactable control of this kind with this label that can take the input (not
        /// null); false when there is none. It is looked up and worked during the next frame's update, as the engine's
        /// event system does.</summary>
        private bool Work<T>(string label, Func<T, Action> input) where T : Selectable
        {
            bool worked = false;
            if (Ended) return false;
            UiInput.Queue(() =>
            {
                foreach (T control in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID))
                {
                    if (!control.isActiveAndEnabled || !control.interactable) continue;
                    if (!string.Equals(ControlLabel(control), label.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    Action action = input(control);
                    if (action == null) continue;
                    action();
                    worked = true;
                    return;
                }
            });
            Frames(1);
            return worked;
        }

        /// <summary>What the screen shows, as text: the UI buttons, controls (label = value) and texts, then the renderers
        /// and their meshes, the player, the clutter near it and the birds.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.InstanceID))
                if (button.isActiveAndEnabled) text.Append("button: ").Append(LabelOf(button.gameObject)).Append('\n');
            foreach (Selectable control in UnityEngine.Object.FindObjectsByType<Selectable>(FindObjectsSortMode.InstanceID))
            {
                (string kind, string value) = control switch
                {
                    Toggle t => ("toggle", t.isOn ? "on" : "off"),
                    Slider s => ("slider", string.Format(CultureInfo.InvariantCulture, "{0:0.###} ({1:0.###} to {2:0.###})", s.value, s.minValue, s.maxValue)),
                    InputField f => ("field", f.text),
                    Dropdown d => ("dropdown", d.captionText?.text + " [" + string.Join(", ", d.options.Select(o => o.text)) + "]"),
                    TMP_Dropdown d => ("dropdown", d.captionText?.text + " [" + string.Join(", ", d.options.Select(o => o.text)) + "]"),
                    _ => (null, null),
                };
                if (kind != null && control.isActiveAndEnabled)
                    text.Append(kind).Append(": ").Append(ControlLabel(control)).Append(" = ").Append(value).Append(control.interactable ? "\n" : " (greyed out)\n");
            }
            foreach (Text label in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.InstanceID))
                if (label.isActiveAndEnabled && label.text.Length > 0 && !InButton(label.transform))
                    text.Append("text: ").Append(label.text.Replace("\n", " | ")).Append('\n');
            foreach (TMP_Text label in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID))
                if (label.isActiveAndEnabled && !string.IsNullOrEmpty(label.text) && !InButton(label.transform))
                    text.Append("text: ").Append(label.text.Replace("\n", " | ")).Append('\n');
            var renderers = new SortedDictionary<string, (int Count, long Vertices, long Triangles)>(StringComparer.Ordinal);
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.InstanceID))
            {
                if (!renderer.enabled) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                string key = renderer.GetType().Name + " " + NameOf(renderer.gameObject) + (mesh != null ? " [" + mesh.name + "]" : "");
                renderers.TryGetValue(key, out var sum);
                renderers[key] = (sum.Count + 1, sum.Vertices + (mesh != null ? mesh.vertexCount : 0),
                    sum.Triangles + (mesh != null ? mesh.triangles.Length / 3 : 0));
            }
            foreach (var pair in renderers)
                text.Append(string.Format("renderer: {0} x{1}, {2} vertices, {3} triangles\n", pair.Key, pair.Value.Count, pair.Value.Vertices, pair.Value.Triangles));
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                Vector3 p = player.transform.position;
                text.Append(string.Format("player: {0:0.0}, {1:0.0}, {2:0.0}\n", p.x, p.y, p.z));
                // The grass and other clutter drawn within 20 m of the player, by the clutter system's kind (or, for
                // copies it did not roll, by name).
                var near = UnityEngine.Object.FindObjectsByType<InstanceRenderer>(FindObjectsSortMode.None).Where(patch => patch.enabled)
                    .GroupBy(patch => ClutterSystem.instance?.m_clutter.FirstOrDefault(kind => kind.m_prefab != null && kind.m_prefab.name == patch.name)?.m_name ?? patch.name)
                    .Select(kind => kind.Key + " x" + kind.Sum(patch => patch.m_positions.Count(blade => new Vector2(blade.x - p.x, blade.z - p.z).magnitude <= 20f)))
                    .OrderBy(kind => kind, StringComparer.Ordinal);
                text.Append("clutter within 20 m of the player: ").Append(string.Join(", ", near)).Append('\n');
            }
            foreach (RandomFlyingBird bird in UnityEngine.Object.FindObjectsByType<RandomFlyingBird>(FindObjectsSortMode.InstanceID))
            {
                Vector3 b = bird.transform.position;
                text.Append(string.Format("bird: {0:0.0}, {1:0.0}, {2:0.0}\n", b.x, b.y, b.z));
            }
            return text.ToString().TrimEnd('\n');
        }

        public void Save()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true);
        }

        /// <summary>Ends the session: the server saves its world, then the world's scene is unloaded. The loaded
        /// plug-ins stay, as in the game, for a next session in this process; <see cref="EngineLoop.Shutdown"/>
        /// ends play.</summary>
        public void Quit()
        {
            if (m_quit) return;
            m_quit = true;
            if (ZNet.instance != null && Game.instance != null && !Game.instance.m_shuttingDown) Game.instance.Logout();
            GameScene.Unload();
            EngineLoop.UnloadScene();
        }

        /// <summary>Runs one input line: a '!' line is the keyboard, mouse, clock or screen; any other line goes to
        /// the console. Returns what to print.</summary>
        public List<string> Execute(string line)
        {
            var output = new List<string>();
            string trimmed = line.Trim();
            if (trimmed.Length == 0) return output;
            if (!trimmed.StartsWith("!"))
            {
                output.AddRange(Console(trimmed));
                return output;
            }
            string[] words = trimmed.Substring(1).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                switch (command)
                {
                    case "frames": Frames(int.Parse(rest)); break;
                    case "key": Key(rest); break;
                    case "hold": Hold(rest); break;
                    case "release": Release(rest); break;
                    case "mouse":
                        string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        Mouse(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case "click": Click(rest); break;
                    case "button":
                        if (!Button(rest)) output.Add("Host: no visible button '" + rest + "'");
                        break;
                    case "toggle":
                        if (!Toggle(rest)) output.Add("Host: no visible toggle '" + rest + "'");
                        break;
                    case "slider":
                        if (!Slider(Label(rest), float.Parse(Value(rest), CultureInfo.InvariantCulture))) output.Add("Host: no visible slider '" + Label(rest) + "'");
                        break;
                    case "type":
                        if (!Type(Label(rest), Value(rest))) output.Add("Host: no visible text field '" + Label(rest) + "'");
                        break;
                    case "pick":
                        if (!Pick(Label(rest), Value(rest))) output.Add("Host: no visible drop-down '" + Label(rest) + "' with the option '" + Value(rest) + "'");
                        break;
                    case "colour":
                        float[] channels = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        if (!Colour(channels)) output.Add("Host: no colour picker is open");
                        break;
                    case "screen": output.Add(Screen()); break;
                    case "save":
                        Save();
                        output.Add("Host: saved");
                        break;
                    case "quit": Quit(); break;
                    default: output.Add("Host: unknown command !" + command); break;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                output.Add("Host: !" + command + " failed: " + e.Message);
            }
            return output;
        }

        // ---- helpers -----------------------------------------------------------------------------

        /// <summary>"LABEL = VALUE": the label, and the value (empty when there is no '=').</summary>
        private static string Label(string rest) => rest.Split('=', 2)[0].Trim();

        private static string Value(string rest) => rest.Contains('=') ? rest.Split('=', 2)[1].Trim() : "";

        /// <summary>Runs the queued input at the frame's update.</summary>
        private sealed class UiInput : MonoBehaviour
        {
            private static readonly Queue<Action> s_queued = new Queue<Action>();
            private static UiInput s_instance;

            public static void Queue(Action input)
            {
                if (s_instance == null) s_instance = new GameObject("HostUiInput").AddComponent<UiInput>();
                s_queued.Enqueue(input);
            }

            private void Update()
            {
                while (s_queued.Count > 0) s_queued.Dequeue()();
            }
        }

        /// <summary>A control's label: a button's as <see cref="LabelOf"/>; else its own text (not the value it shows),
        /// else the text of the row just before it, else of the row just after it (rows holding no other control), else
        /// its name.</summary>
        private static string ControlLabel(Selectable control)
        {
            if (control is Button) return LabelOf(control.gameObject);
            Component shown = control is Dropdown d ? d.captionText : control is TMP_Dropdown t ? t.captionText : control is InputField f ? f.textComponent : null;
            string own = FirstText(control.transform, shown);
            if (own != null) return own;
            Transform parent = control.transform.parent;
            int index = control.transform.GetSiblingIndex();
            foreach (int i in new[] { index - 1, index + 1 })
            {
                if (parent == null || i < 0 || i >= parent.childCount) continue;
                Transform row = parent.GetChild(i);
                if (row.GetComponentInChildren<Selectable>() == null && FirstText(row, null) is string text) return text;
            }
            return control.name;
        }

        private static string FirstText(Transform t, Component skip)
        {
            foreach (Text text in t.GetComponentsInChildren<Text>())
                if (text != skip && text.text.Length > 0) return text.text;
            foreach (TMP_Text text in t.GetComponentsInChildren<TMP_Text>())
                if (text != skip && !string.IsNullOrEmpty(text.text)) return text.text;
            return null;
        }

        private static bool InButton(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Button>() != null) return true;
            return false;
        }

        private static string LabelOf(GameObject go)
        {
            Text text = go.GetComponentInChildren<Text>();
            if (text != null && text.text.Length > 0) return text.text;
            TMP_Text tmp = go.GetComponentInChildren<TMP_Text>();
            if (tmp != null && !string.IsNullOrEmpty(tmp.text)) return tmp.text;
            return go.name;
        }

        private static string NameOf(GameObject go)
        {
            string name = go.name;
            Transform parent = go.transform.parent;
            return parent != null && (name == "Visual" || name == "Terrain") ? ZNetScene.GetPrefabName(parent.gameObject) + "/" + name : ZNetScene.GetPrefabName(go);
        }

        private static int MouseButton(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "left": return 0;
                case "right": return 1;
                case "middle": return 2;
                default: throw new ArgumentException("mouse button must be left, right or middle");
            }
        }

        private static readonly Dictionary<string, KeyCode> s_keyNames = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            { "esc", KeyCode.Escape }, { "enter", KeyCode.Return }, { "ctrl", KeyCode.LeftControl }, { "shift", KeyCode.LeftShift },
            { "alt", KeyCode.LeftAlt }, { "del", KeyCode.Delete }, { "up", KeyCode.UpArrow }, { "down", KeyCode.DownArrow },
            { "left", KeyCode.LeftArrow }, { "right", KeyCode.RightArrow },
        };

        /// <summary>A key by its engine name (A, Escape, F5, Mouse0 …), a digit, or a short name (esc, enter, ctrl, shift …).</summary>
        public static KeyCode ParseKey(string name)
        {
            name = name.Trim();
            if (s_keyNames.TryGetValue(name, out KeyCode named)) return named;
            if (name.Length == 1 && char.IsDigit(name[0])) return (KeyCode)Enum.Parse(typeof(KeyCode), "Alpha" + name);
            if (Enum.TryParse(name, true, out KeyCode key)) return key;
            throw new ArgumentException("unknown key '" + name + "'");
        }
    }
}
