/*
 * Parses free text into a list of ids and checks whether an id is in such a list. Parse cuts the
 * text on commas, semicolons and whitespace, so "a, b;c" gives three entries and null or empty
 * text gives an empty list. Contains passes the queried id and each entry through Split and
 * matches platform and user ignoring case. So "Steam_42" and "42" are the same id, and so are
 * "steam_7" and "STEAM_7".
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Parses and checks a list of allowed ids. Ids have the form
    /// "Platform_UserId"; an id without a letters-only platform prefix
    /// belongs to <see cref="DefaultPlatform"/>.
    /// </summary>
    public static class AccessList
    {
        public const string DefaultPlatform = "Steam";

        public static List<string> Parse(string text)
        {
            List<string> entries = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return entries;
            }
            char[] separators = { ',', ';', ' ', '\t', '\r', '\n' };
            string[] parts = text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    entries.Add(trimmed);
                }
            }
            return entries;
        }

        public static bool Contains(IReadOnlyList<string> entries, string id)
        {
            if (entries == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            string wantedPlatform;
            string wantedUser;
            Split(id.Trim(), out wantedPlatform, out wantedUser);
            for (int i = 0; i < entries.Count; i++)
            {
                // Blank entries are skipped rather than compared.
                if (string.IsNullOrWhiteSpace(entries[i]))
                {
                    continue;
                }
                string platform;
                string user;
                Split(entries[i].Trim(), out platform, out user);
                if (string.Equals(wantedPlatform, platform, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(wantedUser, user, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits into platform and user id. The platform prefix must be letters
        /// only, so a plain numeric id comes back under the default platform.
        /// </summary>
        public static void Split(string id, out string platform, out string user)
        {
            int split = id.IndexOf('_');
            // The underscore must have text on both sides, so "_x" and "abc_" stay whole under the
            // default platform.
            if (split > 0 && split < id.Length - 1)
            {
                bool letters = true;
                // Any non-letter before the underscore makes the whole id the user part. For
                // example, "12_ab" gives the default platform and user "12_ab".
                for (int i = 0; letters && i < split; i++)
                {
                    letters = (id[i] >= 'a' && id[i] <= 'z') || (id[i] >= 'A' && id[i] <= 'Z');
                }
                if (letters)
                {
                    platform = id.Substring(0, split);
                    user = id.Substring(split + 1);
                    return;
                }
            }
            platform = DefaultPlatform;
            user = id;
        }
    }
}
