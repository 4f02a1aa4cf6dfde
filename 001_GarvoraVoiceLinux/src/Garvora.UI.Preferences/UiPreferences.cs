namespace Garvora.UI.Preferences;

/// <summary>How dense the controls are: Touch gives larger text for fingers at arm's length.</summary>
public enum UiDensity
{
    Standard,
    Touch,
}

/// <summary>The UI preferences the theme is installed with.</summary>
/// <param name="Language">"ru" or "en"; null keeps the system's.</param>
public sealed record UiPreferences(UiDensity Density, string? Language)
{
    public static readonly UiPreferences Default = new(UiDensity.Standard, null);
}
