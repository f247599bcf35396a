using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Localization
{
    /// <summary>
    /// The bridge's view of the host's language catalogue and selection. It
    /// owns no state - the catalogue is the host's <see cref="Translator"/>
    /// and the selection is persisted there - so it is a thin wrapper that
    /// turns the host's types into contract DTOs and translates its errors
    /// into the wire's.
    /// </summary>
    public sealed class I18nService : II18nService, System.IDisposable
    {
        private readonly IBridgeEvents _events;
        private readonly Translator _translator;
        private readonly ILanguageStore _store;

        /// <remarks>
        /// Subscribes to the host's selection changes and re-emits them as
        /// bridge events. <see cref="Dispose"/> takes the same events off the
        /// translator again.
        /// </remarks>
        public I18nService(IBridgeEvents events, Translator translator = null, ILanguageStore store = null)
        {
            _events = events;
            // The instance subscribes to this translator's event below, so Dispose must run on the
            // same instance to take it off again.
            _translator = translator ?? I18n.Current;
            _store = store;
            // Until Dispose runs, the translator holds this instance through the handler and keeps
            // it alive.
            _translator.LanguageChanged += OnLanguageChanged;
        }

        public LanguageState GetState()
        {
            // WindowsMatch is read once so that Detected and DetectedMatchesWindows always
            // describe the same result.
            var windowsMatch = LanguageSettings.WindowsMatch(_translator);
            return new LanguageState
            {
                Current = _translator.Locale,
                Detected = windowsMatch ?? LanguageSettings.Detected(_translator),
                DetectedMatchesWindows = windowsMatch != null,
                Chosen = LanguageSettings.IsChosen(_translator, _store),
                Languages = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_translator.Available, Summary))
            };
        }

        /// <summary>
        /// Completion is floored, so a fraction of 0.999 shows as 99, and 100 appears only when the
        /// fraction reaches 1.
        /// </summary>
        private LanguageSummary Summary(LanguageInfo language) => new LanguageSummary
        {
            Locale = language.Locale,
            EnglishName = language.EnglishName,
            NativeName = language.NativeName,
            RightToLeft = language.RightToLeft,
            Completion = (int)System.Math.Floor(_translator.Completion(language.Locale) * 100)
        };

        public LanguageStrings GetStrings(GetLanguageStringsRequest request)
        {
            // A null request gives Resolve a null locale. A null result is reported as NotFound,
            // with the locale as requested.
            var locale = _translator.Resolve(request?.Locale);
            if (locale == null)
            {
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.i18n.errors.notAvailable"), new { locale = request?.Locale });
            }

            // Keys are compared case-sensitively. If a key comes twice, the later value overwrites
            // the earlier.
            var strings = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var pair in _translator.StringsOf(locale))
            {
                strings[pair.Key] = pair.Value;
            }

            return new LanguageStrings { Locale = locale, Strings = strings };
        }

        public void SetLanguage(SetLanguageRequest request)
        {
            // A missing locale is passed as an empty string, not null. A false result is
            // InvalidParams here, where GetStrings reports NotFound.
            if (!LanguageSettings.Choose(request?.Locale ?? "", _translator, _store))
            {
                throw new BridgeException(BridgeErrorKind.InvalidParams, I18n.T("host.i18n.errors.notAvailable"), new { locale = request?.Locale });
            }
        }

        /// <summary>
        /// The one place that turns the host's languages into the choices a
        /// setting offers, sorted by their labels.
        /// </summary>
        public static System.Collections.Generic.List<SettingChoice> Choices(Translator translator)
        {
            var choices = new System.Collections.Generic.List<SettingChoice>();
            foreach (var language in translator.Available)
            {
                choices.Add(new SettingChoice { Value = language.Locale, Label = Label(language) });
            }

            // The order follows the current UI culture and ignores case, so it can change with the
            // culture.
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(choices, choice => choice.Label, System.StringComparer.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// The native name with the English one beside it, unless the two are
        /// the same.
        /// </summary>
        public static string Label(LanguageInfo language)
        {
            // Case is ignored, so native "English" and English "english" give the single label
            // "English".
            return string.Equals(language.NativeName, language.EnglishName, System.StringComparison.OrdinalIgnoreCase)
                ? language.NativeName
                : language.NativeName + " (" + language.EnglishName + ")";
        }

        public void Dispose()
        {
            _translator.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            _events.Emit(new LanguageChanged { Locale = e.Locale });
        }
    }
}
