// Stand-in for a plug-in's settings file: a real .cfg text file of [sections], descriptions and "key = value".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file. Binding a setting takes its value from the file (or the default), and the file is
    /// rewritten whenever a setting is added or changes. Lines of the file that no setting has bound yet are
    /// kept and written back unchanged.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly string _path;
        private int _quiet;

        /// <summary>Opens the file at <paramref name="configPath"/>, reading it if it exists.</summary>
        /// <param name="saveOnInit">Write the file at once (creating it) rather than at the first bind.</param>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath))
                throw new ArgumentNullException(nameof(configPath));
            _path = Path.GetFullPath(configPath);
            Read();
            if (saveOnInit)
                Save();
        }

        /// <summary>Binds a setting described by a plain text.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds the setting [section] key: its value is the one in the file if it reads as a
        /// <typeparamref name="T"/> (clamped to the accepted values), else the default. Binding the same
        /// setting again returns the entry bound first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Config settings of type {typeof(T).Name} are not supported.");
            var definition = new ConfigDefinition(section, key);
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                        return same;
                    throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}.");
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries.Add(definition, entry);
                _order.Add(definition);
                _quiet++;
                try
                {
                    if (_orphans.TryGetValue(definition, out string text) && entry.TrySetSerializedValue(text))
                        _orphans.Remove(definition);
                }
                finally
                {
                    _quiet--;
                }
                Save();
                return entry;
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> snapshot;
            lock (_lock)
            {
                snapshot = _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList();
            }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Raised after any setting of this file has changed to a different value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            lock (_lock)
            {
                if (_quiet == 0)
                    Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Read()
        {
            if (!File.Exists(_path))
                return;
            string section = null;
            foreach (string raw in File.ReadAllLines(_path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || string.IsNullOrEmpty(section))
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                try
                {
                    _orphans[new ConfigDefinition(section, key)] = value;
                }
                catch (ArgumentException)
                {
                    // A line no setting could have written is passed over.
                }
            }
        }

        /// <summary>Writes every bound setting and every line not yet bound, grouped by section.</summary>
        private void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigDefinition definition in _order)
            {
                ConfigEntryBase entry = _entries[definition];
                var block = new StringBuilder();
                foreach (string line in entry.Description.Description.Replace("\r", string.Empty).Split('\n'))
                {
                    if (line.Length > 0)
                        block.Append("## ").Append(line).AppendLine();
                }
                block.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                block.Append("# Default value: ").Append(TomlConverter.Serialize(entry.DefaultValue, entry.SettingType)).AppendLine();
                if (entry.Description.AcceptableValues != null)
                    block.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                else if (entry.SettingType.IsEnum)
                    block.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).AppendLine();
                block.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                Section(sections, definition.Section).Add(block.ToString());
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans)
            {
                Section(sections, orphan.Key.Section).Add(orphan.Key.Key + " = " + orphan.Value + Environment.NewLine);
            }

            var text = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (string block in section.Value)
                    text.Append(block).AppendLine();
            }
            string directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
        }

        private static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            if (!sections.TryGetValue(name, out List<string> list))
                sections.Add(name, list = new List<string>());
            return list;
        }
    }

    /// <summary>The setting that changed, for <see cref="ConfigFile.SettingChanged"/>.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }
}
