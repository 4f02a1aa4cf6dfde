namespace Garvora.Kds.Kitchen;

/// <summary>What the board's sound tick rings for.</summary>
public static class KitchenAlarms
{
    /// <summary>
    /// A ticket in the kitchen that nobody has touched yet: it has fired lines and every one of
    /// them is still queued. The new-order chime keeps ringing (in continuous mode) while any
    /// card is unstarted. A scheduled ticket not yet due is not in the kitchen.
    /// </summary>
    public static bool IsUnstarted(Ticket? t, long nowMs)
    {
        if (t is null || t.Loading || KitchenTiming.IsHeldFuture(t, nowMs)) return false;
        var fired = t.Items.Where(i => !i.Held && i.State != KitchenState.Cancelled).ToList();
        return fired.Count > 0 && fired.All(i => i.State == KitchenState.Queued);
    }
}
