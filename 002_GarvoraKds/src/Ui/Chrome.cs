/*
 * Builds the kitchen display's chrome as new Avalonia control trees on each call, from a
 * KdsPalette, the KdsUi state and caller callbacks. The class holds no state, so a caller that
 * wants the chrome to follow new state must call again and swap the result in. BoardBanner tries
 * the banner cases in a fixed order and returns at the first match; the bridge case goes through
 * BridgeBanner and the rest through Banner. The loading, error, locations-notice and empty views
 * all go through Centered. ConfirmOverlay and StationSetSheet share one modal pattern: a dimmed
 * scrim that dismisses on a backdrop press or Escape, and focuses its cancel button once loaded.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;
using AvaloniaLayout = Avalonia.Layout;
using Spinner = Garvora.UI.Controls.Spinner;

namespace Garvora.Kds.Ui;

/// <summary>Shared frame — connection dot, location dropdown, the kitchen-header pill chip,
/// loading / error / empty views, brief toast.</summary>
public static class Chrome
{
    /// <summary>Kitchen-header connection pill — dot + label, one chip, every kitchen surface.</summary>
    public static Control ConnectionChip(KdsPalette c, WsState state)
    {
        // Any state other than Open, Connecting or AuthFailed gets the Disconnected label, in the
        // same warn color as Connecting, so only the label tells those two apart.
        var (label, fg) = state switch
        {
            WsState.Open => (KdsStrings.Connected, c.Accent),
            WsState.Connecting => (KdsStrings.Connecting, c.Warn),
            WsState.AuthFailed => (KdsStrings.AuthFailed, c.Red),
            _ => (KdsStrings.Disconnected, c.Warn),
        };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = Kit.Brush(fg), VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center };
        var row = Kit.Row(dot, Kit.Gap(6), Kit.Text(label, fg, 12, FontWeight.Medium));
        // The chip's fill is the state color at 18% alpha, so the tint always matches the dot and
        // label.
        var chip = Kit.Box(row, KdsPalette.Alpha(fg, 0.18), 12, null, 1, new Thickness(10, 4, 10, 4));
        return chip.TestId("kds-connection");
    }

    /// <summary>Location picker in the chrome. It opens a menu below the trigger with all
    /// locations first, then each location.</summary>
    public static Control LocationSelect(KdsPalette c, KdsUi ui, Action<string> onPick)
    {
        // The label is the display name of the location whose Id equals LocationFilter; a null
        // filter, or a filter matching no listed location, shows the all-locations text.
        var current =
            ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter)?.DisplayName
            ?? KdsStrings.AllLocations;
        // Declared as null first so the click lambda can capture the variable and anchor the
        // flyout to the button itself; the button is assigned before any click can happen.
        Button? trigger = null;
        trigger = Kit.Flat(
                Kit.Text(current + " ▾", c.TextPrimary, 14),
                c.Surface, c.Border, radius: 10, testId: "kds-location-select",
                onClick: () =>
                {
                    // The menu is rebuilt on every click, so its entries and check marks reflect
                    // Locations and LocationFilter at click time. The trigger's label is fixed
                    // when it is built.
                    var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
                    // The all-locations entry carries a null id, so it shows as checked exactly
                    // when LocationFilter is null.
                    flyout.Items.Add(Entry(KdsStrings.AllLocations, null, "kds-location-all"));
                    foreach (var l in ui.Locations)
                        flyout.Items.Add(Entry(l.DisplayName, l.Id, "kds-location-" + l.Id));
                    flyout.ShowAt(trigger!);
                },
                minWidth: 48,
                minHeight: 48);
        return trigger;

        // Local helper that captures ui and onPick; each entry is a radio item checked when its id
        // equals the current filter.
        MenuItem Entry(string label, string? id, string testId)
        {
            var item = new MenuItem
            {
                Header = label,
                MinHeight = 48,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ui.LocationFilter == id,
            }.TestId(testId);
            // The null-forgiving operator only silences the compiler; picking the all-locations
            // entry passes null to onPick at run time.
            item.Click += (_, _) => onPick(id!);
            return item;
        }
    }

    /// <summary>Warning banner — the app is live but something needs attention (data stale, feed down).
    /// <paramref name="onRetry"/> adds a Retry button for banners backed by a feed fetch.</summary>
    public static Control Banner(KdsPalette c, string icon, string title, string? hint, Color color, string testId,
        Action? onRetry = null)
    {
        // Null is passed in place of the hint, the retry gap and the retry button when no hint or
        // onRetry is given.
        var row = Kit.Row(
            Kit.Text(icon, c.TextPrimary, 18),
            Kit.Gap(10),
            Kit.Text(title, color, 16, FontWeight.Bold),
            hint == null ? null : Kit.Margin(Kit.Text(hint, c.TextMuted, 13, null, false, true), l: 10),
            onRetry == null ? null : Kit.Gap(12),
            onRetry == null ? null : Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 14, FontWeight.Bold),
                c.SurfaceAlt, c.Border, 10, "kds-banner-retry", onRetry,
                pad: new Thickness(16, 6), minHeight: 48, minWidth: 96));
        // The banner is filled with its accent color at 22% alpha and bordered in the same color,
        // so the title color, fill and border always agree.
        return Kit.Box(row, KdsPalette.Alpha(color, 0.22), 10, color, 1, new Thickness(14, 10)).TestId(testId);
    }

    /// <summary>The board's top banner: locations notice, load error, closed station, bridge source or
    /// stale data; null when none applies.</summary>
    public static Control BoardBanner(KdsPalette c, KdsUi ui, bool hasContent, long nowMs, Action? onRetry = null)
    {
        // Checks run in priority order and the first match wins. With an error, content on screen
        // and a locations notice set, the error text itself becomes the banner title, with no
        // hint.
        if (ui.Error != null && hasContent && ui.LocationsNotice != Garvora.Core.Staff.StaffLocationsEmpty.None)
            return Banner(c, "📍", ui.Error, null, c.Warn, "kds-error-banner", onRetry); // locations notice
        // Error banners need hasContent. With an error and no content, only the station-closed
        // case can still match, because the bridge and stale checks below also require no error;
        // otherwise the result is null.
        if (ui.Error != null && hasContent)
            return Banner(c, "⚠", KdsStrings.LoadError, KdsStrings.LoadErrorHint, c.Red, "kds-error-banner", onRetry);
        // The station set is closed.
        if (ui.StationOff is { } off)
        {
            // Schedule wording is used only when the reason is Schedule and a schedule is present;
            // any other case names the active set, or an empty name when there is none. Day labels
            // come from splitting KdsStrings.ScheduleDays on spaces.
            var detail = off == StationOffReason.Schedule && ui.StationOffSchedule != null
                ? KdsStrings.StationClosedSchedule(StationSets.ScheduleLabel(ui.StationOffSchedule,
                    KdsStrings.ScheduleDays.Split(' '), KdsStrings.ScheduleEveryDay))
                : KdsStrings.StationClosedSet(ui.ActiveSetName ?? "");
            // No retry is offered here, because retrying a fetch does not reopen a closed set.
            return Banner(c, "⏸", detail, KdsStrings.StationClosedTail, c.TextMuted, "kds-station-closed", null);
        }
        // A snapshot source with no error always gets the bridge banner, so the stale check below
        // is never reached for snapshot data.
        if (ui.Source == KdsFeedSource.Snapshot && ui.Error == null)
            return BridgeBanner(c, ui, nowMs);
        // Live feed, errorless, but the data has grown stale since the last frame.
        // The stale threshold depends on whether the live feed is on.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed)) && ui.Error == null)
            return Banner(c, "🕑", KdsStrings.StaleData(KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt) ?? 0)),
                null, c.Warn, "kds-stale-banner", onRetry);
        return null;
    }

    /// <summary>Bridge source banner with the bridge name and the last sync time. It warns
    /// when the data has gone stale.</summary>
    private static Control BridgeBanner(KdsPalette c, KdsUi ui, long nowMs)
    {
        // The last sync is shown as local 24-hour HH:mm, or a dash when no sync has happened.
        var t = ui.LastSyncAt is { } s
            ? DateTimeOffset.FromUnixTimeMilliseconds(s).ToLocalTime().ToString("HH:mm")
            : "—";
        // With no bridge name and a sync at 14:05 local time, the hint reads "— · 14:05".
        var hint = (ui.BridgeName ?? "—") + " · " + t;
        // The stale threshold here also takes the bridge flag and BridgeCloudReachable, so it can
        // differ from the live-feed threshold. When stale, the title shows the data's age and the
        // name/time goes in the hint. Otherwise a sky-colored banner shows the name/time as its
        // title. Neither variant offers a retry.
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
        return Banner(c, "🖧", hint, null, c.Sky, "kds-source-bridge");
    }

    /// <summary>The board's transient states share one layout: a stack centered in a transparent grid.</summary>
    public static Control Centered(string testId, params Control[] children)
    {
        // Every child is forced to center horizontally, which overrides any alignment the caller
        // set on it.
        var stack = Kit.Column(children);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        foreach (Control child in stack.Children)
            child.HorizontalAlignment = HorizontalAlignment.Center;
        // A transparent brush, unlike a null background, makes the grid take pointer input over
        // its whole area.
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
        // When a locations notice is active, the error text is shown as the notice message instead
        // of the generic load-error layout.
        if (ui.LocationsNotice != StaffLocationsEmpty.None)
            return LocationsNotice(c, error, testId, retryId, onRetry);
        return Error(c, error, testId, retryId, onRetry);
    }

    /// <summary>Locations notice: the message and a retry button.</summary>
    public static Control LocationsNotice(
        KdsPalette c, string notice, string testId, string retryId, Action onRetry)
    {
        // Capped at 560 wide and centered, so long notices wrap into a block under the pin icon.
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

    /// <summary>
    /// Full-screen load error: a heading, the generic hint, then the raw error text in small faint
    /// type, and a retry button tagged with retryId.
    /// </summary>
    public static Control Error(KdsPalette c, string error, string testId, string retryId, Action onRetry)
    {
        var hint = Kit.Text(KdsStrings.LoadErrorHint, c.TextMuted, 14, wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 520;

        // The error string is shown verbatim, so whatever the caller passes, including exception
        // text, appears on screen.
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

    /// <summary>A calm "nothing to show" state that still carries context.</summary>
    public static Control Empty(KdsPalette c, string icon, string title, string hint, string testId)
    {
        // The hint is capped at 520 wide and centered so it wraps under the title; the icon and
        // title are not width-limited.
        var hintText = Kit.Text(hint, c.TextFaint, 13, wrap: true);
        hintText.TextAlignment = TextAlignment.Center;
        hintText.MaxWidth = 520;
        return Centered(testId,
            Kit.Text(icon, c.TextPrimary, 48), Kit.Gap(0, 12),
            Kit.Text(title, c.TextMuted, 18, FontWeight.Medium),
            Kit.Gap(0, 4), hintText);
    }

    /// <summary>Modal confirmation overlaid on the grid (clicking the scrim cancels).</summary>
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
        // The message paragraph is added only when message is non-null; the title always shows.
        var contentStack = new StackPanel();
        contentStack.Children.Add(Kit.Text(title, c.TextPrimary, 20, weight: FontWeight.Bold, wrap: true));
        if (message is not null)
        {
            contentStack.Children.Add(Kit.Margin(Kit.Text(message, c.TextMuted, 14, wrap: true), top: 8));
        }

        // Two equal star columns around a 12-pixel gutter give both buttons the same width; the
        // cancel button stays in column 0 by default.
        var actions = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12, GridUnitType.Pixel)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var cancelBtn = Kit.Flat(
            Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, weight: FontWeight.Bold),
            c.SurfaceAlt, null, radius: 12, testId: testId + "-cancel", onClick: onDismiss, minWidth: 48, minHeight: 48);
        // IsCancel marks this as the cancel button, and it is also the button that receives focus
        // on load.
        cancelBtn.IsCancel = true;
        cancelBtn.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The confirm label is always white, so confirmColor must contrast with white.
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
        // Presses inside the panel are marked handled so they stop bubbling, and the scrim handler
        // also checks that the press started on the scrim itself, so only backdrop presses
        // dismiss.
        panel.PointerPressed += (_, e) => e.Handled = true;

        // The backdrop is black at 0x99 alpha, about 60% opacity, dimming the board behind.
        var scrim = new Grid
        {
            Background = Kit.Brush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
        };
        scrim.Children.Add(panel);
        scrim.PointerPressed += (_, e) =>
        {
            if (e.Source == scrim) onDismiss();
        };
        // Escape is handled here so it dismisses even when focus is on the panel's text; this
        // needs focus inside the scrim, which the Loaded handler provides.
        scrim.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                onDismiss();
            }
        };
        // Focus starts on Cancel, so keyboard input goes to the overlay and an accidental Enter
        // picks the non-destructive choice.
        scrim.Loaded += (_, _) => cancelBtn.Focus();
        return scrim;
    }

    /// <summary>Choose which saved station set this station runs; picking the current set just closes
    /// the sheet.</summary>
    public static Control StationSetSheet(KdsPalette c, KdsSetSwitch sw, Action<string?> onPick, Action onDismiss)
    {
        var options = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Local helper. The current set shows a check prefix and sky highlight; pressing it
        // dismisses instead of calling onPick, so reselecting the active set never triggers a
        // switch.
        Button Option(string label, bool current, string testId, string? setId)
        {
            var b = Kit.Flat(Kit.Text((current ? "✓ " : "") + label, current ? c.Sky : c.TextPrimary, 16,
                    current ? FontWeight.Bold : FontWeight.Normal),
                current ? KdsPalette.Alpha(c.Sky, 0.20) : c.SurfaceAlt, current ? c.Sky : c.Border, 12,
                testId, () => { if (current) onDismiss(); else onPick(setId); },
                minHeight: 48, minWidth: 48);
            b.HorizontalContentAlignment = AvaloniaLayout.HorizontalAlignment.Left;
            b.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 8, 0, 0);
            // Options are disabled while a switch is in progress; the cancel button stays enabled,
            // so the sheet can still be closed.
            b.IsEnabled = !sw.Busy;
            return b;
        }

        // One option per saved set in Sets order, then a final option with a null id that is
        // current when ActiveId is null.
        foreach (var s in sw.Sets)
            options.Children.Add(Option(s.Name, s.Id == sw.ActiveId, "kds-station-set-option-" + s.Id, s.Id));
        options.Children.Add(Option(KdsStrings.WinStationSetAll, sw.ActiveId == null, "kds-station-set-option-none", null));

        var card = new StackPanel();
        card.Children.Add(Kit.Text(KdsStrings.WinStationSetTitle, c.TextPrimary, 20, FontWeight.Bold, wrap: true));
        card.Children.Add(new ScrollViewer { Content = options, MaxHeight = 420,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        // The closed-sets warning appears only when at least one set name is listed, joined with
        // commas.
        if (sw.ClosedNames.Count > 0)
            card.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.WinStationSetClosed(string.Join(", ", sw.ClosedNames)), c.Warn, 14,
                    wrap: true).TestId("kds-station-set-closed"), t: 14));
        card.Children.Add(Kit.Margin(Kit.Text(KdsStrings.WinStationSetHint, c.TextFaint, 12, wrap: true), t: 10));
        var cancel = Kit.Flat(Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, null, 12,
            "kds-station-set-cancel", onDismiss);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Stretch;
        cancel.Margin = new Thickness(0, 16, 0, 0);
        card.Children.Add(cancel);
        // The card uses the same dismiss pattern as ConfirmOverlay: presses on the card are
        // swallowed, backdrop presses and Escape call onDismiss, and Cancel gets focus on load.
        var sheet = Kit.Box(card, c.Surface, 16, c.Border, 1, new Thickness(20));
        sheet.TestId("kds-station-set-sheet");
        sheet.MinWidth = 340;
        sheet.MaxWidth = 480;
        sheet.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
        sheet.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Center;
        sheet.PointerPressed += (_, e) => e.Handled = true;   // don't dismiss on the sheet

        var scrim = new Grid { Background = Kit.Brush(Color.FromArgb(0x99, 0, 0, 0)) };
        scrim.Children.Add(sheet);
        scrim.PointerPressed += (_, e) => { if (ReferenceEquals(e.Source, scrim)) onDismiss(); };
        scrim.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; onDismiss(); } };
        scrim.Loaded += (_, _) => cancel.Focus();
        return scrim;
    }

    /// <summary>Bottom-center brief toast pill. Positioned as an overlay by the caller; <paramref name="bottom"/>
    /// is the bottom margin.</summary>
    public static Control Toast(string msg, Color bg, Color fg, double bottom = 24)
    {
        // The text wraps inside a 640-wide cap, so long messages grow taller rather than wider.
        var bubble = Kit.Box(Kit.Text(msg, fg, 14, wrap: true), bg, 10, null, 1, new Thickness(16, 10));
        bubble.HorizontalAlignment = AvaloniaLayout.HorizontalAlignment.Center;
        bubble.VerticalAlignment = AvaloniaLayout.VerticalAlignment.Bottom;
        // 24-pixel side margins keep the pill off the window edges on narrow screens; bottom sets
        // its lift from the bottom edge.
        bubble.Margin = new Thickness(24, 0, 24, bottom);
        bubble.MaxWidth = 640;
        // Hit testing is off, so the toast never blocks taps on the controls beneath it.
        bubble.IsHitTestVisible = false;
        return bubble.TestId("kds-toast");
    }
}
