/*
 * Builds the Avalonia controls for the expo screen: a card for each order waiting to be handed
 * off, and a card for each order coming back to the kitchen. Card works out the warn or late state
 * from the ready time and the effective thresholds. It then stacks a header, a line for who holds
 * the food, the items, an age footer and a row of actions into a bordered box. When a tickers list
 * is passed, Card and CourierBlock add closures to it that take the current time in ms and rewrite
 * the age label, the border and the courier ETA in place, so the caller can refresh them without
 * rebuilding. ReturnCard picks its buttons from the receive phase and the selfReceive flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Data;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Logic;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;
using static Garvora.Kds.Strings.KdsStrings;

namespace Garvora.Kds.Ui;

/// <summary>Whole-order expo cards: one per awaiting/active order — channel, table/courier,
/// items, age & late state, hand-off.</summary>
public static class ExpoCards
{
    /// <summary>Localized channel badge label ("Own", "Own courier", Glovo…).</summary>
    public static string ChannelLabel(ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => ChannelGlovo, ExpoChannel.Wolt => ChannelWolt,
        ExpoChannel.Yandexeda => ChannelYandexeda, ExpoChannel.OwnCourier => ChannelOwnCourier,
        _ => ChannelOwn,
    };

    /// <summary>
    /// Only Own gets the globe; every other channel, OwnCourier included, shows the scooter.
    /// </summary>
    public static string ChannelEmoji(ExpoChannel ch) => ch == ExpoChannel.Own ? "🌐" : "🛵";

    public static string GroupLabel(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => OrderTypePickup, ExpoGroup.Delivery => OrderTypeDelivery, _ => OrderTypeDineIn,
    };

    public static string GroupIcon(ExpoGroup g) => g switch
    {
        ExpoGroup.Pickup => "🛍", ExpoGroup.Delivery => "🛵", _ => "🍽",
    };

    public static string HandOffLabel(ExpoHandoff h) => h switch
    {
        ExpoHandoff.Delivery => HandOffDelivery, ExpoHandoff.Pickup => HandOffPickup, _ => HandOffHall,
    };

    /// <summary>
    /// The default arm colours Own, and any channel not listed, violet.
    /// </summary>
    private static Color ChannelColor(KdsPalette c, ExpoChannel ch) => ch switch
    {
        ExpoChannel.Glovo => c.Warn, ExpoChannel.Wolt => c.Sky, ExpoChannel.Yandexeda => c.Red,
        ExpoChannel.OwnCourier => c.Fresh, _ => c.Violet,
    };

    /// <summary>
    /// Every button on both cards is built here, so all actions share one bold label size and the
    /// same padding and corner radius.
    /// </summary>
    private static Button Action(KdsPalette c, string label, Color bg, Color fg, string testId, System.Action onClick) =>
        Kit.Flat(Kit.Text(label, fg, c.Sp(15), FontWeight.Bold), bg, null, 10, testId, onClick,
            new Thickness(12, 4, 12, 4), 48, 48, null, 1);

    /// <param name="tickers">When given, receives per-tick refreshers for the age
    /// label, the card border and the courier ETA.</param>
    public static Control Card(KdsPalette c, ExpoEntry e, long nowMs, KdsSettings settings,
        KdsAppearance ap, bool flashing, bool selected, Action onHandOff,
        Action onReturnConfirmed, ConfirmFn confirm, List<Action<long>>? tickers = null)
    {
        // The thresholds come in minutes and are turned into ms to compare with ages; a 5-minute
        // warn becomes 300,000 ms.
        long warnMs = KitchenLogic.EffectiveWarnMin(settings, ap) * 60_000L;
        long lateMs = KitchenLogic.EffectiveLateMin(settings, ap) * 60_000L;
        // Age is null when the order has no ready time. It is clamped at zero, so a ready time
        // later than nowMs reads as 0 rather than a negative value.
        long? age = e.ReadyAtMs is { } rr ? Math.Max(nowMs - rr, 0) : null;
        // Late wins over warn. With warn at 5 and late at 10 minutes, an age of 7 minutes gives
        // warn only, and 12 minutes gives late only.
        bool late = age is { } a1 && a1 >= lateMs,
             warn = !late && age is { } a2 && a2 >= warnMs;

        // Border priority: courier arrived, then late, then warn, then flashing, then the plain
        // border.
        Color border = e.CourierArrived ? c.Fresh
            : late ? c.Late : warn ? c.Warn : flashing ? c.Accent : c.Border;
        // Any highlighted state doubles the border thickness from 1 to 2 below.
        bool strong = e.CourierArrived || late || warn || flashing;
        Color bg = e.CourierArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.14) : c.Surface;

        var col = new StackPanel();
        // The first child keeps its own top margin, so the header sits flush. Later children get
        // the given top gap, and their left, right and bottom margins are kept.
        void Add(Control el, double top = 8)
        {
            if (col.Children.Count > 0) el.Margin = new Thickness(el.Margin.Left, top, el.Margin.Right, el.Margin.Bottom);
            col.Children.Add(el);
        }

        // Header row: channel pill, number, group.
        var head = new DockPanel { LastChildFill = false };
        var ch = ChannelColor(c, e.Channel);
        var pill = Kit.Box(Kit.Text(ChannelEmoji(e.Channel) + " " + ChannelLabel(e.Channel), ch, c.Sp(11), FontWeight.Bold),
            KdsPalette.Alpha(ch, 0.18), 12, null, 1, new Thickness(8, 3, 8, 3)).TestId("expo-channel");
        DockPanel.SetDock(pill, Dock.Left);
        head.Children.Add(pill);
        var number = Kit.Margin(Kit.Text(e.HeaderNo, c.TextPrimary, c.Sp(20), FontWeight.ExtraBold), 8, 0, 0, 0);
        DockPanel.SetDock(number, Dock.Left);
        head.Children.Add(number);
        var group = Kit.Text(GroupIcon(e.Group) + " " + GroupLabel(e.Group), c.TextMuted, c.Sp(12));
        // LastChildFill is false, so this right-docked label stays at the right edge instead of
        // stretching over the leftover space.
        DockPanel.SetDock(group, Dock.Right);
        head.Children.Add(group);
        Add(head, 0);

        // Who holds the food.
        switch (e.Group)
        {
            case ExpoGroup.Pickup:
                // A pickup with no customer name falls back to the generic pickup label.
                Add(WaitingLine(c, "🙋", e.CustomerName ?? OrderTypePickup, "expo-guest"));
                break;
            case ExpoGroup.Delivery:
                // Tickers are passed on so the courier ETA countdown joins the same refresh.
                Add(CourierBlock(c, e, nowMs, tickers));
                break;
            default:
                // Table (or NoTable) and waiter are joined with a separator. A null waiter is
                // filtered out, so no trailing separator appears.
                Add(WaitingLine(c, "🍽", string.Join("  ·  ", new[]
                    {
                        e.TableName ?? NoTable,
                        e.WaiterName is { } w ? "👤 " + w : null,
                    }.Where(x => x != null)), "expo-hall"));
                break;
        }

        // Composition.
        if (e.Composition.Count > 0)
        {
            // Extra items beyond the listed composition are appended as a count. MaxHeight at 2.8
            // times the font size allows about two lines, and longer text ends in an ellipsis.
            var items = Kit.Text(string.Join(", ", e.Composition)
                + (e.ExtraItems > 0 ? "  " + ItemsMore(e.ExtraItems) : ""),
                c.TextMuted, c.Sp(13), null, true).TestId("expo-items");
            items.MaxHeight = c.Sp(13) * 2.8;
            items.TextTrimming = TextTrimming.CharacterEllipsis;
            Add(items, 8);
        }

        // Age + customer footer.
        var foot = new DockPanel { LastChildFill = false };
        var ageLabel = Kit.Text(age is { } ag ? ReadyAgo + " " + KitchenLogic.FormatDuration(ag) : "—",
            late ? c.Late : warn ? c.Warn : c.TextFaint, c.Sp(12),
            (late || warn) ? FontWeight.Bold : FontWeight.Normal).TestId("expo-age");
        DockPanel.SetDock(ageLabel, Dock.Right);
        foot.Children.Add(ageLabel);
        // Pickup already shows the customer name in the holder line, so the footer adds it only
        // for the other groups.
        if (e.Group != ExpoGroup.Pickup && !string.IsNullOrWhiteSpace(e.CustomerName))
        {
            var customer = Kit.Text(CustomerLabel + ": " + e.CustomerName, c.TextFaint, c.Sp(12), null, false, true);
            customer.MaxWidth = 200;
            DockPanel.SetDock(customer, Dock.Left);
            foot.Children.Add(customer);
        }
        Add(foot);

        // Actions.
        var row = new Grid();
        // An auto column for the return button and a star column for hand-off. Without a return
        // button the auto column has no width, and hand-off fills the row.
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Return is offered only once the order detail is loaded. Clicking it opens the confirm
        // dialog, and onReturnConfirmed is handed to confirm rather than called here.
        if (e.DetailLoaded)
        {
            var ret = Action(c, "↩", c.SurfaceAlt, c.TextPrimary,
                $"expo-return-{e.OrderId}", () => confirm(
                    ReturnConfirm(e.HeaderNo), ReturnConfirmHint, ReturnToKitchen, c.Warn,
                    "expo-return-confirm", onReturnConfirmed));
            ret.Width = 64;
            ret.Margin = new Thickness(0, 0, 8, 0);
            SetA11yName(ret, ReturnToKitchen);
            row.Children.Add(ret);
        }
        var done = Action(c, HandOffLabel(e.Handoff), c.Accent, Colors.White,
            $"expo-handoff-{e.OrderId}", onHandOff);
        Grid.SetColumn(done, 1);
        row.Children.Add(done);
        Add(row);

        // Selection overrides every state colour with a sky border 3 thick.
        var card = Kit.Box(col, bg, TicketCardView.RadiusOf(ap.CardRadius),
            selected ? c.Sky : border, selected ? 3 : strong ? 2 : 1, new Thickness(12)).TestId($"expo-card-{e.OrderId}");

        if (tickers != null)
        {
            // The ticker reuses warnMs and lateMs from build time, so a change to the thresholds
            // takes effect only when the card is rebuilt.
            tickers.Add(now =>
            {
                long? at = e.ReadyAtMs is { } r2 ? Math.Max(now - r2, 0) : null;
                bool lateNow = at is { } b && b >= lateMs, warnNow = !lateNow && at is { } w && w >= warnMs;
                ageLabel.Text = at is { } aa ? ReadyAgo + " " + KitchenLogic.FormatDuration(aa) : "—";
                ageLabel.Foreground = Kit.Brush(lateNow ? c.Late : warnNow ? c.Warn : c.TextFaint);
                ageLabel.FontWeight = (lateNow || warnNow) ? FontWeight.Bold : FontWeight.Normal;
                // A selected card keeps its sky border, and only the age label updates.
                // CourierArrived is read from the entry and flashing from this build, so neither
                // changes here unless the card is rebuilt.
                if (selected) return;
                card.BorderBrush = Kit.Brush(e.CourierArrived ? c.Fresh : lateNow ? c.Late : warnNow ? c.Warn : flashing ? c.Accent : c.Border);
                card.BorderThickness = new Thickness(e.CourierArrived || lateNow || warnNow || flashing ? 2 : 1);
            });
        }
        return card;
    }

    private static void SetA11yName(Button b, string name) => b.A11yName(name);

    private static Control CourierBlock(KdsPalette c, ExpoEntry e, long nowMs,
        List<Action<long>>? tickers)
    {
        var row = new DockPanel { LastChildFill = false };
        // Without a courier name, the pending text is shown in the faint colour at normal weight.
        var name = Kit.Text(e.CourierName ?? CourierPending,
            e.CourierName != null ? c.TextPrimary : c.TextFaint, c.Sp(14),
            e.CourierName != null ? FontWeight.Medium : FontWeight.Normal, false, true);
        DockPanel.SetDock(name, Dock.Left);
        row.Children.Add(name);
        if (e.CourierPhone is { } phone)
        {
            var phoneText = Kit.Text("📞 " + phone, c.Sky, c.Sp(12));
            DockPanel.SetDock(phoneText, Dock.Right);
            row.Children.Add(phoneText);
        }

        Control foot;
        // Four cases: courier here, ETA still ahead, ETA reached or passed (shown as overdue), or
        // no ETA at all.
        if (e.CourierArrived)
            foot = Kit.Text("✅ " + CourierHere, c.Fresh, c.Sp(13), FontWeight.Bold).TestId("expo-courier-here");
        else if (e.CourierEtaMs is { } eta && eta - nowMs > 0)
            // Re-derived on the ticker below so the countdown keeps moving.
            foot = Kit.Text($"{CourierLabel}: {EtaArrivesIn} {KitchenLogic.FormatDuration(eta - nowMs)}",
                c.TextMuted, c.Sp(12));
        else if (e.CourierEtaMs != null)
            foot = Kit.Text(CourierLabel + ": " + EtaOverdue, c.Warn, c.Sp(12));
        else
            foot = Kit.Text(EtaUnknown, c.TextFaint, c.Sp(12));
        foot.Margin = new Thickness(0, 2, 0, 0);
        // A countdown ticker is added only while the courier has not arrived and an ETA exists;
        // the type check gives the closure a text block to rewrite.
        if (!e.CourierArrived && e.CourierEtaMs is { } etaAt && foot is TextBlock etaText)
            tickers?.Add(now =>
            {
                // If etaAt is 90,000 ms after now, this shows a 1:30-style countdown. Once left
                // reaches 0 it switches to the overdue text in the warn colour.
                long left = etaAt - now;
                etaText.Text = left > 0
                    ? $"{CourierLabel}: {EtaArrivesIn} {KitchenLogic.FormatDuration(left)}"
                    : CourierLabel + ": " + EtaOverdue;
                etaText.Foreground = Kit.Brush(left > 0 ? c.TextMuted : c.Warn);
            });

        // An arrived courier gets a stronger green tint (0.22) than the card itself (0.14), so the
        // block stands out.
        return Kit.Box(Kit.Column([row, foot]),
            e.CourierArrived ? KdsPalette.Lerp(c.Surface, c.Fresh, 0.22) : c.SurfaceAlt,
            8, null, 1, new Thickness(10, 8, 10, 8)).TestId("expo-courier");
    }

    private static Control WaitingLine(KdsPalette c, string icon, string text, string testId) => Kit.Box(
        Kit.Row([Kit.Text(icon, c.TextPrimary, c.Sp(14)), Kit.Gap(8, 8),
                 Kit.Text(text, c.TextPrimary, c.Sp(14), null, false, true)]),
        c.SurfaceAlt, 8, null, 1, new Thickness(10, 8, 10, 8)).TestId(testId);

    /// <summary>Parked return entry — who is bringing it back, cancelled-while-parked,
    /// the reason, and the receive state with Receive/Recheck/dismiss affordances.</summary>
    public static Control ReturnCard(KdsPalette c, ExpoReturnEntry entry, ExpoReceiveState? state,
        bool selfReceive, Action onReceive, Action onRecheck, Action onDismiss, ConfirmFn confirm)
    {
        // Pending means a receive or accept is in flight; it hides Dismiss and Receive and mutes
        // the state text.
        bool pending = state?.Phase is ExpoReceivePhase.Receiving or ExpoReceivePhase.Accepting;
        var col = new StackPanel();
        var header = new DockPanel();
        var number = Kit.Text(entry.HeaderNo, c.TextPrimary, c.Sp(20), FontWeight.ExtraBold);
        DockPanel.SetDock(number, Dock.Left);
        header.Children.Add(number);
        // The courier name is shown when known, otherwise HolderSub.
        header.Children.Add(Kit.Margin(Kit.Text("↩ " + KdsStrings.LifecycleReturningWith(entry.CourierName ?? entry.HolderSub),
            c.TextPrimary, c.Sp(14), null, true), 8, 0, 0, 0));
        col.Children.Add(header);
        if (entry.Cancelled)
            col.Children.Add(Kit.Margin(Kit.Text(LifecycleCancelledReturn, c.Late, c.Sp(13), FontWeight.Bold, true)
                .TestId("expo-return-cancelled-" + entry.OrderId), 0, 8, 0, 0));
        if (entry.Reason is { } reason)
            col.Children.Add(Kit.Margin(Kit.Text(LifecycleReasonLabel + ": " + Lifecycle.Reason(reason), c.TextMuted, c.Sp(12), null, true), 0, 8, 0, 0));
        if (state is { } s)
        {
            // Unconfirmed and ReadError share one test id. Any other phase beyond the pending ones
            // shows the rejection text for s.Code.
            var (label, testId) = s.Phase switch
            {
                ExpoReceivePhase.Receiving or ExpoReceivePhase.Accepting => (LifecycleStatePending, "expo-return-state-" + entry.OrderId),
                ExpoReceivePhase.Unconfirmed => (LifecycleStateUnconfirmed, "expo-return-unconfirmed-" + entry.OrderId),
                ExpoReceivePhase.ReadError => (LifecycleReadError, "expo-return-unconfirmed-" + entry.OrderId),
                _ => (Lifecycle.Reject(s.Code), "expo-return-error-" + entry.OrderId),
            };
            // The state line is red unless a receive is pending.
            col.Children.Add(Kit.Margin(Kit.Text(label, pending ? c.TextMuted : c.Late, c.Sp(13), null, true)
                .TestId(testId), 0, 8, 0, 0));
        }

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Recheck is offered only when the outcome is unknown: Unconfirmed or ReadError.
        if (state?.Phase is ExpoReceivePhase.Unconfirmed or ExpoReceivePhase.ReadError)
            row.Children.Add(Kit.Margin(Action(c, LifecycleRecheck, c.SurfaceAlt, c.TextPrimary, $"expo-return-recheck-{entry.OrderId}", onRecheck), 0, 0, 8, 0));
        // Dismiss is offered once a receive state exists and no receive is in flight.
        if (state is not null && !pending)
        {
            var close = Kit.Margin(Action(c, "✕", c.SurfaceAlt, c.TextPrimary, $"expo-return-dismiss-{entry.OrderId}", onDismiss), 0, 0, 8, 0);
            close.Width = 64;
            close.A11yName(KdsStrings.Cancel);
            row.Children.Add(close);
        }
        // With selfReceive, a note replaces the Receive button. Otherwise Receive shows when
        // nothing is pending and no recheck is needed, so a null state or a rejected one still
        // offers it.
        if (selfReceive)
            row.Children.Add(Kit.Text(LifecycleSelfReceive, c.TextMuted, c.Sp(12), null, true)
                .TestId("expo-self-receive-" + entry.OrderId));
        else if (!pending && state?.Phase is not (ExpoReceivePhase.Unconfirmed or ExpoReceivePhase.ReadError))
        {
            var courier = entry.CourierName ?? entry.HolderSub;
            row.Children.Add(Action(c, "📦 " + LifecycleBtnReceiveReturn, c.Accent, Colors.White,
                "expo-receive-return-" + entry.OrderId,
                () => confirm(LifecycleReceiveTitle,
                    entry.Cancelled
                        ? LifecycleReceiveMessageCancelled(entry.HeaderNo, courier)
                        : LifecycleReceiveMessage(entry.HeaderNo, courier),
                    LifecycleBtnReceiveReturn, c.Accent, "expo-receive-confirm", onReceive)));
        }
        col.Children.Add(row);

        // Return cards have a fixed 340 width and a warn tint. The border turns late-red for
        // cancelled orders.
        var card = Kit.Box(col, KdsPalette.Lerp(c.Surface, c.Warn, 0.1), 12,
            entry.Cancelled ? c.Late : c.Warn, 2, new Thickness(12));
        card.Width = 340;
        return card.TestId("expo-return-card-" + entry.OrderId);
    }
}
