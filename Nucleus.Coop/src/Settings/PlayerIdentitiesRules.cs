/*
 * Validate starts from a full list of players 1 to 32 built from the stored values. It lays each
 * valid submitted field over its slot, then checks nicknames and Steam IDs for clashes across all
 * 32 slots. Every error carries the field name and the index of the submitted entry it belongs to,
 * so the caller can mark the right row. The returned list always has 32 entries in number order,
 * and any rejected field keeps its stored or default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// The rules of the players page: the nickname and Steam ID of each player number.
    /// </summary>
    public static class PlayerIdentitiesRules
    {
        public const int MaxPlayers = 32;

        /// <summary>
        /// Default nicknames stay within this limit; the longest, "Player32", has eight characters.
        /// </summary>
        public const int MaxNicknameLength = 9;

        /// <summary>
        /// Exactly 17 ASCII digits; [0-9] rather than \d keeps other Unicode digits out.
        /// </summary>
        internal static readonly Regex SteamIdPattern = new Regex("^[0-9]{17}$", RegexOptions.CultureInvariant);

        public static string DefaultNickname(int number)
        {
            return "Player" + number;
        }

        public static string DefaultSteamId(int number)
        {
            // Player 1 gets the base value itself, player 2 the next number, and so on.
            return (76561199023125438L + number - 1).ToString();
        }

        /// <summary>
        /// What to save for what was handed in: one entry per player number, starting from the current values.
        /// A blank nickname falls back to the default; a blank Steam ID stays blank.
        /// </summary>
        public static (List<ValidationError> Errors, List<PlayerIdentity> Identities) Validate(IReadOnlyList<PlayerIdentity> submitted, IReadOnlyList<PlayerIdentity> current)
        {
            var errors = new List<ValidationError>();
            var identities = Enumerable.Range(1, MaxPlayers).Select(n =>
            {
                // Stored entries are matched by Number, so their order doesn't matter and stored
                // numbers outside 1 to 32 are ignored; if a number is stored twice, the first
                // entry wins.
                var existing = current.FirstOrDefault(c => c.Number == n);
                return new PlayerIdentity
                {
                    Number = n,
                    Nickname = string.IsNullOrWhiteSpace(existing?.Nickname) ? DefaultNickname(n) : existing.Nickname.Trim(),
                    SteamId = existing?.SteamId?.Trim() ?? ""
                };
            }).ToList();

            var submittedIndex = new Dictionary<int, int>();
            for (var i = 0; i < submitted.Count; i++)
            {
                var player = submitted[i];
                // A null entry or a number outside 1 to 32 is reported against its position and
                // skipped entirely.
                if (player == null || player.Number < 1 || player.Number > MaxPlayers)
                {
                    errors.Add(new ValidationError { Field = "number", Index = i, Message = I18n.T("host.settings.players.errors.numberRange", new { max = MaxPlayers }) });
                    continue;
                }
                // When a number is listed twice, the first entry is applied, and each later one is
                // reported and ignored.
                if (submittedIndex.ContainsKey(player.Number))
                {
                    errors.Add(new ValidationError { Field = "number", Index = i, Message = I18n.T("host.settings.players.errors.listedTwice", new { number = player.Number }) });
                    continue;
                }
                submittedIndex[player.Number] = i;

                // Slot n sits at index n - 1 because the list was built from 1 to 32 in order.
                var identity = identities[player.Number - 1];

                var nickname = (player.Nickname ?? "").Trim();
                var nicknameError = CheckNickname(nickname);
                // Nickname and Steam ID are judged separately: a bad nickname leaves the stored
                // one in place, but a valid Steam ID from the same entry is still taken.
                if (nicknameError != null)
                {
                    errors.Add(new ValidationError { Field = "nickname", Index = i, Message = nicknameError });
                }
                else
                {
                    // A nickname that is empty after trimming resets to the default, e.g. player 4
                    // gets "Player4".
                    identity.Nickname = nickname.Length == 0 ? DefaultNickname(player.Number) : nickname;
                }

                var steamId = (player.SteamId ?? "").Trim();
                // A blank Steam ID is accepted and stored blank, replacing any stored one.
                if (steamId.Length > 0 && !SteamIdPattern.IsMatch(steamId))
                {
                    errors.Add(new ValidationError { Field = "steamId", Index = i, Message = I18n.T("host.settings.players.errors.steamIdFormat") });
                }
                else
                {
                    identity.SteamId = steamId;
                }
            }

            // Duplicates are checked across all slots; nicknames ignore case and a blank Steam ID counts as its default.
            ReportDuplicates(identities, p => p.Nickname.ToUpperInvariant(), "nickname", number => I18n.T("host.settings.players.errors.nicknameInUse", new { number }), submittedIndex, errors);
            // Example: a blank Steam ID on player 2 is compared as DefaultSteamId(2), so it
            // clashes with any other player who entered that same value.
            ReportDuplicates(identities, p => p.SteamId.Length == 0 ? DefaultSteamId(p.Number) : p.SteamId, "steamId", number => I18n.T("host.settings.players.errors.steamIdInUse", new { number }), submittedIndex, errors);

            return (errors, identities);
        }

        internal static string CheckNickname(string nickname)
        {
            // The checks run in this order, and the first failure is returned.
            if (nickname.Length > MaxNicknameLength)
            {
                return I18n.T("host.settings.errors.maxLength", new { length = MaxNicknameLength });
            }
            if (nickname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return I18n.T("host.settings.players.errors.nicknameCharacters");
            }
            if (!SettingsValidator.FitsIniCodePage(nickname))
            {
                return I18n.T("host.settings.errors.codePage");
            }
            return null;
        }

        private static void ReportDuplicates(List<PlayerIdentity> players, Func<PlayerIdentity, string> keyOf, string field, Func<int, string> message, Dictionary<int, int> submittedIndex, List<ValidationError> errors)
        {
            // Players are visited in number order, so the lowest number holding a key is the one
            // kept.
            var seen = new Dictionary<string, PlayerIdentity>();
            foreach (var player in players)
            {
                var key = keyOf(player);
                if (!seen.TryGetValue(key, out var first))
                {
                    seen[key] = player;
                    continue;
                }
                // The later player is reported if it was submitted, naming the earlier number;
                // otherwise the earlier one is reported if it was submitted, naming the later
                // number. When neither was submitted, the clash comes from stored values alone and
                // is not reported. E.g. player 1 stored as "bob" and player 3 submitted as "Bob"
                // both key to "BOB", giving a nickname error on player 3's row that names player
                // 1.
                if (submittedIndex.TryGetValue(player.Number, out var index))
                {
                    errors.Add(new ValidationError { Field = field, Index = index, Message = message(first.Number) });
                }
                else if (submittedIndex.TryGetValue(first.Number, out var firstIndex))
                {
                    errors.Add(new ValidationError { Field = field, Index = firstIndex, Message = message(player.Number) });
                }
            }
        }
    }
}
