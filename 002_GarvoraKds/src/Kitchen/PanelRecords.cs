using System.Globalization;

namespace Garvora.Kds.Kitchen;

/// <summary>One line of a void alert: its quantity went from <see cref="From"/> to <see cref="To"/> (0 = removed).</summary>
public sealed record VoidAlertLine(string Name, double From, double To);

/// <summary>The floor cancelled an order or cut its lines after the kitchen saw it; shown until acknowledged.</summary>
public sealed record VoidAlert(string Id, string OrderId, string HeaderNo, string? TableName, bool WholeOrder,
    IReadOnlyList<VoidAlertLine> Lines);

/// <summary>A ticket bumped off the rail, kept for recall and undo. <see cref="Ticket"/> is the ticket
/// as it stood when bumped.</summary>
public sealed record RecallEntry(string OrderId, string HeaderNo, string? TableName, long BumpedAt, Ticket? Ticket = null);

/// <summary>A line of a bumped order in the recall view; <see cref="Recallable"/> lines can be sent back alone.</summary>
public sealed record RecallStationLine(string Key, string Name, double Quantity, bool SoldByWeight, KitchenState State,
    bool Recallable);

/// <summary>How the new-order chime repeats.</summary>
public enum KitchenRingMode
{
    Once,
    /// <summary>Until every ticket has been started.</summary>
    Continuous,
}

/// <summary>A menu item on the stop list panel; <see cref="Out"/> items are stopped today.
/// A <see cref="ManagerOnly"/> stop can't be lifted from the kitchen.</summary>
public sealed record KdsStopRow(string Id, string Name, string CategoryName, bool Out, bool ManagerOnly);

/// <summary>The stop list's search.</summary>
public static class KdsStopList
{
    /// <summary>
    /// Rows whose name or category holds every word of <paramref name="query"/> (case-blind), in
    /// their order, at most <paramref name="limit"/>; an empty query lists them all.
    /// </summary>
    public static IReadOnlyList<KdsStopRow> Search(IReadOnlyList<KdsStopRow> rows, string query, int limit)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return rows.Where(r => words.All(w => r.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                || r.CategoryName.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .Take(Math.Max(0, limit)).ToList();
    }
}

/// <summary>A line of an order still being typed on a waiter's terminal.</summary>
public sealed record KdsLiveDraftLineView(string Key, string Name, double Qty, string? Note, IReadOnlyList<string> Opts);

/// <summary>An order still being typed: for an existing order (<see cref="OrderNumber"/>) or a new one
/// (<see cref="Label"/>: table or guest).</summary>
public sealed record KdsLiveDraftView(string DraftId, string? Label, string? OrderNumber, IReadOnlyList<KdsLiveDraftLineView> Lines);

/// <summary>Formats of the live-draft strip.</summary>
public static class KdsLiveDraftLogic
{
    /// <summary>"2", "0.5": a draft quantity without trailing zeros.</summary>
    public static string QtyText(double qty) => Math.Round(qty, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
