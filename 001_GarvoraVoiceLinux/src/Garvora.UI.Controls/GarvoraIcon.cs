using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.UI.Controls;

/// <summary>An icon: one glyph of the icon font, centred, in the text's colour and size.</summary>
public class GarvoraIcon : TextBlock
{
    public static readonly StyledProperty<string?> GlyphProperty =
        AvaloniaProperty.Register<GarvoraIcon, string?>(nameof(Glyph));

    /// <summary>The icon fonts tried in order; text fonts follow for glyphs they lack.</summary>
    public static FontFamily IconFont { get; set; } = new("Segoe Fluent Icons, Segoe MDL2 Assets, Symbols Nerd Font, $Default");

    /// <summary>Plain symbols for the icon codes, for desktops with none of the icon fonts (most Linux ones).</summary>
    private static readonly Dictionary<string, string> Fallback = new()
    {
        ["\uE7FA"] = "🎤", ["\uF72B"] = "■", ["\uEB43"] = "🔊", ["\uEB4B"] = "🔇", ["\uF69A"] = "➤", ["\uF36A"] = "✕",
    };

    private static readonly Lazy<bool> HasIconFont = new(() => FontManager.Current.SystemFonts
        .Any(f => f.Name is "Segoe Fluent Icons" or "Segoe MDL2 Assets" or "Symbols Nerd Font"));

    static GarvoraIcon()
    {
        GlyphProperty.Changed.AddClassHandler<GarvoraIcon>((icon, e) => icon.Text =
            e.NewValue is string g && !HasIconFont.Value && Fallback.TryGetValue(g, out var plain) ? plain : e.NewValue as string);
    }

    public GarvoraIcon()
    {
        FontFamily = IconFont;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        TextAlignment = TextAlignment.Center;
    }

    public string? Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }
}
