using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Orders;
using Garvora.Kds.Kitchen;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Garvora.Kds.Data;

namespace Garvora.Kds.Ui;

/// <summary>
/// Kitchen ticket card: header with identity, badges, ETA and elapsed timer, item rows, held
/// course folds and ticket actions. Urgency repaint is edge-triggered so regular ticks don't
/// cancel the late pulse's 900ms transition.
/// </summary>
public sealed partial class TicketCardView : UiaBorder
{
    /// <summary>Settings-level reduce-motion override (window wires this). Late pulse is a
    /// steady colour cue only when reduce motion is on.</summary>
    public static bool ReduceMotion { get; set; }

    private readonly ITicketHost _host;
    private Ticket? _ticket;
    private bool _flashing;
    private bool _unconfirmed;
    private bool _selected;
    private Border? _header;
    private TextBlock? _timer;
    private TextBlock? _headerPrimary;

    private int _hotkeyNo;
    private Border? _hotkeyBox;
    private TextBlock? _hotkeyText;
    private TextBlock? _eta;
    private Border? _etaBox;
    private long _etaDeadline;
    private Urgency? _level;
    /// <summary>
    /// What is currently pulsing (late header / whole card while
    /// <c>PulseLate</c> is on) — set only after its transition is attached,
    /// so stopping clears exactly what was started.
    /// </summary>
    private Control? _pulseTarget;
    private bool _pulseDim;
    /// <summary>
    /// This is the minimum width and height for the menu, fire and menu-row targets.
    /// </summary>
    private const double ActionMin = 44;
    internal const double TicketActionHeight = 52;

    /// <summary>True while the ticket's last painted urgency is late.</summary>
    public bool IsLate => _level == Urgency.Late;
    private KdsSettings _settings = new();
    private KdsAppearance _ap = KdsAppearance.Default;
    private KdsPalette _c = KdsPalette.Of(KdsAppearance.Default);
    private readonly List<TextBlock> _headerTexts = new();
    private readonly HashSet<int> _expandedCourses = new();

    public TicketCardView(ITicketHost host)
    {
        _host = host;
        Focusable = false;
    }

    public Ticket? Ticket => _ticket;

    /// <summary>True while the late pulse is running (test/diagnostic hook).</summary>
    internal bool Pulsing => _pulseTarget != null;

    /// <summary>Hotkey tag number (1-9) while keyboard nav is active; 0 hides it. Setter re-applies
    /// the text without a full Bind.</summary>
    public int HotkeyNo
    {
        get => _hotkeyNo;
        set
        {
            if (_hotkeyNo == value) return;
            _hotkeyNo = value;
            ApplyHotkey();
        }
    }

    /// <summary>Hotkey tag number for board position (0-based): 0 = none — nav inactive — 1-9
    /// for the first nine positions. Pure for tests.</summary>
    public static int HotkeyNoFor(int index, bool keyboardSeen) =>
        keyboardSeen && index >= 0 && index <= 8 ? index + 1 : 0;

    private void ApplyHotkey()
    {
        // This returns early before the first Bind has built the tag. Bind calls it again once the
        // tag exists.
        if (_hotkeyBox is null || _hotkeyText is null) return;
        // Any value outside 1 to 9 clears and hides the tag, so 0 is not the only value that turns
        // it off.
        _hotkeyText.Text = _hotkeyNo is >= 1 and <= 9
            ? _hotkeyNo.ToString(CultureInfo.InvariantCulture) : "";
        _hotkeyBox.IsVisible = _hotkeyNo is >= 1 and <= 9;
    }

    /// <summary>Selection marker. Setter refreshes urgency styling without a full Bind.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            // Selection is not an urgency change, so the edge-triggered repaint would skip it
            // without force.
            ApplyUrgency(force: true);
        }
    }

    public void Bind(Ticket ticket, KdsSettings settings, KdsAppearance ap, KdsPalette palette,
        bool flashing, bool unconfirmed, long nowMs)
    {
        // Course folds survive a rebind of the same order, so a fold toggle that calls Bind keeps
        // its state. When this card is reused for another order, the old course numbers would not
        // apply, so the set is cleared.
        if (_ticket?.OrderId != ticket.OrderId) _expandedCourses.Clear();
        _ticket = ticket;
        _settings = settings;
        _ap = ap;
        _c = palette;
        _flashing = flashing;
        _unconfirmed = unconfirmed;
        // Only texts in this list have their foreground repainted by ApplyUrgency, in white under
        // a header tint and in the primary text colour otherwise. Texts with fixed colours, such
        // as the ETA, the hold chip and the badges, are kept out so those colours survive.
        _headerTexts.Clear();
        TestIdExtensions.TestId(this, "kds-ticket-" + ticket.OrderId);

        // Card face radius per the station style.
        CornerRadius = new CornerRadius(RadiusOf(ap.CardRadius));
        // Clip the header fill to the card's own rounded shape: square header corners painting
        // outside the radius would otherwise show once the fill meets the border.
        ClipToBounds = true;

        // Start and cooking counts use every item, including lines hidden by hide-done. The
        // actions row and the pending badge therefore do not change with that setting.
        // Held items are not counted, so Start all appears only when something can actually be
        // started.
        var startable = ticket.Items.Count(i => i.State == KitchenState.Queued && !i.Held);
        var cooking = ticket.Items.Count(KitchenLogic.IsCookingNow);
        // With hide-done in effect, ready and done lines are dropped from the rendered list only.
        var items = KitchenLogic.EffectiveHideDone(settings, ap)
            ? ticket.Items.Where(i => i.State is not (KitchenState.Ready or KitchenState.Done)).ToList()
            : ticket.Items.ToList();

        // --- Header ---
        // Line 1: identity + badges on the left, menu/ETA/timer on the right.
        // Line 2: context chips (channel, virtual brand, handoff, waiter).
        var (headerX, headerY) = HeaderPad(ap.Density);
        var card = new StackPanel();
        var headerHeld = KitchenTiming.IsHeldFuture(ticket, nowMs);
        // The held dim sits on the inner panel, not on this border. StopPulse resets this border's
        // opacity to 1 and so never undoes it.
        if (headerHeld) card.Opacity = 0.55;
        var locale = GarvoraLanguage.Current;
        // Which header fields show and where they land comes from the shared header view.
        var hostActions = _host.Actions;
        var hv = KdsHeaderView.Of(HeaderTicket(ticket, nowMs), ap, hostActions is not null);
        _eta = null; // rebuilt per Bind; the header decorations below are opt-in per view
        // Only order types with a configured colour get the top stripe and a tinted order-type
        // chip; the rest use neutral styling.
        var orderTypeColor = ap.OrderTypeColors.TryGetValue(ticket.OrderType, out var oc) ? Argb(oc) : (Color?)null;

        // Line 1 — identity (left) grows; right-side chips keep their size.
        var headerLine1 = TestIdExtensions.TestId(new DockPanel { LastChildFill = true }, "kds-ticket-line1-" + ticket.OrderId);
        var rightChips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        if (hv.Right.Contains(KdsHeaderRight.Menu) && hostActions is not null)
            rightChips.Children.Add(MenuButton(ticket));
        if (hv.Right.Contains(KdsHeaderRight.Eta) && ticket.DeadlineMs is { } headerEta)
        {
            _etaDeadline = headerEta;
            // The ETA text stays white on its dark box or on the late fill set in Tick. It is not
            // in _headerTexts, so urgency repaints leave it alone.
            _eta = Kit.Text("", Colors.White, _c.Sp(12), FontWeight.Bold);
            _etaBox = TestIdExtensions.TestId(Kit.Box(_eta, Color.FromArgb(0x47, 0, 0, 0), 4, padding: new Thickness(6, 1, 6, 1)),
                "kds-eta-" + ticket.OrderId);
            _etaBox.Margin = new Thickness(6, 0, 0, 0);
            _etaBox.VerticalAlignment = VerticalAlignment.Center;
            rightChips.Children.Add(_etaBox);
        }
        if (hv.Right.Contains(KdsHeaderRight.Timer))
        {
            _timer = TestIdExtensions.TestId(Kit.Text("", _c.TextPrimary, _c.Sp(15), FontWeight.Bold), "kds-timer-" + ticket.OrderId);
            _timer.FontFamily = TimerFont;
            _timer.Margin = new Thickness(8, 0, 0, 0);
            _headerTexts.Add(_timer);
            rightChips.Children.Add(_timer);
        }
        // Cleared so Tick never writes into a timer left over from an earlier binding.
        else _timer = null;
        DockPanel.SetDock(rightChips, Dock.Right);
        headerLine1.Children.Add(rightChips);

        var headerLine2 = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        _headerPrimary = TestIdExtensions.TestId(Kit.Text(PrimaryText(hv.Primary), _c.TextPrimary, _c.Sp(18), FontWeight.ExtraBold, wrap: true), "kds-ticket-id-" + ticket.OrderId);
        _headerTexts.Add(_headerPrimary);
        _hotkeyText = Kit.Text("", _c.TextPrimary, _c.Sp(12), FontWeight.Bold);
        _headerTexts.Add(_hotkeyText);
        _hotkeyBox = TestIdExtensions.TestId(Kit.Box(_hotkeyText, Color.FromArgb(0x4D, 0, 0, 0), 4, padding: new Thickness(6, 1, 6, 1)), "kds-ticket-hotkey-" + ticket.OrderId);
        _hotkeyBox.Margin = new Thickness(0, 0, 8, 0);
        _hotkeyBox.VerticalAlignment = VerticalAlignment.Center;
        ApplyHotkey(); // fresh cards bind after other cards' nav state exists — paint the tag now
        headerLine2.Children.Add(_hotkeyBox);
        headerLine2.Children.Add(_headerPrimary);
        if (hv.Secondary is { Kind: KdsHeaderSecondaryKind.OrderNo } sec)
        {
            var orderNo = TestIdExtensions.TestId(Kit.Text(sec.Text ?? "", _c.TextPrimary, _c.Sp(12), FontWeight.SemiBold), "kds-ticket-no-" + ticket.OrderId);
            orderNo.Opacity = 0.8;
            orderNo.VerticalAlignment = VerticalAlignment.Center;
            orderNo.Margin = new Thickness(8, 0, 0, 0);
            _headerTexts.Add(orderNo);
            headerLine2.Children.Add(orderNo);
        }
        else if (hv.Secondary is { Kind: KdsHeaderSecondaryKind.OrderTypeChip } osec)
        {
            // A missing order type is treated as dine-in for both the glyph and the fallback
            // label.
            var otGlyph = OrderTypeIcon(osec.OrderType ?? "dine-in");
            var otName = ticket.OrderTypeName ?? OrderTypeLabel(osec.OrderType ?? "dine-in");
            var otText = Kit.Text(otGlyph + " " + otName, _c.TextPrimary, _c.Sp(12), FontWeight.SemiBold);
            _headerTexts.Add(otText);
            var otChip = TestIdExtensions.TestId(Kit.Box(otText,
                orderTypeColor is { } tint ? Color.FromArgb(0x73, tint.R, tint.G, tint.B) : Color.FromArgb(0x33, 0, 0, 0), 4,
                padding: new Thickness(6, 1, 6, 1)), "kds-order-type-chip-" + ticket.OrderId);
            if (orderTypeColor is not null) TestIdExtensions.TestId(otText, "kds-order-type-tint");
            otChip.Margin = new Thickness(8, 0, 0, 0);
            otChip.VerticalAlignment = VerticalAlignment.Center;
            headerLine2.Children.Add(otChip);
        }
        foreach (var kind in hv.Badges)
        {
            // The pending badge shows the cooking count computed in Bind, not the number of lines.
            var badge = HeaderBadge(kind, ticket, nowMs, cooking);
            if (badge is null) continue;
            badge.Margin = new Thickness(6, 0, 0, 0);
            badge.VerticalAlignment = VerticalAlignment.Center;
            headerLine2.Children.Add(badge);
        }
        if (headerHeld && ticket.HoldReleaseMs is { } holdUntil)
        {
            var holdChip = TestIdExtensions.TestId(Kit.Box(
                Kit.Text("🕒 " + Strings.KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(holdUntil)), HoldBadgeText, _c.Sp(11), FontWeight.Bold),
                HoldBadgeBg, 4, padding: new Thickness(6, 2, 6, 2)), "kds-hold-until-" + ticket.OrderId);
            holdChip.Margin = new Thickness(6, 0, 0, 0);
            headerLine2.Children.Add(holdChip);
        }
        headerLine1.Children.Add(headerLine2);
        // The context row only renders when the header view asks for it.
        var headerBody = new StackPanel();
        headerBody.Children.Add(headerLine1);
        if (hv.Line2)
        {
            var ctx = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var kind in hv.Context)
            {
                var chip = ContextChip(kind, ticket, locale);
                if (chip is null) continue;
                chip.Margin = new Thickness(0, 0, 6, 2);
                ctx.Children.Add(chip);
            }
            headerBody.Children.Add(TestIdExtensions.TestId(ctx, "kds-ticket-context-" + ticket.OrderId));
        }
        _header = new Border { Child = headerBody, Padding = new Thickness(headerX, headerY, headerX, headerY) };
        if (orderTypeColor is { } stripeColor)
        {
            card.Children.Add(TestIdExtensions.TestId(new Border { Height = 4, Background = Kit.Brush(stripeColor) },
                "kds-order-type-stripe"));
        }
        card.Children.Add(_header);

        // Guest allergy warning: a red band below the header with the guest's allergen codes
        // and the quoted allergy note.
        var alg = KdsGuestAllergy.View(ticket.GuestAllergy, ap.DishAllergensMode, Array.Empty<(string, KitchenState?, IReadOnlyList<string>)>());
        if (alg.Band)
        {
            // The band text is built as the label, then ": " and the codes when there are any,
            // then the quoted note. The note is joined with " · " after codes, or with ": "
            // straight after the label when there are no codes.
            var band = "⚠ " + Strings.KdsStrings.InfoAllergyBand.ToUpper(CultureInfo.CurrentCulture)
                + (alg.BandCodes.Count > 0 ? ": " + KdsGuestAllergy.Names(alg.BandCodes, locale).ToUpper(CultureInfo.CurrentCulture) : "")
                + (alg.BandNote is { } an ? (alg.BandCodes.Count > 0 ? " · " : ": ") + Strings.KdsStrings.InfoAllergyNoteQuoted(an) : "");
            card.Children.Add(TestIdExtensions.TestId(Kit.Box(Kit.Text(band, Colors.White, _c.Sp(14), FontWeight.ExtraBold, wrap: true), _c.Late, 0,
                padding: new Thickness(headerX, 6, headerX, 6)), "kds-guest-allergy-" + ticket.OrderId));
        }

        // Staff note and no-alcohol flag share one band below the header.
        if (ticket.StaffNote is not null || ticket.NoAlcohol)
        {
            var flags = TestIdExtensions.TestId(new StackPanel { Margin = new Thickness(headerX, 4, headerX, 4) },
                "kds-customer-flags-" + ticket.OrderId);
            if (ticket.StaffNote is { } staffNoteText)
            {
                flags.Children.Add(TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("📌 " + Strings.KdsStrings.InfoStaffNote + ": " + staffNoteText, _c.TextPrimary, _c.Sp(13), FontWeight.SemiBold, wrap: true),
                    KdsPalette.Alpha(_c.Warn, 0.22), 4, padding: new Thickness(8, 4, 8, 4)),
                    "kds-staff-note-" + ticket.OrderId));
            }
            if (ticket.NoAlcohol)
            {
                var chip = TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("🚫🍷 " + Strings.KdsStrings.InfoNoAlcohol, Colors.White, _c.Sp(13), FontWeight.Bold, wrap: true),
                    _c.Late, 4, padding: new Thickness(8, 4, 8, 4)), "kds-no-alcohol-" + ticket.OrderId);
                if (ticket.StaffNote is not null) chip.Margin = new Thickness(0, 4, 0, 0);
                flags.Children.Add(chip);
            }
            card.Children.Add(flags);
        }

        var msgView = KitchenMsgPanel.Build(ticket.OrderId, ticket.KitchenMsgs, _c,
            _host.CanReadKitchenMsgs ? m => _host.KitchenMsgRead(ticket, m) : null,
            _host.KitchenMsgPending, headerX);
        if (msgView is not null) card.Children.Add(msgView);

        // Unconfirmed strip: the order still waits for its confirmation.
        if (unconfirmed)
        {
            card.Children.Add(TestIdExtensions.TestId(Kit.Box(
                Kit.Text("⏳ " + Strings.KdsStrings.NotConfirmed, Colors.Black, _c.Sp(12), FontWeight.SemiBold, italic: true),
                _c.Warn, 0, padding: new Thickness(headerX, 4, headerX, 4)), "kds-ticket-unconfirmed-" + ticket.OrderId));
        }

        // --- Items: grouped by course; held courses get a fold row above their lines. ---
        if (ticket.Loading)
            card.Children.Add(Kit.Margin(Kit.Text(Strings.KdsStrings.Loading, _c.TextFaint, _c.Sp(13)), 12, 12, 12, 12));
        else
        {
            foreach (var group in KdsCourses.Groups(items, i => i.Course, i => i.Held, i => i.State,
                ap.HeldCoursesView, _expandedCourses))
            {
                // A fold row is added only above held groups; other groups list their lines
                // directly.
                if (group.Held) card.Children.Add(CourseFoldRow(ticket, group.Course, group.Count, group.Collapsed,
                    ap.HeldCoursesView == KdsHeldCoursesView.Locator));
                foreach (var item in group.Items)
                    card.Children.Add(ItemRow(ticket, item));
            }
        }

        // Ticket-level notes — per-line notes already render under their item
        if (ap.ShowNotes && !string.IsNullOrWhiteSpace(ticket.Notes))
        {
            var note = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = _c.Sp(12),
                Foreground = Kit.Brush(_c.NoteText), Inlines = new InlineCollection(),
            };
            note.Inlines!.Add(new Run(Strings.KdsStrings.NoteLabel + ": ") { FontWeight = FontWeight.Bold });
            note.Inlines.Add(new Run(ticket.Notes));
            card.Children.Add(Kit.Box(note, _c.NoteBg, 0, padding: new Thickness(12, 8, 12, 8)));
        }

        // Ticket actions only while something is cooking: "Start all" (when lines can start)
        // and Bump.
        if (ap.ShowActions && !ticket.Loading && cooking > 0)
        {
            var actions = new Grid { Margin = new Thickness(8) };
            // Two columns: Start 1fr | Bump 2fr, with an 8px gap when Start shows.
            // With Start all the grid is 1* | 8 px | 2*; without it, one column. Example: a 300 px
            // card minus the 8 px margins gives 284. Minus the gap that leaves 276, so Start all
            // gets 92 and Bump gets 184.
            if (startable > 0)
            {
                actions.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                actions.ColumnDefinitions.Add(new ColumnDefinition(8, GridUnitType.Pixel));
            }
            actions.ColumnDefinitions.Add(new ColumnDefinition(2, GridUnitType.Star));
            if (startable > 0)
            {
                var startAll = Kit.Flat(Kit.Text(Strings.KdsStrings.StartAll, Colors.Black, 15, FontWeight.Bold),
                    _c.Warn, null, 10, "kds-start-" + ticket.OrderId, () => _host.StartAll(ticket),
                    null, 48, TicketActionHeight);
                startAll.HorizontalAlignment = HorizontalAlignment.Stretch;
                Grid.SetColumn(startAll, 0);
                actions.Children.Add(startAll);
            }
            // A pinned ticket still shows Bump, with a pin glyph and a muted fill. RequestBump
            // sends its press to the host as blocked.
            var bump = Kit.Flat(Kit.Text(ticket.Pinned ? "📌 " + Strings.KdsStrings.BumpTicket : Strings.KdsStrings.BumpTicket, Colors.White, 15, FontWeight.Bold),
                ticket.Pinned ? _c.Border : _c.Accent, null, 10, "kds-bump-" + ticket.OrderId,
                RequestBump, null, 48, TicketActionHeight);
            bump.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Column 2 is Bump's star column only when the Start and gap columns exist; otherwise
            // column 0 is the sole column.
            Grid.SetColumn(bump, startable > 0 ? 2 : 0);
            actions.Children.Add(bump);
            card.Children.Add(actions);
        }

        Child = card;
        _level = null; // force first repaint
        ApplyUrgency(force: true, nowMs: nowMs);
        // Tick fills the timer and ETA text now instead of on the next tick. Its urgency call
        // returns early because the level was just painted. On a pulsing card it also makes the
        // first pulse flip.
        Tick(nowMs);
    }

    private static string PrimaryText(KdsHeaderPrimary p)
    {
        var text = p.Kind switch
        {
            KdsHeaderPrimaryKind.Table =>
                Strings.KdsStrings.InfoTableWord + " " + p.TableLabel,
            KdsHeaderPrimaryKind.Qr => p.QrCodeName,
            KdsHeaderPrimaryKind.Seat => null,
            _ => p.Text,
        };
        // Seat headers have no primary text and show only the tab name, or nothing at all.
        // Otherwise the tab name is appended after " · ", for example a table word "Table", table
        // 12 and tab B give "Table 12 · B".
        if (text is null) return p.TabName ?? "";
        return p.TabName is null ? text : text + " · " + p.TabName;
    }

    /// <summary>
    /// One header badge on the ticket, or null when it has nothing to show.
    /// </summary>
    private Control? HeaderBadge(KdsHeaderBadge kind, Ticket ticket, long nowMs, int pendingCount)
    {
        var c = _c;
        var pad = new Thickness(6, 2, 6, 2);
        switch (kind)
        {
            case KdsHeaderBadge.GuestAllergy:
                // One warning per ticket (guest-level).
                var allergy = TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("⚠", Colors.White, c.Sp(13), FontWeight.ExtraBold), c.Late, 4,
                    padding: pad), "kds-guest-allergy-badge-" + ticket.OrderId);
                ToolTip.SetTip(allergy, Strings.KdsStrings.InfoAllergyBadge);
                AutomationProperties.SetName(allergy, Strings.KdsStrings.InfoAllergyBadge);
                return allergy;
            case KdsHeaderBadge.Priority:
                return TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("P" + ticket.Priority, c.Late, c.Sp(11), FontWeight.ExtraBold),
                    Colors.White, 4, padding: pad), "kds-priority-" + ticket.OrderId);
            case KdsHeaderBadge.RushTag:
                return TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("🔥 " + Strings.KdsStrings.RushBadge, Colors.White, c.Sp(11), FontWeight.ExtraBold),
                    c.Late, 4, padding: pad), "kds-rush-" + ticket.OrderId);
            case KdsHeaderBadge.PinnedBadge:
                var pinned = TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("📌", Colors.White, c.Sp(12), FontWeight.Bold),
                    Color.FromArgb(0x47, 0, 0, 0), 4, padding: pad),
                    "kds-pinned-badge-" + ticket.OrderId);
                // The pin glyph alone means nothing to a screen reader.
                ToolTip.SetTip(pinned, Strings.KdsStrings.InfoPinned);
                AutomationProperties.SetName(pinned, Strings.KdsStrings.InfoPinned);
                return pinned;
            case KdsHeaderBadge.Reprint:
                // A reprint badge without a reprint time shows nothing.
                if (ticket.ReprintAtMs is not { } reprintAt) return null;
                return TestIdExtensions.TestId(Kit.Box(
                    Kit.Text("🔁 " + Strings.KdsStrings.ReprintBadge(KitchenTiming.FormatKitchenClock(reprintAt)), Colors.White,
                        c.Sp(11), FontWeight.ExtraBold),
                    c.Violet, 4, padding: pad), "kds-reprint-badge-" + ticket.OrderId);
            case KdsHeaderBadge.AddOn:
                return TestIdExtensions.TestId(Kit.Box(
                    Kit.Text(Strings.KdsStrings.AddOnBadge.ToUpper(CultureInfo.CurrentCulture), c.Accent, c.Sp(10), FontWeight.ExtraBold),
                    Colors.White, 4, padding: pad), "kds-addon-ticket-" + ticket.OrderId);
            case KdsHeaderBadge.Pending:
                return TestIdExtensions.TestId(Kit.Box(
                    Kit.Text(pendingCount.ToString(CultureInfo.InvariantCulture), Colors.White, c.Sp(10), FontWeight.Bold),
                    c.Accent, 10, padding: pad), "kds-item-count-" + ticket.OrderId);
        }
        return null;
    }

    /// <summary>
    /// One header context chip on the ticket, or null when it has nothing to show.
    /// </summary>
    private Control? ContextChip(KdsHeaderContext kind, Ticket ticket, string locale)
    {
        var c = _c;
        switch (kind)
        {
            case KdsHeaderContext.Channel:
            {
                if (ChannelLabel(KdsOrderChannel.Of(ticket)) is not { } ch) return null;
                var text = Kit.Text(ch, c.TextPrimary, c.Sp(11), FontWeight.Bold);
                _headerTexts.Add(text);
                return TestIdExtensions.TestId(Kit.Box(text, Color.FromArgb(0x40, 0, 0, 0), 4,
                    padding: new Thickness(6, 1, 6, 1)), "kds-channel-" + ticket.OrderId);
            }
            case KdsHeaderContext.Waiter:
            {
                var text = Kit.Text("👤 " + ticket.WaiterName, c.TextPrimary, c.Sp(11), italic: true);
                text.Opacity = 0.85;
                text.MaxWidth = 200;
                _headerTexts.Add(text);
                return TestIdExtensions.TestId(Kit.Box(text, Colors.Transparent, 0,
                    padding: new Thickness(0, 1, 0, 1)), "kds-waiter-" + ticket.OrderId);
            }
            // Handoff context (shelf/curbside/cutlery): one chip per slot.
            case KdsHeaderContext.FireCutlery:
            case KdsHeaderContext.FireCurbside:
            case KdsHeaderContext.FireShelf:
                return HandoffChip(c, ticket.Handoff, ticket.OrderId, kind);
            case KdsHeaderContext.VirtualBrand:
            {
                var text = Kit.Text("🏷\uFE0F " + ticket.VirtualBrand, c.TextPrimary, c.Sp(11), FontWeight.Bold, italic: true);
                text.MaxWidth = 200;
                _headerTexts.Add(text);
                return TestIdExtensions.TestId(Kit.Box(text, KdsPalette.Alpha(c.Violet, 0.3), 4,
                    padding: new Thickness(6, 1, 6, 1)), "kds-virtual-brand");
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Single handoff chip for one context slot, taken out of the shared handoff chip panel.
    /// </summary>
    private static Control? HandoffChip(KdsPalette c, OrderHandoffExtras handoff, string orderId, KdsHeaderContext kind)
    {
        var only = kind switch
        {
            KdsHeaderContext.FireShelf => new OrderHandoffExtras(null, null, handoff.PickupShelf),
            KdsHeaderContext.FireCurbside => new OrderHandoffExtras(null, handoff.Curbside, null),
            _ => new OrderHandoffExtras(handoff.Cutlery, null, null),
        };
        // Each slot gets an extras value with only that one field set, so the shared panel yields
        // at most this one chip. A null result, a non-panel or an empty panel means the slot has
        // nothing to show.
        if (Kit.HandoffChips(c, only, orderId, false) is not Panel chips || chips.Children.Count == 0) return null;
        var chip = chips.Children[0];
        // The chip is detached from the temporary panel before it is returned. An Avalonia control
        // can have only one parent, so it could not otherwise be added to the context row.
        chips.Children.Clear();
        chip.Margin = new Thickness(0);
        return chip;
    }

    /// <summary>
    /// Arrival channel as a label, or null when it carries nothing the kitchen needs.
    /// Storefront marketplaces arrive as "source:x".
    /// </summary>
    public static string? ChannelLabel(KdsOrderChannel ch) => ch.Class switch
    {
        KdsOrderChannelClass.Suppressed => null,
        KdsOrderChannelClass.Kiosk => Strings.KdsStrings.InfoChannelKiosk,
        KdsOrderChannelClass.Web => Strings.KdsStrings.InfoChannelWeb,
        KdsOrderChannelClass.Qr => Strings.KdsStrings.InfoChannelQr,
        KdsOrderChannelClass.Phone => Strings.KdsStrings.InfoChannelPhone,
        _ => ch.Label is { } mp && mp.StartsWith("source:", StringComparison.Ordinal)
            ? mp["source:".Length..].ToUpperInvariant() : Strings.KdsStrings.InfoChannelMarketplace,
    };

    /// <summary>Held course group header — "course N · 🕒HH:MM" — with the per-course fire
    /// action on the right.</summary>
    private Control CourseFoldRow(Ticket ticket, int course, int count, bool collapsed, bool foldable)
    {
        var c = _c;
        // Fire-time suffix: the held course's scheduled time, omitted when unset.
        var fireSuffix = KitchenTiming.FireAtFor(ticket.FireAt, course) is { } fa
            ? " · 🕒 " + KitchenTiming.FormatKitchenClock(fa) : "";
        var line = Strings.KdsStrings.InfoCourseWord + " " + course.ToString(CultureInfo.InvariantCulture);
        // A folded course shows its hidden line count inside the label. An expanded course shows
        // the ▴ marker only when it can be folded again.
        var label = collapsed ? "🔒 " + Strings.KdsStrings.InfoCourseFolded(line, count) + fireSuffix
            : "🔒 " + line + fireSuffix + (foldable ? " ▴" : "");
        var pad = RowPad(_ap.Density);
        Control foldInner;
        if (foldable)
        {
            var fold = Kit.Flat(Kit.Text(label, c.Warn, c.Sp(13), FontWeight.Bold, wrap: true),
                Colors.Transparent, null, 0, $"kds-course-fold-{ticket.OrderId}-{course}", () =>
                {
                    // Remove returns false when the course was not expanded, so one tap toggles
                    // the course between expanded and folded. The rebind that follows keeps the
                    // set because the order id is unchanged.
                    if (!_expandedCourses.Remove(course)) _expandedCourses.Add(course);
                    // The click carries no board time, so the rebind reads the wall clock in UTC
                    // milliseconds, the same clock ApplyUrgency falls back to.
                    Bind(ticket, _settings, _ap, _c, _flashing, _unconfirmed, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }, new Thickness(pad.X, 6, pad.X, 6), 0, 48, label);
            fold.HorizontalContentAlignment = HorizontalAlignment.Left;
            fold.HorizontalAlignment = HorizontalAlignment.Stretch;
            foldInner = fold;
        }
        else
        {
            foldInner = Kit.Margin(Kit.Text(label, c.TextMuted, c.Sp(11), FontWeight.Bold, wrap: true),
                pad.X, 6, pad.X, 6);
        }
        var row = new DockPanel { LastChildFill = true };
        row.Background = Kit.Brush(KdsPalette.Alpha(c.Warn, 0.12));

        // Per-course fire button docked on the right; blocked fires stay clickable and explain why.
        if (_host.Actions is { } ctx)
        {
            // The block is evaluated when this row is built. A click either explains that block or
            // fires the course; it does not re-check.
            var block = KdsTicketActions.FireBlock(ctx);
            var fire = Kit.Flat(Kit.Text("🔥 " + Strings.KdsStrings.InfoCourseFire, Colors.Black, c.Sp(14), FontWeight.Bold),
                c.Warn, null, 6, $"kds-fire-{ticket.OrderId}-{course}", () =>
                {
                    if (block is not null) _host.ExplainBlocked(block.Value);
                    else _host.FireCourse(ticket, course);
                }, new Thickness(12, 4, 12, 4), ActionMin, ActionMin);
            if (block is not null) fire.Opacity = 0.45;
            fire.Margin = new Thickness(0, 2, 6, 2);
            fire.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(fire, Dock.Right);
            row.Children.Add(fire);
        }
        row.Children.Add(foldInner);
        return row;
    }

    /// <summary>
    /// Ticket menu row label: rush · pin · priority · reprint. Rush/pin are toggles pointing at
    /// what the next press sets. Public for tests.
    /// </summary>
    public static string MenuLabel(KdsTicketAction action, Ticket ticket) => action switch
    {
        KdsTicketAction.Rush => "🔥 " + (ticket.Rush ? Strings.KdsStrings.InfoRushOff : Strings.KdsStrings.InfoRushOn),
        KdsTicketAction.Pin => "📌 " + (ticket.Pinned ? Strings.KdsStrings.InfoPinOff : Strings.KdsStrings.InfoPinOn),
        KdsTicketAction.Priority => "⇡ " + Strings.KdsStrings.InfoPriorityCycle
            + (LineFlags.NormalizeKitchenPriority(ticket.Priority) is var prio && prio > 0
                ? " · " + Strings.KdsStrings.InfoPriorityBadge(prio) : ""),
        _ => "🖨 " + Strings.KdsStrings.InfoReprintRunner,
    };

    /// <summary>
    /// Stable automation ids for the ⋯ menu rows (one per ticket action).
    /// </summary>
    private static MenuItem MenuItemTestId(MenuItem mi, KdsTicketAction a, string orderId) => a switch
    {
        KdsTicketAction.Rush => mi.TestId("kds-ticket-menu-rush-" + orderId),
        KdsTicketAction.Pin => mi.TestId("kds-ticket-menu-pin-" + orderId),
        KdsTicketAction.Priority => mi.TestId("kds-ticket-menu-priority-" + orderId),
        _ => mi.TestId("kds-ticket-menu-reprint-" + orderId),
    };

    private Button MenuButton(Ticket ticket)
    {
        var c = _c;
        var glyph = Kit.Text("⋯", c.TextPrimary, c.Sp(20), FontWeight.Bold);
        _headerTexts.Add(glyph);
        // The button is declared before it is created so the click lambda can pass it as the menu
        // anchor. A click can only happen after the assignment, so the null-forgiving use holds.
        Button? popButton = null;
        // The menu's own name doubles as the accessible name and the hover hint.
        popButton = Kit.Flat(glyph, Color.FromArgb(0x40, 0, 0, 0), null, 6,
            "kds-ticket-menu-" + ticket.OrderId, () =>
        {
            if (_host.Actions is { } ctx) OpenMenu(popButton!, ticket, ctx);
        }, new Thickness(8, 0, 8, 0), ActionMin, ActionMin,
            Strings.KdsStrings.InfoTicketMenu);
        ToolTip.SetTip(popButton, Strings.KdsStrings.InfoTicketMenu);
        popButton.VerticalAlignment = VerticalAlignment.Center;
        return popButton;
    }

    /// <summary>
    /// Exposed for testing: the ticket-menu flyout after it was opened.
    /// </summary>
    public MenuFlyout? OpenTicketMenu { get; private set; }

    private void OpenMenu(Control anchor, Ticket ticket, KdsActionContext ctx)
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        foreach (var action in KdsTicketActions.All)
        {
            // Blocked actions stay clickable (dimmed) and explain why they are blocked.
            var block = KdsTicketActions.Block(action, ctx, ticket.LocationId);
            var mi = new MenuItem { Header = MenuLabel(action, ticket), MinHeight = ActionMin, FontSize = 15 };
            var mItem = MenuItemTestId(mi, action, ticket.OrderId);
            if (block is not null) mItem.Opacity = 0.45;
            var captured = action;
            mItem.Click += (_, _) =>
            {
                if (block is not null) _host.ExplainBlocked(block.Value);
                else _host.TicketAction(ticket, captured);
            };
            menu.Items.Add(mItem);
        }
        // Stable parent id for the ⋯ list; the list is attached lazily on Opened.
        ((FlyoutBase)menu).Opened += (_, _) =>
        {
            if (menu.Items.Count > 0 && menu.Items[0] is MenuItem first && first.Parent is Control lp)
                lp.TestId("kds-ticket-menu-list-" + ticket.OrderId);
        };
        OpenTicketMenu = menu;
        menu.ShowAt(anchor);
    }

    /// <summary>Bumps the ticket (with confirmation when configured). Exposed for tests.</summary>
    public void RequestBump()
    {
        var t = _ticket;
        if (t is null) return;
        // Nothing is cooking — nothing to finish.
        if (t.Items.Count(KitchenLogic.IsCookingNow) == 0) return;
        // A pinned ticket is never bumped from here. The host is told instead, and no confirmation
        // is shown.
        if (t.Pinned) { _host.PinnedBumpBlocked(t); return; }
        // The callbacks capture t, so a confirmed bump applies to the ticket seen at request time
        // even if the card has been rebound since.
        if (_ap.BumpRequiresConfirm)
            _host.Confirm(Strings.KdsStrings.BumpConfirm(t.HeaderNo), Strings.KdsStrings.BumpConfirmHint,
                Strings.KdsStrings.BumpTicket, _c.Accent,
                "kds-bump-confirm-" + t.OrderId, () => _host.Bump(t));
        else _host.Bump(t);
    }

    public void Tick(long nowMs)
    {
        var t = _ticket;
        if (t is null) return;
        if (_timer is not null)
            _timer.Text = KitchenLogic.FormatElapsed(nowMs, t.AgeAnchorMs, _ap.TimerFormat,
                Strings.KdsStrings.MinutesSuffix);
        if (_eta is not null && _etaBox is not null)
        {
            // A delta of zero or less means the deadline has passed. The chip then shows an
            // overdue marker with the time past and switches to the late colour.
            var delta = _etaDeadline - nowMs;
            _eta.Text = (delta <= 0 ? "⏰ +" : "⏳ ") + KdsGuestAllergy.FormatEta(delta, Strings.KdsStrings.MinutesSuffix);
            _etaBox.Background = Kit.Brush(delta <= 0 ? _c.Late : Color.FromArgb(0x47, 0, 0, 0));
        }
        ApplyUrgency(force: false, nowMs: nowMs); // edge-triggered; safe to call every tick
        // Each tick flips the pulse target between 0.45 and full opacity, and the 900ms transition
        // set in ApplyUrgency animates every flip. The visible pulse rate therefore follows the
        // tick cadence. Nothing here flips it between ticks.
        if (_pulseTarget is { } pt)
        {
            _pulseDim = !_pulseDim;
            pt.Opacity = _pulseDim ? 0.45 : 1;
        }
    }

    /// <param name="force">
    /// true ⇒ rebuild the face even at the same level (tint/pulse style may
    /// have changed). The Tick path passes <see langword="false"/> so the
    /// late pulse is not torn down while the urgency level stays the same.
    /// </param>
    private void ApplyUrgency(bool force, long? nowMs = null)
    {
        var t = _ticket;
        if (t is null || _header is null) return;
        var c = _c;
        // The Selected setter passes no time, so the current UTC clock is used.
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var level = KitchenLogic.TicketUrgency(now, t, KitchenLogic.EffectiveWarnMin(_settings, _ap),
            KitchenLogic.EffectiveLateMin(_settings, _ap));
        // Paint only on level change — regular ticks must not cancel the pulse's 900ms opacity
        // transition by re-setting the same colors.
        // Any colour or flag change has to come through a forced call
        // (Bind or Selected).
        if (!force && level == _level) return;
        _level = level;

        var ring = level switch { Urgency.Warn => c.Warn, Urgency.Late => c.Late, _ => c.Fresh };
        // With a card tint the surface moves 12% of the way toward the urgency colour. Other tints
        // leave the surface plain.
        var cardSurface = _ap.UrgencyTint == KdsUrgencyTint.Card ? KdsPalette.Lerp(c.Surface, ring, 0.12) : c.Surface;
        // Stroke precedence is selected (sky), then flashing (accent), then rush (late), then the
        // ring colour under a border tint, else the plain border.
        var stroke = _selected ? c.Sky : _flashing ? c.Accent : t.Rush ? c.Late
            : _ap.UrgencyTint == KdsUrgencyTint.Border ? ring : c.Border;
        // Selected and rush cards get a 3px border, flashing or border-tinted cards 2px, others
        // 1px. A flashing rush card is therefore drawn in accent at 3px.
        var thick = (_selected || t.Rush) ? 3 : _flashing || _ap.UrgencyTint == KdsUrgencyTint.Border ? 2 : 1;
        Background = Kit.Brush(cardSurface);
        BorderBrush = Kit.Brush(stroke);
        BorderThickness = new Thickness(thick);
        // A header tint fills the header with the full urgency colour and uses white text.
        // Otherwise the header is 22% of the way from the card surface toward that colour.
        var headerFill = _ap.UrgencyTint == KdsUrgencyTint.Header ? ring : KdsPalette.Lerp(cardSurface, ring, 0.22);
        var headerText = _ap.UrgencyTint == KdsUrgencyTint.Header ? Colors.White : c.TextPrimary;
        _header.Background = Kit.Brush(headerFill);
        foreach (var tb in _headerTexts) tb.Foreground = Kit.Brush(headerText);
        // Late tickets pulse with a ~0.9s opacity oscillation; reduce motion keeps the steady
        // late colour as the cue. With a header tint only the header pulses, else the whole card.
        // ReduceMotion is static, so it applies to every card.
        var pulse = level == Urgency.Late && _ap.PulseLate && !ReduceMotion;
        // Under a header tint only the header pulses, so the item rows stay steady. Under any
        // other tint the whole card pulses.
        var target = _ap.UrgencyTint == KdsUrgencyTint.Header ? (Control)_header : this;
        // StopPulse runs on every repaint, not only when the card leaves late. A late card that is
        // repainted restarts its pulse from full opacity with a fresh transition, on whichever
        // target the current tint picks.
        StopPulse();
        if (pulse)
        {
            target.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(900) },
            };
            _pulseTarget = target;
        }
    }

    /// <summary>
    /// Transitions are removed before opacity is reset, so the reset to 1 takes effect at once and
    /// is not animated over 900ms. Both the header and the card are reset because the pulse target
    /// can switch between them when the urgency tint setting changes.
    /// </summary>
    private void StopPulse()
    {
        if (_pulseTarget is { } pt)
        {
            pt.Transitions = null;
            pt.Opacity = 1;
        }
        _header?.SetCurrentValue(OpacityProperty, 1);
        Opacity = 1;
        // Clearing _pulseDim makes the next flip dim the target. A restarted pulse therefore
        // always begins by fading out.
        _pulseTarget = null;
        _pulseDim = false;
    }

    private Control ItemRow(Ticket ticket, TicketItem item)
    {
        var c = _c;
        var appearance = _ap;
        // Queued, cooking and ready lines that aren't held are tappable.
        var tappable = !item.Held && item.State is KitchenState.Queued or KitchenState.Cooking or KitchenState.Ready;
        var struck = item.State == KitchenState.Cancelled
            || (appearance.StrikeCompleted && item.State is KitchenState.Ready or KitchenState.Done);

        // Done lines fade most, held lines a little less, ready and cancelled lines slightly.
        var opacity = item.State == KitchenState.Done ? 0.4 :
            KitchenLogic.IsHeldPending(item) ? 0.45 :
            (item.State is KitchenState.Ready or KitchenState.Cancelled) ? 0.6 : 1;

        var (bg, fg) = item.State switch
        {
            KitchenState.Cooking => (c.Warn, Colors.Black),
            KitchenState.Ready or KitchenState.Done => (c.Fresh, Colors.White),
            KitchenState.Cancelled => (KdsPalette.Alpha(c.Late, 0.35), c.Late),
            _ => (c.SurfaceAlt, c.TextPrimary),
        };

        var (padX, padY) = RowPad(appearance.Density);

        // Item name wrapped
        var qty = LineFlags.FormatLineQtySuffixed(item.Quantity, item.SoldByWeight);
        var info = new StackPanel();
        // The quantity is put into the name only when no quantity badge shows, so it never appears
        // twice.
        var name = Kit.Text(appearance.ShowQuantityBadge ? item.Name : qty + " " + item.Name,
            item.State == KitchenState.Cancelled ? c.Late : c.TextPrimary,
            c.Sp(15), FontWeight.Medium, wrap: true);
        if (struck) name.TextDecorations = TextDecorations.Strikethrough;
        info.Children.Add(name);
        // "Added later" badge on late additions that are still open.
        if (item.AddOn && item.State is not (KitchenState.Done or KitchenState.Cancelled))
        {
            var addOn = TestIdExtensions.TestId(Kit.Box(Kit.Text("➕ " + Strings.KdsStrings.AddOnBadge, Colors.Black, c.Sp(11), FontWeight.Bold),
                c.Warn, 4, padding: new Thickness(6, 1, 6, 1)),
                "kds-addon-" + ticket.OrderId + "-" + item.Key);
            addOn.HorizontalAlignment = HorizontalAlignment.Left;
            addOn.Margin = new Thickness(0, 2, 0, 0);
            info.Children.Add(addOn);
        }

        // Prep-ahead badge, shown until the line is done or cancelled.
        if (item.PrepAhead && item.State is not (KitchenState.Done or KitchenState.Cancelled))
        {
            var prep = TestIdExtensions.TestId(
                Kit.Box(Kit.Text("⏩ " + Strings.KdsStrings.PrepAhead, Colors.White, c.Sp(11), FontWeight.Bold),
                    Color.FromRgb(0x7C, 0x3A, 0xED), 4, padding: new Thickness(6, 1, 6, 1)),
                    "kds-item-prep-" + ticket.OrderId + "-" + item.Key);
            prep.HorizontalAlignment = HorizontalAlignment.Left;
            prep.Margin = new Thickness(0, 2, 0, 0);
            info.Children.Add(prep);
        }

        // Held-until note inline on the held line: ⏸ course N · 🕒 to kitchen at HH:MM
        if (KitchenLogic.IsHeldPending(item))
        {
            var fireSuffix = KitchenTiming.FireAtFor(ticket.FireAt, item.Course) is { } lf
                ? " · 🕒 " + Strings.KdsStrings.ToKitchenAt(KitchenTiming.FormatKitchenClock(lf)) : "";
            info.Children.Add(TestIdExtensions.TestId(Kit.Text("⏸ " + Strings.KdsStrings.HeldCourse(item.Course) + fireSuffix,
                c.Warn, c.Sp(12), FontWeight.SemiBold), "kds-item-held-" + ticket.OrderId + "-" + item.Key));
        }

        // Combo label under the name when the combo flag is on
        if (appearance.ShowComboLabel && item.ComboOf is { } comboName)
        {
            var comboLabel = Kit.Text("🍱 " + comboName, c.Violet, c.Sp(11));
            info.Children.Add(comboLabel);
        }

        // Allergen warnings under the line name: a red badge on a guest-allergy match and the
        // dish's allergen codes as a muted badge.
        var locale = GarvoraLanguage.Current;
        var alg = KdsGuestAllergy.LineView(item.State, item.AllergenCodes, ticket.GuestAllergy,
            appearance.DishAllergensMode);
        if (alg.Match.Count > 0)
        {
            var matchBadge = TestIdExtensions.TestId(Kit.Box(
                Kit.Text(("⚠ " + Strings.KdsStrings.InfoAllergyContains + ": " + KdsGuestAllergy.Names(alg.Match, locale)).ToUpper(CultureInfo.CurrentCulture),
                    Colors.White, c.Sp(13), FontWeight.ExtraBold, wrap: true),
                c.Late, 6, padding: new Thickness(8, 2, 8, 2)), "kds-allergy-match-" + ticket.OrderId + "-" + item.Key);
            matchBadge.HorizontalAlignment = HorizontalAlignment.Left;
            matchBadge.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(matchBadge);
        }
        if (alg.DishPlate == DishPlate.RowBadge)
        {
            var dishBadge = TestIdExtensions.TestId(Kit.Box(
                Kit.Text(KdsGuestAllergy.Names(alg.DishCodes, locale), c.TextMuted, c.Sp(11), FontWeight.SemiBold, wrap: true),
                KdsPalette.Alpha(c.TextFaint, 0.18), 4, padding: new Thickness(6, 1, 6, 1)), "kds-dish-allergens-" + ticket.OrderId + "-" + item.Key);
            dishBadge.HorizontalAlignment = HorizontalAlignment.Left;
            dishBadge.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(dishBadge);
        }

        var view = KdsLineView.Of(item, appearance);
        if (view.Modifiers.Count > 0)
        {
            var mods = TestIdExtensions.TestId(new StackPanel(), "kds-item-mods-" + ticket.OrderId + "-" + item.Key);
            TextBlock? inlineRow = null;
            foreach (var m in view.Modifiers)
            {
                // Removal modifiers are uppercased and drawn in the late colour so that a removal
                // stands out from an addition.
                var mRun = m.Removal ? new Run(m.Display.ToUpper(CultureInfo.CurrentCulture)) { Foreground = Kit.Brush(c.Late), FontWeight = FontWeight.ExtraBold } : new Run(m.Display);
                // Inline mode joins all modifiers on one wrapping line with " · " between them.
                // Otherwise each modifier gets its own row.
                if (view.Inline)
                {
                    if (inlineRow is null)
                    {
                        inlineRow = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = c.Sp(13), Foreground = Kit.Brush(c.TextPrimary), Inlines = new InlineCollection() };
                        mods.Children.Add(inlineRow);
                    }
                    else inlineRow.Inlines!.Add(new Run(" · ") { Foreground = Kit.Brush(c.TextMuted) });
                    inlineRow.Inlines!.Add(mRun);
                }
                else
                {
                    var modRow = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = c.Sp(13), Foreground = Kit.Brush(c.TextPrimary), Inlines = new InlineCollection() };
                    modRow.Inlines!.Add(mRun);
                    mods.Children.Add(modRow);
                }
            }
            info.Children.Add(mods);
        }

        if (view.Note is { } enote)
            info.Children.Add(TestIdExtensions.TestId(Kit.Text(Strings.KdsStrings.NoteLabel + ": " + enote.Text,
                enote.Removal ? c.Late : c.NoteText, c.Sp(14), FontWeight.Bold, wrap: true), "kds-item-note-" + ticket.OrderId + "-" + item.Key));

        // Cooking-time annotation under the line
        // The "is > 0" test skips null, zero and negative cooking times.
        if (appearance.ShowCookingTime && item.CookingTime is > 0)
            info.Children.Add(Kit.Text($"⏱ {item.CookingTime} {Strings.KdsStrings.MinutesSuffix}", c.TextMuted, c.Sp(10)));

        var row = new DockPanel { LastChildFill = true };
        // Category color tag on the leading edge of the row
        if (item.CategoryId is { } catId && appearance.CategoryColors.TryGetValue(catId, out var catColor))
        {
            var colorTag = new Border
            {
                Width = 4, Background = Kit.Brush(Argb(catColor)),
                Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(2),
            };
            DockPanel.SetDock(colorTag, Dock.Left);
            row.Children.Add(colorTag);
        }
        if (appearance.ShowQuantityBadge)
        {
            // Quantity badge on the leading edge, coloured by the line state.
            var qtyDisc = Kit.Box(Kit.Text(qty, fg, c.Sp(14), FontWeight.Bold),
                bg, 6, padding: new Thickness(6, 2, 6, 2));
            qtyDisc.MinWidth = 34; qtyDisc.VerticalAlignment = VerticalAlignment.Top;
            qtyDisc.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(qtyDisc, Dock.Left);
            row.Children.Add(qtyDisc);
        }

        // State pill on the trailing edge when the line view carries one.
        if (view.StateLabel is not null)
        {
            var stateColor = item.State switch
            {
                KitchenState.Cooking => c.Warn,
                KitchenState.Ready or KitchenState.Done => c.Fresh,
                KitchenState.Cancelled => c.Late,
                _ => c.TextMuted,
            };
            var stateLabel = TestIdExtensions.TestId(Kit.Text(StateLabel(item.State).ToUpperInvariant(), stateColor, c.Sp(10), FontWeight.Bold),
                "kds-item-state-" + ticket.OrderId + "-" + item.Key);
            stateLabel.VerticalAlignment = VerticalAlignment.Top;
            stateLabel.Margin = new Thickness(8, 2, 0, 0);
            DockPanel.SetDock(stateLabel, Dock.Right);
            row.Children.Add(stateLabel);
        }

        // LastChildFill fills with the last child added. The body must be added after the badge
        // and the state label so it takes the remaining width.
        row.Children.Add(info);
        var rowFill = item.State == KitchenState.Cooking ? c.Prep : Colors.Transparent;
        // Tappable rows are a 48px-high button stretched across the card; others are a plain box.
        Control line;
        if (tappable)
        {
            var button = Kit.Flat(row, rowFill, null, 0, "kds-item-" + ticket.OrderId + "-" + item.Key,
                () => _host.ItemTap(ticket, item),
                new Thickness(padX, padY, padX, padY), 0, 48, item.Name);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            line = button;
        }
        // Non-tappable rows keep the same padding and test id as tappable ones, so the layout and
        // test lookups match.
        else
        {
            line = TestIdExtensions.TestId(Kit.Box(row, rowFill, 0, padding: new Thickness(padX, padY, padX, padY)),
                "kds-item-" + ticket.OrderId + "-" + item.Key);
        }
        line.Opacity = opacity;
        // The context request is marked handled so it goes no further, and the host opens the
        // line's serving view instead.
        line.ContextRequested += (_, e) => { e.Handled = true; _host.ItemServing(item); };
        return line;
    }

    /// <summary>
    /// The value is read as 0xAARRGGBB. For example, 0xFF336699 gives alpha 255 with red 0x33,
    /// green 0x66 and blue 0x99.
    /// </summary>
    private static Color Argb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    /// <summary>
    /// Order-type label for the header chip (stored order type, lowercase). Custom admin type
    /// names ride the ticket's resolved OrderTypeName, not this fallback.
    /// </summary>
    private static string OrderTypeLabel(string type) => type switch
    {
        "delivery" => Strings.KdsStrings.OrderTypeDelivery,
        "pickup" => Strings.KdsStrings.OrderTypePickup,
        _ => Strings.KdsStrings.OrderTypeDineIn,
    };

    /// <summary>
    /// Per-item kitchen state pill label.
    /// </summary>
    private static string StateLabel(KitchenState s) => s switch
    {
        KitchenState.Queued => Strings.KdsStrings.ItemQueued,
        KitchenState.Cooking => Strings.KdsStrings.ItemPreparing,
        KitchenState.Cancelled => Strings.KdsStrings.ItemCancelled,
        _ => Strings.KdsStrings.ItemReady,
    };

    /// <summary>
    /// Order-type glyph for the header chip (🍽/🛵/🛍); custom types fall back to 🍽.
    /// </summary>
    public static string OrderTypeIcon(string type) => type switch
    {
        "delivery" => "🛵",
        "pickup" => "🛍",
        _ => "🍽",
    };

    /// <summary>
    /// Any radius other than None, Small or Medium, including larger ones, uses 12.
    /// </summary>
    public static double RadiusOf(KdsRadius r) => r switch
    {
        KdsRadius.None => 0, KdsRadius.Small => 6, KdsRadius.Medium => 8, _ => 12,
    };

    /// <summary>Per-line row padding; header uses HeaderPad instead.</summary>
    public static (double X, double Y) RowPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 10);

    /// <summary>
    /// Header (line 1 + line 2) padding.
    /// </summary>
    public static (double X, double Y) HeaderPad(KdsDensity d) => d == KdsDensity.Compact ? (10, 6) : (12, 8);

    /// <summary>
    /// The monospace fallback chain keeps each digit the same width, so the header timer does not
    /// shift as it counts.
    /// </summary>
    public static readonly FontFamily TimerFont = new(
        "DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, Ubuntu Mono, monospace");

    /// <summary>Blue holding badge palette (#075985 text on #E0F2FE).</summary>
    internal static readonly Color HoldBadgeText = Color.FromRgb(0x07, 0x59, 0x85);
    internal static readonly Color HoldBadgeBg = Color.FromRgb(0xE0, 0xF2, 0xFE);
}
