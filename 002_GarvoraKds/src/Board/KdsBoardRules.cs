using System.Globalization;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Board;

/// <summary>
/// The kitchen rules the board applies to its tickets: what a tap does to a line, when an order is
/// done, what a station's screen shows, the all-day and prep totals, and which changes from the floor
/// the kitchen must be told about.
/// </summary>
public static class KdsBoardRules
{
    /// <summary>A tap moves a line Queued → Cooking → Ready → Done; done and cancelled lines stay.</summary>
    public static KitchenState? NextState(KitchenState s) => s switch
    {
        KitchenState.Queued => KitchenState.Cooking,
        KitchenState.Cooking => KitchenState.Ready,
        KitchenState.Ready => KitchenState.Done,
        _ => null,
    };

    /// <summary>Every line of the order that wasn't cancelled is done (and it has one): it goes to the pass.</summary>
    public static bool AllDone(IEnumerable<TicketItem> items)
    {
        var live = items.Where(i => i.State != KitchenState.Cancelled).ToList();
        return live.Count > 0 && live.All(i => i.State == KitchenState.Done);
    }

    /// <summary>
    /// The ticket as a screen showing <paramref name="stationIds"/> sees it: only those stations' lines,
    /// and only while one of them is still to make. No stations picked shows the whole ticket.
    /// </summary>
    public static Ticket? ForStations(Ticket t, IReadOnlySet<string> stationIds)
    {
        if (stationIds.Count == 0) return t;
        var mine = t.Items.Where(i => i.StationId != null && stationIds.Contains(i.StationId)).ToList();
        return mine.Any(i => i.State is not (KitchenState.Done or KitchenState.Cancelled)) ? t with { Items = mine } : null;
    }

    /// <summary>What the rail still has to cook (queued or cooking, fired), summed per dish, most first.</summary>
    public static IReadOnlyList<KdsAllDayEntry> AllDay(IEnumerable<Ticket> tickets, long nowMs) =>
        tickets.Where(t => !KitchenTiming.IsHeldFuture(t, nowMs))
            .SelectMany(t => t.Items)
            .Where(i => !i.Held && i.State is KitchenState.Queued or KitchenState.Cooking)
            .GroupBy(i => (i.Name, i.SoldByWeight))
            .Select(g => new KdsAllDayEntry(g.Key.Name, g.Sum(i => i.Quantity), g.Key.SoldByWeight))
            .OrderByDescending(e => e.Qty).ThenBy(e => e.Name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// The ingredients the not-yet-started lines need, from their dishes' kitchen cards: gross per
    /// portion times portions, summed per product and unit.
    /// </summary>
    public static IReadOnlyList<PrepCounter> PrepCounters(IEnumerable<Ticket> tickets, long nowMs,
        Func<string, KitchenCard?> cardOf, string locale) =>
        tickets.Where(t => !KitchenTiming.IsHeldFuture(t, nowMs))
            .SelectMany(t => t.Items)
            .Where(i => !i.Held && i.State == KitchenState.Queued && i.ProductId != null)
            .SelectMany(i => (cardOf(i.ProductId!)?.Components ?? []).Select(c => (Item: i, Part: c)))
            .GroupBy(x => (x.Part.ProductId, x.Part.Unit))
            .Select(g => new PrepCounter(g.Key.ProductId,
                KitchenCards.Localized(g.First().Part.Name, g.First().Part.NameTranslations, locale),
                g.Key.Unit, g.Sum(x => x.Part.Gross * x.Item.Quantity)))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// What the floor took away from orders the kitchen already had: a cancelled order, and lines
    /// removed, cancelled or cut in quantity. <paramref name="before"/> are the kitchen's orders at the
    /// last load, <paramref name="after"/> the same orders now (absent: gone from the feed).
    /// </summary>
    public static IReadOnlyList<VoidAlert> Voids(IReadOnlyDictionary<string, Ticket> before,
        IReadOnlyDictionary<string, (Ticket Ticket, bool Cancelled)> after, Func<string> newId)
    {
        var alerts = new List<VoidAlert>();
        foreach (var (id, was) in before)
        {
            var live = was.Items.Where(i => i.State is not (KitchenState.Done or KitchenState.Cancelled)).ToList();
            if (live.Count == 0 || !after.TryGetValue(id, out var now)) continue;
            List<VoidAlertLine> lines;
            if (now.Cancelled)
                lines = live.Select(i => new VoidAlertLine(i.Name, i.Quantity, 0)).ToList();
            else
            {
                var items = now.Ticket.Items.ToDictionary(i => i.Key);
                lines = live.Select(i => items.TryGetValue(i.Key, out var n)
                        ? n.State == KitchenState.Cancelled ? new VoidAlertLine(i.Name, i.Quantity, 0)
                        : n.Quantity < i.Quantity ? new VoidAlertLine(i.Name, i.Quantity, n.Quantity) : null
                        : new VoidAlertLine(i.Name, i.Quantity, 0))
                    .OfType<VoidAlertLine>().ToList();
            }
            if (lines.Count > 0)
                alerts.Add(new VoidAlert(newId(), id, was.HeaderNo, was.TableName, now.Cancelled, lines));
        }
        return alerts;
    }
}

/// <summary>Station sets' open hours: whether a set is open now, and its hours as one line.</summary>
public static class StationSets
{
    /// <summary>Open at <paramref name="local"/> (the venue's wall clock). Hours that end before they
    /// start run past midnight into the next day; equal hours mean the whole day.</summary>
    public static bool IsOpen(KdsSetSchedule s, DateTime local)
    {
        var day = IsoDay(local.DayOfWeek);
        var minute = local.Hour * 60 + local.Minute;
        if (s.From == s.To) return s.Days.Contains(day);
        if (s.From < s.To) return s.Days.Contains(day) && minute >= s.From && minute < s.To;
        var yesterday = day == 1 ? 7 : day - 1;
        return (s.Days.Contains(day) && minute >= s.From) || (s.Days.Contains(yesterday) && minute < s.To);
    }

    /// <summary>"Mon–Fri 08:00–23:00", "every day 10:00–22:00", "Mon, Wed 12:00–15:00".
    /// <paramref name="dayNames"/> are the seven short names, Monday first.</summary>
    public static string ScheduleLabel(KdsSetSchedule s, string[] dayNames, string everyDay)
    {
        var days = s.Days.Where(d => d is >= 1 and <= 7).Distinct().Order().ToList();
        string Name(int d) => d - 1 < dayNames.Length ? dayNames[d - 1] : d.ToString(CultureInfo.InvariantCulture);
        var dayText = days.Count == 7 ? everyDay
            : days.Count > 2 && days[^1] - days[0] == days.Count - 1 ? Name(days[0]) + "–" + Name(days[^1])
            : string.Join(", ", days.Select(Name));
        static string Clock(int m) => string.Create(CultureInfo.InvariantCulture, $"{m / 60 % 24:00}:{m % 60:00}");
        return $"{dayText} {Clock(s.From)}–{Clock(s.To)}";
    }

    private static int IsoDay(DayOfWeek d) => d == DayOfWeek.Sunday ? 7 : (int)d;
}
