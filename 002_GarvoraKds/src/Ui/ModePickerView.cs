using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

// First-run chooser with two large cards: "I'm the kitchen" and "I'm the expo".
/// <summary>The first-run mode picker: a fresh install is not automatically the kitchen.
/// Two click-targets, at least 48 tall, each with a description.</summary>
public sealed class ModePickerView : UiaGrid
{
    public ModePickerView(KdsPalette c, Action<KdsMode> onPick)
    {
        Background = Kit.Brush(c.Bg);
        this.TestId("kds-mode-picker");

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24),
        };
        var title = Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 26, FontWeight.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var sub = Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 16, wrap: true);
        // TextAlignment centers each wrapped line. HorizontalAlignment centers the block itself,
        // so both are needed for a long subtitle.
        sub.TextAlignment = TextAlignment.Center;
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.Margin = new Thickness(0, 8, 0, 28);
        stack.Children.Add(title);
        stack.Children.Add(sub);

        // The zero-width joiner fuses the two emoji into one cook glyph where the font supports
        // it.
        stack.Children.Add(Card(c, "👨\u200D🍳", KdsStrings.ModeKitchen, KdsStrings.ModeKitchenDesc,
            "kds-mode-pick-kitchen", () => onPick(KdsMode.Kitchen)));
        // Only the second card gets a top gap, which keeps the first flush under the subtitle.
        stack.Children.Add(Kit.Margin(Card(c, "📦", KdsStrings.ModeExpo, KdsStrings.ModeExpoDesc,
            "kds-mode-pick-expo", () => onPick(KdsMode.Expo)), 0, 14, 0, 0));

        Children.Add(stack);
    }

    // `onClick` lets a screen reader activate the card as well as a tap.
    private static Button Card(KdsPalette c, string icon, string title, string desc, string testId, Action onClick)
    {
        var body = Kit.Column(
            Kit.Text(icon + "  " + title, c.TextPrimary, 22, FontWeight.Bold),
            Kit.Margin(Kit.Text(desc, c.TextMuted, 14, wrap: true), 0, 6, 0, 0));
        Button b = Kit.Flat(body, c.Surface, c.Border, radius: 14, testId: testId, onClick: onClick,
            padding: new Thickness(20), minHeight: Kit.MinTouch, name: title);
        // Left-aligned content keeps icon, title and description starting at the card's left edge.
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Width and MaxWidth both hold 520, so the two cards line up in the centered stack.
        b.Width = 520;
        b.MaxWidth = 520;
        return b;
    }
}
