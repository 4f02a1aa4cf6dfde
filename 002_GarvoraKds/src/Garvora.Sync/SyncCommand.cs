using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// One write of the board, as the backend applies it: the fields in <see cref="Set"/> replace those of
/// the target (a null removes one). The board's rules decide the values; the backend only stores them.
/// The id makes a retried delivery harmless: the backend applies each id once.
/// </summary>
public sealed record SyncCommand(
    string Id,
    string Kind,
    string? OrderId,
    string? ItemId,
    string? LocationId,
    JsonObject Set,
    long AtMs)
{
    public static SyncCommand New(string kind, JsonObject set, string? orderId = null, string? itemId = null, string? locationId = null) =>
        new(Guid.NewGuid().ToString("N"), kind, orderId, itemId, locationId, set, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["kind"] = Kind,
        ["orderId"] = OrderId,
        ["itemId"] = ItemId,
        ["locationId"] = LocationId,
        ["set"] = Set.DeepClone(),
        ["atMs"] = AtMs,
    };

    public static SyncCommand FromJson(JsonObject o) => new(
        o["id"]!.GetValue<string>(),
        o["kind"]!.GetValue<string>(),
        o["orderId"]?.GetValue<string>(),
        o["itemId"]?.GetValue<string>(),
        o["locationId"]?.GetValue<string>(),
        o["set"]?.DeepClone().AsObject() ?? new JsonObject(),
        o["atMs"]?.GetValue<long>() ?? 0);
}

/// <summary>The kinds of write the backend applies.</summary>
public static class SyncKinds
{
    /// <summary>Fields of an order (bump, recall, rush, pin, priority, reprint...).</summary>
    public const string OrderSet = "order.set";

    /// <summary>Fields of one item of an order (its state, a fired course...).</summary>
    public const string ItemSet = "item.set";

    /// <summary>A menu item out of (<c>set.out = true</c>) or back on the stop list of a location.</summary>
    public const string StopSet = "stop.set";

    /// <summary>Fields of the account's KDS settings.</summary>
    public const string SettingsSet = "settings.set";
}
