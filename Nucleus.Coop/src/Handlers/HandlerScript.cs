using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// The part of a handler's script this host reads, never executes:
    /// its display name, which names the installed files, and its guid
    /// </summary>
    public sealed class HandlerScriptInfo
    {
        public string ExecutableName { get; set; }
        public string GameName { get; set; }
        public string Guid { get; set; }

        /// <summary>
        /// A script only counts as a handler when it names a game, or directly names its executable
        /// </summary>
        public bool IsHandler => !string.IsNullOrEmpty(GameName) || !string.IsNullOrEmpty(ExecutableName);
    }

    /// <summary>
    /// Reads the metadata a handler's script declares, without ever executing it.
    /// A handler is plain JavaScript, so this works from the text alone
    /// </summary>
    public static class HandlerScript
    {
        /// <summary>
        /// Only a line starting with game.&lt;name&gt; = followed by a quoted value matches. Values
        /// split over lines or computed are not seen. The greedy value runs to the line's last
        /// matching quote, and UnquoteValue trims it.
        /// </summary>
        private static readonly Regex Assignment = new Regex(
            @"^\s*game\.(?<name>executablename|gamename|guid)\s*=\s*(?<q>[""'])(?<value>.*)\k<q>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Windows outlaws these in a filename, so they only shape the destination name
        private static readonly char[] InvalidTitleChars = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// ReadAllLines detects a BOM and otherwise reads UTF-8.
        /// </summary>
        public static HandlerScriptInfo ParseFile(string path)
            => Parse(File.ReadAllLines(path));

        public static HandlerScriptInfo Parse(IEnumerable<string> lines)
        {
            var info = new HandlerScriptInfo();
            foreach (var line in lines)
            {
                var match = Assignment.Match(line);
                if (!match.Success) continue;

                var value = UnquoteValue(match.Groups["value"].Value, match.Groups["q"].Value[0]);
                switch (match.Groups["name"].Value.ToLowerInvariant())
                {
                    // The first assignment wins, and later reassignments are ignored.
                    case "executablename": if (info.ExecutableName == null) info.ExecutableName = value; break;
                    case "gamename": if (info.GameName == null) info.GameName = value; break;
                    case "guid": if (info.Guid == null) info.Guid = value; break;
                }

                // Stops once all three are found.
                if (info.ExecutableName != null && info.GameName != null && info.Guid != null)
                    break; // nothing else the scanner reports is needed
            }
            return info;
        }

        /// <summary>
        /// The handler's installed filename: its game name with the characters Windows forbids taken out
        /// </summary>
        public static string ToTitle(string gameName)
        {
            // Null in gives null out, so callers can chain fallbacks with ??.
            if (gameName == null) return null;
            var kept = new List<char>(gameName.Length);
            foreach (var c in gameName)
                if (System.Array.IndexOf(InvalidTitleChars, c) < 0 && !char.IsControl(c))
                    kept.Add(c);

            // Trailing dots go too. "  A:B. " gives "AB".
            var title = new string(kept.ToArray()).Trim().TrimEnd('.').Trim();
            return title.Length == 0 ? null : title;
        }

        // A quoted value ends at its matching quote. A backslash escapes the next one, and nothing else is special
        private static string UnquoteValue(string raw, char quote)
        {
            // The value stops at the first unescaped quote of its own kind. For game.gamename =
            // "a\"b" + "c", the raw value a\"b" + "c becomes a"b.
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '\\') { i++; continue; }
                if (raw[i] == quote) { raw = raw.Substring(0, i); break; }
            }
            return raw.Replace("\\" + quote, quote.ToString()).Replace("\\\\", "\\");
        }
    }
}
