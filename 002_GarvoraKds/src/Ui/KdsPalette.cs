/*
 * Builds an immutable set of display colors and a font-size factor from appearance settings. Of
 * looks up the theme's base colors and the urgency color trio, falling back to defaults, then
 * derives extra shades by blending with Lerp and stores the factor from ScaleOf. Sp then scales
 * pixel sizes by that factor. The lookup tables are static and only read after initialization.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Garvora.Kds.Data;

namespace Garvora.Kds.Ui;

public sealed record KdsPalette(
    Color Bg, Color Surface, Color SurfaceAlt, Color Border,
    Color TextPrimary, Color TextMuted, Color TextFaint,
    Color Fresh, Color Warn, Color Late, Color Accent,
    Color Prep, Color Sky, Color Violet, Color Red,
    Color NoteBg, Color NoteText,
    double FontScale)
{
    private sealed record ThemeVars(Color Bg, Color Card, Color Border, Color Text,
        Color Muted, Color Prep, Color Sky, Color Violet);

    private static readonly Dictionary<KdsTheme, ThemeVars> Themes = new()
    {
        [KdsTheme.GarvoraDark] = new ThemeVars(C(0xFF09090Bu), C(0xFF18181Bu), C(0xFF3F3F46u), C(0xFFF4F4F5u), C(0xFFA1A1AAu), C(0x7378350Fu), C(0xFF38BDF8u), C(0xFFC4B5FDu)),
        [KdsTheme.Graphite] = new ThemeVars(C(0xFF0B1020u), C(0xFF131A30u), C(0xFF29324Du), C(0xFFE6ECFFu), C(0xFF8C97B8u), C(0x731E3A8Au), C(0xFF38BDF8u), C(0xFFC4B5FDu)),
        [KdsTheme.Studio] = new ThemeVars(C(0xFFF4F4F5u), C(0xFFFFFFFFu), C(0xFFE4E4E7u), C(0xFF18181Bu), C(0xFF71717Au), C(0x38FBBF24u), C(0xFF0284C7u), C(0xFF7C3AEDu)),
        [KdsTheme.Night] = new ThemeVars(C(0xFF000000u), C(0xFF0A0A0Au), C(0xFFFFFFFFu), C(0xFFFFFFFFu), C(0xFFD4D4D8u), C(0x66D97706u), C(0xFF38BDF8u), C(0xFFC4B5FDu)),
    };

    private static readonly Dictionary<KdsUrgencyPalette, (Color Fresh, Color Warn, Color Late)> Urgency = new()
    {
        [KdsUrgencyPalette.Muted] = (C(0xFF047857u), C(0xFFD97706u), C(0xFFB91C1Cu)),
        [KdsUrgencyPalette.HighContrast] = (C(0xFF0072B2u), C(0xFFE69F00u), C(0xFFD55E00u)),
    };

    /// <summary>
    /// Splits a packed 0xAARRGGBB value into channels; each byte cast keeps only the low 8 bits of
    /// the shifted value.
    /// </summary>
    private static Color C(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static Color Lerp(Color a, Color b, double t)
    {
        // Moves each channel a fraction t from x toward y, so t=0 gives a and t=1 gives b; for
        // example x=10, y=20, t=0.10 gives 11.
        byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    /// <summary>
    /// Replaces only the alpha channel; for example a=0.5 gives 255*0.5=127.5, which Math.Round
    /// turns into 128.
    /// </summary>
    public static Color Alpha(Color c, double a) => Color.FromArgb((byte)Math.Round(255 * a), c.R, c.G, c.B);

    public static double ScaleOf(KdsFontScale f) => f switch
    {
        KdsFontScale.Compact => 0.8666666666666667,  // 13/15
        KdsFontScale.Large => 1.2,
        KdsFontScale.Huge => 1.4666666666666666,     // 22/15
        _ => 1.0,
    };

    public static KdsPalette Of(KdsAppearance ap)
    {
        // A theme missing from the table gives null here, so the palette falls back to GarvoraDark
        // instead of failing.
        var t = Themes.GetValueOrDefault(ap.Theme) ?? Themes[KdsTheme.GarvoraDark];
        // TryGetValue is used here because the value is a tuple, so the null fallback used for
        // themes cannot apply; an unknown urgency palette falls back to Muted.
        var urg = Urgency.TryGetValue(ap.UrgencyPalette, out var v) ? v : Urgency[KdsUrgencyPalette.Muted];

        // SurfaceAlt moves the card color 10% toward the text color, and NoteBg tints the card 16%
        // toward the warn color. Red stays the same across all themes.
        return new KdsPalette(
            Bg: t.Bg,
            Surface: t.Card,
            SurfaceAlt: Lerp(t.Card, t.Text, 0.10),
            Border: t.Border,
            TextPrimary: t.Text,
            TextMuted: t.Muted,
            TextFaint: Lerp(t.Muted, t.Bg, 0.35),

            Fresh: urg.Fresh, Warn: urg.Warn, Late: urg.Late,
            Accent: C(ap.Accent),
            Prep: t.Prep, Sky: t.Sky, Violet: t.Violet,
            Red: C(0xFFEF4444u),
            NoteBg: Lerp(t.Card, urg.Warn, 0.16), NoteText: t.Text,

            FontScale: ScaleOf(ap.FontScale));
    }

    /// <summary>
    /// For example, a base of 15 with the Large scale gives 18.
    /// </summary>
    public double Sp(double basePx) => basePx * FontScale;
}
