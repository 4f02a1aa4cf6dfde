/*
 * Builds the Avalonia controls for the kitchen display's side panels and banners from a KdsUi
 * snapshot: the station and preset picker, all-day totals, the recall list with its per-line view,
 * the upcoming rail, the stop list, the bump-undo toast, void alerts and board settings. Every
 * method is a static builder with no shared state. Each reads what it shows from KdsUi and wires
 * taps either to KdsBoard methods or to callbacks supplied by the caller. Settings edits copy
 * board.Ui.Settings at click time with a `with` expression and pass the copy to
 * board.UpdateSettings. StopList and StopRows split one panel so the caller can keep the search
 * box while the rows are rebuilt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.Kds.Data;
using Garvora.Kds.Repo;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>
/// The KDS side panels: station focus, the board settings, the recall strip,
/// the upcoming rail, and the 86 stop list.
/// </summary>
public static class Panels
{
    /// <summary>
    /// Shared frame for Stations, AllDay, Recall, UpcomingPanel and Settings. Content sits in a
    /// vertical scroll viewer capped at 356 px, so a long list scrolls inside the box instead of
    /// growing the panel. StopList builds its own, taller frame instead.
    /// </summary>
    private static Control PanelBox(KdsPalette c, Control content) =>
        Kit.Box(
            new ScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, MaxHeight = 356 },
            c.Surface,
            12,
            c.Border,
            1,
            new Thickness(12));

    /* === station focus === */
    public static Control Stations(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        // A non-null LockedPresetId is the only lock signal. It picks the header row below and
        // disables every station chip.
        var locked = ui.LockedPresetId != null;
        var panel = new StackPanel();

        // A locked KDS is a fixed line: this terminal shows only its preset's
        // stations and won't let anyone re-aim it. Unlocking gets the full,
        // tappable list back.
        if (locked)
        {
            // When the locked preset has no name, the header falls back to the generic stations
            // title.
            panel.Children.Add(Kit.Row(
                Kit.Text("🔒 " + (ui.LockedPresetName ?? KdsStrings.Stations), c.TextPrimary, 14, FontWeight.Bold),
                Kit.Gap(10, 8),
                Kit.Chip(c, KdsStrings.PresetUnlock, false, "kds-preset-unlock", board.UnlockPreset)));
            panel.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.PresetLockedHint, c.TextFaint, 11, italic: true), 0, 6, 0, 0));
        }
        else
        {
            // Shown only while unlocked, because it describes tapping chips that are disabled
            // while locked.
            panel.Children.Add(Kit.Text(KdsStrings.StationsHint, c.TextMuted, 12, italic: true));
        }

        // Named presets — each one selects its own set of stations.
        if (ui.Presets.Count > 0)
        {
            // The presets block is skipped entirely when no presets exist, so an unconfigured
            // terminal shows only station chips.
            panel.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.PresetsTitle, c.TextMuted, 12, FontWeight.Bold), 0, 10, 0, 6));
            // A preset chip is marked selected only when it is the locked one. Tapping it hands
            // the whole preset to board.LockToPreset. Its test id is "kds-preset-" followed by the
            // preset id.
            panel.Children.Add(Kit.Flow(ui.Presets.Select(p => (Control)Kit.Chip(
                c, p.Name, p.Id == ui.LockedPresetId, "kds-preset-" + p.Id, () => board.LockToPreset(p)))));
        }

        // An empty StationIds set means every station, so "All stations" is selected exactly when
        // nothing is picked. It is not an empty screen.
        // While a preset is locked the station chips are feedback
        // only — unlock first to narrow further.
        var chips = new List<Control>
        {
            Kit.Chip(c, KdsStrings.AllStations, ui.StationIds.Count == 0,
                "kds-station-all", board.ClearStations, enabled: !locked),
        };
        // Each station chip reads its selected state from StationIds and toggles through the
        // board. The lambda captures its own `st`, so each chip toggles its own id.
        chips.AddRange(ui.Stations.Select(st =>
            Kit.Chip(c, st.Name, ui.StationIds.Contains(st.Id),
                "kds-station-" + st.Id, () => board.ToggleStation(st.Id), enabled: !locked)));
        // The "All stations" chip leads the flow because it was put first in the list.
        panel.Children.Add(Kit.Margin(Kit.Flow(chips), 0, 10, 0, 0));
        return PanelBox(c, panel);
    }

    /* === all-day totals === */
    public static Control AllDay(KdsPalette c, KdsUi ui) => PanelBox(
        c,
        ui.AllDay.Count == 0
            ? Kit.Text(KdsStrings.AllDayEmpty, c.TextMuted, 13)
            : Kit.Flow(ui.AllDay.Select(e => Kit.Box(
                Kit.Row(
                    Kit.Text(LineFlags.FormatLineQtySuffixed(e.Qty, e.SoldByWeight), c.Warn, 14, FontWeight.Bold),
                    Kit.Gap(6),
                    Kit.Text(e.Name, c.TextPrimary, 13)),
                c.SurfaceAlt,
                8,
                c.Border,
                1,
                new Thickness(12, 7)))));

    /* === recall of bumped orders === */
    /// <summary>
    /// Elapsed time is nowMs minus BumpedAt, taken from one caller-supplied clock so every row in a
    /// render agrees.
    /// </summary>
    public static Control Recall(
        KdsPalette c,
        KdsUi ui,
        long nowMs,
        Action<RecallEntry> onRecall,
        Action<RecallEntry>? onToggleView = null,
        Action<RecallEntry, string>? onRecallLine = null)
    {
        // Labels are read once per render and passed on to RecallLinesView, so the list and the
        // expanded lines use the same label set.
        var labels = FutureRecallLabels.Current;
        // With nothing bumped, the panel shows only the empty text, and no expanded view is built
        // even if RecallView is still set.
        if (ui.Recall.Count == 0)
            return PanelBox(c, Kit.Text(KdsStrings.RecallEmpty, c.TextMuted, 13));
        var panel = new StackPanel();
        panel.Children.Add(Kit.Flow(ui.Recall.Select(e =>
        {
            // When RecallView is null, `?.` yields null, which never equals an OrderId, so no row
            // is marked as viewing. A viewing row gets a hide label, a 0.25 sky tint on its button
            // and a sky border.
            var viewing = ui.RecallView?.OrderId == e.OrderId;
            // The elapsed text is nowMs minus BumpedAt. For example, nowMs 130000 and BumpedAt
            // 70000 pass 60000 ms to FormatDuration. The table name is left out when null. The
            // view button's callback may be null, and then tapping does nothing.
            return (Control)Kit.Box(Kit.Row(
                Kit.Text(e.HeaderNo, c.TextPrimary, 13, FontWeight.Bold),
                e.TableName is { } tn ? Kit.Margin(Kit.Text(tn, c.TextMuted, 12), 6, 0, 0, 0) : null,
                Kit.Margin(Kit.Text(KdsStrings.BumpedAgo + " " + KitchenLogic.FormatDuration(nowMs - e.BumpedAt),
                    c.TextFaint, 11), 6, 0, 0, 0),
                Kit.Margin(Kit.Flat(Kit.Text(viewing ? labels.RecallViewHide : labels.RecallView, c.TextPrimary, 12, FontWeight.Medium),
                    viewing ? KdsPalette.Alpha(c.Sky, 0.25) : c.Surface,
                    c.Border, 6, "kds-recall-view-" + e.OrderId,
                    onClick: () => onToggleView?.Invoke(e), padding: new Thickness(12, 5, 12, 5)), 8, 0, 0, 0),
                Kit.Margin(Kit.Flat(Kit.Text(KdsStrings.RecallAction, Colors.White, 12, FontWeight.Medium),
                    KdsPalette.Alpha(c.Sky, 0.5), null, 6, "kds-recall-" + e.OrderId,
                    onClick: () => onRecall(e), padding: new Thickness(12, 5, 12, 5)), 6, 0, 0, 0)),
                c.SurfaceAlt, 8, viewing ? c.Sky : c.Border, Thickness: new Thickness(12, 5, 6, 5));
        })));

        // Expanded view of the selected order's lines.
        if (ui.RecallView is { } view)
        {
            // The viewed order is looked up again in the current list. If it has left Recall since
            // being opened, no expanded view is drawn.
            var entry = ui.Recall.FirstOrDefault(e => e.OrderId == view.OrderId);
            if (entry != null)
                panel.Children.Add(Kit.Margin(RecallLinesView(c, entry, view.Lines, onRecallLine, labels), 0, 10, 0, 0));
        }
        return PanelBox(c, panel);
    }

    /// <summary>
    /// Renders the lines of one recalled order. A null list means they are still loading. An empty
    /// list gives an empty panel with its test id.
    /// </summary>
    static Control RecallLinesView(
        KdsPalette c,
        RecallEntry entry,
        IReadOnlyList<RecallStationLine>? lines,
        Action<RecallEntry, string>? onRecallLine,
        FutureRecallLabels labels)
    {
        var panel = new StackPanel();
        panel.TestId("kds-recall-lines");
        // Null and empty are kept apart here: only null shows the loading text.
        if (lines == null)
        {
            panel.Children.Add(Kit.Text(KdsStrings.Loading, c.TextMuted, 13));
            return panel;
        }
        foreach (var line in lines)
        {
            // The order id and line key are joined into one id so test ids stay unique across
            // orders. For example, order "A12" and key "k3" give "A12-k3".
            var gid = entry.OrderId + "-" + line.Key;
            // Every state not listed, including any added later to KitchenState, shows as queued.
            var stateLabel = line.State switch
            {
                KitchenState.Prepared => KdsStrings.ItemReady,
                KitchenState.Bumped => labels.LineServed,
                KitchenState.Working => KdsStrings.ItemPreparing,
                _ => KdsStrings.ItemQueued,
            };
            // The recall button exists only for lines marked Recallable. It passes the entry and
            // the line key, so the caller can recall that one job.
            var row = Kit.Row(
                Kit.Text(LineFlags.FormatLineQtySuffixed(line.Quantity, line.SoldByWeight),
                    c.TextPrimary, 13, FontWeight.SemiBold),
                Kit.Margin(Kit.Text(line.Name, c.TextPrimary, 13, null, false, true), 8, 0, 0, 0),
                Kit.Margin(Kit.Text(stateLabel, c.TextMuted, 12), 10, 0, 0, 0),
                // Recall just this job back rather than the whole order.
                line.Recallable
                    ? Kit.Margin(Kit.Flat(Kit.Text("↩ " + labels.RecallLine, Colors.White, 12, FontWeight.Medium),
                        KdsPalette.Alpha(c.Sky, 0.4), null, 6, "kds-recall-line-action-" + gid,
                        onClick: () => onRecallLine?.Invoke(entry, line.Key),
                        padding: new Thickness(12, 5, 12, 5)), 10, 0, 0, 0)
                    : null);
            // Each line row is boxed and spaced 6 px from the next.
            panel.Children.Add(Kit.Margin(
                Kit.Box(row, c.SurfaceAlt, 6, c.Border, Thickness: new Thickness(10, 4, 6, 4)).TestId("kds-recall-line-" + gid),
                0, 0, 0, 6));
        }
        return panel;
    }

    /// <summary>
    /// Draws one card per upcoming ticket. A card shows the due time when DeadlineMs is set, the
    /// rail time when HoldReleaseMs is set, the live item count, an allergy mark, and a fire-now
    /// button that passes the order id.
    /// </summary>
    public static Control UpcomingPanel(KdsPalette c, IReadOnlyList<Ticket> upcoming, Action<string> onFireNow)
    {
        var labels = FutureRecallLabels.Current;
        var body = upcoming.Count == 0
            ? (Control)Kit.Text(labels.UpcomingEmpty, c.TextMuted, 13)
            : Kit.Flow(upcoming.Select(t =>
            {
                // The "{time}" token in the label is replaced with the formatted kitchen clock. A
                // ticket without a deadline simply has no due text.
                var serviceAt = t.DeadlineMs is { } ms
                    ? Kit.Margin(Kit.Text(labels.DueAt.Replace("{time}",
                        KitchenTiming.FormatKitchenClock(ms)), c.TextPrimary, 13, FontWeight.SemiBold), 8, 0, 0, 0)
                    : null;
                // The release time uses the fainter, smaller style so it reads as secondary to the
                // due time.
                var releaseAt = t.HoldReleaseMs is { } ms2
                    ? Kit.Margin(Kit.Text(labels.RailAt.Replace("{time}",
                        KitchenTiming.FormatKitchenClock(ms2)), c.TextFaint, 11), 8, 0, 0, 0)
                    : null;
                // Voided items are left out of the count. Quantities 2 and 1 plus a voided 3 show
                // 3.
                var items = Kit.Margin(Kit.Text(
                    LineFlags.FormatLineQtySuffixed(t.Items.Where(i => i.State != KitchenState.Voided)
                        .Sum(i => i.Quantity)),
                    c.TextFaint, 11), 8, 0, 0, 0);
                // Guest diet / allergy flag — surfaced here. Flag only, not a guard.
                var allergy = t.GuestAllergy is { } ga && (ga.Codes?.Count > 0 || ga.Note != null);
                // The allergy mark shows when Codes holds at least one entry or Note is set; a
                // null Codes counts as none. Dine-in cards show the table name, or the no-table
                // text when it is null or empty. Other order types show OrderTypeName, falling
                // back to the raw OrderType.
                var card = Kit.Row(
                    Kit.Text(t.HeaderNo, c.TextPrimary, 13, FontWeight.Bold),
                    Kit.Margin(Kit.Text(
                        t.OrderType == "dine-in"
                            ? (string.IsNullOrEmpty(t.TableName) ? KdsStrings.NoTable : t.TableName!)
                            : (t.OrderTypeName ?? t.OrderType),
                        c.TextMuted, 12), 6, 0, 0, 0),
                    serviceAt,
                    releaseAt,
                    items,
                    allergy
                        ? Kit.Margin(Kit.Box(
                            Kit.Text("⚠", Colors.White, 12, FontWeight.ExtraBold),
                            c.Late, 4, Thickness: new Thickness(6, 2, 6, 2)), 6, 0, 0, 0)
                        : null,
                    Kit.Margin(Kit.Flat(Kit.Text(labels.FireNow, Colors.White, 12, FontWeight.Medium),
                        KdsPalette.Alpha(c.Warn, 0.9), null, 6, "kds-fire-now-" + t.OrderId,
                        onClick: () => onFireNow(t.OrderId), padding: new Thickness(12, 5, 12, 5)), 8, 0, 0, 0));
                // Each card's test id carries the order id, so cards can be found per ticket.
                return (Control)Kit.Box(card,
                    c.SurfaceAlt, 8, c.Border, Thickness: new Thickness(12, 5, 6, 5))
                    .TestId("kds-upcoming-" + t.OrderId);
            }));
        // The transparent box exists only to carry the panel's test id around either the empty
        // text or the flow.
        return PanelBox(c, Kit.Box(body, Colors.Transparent, 0)
            .TestId("kds-upcoming-panel"));
    }

    /* === 86'd / STOP list === */
    // The wrapper and its search box are built once and kept across re-renders
    // (the caller passes them back in); only the rows below are replaced, so
    // the cursor doesn't move while the list refreshes. `rows` is
    // StopRows(...) — built by the caller.
    public static Control StopList(KdsPalette c, KdsUi ui, TextBox search, Control rows)
    {
        // While a location is missing, only the warning is added. The caller's search box and rows
        // are not placed in the tree for that render.
        var panel = new StackPanel();
        if (ui.StopNeedsLocation)
        {
            panel.Children.Add(Kit.Text(KdsStrings.StopListNoLocation, c.Warn, 14, italic: true).TestId("kds-stop-list-pick-location"));
        }
        else
        {
            // Colors are applied to the kept search box on every render, so a palette change
            // reaches it even though the instance is reused.
            search.Background = Kit.Brush(c.SurfaceAlt);
            search.Foreground = Kit.Brush(c.TextPrimary);
            search.BorderBrush = Kit.Brush(c.Border);
            search.CaretBrush = Kit.Brush(c.Sky);
            panel.Children.Add(search);
            // The hint text changes with StopWritable, telling a read-only terminal that it cannot
            // change stops.
            panel.Children.Add(Kit.Margin(
                Kit.Text(ui.StopWritable ? KdsStrings.StopListHint : KdsStrings.StopListReadOnly,
                    c.TextMuted, 12, italic: true),
                0, 6, 0, 8));
            panel.Children.Add(rows);
        }
        // This frame has a 520 px cap, taller than PanelBox's, and is built here instead of going
        // through PanelBox.
        var scroller = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            MaxHeight = 520
        };
        return Kit.Box(scroller, c.Surface, 12, c.Border, Thickness: new Thickness(12))
            .TestId("kds-stop-list-panel");
    }

    /// <summary>
    /// The rows beneath the search box. Rebuilt as the kitchen searches — the
    /// search box and the wrapper stay put.
    /// </summary>
    public static Control StopRows(KdsPalette c, KdsUi ui, string query, KdsBoard board)
    {
        // Builds two sections: every out item, unfiltered, then in-sale items filtered by the
        // query.
        var panel = new StackPanel();

        // Out-today section is always shown, never filtered by the search box.
        var outToday = ui.StopRows.Where(r => r.Out).ToList();
        // The count suffix appears only when something is out. Three out items give " · 3" after
        // the title; none gives the bare title plus an empty-state line.
        panel.Children.Add(Kit.Text(KdsStrings.StopListOutNow + (outToday.Count > 0 ? $" · {outToday.Count}" : ""),
            c.TextPrimary, 13, FontWeight.Bold).TestId("kds-stop-list-out-now"));
        if (outToday.Count == 0)
        {
            panel.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.StopListOutNowEmpty, c.TextFaint, 13), 0, 4, 0, 0));
        }
        // Out rows are built with isOut true, which turns their button into a restore and tints
        // the row red.
        foreach (var r in outToday)
            panel.Children.Add(StopRow(c, r, isOut: true, writable: ui.StopWritable, board));

        panel.Children.Add(Kit.Margin(Kit.Text(KdsStrings.StopListInSale, c.TextPrimary, 13, FontWeight.Bold), 0, 12, 0, 0));
        // Only in-sale rows go through the search, and at most 100 of them are returned, so a
        // query never hides an item that is already out.
        var inSale = KdsStopList.Search(ui.StopRows.Where(r => !r.Out).ToList(), query, limit: 100);
        // The same "nothing" text shows whether the query matched nothing or no item is in sale.
        if (inSale.Count == 0)
        {
            panel.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.StopListNothing, c.TextFaint, 13), 0, 4, 0, 0));
        }
        foreach (var r in inSale)
            panel.Children.Add(StopRow(c, r, isOut: false, writable: ui.StopWritable, board));
        return panel;
    }

    /// <summary>
    /// One stop-list row: name and optional category on the left, and on the right an action that
    /// depends on write access and manager-only status.
    /// </summary>
    static Control StopRow(KdsPalette c, KdsStopRow r, bool isOut, bool writable, KdsBoard board)
    {
        // The category line is left out when CategoryName is empty.
        var info = Kit.Column(
            Kit.Text(r.Name, c.TextPrimary, 15, null, false, true),
            r.CategoryName.Length > 0 ? Kit.Text(r.CategoryName, c.TextFaint, 11, null, false, true) : null);

        // Read-only terminals get no action at all. An out, manager-only item gets a note instead
        // of a button. Otherwise the button calls SetStop with the opposite of isOut: an out row
        // passes false to restore, and an in-sale row passes true to stop.
        Control? action = writable
            // A manager-only stop can't be lifted here: no button, just a note.
            ? (isOut && r.ManagerOnly
                ? Kit.Text(KdsStrings.StopListManagerOnly, c.TextMuted, 12)
                : Kit.Flat(
                    Kit.Text(isOut ? KdsStrings.StopListRestore : KdsStrings.StopListStop,
                        Colors.White, 14, FontWeight.Bold),
                    isOut ? KdsPalette.Alpha(c.Sky, 0.5) : c.Red, null, 8,
                    onClick: () => board.SetStop(r, !isOut),
                    padding: new Thickness(14, 6, 14, 6), minW: 88, minH: 48).TestId(
                        isOut ? "kds-stop-list-restore-" + r.Id : "kds-stop-list-stop-" + r.Id))
            : null;

        // The action is added before the info because with LastChildFill the last child takes the
        // leftover width. Reversing the order would stretch the button instead of the name.
        var row = new DockPanel { LastChildFill = true };
        if (action != null)
        {
            DockPanel.SetDock(action, Dock.Right);
            action.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(action);
        }
        row.Children.Add(info);

        // Out rows get a 0.12 red tint. Every row has a 48 px minimum height and a 6 px gap above.
        return Kit.Box(row,
            isOut ? KdsPalette.Alpha(c.Red, 0.12) : c.SurfaceAlt,
            8, Thickness: new Thickness(12, 4, 6, 4)).TestId(
                isOut ? "kds-stop-list-stopped-row-" + r.Id : "kds-stop-list-row-" + r.Id).With(x =>
                {
                    x.MinHeight = 48;
                    x.Margin = new Thickness(0, 6, 0, 0);
                });
    }

    // Undoes the last bump — fast fingers hit Done by accident.
    public static Control BumpUndo(KdsPalette c, RecallEntry e, Action onUndo)
    {
        // The toast names the bumped ticket and offers one 96×48 undo button that calls onUndo
        // directly.
        var card = Kit.Box(Kit.Row(
            Kit.Text(KdsStrings.BumpedToast(e.HeaderNo), c.TextPrimary, 15, FontWeight.Bold),
            Kit.Gap(16, 8),
            Kit.Flat(Kit.Text(KdsStrings.BumpUndo, Colors.White, 14, FontWeight.Bold),
                KdsPalette.Alpha(c.Sky, 0.6), null, 8, "kds-bump-undo-button", onClick: onUndo,
                padding: new Thickness(16, 6, 16, 6), minW: 96, minH: 48)),
            c.SurfaceAlt, 10, c.Border, Thickness: new Thickness(16, 6, 8, 6));
        // The card is centered with side margins of 24 px and a bottom margin of 12 px, so it
        // floats above whatever the caller places it on.
        card.TestId("kds-bump-undo");
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.Margin = new Thickness(24, 0, 24, 12);
        return card;
    }

    // Server-announced cancels and QTY drops, shown until ack'd.
    public static Control? VoidAlerts(KdsPalette c, IReadOnlyList<VoidAlert> alerts, Action<string> onAck)
    {
        // With no alerts the method returns null rather than an empty stack, so the caller can
        // leave the slot out.
        if (alerts.Count == 0) return null;
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var a in alerts)
        {
            // A line with To above zero reads as a quantity drop, such as a name followed by "3 →
            // 1". A line with To at zero or below reads as a full cancel, such as "3" followed by
            // the name. Lines are joined with commas.
            var lines = string.Join(", ", a.Lines.Select(l =>
                l.To > 0 ? $"{l.Name} {LineFlags.FormatLineQtySuffixed(l.From)} → {LineFlags.FormatLineQtySuffixed(l.To)}"
                         : $"{LineFlags.FormatLineQtySuffixed(l.From)} {l.Name}"));
            // The title picks the whole-order or lines wording and appends the header number and,
            // when set, the table name.
            var title = (a.WholeOrder ? KdsStrings.VoidOrderTitle : KdsStrings.VoidLinesTitle)
                + " · " + a.HeaderNo + (a.TableName is { } tn ? " · " + tn : "");
            // The ack callback gets the alert's Id, while the test id uses its OrderId.
            var ack = Kit.Flat(
                Kit.Text(KdsStrings.VoidAck, Colors.White, 14, FontWeight.Bold),
                KdsPalette.Alpha(Colors.White, 0.2), null, 8, minW: 96, minH: 48,
                onClick: () => onAck(a.Id),
                padding: new Thickness(16, 6, 16, 6)).TestId("kds-void-ack-" + a.OrderId);
            // As in StopRow, the docked ack is added first so the text column fills the rest of
            // the width.
            DockPanel.SetDock(ack, Dock.Right);
            ack.Margin = new Thickness(8, 0, 0, 0);
            var row = new DockPanel { LastChildFill = true };
            row.Children.Add(ack);
            // The italic detail line is left out when no lines were listed.
            row.Children.Add(Kit.Column(
                Kit.Text("🚫 " + title, Colors.White, 15, FontWeight.Bold, false, true),
                lines.Length > 0 ? Kit.Text(lines, Colors.White, 13, italic: true) : null));
            // Each alert is a red box with 6 px below it.
            stack.Children.Add(Kit.Margin(
                Kit.Box(row, c.Red, 10, Thickness: new Thickness(14, 8, 8, 8)).TestId("kds-void-" + a.OrderId),
                0, 0, 0, 6));
        }
        return stack.TestId("kds-void-alerts");
    }

    /* === board settings === */
    public static Control Settings(KdsPalette c, KdsUi ui, KdsBoard board, Action<KdsMode> onChangeMode)
    {
        // `s` holds this device's overrides and `a` holds the account values they fall back to.
        var s = ui.Settings;
        var a = ui.Appearance;

        var wrap = new StackPanel();
        // Mode chips report through onChangeMode rather than the board; the caller decides what a
        // mode switch does.
        wrap.Children.Add(Kit.Row(
            Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 13),
            Kit.Gap(10, 8),
            Kit.Chip(c, KdsStrings.ModeKitchen, ui.Mode == KdsMode.Kitchen, "kds-mode-kitchen", () => onChangeMode(KdsMode.Kitchen)),
            Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.ModeExpo, ui.Mode == KdsMode.Expo, "kds-mode-expo", () => onChangeMode(KdsMode.Expo))));
        wrap.Children.Add(Kit.Margin(
            Kit.Text(KdsStrings.AppearanceFromAdmin, c.TextFaint, 11, italic: true), 0, 10, 0, 8));

        // AddToRow gives every settings control the same right and bottom margin inside the
        // wrapping row.
        var row = new WrapPanel();
        Control AddToRow(Control el) { el.Margin = new Thickness(0, 0, 20, 8); row.Children.Add(el); return el; }
        // Both steppers write through a copy of board.Ui.Settings taken at tap time, not the `s`
        // captured at render, so other settings changed since the render are kept. Warn is limited
        // to 1–120 and late to 1–240.
        AddToRow(InheritStepper(c, KdsStrings.WarnAfter, s.WarnMinOverride, a.WarnMin, "kds-warn", 1, 120,
            v => board.UpdateSettings(board.Ui.Settings with { WarnMinOverride = v })));
        AddToRow(InheritStepper(c, KdsStrings.LateAfter, s.LateMinOverride, a.LateMin, "kds-late", 1, 240,
            v => board.UpdateSettings(board.Ui.Settings with { LateMinOverride = v })));

        // The checkbox starts from the effective value, which combines the device override with
        // the account value.
        var hide = new CheckBox { IsChecked = KitchenLogic.EffectiveHideDone(s, a),
            Content = Kit.Text(KdsStrings.HideDoneItems, c.TextPrimary, 13),
            VerticalAlignment = VerticalAlignment.Center, MinHeight = 48 }
            .TestId("kds-hidedone-toggle");
        SetAutomationName(hide, KdsStrings.HideDoneItems);
        // An indeterminate IsChecked is written as false.
        // Click fires only on user input, so setting IsChecked above stores nothing. Any click
        // stores an explicit override, even one equal to the account value.
        hide.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = hide.IsChecked == true });
        // The "From account" chip is selected only while there is no override. Tapping it clears
        // the override so the account value applies again.
        AddToRow(Kit.Row(
            hide,
            Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.FromAccount, s.HideDoneOverride == null, "kds-hidedone-inherit",
                () => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = null }))));

        // Kiosk mode — this device shows the customer display instead of the
        // kitchen board.
        // Kiosk lockdown sits next to the hide-done toggle. The hint
        // stays visible after enabling so the admin isn't flipping
        // this blind.
        var kiosk = new CheckBox { IsChecked = s.KioskMode,
            Content = Kit.Column(
                Kit.Text(KdsStrings.KioskMode, c.TextPrimary, 13),
                Kit.Text(KdsStrings.KioskModeHint, c.TextFaint, 11, italic: true)),
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360, MinHeight = 48 }
            .TestId("kds-kiosk-toggle");
        SetAutomationName(kiosk, KdsStrings.KioskMode);
        // Like hide-done, kiosk mode is written only on user clicks, and an indeterminate state is
        // stored as false.
        kiosk.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with { KioskMode = kiosk.IsChecked == true });
        AddToRow(kiosk);

        wrap.Children.Add(row);
        // Brightness and sound follow the toggle row as separate blocks under the same panel
        // frame.
        wrap.Children.Add(BrightnessRow(c, s, board));
        wrap.Children.Add(KitchenSoundPanel.Build(c, ui, board));
        return PanelBox(c, wrap);
    }

    /// <summary>
    /// Sets the accessible name that screen readers announce for the control.
    /// </summary>
    private static void SetAutomationName(Control c, string name) =>
        AutomationProperties.SetName(c, name);

    /* === display brightness: 0.05–1.0, or -1 to follow the system === */
    private static Control BrightnessRow(KdsPalette c, KdsSettings s, KdsBoard board)
    {
        // Any negative Brightness means follow the system. The chip below stores -1 for that.
        var inherited = s.Brightness < 0;
        // The label truncates rather than rounds: 0.456 shows as 45%. An inherited value shows a
        // dash.
        var value = Kit.Text(
            inherited ? "—" : ((int)(s.Brightness * 100)) + "%",
            c.TextPrimary,
            13);
        value.MinWidth = 40;
        // An inherited brightness places the thumb at full. Value is set before any handler is
        // attached, so building the slider commits nothing.
        var slider = new Slider
        {
            Minimum = 0.05,
            Maximum = 1,
            Value = inherited ? 1 : s.Brightness,
            MinWidth = 220,
            VerticalAlignment = VerticalAlignment.Center,
        }.TestId("kds-brightness-slider");
        SetAutomationName(slider, KdsStrings.Brightness);
        // A drag streams values, which would mean one full settings
        // write per frame. Coalesce: the label shows every value; the
        // board gets the final value on DragCompleted.
        var dragging = false;
        // Clamps to 0.05–1.0 and narrows to float before writing, so an out-of-range slider value
        // never reaches the settings.
        void Commit() => board.UpdateSettings(board.Ui.Settings with
        {
            Brightness = (float)Math.Clamp(slider.Value, 0.05, 1.0),
        });
        // DragStarted and DragCompleted come from the slider's thumb, so they are listened for as
        // direct or bubbling events; events already marked handled are not received.
        slider.AddHandler(
            Thumb.DragStartedEvent,
            (_, _) => dragging = true,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);
        slider.AddHandler(
            Thumb.DragCompletedEvent,
            (_, _) =>
            {
                dragging = false;
                Commit();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);
        // The label follows every change. Changes that do not come from a drag, such as keys or
        // track clicks, commit at once. Drag changes wait for DragCompleted.
        slider.ValueChanged += (_, e) =>
        {
            value.Text = ((int)(Math.Clamp(e.NewValue, 0.05, 1.0) * 100)) + "%";
            if (!dragging)
            {
                Commit();
            }
        };

        var row = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The System chip stays enabled even while inherited, and tapping it stores -1 again.
        var left = Kit.Row(
            Kit.Text(KdsStrings.Brightness, c.TextMuted, 13),
            Kit.Gap(8),
            Kit.Chip(
                c,
                KdsStrings.BrightnessSystem,
                inherited,
                "kds-brightness-system",
                () => board.UpdateSettings(board.Ui.Settings with { Brightness = -1f }),
                enabled: true),
            Kit.Gap(12));
        // The slider is added last and is not docked, so it fills the space between the label
        // group and the percentage.
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        value.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(left);
        row.Children.Add(value);
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// One inheritable number with −/+ buttons: value on a tenant default
    /// until the kitchen overrides it, "From account" to put it back.
    /// </summary>
    static Control InheritStepper(
        KdsPalette c, string label, int? over, int inherited, string testId,
        int min, int max, Action<int?> onChange)
    {
        // The stepper starts from the override when one exists, otherwise from the inherited
        // value.
        // Steps start from whatever is shown. With no override and an account value of 10, "–"
        // stores an override of 9.
        var value = over ?? inherited;
        // 48px touch targets, each with its own accessible name.
        Button Btn(string l, Action a) => Kit.Flat(
            Kit.Text(l, c.TextPrimary, 18, FontWeight.Bold),
            c.SurfaceAlt, null, 8, onClick: a, padding: new Thickness(0),
            minW: 48, minH: 48, automationName: label + " " + l);
        // The number is formatted with the invariant culture, so it reads the same in every
        // locale.
        var valueText = Kit.Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            c.TextPrimary, 15, FontWeight.Bold).TestId(testId + "-value");
        valueText.MinWidth = 28;
        valueText.TextAlignment = Avalonia.Media.TextAlignment.Center;
        valueText.Margin = new Thickness(6, 0, 6, 0);
        // Steps are clamped but always reported. At 120 with max 120, "+" still calls
        // onChange(120) and turns an inherited value into an explicit override. "From account"
        // passes null to clear it.
        return Kit.Row(
            Kit.Text(label, c.TextMuted, 13),
            Kit.Gap(8, 8),
            Btn("–", () => onChange(Math.Max(value - 1, min))),
            valueText,
            Btn("+", () => onChange(Math.Min(value + 1, max))),
            Kit.Gap(4, 8),
            Kit.Text(KdsStrings.MinutesSuffix, c.TextFaint, 12),
            Kit.Gap(8, 8),
            Kit.Chip(c, KdsStrings.FromAccount, over == null, testId + "-inherit", () => onChange(null)));
    }
}
