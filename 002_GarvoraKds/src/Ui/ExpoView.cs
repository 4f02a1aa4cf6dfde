/*
 * Renders the expediter screen as a four-row grid: a toolbar with group filter chips, a strip of
 * kitchen returns, a status banner, and the main queue, with a settings overlay laid over the
 * lower three rows. Render rebuilds each region from a KdsUi snapshot and palette, while Tick
 * refreshes only the banner and runs the per-card timer callbacks gathered by the last queue
 * render. Queue cards are cached by order id and reused until their inputs differ, so the
 * RailPanel's children are swapped only when the card list changes. Arrow, digit and Home/End keys
 * move a selection held as an order id, and Enter or Space hands off the selected order through
 * the board.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;
using System.Text.Json;

namespace Garvora.Kds.Ui;

/// <summary>
/// The expo look over the shared board engine: the expediter's queue of orders
/// to hand off, filterable by group, with returns from the kitchen listed above.
/// </summary>
public sealed class ExpoView : Grid
{
    private readonly KdsShell _shell;
    private readonly KdsBoard _board;

    // Element refs into the one tree: rendered in place, never reparented.
    private readonly ContentControl _toolbar = new() { Focusable = false };
    private readonly ContentControl _returns = new() { Focusable = false };
    private readonly ContentControl _banner = new() { Focusable = false };
    private readonly ContentControl _content = new() { Focusable = false };
    /// <summary>
    /// The transparent brush makes the overlay's empty area hit-testable, so a press beside the
    /// settings panel reaches the PointerPressed handler and closes it.
    /// </summary>
    private readonly Grid _overlay = new() { IsVisible = false, Background = Avalonia.Media.Brushes.Transparent };

    /// <summary>
    /// The queue panel and its scroll viewer are built once and placed back into the content row
    /// whenever the queue has visible entries.
    /// </summary>
    private readonly RailPanel _queue = new();
    private readonly ScrollViewer _queueScroll;
    /// <summary>
    /// Read by Toolbar to draw the settings button as active and by RenderSettings to show or clear
    /// the overlay.
    /// </summary>
    private bool _settingsOpen;

    // Rendered-card reuse: see KitchenView. Cards hold a per-second timer, so
    // they must only be rebuilt when their input actually changes.
    private Dictionary<string, CachedCard> _cards = new(StringComparer.Ordinal);

    // Keyboard focus, mirroring the kitchen look: the selected card's order id,
    // kept across re-renders, dropped if that order leaves the board.
    private string? _selected;

    // What the open settings panel was last built from — settings, look,
    // mode — so it is only rebuilt when one of them changes.
    private (KdsSettings Settings, KdsAppearance Look, KdsMode? Mode, KdsSoundPrefs Sound)? _settingsSig;

    /// <summary>
    /// Timer callbacks of the cards currently shown, refilled by each RenderQueue; Tick calls each
    /// with the current time.
    /// </summary>
    private readonly List<Action<long>> _tickers = [];

    /// <summary>
    /// Null until the first Render; until then Tick, the settings toggles and HandleKey do nothing.
    /// </summary>
    private KdsUi? _ui;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);

    public ExpoView(KdsShell shell, KdsBoard board)
    {
        _shell = shell;
        _board = board;
        Margin = new Thickness(12);
        // Rows 0–2 size to their content (toolbar, returns, banner) and row 3 takes the remaining
        // height for the queue; a region set to null collapses its row.
        for (var i = 0; i < 3; i++) RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        _queueScroll = new ScrollViewer
        {
            Content = _queue,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Focusable = false
        }.TestId("expo-queue");

        Grid.SetRow(_returns, 1);
        Grid.SetRow(_banner, 2);
        Grid.SetRow(_content, 3);
        Children.Add(_toolbar);
        Children.Add(_returns);
        Children.Add(_banner);
        Children.Add(_content);

        // The settings overlay covers everything below the toolbar:
        // returns (1) + banner (2) + content (3).
        Grid.SetRow(_overlay, 1);
        Grid.SetRowSpan(_overlay, 3);
            // Only a press whose source is the overlay itself closes settings, not one inside the
            // panel.
            _overlay.PointerPressed += (_, e) => { if (e.Source == _overlay) CloseSettings(); };
        Children.Add(_overlay);
    }

    public void Render(KdsUi ui, KdsPalette palette, long nowMs)
    {
        _ui = ui;
        _c = palette;
        var c = palette;

        _toolbar.Content = Toolbar(ui);

        // With no returns the row's content is cleared, so the auto-sized row takes no space.
        if (ui.ExpoReturns.Count > 0)
        {
            var returnCards = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var r in ui.ExpoReturns)
            {
                // The holder flag is true only when the signed-in sub is non-blank and equals the
                // return's holder; each button lambda captures its own return.
                var returnCard = ExpoCards.ReturnCard(c, r,
                    ui.ExpoReceive.GetValueOrDefault(r.OrderId), !string.IsNullOrWhiteSpace(ui.MySub) && ui.MySub == r.HolderSub,
                    () => _board.ReceiveReturn(r), () => _board.RecheckReturn(r), () => _board.DismissReturn(r),
                    _shell.Confirm);
                returnCard.Margin = new Thickness(0, 0, 12, 0);
                returnCards.Children.Add(returnCard);
            }

            var returns = Kit.Column(
                Kit.Text($"↩ {KdsStrings.LifecycleExpoSectionReturns} · {ui.ExpoReturns.Count}", c.Warn, 16, FontWeight.Bold),
                new ScrollViewer
                {
                    Content = returnCards,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 8, 0, 0),
                    Focusable = false
                }).TestId("expo-returns");
            returns.Margin = new Thickness(0, 12, 0, 0);
            _returns.Content = returns;
        }
        else
        {
            _returns.Content = null;
        }

        // BoardBanner may return null, which leaves the banner row empty; whether the queue has
        // entries is passed in.
        _banner.Content = Chrome.BoardBanner(c, ui, ui.ExpoQueue.Count > 0, nowMs) is { } banner
            ? Kit.Margin(banner, 0, 12, 0, 0)
            : null;

        var visible = ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter);
        Control content;
        // Order of cases: loading shows only when the queue is empty, so a refresh with 3 queued
        // orders still shows them; a queue whose entries are all filtered out shows the empty
        // state; an error shows only when nothing is queued.
        if (ui.Loading && ui.ExpoQueue.Count == 0)
            content = Chrome.Loading(c, "expo-loading");
        else if (visible.Count > 0)
        {
            RenderQueue(ui, visible, nowMs);
            content = _queueScroll;
        }
        else if (ui.ExpoQueue.Count > 0)
            content = Chrome.Empty(c, "📦", KdsStrings.ExpoEmpty, KdsStrings.ExpoEmptyHint, "expo-empty");
        else if (ui.Error is { } error)
            content = Chrome.Error(c, ui, error, "expo-error", "expo-retry", () => _board.RetryLoad());
        else
            content = Chrome.Empty(c, "📦", KdsStrings.ExpoEmpty, KdsStrings.ExpoEmptyHint, "expo-empty");
        content.Margin = new Thickness(0, 12, 0, 0);
        _content.Content = content;

        // Settings are rendered last so the overlay reflects the current open flag and snapshot.
        RenderSettings(ui);
    }

    public void Tick(long nowMs)
    {
        if (_ui is not { } ui) return;
        // A load that brought nothing new moves only the board's sync time, with no render.
        ui = _ui = ui with { LastSyncAt = _board.Ui.LastSyncAt };
        // Only the banner and card timers update here; toolbar, returns and cards stay as last
        // rendered.
        _banner.Content = Chrome.BoardBanner(_c, ui, ui.ExpoQueue.Count > 0, nowMs) is { } banner
            ? Kit.Margin(banner, 0, 12, 0, 0)
            : null;
        foreach (var tick in _tickers) tick(nowMs);
    }

    private Control Toolbar(KdsUi ui)
    {
        var c = _c;

        var header = new DockPanel { LastChildFill = false };
        var leftStack = Kit.Row(
            Kit.Text(KdsStrings.ModeExpo, c.TextPrimary, 20, FontWeight.Bold),
            Kit.Gap(8, 8),
            Chrome.ConnectionChip(c, _shell.SocketState));
        DockPanel.SetDock(leftStack, Dock.Left);
        header.Children.Add(leftStack);

        var rightStack = Kit.Row();
        // The location picker appears only when there is more than one location to choose from.
        if (ui.Locations.Count > 1)
            rightStack.Children.Add(Kit.Margin(Chrome.LocationSelect(c, ui, f => _board.SetLocationFilter(f)), 8, 0, 0, 0));
        rightStack.Children.Add(Kit.Margin(Kit.Toolbar(c, "⚙", _settingsOpen, "kds-settings-toggle",
            () => ToggleSettings(), KdsStrings.Settings), 8, 0, 0, 0));
        rightStack.Children.Add(Kit.Margin(Kit.Toolbar(c, ui.SoundOn ? "🔔" : "🔕", false, "kds-sound-toggle",
            () => _board.ToggleSound(), ui.SoundOn ? KdsStrings.SoundOn : KdsStrings.SoundOff
        ), 8, 0, 0, 0));
        rightStack.Children.Add(Kit.Margin(Kit.Toolbar(c, "⎋", false, "kds-signout", () => _shell.ConfirmSignOut(), KdsStrings.SignOut), 8, 0, 0, 0));
        DockPanel.SetDock(rightStack, Dock.Right);
        header.Children.Add(rightStack);

        // Counts come from the whole queue, not the filtered list, so each chip shows its group's
        // total whatever filter is active.
        var counts = ExpoLogic.GroupCounts(ui.ExpoQueue);
        var groups = new StackPanel { Orientation = Orientation.Horizontal };
        groups.Children.Add(FilterChip(KdsStrings.ExpoFilterAll, ui.ExpoFilter is null, ui.ExpoQueue.Count, "expo-filter-all", () => _board.SetExpoFilter(null)));
        // One chip per ExpoGroup value, with a test id of "expo-filter-" plus the lowercase value
        // name.
        foreach (var g in Enum.GetValues<ExpoGroup>())
        {
            var name = g.ToString().ToLowerInvariant();
            groups.Children.Add(FilterChip($"{ExpoCards.GroupIcon(g)} {ExpoCards.GroupLabel(g)}",
                ui.ExpoFilter == g, counts.GetValueOrDefault(g), "expo-filter-" + name,
                () => _board.SetExpoFilter(ui.ExpoFilter == g ? null : g)));
        }

        var filterScroll = new ScrollViewer
        {
            Content = groups,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 8, 0, 0),
            Focusable = false
        };

        return Kit.Column(header, filterScroll);
    }

    private Button FilterChip(string label, bool active, int count, string testId, Action onClick)
    {
        var c = _c;
        // Active chips are sky-tinted; inactive ones are primary when they have entries and faint
        // at zero, where the label also drops its count (for example "All · 3" versus "All").
        var tint = active ? c.Sky : count > 0 ? c.TextPrimary : c.TextFaint;
        var chip = Kit.Flat(
            Kit.Text(count > 0 ? $"{label} · {count}" : label, tint, 14, FontWeight.Medium),
            active ? KdsPalette.Alpha(c.Sky, 0.20) : c.Surface,
            active ? c.Sky : c.Border, 10, testId, onClick, new Thickness(12, 8, 12, 8));
        chip.Margin = new Thickness(0, 0, 8, 0);
        return chip;
    }

    private void RenderQueue(KdsUi ui, IReadOnlyList<ExpoEntry> visible, long nowMs)
    {
        _queue.Columns = ui.Appearance.Columns;
        _queue.MinColumnWidth = 340;

        // Drop a selection whose order left the board (dispatched, recalled…).
        if (_selected is not null && ui.ExpoQueue.All(e => e.OrderId != _selected)) _selected = null;

        // Settings and appearance are serialized to one JSON string so any change in either makes
        // every cached card fail its match and be rebuilt.
        var look = JsonSerializer.Serialize(ui.Settings) + "\n" + JsonSerializer.Serialize(ui.Appearance);
        var next = new Dictionary<string, CachedCard>(StringComparer.Ordinal);
        var cards = new List<Control>(visible.Count);
        // Tickers are gathered afresh from just the visible cards, so filtered-out cards stop
        // receiving ticks.
        _tickers.Clear();

        foreach (var entry in visible)
        {
            var flash = ui.FlashIds.Contains(entry.OrderId);
            var selected = entry.OrderId == _selected;

            // A card is rebuilt when it has no cache entry or when any input it was built from
            // differs; otherwise the same control is reused.
            if (!_cards.TryGetValue(entry.OrderId, out var cached) || !cached.Matches(entry, flash, selected, look, _c))
            {
                var tickers = new List<Action<long>>();
                var card = ExpoCards.Card(
                    _c, entry, nowMs, ui.Settings, ui.Appearance, flash, selected,
                    () => _board.HandOff(entry),
                    () => _board.ReturnToKitchen(entry),
                    _shell.Confirm,
                    tickers);
                cached = new CachedCard(entry, flash, selected, look, _c, card, tickers);
            }

            next[entry.OrderId] = cached;
            cards.Add(cached.Card);
            _tickers.AddRange(cached.Tickers);
        }

        // Swapping in the new dictionary drops cards no longer visible; if such an order shows
        // again later, its card is built anew.
        _cards = next;
        // Controls are compared by reference, so the panel's children are replaced only when a
        // card was rebuilt, added, removed or moved.
        if (!cards.SequenceEqual(_queue.Children))
        {
            _queue.Children.Clear();
            foreach (var card in cards) _queue.Children.Add(card);
        }

        // An immediate tick brings freshly built cards up to the current time without waiting for
        // the next Tick.
        foreach (var tick in _tickers) tick(nowMs);
    }

    private void ToggleSettings()
    {
        _settingsOpen = !_settingsOpen;
        // A full re-render from the cached snapshot updates both the toolbar button's active state
        // and the overlay.
        if (_ui is not null) Render(_ui, _c, _shell.NowMs);
    }

    private void CloseSettings()
    {
        // Returning early when already closed avoids a needless render on every press or Escape.
        if (!_settingsOpen) return;
        _settingsOpen = false;
        if (_ui is not null) Render(_ui, _c, _shell.NowMs);
    }

    private void RenderSettings(KdsUi ui)
    {
        // The panel must rebuild on any settings change too — not just
        // visibility — or it goes stale.
        var sig = (ui.Settings, ui.Appearance, ui.Mode, ui.Sound with { Volume = 0 });
        // The panel is kept only when open, built from the same signature and still present;
        // closing clears it, so the next open always rebuilds.
        if (_settingsOpen && _settingsSig == sig && _overlay.Children.Count > 0) return;
        _settingsSig = sig;

        _overlay.Children.Clear();
        if (!_settingsOpen)
        {
            _overlay.IsVisible = false;
            return;
        }

        // Choosing a mode closes settings before the board switches mode.
        var panel = Panels.Settings(_c, ui, _board, mode => { _settingsOpen = false; _board.SetMode(mode); }).TestId("kds-panel");
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.Margin = new Thickness(0, 12, 0, 0);
        // Marking presses handled keeps clicks inside the panel from bubbling further up the tree.
        panel.PointerPressed += (_, e) => e.Handled = true;
        _overlay.Children.Add(panel);
        _overlay.IsVisible = true;
    }

    /// <summary>
    /// Returns true when the key was consumed; Escape with settings open takes priority over
    /// navigation.
    /// </summary>
    public bool HandleKey(Key key)
    {
        if (key == Key.Escape && _settingsOpen)
        {
            CloseSettings();
            return true;
        }
        if (_ui is not { } ui) return false;
        var queue = ExpoLogic.FilterQueue(ui.ExpoQueue, ui.ExpoFilter);
        if (queue.Count == 0) return false;

        // -1 means no selection, or a selected order hidden by the current filter.
        var current = _selected is null ? -1 : queue.ToList().FindIndex(e => e.OrderId == _selected);
        // The column count is derived from the panel's laid-out width, so Up and Down move by one
        // visual row.
        var columns = RailPanel.ColumnsFor(_queue.Bounds.Width, _queue.Columns, _queue.MinColumnWidth);

        // With 7 cards in 3 columns and index 5 selected, Down gives min(8, 6) = 6 and Up gives 2;
        // D3 selects index 2, clamped to the last card; with no selection any arrow or Tab selects
        // index 0.
        int? next = key switch
        {
            Key.Tab or Key.Right => current < 0 ? 0 : Math.Min(current + 1, queue.Count - 1),
            Key.Left => current < 0 ? 0 : Math.Max(current - 1, 0),
            Key.Down => current < 0 ? 0 : Math.Min(current + columns, queue.Count - 1),
            Key.Up => current < 0 ? 0 : Math.Max(current - columns, 0),
            Key.Home => 0,
            Key.End => queue.Count - 1,
            >= Key.D1 and <= Key.D9 => Math.Min((int)key - (int)Key.D1, queue.Count - 1),
            >= Key.NumPad1 and <= Key.NumPad9 => Math.Min((int)key - (int)Key.NumPad1, queue.Count - 1),
            _ => null
        };
        if (next is { } n)
        {
            _selected = queue[n].OrderId;
            // Render runs first so the highlighted card exists; the index matches the panel child,
            // since the children are the visible cards in the same order.
            Render(ui, _c, _shell.NowMs);
            if (n < _queue.Children.Count) _queue.Children[n].BringIntoView();
            return true;
        }
        // Enter or Space hands off only an order that is selected and visible under the current
        // filter.
        if (current >= 0 && (key is Key.Enter or Key.Space))
        {
            _board.HandOff(queue[current]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Holds the inputs a card was built from together with the built control and its timer
    /// callbacks, so RenderQueue can tell when reuse is allowed.
    /// </summary>
    private sealed record CachedCard(
        ExpoEntry Entry,
        bool Flash,
        bool Selected,
        string Look,
        KdsPalette Palette,
        Control Card,
        List<Action<long>> Tickers)
    {
        // The composition list compares by reference inside the record, so it
        // is blanked for the record comparison and checked by content.
        public bool Matches(ExpoEntry e, bool flash, bool selected, string look, KdsPalette palette) =>
            Flash == flash && Selected == selected && Palette == palette && Look == look
            && (Entry with { Composition = Array.Empty<string>() }) == (e with { Composition = Array.Empty<string>() })
            && Entry.Composition.SequenceEqual(e.Composition);
    }
}
