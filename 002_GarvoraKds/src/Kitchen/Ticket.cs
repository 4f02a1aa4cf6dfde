using Garvora.Core.Orders;

namespace Garvora.Kds.Kitchen;

/// <summary>
/// Where a line stands in the kitchen. A tap moves Queued → Cooking → Ready → Done; Cancelled
/// lines were voided by the floor. The second names are the same states as the recall and
/// station views call them; the first five are the canonical names.
/// </summary>
public enum KitchenState
{
    Queued,
    Cooking,
    Ready,
    Done,
    Cancelled,
    Working = Cooking,
    Prepared = Ready,
    Bumped = Done,
    Voided = Cancelled,
}

/// <summary>A ticket's age against the warn and late thresholds.</summary>
public enum Urgency
{
    Fresh,
    Warn,
    Late,
}

/// <summary>The guest's declared allergy: allergen codes ("milk", "nuts"...) and/or a free note.</summary>
public sealed record GuestAllergy(IReadOnlyList<string>? Codes, string? Note);

/// <summary>A note a waiter or manager attached to an order for the kitchen.</summary>
public sealed record KitchenMsg(string Id, string Text, string At, bool Unread, string? From = null);

/// <summary>One line of a kitchen ticket.</summary>
public sealed record TicketItem
{
    /// <summary>The line's id within its order; stable across refetches.</summary>
    public required string Key { get; init; }

    public required string Name { get; init; }

    public KitchenState State { get; init; }

    /// <summary>Portions, or kilograms when <see cref="SoldByWeight"/>.</summary>
    public double Quantity { get; init; } = 1;

    public bool SoldByWeight { get; init; }

    /// <summary>The line's course is held back until it is fired.</summary>
    public bool Held { get; init; }

    public int Course { get; init; } = 1;

    /// <summary>Added to the order after it first reached the kitchen.</summary>
    public bool AddOn { get; init; }

    public bool PrepAhead { get; init; }

    /// <summary>The combo this line belongs to, if any.</summary>
    public string? ComboOf { get; init; }

    public IReadOnlyList<string> Options { get; init; } = [];

    public string? Note { get; init; }

    /// <summary>The dish's allergen codes.</summary>
    public IReadOnlyList<string> AllergenCodes { get; init; } = [];

    public string? CategoryId { get; init; }

    /// <summary>Minutes the dish takes, from the menu.</summary>
    public int? CookingTime { get; init; }

    /// <summary>The menu item, for its kitchen card and the stop list.</summary>
    public string? ProductId { get; init; }

    /// <summary>The kitchen station that makes it, for the station filter.</summary>
    public string? StationId { get; init; }
}

/// <summary>One order as the kitchen board shows it.</summary>
public sealed record Ticket
{
    public required string OrderId { get; init; }

    /// <summary>The order number as the kitchen calls it out ("#42").</summary>
    public required string HeaderNo { get; init; }

    public string LocationId { get; init; } = "";

    /// <summary>"dine-in", "delivery", "pickup" or an admin-defined type.</summary>
    public string OrderType { get; init; } = "dine-in";

    /// <summary>The display name of an admin-defined order type.</summary>
    public string? OrderTypeName { get; init; }

    public string? TableName { get; init; }

    /// <summary>The QR code a self-ordering guest scanned.</summary>
    public string? QrCodeName { get; init; }

    /// <summary>The guest's tab (a bar seat, or a tab at the table).</summary>
    public string? TabName { get; init; }

    public string? WaiterName { get; init; }

    public string? VirtualBrand { get; init; }

    /// <summary>How the order arrived: "pos", "kiosk", "web", "qr", "phone", or "source:x" for a marketplace.</summary>
    public string? Source { get; init; }

    public IReadOnlyList<TicketItem> Items { get; init; } = [];

    /// <summary>The lines are still being fetched.</summary>
    public bool Loading { get; init; }

    /// <summary>Unix ms the elapsed timer and urgency count from (when the order reached the kitchen).</summary>
    public long AgeAnchorMs { get; init; }

    /// <summary>Unix ms the order is promised for (the ETA chip).</summary>
    public long? DeadlineMs { get; init; }

    /// <summary>Unix ms a scheduled order comes to the kitchen; until then it waits under Upcoming.</summary>
    public long? HoldReleaseMs { get; init; }

    /// <summary>Unix ms each held course is scheduled to fire, by course number.</summary>
    public IReadOnlyDictionary<int, long>? FireAt { get; init; }

    public bool Rush { get; init; }

    /// <summary>Kept on the board: a manual bump is refused.</summary>
    public bool Pinned { get; init; }

    public int Priority { get; init; }

    /// <summary>Unix ms the runner's ticket was last reprinted.</summary>
    public long? ReprintAtMs { get; init; }

    public string? Notes { get; init; }

    public string? StaffNote { get; init; }

    public bool NoAlcohol { get; init; }

    public GuestAllergy? GuestAllergy { get; init; }

    public OrderHandoffExtras Handoff { get; init; } = OrderHandoffExtras.None;

    public IReadOnlyList<KitchenMsg> KitchenMsgs { get; init; } = [];
}
