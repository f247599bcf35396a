using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Translates the library's view settings between what Nucleus stores and what the bridge
    /// contract says.
    ///
    /// Nucleus persists the sort and the filters as a list of tokens: Sort_1..4 are the orderings
    /// and Show_Type1..3 are the filters. On the bridge the sort is an enum.
    /// </summary>
    public static class LibraryPreferencesMapper
    {
        /// <summary>
        /// These strings are what profiles hold. Changing one makes stored preferences unreadable.
        /// </summary>
        public const string SortDescending = "Sort_1";
        public const string SortMaxPlayers = "Sort_2";
        public const string SortPlaytime = "Sort_3";
        public const string SortLastPlayed = "Sort_4";

        public const string ShowGamepads = "Show_Type1";
        public const string ShowKeyboard = "Show_Type2";
        public const string ShowMultipleKeyboards = "Show_Type3";

        /// <summary>
        /// Reads the profile's existing preferences. An unrecognised token is ignored.
        /// </summary>
        public static LibraryPreferences FromLegacy(IEnumerable<string> tokens, bool favoritesOnly)
        {
            // A null list means defaults. Tokens are trimmed and matched ignoring case, and null
            // or blank entries are dropped.
            HashSet<string> selected = new HashSet<string>(
                (tokens ?? Enumerable.Empty<string>())
                    .Select(t => (t ?? "").Trim())
                    .Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            // Only one sort is kept. When several are stored, Playtime beats LastPlayed, which
            // beats MaxPlayers, which beats Descending. {"Sort_1","Sort_3"} gives Playtime. No
            // sort token gives Name.
            LibrarySort sort = LibrarySort.Name;
            if (selected.Contains(SortPlaytime))
            {
                sort = LibrarySort.Playtime;
            }
            else if (selected.Contains(SortLastPlayed))
            {
                sort = LibrarySort.LastPlayed;
            }
            else if (selected.Contains(SortMaxPlayers))
            {
                sort = LibrarySort.MaxPlayers;
            }
            else if (selected.Contains(SortDescending))
            {
                sort = LibrarySort.Descending;
            }

            LibraryPreferences preferences = new LibraryPreferences();
            preferences.Sort = sort;
            // Favorites are not a token. The flag passes straight through, and ToLegacy never
            // writes it.
            preferences.FavoritesOnly = favoritesOnly;
            preferences.FilterGamepads = selected.Contains(ShowGamepads);
            preferences.FilterKeyboard = selected.Contains(ShowKeyboard);
            preferences.FilterMultipleKeyboards = selected.Contains(ShowMultipleKeyboards);
            return preferences;
        }

        /// <summary>
        /// Produces the tokens Nucleus persists. Only the selected tokens appear.
        /// </summary>
        public static List<string> ToLegacy(LibraryPreferences preferences)
        {
            List<string> tokens = new List<string>();

            // Name writes no sort token, which FromLegacy reads back as Name, so the round trip
            // holds. preferences must not be null.
            switch (preferences.Sort)
            {
                case LibrarySort.Descending:
                    tokens.Add(SortDescending);
                    break;
                case LibrarySort.MaxPlayers:
                    tokens.Add(SortMaxPlayers);
                    break;
                case LibrarySort.Playtime:
                    tokens.Add(SortPlaytime);
                    break;
                case LibrarySort.LastPlayed:
                    tokens.Add(SortLastPlayed);
                    break;
            }

            if (preferences.FilterGamepads)
            {
                tokens.Add(ShowGamepads);
            }
            if (preferences.FilterKeyboard)
            {
                tokens.Add(ShowKeyboard);
            }
            if (preferences.FilterMultipleKeyboards)
            {
                tokens.Add(ShowMultipleKeyboards);
            }

            return tokens;
        }
    }
}
