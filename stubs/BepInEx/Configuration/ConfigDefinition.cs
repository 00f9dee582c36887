// Stand-in for a config setting's address: its [section] and key in the .cfg file.
using System;

namespace BepInEx.Configuration
{
    /// <summary>The section and key of one setting; two definitions with the same pair are the same setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        internal ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || section.IndexOfAny(new[] { '[', ']', '\r', '\n' }) >= 0)
                throw new ArgumentException("A config section must be non-empty and hold no brackets or line breaks: " + section);
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\r', '\n' }) >= 0 || key.Trim() != key)
                throw new ArgumentException("A config key must be non-empty, without leading or trailing spaces, and hold no '=' or line breaks: " + key);
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }
}
