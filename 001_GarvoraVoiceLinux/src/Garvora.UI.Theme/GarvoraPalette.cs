/*
 * Seven colours held as an immutable positional record, so two palettes with equal colours compare
 * equal and a variant of Dark can be made with a with-expression.
 */
using Avalonia.Media;

namespace Garvora.UI.Theme;

/// <summary>The brand colours the theme turns into <c>Garvora.Brand.*.Brush</c> resources.</summary>
public sealed record GarvoraPalette(
    Color Background,
    Color Surface,
    Color Border,
    Color Text,
    Color Muted,
    Color Brand,
    Color Danger)
{
    /// <summary>
    /// Color.FromRgb makes every entry fully opaque.
    /// </summary>
    public static readonly GarvoraPalette Dark = new(
        Background: Color.FromRgb(0x09, 0x09, 0x0B),
        Surface: Color.FromRgb(0x18, 0x18, 0x1B),
        Border: Color.FromRgb(0x3F, 0x3F, 0x46),
        Text: Color.FromRgb(0xF4, 0xF4, 0xF5),
        Muted: Color.FromRgb(0xA1, 0xA1, 0xAA),
        Brand: Color.FromRgb(0x38, 0xBD, 0xF8),
        Danger: Color.FromRgb(0xF8, 0x71, 0x71));
}
