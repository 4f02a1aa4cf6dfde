using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>
/// Installs the look: Fluent in its dark variant, the <c>Garvora.Brand.*.Brush</c> brushes and the
/// <c>Garvora.Text.*</c> text roles (TextBlock themes) the views bind by key.
/// </summary>
public static class GarvoraTheme
{
    public static void Install(Application app, UiPreferences prefs, GarvoraPalette palette)
    {
        if (prefs.Language is { } lang) GarvoraLanguage.SetOverride(lang);
        app.Styles.Add(new FluentTheme());
        app.RequestedThemeVariant = ThemeVariant.Dark;

        var r = app.Resources;
        Brush(r, "Background", palette.Background);
        Brush(r, "Surface", palette.Surface);
        Brush(r, "Border", palette.Border);
        Brush(r, "Text", palette.Text);
        Brush(r, "Muted", palette.Muted);
        Brush(r, "Brand", palette.Brand);
        Brush(r, "Danger", palette.Danger);

        // Touch screens are read from further away.
        var scale = prefs.Density == UiDensity.Touch ? 1.15 : 1.0;
        r["Garvora.Text.Title"] = Role(18 * scale, FontWeight.SemiBold, "Text");
        r["Garvora.Text.Section"] = Role(15 * scale, FontWeight.SemiBold, "Text");
        r["Garvora.Text.Body"] = Role(14 * scale, FontWeight.Normal, "Text");
        r["Garvora.Text.Muted"] = Role(13 * scale, FontWeight.Normal, "Muted");
    }

    static void Brush(IResourceDictionary r, string name, Color color) =>
        r[$"Garvora.Brand.{name}.Brush"] = new SolidColorBrush(color);

    /// <summary>A text role: size, weight and the brand brush it is written in.</summary>
    static ControlTheme Role(double size, FontWeight weight, string brush) => new(typeof(TextBlock))
    {
        Setters =
        {
            new Setter(TextBlock.FontSizeProperty, size),
            new Setter(TextBlock.FontWeightProperty, weight),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension($"Garvora.Brand.{brush}.Brush")),
        },
    };
}
