// Stand-in for the game engine's translations (namespace Nucleus.Gaming.Localization): the
// catalogue of languages and strings (Translator), the entry point every text goes through
// (I18n), and the choice of language (LanguageSettings). The languages are the program's
// catalogue files, lang/<locale>.json beside it, each a flat JSON object {"key": "text"}; a text
// is looked up in the language in use, then in English, else it is its key, and its {name}
// placeholders are filled from the properties of the arguments. The chosen language is kept in
// the settings file, and choosing one raises the change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Nucleus.Gaming.Localization
{
    /// <summary>A language the catalogue offers.</summary>
    public class LanguageInfo
    {
        public string Locale { get; set; }
        public string EnglishName { get; set; }
        public string NativeName { get; set; }
        public bool RightToLeft { get; set; }
    }

    public class LanguageChangedEventArgs : EventArgs
    {
        public LanguageChangedEventArgs(string locale)
        {
            Locale = locale;
        }

        /// <summary>The language now in use.</summary>
        public string Locale { get; }
    }

    /// <summary>Where the chosen language is kept.</summary>
    public interface ILanguageStore
    {
    }

    /// <summary>The languages, their strings, and the language in use.</summary>
    public class Translator
    {
        /// <summary>The language every other one falls back to.</summary>
        internal const string English = "en";

        /// <summary>The strings of each language by key.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the catalogue files of the program's lang folder.</summary>
        public Translator()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0];
            foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string locale = Path.GetFileNameWithoutExtension(file);
                tables[locale] = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>();
                CultureInfo culture = null;
                try
                {
                    culture = CultureInfo.GetCultureInfo(locale);
                }
                catch (CultureNotFoundException)
                {
                }

                Available.Add(new LanguageInfo
                {
                    Locale = locale,
                    EnglishName = culture?.EnglishName ?? locale,
                    NativeName = culture?.NativeName ?? locale,
                    RightToLeft = culture?.TextInfo.IsRightToLeft ?? false
                });
            }
        }

        public string Locale { get; private set; } = English;

        public List<LanguageInfo> Available { get; } = new List<LanguageInfo>();

        public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        /// <summary>The offered language a locale names, or null.</summary>
        public string Resolve(string locale)
        {
            return Available.FirstOrDefault(l => string.Equals(l.Locale, locale, StringComparison.OrdinalIgnoreCase))?.Locale;
        }

        /// <summary>The share of the English keys a language translates, from 0 to 1.</summary>
        public double Completion(string locale)
        {
            Dictionary<string, string> english = Table(English);
            if (english.Count == 0)
            {
                return 0;
            }

            Dictionary<string, string> table = Table(locale);
            return english.Keys.Count(table.ContainsKey) / (double)english.Count;
        }

        /// <summary>Every string of a language.</summary>
        public IEnumerable<KeyValuePair<string, string>> StringsOf(string locale)
        {
            return Table(locale);
        }

        /// <summary>The text of a key in the language in use, else in English; null when neither has it.</summary>
        internal string Lookup(string key)
        {
            return Table(Locale).TryGetValue(key, out string text) || Table(English).TryGetValue(key, out text) ? text : null;
        }

        /// <summary>Puts a language in use and raises <see cref="LanguageChanged"/> when it changed.</summary>
        internal void Use(string locale)
        {
            if (string.Equals(Locale, locale, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Locale = locale;
            LanguageChanged?.Invoke(this, new LanguageChangedEventArgs(locale));
        }

        private Dictionary<string, string> Table(string locale)
        {
            return locale != null && tables.TryGetValue(locale, out var table) ? table : new Dictionary<string, string>();
        }
    }

    /// <summary>The texts of the program, in the language in use.</summary>
    public static class I18n
    {
        static I18n()
        {
            Current.Use(LanguageSettings.Stored(Current) ?? LanguageSettings.Detected(Current));
            Current.LanguageChanged += (sender, e) => LanguageChanged?.Invoke(sender, e);
        }

        public static Translator Current { get; } = new Translator();

        public static string Locale => Current.Locale;

        /// <summary>Raised when the language in use changes.</summary>
        public static event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        /// <summary>The text of a key, the key itself when no language has it, with each {name}
        /// filled from the property of that name of <paramref name="args"/>; a placeholder no
        /// property names stays as it is.</summary>
        public static string T(string key, object args = null)
        {
            string text = Current.Lookup(key) ?? key;
            if (args == null)
            {
                return text;
            }

            return Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                var property = args.GetType().GetProperty(m.Groups[1].Value);
                return property == null ? m.Value : Convert.ToString(property.GetValue(args), CultureInfo.CurrentCulture);
            });
        }
    }

    /// <summary>Which language is used, and whether the user chose it (kept in the settings file).</summary>
    public static class LanguageSettings
    {
        /// <summary>The chosen language, when the translator offers it.</summary>
        internal static string Stored(Translator translator)
        {
            return translator.Resolve(SettingsFile.Get<string>("Misc", "Language"));
        }

        /// <summary>The offered language that matches the system's language, or null.</summary>
        public static string WindowsMatch(Translator translator)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            return translator.Resolve(culture.Name) ?? translator.Resolve(culture.TwoLetterISOLanguageName);
        }

        /// <summary>The language used when none is chosen.</summary>
        public static string Detected(Translator translator)
        {
            return WindowsMatch(translator) ?? Translator.English;
        }

        /// <summary>Whether the user chose the language.</summary>
        public static bool IsChosen(Translator translator, ILanguageStore store)
        {
            return Stored(translator ?? I18n.Current) != null;
        }

        /// <summary>Chooses a language and puts it in use; false when it is not offered.</summary>
        public static bool Choose(string locale, Translator translator = null, ILanguageStore store = null)
        {
            translator = translator ?? I18n.Current;
            string resolved = translator.Resolve(locale);
            if (resolved == null)
            {
                return false;
            }

            SettingsFile.Set("Misc", resolved, "Language");
            translator.Use(resolved);
            return true;
        }
    }
}
