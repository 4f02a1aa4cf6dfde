using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>The chrome and board states it renders.</summary>
public static class Chrome
{
    /// <summary>Status chip for the live-feed connection. The dot and the label share one colour,
    /// so they never drift apart.</summary>
    public static Control ConnectionChip(KdsPalette c, WsState state)
    {
        // Any state not listed, including future ones, reads as Disconnected in the warning
        // colour.
        var (txt, dot) = state switch
        {
            WsState.Connected => (KdsStrings.Connected, c.Accent),
            WsState.Authenticating => (KdsStrings.Connecting, c.Warn),
            WsState.AuthFailed => (KdsStrings.AuthFailed, c.Red),
            _ => (KdsStrings.Disconnected, c.Warn),
        };
        var dotEl = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = Kit.Brush(dot),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var body = Kit.Row(
            dotEl,
            Kit.Gap(6, 8),
            Kit.Text(txt, dot, 12, weight: FontWeight.Medium));
        // The chip background is the same colour at 18% alpha, so it follows the dot and label
        // too.
        return Kit.Box(body, KdsPalette.Alpha(dot, 0.18), radius: 12, padding: new Thickness(10, 4, 10, 4))
            .TestId("kds-connection");
    }

    /// <summary>Location picker in the chrome. It opens a menu below the trigger with all
    /// locations first, then each location.</summary>
    public static Control LocationSelect(KdsPalette c, KdsUi ui, Action<string> onPick)
    {
        // A filter that is null or matches no known location shows the all-locations label.
        var current =
            ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter)?.DisplayName
            ?? KdsStrings.AllLocations;
        // Declared first so the click handler can anchor the menu to the trigger itself.
        Button? trigger = null;
        trigger = Kit.Flat(
                Kit.Text(current + " ▾", c.TextPrimary, 14),
                c.Surface, c.Border, radius: 10, testId: "kds-location-select",
                onClick: () =>
                {
                    // The menu is rebuilt on every click, so it always reflects the current
                    // location list and filter.
                    var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
                    // The all-locations entry carries a null id.
                    flyout.Items.Add(Entry(KdsStrings.AllLocations, null, "kds-location-all"));
                    foreach (var l in ui.Locations)
                        flyout.Items.Add(Entry(l.DisplayName, l.Id, "kds-location-" + l.Id));
                    flyout.ShowAt(trigger!);
                },
                minWidth: 48,
                minHeight: 48);
        return trigger;

        // An entry is checked when its id equals the filter, so a null filter checks the
        // all-locations entry.
        MenuItem Entry(string label, string? id, string testId)
        {
            var item = new MenuItem
            {
                Header = label,
                MinHeight = 48,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ui.LocationFilter == id,
            }.TestId(testId);
            // For the all-locations entry, onPick receives null.
            item.Click += (_, _) => onPick(id!);
            return item;
        }
    }

    /// <summary>Non-modal alert bar above the board: an icon, a coloured title and an optional
    /// muted hint.</summary>
    public static Control Banner(KdsPalette c, string icon, string title, string? hint, Color color, string testId)
    {
        var row = new List<Control>
        {
            Kit.Text(icon, c.TextPrimary, 18),
            Kit.Gap(10, 8),
            Kit.Text(title, color, 16, weight: FontWeight.Bold),
        };
        // With a null hint the row ends at the title.
        if (hint is not null)
            row.Add(Kit.Margin(Kit.Text(hint, c.TextMuted, 13, italic: true), left: 10));
        return Kit.Box(Kit.Row(row.ToArray()),
                KdsPalette.Alpha(color, 0.22), radius: 10, color: color,
                padding: new Thickness(14, 10))
            .TestId(testId);
    }

    /// <summary>Picks the board pane's banner. The order is location notice, load error,
    /// bridge source, then stale data. It returns null when none applies.</summary>
    public static Control? BoardBanner(KdsPalette c, KdsUi ui, bool hasContent, long nowMs)
    {
        // Order matters here. A locations notice travels in ui.Error, so it must be tested before
        // the generic load error. With an error but no content, no banner is returned.
        if (ui.Error is not null && hasContent && ui.LocationsNotice != StaffLocationsEmpty.None)
            return Banner(c, "📍", ui.Error, null, c.Warn, "kds-error-banner");
        if (ui.Error is not null && hasContent)
            return Banner(c, "⚠", KdsStrings.LoadError, KdsStrings.LoadErrorHint, c.Red, "kds-error-banner");
        // The bridge banner and the stale banner only show when there is no error. The bridge
        // banner does its own stale check and takes precedence.
        if (ui.Source is KdsFeedSource.Bridge && ui.Error is null)
            return BridgeBanner(c, ui, nowMs);
        // The stale threshold depends on whether the live feed is on.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed)) && ui.Error is null)
            return Banner(
                c,
                "🕑",
                KdsStrings.StaleData(
                    KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt) ?? 0)),
                null,
                c.Warn,
                "kds-stale-banner");
        return null;
    }

    /// <summary>Bridge source banner with the bridge name and the last sync time. It warns
    /// when the data has gone stale.</summary>
    private static Control BridgeBanner(KdsPalette c, KdsUi ui, long nowMs)
    {
        // Shows local wall-clock time, or a dash when there has never been a sync.
        var t = ui.LastSyncAt is { } s
            ? DateTimeOffset.FromUnixTimeMilliseconds(s).ToLocalTime().ToString("HH:mm")
            : "—";
        var hint = (ui.BridgeName ?? "—") + " · " + t;
        // The bridge threshold also weighs whether the bridge can reach the cloud.
        if (LineFlags.IsDataStale(
                nowMs, ui.LastSyncAt,
                LineFlags.StaleAfterFor(ui.LiveFeed, true, ui.BridgeCloudReachable)))
            return Banner(
                c,
                "🖧",
                KdsStrings.StaleData(
                    KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt) ?? 0)),
                hint,
                c.Warn,
                "kds-source-bridge");
        // When the data is fresh, the bridge name and sync time become the title in the sky
        // colour.
        return Banner(c, "🖧", hint, null, c.Sky, "kds-source-bridge");
    }

    /// <summary>The board's transient states share one layout: a stack centered in a transparent grid.</summary>
    public static Control Centered(string testId, params Control[] children)
    {
        var stack = Kit.Column(children);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        // Each child is centred on its own line so narrow items are not stretched to the widest
        // one.
        foreach (Control child in stack.Children)
            child.HorizontalAlignment = HorizontalAlignment.Center;
        // A transparent background, unlike none, makes the whole grid hit-testable.
        var placed = new UiaGrid { Background = Brushes.Transparent }.TestId(testId);
        placed.Children.Add(stack);
        return placed;
    }

    /// <summary>Loading state: a spinner and a caption.</summary>
    public static Control Loading(KdsPalette c, string testId) =>
        Centered(testId,
            new Spinner { Width = 40, Height = 40, Stroke = Kit.Brush(c.Sky) },
            Kit.Gap(0, 16),
            Kit.Text(KdsStrings.Loading, c.TextMuted, 18, weight: FontWeight.Medium));

    /// <summary>Offline or unreadable: retry in place.</summary>
    public static Control Error(KdsPalette c, KdsUi ui, string error, string testId, string retryId, Action onRetry)
    {
        // With a locations notice, the error text is shown as the notice message rather than as a
        // load error.
        if (ui.LocationsNotice != StaffLocationsEmpty.None)
            return LocationsNotice(c, error, testId, retryId, onRetry);
        return Error(c, error, testId, retryId, onRetry);
    }

    /// <summary>Locations notice: the message and a retry button.</summary>
    public static Control LocationsNotice(
        KdsPalette c, string notice, string testId, string retryId, Action onRetry)
    {
        var message = Kit.Text(notice, c.TextPrimary, 20, weight: FontWeight.Bold, wrap: true);
        message.TextAlignment = TextAlignment.Center;
        message.MaxWidth = 560;
        return Centered(
            testId,
            Kit.Text("📍", c.TextPrimary, 48),
            Kit.Gap(0, 12),
            message,
            Kit.Gap(0, 16),
            Kit.Flat(
                Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, weight: FontWeight.Bold),
                c.SurfaceAlt, c.Border, radius: 12, retryId, onRetry,
                new Thickness(28, 8), minWidth: 160, minHeight: 48));
    }

    public static Control Error(KdsPalette c, string error, string testId, string retryId, Action onRetry)
    {
        var hint = Kit.Text(KdsStrings.LoadErrorHint, c.TextMuted, 14, wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 520;

        var detail = Kit.Text(error, c.TextFaint, 12, wrap: true);
        detail.TextAlignment = TextAlignment.Center;
        detail.MaxWidth = 520;

        return Centered(
            testId,
            Kit.Text("⚠️", c.TextPrimary, 48),
            Kit.Gap(0, 12),
            Kit.Text(KdsStrings.LoadError, c.Red, 22, weight: FontWeight.Bold),
            Kit.Gap(0, 4),
            hint,
            Kit.Gap(0, 4),
            detail,
            Kit.Gap(0, 16),
            Kit.Flat(
                Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, weight: FontWeight.Bold),
                c.SurfaceAlt, c.Border, radius: 12, retryId, onRetry,
                new Thickness(28, 8), minWidth: 160, minHeight: 48));
    }

    public static Control Empty(KdsPalette c, string icon, string title, string hint, string testId)
    {
        var sub = Kit.Text(hint, c.TextFaint, 13, wrap: true);
        sub.TextAlignment = TextAlignment.Center;
        sub.MaxWidth = 520;
        return Centered(testId,
            Kit.Text(icon, c.TextPrimary, 48),
            Kit.Gap(0, 12),
            Kit.Text(title, c.TextMuted, 18, weight: FontWeight.Medium),
            Kit.Gap(0, 4),
            sub);
    }

    // Confirm modal overlay
    public static Control ConfirmOverlay(
        KdsPalette c,
        string title,
        string? message,
        string confirmLabel,
        Color confirmColor,
        string testId,
        Action onConfirm,
        Action onDismiss)
    {
        var contentStack = new StackPanel();
        contentStack.Children.Add(Kit.Text(title, c.TextPrimary, 20, weight: FontWeight.Bold, wrap: true));
        if (message is not null)
        {
            contentStack.Children.Add(Kit.Margin(Kit.Text(message, c.TextMuted, 14, wrap: true), top: 8));
        }

        // Two equal star columns split by a 12 px gutter. Cancel takes column 0 by default.
        var actions = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12, GridUnitType.Pixel)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var cancelBtn = Kit.Flat(
            Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, weight: FontWeight.Bold),
            c.SurfaceAlt, null, radius: 12, testId: testId + "-cancel", onClick: onDismiss, minWidth: 48, minHeight: 48);
        // Marks this as the dialog's cancel button.
        cancelBtn.IsCancel = true;
        cancelBtn.HorizontalAlignment = HorizontalAlignment.Stretch;

        var confirmBtn = Kit.Flat(
            Kit.Text(confirmLabel, Colors.White, 16, weight: FontWeight.Bold),
            confirmColor, null, radius: 12, testId: testId + "-confirm", onClick: onConfirm, minWidth: 48, minHeight: 48);
        confirmBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(confirmBtn, 2);

        actions.Children.Add(cancelBtn);
        actions.Children.Add(confirmBtn);
        contentStack.Children.Add(actions);

        var panel = Kit.Box(contentStack, c.Surface, radius: 16, color: c.Border, padding: new Thickness(20)).TestId(testId);
        panel.MinWidth = 320;
        panel.MaxWidth = 460;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        // Presses inside the panel are marked handled so they never reach the scrim and dismiss
        // it.
        panel.PointerPressed += (_, e) => e.Handled = true;

        var scrim = new Grid
        {
            Background = Kit.Brush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
        };
        scrim.Children.Add(panel);
        scrim.PointerPressed += (_, e) =>
        {
            // Only a press on the scrim itself, outside the panel, dismisses.
            if (e.Source == scrim) onDismiss();
        };
        scrim.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Handled so Escape does not bubble further once the dialog has closed.
                e.Handled = true;
                onDismiss();
            }
        };
        // Focus starts on Cancel, so keyboard input lands inside the overlay and a stray Enter
        // does not confirm.
        scrim.Loaded += (_, _) => cancelBtn.Focus();
        return scrim;
    }

    // Toast
    public static Control Toast(string msg, Color bg, Color fg)
    {
        var toast = Kit.Box(Kit.Text(msg, fg, 14, wrap: true), bg, radius: 10,
            padding: new Thickness(16, 10)).TestId("kds-toast");
        toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new Thickness(24, 0, 24, 24);
        toast.MaxWidth = 640;
        // The toast ignores pointer input, so taps fall through to the board beneath it.
        toast.IsHitTestVisible = false;
        return toast;
    }
}
