/*
 * Builds the station overlay: a dimmed backdrop with a centered card showing status lines, any
 * error, and action buttons. The view decides which lines and buttons appear, and the callbacks
 * carry the actions back to the caller. The overlay can be closed by clicking the backdrop,
 * pressing Escape or pressing Close, and each of these calls onClose. Chip builds the small header
 * button, which turns red for a revoked or refused station.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Kds.Ui;
using Garvora.UI.Controls;
using static Garvora.Kds.Ui.Kit;

namespace Garvora.Kds.Station;

/// <summary>Окно станции кухни поверх доски: состояние, подготовка, вход, закрытие.</summary>
public sealed class KdsStationScreen : UiaGrid
{
    public KdsStationScreen(
        KdsPalette c,
        KdsStationLabels labels,
        KdsStationView view,
        Action onPrepare,
        Action onSignIn,
        Action onClose)
    {
        this.TestId("kds-station-screen");
        Background = Brush(Avalonia.Media.Color.FromArgb(0xCC, 0, 0, 0));
        Focusable = true;
        // Only a release on the grid itself closes; clicks inside the card have a different source
        // and leave it open.
        PointerReleased += (_, e) =>
        {
            if (ReferenceEquals(e.Source, this)) onClose();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) onClose();
        };

        var body = new StackPanel();
        body.Children.Add(Kit.Margin(Text("🖥  " + labels.Title, c.TextPrimary, size: 22,
            weight: Avalonia.Media.FontWeight.Bold), 0, 0, 0, 10));
        // Each line is colored by its tone, with any other tone falling back to muted text, and
        // its Tag becomes the test id.
        foreach (var line in KdsStationLines.Of(view, labels))
        {
            var color = line.Tone switch
            {
                KdsStationLines.Tone.Fresh => c.Fresh,
                KdsStationLines.Tone.Warn => c.Warn,
                KdsStationLines.Tone.Late => c.Late,
                _ => c.TextMuted
            };
            var block = Kit.Margin(Text(line.Text, color, size: 15, wrap: true), 0, 0, 0, 10);
            body.Children.Add(Box(block, Avalonia.Media.Colors.Transparent).TestId(line.Tag));
        }
        if (view.Error is { } error)
        {
            var block = Kit.Margin(Text(KdsStationLines.ErrorText(error, labels), c.Late,
                size: 14, wrap: true), 0, 0, 0, 10);
            body.Children.Add(Box(block, Avalonia.Media.Colors.Transparent).TestId("kds-station-error"));
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Prepare appears only when the view allows it and the status needs it. While Busy, it
        // shows an ellipsis and is disabled, so a second tap cannot start another run.
        if (view.CanPrepare && KdsStationLines.PrepareNeeded(view.Status))
        {
            var prepare = Button(c, view.Busy ? "…" : labels.Prepare,
                true, "kds-station-prepare", onPrepare);
            prepare.IsEnabled = !view.Busy;
            actions.Children.Add(prepare);
        }
        if (onSignIn is not null)
        {
            // Sign-in is styled as the primary button only when Prepare is not allowed.
            actions.Children.Add(Button(c, labels.SignIn, !view.CanPrepare,
                "kds-station-sign-in", onSignIn));
        }
        actions.Children.Add(Button(c, labels.Close, false, "kds-station-close", onClose));
        body.Children.Add(actions);

        // The card is centered, capped at 560 wide and kept 24 from the edges.
        var panel = Box(body, c.Surface, 14, c.Border, 1, new Thickness(20));
        panel.MaxWidth = 560;
        panel.Margin = new Thickness(24);
        panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        panel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Children.Add(panel);

        // Фокус сразу на окно — Escape закрывает.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// Shared style: primary buttons use the accent fill with background-colored text, and the
    /// others use the alternate surface. Each has a minimum size of 48, and a 10 right margin
    /// spaces buttons in the wrap panel.
    /// </summary>
    private static Button Button(KdsPalette c, string text, bool primary, string testId, Action onClick)
    {
        var b = Flat(Text(text, primary ? c.Bg : c.TextPrimary, size: 15, weight: Avalonia.Media.FontWeight.SemiBold),
            primary ? c.Accent : c.SurfaceAlt, c.Border, 10, testId, onClick,
            new Thickness(16, 10, 16, 10), minHeight: 48, minWidth: 48);
        return Kit.Margin(b, 0, 0, 10, 0);
    }

    /// <summary>Кнопка станции для шапки. Красная, когда станция отозвана или отклонена.</summary>
    public static Button Chip(KdsPalette c, KdsStationLabels labels, KdsStationStatus? status, Action onClick)
    {
        // The chip is red only when the station is provisioned and either revoked or refused; a
        // null or unprovisioned status stays muted.
        var bad = status is not null && status.Provisioned && (status.Revoked || status.Refused);
        var b = Flat(Text("🖥 " + labels.Title,
            bad ? c.Late : c.TextMuted, size: 12),
            c.SurfaceAlt, bad ? c.Late : c.Border, 10, "kds-station-chip", onClick,
            new Thickness(10, 6, 10, 6), minHeight: 32);
        return b;
    }
}
