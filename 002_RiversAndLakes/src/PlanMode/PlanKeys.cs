/*
 * Turns the Keys section of the plugin's config into key bindings that plan mode code can poll.
 * BindConfig creates the config entries and tracks them. Refresh then parses every entry into
 * Chord objects. It runs again whenever any entry changes, and each run raises Version and logs
 * chords that collide. At poll time, Binding.Pressed tests its chords against the current Unity
 * Input state. PressedChord then refuses a chord when a longer chord on the same key, from a
 * binding whose scope overlaps, matched in the same frame. Chords stay unbound, and never match,
 * until BindConfig has run. A separate Harmony postfix adds a console command that toggles plan
 * mode.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    // Plan mode's keyboard.
    //
    // Every key used in plan mode is bound here, in the cfg's Keys section, one place. Each binding holds its own
    // keys, and it may hold TWO keys, the primary and a second one. Modifiers count what is held at the press,
    // Left and Right of one alike, and a modifier among several is what tells overlapping bindings apart, so
    // Ctrl+Z and Ctrl+Shift+Z never clash. Bindings that share a key within the same scope are logged as a warning.
    internal static class PlanKeys
    {
        // Every binding, on screen, with its keys: the Keys settings tab and the hints wording, read from here.
        internal sealed class Binding
        {
            /// <summary>
            /// Shown in place of keys when the binding has none (Spoken). It also names the binding
            /// in the collision warning and in the second key's description.
            /// </summary>
            public readonly string Title;
            /// <summary>
            /// Decides which other bindings this one can clash with, both for the warning in
            /// Refresh and for the outranking test in PressedChord.
            /// </summary>
            public readonly Scope Scope;

            // A Ctrl-exclusive binding does not fire while a Ctrl it did not ask for is held.
            public readonly bool CtrlExclusive;
            /// <summary>
            /// The primary chord always exists; it stays unbound (Main None) until Parse fills it
            /// from the config.
            /// </summary>
            private readonly Chord _first = new Chord();
            /// <summary>
            /// Null unless the constructor was asked for a second key; every use checks for null
            /// first.
            /// </summary>
            private readonly Chord _second;
            /// <summary>
            /// Cached display parts of the chord in use; Parse sets it back to null so the next
            /// read rebuilds it.
            /// </summary>
            private string[] _caps;

            /// <summary>
            /// Each chord gets this binding as Owner. Matches reads Owner for CtrlExclusive, and
            /// Refresh and PressedChord read it for Scope and Title.
            /// </summary>
            public Binding(string title, Scope scope, bool second, bool ctrlExclusive = false)
            {
                Title = title;
                Scope = scope;
                CtrlExclusive = ctrlExclusive;
                _first.Owner = this;
                if (second)
                {
                    _second = new Chord { Owner = this };
                }
            }

            internal Chord First { get { return _first; } }
            internal Chord Second { get { return _second; } }
            public bool Bound { get { return _first.Bound || (_second != null && _second.Bound); } }
            /// <summary>
            /// A press counts when either chord passes PressedChord, which adds the Ctrl/Alt
            /// blocking and the outranking check. Held below only needs the main key and the asked
            /// modifiers to be held, with neither check, so an extra Alt held does not stop it.
            /// </summary>
            public bool Pressed() { return PressedChord(_first) || (_second != null && PressedChord(_second)); }
            public bool Held() { return _first.Matches(false) || (_second != null && _second.Matches(false)); }

            public string[] Caps
            {
                get
                {
                    if (_caps == null)
                    {
                        var list = new List<string>();
                        // Only one chord is shown: the first if bound, else the second. For
                        // example, Redo with its primary key cleared shows Ctrl+Shift+Z.
                        Chord now = _first.Bound ? _first : (_second != null && _second.Bound ? _second : null);
                        if (now == null)
                        {
                            // An unbound binding caches an empty array, so Text is "" and Spoken
                            // falls back to Title.
                            return _caps = new string[0];
                        }
                        now.Caps(list);
                        _caps = list.ToArray();
                    }
                    return _caps;
                }
            }

            public string Text { get { return string.Join("+", Caps); } }
            /// <summary>
            /// Example: with Undo on Ctrl+Z, Spoken is "Ctrl+Z", InParens " (Ctrl+Z)" and OrPress "
            /// or press Ctrl+Z"; unbound, they give "Undo", "" and "".
            /// </summary>
            public string Spoken { get { return Bound ? Text : Title; } }
            public string InParens { get { return Bound ? " (" + Text + ")" : ""; } }
            public string OrPress { get { return Bound ? " or press " + Text : ""; } }

            internal void Parse(KeyboardShortcut first, KeyboardShortcut? second)
            {
                _first.Parse(first);
                // A null second shortcut leaves the second chord as it was; a binding without a
                // second chord ignores one passed in.
                if (_second != null && second.HasValue)
                {
                    _second.Parse(second.Value);
                }
                // Cleared after both chords are parsed, so Caps reflects the new keys on its next
                // read.
                _caps = null;
            }
        }

        internal enum Scope
        {
            Always, Select, Draw
        }

        // One key and its modifiers.
        internal sealed class Chord
        {
            /// <summary>
            /// KeyCode.None means unbound, which is also the field's default, so a chord that was
            /// never parsed never matches.
            /// </summary>
            public KeyCode Main;
            public bool Ctrl, Shift, Alt;
            /// <summary>
            /// Extra modifiers other than Ctrl, Shift and Alt, all of which must be held for
            /// Matches to succeed; they are compared by exact KeyCode, with no keypad twin.
            /// </summary>
            public KeyCode[] Others = new KeyCode[0];
            public Binding Owner;

            public bool Bound { get { return Main != KeyCode.None; } }
            /// <summary>
            /// The number of modifiers, main key excluded; Outranks uses it, so Ctrl+Shift+Z (2)
            /// can outrank Ctrl+Z (1).
            /// </summary>
            public int Count { get { return (Ctrl ? 1 : 0) + (Shift ? 1 : 0) + (Alt ? 1 : 0) + Others.Length; } }

            // Ctrl, Shift and Alt become flags, Left and Right alike; any other modifier is kept in Others, unless
            // it is the main key itself.
            public void Parse(KeyboardShortcut shortcut)
            {
                Main = shortcut.MainKey;
                // Flags are reset and Others rebuilt on every call, so a reparse never keeps
                // modifiers from the old shortcut.
                Ctrl = Shift = Alt = false;
                var others = new List<KeyCode>();
                foreach (KeyCode mod in shortcut.Modifiers)
                {
                    switch (mod)
                    {
                        case KeyCode.LeftControl: case KeyCode.RightControl:
                            Ctrl = true;
                            break;
                        case KeyCode.LeftShift: case KeyCode.RightShift:
                            Shift = true;
                            break;
                        case KeyCode.LeftAlt: case KeyCode.RightAlt:
                            Alt = true;
                            break;
                        default:
                            // Drops None, repeats and the main key itself, so Others holds each
                            // extra key once.
                            if (mod != KeyCode.None && mod != Main && !others.Contains(mod))
                            {
                                others.Add(mod);
                            }
                            break;
                    }
                }
                Others = others.ToArray();
            }

            /// <summary>
            /// With down true, the main key or its keypad twin must have gone down this frame; with
            /// false, it only has to be held. Either way every asked modifier must be held, on
            /// either side.
            /// </summary>
            public bool Matches(bool down)
            {
                if (!Bound || !(down ? AnyDown(Main) : AnyHeld(Main)))
                {
                    return false;
                }
                if (Ctrl && !CtrlHeld() || (Shift && !ShiftHeld()) || (Alt && !AltHeld()))
                {
                    return false;
                }
                // Only presses get this blocking test. Shift is never blocked, so Narrower on "-"
                // still fires with Shift held. Since the tools are Ctrl-exclusive, Ctrl+1 does not
                // fire the Select tool. A main key that is itself Ctrl or Alt does not block
                // itself.
                if (down)
                {
                    // An Alt not asked for, or a Ctrl not asked for on a Ctrl-exclusive binding, blocks the press.
                    if (((!Ctrl && Owner.CtrlExclusive && !IsCtrl(Main) && CtrlHeld())) || (!Alt && !IsAlt(Main) && AltHeld()))
                    {
                        return false;
                    }
                }
                // Extra modifiers are checked last, held state only, whether or not down is asked.
                foreach (KeyCode other in Others)
                {
                    if (!Input.GetKey(other))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// True when this chord strictly extends other: the same main key or its keypad twin,
            /// more modifiers, and every modifier of other present here too. Example: Ctrl+Shift+Z
            /// outranks Ctrl+Z. Ctrl+Y does not (different main key), and Shift+Z does not (it
            /// lacks Ctrl).
            /// </summary>
            public bool Outranks(Chord other)
            {
                if (!SameMain(other) || Count <= other.Count)
                {
                    return false;
                }
                if ((other.Ctrl && !Ctrl) || (other.Shift && !Shift) || (other.Alt && !Alt))
                {
                    return false;
                }
                foreach (KeyCode key in other.Others)
                {
                    if (System.Array.IndexOf(Others, key) < 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Exact collision test for Refresh: both bound, identical flags, the same set of
            /// Others, and the same main key up to its keypad twin, so 1 and Num 1 count as equal.
            /// </summary>
            public bool SameAs(Chord other)
            {
                if (!Bound || !other.Bound || Ctrl != other.Ctrl || Shift != other.Shift || Alt != other.Alt)
                {
                    return false;
                }
                if (Others.Length != other.Others.Length)
                {
                    return false;
                }
                foreach (KeyCode key in other.Others)
                {
                    if (System.Array.IndexOf(Others, key) < 0)
                    {
                        return false;
                    }
                }
                return SameMain(other);
            }

            private bool SameMain(Chord other)
            {
                // Checked both ways because Twin only maps main-row keys to keypad keys, never
                // back.
                return Main == other.Main || Twin(Main) == other.Main || Twin(other.Main) == Main;
            }

            /// <summary>
            /// Parts are added as Ctrl, Shift, Alt, then the Others, then the main key, giving for
            /// example Ctrl, Shift, Z.
            /// </summary>
            public void Caps(List<string> into)
            {
                if (Ctrl) { into.Add("Ctrl"); }
                if (Shift) { into.Add("Shift"); }
                if (Alt) { into.Add("Alt"); }
                foreach (KeyCode other in Others)
                {
                    into.Add(KeyName(other));
                }
                into.Add(KeyName(Main));
            }
        }

        /// <summary>
        /// Every chord of every tracked binding, second chords included, in registration order;
        /// Refresh scans its pairs and PressedChord scans it for outranking chords.
        /// </summary>
        private static readonly List<Chord> s_chords = new List<Chord>();
        /// <summary>
        /// One tuple per tracked binding, holding its config entries; Refresh reads their current
        /// values from here.
        /// </summary>
        private static readonly List<(ConfigEntry<KeyboardShortcut> First, ConfigEntry<KeyboardShortcut> Second, Binding Binding)> s_entries =
            new List<(ConfigEntry<KeyboardShortcut>, ConfigEntry<KeyboardShortcut>, Binding)>();

        // Redo holds a second key, Ctrl+Shift+Z beside Ctrl+Y.
        public static readonly Binding Undo = new Binding("Undo", Scope.Always, false);
        /// <summary>
        /// second: true gives Redo its second chord, which Bind fills from the RedoSecondKey entry.
        /// </summary>
        public static readonly Binding Redo = new Binding("Redo", Scope.Always, second: true);

        // Overlay view cycles Both / Schematic / Final.
        public static readonly Binding OverlayView = new Binding("Overlay view", Scope.Always, false);

        /// <summary>
        /// The trailing true makes the three tool bindings Ctrl-exclusive.
        /// </summary>
        public static readonly Binding SelectTool = new Binding("Select tool", Scope.Always, false, true);
        public static readonly Binding RiverTool = new Binding("River tool", Scope.Always, false, true);
        public static readonly Binding LakeShoreTool = new Binding("Lake shore tool", Scope.Always, false, true);
        /// <summary>
        /// Listed Select, River, Lake shore, the order of their default keys 1, 2 and 3.
        /// </summary>
        public static readonly Binding[] Tools = { SelectTool, RiverTool, LakeShoreTool };

        // Selects every knot or shore point of the selected body.
        public static readonly Binding SelectAllKnots = new Binding("Select all", Scope.Select, false);

        // Delete and Backspace are one binding.
        public static readonly Binding DeleteKnot = new Binding("Delete", Scope.Select, true);
        /// <summary>
        /// Select scope: these can clash with Always bindings and each other, never with Draw ones.
        /// </summary>
        public static readonly Binding WidthDown = new Binding("Narrower", Scope.Select, false);
        public static readonly Binding WidthUp = new Binding("Wider", Scope.Select, false);
        public static readonly Binding LevelUp = new Binding("Raise", Scope.Select, false);
        public static readonly Binding LevelDown = new Binding("Lower", Scope.Select, false);

        /// <summary>
        /// Apply and Finish both default to Return; Select and Draw scopes never overlap, so
        /// Refresh does not warn about them.
        /// </summary>
        public static readonly Binding Apply = new Binding("Apply", Scope.Select, false);

        // Finishes the river or lake shore being drawn, or a river's end being extended.
        public static readonly Binding FinishDrawing = new Binding("Finish", Scope.Draw, false);

        // Removes the last knot or shore point while drawing or extending.
        public static readonly Binding RemoveLastKnot = new Binding("Remove last", Scope.Draw, false);

        // Camera: hold to glide level over the ground.
        public static readonly Binding GlideForward = new Binding("Glide forward", Scope.Always, false);
        public static readonly Binding GlideBack = new Binding("Glide back", Scope.Always, false);

        // Toggles the mode itself; its entry is the plugin's own.
        public static readonly Binding TogglePlanMode = new Binding("Plan mode", Scope.Always, false);

        /// <summary>
        /// Rises by one on each Refresh, so a value built from these keys can be compared against
        /// it to tell that the keys were re-read.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Must run before any binding can match, since chords stay unbound until Refresh parses
        /// them. Clearing both lists first keeps a repeated call from tracking bindings twice.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            s_entries.Clear();
            s_chords.Clear();
            // Starts at 100 and drops by one per config entry, second keys included, so entries
            // get distinct, falling Order values in the sequence of these calls.
            var order = 100;
            Bind(config, ref order, Undo, "Undo", Key(KeyCode.Z, KeyCode.LeftControl), "Undo the last change.");
            Bind(config, ref order, Redo, "Redo", Key(KeyCode.Y, KeyCode.LeftControl), "Redo the change undone last.",
                secondName: "RedoSecondKey", secondKey: Key(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift));
            Bind(config, ref order, OverlayView, "OverlayView", Key(KeyCode.Tab),
                "Cycle the overlay: Both / Schematic / Final.");
            Bind(config, ref order, SelectTool, "SelectTool", Key(KeyCode.Alpha1), "The Select tool.");
            Bind(config, ref order, RiverTool, "RiverTool", Key(KeyCode.Alpha2), "The River tool.");
            Bind(config, ref order, LakeShoreTool, "LakeShoreTool", Key(KeyCode.Alpha3), "The Lake shore tool.");
            Bind(config, ref order, SelectAllKnots, "SelectAllKnots", Key(KeyCode.A, KeyCode.LeftControl),
                "Select all knots / shore points of the selected body.");
            Bind(config, ref order, DeleteKnot, "DeleteKnot", Key(KeyCode.Delete), "Delete the selected knots / shore points.",
                secondName: "DeleteKnotSecondKey", secondKey: Key(KeyCode.Backspace));
            Bind(config, ref order, WidthDown, "WidthDown", Key(KeyCode.Minus),
                "Narrow the selected river knots (none selected: the river's width; Shift held: finer).");
            Bind(config, ref order, WidthUp, "WidthUp", Key(KeyCode.Equals),
                "Widen the selected river knots (none selected: the river's width; Shift held: finer).");
            Bind(config, ref order, LevelUp, "LevelUp", Key(KeyCode.PageUp), "Raise the selected knots' level, or a lake's level.");
            Bind(config, ref order, LevelDown, "LevelDown", Key(KeyCode.PageDown), "Lower the selected knots' level, or a lake's level.");
            Bind(config, ref order, Apply, "Apply", Key(KeyCode.Return), "Apply the changes (the header's Apply button).");
            Bind(config, ref order, FinishDrawing, "FinishDrawing", Key(KeyCode.Return),
                "Finish the river or lake shore being drawn, or a river's end being extended.");
            Bind(config, ref order, RemoveLastKnot, "RemoveLastKnot", Key(KeyCode.Backspace), "While drawing or extending: remove the last knot / shore point.");
            Bind(config, ref order, GlideForward, "GlideForward", Key(KeyCode.E), "Hold: glide forward level over the ground.");
            Bind(config, ref order, GlideBack, "GlideBack", Key(KeyCode.Q), "Hold: glide back level over the ground.");
            // Not created here: the entry comes from Plugin.PlanModeKey. Track skips it when that
            // is null, and TogglePlanMode then stays unbound.
            Track(Plugin.PlanModeKey, null, TogglePlanMode);
            // One Refresh after all entries are tracked parses every binding and runs the
            // collision check once.
            Refresh();
        }

        private static KeyboardShortcut Key(KeyCode main, params KeyCode[] modifiers)
        {
            return new KeyboardShortcut(main, modifiers);
        }

        /// <summary>
        /// secondKey is only read when secondName is given; without secondName no second entry is
        /// made, even for a binding that has a second chord.
        /// </summary>
        private static void Bind(ConfigFile config, ref int order, Binding binding, string name, KeyboardShortcut key,
            string description, string secondName = null, KeyboardShortcut secondKey = default(KeyboardShortcut))
        {
            ConfigEntry<KeyboardShortcut> first = config.Bind(
                "Keys", name, key,
                new ConfigDescription(
                    description + " Plan mode only. Modifiers: Left/Right of Ctrl, Shift or Alt are alike. " +
                    "Avoid the game's own keys that still work in plan mode (map, chat, menu, the free-fly keys).",
                    null, new ConfigurationManagerAttributes { Order = order-- }));
            // The second entry takes the next, lower Order, so it sits right after its primary.
            ConfigEntry<KeyboardShortcut> second = secondName == null ? null : config.Bind(
                "Keys", secondName, secondKey,
                new ConfigDescription(
                    "A second key for " + binding.Title.ToLowerInvariant() + ". Plan mode only. " +
                    "Modifiers: Left/Right of Ctrl, Shift or Alt are alike. Avoid the game's own keys that still " +
                    "work in plan mode (map, chat, menu, the free-fly keys).",
                    null, new ConfigurationManagerAttributes { Order = order-- }));
            Track(first, second, binding);
        }

        /// <summary>
        /// Also subscribes Refresh to each entry's SettingChanged, so editing any one key re-parses
        /// all bindings and re-checks every pair.
        /// </summary>
        private static void Track(ConfigEntry<KeyboardShortcut> first, ConfigEntry<KeyboardShortcut> second, Binding binding)
        {
            if (first == null)
            {
                return;
            }
            s_entries.Add((first, second, binding));
            s_chords.Add(binding.First);
            if (binding.Second != null)
            {
                s_chords.Add(binding.Second);
            }
            first.SettingChanged += (sender, args) => Refresh();
            if (second != null)
            {
                second.SettingChanged += (sender, args) => Refresh();
            }
        }

        private static void Refresh()
        {
            // A binding with no second entry gets a null second shortcut, which leaves its second
            // chord untouched.
            foreach (var entry in s_entries)
            {
                entry.Binding.Parse(entry.First.Value, entry.Second == null ? (KeyboardShortcut?)null : entry.Second.Value);
            }
            Version++;
            // Each unordered pair is visited once (j starts after i), so a clash is logged once,
            // with the names in registration order. For example, setting Glide forward to Tab logs
            // that Overlay view and Glide forward share Tab.
            for (int i = 0; i < s_chords.Count; i++)
            {
                for (int j = i + 1; j < s_chords.Count; j++)
                {
                    Chord a = s_chords[i];
                    Chord b = s_chords[j];
                    // Chords of the same binding are skipped, so a binding whose two keys are
                    // equal never warns.
                    if (a.Owner == b.Owner || !Overlap(a.Owner.Scope, b.Owner.Scope) || !a.SameAs(b))
                    {
                        continue;
                    }
                    Plugin.Log?.LogWarning("[Keys] " + a.Owner.Title + " and " + b.Owner.Title +
                        " share the key " + string.Join("+", CapsOf(a)) + ": one press does both.");
                }
            }
        }

        /// <summary>
        /// Builds the parts fresh, rather than reading the owner's cached Caps, which show only its
        /// first bound chord and not necessarily the one that clashed.
        /// </summary>
        private static string[] CapsOf(Chord chord)
        {
            var caps = new List<string>();
            chord.Caps(caps);
            return caps.ToArray();
        }

        // Scope Always bindings share every mode; anything else only shares with itself.
        private static bool Overlap(Scope a, Scope b)
        {
            // So Backspace can be both Delete's second key (Select) and Remove last (Draw) without
            // a warning, while every Always binding is checked against all others.
            return a == Scope.Always || b == Scope.Always || a == b;
        }

        // True where the chord was pressed, and no other binding that could be active now has a chord that this one
        // extends with modifiers, and was pressed too, which tells Ctrl+Z from Ctrl+Shift+Z.
        private static bool PressedChord(Chord chord)
        {
            if (!chord.Matches(true))
            {
                return false;
            }
            // Example: pressing Ctrl+Shift+Z makes Undo's Ctrl+Z match, since Shift is never
            // blocked. But Redo's second chord outranks it and matches too, so Undo's press is
            // refused and only Redo fires.
            foreach (Chord other in s_chords)
            {
                if (other == chord || !Overlap(other.Owner.Scope, chord.Owner.Scope) || !other.Outranks(chord))
                {
                    continue;
                }
                if (other.Matches(true))
                {
                    return false;
                }
            }
            return true;
        }

        // Left or Right of either modifier.
        private static bool CtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        private static bool ShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool AltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Lets a chord whose main key is Ctrl itself count as pressed while Ctrl is down.
        /// </summary>
        private static bool IsCtrl(KeyCode key)
        {
            return key == KeyCode.LeftControl || key == KeyCode.RightControl;
        }

        private static bool IsAlt(KeyCode key)
        {
            return key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        /// <summary>
        /// True when the main key or its keypad twin went down this frame; keys without a twin
        /// check only themselves.
        /// </summary>
        private static bool AnyDown(KeyCode key)
        {
            KeyCode twin = Twin(key);
            return Input.GetKeyDown(key) || (twin != KeyCode.None && Input.GetKeyDown(twin));
        }

        private static bool AnyHeld(KeyCode key)
        {
            KeyCode twin = Twin(key);
            return Input.GetKey(key) || (twin != KeyCode.None && Input.GetKey(twin));
        }

        // The number keys, Enter, minus and equals twin the keypad's.
        private static KeyCode Twin(KeyCode key)
        {
            // The keypad codes run from Keypad0 in the same order as Alpha0 onward, so Alpha3 maps
            // to Keypad0 + 3, which is Keypad3.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return KeyCode.Keypad0 + (key - KeyCode.Alpha0);
            }
            switch (key)
            {
                case KeyCode.Return: return KeyCode.KeypadEnter;
                case KeyCode.Minus: return KeyCode.KeypadMinus;
                case KeyCode.Equals: return KeyCode.KeypadPlus;
            }
            // Keypad keys and every unlisted key have no twin, so a chord on Num 1 fires only on
            // Num 1.
            return KeyCode.None;
        }

        /// <summary>
        /// Display name for a key: the digit row gives the bare digit, keypad keys a Num prefix,
        /// and left and right modifiers one shared name. Anything not listed falls back to the enum
        /// name, for example KeyCode.Tab gives Tab.
        /// </summary>
        public static string KeyName(KeyCode key)
        {
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Example: Alpha7 is 7 past Alpha0, giving '0' + 7, the character 7.
                return "" + (char)('0' + (key - KeyCode.Alpha0));
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return "Num " + (char)('0' + (key - KeyCode.Keypad0));
            }
            switch (key)
            {
                case KeyCode.Return: return "Enter";
                case KeyCode.KeypadEnter: return "Num Enter";
                case KeyCode.KeypadPlus: return "Num +";
                case KeyCode.KeypadMinus: return "Num -";
                case KeyCode.KeypadMultiply: return "Num *";
                case KeyCode.KeypadDivide: return "Num /";
                case KeyCode.KeypadPeriod: return "Num .";
                case KeyCode.PageUp: return "PgUp";
                case KeyCode.PageDown: return "PgDn";
                case KeyCode.Delete: return "Del";
                case KeyCode.Insert: return "Ins";
                case KeyCode.Escape: return "Esc";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.Plus: return "+";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.Backslash: return "\\";
                case KeyCode.BackQuote: return "`";
                case KeyCode.UpArrow: return "Up";
                case KeyCode.DownArrow: return "Down";
                case KeyCode.LeftArrow: return "Left";
                case KeyCode.RightArrow: return "Right";
                case KeyCode.Mouse0: return "LMB";
                case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            }
            return key.ToString();
        }
    }

    // The F9 console command that toggles plan mode: the free-fly overview camera and the planning menu.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class PlanModeCommands
    {
        // Registered once, however often the terminal is initialised.
        private static bool s_registered;

        /// <summary>
        /// Harmony runs this after every Terminal.InitTerminal call.
        /// </summary>
        private static void Postfix()
        {
            if (s_registered)
            {
                return;
            }
            // Set before the command is created, so later initialisations return at the check
            // above.
            s_registered = true;
            // The created command object is not stored here. Its third argument runs on each use
            // of the command and passes the console context to
            // PlanModeController.ToggleViaConsole.
            new Terminal.ConsoleCommand("riversandlakes", "[RiversAndLakes] toggle water plan mode (free-fly overview camera + planning menu)",
                (Terminal.ConsoleEventArgs args) =>
                {
                    PlanModeController.ToggleViaConsole(args.Context);
                });
        }
    }
}
