/*
 * Builds a modal overlay that dims the screen and shows one of two panels, chosen by whether the
 * prompt already holds a cook. One panel is a tile list of cooks with idle sign-out choices and
 * sign-out/cancel actions. The other is a PIN panel with progress dots, an error line and a
 * keypad. Taps and keys are forwarded to the controller, and what is drawn reflects the view and
 * prompt as they were when the overlay was built. Static Chip builds the board button that opens
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Ui;
using Garvora.UI.Controls;

namespace Garvora.Kds.Station;

/// <summary>
/// Оверлей станции: выбор повара, ввод ПИН-кода, выход и время автоматического выхода.
/// </summary>
public sealed class KdsCookOverlay : UiaGrid
{
    public KdsCookOverlay(KdsPalette c, KdsCookLabels labels, KdsCookView view, KdsCookPrompt prompt, KdsCookController ctl)
    {
        this.TestId("kds-cook-overlay");
        Background = Kit.Brush(Color.FromArgb(0xCC, 0, 0, 0));
        Focusable = true;
        // Only a release on the dimmed backdrop itself cancels; releases inside the dialog box
        // have another Source and are ignored.
        PointerReleased += (_, e) => { if (e.Source == this) ctl.Cancel(); };
        KeyDown += (_, e) =>
        {
            // Escape steps back, Backspace erases one digit, and both top-row and numpad digits
            // become a char, e.g. Key.D7 - Key.D0 = 7 gives '7'. The digit call is not awaited, so
            // the handler returns at once. Other keys do nothing.
            if (e.Key == Key.Escape) ctl.Back();
            else if (e.Key == Key.Back) ctl.Backspace();
            else if (e.Key is >= Key.D0 and <= Key.D9) _ = ctl.DigitAsync((char)('0' + (e.Key - Key.D0)));
            else if (e.Key is >= Key.NumPad0 and <= Key.NumPad9) _ = ctl.DigitAsync((char)('0' + (e.Key - Key.NumPad0)));
        };

        var body = new StackPanel();
        switch (prompt.Cook)
        {
            case null:
                body.Children.Add(Kit.Margin(Kit.Text(labels.PickCook, c.TextPrimary, 22, FontWeight.Bold, false), 0, 0, 0, 12));
                var list = new WrapPanel();
                foreach (var k in view.Cooks)
                {
                    // The tile whose Sub matches the current session's is drawn as selected, with
                    // an accent background and Bg-colored text.
                    var who = view.Session?.Sub == k.Sub;
                    var inner = new StackPanel();
                    inner.Children.Add(Kit.Text(k.Name, who ? c.Bg : (k.HasPin ? c.TextPrimary : c.TextFaint), 18, FontWeight.SemiBold, false));
                    if (!k.HasPin) inner.Children.Add(Kit.Text(labels.NeedPin, c.TextFaint, 12, null, false));
                    // Each tile's click closure captures its own cook.
                    var pickedCook = k;
                    var tile = Kit.Margin(Kit.Flat(inner, who ? c.Accent : c.SurfaceAlt, c.Border, 12, "kds-cook-tile",
                        () => ctl.Choose(pickedCook), new Thickness(16, 14), 140, 48), 0, 0, 10, 10);
                    // Cooks without a PIN are drawn faint with the NeedPin note, and their tiles
                    // are disabled so they cannot be chosen. The SetPinHint line is added once if
                    // any such cook exists.
                    tile.IsEnabled = k.HasPin;
                    list.Children.Add(tile);
                }
                body.Children.Add(list);
                if (view.Cooks.Any(k => !k.HasPin))
                    body.Children.Add(Kit.Margin(Kit.Text(labels.SetPinHint, c.TextMuted, 13, null, true), 0, 0, 0, 10));
                // Idle sign-out choices and the sign-out action are offered only while a session
                // exists.
                if (view.Session != null)
                {
                    body.Children.Add(Kit.Margin(Kit.Text(labels.AutoSignOut, c.TextMuted, 14, null, false), 0, 4, 0, 6));
                    var idle = new WrapPanel();
                    foreach (var m in KdsCooks.IdleChoices)
                    {
                        var minutes = m;
                        // The choice equal to the current IdleMinutes is drawn as primary, and the
                        // test id carries the minute value.
                        idle.Children.Add(Button(c, KdsCookText.Idle(m, labels), m == view.IdleMinutes,
                            $"kds-cook-idle-{m}", () => ctl.SetIdleMinutes(minutes)));
                    }
                    body.Children.Add(idle);
                }
                var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                if (view.Session != null) actions.Children.Add(Button(c, labels.SignOut, false, "kds-cook-sign-out", ctl.SignOut));
                actions.Children.Add(Button(c, labels.Cancel, false, "kds-cook-cancel", ctl.Cancel));
                body.Children.Add(actions);
                break;
            default:
                // The {name} placeholder in the label is replaced by the chosen cook's name.
                body.Children.Add(Kit.Margin(Kit.Text(labels.EnterPin.Replace("{name}", prompt.Cook.Name), c.TextPrimary, 22,
                    FontWeight.Bold, false), 0, 0, 0, 12));
                var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                // Draws one dot per PIN position, with positions below prompt.Digits filled. For
                // example, with a length of 4 and 2 digits typed, the first two dots are filled
                // and the last two are empty.
                for (var i = 0; i < KdsCookController.PinLength; i++)
                    dots.Children.Add(new Border
                    {
                        Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Margin = new Thickness(7),
                        Background = Kit.Brush(i < prompt.Digits ? c.TextPrimary : c.SurfaceAlt),
                        BorderBrush = Kit.Brush(c.Border), BorderThickness = new Thickness(1),
                    });
                body.Children.Add(dots);
                var err = prompt.Error;
                // Отступ — на обёртке, а не внутри метки.
                var message = Kit.Text(err == null ? " " : KdsCookText.Error(err, labels, DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                    c.Late, 15, null, true);
                message.TextAlignment = TextAlignment.Center;
                body.Children.Add(Kit.Margin(Kit.Box(message, Colors.Transparent, 0, null, 1, null).TestId("kds-cook-error"), 0, 6, 0, 8));
                var pad = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                // Keys 1–9 are laid out in three rows, followed by a bottom row of cancel, 0 and
                // erase. Every pad key is disabled while prompt.Busy is set.
                foreach (var row in new[] { "123", "456", "789" })
                {
                    var r = new StackPanel { Orientation = Orientation.Horizontal };
                    foreach (var k in row)
                    {
                        var pinDigit = k;
                        r.Children.Add(PinKey(c, k.ToString(), $"kds-cook-pin-{k}", !prompt.Busy, () => _ = ctl.DigitAsync(pinDigit)));
                    }
                    pad.Children.Add(r);
                }
                var bottom = new StackPanel { Orientation = Orientation.Horizontal };
                // This key shows the Cancel label but is wired to Back, the same action as Escape.
                bottom.Children.Add(PinKey(c, labels.Cancel, "kds-cook-pin-back", !prompt.Busy, ctl.Back));
                bottom.Children.Add(PinKey(c, "0", "kds-cook-pin-0", !prompt.Busy, () => _ = ctl.DigitAsync('0')));
                bottom.Children.Add(PinKey(c, "⌫", "kds-cook-pin-erase", !prompt.Busy, ctl.Backspace));
                pad.Children.Add(bottom);
                body.Children.Add(pad);
                break;
        }

        // The panel is centered over the backdrop, capped at 620 wide, and keeps a 24 margin from
        // the edges.
        var box = Kit.Box(body, c.Surface, 14, c.Border, 1, new Thickness(20));
        box.MaxWidth = 620;
        box.Margin = new Thickness(24);
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(box);
        // Фокус — на оверлее, чтобы нажатия клавиш доходили до него.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// Labels longer than two characters, such as the cancel text, use a 14 font; digits and ⌫ use
    /// 26.
    /// </summary>
    private static Button PinKey(KdsPalette c, string text, string testId, bool enabled, Action onClick)
    {
        var b = Kit.Margin(Kit.Flat(Kit.Text(text, c.TextPrimary, text.Length > 2 ? 14 : 26, FontWeight.SemiBold, false),
            c.SurfaceAlt, c.Border, 12, testId, onClick, new Thickness(0), 110, 64), 4, 4, 4, 4);
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>
    /// A primary button gets an accent background with Bg-colored text; otherwise it uses the
    /// neutral surface with primary text.
    /// </summary>
    private static Button Button(KdsPalette c, string text, bool primary, string testId, Action onClick) =>
        Kit.Margin(Kit.Flat(Kit.Text(text, primary ? c.Bg : c.TextPrimary, 15, FontWeight.SemiBold, false),
            primary ? c.Accent : c.SurfaceAlt, c.Border, 10, testId, onClick, new Thickness(14, 10), 48, 48), 0, 0, 8, 8);

    /// <summary>Текущий повар — кнопкой на доске, которая открывает выбор.</summary>
    public static Button Chip(KdsPalette c, KdsCookLabels labels, KdsCookView view, Action onClick)
    {
        var warn = view.Required && view.Session == null; // вход требуется, а его нет
        // In the warning case both the text and the border use Warn. Otherwise a signed-in chip
        // gets primary semibold text, and a chip with no session gets muted normal text.
        return Kit.Flat(Kit.Text(KdsCookText.Chip(view, labels), warn ? c.Warn : (view.Session != null ? c.TextPrimary : c.TextMuted),
            13, view.Session != null ? FontWeight.SemiBold : FontWeight.Normal, false),
            c.SurfaceAlt, warn ? c.Warn : c.Border, 10, "kds-cook-chip", onClick, new Thickness(12, 7), 0, 32);
    }
}
