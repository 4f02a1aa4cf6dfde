using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>One KDS ticket card with its item rows.</summary>
public sealed class TicketCardView : UiaBorder
{
    private readonly ITicketHost _host;
    private Ticket? _ticket;
    private bool _flashing;
    private bool _selected;

    private Border? _header;
    private TextBlock? _timer;
    private TextBlock? _headerNo;
    private Urgency? _level;

    /// <summary>
    /// What is currently pulsing (late header / whole card while
    /// <c>PulseLate</c> is on) — set only after its transition is attached,
    /// so stopping clears exactly what was started.
    /// </summary>
    private Control? _pulseTarget;

    private bool _pulseDim;
    private KdsSettings _settings = new();
    private KdsAppearance _ap = KdsAppearance.Default;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    private readonly List<TextBlock> _headerTexts = [];

    /// <summary>Monospace font chain for the timer.</summary>
    public static readonly FontFamily TimerFont =
        new("DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, Ubuntu Mono, monospace");

    public static bool ReduceMotion { get; set; }

    public TicketCardView(ITicketHost host)
    {
        _host = host;
        Focusable = false;
    }

    public Ticket? Ticket => _ticket;
    internal bool Pulsing => _pulseTarget != null;

    /// <summary>Focused-ticket ring.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            // Setting the same value does nothing; a change forces a full urgency repaint for the
            // ring.
            if (_selected == value) return;
            _selected = value;
            ApplyUrgency(true);
        }
    }

    public void Bind(Ticket ticket, KdsSettings settings, KdsAppearance ap, KdsPalette palette,
        bool flashing, bool unconfirmed, long nowMs)
    {
        _ticket = ticket;
        _settings = settings;
        _ap = ap;
        _c = palette;
        _flashing = flashing;
        // ApplyUrgency recolours only the texts in this list. Clear it on every Bind so blocks
        // from a previous face are not kept alive or recoloured.
        _headerTexts.Clear();
        this.TestId("kds-ticket-" + ticket.OrderId);

        // Card face radius per the station style.
        CornerRadius = new CornerRadius(RadiusOf(ap.CardRadius));
        ClipToBounds = true; // keep the header inside the rounded corners

        KdsPalette p = palette;
        // Held items are not counted, so Start all appears only when something can actually be
        // started.
        int pending = ticket.Items.Count(i => i.State == KitchenState.Pending && !i.Held);
        int cooking = ticket.Items.Count(KitchenLogic.IsCookingNow);
        // Hiding done rows drops only Ready and Served; cancelled items stay visible, struck
        // through.
        List<TicketItem> rows = KitchenLogic.EffectiveHideDone(settings, ap)
            ? [.. ticket.Items.Where(i => i.State is not (KitchenState.Ready or KitchenState.Served))]
            : [.. ticket.Items];

        var (padX, padY) = HeaderPad(ap.Density);

        var headerGrid = new StackPanel();
        var headerBand = new DockPanel { LastChildFill = false };

        _headerNo = Kit.Text(ticket.HeaderNo, p.TextPrimary, p.Sp(18), FontWeight.ExtraBold);
        _headerTexts.Add(_headerNo);
        DockPanel.SetDock(_headerNo, Dock.Left);
        headerBand.Children.Add(_headerNo);
        if (ticket.Rush)
        {
            var rush = Kit.Box(
                Kit.Text("🔥 " + KdsStrings.RushBadge, Colors.White, p.Sp(11), FontWeight.ExtraBold)
                , p.Late, 4, null, 1, new Thickness(6, 2, 6, 2)).TestId($"kds-rush-{ticket.OrderId}");
            rush.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(rush, Dock.Left);
            headerBand.Children.Add(rush);
        }
        if (ap.ShowItemCount && cooking > 0)
        {
            var cnt = Kit.Box(Kit.Text(cooking.ToString(CultureInfo.InvariantCulture), Colors.White,
                p.Sp(10), FontWeight.Bold), p.Accent, 10, null, 1, new Thickness(6, 2, 6, 2));
            cnt.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(cnt, Dock.Left);
            headerBand.Children.Add(cnt);
        }
        if (ap.ShowTableOrType)
        {
            string icon = ap.ShowOrderTypeIcon ? OrderTypeIcon(ticket.OrderType) + " " : "";
            // Only "dine-in" shows the table name, falling back to NoTable. Any other unrecognised
            // type gets the dine-in label and icon from the mappers.
            var t = Kit.Text(icon + (ticket.OrderType == "dine-in" ? (ticket.TableName ?? KdsStrings.NoTable)
                : OrderTypeLabel(ticket.OrderType)), p.TextPrimary, p.Sp(13), null, false, true);
            t.Opacity = 0.9;
            t.Margin = new Thickness(8, 0, 0, 0);
            t.MaxWidth = 180;
            _headerTexts.Add(t);
            DockPanel.SetDock(t, Dock.Left);
            headerBand.Children.Add(t);
        }
        if (ap.ShowWaiter && ticket.WaiterName is { } waiter)
        {
            var w = Kit.Text("👤 " + waiter, p.TextPrimary, p.Sp(11), null, false, true);
            w.Opacity = 0.75;
            w.Margin = new Thickness(8, 0, 0, 0);
            w.MaxWidth = 140;
            _headerTexts.Add(w);
            DockPanel.SetDock(w, Dock.Left);
            headerBand.Children.Add(w);
        }
        if (ap.ShowSource && ticket.Source is { } src)
        {
            var s = Kit.Text(src.ToUpperInvariant(), p.TextPrimary, p.Sp(10), FontWeight.Bold);
            _headerTexts.Add(s);
            // The source chip uses a fixed translucent black rather than a palette colour. Its
            // text is still recoloured with the header.
            var srcBox = Kit.Box(s, Color.FromArgb(64, 0, 0, 0), 4, null, 1, new Thickness(5, 2, 5, 2));
            srcBox.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(srcBox, Dock.Left);
            headerBand.Children.Add(srcBox);
        }
        if (ap.ShowTimer)
        {
            _timer = Kit.Text("", p.TextPrimary, p.Sp(15), FontWeight.Bold).TestId(
                $"kds-timer-{ticket.OrderId}");
            _timer.FontFamily = TimerFont;
            _headerTexts.Add(_timer);
            DockPanel.SetDock(_timer, Dock.Right);
            headerBand.Children.Add(_timer);
        }
        else
        {
            // Cleared so Tick never writes into a timer left over from an earlier binding.
            _timer = null;
        }
        _header = new Border { Child = headerBand, Padding = new Thickness(padX, padY, padX, padY) };
        headerGrid.Children.Add(_header);

        if (unconfirmed)
        {
            headerGrid.Children.Add(Kit.Box(
                Kit.Text("⏳ " + KdsStrings.NotConfirmed, Colors.Black, p.Sp(12), FontWeight.SemiBold, false, true),
                p.Warn, 0, null, 1, new Thickness(padX, 4, padX, 4)).TestId($"kds-ticket-unconfirmed-{ticket.OrderId}"));
        }

        if (ticket.Loading)
            headerGrid.Children.Add(Kit.Margin(Kit.Text(KdsStrings.Loading, p.TextFaint, p.Sp(13)), 12, 12, 12, 12));
        else
            foreach (TicketItem item in rows)
                headerGrid.Children.Add(ItemRow(ticket, item));

        if (ap.ShowNotes && !string.IsNullOrWhiteSpace(ticket.Notes))
        {
            var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = p.Sp(12), Foreground = Kit.Brush(p.NoteText) };
            note.Inlines = new InlineCollection {
                new Run(KdsStrings.NoteLabel + ": ") { FontWeight = FontWeight.Bold },
                new Run(ticket.Notes),
            };
            headerGrid.Children.Add(Kit.Box(note, p.NoteBg, 0, null, 1, new Thickness(12, 8, 12, 8)));
        }

        if (ap.ShowActions && !ticket.Loading && cooking > 0)
        {
            var actions = new Grid { Margin = new Thickness(8) };
            // With Start all the grid is 1* | 8 px | 2*; without it, one column. Example: a 300 px
            // card minus the 8 px margins gives 284. Minus the gap that leaves 276, so Start all
            // gets 92 and Bump gets 184.
            if (pending > 0)
            {
                actions.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                actions.ColumnDefinitions.Add(new ColumnDefinition(8, GridUnitType.Pixel));
            }
            actions.ColumnDefinitions.Add(new ColumnDefinition(2, GridUnitType.Star));

            if (pending > 0)
            {
                var startAll = Kit.Flat(
                    Kit.Text(KdsStrings.StartAll, Colors.Black, 15, FontWeight.Bold), p.Warn, null, 10,
                    "kds-start-" + ticket.OrderId, () => _host.StartAll(ticket));
                startAll.HorizontalAlignment = HorizontalAlignment.Stretch;
                actions.Children.Add(startAll);
            }
            var bump = Kit.Flat(
                Kit.Text(KdsStrings.BumpTicket, Colors.White, 15, FontWeight.Bold), p.Accent, null, 10,
                "kds-bump-" + ticket.OrderId, RequestBump);
            bump.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Column 2 skips the 8 px gap column.
            Grid.SetColumn(bump, pending > 0 ? 2 : 0);
            actions.Children.Add(bump);
            headerGrid.Children.Add(actions);
        }

        Child = headerGrid;
        // Cleared so no level from a previous ticket is compared against.
        _level = null;
        // Forced so the new face is painted even if the urgency level matches the previous
        // binding. Tick then fills the timer, which was created empty. If the card is late, that
        // Tick also makes the first dim step, because StopPulse has just reset _pulseDim to false.
        ApplyUrgency(true, nowMs);
        Tick(nowMs);
    }

    public void RequestBump()
    {
        if (_ticket is not { } t) return;
        // Same condition that decides whether the bump button is shown. This public entry point
        // does nothing when no item is cooking.
        if (t.Items.Count(KitchenLogic.IsCookingNow) == 0) return;
        // The callbacks capture t, so a confirmed bump applies to the ticket seen at request time
        // even if the card has been rebound since.
        if (_ap.BumpRequiresConfirm)
            _host.Confirm(KdsStrings.BumpConfirm(t.HeaderNo), KdsStrings.BumpConfirmHint,
                KdsStrings.BumpTicket, _c.Accent, "kds-bump-confirm-" + t.OrderId, () => _host.Bump(t));
        else
            _host.Bump(t);
    }

    public void Tick(long nowMs)
    {
        if (_ticket is not { } t) return;
        if (_timer != null)
            _timer.Text = KitchenLogic.FormatElapsedKdsMs(nowMs, t.AgeAnchorMs, _ap.TimerFormat,
                KdsStrings.MinutesSuffix);
        ApplyUrgency(false, nowMs);
        if (_pulseTarget is { } pulseTarget)
        {
            // Each Tick flips between 0.45 and 1.0, and the 900 ms DoubleTransition animates the
            // change. One full pulse therefore spans two ticks.
            _pulseDim = !_pulseDim;
            pulseTarget.Opacity = _pulseDim ? 0.45 : 1.0;
        }
    }

    /// <param name="force">
    /// true ⇒ rebuild the face even at the same level (tint/pulse style may
    /// have changed). The Tick path passes <see langword="false"/> so the
    /// late pulse is not torn down while the urgency level stays the same.
    /// </param>
    private void ApplyUrgency(bool force, long? nowMs = null)
    {
        if (_ticket is not { } t || _header == null) return;
        KdsPalette p = _c;
        // The Selected setter passes no time, so the current UTC clock is used.
        Urgency level = KitchenLogic.TicketUrgency(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            t,
            KitchenLogic.EffectiveWarnMin(_settings, _ap),
            KitchenLogic.EffectiveLateMin(_settings, _ap));
        // The Tick path returns here while the level is unchanged, so an active pulse keeps its
        // transition and dim state. Any colour or flag change has to come through a forced call
        // (Bind or Selected).
        if (!force && level == _level) return;
        _level = level;
        Color urg = level switch
        {
            Urgency.Late => p.Late,
            Urgency.Warn => p.Warn,
            _ => p.Fresh,
        };
        // The Full tint blends 12% of the urgency colour into the card surface.
        Color surface = _ap.UrgencyTint == KdsUrgencyTint.Full ? KdsPalette.Lerp(p.Surface, urg, 0.12) : p.Surface;
        // Precedence for the border: selected, then flashing, then rush, then the Border tint,
        // then the plain border.
        Color border = _selected ? p.Sky
            : _flashing ? p.Accent
            : t.Rush ? p.Late
            : _ap.UrgencyTint == KdsUrgencyTint.Border ? urg : p.Border;
        // Selected or rush gives 3 px; flashing or the Border tint gives 2 px; otherwise 1 px.
        int thick = _selected || t.Rush ? 3 : (_flashing || _ap.UrgencyTint == KdsUrgencyTint.Border ? 2 : 1);
        Background = Kit.Brush(surface);
        BorderBrush = Kit.Brush(border);
        BorderThickness = new Thickness(thick);

        // Outside Header mode the header blends 22% toward the urgency colour, starting from the
        // surface, which may already be tinted.
        Color headerBg = _ap.UrgencyTint == KdsUrgencyTint.Header ? urg : KdsPalette.Lerp(surface, urg, 0.22);
        Color onHeader = _ap.UrgencyTint == KdsUrgencyTint.Header ? Colors.White : p.TextPrimary;
        _header.Background = Kit.Brush(headerBg);
        foreach (TextBlock txt in _headerTexts) txt.Foreground = Kit.Brush(onHeader);

        // ReduceMotion is static, so it applies to every card.
        bool pulse = level == Urgency.Late && _ap.PulseLate && !ReduceMotion;
        // Header tint pulses the header; any other tint pulses the whole card.
        Control pulseTarget = _ap.UrgencyTint == KdsUrgencyTint.Header ? _header : (Control)this;
        // Always stop first, even when the new level still pulses. The target can move between the
        // header and the card when the tint mode changes, and the old target must not keep its
        // transition.
        StopPulse();
        if (pulse)
        {
            pulseTarget.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(900) }];
            _pulseTarget = pulseTarget;
        }
    }

    /// <summary>Undo ApplyUrgency's pulse cleanly.</summary>
    private void StopPulse()
    {
        if (_pulseTarget is { } target)
        {
            target.Transitions = null;
            target.Opacity = 1.0;
        }
        // Both the header and the card are reset whichever one was recorded, so neither stays at
        // 0.45 after a pulse ends.
        _header?.SetCurrentValue(OpacityProperty, 1.0);
        Opacity = 1.0;
        _pulseTarget = null;
        _pulseDim = false;
    }

    // ---------------- item row ----------------

    private Control ItemRow(Ticket ticket, TicketItem item)
    {
        KdsPalette p = _c;
        KdsAppearance ap = _ap;
        // Held items are never tappable. Among the rest, Served and Cancelled rows are not
        // tappable either.
        bool tappable = !item.Held && item.State is KitchenState.Pending or KitchenState.Cooking or KitchenState.Ready;
        bool strike = item.State == KitchenState.Cancelled
                      || (ap.StrikeCompleted && item.State is KitchenState.Ready or KitchenState.Served);
        // Arms are checked in order, so a Served item is 0.4 even if it would also count as
        // held-pending.
        double opacity = item.State switch
        {
            KitchenState.Served => 0.4,
            _ when KitchenLogic.IsHeldPending(item) => 0.45,
            KitchenState.Ready or KitchenState.Cancelled => 0.6,
            _ => 1.0,
        };

        var (qBg, qFg) = item.State switch
        {
            KitchenState.Cooking => (p.Warn, Colors.Black),
            KitchenState.Ready or KitchenState.Served => (p.Fresh, Colors.White),
            KitchenState.Cancelled => (KdsPalette.Alpha(p.Late, 0.35), p.Late),
            _ => (p.SurfaceAlt, p.TextPrimary),
        };

        var (padX, padY) = RowPad(ap.Density);

        string qty = LineFlags.FormatLineQtySuffixed(item.Quantity, item.SoldByWeight);
        var body = new StackPanel();
        // The quantity goes into the name only when the badge is hidden, so it never appears
        // twice.
        var nameText = Kit.Text(ap.ShowQuantityBadge ? item.Name : qty + " " + item.Name,
            item.State == KitchenState.Cancelled ? p.Late : p.TextPrimary, p.Sp(15), FontWeight.Medium, true);
        if (strike) nameText.TextDecorations = TextDecorations.Strikethrough;
        body.Children.Add(nameText);

        // The add-on badge disappears once the item is served or cancelled.
        if (item.AddOn && item.State is not (KitchenState.Served or KitchenState.Cancelled))
        {
            var addon = Kit.Box(Kit.Text("➕ " + KdsStrings.AddOnBadge, Colors.Black, p.Sp(11), FontWeight.Bold), p.Warn, 4,
                null, 1, new Thickness(6, 1, 6, 1));
            addon.HorizontalAlignment = HorizontalAlignment.Left;
            addon.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(addon.TestId($"kds-addon-{ticket.OrderId}-{item.Key}"));
        }
        if (KitchenLogic.IsHeldPending(item))
        {
            body.Children.Add(Kit.Text("⏸ " + KdsStrings.HeldCourse(item.Course), p.Warn, p.Sp(12), FontWeight.SemiBold)
                .TestId($"kds-item-held-{ticket.OrderId}-{item.Key}"));
        }
        if (ap.ShowComboLabel && item.ComboOf is { } combo)
            body.Children.Add(Kit.Text("🍱 " + combo, p.Violet, p.Sp(11)));

        IReadOnlyList<string> allergens = LineFlags.RowAllergens(item.State, item.Allergens);
        if (allergens.Count > 0)
        {
            var al = Kit.Text(("⚠ " + KdsStrings.Allergens + ": " + string.Join(", ", allergens)).ToUpperInvariant(),
                Colors.White, p.Sp(13), FontWeight.ExtraBold, true);
            var alBox = Kit.Box(al, p.Late, 6, null, 1, new Thickness(8, 2, 8, 2));
            alBox.HorizontalAlignment = HorizontalAlignment.Left;
            alBox.Margin = new Thickness(0, 3, 0, 0);
            body.Children.Add(alBox.TestId($"kds-allergens-{ticket.OrderId}-{item.Key}"));
        }

        if (ap.ShowOptions && item.Options.Count > 0)
        {
            var opts = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = p.Sp(13), Foreground = Kit.Brush(p.TextPrimary) };
            var runs = new InlineCollection();
            for (int i = 0; i < item.Options.Count; i++)
            {
                // The separator goes before every option except the first.
                if (i > 0) runs.Add(new Run(" · ") { Foreground = Kit.Brush(p.TextMuted) });
                string o = item.Options[i];
                // Removal modifiers are upper-cased in red and bold so they stand out from the
                // other options.
                if (LineFlags.IsRemovalModifier(o))
                    runs.Add(new Run(o.ToUpperInvariant()) { Foreground = Kit.Brush(p.Late), FontWeight = FontWeight.ExtraBold });
                else
                    runs.Add(new Run(o));
            }
            opts.Inlines = runs;
            body.Children.Add(opts);
        }

        if (ap.ShowNotes && item.Note is { } itemNote)
            body.Children.Add(Kit.Text(KdsStrings.NoteLabel + ": " + itemNote,
                LineFlags.IsRemovalModifier(itemNote) ? p.Late : p.NoteText, p.Sp(14), FontWeight.Bold, true)
                .TestId($"kds-item-note-{ticket.OrderId}-{item.Key}"));

        // The "is > 0" test skips null, zero and negative cooking times.
        if (ap.ShowCookingTime && item.CookingTime is > 0)
            body.Children.Add(Kit.Text($"⏱ {item.CookingTime} {KdsStrings.MinutesSuffix}", p.TextMuted, p.Sp(10)));

        // LastChildFill fills with the last child added. The body must be added after the badge
        // and the state label so it takes the remaining width.
        var row = new DockPanel { LastChildFill = true };
        if (ap.ShowQuantityBadge)
        {
            var badge = Kit.Box(Kit.Text(qty, qFg, p.Sp(14), FontWeight.Bold), qBg, 6, null, 1,
                new Thickness(6, 2, 6, 2));
            badge.MinWidth = 34;
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
        }
        if (ap.ShowStateLabel)
        {
            Color stateColor = item.State switch
            {
                KitchenState.Cooking => p.Warn,
                KitchenState.Ready or KitchenState.Served => p.Fresh,
                KitchenState.Cancelled => p.Late,
                _ => p.TextMuted,
            };
            var stateText = Kit.Text(StateLabel(item.State).ToUpperInvariant(), stateColor, p.Sp(10), FontWeight.Bold);
            stateText.VerticalAlignment = VerticalAlignment.Top;
            stateText.Margin = new Thickness(8, 2, 0, 0);
            DockPanel.SetDock(stateText, Dock.Right);
            row.Children.Add(stateText);
        }
        row.Children.Add(body);

        Color rowBg = item.State == KitchenState.Cooking ? p.Prep : Colors.Transparent;
        if (tappable)
        {
            var tap = Kit.Flat(row, rowBg, null, 0, "kds-item-" + ticket.OrderId + "-" + item.Key,
                () => _host.ItemTap(ticket, item), new Thickness(padX, padY, padX, padY), 0, 0, item.Name);
            tap.HorizontalAlignment = HorizontalAlignment.Stretch;
            tap.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            tap.Opacity = opacity;
            return tap;
        }
        // Non-tappable rows keep the same padding and test id as tappable ones, so the layout and
        // test lookups match.
        var view = Kit.Box(row, rowBg, 0, null, 1, new Thickness(padX, padY, padX, padY))
            .TestId("kds-item-" + ticket.OrderId + "-" + item.Key);
        view.Opacity = opacity;
        return view;
    }

    // ---------------- mappers (visual, pure) ----------------

    private static string OrderTypeLabel(string? type) => type switch
    {
        "delivery" => KdsStrings.OrderTypeDelivery,
        "pickup" => KdsStrings.OrderTypePickup,
        _ => KdsStrings.OrderTypeDineIn,
    };

    private static string StateLabel(KitchenState s) => s switch
    {
        KitchenState.Pending => KdsStrings.ItemQueued,
        KitchenState.Cooking => KdsStrings.ItemPreparing,
        KitchenState.Cancelled => KdsStrings.ItemCancelled,
        _ => KdsStrings.ItemReady,
    };

    public static string OrderTypeIcon(string? type) => type switch { "delivery" => "🛵", "pickup" => "🛍", _ => "🍽" };

    /// <summary>
    /// Any radius value not listed falls back to 12.
    /// </summary>
    public static double RadiusOf(KdsRadius r) => r switch
    {
        KdsRadius.None => 0,
        KdsRadius.Soft => 6,
        KdsRadius.Medium => 8,
        _ => 12,
    };

    public static (double X, double Y) RowPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 10);
    public static (double X, double Y) HeaderPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 8);
}
