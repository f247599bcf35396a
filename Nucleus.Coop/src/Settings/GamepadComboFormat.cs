/*
 * Holds the single table of combination codes and the code that converts them: display names per
 * controller type, validation of typed strings, formatting of captured codes and their summed
 * value. For valid input, Format and Parse are inverses. Format([256, 4096]) gives "256+4096", and
 * Parse of that string with size 2 returns the same array in the same order. Every known-code
 * check goes through the Buttons table, so an entry added there becomes both parseable and
 * nameable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// The gamepad combination grammar: button codes, at most two, joined with '+'. The codes are
    /// XInput button bits plus two trigger codes beyond them — the same numbers
    /// <see cref="GamepadComboCapture"/> records.
    /// </summary>
    public static class GamepadComboFormat
    {
        /// <summary>
        /// Shared with GamepadComboCapture's flag list so the captured Guide bit and the table
        /// entry match.
        /// </summary>
        public const int Guide = 1024;
        /// <summary>
        /// GamepadComboCapture spots the trigger pair by the sum of these two codes, 19999.
        /// </summary>
        public const int RightTrigger = 9999;
        public const int LeftTrigger = 10000;

        /// <summary>
        /// Each entry gives the code, its Xbox and PlayStation labels and an icon key; no entry
        /// uses code 0, which Name relies on to detect a miss.
        /// </summary>
        public static readonly IReadOnlyList<(int Code, string Xbox, string Ps, string IconKey)> Buttons = new[]
        {
            (1, "D-pad Up", "D-pad Up", "du"),
            (2, "D-pad Down", "D-pad Down", "dd"),
            (4, "D-pad Left", "D-pad Left", "dl"),
            (8, "D-pad Right", "D-pad Right", "dr"),
            (16, "Start", "Options", "start"),
            (32, "Back", "Share", "select"),
            (64, "Left Stick", "L3", "ls"),
            (128, "Right Stick", "R3", "rs"),
            (256, "LB", "L1", "lb"),
            (512, "RB", "R1", "rb"),
            (Guide, "Guide", "PS", "h"),
            (4096, "A", "Cross", "b1"),
            (8192, "B", "Circle", "b2"),
            (16384, "X", "Square", "b3"),
            (32768, "Y", "Triangle", "b4"),
            (RightTrigger, "RT", "R2", "rt"),
            (LeftTrigger, "LT", "L2", "lt"),
        };

        public static bool IsKnown(int code)
        {
            // Linear scan of the 17 entries.
            return Buttons.Any(b => b.Code == code);
        }

        /// <summary>The button's name for this controller type: PlayStation names for "Playstation", else Xbox names.</summary>
        public static string Name(int code, string gamepadType)
        {
            // A missing code yields the default tuple, whose Code is 0.
            var button = Buttons.FirstOrDefault(b => b.Code == code);
            if (button.Code == 0)
            {
                // Unknown codes are shown as their number, e.g. 2048 gives "2048".
                return code.ToString(CultureInfo.InvariantCulture);
            }
            // Any other type, null included, gets the Xbox labels.
            var name = string.Equals(gamepadType, "Playstation", StringComparison.OrdinalIgnoreCase) ? button.Ps : button.Xbox;
            // Only labels that need translating go through I18n; the rest, such as "LB", "Start"
            // or "R2", are returned as written in the table.
            switch (name)
            {
                case "D-pad Up": return I18n.T("host.settings.gamepadButtons.dpadUp");
                case "D-pad Down": return I18n.T("host.settings.gamepadButtons.dpadDown");
                case "D-pad Left": return I18n.T("host.settings.gamepadButtons.dpadLeft");
                case "D-pad Right": return I18n.T("host.settings.gamepadButtons.dpadRight");
                case "Left Stick": return I18n.T("host.settings.gamepadButtons.leftStick");
                case "Right Stick": return I18n.T("host.settings.gamepadButtons.rightStick");
                case "Cross": return I18n.T("host.settings.gamepadButtons.cross");
                case "Circle": return I18n.T("host.settings.gamepadButtons.circle");
                case "Square": return I18n.T("host.settings.gamepadButtons.square");
                case "Triangle": return I18n.T("host.settings.gamepadButtons.triangle");
                default: return name;
            }
        }

        public static int RuntimeValue(int[] codes)
        {
            // Adds the codes, e.g. [256, 4096] gives 4352, the same as the two bits together; a
            // trigger adds its own code, e.g. [9999, 4096] gives 14095.
            return codes.Sum();
        }

        /// <summary>
        /// Parses and validates: exactly <paramref name="size"/> known codes joined with '+'. Two codes
        /// must differ and may not be RT and LT together.
        /// </summary>
        public static int[] Parse(string value, int size, out string error)
        {
            error = null;
            // Null counts as empty, and parts are trimmed with empty ones dropped, so " 256 + 4096
            // " and "256++4096" both give two parts.
            var parts = (value ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length != size)
            {
                // Any size other than 1 gets the two-button message.
                error = size == 1 ? I18n.T("host.settings.errors.singleButton") : I18n.T("host.settings.errors.twoButtons");
                return null;
            }
            var parsed = new int[size];
            for (var i = 0; i < size; i++)
            {
                // Each part must be an invariant-culture integer found in the table; "2048" parses
                // but is rejected as unknown.
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed[i]) || !IsKnown(parsed[i]))
                {
                    error = I18n.T("host.settings.errors.unknownButton", new { button = parts[i] });
                    return null;
                }
            }
            // Codes keep the order they were typed in; the pair checks run only when two codes are
            // asked for.
            if (size == 2)
            {
                if (parsed[0] == parsed[1])
                {
                    error = I18n.T("host.settings.errors.differentButtons");
                    return null;
                }
                if (parsed.Contains(RightTrigger) && parsed.Contains(LeftTrigger))
                {
                    error = I18n.T("host.settings.errors.bothTriggers");
                    return null;
                }
            }
            // On success error stays null; on every failure the result is null and error holds the
            // message.
            return parsed;
        }

        public static string Format(IEnumerable<int> codes)
        {
            // Invariant culture keeps the digits plain whatever the current culture is.
            return string.Join("+", codes.Select(c => c.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
