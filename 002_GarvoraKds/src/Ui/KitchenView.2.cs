using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>The kitchen board: the top-bar toolbar, the lock/stale banner, the ticket rail and the
/// single-open overflow panel.</summary>
public sealed class KitchenView : Grid, ITicketHost
{
    private readonly KdsShell _shell;
    private readonly KdsBoard _board;
    private readonly ContentControl _toolbar;
    private readonly ContentControl _banner;
    private readonly ContentControl _content;
    private readonly Grid _overlay;
    private readonly RailPanel _rail;
    private readonly ScrollViewer _railScroll;
    /// <summary>
    /// Cards are keyed by OrderId and reused across renders, so a ticket keeps the same card object
    /// while it stays on the board; RenderRail drops entries whose ticket has left.
    /// </summary>
    private readonly Dictionary<string, TicketCardView> _cards = new();
    private PanelKind? _panel;
    private string? _selected;
    private KdsUi? _ui;
    private KdsPalette _c = KdsPalette.Of(Data.KdsAppearance.Default);

    /// <summary>Which overflow panel is open, by test id ("stations" / "allday" / "recall" /
    /// "settings" / null).</summary>
    internal string? OpenPanel => _panel?.ToString().ToLowerInvariant();

    public KitchenView(KdsShell shell, KdsBoard board)
    {
        _shell = shell;
        _board = board;
        _toolbar = new ContentControl { Focusable = false };
        _banner = new ContentControl { Focusable = false };
        _content = new ContentControl { Focusable = false };
        _overlay = new Grid { IsVisible = false };
        _rail = new RailPanel();
        _railScroll = new ScrollViewer
        {
            Content = _rail,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Focusable = false,
        }.TestId("kds-rail");
        Margin = new Thickness(12);
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        Grid.SetRow(_banner, 1);
        Grid.SetRow(_content, 2);
        _banner.Margin = new Thickness(0, 12, 0, 0);
        _content.Margin = new Thickness(0, 12, 0, 0);
        Children.Add(_toolbar);
        Children.Add(_banner);
        Children.Add(_content);

        // The overlay panel: full-size scrim over the board; a pointer-down on the scrim itself
        // (not on the panel content) closes it.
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
            if (ReferenceEquals(e.Source, _overlay))
                ClosePanel();
        };
        // Added last so the overlay draws above the banner and rail.
        Children.Add(_overlay);
    }

    // ---- The shell's call-away surface ------------------------------------------

    public void Render(KdsUi ui, KdsPalette palette, long nowMs)
    {
        _ui = ui;
        _c = palette;
        _toolbar.Content = Toolbar(ui);
        _banner.Content = Chrome.BoardBanner(palette, ui, ui.Tickets.Count > 0, nowMs);
        // Tickets already on screen take priority: the spinner shows only when there is nothing to
        // show yet, and the error view only when the board is empty and not loading.
        if (ui.Loading && ui.Tickets.Count == 0)
            _content.Content = Chrome.Loading(palette, "kds-loading");
        else if (ui.Tickets.Count > 0)
        {
            RenderRail(ui, nowMs);
            _content.Content = _railScroll;
        }
        else if (ui.Error is { } err)
            _content.Content = Chrome.Error(palette, ui, err, "kds-error", "kds-retry", _board.RetryLoad);
        else
            _content.Content = Chrome.Empty(palette, "👨‍🍳", KdsStrings.EmptyRail, KdsStrings.EmptyRailHint, "kds-empty");
        // Runs after the content so the panel is built from the same ui snapshot.
        RenderPanel(ui, nowMs);
    }

    public void Tick(long nowMs)
    {
        // Cards update their timers in place; the rail is not rebuilt on the tick.
        foreach (var card in _cards.Values)
            card.Tick(nowMs);
        if (_ui is { } ui)
        {
            // The banner is rebuilt each tick because its text depends on nowMs.
            _banner.Content = Chrome.BoardBanner(_c, ui, ui.Tickets.Count > 0, nowMs);
            if (_panel == PanelKind.Recall)
                RenderPanel(ui, nowMs); // the recall panel's relative times
        }
    }

    // ---- The top bar -------------------------------------------------------------

    private Control Toolbar(KdsUi ui)
    {
        var c = _c;
        var bar = new DockPanel { LastChildFill = false };
        var left = Kit.Row(
            Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 20, FontWeight.Bold),
            Kit.Gap(8), Chrome.ConnectionChip(c, _shell.SocketState));
        DockPanel.SetDock(left, Dock.Left);
        bar.Children.Add(left);

        var buttons = new List<Control>();
        // The location picker is hidden when only one location exists or a station preset is
        // locked.
        if (ui.Locations.Count > 1 && ui.LockedPresetId == null)
            buttons.Add(Chrome.LocationSelect(c, ui, _board.SetLocationFilter));
        var stationsLabel = ui.LockedPresetId != null
            ? "🔒 " + (ui.LockedPresetName ?? KdsStrings.Stations)
            : ui.StationIds.Count > 0 ? $"{KdsStrings.Stations} · {ui.StationIds.Count}" : KdsStrings.Stations;
        // Stations reads as active while a station filter is applied, even with its panel closed.
        buttons.Add(Kit.Toolbar(c, stationsLabel, ui.StationIds.Count > 0 || _panel == PanelKind.Stations,
            "kds-stations-toggle", () => TogglePanel(PanelKind.Stations)));
        buttons.Add(Kit.Toolbar(c, KdsStrings.AllDay, _panel == PanelKind.AllDay,
            "kds-allday-toggle", () => TogglePanel(PanelKind.AllDay)));
        buttons.Add(Kit.Toolbar(c, KdsStrings.Recall + (ui.Recall.Count > 0 ? $" · {ui.Recall.Count}" : ""),
            _panel == PanelKind.Recall, "kds-recall-toggle", () => TogglePanel(PanelKind.Recall)));
        buttons.Add(Kit.Toolbar(c, "⚙", _panel == PanelKind.Settings,
            "kds-settings-toggle", () => TogglePanel(PanelKind.Settings), KdsStrings.Settings));
        buttons.Add(Kit.Toolbar(c, ui.SoundOn ? "🔔" : "🔕", false,
            "kds-sound-toggle", _board.ToggleSound, ui.SoundOn ? KdsStrings.SoundOn : KdsStrings.SoundOff));
        buttons.Add(Kit.Toolbar(c, "⎋", false, "kds-signout", _shell.ConfirmSignOut, KdsStrings.SignOut));
        var right = Kit.Row();
        foreach (var b in buttons)
        {
            b.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(b);
        }
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        return bar;
    }

    // ---- The ticket rail ---------------------------------------------------------

    private void RenderRail(KdsUi ui, long nowMs)
    {
        var ap = ui.Appearance;
        _rail.Columns = ap.Columns;
        _rail.MinColumnWidth = 300;
        // Stale cards are pruned before rebuilding, so a ticket that returns later gets a fresh
        // card.
        var ordered = KitchenLogic.SortTicketsForDisplay(ui.Tickets, ap.SortOrder);
        var keep = ordered.Select(t => t.OrderId).ToHashSet();
        foreach (var stale in _cards.Keys.Where(k => !keep.Contains(k)).ToList())
            _cards.Remove(stale);
        if (_selected != null && !keep.Contains(_selected))
            _selected = null; // the selection's ticket left the board
        // The rail's children are re-added in sorted order, so the child order always matches the
        // display sort that HandleKey walks.
        _rail.Children.Clear();
        foreach (var t in ordered)
        {
            if (!_cards.TryGetValue(t.OrderId, out var card))
            {
                card = new TicketCardView(this);
                _cards[t.OrderId] = card;
            }
            card.Bind(t, ui.Settings, ap, _c, ui.FlashIds.Contains(t.OrderId), ui.UnconfirmedOrderIds.Contains(t.OrderId), nowMs);
            // Selection is reapplied on every bind because cards are reused across renders.
            card.Selected = t.OrderId == _selected;
            _rail.Children.Add(card);
        }
        _rail.InvalidateMeasure();
    }

    // ---- The single-open overflow panel ------------------------------------------

    private void TogglePanel(PanelKind kind)
    {
        // Pressing the open panel's button closes it; any other button switches to that panel, so
        // at most one panel is open.
        _panel = _panel == kind ? null : kind;
        if (_ui is { } ui)
            Render(ui, _c, _shell.NowMs);
    }

    private void ClosePanel()
    {
        // Nothing is open, so the re-render is skipped.
        if (_panel == null)
            return;
        _panel = null;
        if (_ui is { } ui)
            Render(ui, _c, _shell.NowMs);
    }

    // The rebuild gate includes the mode override, so a mode flip re-paints the settings panel.
    private (PanelKind? Panel, Kitchen.KdsSettings Settings, Data.KdsAppearance Appearance, KdsMode? ModeOverride)? _panelSig;

    private void RenderPanel(KdsUi ui, long nowMs)
    {
        // Rebuild the settings panel ONLY when its inputs change — never on the 1 Hz tick, which
        // would re-create the settings page's TextBoxes under the cook mid-typing and throw away
        // its scroll position.
        var sig = (_panel, ui.Settings, ui.Appearance, ui.Mode);
        // Only the settings panel is spared a rebuild. Children.Count > 0 makes sure the first
        // open still builds it.
        if (_panel == PanelKind.Settings && _panelSig is { } prev && prev == sig && _overlay.Children.Count > 0)
            return;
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
            PanelKind.Recall => Panels.Recall(_c, ui, nowMs, _board.RecallTicket),
            _ => Panels.Settings(_c, ui, _board, mode =>
            {
                // The panel is cleared before SetMode so that no settings panel is recreated while
                // the mode changes.
                _panel = null; // flipping mode exits the kitchen, which would destroy the panel
                _board.SetMode(mode);
            }),
        };
        panel.TestId("kds-panel");
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.Margin = new Thickness(0, 12, 0, 0);
        // The panel body swallows its own taps so they don't reach the scrim's click-to-close.
        panel.PointerPressed += (_, e) => e.Handled = true;
        _overlay.Children.Add(panel);
        _overlay.IsVisible = true;
    }

    // ---- ITicketHost ------------------------------------------------------------

    private enum PanelKind { Stations, AllDay, Recall, Settings }

    public void ItemTap(Ticket ticket, TicketItem item) => _board.AdvanceItem(ticket, item);
    public void StartAll(Ticket ticket) => _board.StartAll(ticket);
    public void Bump(Ticket ticket) => _board.BumpTicket(ticket);
    public void Confirm(string title, string message, string confirmLabel, Color confirmColor, string testId, Action onConfirm)
        => _shell.Confirm(title, message, confirmLabel, confirmColor, testId, onConfirm);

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
                card.RequestBump(); // = the Bump tap, modals and all
                return true;
            // S is consumed only when the card is bound to a ticket.
            case Key.S when card.Ticket is { } t:
                _board.StartAll(t);
                return true;
        }
        return false;
    }
    internal string? Selected => _selected;

    private void Select(List<TicketCardView> ordered, int n)
    {
        // Every card is cleared first so that only one ever shows as selected.
        foreach (var c in ordered)
            c.Selected = false;
        var t = ordered[n];
        t.Selected = true;
        // The selection is stored by OrderId rather than by index, so it follows the ticket
        // through a re-sort.
        _selected = t.Ticket?.OrderId;
        t.BringIntoView();
    }
}
