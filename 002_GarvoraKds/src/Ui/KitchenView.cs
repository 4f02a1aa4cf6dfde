using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Kds.Ui;

/// <summary>
/// The kitchen display: a toolbar, the banner slots and the ticket rail. As the
/// <see cref="ITicketHost"/>, every card gesture lands on the shared
/// <see cref="KdsBoard"/> actions; confirms ask through
/// <see cref="KdsShell.Confirm"/>.
/// </summary>
public sealed class KitchenView : Grid, ITicketHost
{
    // Persistent slots: each change swaps in a fresh child rather than
    // mutating one in place.
    private readonly ContentControl _toolbar;
    private readonly ContentControl _banner;
    private readonly ContentControl _noticeSlot;
    private readonly ContentControl _voidSlot;
    private readonly ContentControl _boardBannerSlot;
    private readonly ContentControl _prepSlot;
    private readonly ContentControl _draftSlot;
    private readonly KdsShell _shell;
    private readonly KdsBoard _board;
    private readonly ContentControl _content;
    private readonly Grid _overlay;
    private readonly ContentControl _railMore;
    private RailOverflow? _railMoreShown;

    private bool _schemeNoRights;

    private static KdsServingLabels ServingLabels => KdsServingLabels.Of(GarvoraLanguage.Current);
    private readonly ContentControl _serving;
    private readonly ContentControl _undo;
    /// The pinned-bump hint; auto-clears after <see cref="PinHintMs"/>.
    private readonly ContentControl _pinHint;
    private long _pinHintUntilMs;

    private readonly TextBox _stopSearch;
    private readonly ContentControl _stopRows;
    private (bool NeedsLocation, bool Writable)? _stopShell;
    /// The serving view last shown, so the overlay repaints only on change.
    private KdsServingView? _servingShown;

    private readonly RailPanel _rail;
    private readonly ScrollViewer _railScroll;
    /// <summary>
    /// Cards are keyed by OrderId and reused across renders, so a ticket keeps the same card object
    /// while it stays on the board; RenderRail drops entries whose ticket has left.
    /// </summary>
    private readonly Dictionary<string, TicketCardView> _cards = new();
    private PanelKind? _panel;
    private string _upcomingSig = "";
    private long _lastNowMs;

    // Keyboard selection: the selected card's OrderId, whether the keyboard
    // has been used, and the neighbour that takes over after a bump.
    private string? _selected;
    private bool _keyboardSeen;
    private string? _bumpNeighbour;

    private KdsUi? _ui;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    private (PanelKind? Panel, KdsSettings Settings, KdsAppearance Appearance, KdsMode? Mode, KdsSoundPrefs Sound)? _panelSig;

    public KitchenView(KdsShell shell, KdsBoard board)
    {
        _toolbar = new ContentControl { Focusable = false };
        _banner = new ContentControl { Focusable = false };
        _noticeSlot = new ContentControl { Focusable = false };
        _voidSlot = new ContentControl { Focusable = false };
        _boardBannerSlot = new ContentControl { Focusable = false };
        _prepSlot = new ContentControl { Focusable = false };
        _draftSlot = new ContentControl { Focusable = false };
        _content = new ContentControl { Focusable = false };
        _overlay = new Grid { IsVisible = false };
        _railMore = new ContentControl
        {
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
        };
        _serving = new ContentControl { Focusable = false };
        _undo = new ContentControl { Focusable = false, HorizontalAlignment = HorizontalAlignment.Right };
        _pinHint = new ContentControl { Focusable = false, HorizontalAlignment = HorizontalAlignment.Right };
        _stopSearch = new TextBox { FontSize = 16, MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        _stopRows = new ContentControl { Focusable = false };
        _rail = new RailPanel();
        _railScroll = new ScrollViewer
        {
            Content = _rail,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        }.TestId("kds-rail");
        _shell = shell;
        _board = board;
        Margin = new Avalonia.Thickness(12);
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        Grid.SetRow(_banner, 1);
        _banner.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        Grid.SetRow(_content, 2);
        _banner.Content = Kit.Column(_noticeSlot, _voidSlot, _boardBannerSlot, _prepSlot, _draftSlot);
        _content.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        Children.Add(_toolbar);
        Children.Add(_banner);
        Children.Add(_content);
        // The panel overlay spans the banner + board rows; a click on the
        // scrim (the overlay's own background) closes the panel, a click on
        // the panel keeps it.
        Grid.SetRow(_overlay, 1);
        // Rows 1–2 cover the banner and the rail but not the toolbar, so the toolbar buttons stay
        // tappable while a panel is open.
        Grid.SetRowSpan(_overlay, 2);
        // A transparent fill makes the empty scrim area receive pointer presses; with no
        // background, Avalonia would let those taps fall through and the scrim could not close the
        // panel.
        _overlay.Background = Avalonia.Media.Brushes.Transparent;
        _overlay.PointerPressed += (_, e) =>
        {
            // Only a press on the scrim itself counts; presses inside the panel carry the panel or
            // a child as Source.
            if (e.Source == _overlay)
            {
                ClosePanel();
            }
        };
        // Added last so the overlay draws above the banner and rail.
        Children.Add(_overlay);
        Grid.SetRowSpan(_serving, 3);
        Children.Add(_serving);
        // Bottom-right stack: the pin hint, the bump undo, then the overflow chip.
        var bottom = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right };
        bottom.Children.Add(_pinHint);
        bottom.Children.Add(_undo);
        bottom.Children.Add(_railMore);
        Grid.SetRow(bottom, 2);
        Children.Add(bottom);
        _railScroll.ScrollChanged += (_, _) => UpdateRailMore();
        _stopSearch.TestId("kds-stop-list-search");
        _stopSearch.PlaceholderText = KdsStrings.StopListSearch;
        AutomationProperties.SetName(_stopSearch, KdsStrings.StopListSearch);
        _stopSearch.TextChanged += (_, _) =>
        {
            var cur = _ui;
            if (cur is not null)
            {
                _stopRows.Content = Panels.StopRows(_c, cur, _stopSearch.Text ?? "", _board);
            }
        };
    }

    /// true while the shared order-detail overlay is up.
    internal bool ServingOpen => _serving.Content is not null;

    private string? _noticeSig;
    private string? _voidSig;
    private string? _prepSig;
    private string? _draftSig;

    private void RenderBanner(KdsUi ui, long nowMs)
    {
        // The board banner sits in its own slot, so its once-a-second Tick
        // repaint leaves the notice/void slots alone.
        RenderBoardBanner(ui, nowMs);
        var lang = GarvoraLanguage.Current;
        var sig = (SchemeNotice: ui.SchemeNotice ? (_schemeNoRights ? "no-rights:" : "on:") + lang : "",
            VoidAlerts: lang + "\u001E" + VoidSig(ui.VoidAlerts),
            Prep: lang + "\u001E" + PrepSig(ui.PrepCounters),
            Drafts: lang + "\u001E" + DraftSig(ui.LiveDrafts));
        var pal = _c;
        if (!Equals(_slotPalette, pal))
        {
            // A palette change must repaint every slot, even one whose data
            // (and so its key) is unchanged: force every slot through the swap.
            _slotPalette = pal;
            _noticeSig = _voidSig = _prepSig = _draftSig = null;
        }
        if (sig.SchemeNotice != _noticeSig) { _noticeSig = sig.SchemeNotice; _noticeSlot.Content = SchemeNotice(ui); }
        if (sig.VoidAlerts != _voidSig) { _voidSig = sig.VoidAlerts; _voidSlot.Content = Panels.VoidAlerts(_c, ui.VoidAlerts, _board.AckVoidAlert); }
        if (sig.Prep != _prepSig) { _prepSig = sig.Prep; _prepSlot.Content = ServingView.Band(_c, ui.PrepCounters, ServingLabels); }
        if (sig.Drafts != _draftSig) { _draftSig = sig.Drafts; _draftSlot.Content = LiveDraftStrip.Band(_c, ui.LiveDrafts, KdsDraftLabels.Of(lang)); }
    }

    private void RenderBoardBanner(KdsUi ui, long nowMs)
    {
        _boardBannerSlot.Content = Chrome.BoardBanner(_c, ui, ui.Tickets.Count > 0,
            nowMs, _board.RetryLoad);
    }

    private static string Inv(FormattableString f) => FormattableString.Invariant(f);

    // Content keys for the banner slots: records joined by `\u001E`, their
    // lines by `\u001D`.
    internal static string VoidSig(IReadOnlyList<VoidAlert> alerts) =>
        string.Join('\u001E', alerts.Select(a => Inv($"{a.Id}\u001F{a.OrderId}\u001F{a.HeaderNo}\u001F{a.TableName}\u001F{a.WholeOrder}")
            + string.Join('\u001D', a.Lines.Select(l => Inv($"{l.Name}|{l.From}|{l.To}")))));
    internal static string PrepSig(IReadOnlyList<PrepCounter> counters) =>
        string.Join('\u001E', counters.Select(p => Inv($"{p.ProductId}\u001F{p.Name}\u001F{p.Unit}\u001F{p.Qty}")));
    internal static string DraftSig(IReadOnlyList<KdsLiveDraftView> drafts) =>
        string.Join('\u001E', drafts.Select(d => Inv($"{d.DraftId}\u001F{d.Label}\u001F{d.OrderNumber}")
            + string.Join('\u001D', d.Lines.Select(l => Inv($"{l.Key}|{l.Name}|{l.Qty}|{l.Note}|") + string.Join(',', l.Opts)))));

    // Test seams.
    internal object? VoidSlotContent => _voidSlot.Content;
    internal object? BoardBannerContent => _boardBannerSlot.Content;

    private KdsPalette _slotPalette;

    // The scheme-change notice with dismiss and revert; revert swaps in the
    // no-rights message.
    private Control? SchemeNotice(KdsUi ui)
    {
        if (!ui.SchemeNotice)
        {
            return null;
        }
        var c = _c;
        var row = new DockPanel { LastChildFill = true };
        var dismiss = Kit.Flat(Kit.Text(KdsStrings.InfoSchemeDismiss, Avalonia.Media.Colors.White, 14, FontWeight.Bold),
            c.Accent, cornerRadius: 8, testId: "kds-scheme-dismiss", onClick: _board.DismissSchemeNotice,
            padding: new Avalonia.Thickness(14, 6));
        DockPanel.SetDock(dismiss, Dock.Right);
        row.Children.Add(dismiss);
        var revert = Kit.Flat(Kit.Text(KdsStrings.InfoSchemeRevert, c.TextMuted, 14), Avalonia.Media.Colors.Transparent,
            cornerRadius: 8, testId: "kds-scheme-revert", onClick: () => { _schemeNoRights = true; if (_ui is { } u) RenderBanner(u, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }, padding: new Avalonia.Thickness(10, 6));
        revert.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        DockPanel.SetDock(revert, Dock.Right);
        row.Children.Add(revert);
        var notice = Kit.Text("ℹ️ " + (_schemeNoRights ? KdsStrings.InfoSchemeRevertNoRights : KdsStrings.InfoSchemeNotice),
            c.TextPrimary, 15, null, true);
        notice.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(notice);
        return new Border
        {
            Child = row, Background = Kit.Brush(c.Surface), BorderBrush = Kit.Brush(c.Accent),
            BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(14, 6), Margin = new Avalonia.Thickness(0, 0, 0, 8),
        }.TestId("kds-scheme-notice");
    }

    /// The bottom-right overflow chip: counts the cards whose top lies below
    /// the visible rail, flags the late ones, and scrolls to the card
    /// <see cref="RailOverflow"/> names. Keyed on its content so the
    /// once-a-second Tick doesn't rebuild it every pass.
    private void UpdateRailMore()
    {
        if (!ReferenceEquals(_content.Content, _railScroll) || _railScroll.Viewport.Height <= 0)
        {
            _railMore.Content = null;
            _railMoreShown = null;
            return;
        }
        var viewportH = _railScroll.Viewport.Height;
        var cards = _rail.Children.OfType<TicketCardView>().ToList();
        var tops = new List<(string OrderId, bool Above, bool Late)>(cards.Count);
        foreach (var card in cards)
        {
            if (card.Ticket is not { } ticket || !card.IsVisible)
            {
                continue;
            }
            var pos = card.TranslatePoint(new Avalonia.Point(0, 0), _railScroll);
            if (pos is not { } p)
            {
                continue;
            }
            tops.Add((ticket.OrderId, p.Y < viewportH, card.IsLate));
        }
        var over = RailOverflow.Of(tops);
        if (Equals(over, _railMoreShown) && (over is null) == (_railMore.Content is null))
        {
            return;
        }
        _railMoreShown = over;
        if (over is null)
        {
            _railMore.Content = null;
            return;
        }
        var c = _c;
        var label = Kit.Row(
            Kit.Text("↓", c.TextPrimary, 16),
            Kit.Gap(8),
            Kit.Text(KdsStrings.InfoRailMore(over.Hidden), c.TextPrimary, 16, FontWeight.SemiBold).TestId("kds-rail-more-count"));
        if (over.HiddenLate > 0)
        {
            label.Children.Add(Kit.Gap(8));
            label.Children.Add(Kit.Box(
                Kit.Text(KdsStrings.InfoRailMoreLate(over.HiddenLate), Avalonia.Media.Colors.White, 14, FontWeight.Bold),
                c.Late, cornerRadius: 12, padding: new Avalonia.Thickness(8, 2)).TestId("kds-rail-more-late"));
        }
        var target = over.ScrollTo;
        _railMore.Content = Kit.Flat(label, c.Surface, c.Border, 24,
            testId: "kds-rail-more", onClick: () =>
            {
                if (_cards.TryGetValue(target, out var card))
                {
                    card.BringIntoView();
                }
            },
            padding: new Avalonia.Thickness(16, 8), accessibilityName: KdsStrings.InfoRailMore(over.Hidden));
    }

    /// The shared order-detail overlay, repainted only when the serving view
    /// changes; Close goes to the board.
    private void RenderServing(KdsUi ui)
    {
        if (ReferenceEquals(ui.Serving, _servingShown) && (ui.Serving is null) == (_serving.Content is null))
        {
            return;
        }
        _servingShown = ui.Serving;
        _serving.Content = ui.Serving is { } sv
            ? ServingView.Overlay(_c, sv, ServingLabels, GarvoraLanguage.Current, _board.CloseServing)
            : null;
    }

    /// The open panel's name in lower case, or null.
    internal string? OpenPanel => _panel?.ToString().ToLowerInvariant();

    public void Render(KdsUi ui, KdsPalette palette, long nowMs)
    {
        _ui = ui;
        _c = palette;
        _lastNowMs = nowMs;
        _upcomingSig = UpcomingSig(ui, nowMs);
        _toolbar.Content = Toolbar(ui);
        RenderBanner(ui, nowMs);
        // A board without the rail leaves no cards on it for the tick's alarms and the keys.
        _rail.Children.Clear();
        // Tickets already on screen take priority: the spinner shows only when there is nothing to
        // show yet, and the error view only when the board is empty and not loading.
        if (ui.Loading && ui.Tickets.Count == 0)
        {
            _content.Content = Chrome.Loading(palette, "kds-loading");
        }
        else if (Upcoming.Rail(ui.Tickets, nowMs).Count > 0)
        {
            RenderRail(ui, nowMs);
            _content.Content = _railScroll;
        }
        else if (ui.Error is { } err)
        {
            _content.Content = Chrome.Error(palette, ui, err, "kds-error", "kds-retry", _board.RetryLoad);
        }
        else
        {
            _content.Content = Chrome.Empty(palette, "👨‍🍳", KdsStrings.EmptyRail, KdsStrings.EmptyRailHint, "kds-empty");
        }
        // Runs after the content so the panel is built from the same ui snapshot.
        RenderPanel(ui, nowMs);
        RenderServing(ui);
        // Load/structure changes settle after layout: refresh the chip then.
        Dispatcher.UIThread.Post(UpdateRailMore, DispatcherPriority.Loaded);
        _undo.Content = ui.BumpUndo is { } undo ? Panels.BumpUndo(_c, undo, _board.UndoBump) : null;
    }

    // Once a second: the pin hint expires, the cards tick themselves, the
    // sound check runs and the board banner repaints.
    public void Tick(long nowMs)
    {
        if (_pinHint.Content is not null && nowMs >= _pinHintUntilMs)
        {
            _pinHint.Content = null;
        }
        // Cards update their timers in place; the rail is not rebuilt on the tick.
        foreach (var card in _cards.Values)
        {
            card.Tick(nowMs);
        }
        UpdateRailMore();
        var cards = _rail.Children.OfType<TicketCardView>().Where(c => c.Ticket is not null).ToList();
        _board.SoundTick(nowMs, cards.Any(c => KitchenAlarms.IsUnstarted(c.Ticket, nowMs)),
            cards.Where(c => c.IsLate && !KitchenTiming.IsHeldFuture(c.Ticket, nowMs)).Select(c => c.Ticket!.OrderId).ToList());
        if (_ui is { } ui)
        {
            // A load that brought nothing new moves only the board's sync time, with no render.
            ui = _ui = ui with { LastSyncAt = _board.Ui.LastSyncAt };
            // An upcoming ticket coming due re-renders the whole view.
            if (UpcomingSig(ui, nowMs) != _upcomingSig) Render(ui, _c, nowMs);
            else
            {
                // The banner is rebuilt each tick because its text depends on nowMs.
                RenderBoardBanner(ui, nowMs);
                if (_panel == PanelKind.Recall) RenderPanel(ui, nowMs); // relative stamps refresh
            }
        }
    }

    // The toolbar: title, connection chip and station-set chip on the left,
    // the panel toggles and actions on the right.
    private Control Toolbar(KdsUi ui)
    {
        var c = _c;
        var row = new DockPanel { LastChildFill = false };
        var left = Kit.Row(
            Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 20, FontWeight.Bold),
            Kit.Gap(8),
            Chrome.ConnectionChip(c, _shell.SocketState));
        if (ui.SetSwitch is { } sw)
        {
            var chip = "🗂 " + (ui.ActiveSetName is { } name ? KdsStrings.StationSetChip(name) : KdsStrings.WinStationSetAll);
            left.Children.Add(Kit.Gap(8));
            left.Children.Add(Kit.Flat(Kit.Text(chip, c.TextMuted, 13, null, false, true),
                c.Surface, c.Border, 10,
                "kds-station-set", () => _shell.OpenStationSetSheet(sw),
                new Avalonia.Thickness(10, 4), 0));
        }
        else if (ui.ActiveSetName is { } label)
        {
            // No switcher: the active set still shows, but is not tappable.
            left.Children.Add(Kit.Gap(8));
            left.Children.Add(Kit.Text("🗂 " + KdsStrings.StationSetChip(label), c.TextMuted, 13, null, false, true).TestId("kds-station-set"));
        }
        DockPanel.SetDock(left, Dock.Left);
        row.Children.Add(left);
        var controls = new List<Control>();
        if (!ui.StationMode)
        {
            controls.Add(Kit.Toolbar(c,
                "🛑 " + KdsStrings.StopList + (ui.StopOutCount > 0 ? $" · {ui.StopOutCount}" : ""),
                _panel == PanelKind.StopList, "kds-stop-list-button", onClick: () => TogglePanel(PanelKind.StopList)));
        }
        // The location picker is hidden when only one location exists or a station preset is
        // locked.
        if (ui.Locations.Count > 1 && ui.LockedPresetId is null)
        {
            controls.Add(Chrome.LocationSelect(c, ui, _board.SetLocationFilter));
        }
        var stationsLabel = ui.LockedPresetId is not null
            ? "🔒 " + (ui.LockedPresetName ?? KdsStrings.Stations)
            : ui.StationIds.Count > 0 ? $"{KdsStrings.Stations} · {ui.StationIds.Count}" : KdsStrings.Stations;
        // Stations reads as active while a station filter is applied, even with its panel closed.
        controls.Add(Kit.Toolbar(c, stationsLabel, ui.StationIds.Count > 0 || _panel == PanelKind.Stations, "kds-stations-toggle", onClick: () => TogglePanel(PanelKind.Stations)));
        controls.Add(Kit.Toolbar(c, KdsStrings.AllDay, _panel == PanelKind.AllDay, "kds-allday-toggle", onClick: () => TogglePanel(PanelKind.AllDay)));
        var futureCount = Upcoming.Entries(ui.Tickets, _lastNowMs).Count;
        controls.Add(Kit.Toolbar(c, FutureRecallLabels.Current.Upcoming + (futureCount > 0 ? $" · {futureCount}" : ""), _panel == PanelKind.Upcoming,
            "kds-upcoming-toggle", onClick: () => TogglePanel(PanelKind.Upcoming)));
        controls.Add(Kit.Toolbar(c, KdsStrings.Recall + (ui.Recall.Count > 0 ? $" · {ui.Recall.Count}" : ""), _panel == PanelKind.Recall, "kds-recall-toggle", onClick: () => TogglePanel(PanelKind.Recall)));
        controls.Add(Kit.Toolbar(c, "⚙", _panel == PanelKind.Settings, "kds-settings-toggle", onClick: () => TogglePanel(PanelKind.Settings), accessibilityName: KdsStrings.Settings));
        controls.Add(Kit.Toolbar(c, ui.SoundOn ? "🔔" : "🔕", false, "kds-sound-toggle", onClick: _board.ToggleSound, accessibilityName: ui.SoundOn ? KdsStrings.SoundOn : KdsStrings.SoundOff));
        controls.Add(Kit.Toolbar(c, "⎋", false, "kds-signout", onClick: _shell.ConfirmSignOut, accessibilityName: KdsStrings.SignOut));
        var right = Kit.Row();
        foreach (var control in controls)
        {
            control.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            right.Children.Add(control);
        }
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        return row;
    }

    /// The signature of the upcoming list, baked at Render cadence so the
    /// once-a-second Tick re-renders only when the list actually changes.
    private static string UpcomingSig(KdsUi ui, long nowMs) =>
        string.Join('|', Upcoming.Entries(ui.Tickets, nowMs).Select(t => t.OrderId));

    // The ticket rail: cards in display order, reused per OrderId.
    private void RenderRail(KdsUi ui, long nowMs)
    {
        var shown = Upcoming.Rail(KitchenLogic.SortTicketsForDisplay(ui.Tickets, ui.Appearance.SortOrder), nowMs);
        var keep = shown.Select(t => t.OrderId).ToHashSet();
        // Stale cards are pruned before rebuilding, so a ticket that returns later gets a fresh
        // card.
        foreach (var orderId in _cards.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _cards.Remove(orderId);
        }
        if (_selected is not null && !keep.Contains(_selected))
        {
            // The selected ticket left the board: the bumped card's neighbour
            // takes the selection if it is still there, else it clears.
            _selected = _bumpNeighbour is not null && keep.Contains(_bumpNeighbour) ? _bumpNeighbour : null;
            _bumpNeighbour = null;
        }
        _rail.Columns = ui.Appearance.Columns;
        _rail.MinColumnWidth = 300;
        // The rail's children are re-added in sorted order, so the child order always matches the
        // display sort that HandleKey walks.
        _rail.Children.Clear();
        var boardIndex = 0;
        foreach (var ticket in shown)
        {
            if (!_cards.TryGetValue(ticket.OrderId, out var view))
            {
                view = new TicketCardView(this);
                _cards[ticket.OrderId] = view;
            }
            view.Bind(ticket, ui.Settings, ui.Appearance, _c,
                ui.FlashIds.Contains(ticket.OrderId),
                ui.UnconfirmedOrderIds.Contains(ticket.OrderId), nowMs);
            // Selection is reapplied on every bind because cards are reused across renders.
            view.Selected = ticket.OrderId == _selected;
            view.HotkeyNo = TicketCardView.HotkeyNoFor(boardIndex++, _keyboardSeen);
            _rail.Children.Add(view);
        }
        _rail.InvalidateMeasure();
    }

    /// Opens the panel, or closes it when it is already open; opening the
    /// stop list clears its search.
    private void TogglePanel(PanelKind kind)
    {
        // Pressing the open panel's button closes it; any other button switches to that panel, so
        // at most one panel is open.
        _panel = _panel == kind ? null : kind;
        if (_panel == PanelKind.StopList)
        {
            _stopSearch.Text = "";
            _stopShell = null;
            _board.OpenStopList();
        }
        if (_ui is { } ui)
        {
            Render(ui, _c, _shell.NowMs);
        }
    }

    /// Closes the open panel, if any.
    private void ClosePanel()
    {
        // Nothing is open, so the re-render is skipped.
        if (_panel is null)
        {
            return;
        }
        _panel = null;
        if (_ui is { } ui)
        {
            Render(ui, _c, _shell.NowMs);
        }
    }

    private void RenderPanel(KdsUi ui, long nowMs)
    {
        // The settings and stop-list panels keep their in-progress input:
        // they rebuild only when the panel, settings, appearance or mode change.
        // Rebuild the settings panel ONLY when its inputs change — never on the 1 Hz tick, which
        // would re-create the settings page's TextBoxes under the cook mid-typing and throw away
        // its scroll position.
        // The sound choices too, so a chip tapped shows as chosen; not the volume, whose slider the rebuild would drop mid-use.
        var sig = (_panel, ui.Settings, ui.Appearance, ui.Mode, ui.Sound with { Volume = 0 });
        if (_panel == PanelKind.Settings && _panelSig == sig && _overlay.Children.Count > 0)
        {
            return;
        }
        if (_panel == PanelKind.StopList && _panelSig == sig && _overlay.Children.Count > 0
            && _stopShell == (ui.StopNeedsLocation, ui.StopWritable))
        {
            // Unchanged stop-list shell: repaint just the rows.
            _stopRows.Content = Panels.StopRows(_c, ui, _stopSearch.Text ?? "", _board);
            return;
        }
        // The signature is stored for every panel, so returning to settings from another panel
        // always rebuilds it.
        _panelSig = sig;
        _overlay.Children.Clear();
        if (_panel is not { } kind)
        {
            _overlay.IsVisible = false;
            return;
        }
        Control panel = kind switch
        {
            PanelKind.Stations => Panels.Stations(_c, ui, _board),
            PanelKind.AllDay => Panels.AllDay(_c, ui),
            PanelKind.Recall => Panels.Recall(_c, ui, nowMs, _board.RecallTicket, _board.ToggleRecallView,
                (e, key) => _board.RecallLine(e, key, FutureRecallLabels.Current.RecallNothing)),
            PanelKind.Upcoming => Panels.UpcomingPanel(_c, Upcoming.Entries(ui.Tickets, nowMs), _board.FireNow),
            PanelKind.StopList => StopListPanel(ui),
            // The panel is cleared before SetMode so that no settings panel is recreated while
            // the mode changes.
            _ => Panels.Settings(_c, ui, _board,
                mode => { _panel = null; _board.SetMode(mode); }),
        };
        panel.TestId("kds-panel");
        panel.VerticalAlignment = VerticalAlignment.Top;
        // The panel hangs below the toolbar; a click on it stays with it.
        panel.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        // The panel body swallows its own taps so they don't reach the scrim's click-to-close.
        panel.PointerPressed += (_, e) => e.Handled = true;
        _overlay.Children.Add(panel);
        _overlay.IsVisible = true;
    }

    /// The stop-list panel around the persistent search box and rows.
    private Control StopListPanel(KdsUi ui)
    {
        _stopShell = (ui.StopNeedsLocation, ui.StopWritable);
        // The search box and rows are reused across rebuilds: detach them
        // from the previous panel first, a control has only one parent.
        if (_stopSearch.Parent is Panel oldHome) oldHome.Children.Remove(_stopSearch);
        if (_stopRows.Parent is Panel oldRows) oldRows.Children.Remove(_stopRows);
        _stopRows.Content = Panels.StopRows(_c, ui, _stopSearch.Text ?? "", _board);
        var panel = Panels.StopList(_c, ui, _stopSearch, _stopRows);
        // Focus the search box unless the stop list still needs a location.
        if (!ui.StopNeedsLocation)
        {
            Dispatcher.UIThread.Post(() => _stopSearch.Focus(), DispatcherPriority.Input);
        }
        return panel;
    }

    // ─────────────── ITicketHost ───────────────

    public void ItemTap(Ticket ticket, TicketItem item) => _board.AdvanceItem(ticket, item);

    /// Opens the shared serving overlay on the tapped line.
    public void ItemServing(TicketItem item) => _board.OpenServing(item);

    public void StartAll(Ticket ticket) => _board.StartAll(ticket);

    public void Bump(Ticket ticket) => _board.BumpTicket(ticket);

    public KdsActionContext? Actions => _ui?.ActionContext;

    public void TicketAction(Ticket ticket, KdsTicketAction action) => _board.TicketAction(ticket, action);

    public void FireCourse(Ticket ticket, int course) => _board.FireCourse(ticket, course);

    public bool CanReadKitchenMsgs => true;

    public void KitchenMsgRead(Ticket ticket, Garvora.Kds.Kitchen.KitchenMsg msg) => _board.MarkKitchenMsgRead(ticket, msg);

    public IReadOnlySet<string> KitchenMsgPending => _board.Ui.KitchenMsgPending;

    public void ExplainBlocked(KdsActionBlock block) => _board.ExplainBlocked(block);

    /// A manual bump refused on a pinned card shows the pin hint.
    public void PinnedBumpBlocked(Ticket ticket) => ShowPinHint(_shell.NowMs);

    internal void ShowPinHint(long nowMs)
    {
        var pill = Kit.Box(
            Kit.Text("📌 " + KdsStrings.WinPinnedBump, _c.TextPrimary, 15, FontWeight.SemiBold, true),
            _c.SurfaceAlt, 10, _c.Warn, 2, new Avalonia.Thickness(16, 8)
        ).TestId("kds-pinned-hint");
        pill.MaxWidth = 640;
        pill.Margin = new Avalonia.Thickness(24, 0, 24, 8);
        pill.IsHitTestVisible = false;
        _pinHint.Content = pill;
        _pinHintUntilMs = nowMs + PinHintMs;
    }

    internal const long PinHintMs = 3000;

    public void Confirm(string title, string message, string confirmLabel, Avalonia.Media.Color confirmColor, string testId, Action onConfirm) =>
        _shell.Confirm(title, message, confirmLabel, confirmColor, testId, onConfirm);

    // ---- Keyboard shortcuts ------------------------------------------------------

    /// <summary>Walks the rail: 1–9 jump, arrows step, B bump, S start. Screen-root key routing,
    /// so a card's Bump/Start Button's Enter doesn't re-fire. True when the key was consumed.</summary>
    public bool HandleKey(Key key)
    {
        // Escape closes a panel before anything else; with no panel open it falls through and is
        // not consumed.
        if (key == Key.Escape && _panel != null)
        {
            ClosePanel();
            return true;
        }
        if (key == Key.Escape && ServingOpen)
        {
            _board.CloseServing();
            return true;
        }
        // Keys typed into the stop-list search are text, not shortcuts.
        if (_stopSearch.IsFocused) return false;
        // The first key shows the hotkey numbers on the first nine cards at once.
        if (!_keyboardSeen)
        {
            _keyboardSeen = true;
            var i = 0;
            foreach (var tagged in _rail.Children.OfType<TicketCardView>())
                tagged.HotkeyNo = TicketCardView.HotkeyNoFor(i++, true);
        }
        // Screen-level panel toggles: R = Recall, A = All-Day.
        if (key == Key.R) { TogglePanel(PanelKind.Recall); return true; }
        if (key == Key.A) { TogglePanel(PanelKind.AllDay); return true; }
        var ordered = _rail.Children.OfType<TicketCardView>().ToList();
        if (ordered.Count == 0)
            return false;
        // -1 means either no selection or a selection that is no longer on the rail.
        var current = _selected == null ? -1 : ordered.FindIndex(c => c.Ticket?.OrderId == _selected);
        // Up/Down step a whole row of the rail's columns.
        var columns = RailPanel.ColumnsFor(_rail.Bounds.Width, _rail.Columns, _rail.MinColumnWidth);
        int? next = key switch
        {
            >= Key.D1 and <= Key.D9 => Math.Min(key - Key.D1, ordered.Count - 1),
            >= Key.NumPad1 and <= Key.NumPad9 => Math.Min(key - Key.NumPad1, ordered.Count - 1),
            Key.Tab or Key.Right => current < 0 ? 0 : Math.Min(current + 1, ordered.Count - 1),
            Key.Left => current < 0 ? 0 : Math.Max(current - 1, 0),
            Key.Down => current < 0 ? 0 : Math.Min(current + columns, ordered.Count - 1),
            Key.Up => current < 0 ? 0 : Math.Max(current - columns, 0),
            Key.Home => 0,
            Key.End => ordered.Count - 1,
            _ => null,
        };
        if (next is { } n)
        {
            Select(ordered, n);
            return true;
        }
        // The action keys need a selected card; without one the key is left unconsumed.
        if (current < 0)
            return false;
        var card = ordered[current];
        switch (key)
        {
            case Key.B or Key.Enter or Key.Space:
                // The card after the bumped one (the one before it at the end) takes the
                // selection once the bumped ticket leaves the rail.
                var neighbour = current + 1 < ordered.Count ? current + 1 : current - 1;
                _bumpNeighbour = neighbour >= 0 ? ordered[neighbour].Ticket?.OrderId : null;
                card.RequestBump(); // = the Bump tap, modals and all
                return true;
            // S is consumed only when the card is bound to a ticket.
            case Key.S when card.Ticket is { } t:
                _board.StartAll(t);
                return true;
        }
        return false;
    }

    internal bool KeyboardSeen => _keyboardSeen;
    internal string? Selected => _selected;

    private void Select(List<TicketCardView> ordered, int n)
    {
        // Every card is cleared first so that only one ever shows as selected.
        foreach (var other in ordered) other.Selected = false;
        var card = ordered[n];
        card.Selected = true;
        // The selection is stored by OrderId rather than by index, so it follows the ticket
        // through a re-sort.
        _selected = card.Ticket?.OrderId;
        _bumpNeighbour = null;
        card.BringIntoView();
    }

    private enum PanelKind
    {
        Stations,
        AllDay,
        Recall,
        Upcoming,
        Settings,
        StopList,
    }
}
