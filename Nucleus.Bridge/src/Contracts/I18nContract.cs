using System.Collections.Generic;
namespace Nucleus.Bridge.Contracts;
/// <summary>The interface languages and their strings.</summary>
[BridgeService("i18n")]
public interface II18nService
{
    /// <summary>The current language and the languages available.</summary>
    LanguageState GetState();

    /// <summary>The strings of a language.</summary>
    LanguageStrings GetStrings(GetLanguageStringsRequest request);

    /// <summary>Chooses the interface language.</summary>
    void SetLanguage(SetLanguageRequest request);
}
/// <summary>The current language and the languages available.</summary>
public sealed class LanguageState
{
    /// <summary>The locale in use.</summary>
    public string Current { get; set; } = "";

    /// <summary>The locale found for the system, if any.</summary>
    public string? Detected { get; set; }

    /// <summary>Whether <see cref="Detected"/> is the Windows display language.</summary>
    public bool DetectedMatchesWindows { get; set; }

    /// <summary>Whether the user chose the language.</summary>
    public bool Chosen { get; set; }

    public List<LanguageSummary> Languages { get; set; } = new();
}
/// <summary>An available language.</summary>
public sealed class LanguageSummary
{
    public string Locale { get; set; } = "";

    public string EnglishName { get; set; } = "";

    public string NativeName { get; set; } = "";

    public bool RightToLeft { get; set; }

    /// <summary>How much is translated, 0 to 100.</summary>
    public int Completion { get; set; }
}
/// <summary>The strings of a language, by key.</summary>
public sealed class LanguageStrings
{
    public string Locale { get; set; } = "";

    public Dictionary<string, string> Strings { get; set; } = new();
}
/// <summary>The language whose strings to get.</summary>
public sealed class GetLanguageStringsRequest
{
    public string? Locale { get; set; }
}
/// <summary>The language to choose.</summary>
public sealed class SetLanguageRequest
{
    public string Locale { get; set; } = "";
}
/// <summary>Raised when the interface language changes.</summary>
[BridgeEvent("i18n.languageChanged", Invalidates = ["i18n.getState", "i18n.getStrings", "settings.getSchema", "library.getMenu"])]
public sealed class LanguageChanged
{
    public string Locale { get; set; } = "";
}
