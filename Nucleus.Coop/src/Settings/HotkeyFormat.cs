/*
 * Checks a typed hotkey and rewrites it in one canonical spelling, returning either that string or
 * null with a localized error.
 */
using System.Collections.Generic;
using System.Linq;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// The hotkey grammar: one modifier and one letter or digit joined with <c>+</c>, e.g. <c>Ctrl+F</c>.
    /// The modifier is matched case-insensitively and normalized; the key is upper-cased.
    /// </summary>
    public static class HotkeyFormat
    {
        /// <summary>
        /// The three spellings Normalize can produce for the modifier.
        /// </summary>
        public static readonly IReadOnlyList<string> Modifiers = new[] { "Ctrl", "Alt", "Shift" };

        public static string Normalize(string value, out string error)
        {
            error = null;
            // Splitting on '+' means a '+' key can't be entered: "Ctrl++" gives three parts and
            // fails.
            var parts = (value ?? "").Split('+').Select(p => p.Trim()).ToArray();
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                error = I18n.T("host.settings.errors.hotkeyFormat");
                return null;
            }

            string modifier;
            switch (parts[0].ToLowerInvariant())
            {
                case "ctrl":
                // "Control" is accepted as another spelling of Ctrl.
                case "control": modifier = "Ctrl"; break;
                case "alt": modifier = "Alt"; break;
                case "shift": modifier = "Shift"; break;
                default: modifier = null; break;
            }
            if (modifier == null)
            {
                error = I18n.T("host.settings.errors.hotkeyModifier");
                return null;
            }

            var key = parts[1].ToUpperInvariant();
            // After upper-casing, only a single ASCII letter or digit passes: "control + f"
            // becomes "Ctrl+F", while "Ctrl+F1" fails on length.
            if (key.Length != 1 || (!(key[0] >= 'A' && key[0] <= 'Z') && !(key[0] >= '0' && key[0] <= '9')))
            {
                error = I18n.T("host.settings.errors.hotkeyKey");
                return null;
            }
            return modifier + "+" + key;
        }
    }
}
