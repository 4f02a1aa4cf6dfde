using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>The first-run mode picker: a fresh install is not automatically the kitchen.
/// Two click-targets, at least 48 tall, each with a description.</summary>
public sealed class ModePickerView : UiaGrid
{
    public ModePickerView(KdsPalette c, Action<KdsMode> onPick)
    {
        // The picker draws its own background because it stands in for the kitchen and expo
        // screens.
        Background = Kit.Brush(c.Bg);
        this.TestId("kds-mode-picker");
        var title = Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 26, FontWeight.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var subtitle = Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 16, null, italic: true);
        subtitle.TextAlignment = TextAlignment.Center;
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        subtitle.Margin = new Thickness(0, 8, 0, 28);
        Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24),
            Children =
            {
                title,
                subtitle,
                Card(c, "👨‍🍳", KdsStrings.ModeKitchen, KdsStrings.ModeKitchenDesc, "kds-mode-pick-kitchen",
                    () => onPick(KdsMode.Kitchen)),
                Kit.Margin(Card(c, "📦", KdsStrings.ModeExpo, KdsStrings.ModeExpoDesc, "kds-mode-pick-expo",
                    () => onPick(KdsMode.Expo)), 0, 14, 0, 0),
            },
        });
    }

    private static Button Card(KdsPalette c, string icon, string title, string desc, string testId, Action onClick)
    {
        // Width 520, MaxWidth 520, height >= 48.
        var card = Kit.Flat(
            Kit.Column(
                Kit.Text(icon + "  " + title, c.TextPrimary, 22, FontWeight.Bold),
                Kit.Margin(Kit.Text(desc, c.TextMuted, 14, null, italic: true), 0, 6, 0, 0)),
            c.Surface, c.Border, 14, testId, onClick, new Thickness(20), minW: 48, minH: 48, a11y: title);
        // Left alignment keeps the icon, title and description flush inside the centered card.
        card.HorizontalContentAlignment = HorizontalAlignment.Left;
        card.Width = 520;
        // Setting Width and MaxWidth to the same value makes both cards exactly 520 wide, whatever
        // the length of their descriptions.
        card.MaxWidth = 520;
        return card;
    }
}
