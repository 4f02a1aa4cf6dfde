namespace Garvora.Kds.Expo;

/// <summary>How the order reached the venue; the expo card's channel pill.</summary>
public enum ExpoChannel
{
    /// <summary>The venue's own ordering (hall, web, app) with no courier of its own attached.</summary>
    Own,
    OwnCourier,
    Glovo,
    Wolt,
    Yandexeda,
}

/// <summary>The queue's filter groups, in the order the filter chips show them.</summary>
public enum ExpoGroup
{
    DineIn,
    Pickup,
    Delivery,
}

/// <summary>Who takes the order at the pass; names the card's hand-off button.</summary>
public enum ExpoHandoff
{
    /// <summary>The hall: a waiter carries it to the table.</summary>
    Hall,
    /// <summary>The guest collects it at the counter.</summary>
    Pickup,
    /// <summary>A courier takes it away.</summary>
    Delivery,
}

/// <summary>
/// One whole order waiting at the pass to be handed off: what the expo card shows and acts on.
/// A record, so the view's card cache can tell an unchanged order by value (the composition list
/// aside, which it compares by content).
/// </summary>
public sealed record ExpoEntry
{
    public required string OrderId { get; init; }

    /// <summary>The order's number as the room calls it out.</summary>
    public required string HeaderNo { get; init; }

    public ExpoChannel Channel { get; init; }

    public ExpoGroup Group { get; init; }

    public ExpoHandoff Handoff { get; init; }

    /// <summary>Unix ms when the order became ready at the pass; its age and warn/late state run from
    /// here. Null when not known: the card shows a dash and never warns.</summary>
    public long? ReadyAtMs { get; init; }

    public string? CustomerName { get; init; }

    public string? TableName { get; init; }

    public string? WaiterName { get; init; }

    /// <summary>Null until a courier is assigned (the card says one is pending).</summary>
    public string? CourierName { get; init; }

    public string? CourierPhone { get; init; }

    /// <summary>Unix ms when the courier is expected; null when no estimate is known.</summary>
    public long? CourierEtaMs { get; init; }

    /// <summary>The courier is at the pass: the card turns green, ahead of any late colour.</summary>
    public bool CourierArrived { get; init; }

    /// <summary>The item names the card lists; the rest are counted in <see cref="ExtraItems"/>.</summary>
    public IReadOnlyList<string> Composition { get; init; } = [];

    public int ExtraItems { get; init; }

    /// <summary>The order's detail has been read, which a return to the kitchen needs; until then the
    /// card offers hand-off only.</summary>
    public bool DetailLoaded { get; init; }
}
