/*
 * Turns the launcher's stored playtime and last-played text into seconds and UTC times. Each
 * parser tries strict forms first and looser ones after, and the first form that reads the text
 * wins. Blank or unreadable input gives 0 or null instead of throwing, so a bad csv cell never
 * stops loading.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Parses the playtime/last-played values the launcher stores as csv
    /// </summary>
    public static class PlaytimeParser
    {
        // The "...h:...m:...s" form
        private static readonly Regex Formatted = new Regex(@"^\s*(\d+)\s*h\s*:\s*(\d+)\s*m\s*:\s*(\d+)\s*s\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Cultures we recover a legacy locale string with, after the format itself and
        // the current culture have failed
        private static readonly string[] FallbackCultures = new[] { "en-US", "en-GB", "fr-FR", "de-DE", "es-ES", "it-IT", "pt-BR", "ru-RU", "pl-PL", "nl-NL", "sv-SE", "tr-TR", "ja-JP", "zh-CN", "ko-KR" };

        /// <summary>
        /// Tried in order: a whole number, then a decimal, then the "h:m:s" form; for example
        /// "1h:02m:03s" gives 3600 + 120 + 3 = 3723.
        /// </summary>
        public static long ParseSeconds(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return 0;
            var s = stored.Trim();

            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
                return Math.Max(0, raw);

            // A decimal is truncated toward zero and negatives become 0; capping at half of
            // long.MaxValue keeps the cast to long in range.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && !double.IsNaN(seconds) && !double.IsInfinity(seconds))
                return seconds <= 0 ? 0 : (long)Math.Min(seconds, long.MaxValue / 2.0);

            var match = Formatted.Match(s);
            if (match.Success && long.TryParse(match.Groups[1].Value, out var h) && long.TryParse(match.Groups[2].Value, out var m) && long.TryParse(match.Groups[3].Value, out var sec))
                return h * 3600 + m * 60 + sec;

            return 0;
        }

        public static DateTime? ParseLastPlayed(string stored, CultureInfo current = null)
        {
            if (string.IsNullOrWhiteSpace(stored) || stored.Trim() == "...")
                return null;

            var s = stored.Trim();

            // Round-trip form, invariant and carries an explicit offset, so this is exact
            if (DateTime.TryParseExact(s, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var roundTrip))
                return ToUtc(roundTrip);
            // AssumeLocal reads a time with no zone as local time, which ToUtc then converts.
            const DateTimeStyles Styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;
            // The current culture comes before the invariant one, so a date written in this
            // machine's locale keeps its own day and month order.
            if (DateTime.TryParse(s, current ?? CultureInfo.CurrentCulture, Styles, out var inCurrent))
                return ToUtc(inCurrent);

            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, Styles, out var inInvariant))
                return ToUtc(inInvariant);

            // The list is tried in order and the first culture that accepts the text wins, even
            // when a later one would read it differently.
            foreach (var name in FallbackCultures)
            {
                try
                {
                    // A culture this system doesn't know is skipped and the next one is tried.
                    if (DateTime.TryParse(s, CultureInfo.GetCultureInfo(name), Styles, out var dt))
                        return ToUtc(dt);
                }
                catch (CultureNotFoundException) { }
            }

            return null;
        }

        private static DateTime ToUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Local:
                    return value.ToUniversalTime();
                case DateTimeKind.Utc:
                    return value;
                default:
                    // An Unspecified time is taken as local, like AssumeLocal above.
                    return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
            }
        }
    }
}
