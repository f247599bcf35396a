using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// The checks of a settings save, against each key's <see cref="SettingRule"/> and the
    /// <see cref="ExclusiveRule"/>s. A value equal to the stored one is always accepted as it is,
    /// so a form sent back whole is not refused for a value the user did not touch.
    /// </summary>
    public static class SettingsValidator
    {
        /// <summary>
        /// Every error of the save, none written: each submitted value against its rule, then
        /// the unique groups and exclusive rules over the values the save would leave. Those
        /// two only report a clash that a changed key takes part in.
        /// </summary>
        public static List<ValidationError> Validate(
            IDictionary<string, string> values, IReadOnlyDictionary<string, string> current,
            IReadOnlyList<SettingRule> rules, IReadOnlyList<ExclusiveRule> exclusiveRules)
        {
            var errors = new List<ValidationError>();
            var after = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in current) after[pair.Key] = pair.Value ?? "";
            var changed = new HashSet<string>(StringComparer.Ordinal);

            foreach (var pair in values)
            {
                var rule = rules.FirstOrDefault(r => r.Key == pair.Key);
                if (rule == null)
                {
                    errors.Add(Error(pair.Key, I18n.T("host.settings.errors.unknownSetting")));
                    continue;
                }
                after.TryGetValue(pair.Key, out var before);
                var normalized = Normalize(rule, pair.Value, before, out var error);
                if (error != null)
                {
                    errors.Add(Error(pair.Key, error));
                    continue;
                }
                if (normalized == before) continue;
                after[pair.Key] = normalized;
                changed.Add(pair.Key);
            }

            // Unset values ("") never clash; keys whose own value failed keep their stored one.
            foreach (var rule in rules.Where(r => r.UniqueGroup != null && changed.Contains(r.Key)))
            {
                var value = ComparisonKey(rule, after[rule.Key]);
                if (value.Length == 0) continue;
                var other = rules.FirstOrDefault(r => r != rule && r.UniqueGroup == rule.UniqueGroup
                    && after.TryGetValue(r.Key, out var v) && ComparisonKey(r, v) == value);
                if (other != null)
                    errors.Add(Error(rule.Key, I18n.T("host.settings.errors.inUse", new { setting = other.Label })));
            }

            foreach (var exclusive in exclusiveRules)
            {
                var on = new[] { exclusive.First }.Concat(exclusive.Others)
                    .Where(k => after.TryGetValue(k, out var v) && v == "true").ToList();
                var field = on.FirstOrDefault(changed.Contains);
                if (on.Contains(exclusive.First) && on.Count > 1 && field != null)
                    errors.Add(Error(field, exclusive.Message));
            }
            return errors;
        }

        /// <summary>
        /// The value to store for <paramref name="value"/>, or <paramref name="before"/> with an
        /// <paramref name="error"/> when the rule refuses it. A value equal to the stored one passes
        /// unchecked.
        /// </summary>
        public static string Normalize(SettingRule rule, string value, string before, out string error)
        {
            error = null;
            value = value ?? "";
            if (value == before) return before;

            string normalized = null;
            switch (rule.Type)
            {
                case SettingType.Boolean:
                    if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        normalized = value.ToLowerInvariant();
                    else
                        error = I18n.T("host.settings.errors.boolean");
                    break;
                case SettingType.Integer:
                    if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                        error = I18n.T("host.settings.errors.integer");
                    else if ((rule.Min.HasValue && number < rule.Min) || (rule.Max.HasValue && number > rule.Max))
                        error = I18n.T("host.settings.errors.range", new { min = rule.Min, max = rule.Max });
                    else
                        normalized = number.ToString(CultureInfo.InvariantCulture);
                    break;
                case SettingType.Choice:
                    if (rule.AllowedValues != null && rule.AllowedValues.Contains(value))
                        normalized = value;
                    else
                        error = I18n.T("host.settings.errors.notAChoice");
                    break;
                case SettingType.Hotkey:
                    normalized = HotkeyFormat.Normalize(value, out error);
                    break;
                case SettingType.Gamepad:
                    var codes = GamepadComboFormat.Parse(value, rule.ComboSize, out error);
                    if (codes != null) normalized = GamepadComboFormat.Format(codes);
                    break;
                default:
                    if (rule.MaxLength.HasValue && value.Length > rule.MaxLength.Value)
                        error = I18n.T("host.settings.errors.maxLength", new { length = rule.MaxLength.Value });
                    else if (!FitsIniCodePage(value))
                        error = I18n.T("host.settings.errors.codePage");
                    else
                        normalized = value;
                    break;
            }
            return error == null ? normalized : before;
        }

        /// <summary>
        /// Whether the text survives the code page the settings INI is written in unchanged.
        /// </summary>
        public static bool FitsIniCodePage(string text)
        {
            var encoding = Encoding.Default;
            return encoding.GetString(encoding.GetBytes(text ?? "")) == (text ?? "");
        }

        /// <summary>
        /// The form two values of a unique group are compared in: one hotkey spelling, and a
        /// combo's buttons in any order, since the runtime value is their sum.
        /// </summary>
        private static string ComparisonKey(SettingRule rule, string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (rule.Type == SettingType.Hotkey) return HotkeyFormat.Normalize(value, out _) ?? value;
            if (rule.Type == SettingType.Gamepad)
            {
                var codes = GamepadComboFormat.Parse(value, rule.ComboSize, out _);
                return codes == null ? value : GamepadComboFormat.Format(codes.OrderBy(c => c));
            }
            return value;
        }

        private static ValidationError Error(string key, string message)
            => new ValidationError { Field = key, Message = message };
    }
}
