namespace Garvora.Kds.Kitchen;

/// <summary>The ticket's ⋯ menu actions.</summary>
public enum KdsTicketAction
{
    Rush,
    Pin,
    Priority,
    /// <summary>Reprint the runner's ticket.</summary>
    Reprint,
}

/// <summary>Why a ticket action or a course fire is refused here.</summary>
public enum KdsActionBlockReason
{
    /// <summary>This station's actions wait for a signed-in cook.</summary>
    NoCook,
    /// <summary>The ticket belongs to a location this terminal does not serve.</summary>
    OtherLocation,
    /// <summary>Other stations hold that right; <see cref="KdsActionBlock.Stations"/> names them.</summary>
    Stations,
}

/// <summary>A refused action: why, and the stations that may take it instead.</summary>
public readonly record struct KdsActionBlock(KdsActionBlockReason Reason, IReadOnlyList<string> Stations);

/// <summary>
/// What this terminal may do to tickets on a multi-station board. <paramref name="Locations"/>
/// null means every location; <paramref name="LeadStations"/> are the stations that hold the
/// rights this one lacks, named when an action is refused.
/// </summary>
public sealed record KdsActionContext(
    bool NeedsCook,
    IReadOnlySet<KdsTicketAction> Allowed,
    bool CanFire,
    IReadOnlyList<string> LeadStations,
    IReadOnlySet<string>? Locations = null);

/// <summary>The ⋯ menu's actions and the checks that block them.</summary>
public static class KdsTicketActions
{
    /// <summary>Every action, in menu order.</summary>
    public static IReadOnlyList<KdsTicketAction> All { get; } =
        [KdsTicketAction.Rush, KdsTicketAction.Pin, KdsTicketAction.Priority, KdsTicketAction.Reprint];

    /// <summary>Null when this terminal may take <paramref name="action"/> on a ticket of
    /// <paramref name="locationId"/>; otherwise why not (cook first, then location, then station).</summary>
    public static KdsActionBlock? Block(KdsTicketAction action, KdsActionContext ctx, string? locationId)
    {
        if (ctx.NeedsCook) return new KdsActionBlock(KdsActionBlockReason.NoCook, []);
        if (ctx.Locations is { } locs && (locationId is null || !locs.Contains(locationId)))
            return new KdsActionBlock(KdsActionBlockReason.OtherLocation, []);
        return ctx.Allowed.Contains(action) ? null : new KdsActionBlock(KdsActionBlockReason.Stations, ctx.LeadStations);
    }

    /// <summary>Null when this terminal may fire a held course; otherwise why not.</summary>
    public static KdsActionBlock? FireBlock(KdsActionContext ctx) =>
        ctx.NeedsCook ? new KdsActionBlock(KdsActionBlockReason.NoCook, [])
        : ctx.CanFire ? null : new KdsActionBlock(KdsActionBlockReason.Stations, ctx.LeadStations);
}
