using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RiversAndLakes.Api;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// The water generators that other mods register. Each has an id, a display name, a version
    /// and a Generate callback. The list keeps the default generator first.
    /// </summary>
    internal static class WaterGeneratorRegistry
    {
        internal const string DefaultId = "default";
        internal const string DefaultName = "Default Generator";
        internal const int DefaultVersion = 1;
        internal const int MaxNameLength = 48;

        /// <summary>A valid id: 1 to 32 characters of a-z 0-9 _ -.</summary>
        private static readonly Regex ValidId = new Regex("^[a-z0-9_-]{1,32}" + @"\z",
            RegexOptions.CultureInvariant);

        /// <summary>Registered generators, sorted for the list: the default generator first, then
        /// by display name, then by id.</summary>
        internal static IReadOnlyList<Entry> All
        {
            get { lock (s_lock) return s_all; }
        }

        /// <summary>The registered generator with this id, compared ignoring case; null when there
        /// is none.</summary>
        internal static Entry Find(string id)
        {
            // Null and empty ids are never registered, so they return null here without a scan.
            if (string.IsNullOrEmpty(id))
                return null;
            // Registered ids hold only lowercase characters, so ignoring case lets "Default" find
            // "default".
            foreach (var entry in All)
                if (string.Equals(entry.Id, id,
                                  StringComparison.OrdinalIgnoreCase))
                    return entry;
            return null;
        }

        /// <summary>Validates and adds a generator: the id must be valid and not yet registered,
        /// and Generate must not be null. The display name is collapsed, trimmed and capped at
        /// MaxNameLength, falling back to the id. Sets problem to why it refused and returns
        /// false.</summary>
        internal static bool TryRegister(WaterGenerator generator,
                                         out string problem)
        {
            problem = null;
            if (generator == null)
            {
                problem = "the generator is null";
                return false;
            }
            // Id and Generate are each read once, so the values checked are the values stored even
            // if the getters return something different later.
            string id = generator.Id;
            Action<WaterGeneratorContext> generate = generator.Generate;
            if (id == null || !ValidId.IsMatch(id))
            {
                problem = "the id \"" + id +
                          "\" is not 1 to 32 characters of a-z 0-9 _ -";
                return false;
            }
            if (generate == null)
            {
                problem = "Generate is null";
                return false;
            }
            // Runs of control characters and whitespace become one space, e.g. "  Big\n\tRivers "
            // becomes "Big Rivers".
            string name = Regex.Replace(generator.DisplayName ?? string.Empty,
                                        @"[\p{C}\s]+", " ").Trim();
            // TrimEnd drops a space left at the cut, so the stored name can be shorter than 48
            // characters.
            if (name.Length > MaxNameLength)
                name = name.Substring(0, MaxNameLength).TrimEnd();
            lock (s_lock)
            {
                // The duplicate check and the add share one lock, so two threads registering the
                // same id cannot both succeed.
                if (s_registered.Any(entry => entry.Id == id))
                {
                    problem = "a generator with the id \"" + id + "\" is already registered";
                    return false;
                }
                // A negative version is stored as 0.
                s_registered.Add(new Entry
                {
                    Id = id,
                    DisplayName = name.Length > 0 ? name : id,
                    Version = Math.Max(0, generator.Version),
                    SupportsNewLandOnly = generator.SupportsNewLandOnly,
                    Generate = generate
                });
                // A new sorted list is built instead of sorting in place, so snapshots already
                // handed out never change. The default generator goes first whatever its name.
                // Equal names are ordered by id.
                s_all = s_registered
                    .OrderBy(entry => entry.Id == DefaultId ? 0 : 1)
                    .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => entry.Id, StringComparer.Ordinal)
                    .ToList()
                    .AsReadOnly();
            }
            return true;
        }

        private static readonly object s_lock = new object();
        private static readonly List<Entry> s_registered = new List<Entry>();
        private static IReadOnlyList<Entry> s_all = new List<Entry>().AsReadOnly();

        internal sealed class Entry
        {
            internal string Id;
            internal string DisplayName;
            internal int Version;
            internal bool SupportsNewLandOnly;
            internal Action<WaterGeneratorContext> Generate;
        }
    }
}
