using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Ui;

/// <summary>The ticket as the card's header reads it.</summary>
public sealed partial class TicketCardView
{
    /// <summary>
    /// The ticket as its header shows it at <paramref name="nowMs"/>: a scheduled ticket not yet due
    /// has no ETA chip, because its clock hasn't started and the hold chip already names when it
    /// reaches the kitchen.
    /// </summary>
    private static Ticket HeaderTicket(Ticket ticket, long nowMs) =>
        KitchenTiming.IsHeldFuture(ticket, nowMs) ? ticket with { DeadlineMs = null } : ticket;
}
