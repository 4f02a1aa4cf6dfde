namespace Garvora.Core.Orders;

/// <summary>A guest collecting from the car: what to look for and whether they are there yet.</summary>
public sealed record OrderCurbside(string? Car, string? Plate, string? Spot, bool Arrived);

/// <summary>
/// How an order is handed over beyond its type: cutlery count (0 = the guest asked for none,
/// null = not asked), curbside pickup, and the pickup shelf it is placed on.
/// </summary>
public sealed record OrderHandoffExtras(int? Cutlery, OrderCurbside? Curbside, string? PickupShelf)
{
    public static OrderHandoffExtras None { get; } = new(null, null, null);

    /// <summary>Nothing to show: no cutlery answer, no curbside, no shelf.</summary>
    public bool IsEmpty => Cutlery is null && Curbside is null && string.IsNullOrWhiteSpace(PickupShelf);
}

/// <summary>Texts built from an order's hand-off extras.</summary>
public static class OrderHandoff
{
    /// <summary>
    /// The car in one line: "car · plate · {spotWord} spot", skipping what is blank; empty when the
    /// guest gave nothing, so the caller can fall back to a generic label.
    /// </summary>
    public static string Summary(OrderCurbside curb, string spotWord)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(curb.Car)) parts.Add(curb.Car.Trim());
        if (!string.IsNullOrWhiteSpace(curb.Plate)) parts.Add(curb.Plate.Trim());
        if (!string.IsNullOrWhiteSpace(curb.Spot)) parts.Add(spotWord + " " + curb.Spot.Trim());
        return string.Join(" · ", parts);
    }
}
