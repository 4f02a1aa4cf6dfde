using System.Globalization;

namespace Garvora.UI.Localization;

/// <summary>
/// The language of the texts: "ru" or "en". A <c>--lang</c> override wins; else the system locale
/// (any "ru*" gives Russian); else English.
/// </summary>
public static class GarvoraLanguage
{
    private static string? _override;

    public static string Current => _override ?? (CultureInfo.CurrentUICulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en");

    /// <summary>Sets the language for the process; null or an unknown value goes back to the system's.</summary>
    public static void SetOverride(string? lang) =>
        _override = lang?.Trim().ToLowerInvariant() is "ru" or "en" ? lang.Trim().ToLowerInvariant() : null;
}
