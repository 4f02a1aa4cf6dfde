using Garvora.UI.Localization;

namespace Garvora.Voice;

/// <summary>Locale rules for speech in and out.</summary>
public static class DictationLocale
{
    /// <summary>
    /// The bare language of a locale ("ru-RU", "ru_RU.UTF-8" -> "ru"); none given means the UI's language.
    /// </summary>
    public static string Language(string? locale)
    {
        var lang = (locale ?? "").Split('-', '_', '.', '@')[0].Trim().ToLowerInvariant();
        return lang.Length > 0 ? lang : GarvoraLanguage.Current;
    }
}
