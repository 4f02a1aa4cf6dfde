using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Net;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;
using FaLo = Avalonia.Layout;
using Spinner = Garvora.UI.Controls.Spinner;

namespace Garvora.Kds.Ui;

/// <summary>Shared frame — connection dot, location dropdown, the kitchen-header pill chip,
/// loading / error / empty views, brief toast.</summary>
public static class Chrome
{
    /// <summary>Kitchen-header connection pill — dot + label, one chip, every kitchen surface.</summary>
    public static Control ConnectionChip(KdsPalette c, WsState state)
    {
        // Any state other than Open, Connecting or AuthFailed shows as Disconnected in the warning
        // colour.
        var (label, fg) = state switch
        {
            WsState.Open => (KdsStrings.Connected, c.Accent),
            WsState.Connecting => (KdsStrings.Connecting, c.Warn),
            WsState.AuthFailed => (KdsStrings.AuthFailed, c.Red),
            _ => (KdsStrings.Disconnected, c.Warn),
        };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = Kit.Brush(fg), VerticalAlignment = FaLo.VerticalAlignment.Center };
        var row = Kit.Row(dot, Kit.Gap(6), Kit.Text(label, fg, 12, FontWeight.Medium));
        // The chip fill is the status colour at 18% alpha, so dot, label and background share one
        // hue.
        var chip = Kit.Box(row, KdsPalette.Alpha(fg, 0.18), 12, null, 1, new Thickness(10, 4, 10, 4));
        return chip.TestId("kds-connection");
    }

    /// <summary>Location dropdown — all locations or a single one.</summary>
    public static Control LocationSelect(KdsPalette c, KdsUi ui, Action<string> onPick)
    {
        // Falls back to the All label when the filter is null or matches no loaded location.
        var name = ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter)?.DisplayName
                   ?? KdsStrings.AllLocations;
        // Declared before assignment so the click lambda can capture it and pass it to ShowAt; the
        // lambda only runs on click, after the assignment.
        Button anchor = null!;
        anchor = Kit.Flat(Kit.Text(name + " ▾", c.TextPrimary, 14), c.Surface, c.Border, 10,
            "kds-location-select", () =>
            {
                // The flyout is rebuilt on every click, so the radio checks and the location list
                // match the current filter and locations.
                var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
                MenuItem Item(string label, string? id, string testId)
                {
                    // The All entry has a null id, so it is checked exactly when no filter is set.
                    var mi = new MenuItem { Header = label, MinHeight = 48, ToggleType = MenuItemToggleType.Radio, IsChecked = ui.LocationFilter == id };
                    mi.TestId(testId);
                    // The All entry passes a null id to onPick.
                    mi.Click += (_, _) => onPick(id!);
                    return mi;
                }
                flyout.Items.Add(Item(KdsStrings.AllLocations, null, "kds-location-all"));
                foreach (var loc in ui.Locations)
                    flyout.Items.Add(Item(loc.DisplayName, loc.Id, "kds-location-" + loc.Id));
                flyout.ShowAt(anchor);
            }, minHeight: 48, minWidth: 48);
        return anchor;
    }

    /// <summary>Warning banner — the app is live but something needs attention (data stale, feed down).
    /// <paramref name="onRetry"/> adds a Retry button for banners backed by a feed fetch.</summary>
    public static Control Banner(KdsPalette c, string icon, string title, string? hint, Color color, string testId,
        Action? onRetry = null)
    {
        var row = Kit.Row(
            Kit.Text(icon, c.TextPrimary, 18),
            Kit.Gap(10),
            Kit.Text(title, color, 16, FontWeight.Bold),
            hint == null ? null : Kit.Margin(Kit.Text(hint, c.TextMuted, 13, null, false, true), l: 10),
            onRetry == null ? null : Kit.Gap(12),
            onRetry == null ? null : Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 14, FontWeight.Bold),
                c.SurfaceAlt, c.Border, 10, "kds-banner-retry", onRetry,
                pad: new Thickness(16, 6), minHeight: 48, minWidth: 96));
        // Translucent fill at 22% alpha of the banner colour, with a solid border in the same
        // colour.
        return Kit.Box(row, KdsPalette.Alpha(color, 0.22), 10, color, 1, new Thickness(14, 10)).TestId(testId);
    }

    /// <summary>The board's top banner: locations notice, load error, closed station, bridge source or
    /// stale data; null when none applies.</summary>
    public static Control BoardBanner(KdsPalette c, KdsUi ui, bool hasContent, long nowMs, Action? onRetry = null)
    {
        // Order matters: the locations notice and the load error match the same condition, so the
        // narrower notice test must come first. Both need hasContent; with an error and no
        // content, only the closed-station check below can still return a banner, because the
        // snapshot and stale checks also require no error.
        if (ui.Error != null && hasContent && ui.LocationsNotice != Garvora.Core.Staff.StaffLocationsEmpty.None)
            return Banner(c, "📍", ui.Error, null, c.Warn, "kds-error-banner", onRetry); // locations notice
        if (ui.Error != null && hasContent)
            return Banner(c, "⚠", KdsStrings.LoadError, KdsStrings.LoadErrorHint, c.Red, "kds-error-banner", onRetry);
        // The station set is closed.
        if (ui.StationOff is { } off)
        {
            // The schedule wording needs both the Schedule reason and a schedule. Otherwise the
            // set-name wording is used, with an empty name when none is active.
            var detail = off == StationOffReason.Schedule && ui.StationOffSchedule != null
                ? KdsStrings.StationClosedSchedule(StationSets.ScheduleLabel(ui.StationOffSchedule,
                    KdsStrings.ScheduleDays.Split(' '), KdsStrings.ScheduleEveryDay))
                : KdsStrings.StationClosedSet(ui.ActiveSetName ?? "");
            // A closed station gets no Retry, because refetching does not reopen it.
            return Banner(c, "⏸", detail, KdsStrings.StationClosedTail, c.TextMuted, "kds-station-closed", null);
        }
        // A snapshot source always gets the bridge banner, which is never null, so the stale check
        // below only ever sees non-snapshot sources.
        if (ui.Source == KdsFeedSource.Snapshot && ui.Error == null)
            return BridgeBanner(c, ui, nowMs);
        // Live feed, errorless, but the data has grown stale since the last frame.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed)) && ui.Error == null)
            return Banner(c, "🕑", KdsStrings.StaleData(KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt) ?? 0)),
                null, c.Warn, "kds-stale-banner", onRetry);
        // Null means the board shows no banner.
        return null;
    }

    /// <summary>Snapshot-source banner — bridge name and last sync time; warns when the data is stale.</summary>
    private static Control BridgeBanner(KdsPalette c, KdsUi ui, long nowMs)
    {
        // LastSyncAt is Unix milliseconds, shown as local HH:mm. A dash is shown when no sync has
        // happened.
        var time = ui.LastSyncAt is { } t ? DateTimeOffset.FromUnixTimeMilliseconds(t).ToLocalTime().ToString("HH:mm") : "—";
        var meta = (ui.BridgeName ?? "—") + " · " + time;
        // The snapshot threshold also depends on whether the bridge can reach the cloud, so it can
        // differ from the live-feed threshold. The age falls back to 0 when DataAgeMs gives null.
        if (LineFlags.IsDataStale(nowMs, ui.LastSyncAt, LineFlags.StaleAfterFor(ui.LiveFeed, true, ui.BridgeCloudReachable)))
            return Banner(c, "🖧", KdsStrings.StaleData(KitchenLogic.FormatDuration(LineFlags.DataAgeMs(nowMs, ui.LastSyncAt) ?? 0)), meta, c.Warn, "kds-source-bridge");
        // Fresh snapshot data shows the bridge name and time as the title in the calm sky colour.
        // Neither bridge banner has a Retry button.
        return Banner(c, "🖧", meta, null, c.Sky, "kds-source-bridge");
    }

    /// <summary>Full-height centered content.</summary>
    public static Control Centered(string testId, params Control[] children)
    {
        var col = Kit.Column(children);
        col.HorizontalAlignment = FaLo.HorizontalAlignment.Center;
        col.VerticalAlignment = FaLo.VerticalAlignment.Center;
        // Each child is centred on its own, since a column otherwise stretches children across its
        // width.
        foreach (var ch in col.Children) ch.HorizontalAlignment = FaLo.HorizontalAlignment.Center;
        // A transparent background, unlike none, makes the whole grid area hit-testable.
        var grid = new UiaGrid { Background = Brushes.Transparent }.TestId(testId);
        grid.Children.Add(col);
        return grid;
    }

    public static Control Loading(KdsPalette c, string testId) =>
        Centered(testId, new Spinner { Width = 40, Height = 40, Stroke = Kit.Brush(c.Sky) },
            Kit.Gap(0, 16), Kit.Text(KdsStrings.Loading, c.TextMuted, 18, FontWeight.Medium));

    /// <summary>The board's state-aware error: locations notice vs. genuine load error.</summary>
    public static Control Error(KdsPalette c, KdsUi ui, string error, string testId, string retryId, Action onRetry) =>
        ui.LocationsNotice != Garvora.Core.Staff.StaffLocationsEmpty.None
            ? LocationsNotice(c, error, testId, retryId, onRetry)
            : Error(c, error, testId, retryId, onRetry);

    /// <summary>A valid "nothing assigned to you" state — still carries Retry since staff assignments
    /// may have just changed.</summary>
    public static Control LocationsNotice(KdsPalette c, string notice, string testId, string retryId, Action onRetry)
    {
        var noticeText = Kit.Text(notice, c.TextPrimary, 20, FontWeight.Bold, wrap: true);
        noticeText.TextAlignment = TextAlignment.Center;
        noticeText.MaxWidth = 560;
        return Centered(testId,
            Kit.Text("📍", c.TextPrimary, 48), Kit.Gap(0, 12), noticeText,
            Kit.Gap(0, 16),
            Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, c.Border, 12,
                retryId, onRetry, new Thickness(28, 8), minWidth: 160, minHeight: 48));
    }

    public static Control Error(KdsPalette c, string error, string testId, string retryId, Action onRetry)
    {
        var hint = Kit.Text(KdsStrings.LoadErrorHint, c.TextMuted, 14, wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 520;
        // The raw error text sits under the generic hint in the faintest colour.
        var detail = Kit.Text(error, c.TextFaint, 12, wrap: true);
        detail.TextAlignment = TextAlignment.Center;
        detail.MaxWidth = 520;
        return Centered(testId,
            Kit.Text("⚠️", c.TextPrimary, 48), Kit.Gap(0, 12),
            Kit.Text(KdsStrings.LoadError, c.Red, 22, FontWeight.Bold),
            Kit.Gap(0, 4), hint, Kit.Gap(0, 4), detail,
            Kit.Gap(0, 16),
            Kit.Flat(Kit.Text(KdsStrings.Retry, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, c.Border, 12,
                retryId, onRetry, new Thickness(28, 8), minWidth: 160, minHeight: 48));
    }

    /// <summary>A calm "nothing to show" state that still carries context.</summary>
    public static Control Empty(KdsPalette c, string icon, string title, string hint, string testId)
    {
        var hintText = Kit.Text(hint, c.TextFaint, 13, wrap: true);
        hintText.TextAlignment = TextAlignment.Center;
        hintText.MaxWidth = 520;
        return Centered(testId,
            Kit.Text(icon, c.TextPrimary, 48), Kit.Gap(0, 12),
            Kit.Text(title, c.TextMuted, 18, FontWeight.Medium),
            Kit.Gap(0, 4), hintText);
    }

    /// <summary>Modal confirmation overlaid on the grid (clicking the scrim cancels).</summary>
    public static Control ConfirmOverlay(KdsPalette c, string title, string? message, string confirmLabel,
        Color confirmColor, string testId, Action onConfirm, Action onDismiss)
    {
        var msgCol = new StackPanel();
        msgCol.Children.Add(Kit.Text(title, c.TextPrimary, 20, FontWeight.Bold, wrap: true));
        if (message != null) msgCol.Children.Add(Kit.Margin(Kit.Text(message, c.TextMuted, 14, wrap: true), t: 8));

        // Two equal star columns with a 12 px gutter. Cancel stays in column 0 by default and
        // Confirm goes to column 2.
        var actions = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        actions.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        var cancel = Kit.Flat(Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, null, 12,
            testId + "-cancel", onDismiss);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = FaLo.HorizontalAlignment.Stretch;
        var confirm = Kit.Flat(Kit.Text(confirmLabel, Colors.White, 16, FontWeight.Bold), confirmColor, null, 12,
            testId + "-confirm", onConfirm);
        confirm.HorizontalAlignment = FaLo.HorizontalAlignment.Stretch;
        Grid.SetColumn(confirm, 2);
        actions.Children.Add(cancel);
        actions.Children.Add(confirm);
        msgCol.Children.Add(actions);

        var card = Kit.Box(msgCol, c.Surface, 16, c.Border, 1, new Thickness(20));
        card.TestId(testId);
        card.MinWidth = 320;
        card.MaxWidth = 460;
        card.HorizontalAlignment = FaLo.HorizontalAlignment.Center;
        card.VerticalAlignment = FaLo.VerticalAlignment.Center;
        // Stops card presses from bubbling to the scrim, which would dismiss.
        card.PointerPressed += (_, e) => e.Handled = true; // don't dismiss on the card

        // Alpha 0x99 is 153 of 255, about 60% black.
        var scrim = new Grid { Background = Kit.Brush(Color.FromArgb(0x99, 0, 0, 0)) };
        scrim.Children.Add(card);
        // Only presses that land on the bare scrim dismiss; presses inside the card are stopped by
        // the card's handler and fail this check.
        scrim.PointerPressed += (_, e) => { if (ReferenceEquals(e.Source, scrim)) onDismiss(); };
        // Marked handled so Escape is not processed again further up the tree.
        scrim.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; onDismiss(); } };
        // Focusing Cancel on load routes key events into the scrim, so its Escape handler fires
        // without a click first.
        scrim.Loaded += (_, _) => cancel.Focus();
        return scrim;
    }

    /// <summary>Choose which saved station set this station runs; picking the current set just closes
    /// the sheet.</summary>
    public static Control StationSetSheet(KdsPalette c, KdsSetSwitch sw, Action<string?> onPick, Action onDismiss)
    {
        var options = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        Button Option(string label, bool current, string testId, string? setId)
        {
            // Picking the set that is already active only dismisses, so no switch is requested.
            var b = Kit.Flat(Kit.Text((current ? "✓ " : "") + label, current ? c.Sky : c.TextPrimary, 16,
                    current ? FontWeight.Bold : FontWeight.Normal),
                current ? KdsPalette.Alpha(c.Sky, 0.20) : c.SurfaceAlt, current ? c.Sky : c.Border, 12,
                testId, () => { if (current) onDismiss(); else onPick(setId); },
                minHeight: 48, minWidth: 48);
            b.HorizontalContentAlignment = FaLo.HorizontalAlignment.Left;
            b.HorizontalAlignment = FaLo.HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 8, 0, 0);
            // Every option is disabled while a switch is in progress; Cancel stays enabled so the
            // sheet can still be closed.
            b.IsEnabled = !sw.Busy;
            return b;
        }

        foreach (var s in sw.Sets)
            options.Children.Add(Option(s.Name, s.Id == sw.ActiveId, "kds-station-set-option-" + s.Id, s.Id));
        // The "all stations" entry uses a null set id and comes last. It is current when no set is
        // active.
        options.Children.Add(Option(KdsStrings.WinStationSetAll, sw.ActiveId == null, "kds-station-set-option-none", null));

        var card = new StackPanel();
        card.Children.Add(Kit.Text(KdsStrings.WinStationSetTitle, c.TextPrimary, 20, FontWeight.Bold, wrap: true));
        // Long set lists scroll inside a 420 px cap instead of growing the sheet.
        card.Children.Add(new ScrollViewer { Content = options, MaxHeight = 420,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        if (sw.ClosedNames.Count > 0)
            card.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.WinStationSetClosed(string.Join(", ", sw.ClosedNames)), c.Warn, 14,
                    wrap: true).TestId("kds-station-set-closed"), t: 14));
        card.Children.Add(Kit.Margin(Kit.Text(KdsStrings.WinStationSetHint, c.TextFaint, 12, wrap: true), t: 10));
        var cancel = Kit.Flat(Kit.Text(KdsStrings.Cancel, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, null, 12,
            "kds-station-set-cancel", onDismiss);
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = FaLo.HorizontalAlignment.Stretch;
        cancel.Margin = new Thickness(0, 16, 0, 0);
        card.Children.Add(cancel);
        var sheet = Kit.Box(card, c.Surface, 16, c.Border, 1, new Thickness(20));
        sheet.TestId("kds-station-set-sheet");
        sheet.MinWidth = 340;
        sheet.MaxWidth = 480;
        sheet.HorizontalAlignment = FaLo.HorizontalAlignment.Center;
        sheet.VerticalAlignment = FaLo.VerticalAlignment.Center;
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
        var bubble = Kit.Box(Kit.Text(msg, fg, 14, wrap: true), bg, 10, null, 1, new Thickness(16, 10));
        bubble.HorizontalAlignment = FaLo.HorizontalAlignment.Center;
        bubble.VerticalAlignment = FaLo.VerticalAlignment.Bottom;
        bubble.Margin = new Thickness(24, 0, 24, bottom);
        bubble.MaxWidth = 640;
        // The toast never takes pointer input, so it does not block taps on the board beneath.
        bubble.IsHitTestVisible = false;
        return bubble.TestId("kds-toast");
    }
}
