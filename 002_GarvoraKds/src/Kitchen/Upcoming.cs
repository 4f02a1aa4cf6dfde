namespace Garvora.Kds.Kitchen;

/// <summary>
/// Scheduled orders: a ticket whose time to reach the kitchen is still ahead waits in the
/// Upcoming panel; at that time it moves onto the rail.
/// </summary>
public static class Upcoming
{
    /// <summary>The tickets still waiting, soonest to reach the kitchen first.</summary>
    public static IReadOnlyList<Ticket> Entries(IReadOnlyList<Ticket> tickets, long nowMs) =>
        tickets.Where(t => KitchenTiming.IsHeldFuture(t, nowMs))
            .OrderBy(t => t.HoldReleaseMs).ThenBy(t => t.OrderId, StringComparer.Ordinal).ToList();

    /// <summary>The tickets the rail shows, in the order given.</summary>
    public static IReadOnlyList<Ticket> Rail(IReadOnlyList<Ticket> tickets, long nowMs) =>
        tickets.Where(t => !KitchenTiming.IsHeldFuture(t, nowMs)).ToList();
}

/// <summary>
/// The rail's overflow chip: how many cards start below the visible rail, how many of those are
/// late, and the card a tap scrolls to.
/// </summary>
public sealed record RailOverflow(int Hidden, int HiddenLate, string ScrollTo)
{
    /// <summary>
    /// From each card in rail order (its id, whether its top shows within the viewport, whether it
    /// is late): null when every card starts in view. A tap goes to the first late card below the
    /// fold, else to the first card below it.
    /// </summary>
    public static RailOverflow? Of(IReadOnlyList<(string OrderId, bool Above, bool Late)> cards)
    {
        var hidden = cards.Where(c => !c.Above).ToList();
        if (hidden.Count == 0) return null;
        var late = hidden.Where(c => c.Late).ToList();
        return new RailOverflow(hidden.Count, late.Count, (late.Count > 0 ? late[0] : hidden[0]).OrderId);
    }
}
