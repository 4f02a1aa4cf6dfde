using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Orders;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Sync;

namespace Garvora.Kds.Board;

/// <summary>
/// The backend's order documents as the board reads and writes them. The backend only stores fields
/// (<c>{version, orders:[...]}</c>); what they mean for a ticket, the expo queue and the returns is
/// decided here, and a write is the same field merge the backend applies, so the board can show it
/// before the backend confirms it.
/// </summary>
public static class KdsOrderDocs
{
    // Field names the board writes; reading accepts these.
    public const string Status = "status";
    public const string State = "state";
    public const string BumpedAt = "bumpedAtMs";
    public const string HandedAt = "handedAtMs";

    /// <summary>Statuses after which an order is off every screen.</summary>
    private static readonly HashSet<string> Finished = new(StringComparer.OrdinalIgnoreCase) { "handed", "closed", "cancelled", "canceled", "voided" };

    public static KitchenState ParseState(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "cooking" or "working" or "in_progress" or "preparing" => KitchenState.Cooking,
        "ready" or "prepared" => KitchenState.Ready,
        "done" or "bumped" or "served" => KitchenState.Done,
        "cancelled" or "canceled" or "voided" => KitchenState.Cancelled,
        _ => KitchenState.Queued,
    };

    public static string StateName(KitchenState s) => s switch
    {
        KitchenState.Cooking => "cooking",
        KitchenState.Ready => "ready",
        KitchenState.Done => "done",
        KitchenState.Cancelled => "cancelled",
        _ => "queued",
    };

    public static IReadOnlyList<JsonObject> Orders(JsonObject? doc) =>
        (doc?["orders"] as JsonArray)?.OfType<JsonObject>().Where(o => Str(o, "id") != null).ToList() ?? [];

    public static string Id(JsonObject order) => Str(order, "id")!;

    public static bool IsCancelled(JsonObject o) => Str(o, Status)?.ToLowerInvariant() is "cancelled" or "canceled" or "voided";

    /// <summary>Still to be made or handed: not handed, closed or cancelled.</summary>
    public static bool IsOpen(JsonObject o) => !Finished.Contains(Str(o, Status) ?? "open");

    public static bool IsBumped(JsonObject o) => Long(o, BumpedAt) != null;

    /// <summary>On a kitchen rail: open and not yet bumped to the pass.</summary>
    public static bool InKitchen(JsonObject o) => IsOpen(o) && !IsBumped(o);

    /// <summary>Waiting at the pass: bumped, open, and not on its way back with a courier.</summary>
    public static bool AtPass(JsonObject o) => IsOpen(o) && IsBumped(o) && o["return"] is not JsonObject;

    /// <summary>
    /// The order as a ticket. Lines take the menu's name, allergens, category and time when the order
    /// doesn't carry them; a line whose dish left the menu and carries no name reads
    /// <paramref name="deletedItem"/>.
    /// </summary>
    public static Ticket Ticket(JsonObject o, Func<string, JsonObject?> menuItem, string deletedItem)
    {
        var created = Long(o, "createdAtMs") ?? 0;
        var release = Long(o, "holdReleaseMs");
        var items = (o["items"] as JsonArray)?.OfType<JsonObject>().Where(i => Str(i, "id") != null).Select(i =>
        {
            var productId = Str(i, "menuItemId") ?? Str(i, "productId");
            var menu = productId == null ? null : menuItem(productId);
            var seconds = Long(i, "cookingTime") ?? (menu == null ? null : Long(menu, "cookingTime"));
            return new TicketItem
            {
                Key = Str(i, "id")!,
                Name = Str(i, "name") ?? (menu == null ? null : Str(menu, "name")) ?? deletedItem,
                State = ParseState(Str(i, State)),
                Quantity = Dbl(i, "quantity") ?? 1,
                SoldByWeight = Bool(i, "soldByWeight"),
                Held = Bool(i, "held"),
                Course = (int)(Long(i, "course") ?? 1),
                AddOn = Bool(i, "addOn"),
                PrepAhead = Bool(i, "prepAhead"),
                ComboOf = Str(i, "comboOf"),
                Options = StrList(i["options"]),
                Note = Str(i, "note"),
                AllergenCodes = i["allergens"] is JsonArray a ? StrList(a) : StrList(menu?["allergens"]),
                CategoryId = Str(i, "categoryId") ?? (menu == null ? null : Str(menu, "categoryId")),
                // The menu keeps seconds; the card shows whole minutes.
                CookingTime = seconds is { } s ? (int)Math.Ceiling(s / 60.0) : null,
                ProductId = productId,
                StationId = Str(i, "stationId") ?? (menu == null ? null : Str(menu, "stationId")),
            };
        }).ToList() ?? [];
        return new Ticket
        {
            OrderId = Id(o),
            HeaderNo = HeaderNo(o),
            LocationId = Str(o, "locationId") ?? "",
            OrderType = OrderType(Str(o, "orderType")),
            OrderTypeName = Str(o, "orderTypeName"),
            TableName = Str(o, "tableName"),
            QrCodeName = Str(o, "qrCodeName"),
            TabName = Str(o, "tabName"),
            WaiterName = Str(o, "waiterName"),
            VirtualBrand = Str(o, "virtualBrand"),
            Source = Str(o, "source"),
            Items = items,
            // The clock runs from when the order reached the kitchen: fired by hand, released on its
            // schedule, or created.
            AgeAnchorMs = Long(o, "firedAtMs") ?? release ?? created,
            DeadlineMs = Long(o, "deadlineMs"),
            HoldReleaseMs = release,
            FireAt = (o["fireAt"] as JsonObject)?.Where(p => int.TryParse(p.Key, out _) && p.Value is JsonValue)
                .ToDictionary(p => int.Parse(p.Key, CultureInfo.InvariantCulture), p => Long(o["fireAt"]!.AsObject(), p.Key) ?? 0),
            Rush = Bool(o, "rush"),
            Pinned = Bool(o, "pinned"),
            Priority = (int)(Long(o, "priority") ?? 0),
            ReprintAtMs = Long(o, "reprintAtMs"),
            Notes = Str(o, "notes"),
            StaffNote = Str(o, "staffNote"),
            NoAlcohol = Bool(o, "noAlcohol"),
            GuestAllergy = Allergy(o["guestAllergy"]),
            Handoff = Handoff(o),
            KitchenMsgs = (o["kitchenMsgs"] as JsonArray)?.OfType<JsonObject>().Where(m => Str(m, "id") != null)
                .Select(m => new KitchenMsg(Str(m, "id")!, Str(m, "text") ?? "", Str(m, "at") ?? "", Bool(m, "unread"), Str(m, "from")))
                .ToList() ?? [],
        };
    }

    /// <summary>"#101" from the order's number; the id's tail when it has none.</summary>
    public static string HeaderNo(JsonObject o) =>
        "#" + (Str(o, "number") ?? (Id(o).Length > 4 ? Id(o)[^4..] : Id(o)));

    /// <summary>The board's order type names: "dine-in", "pickup", "delivery"; others as they came.</summary>
    public static string OrderType(string? type) => type?.Trim().ToLowerInvariant().Replace('_', '-') switch
    {
        null or "" or "dine-in" or "dinein" or "hall" => "dine-in",
        "takeaway" or "take-away" or "pickup" or "to-go" => "pickup",
        "delivery" => "delivery",
        var other => other,
    };

    /// <summary>A guest allergy as codes and a note: a bare word list reads as codes, a sentence as a note.</summary>
    public static GuestAllergy? Allergy(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) =>
            s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is var parts && parts.Any(p => p.Contains(' '))
                ? new GuestAllergy(null, s.Trim())
                : new GuestAllergy(parts, null),
        JsonArray a => StrList(a) is { Count: > 0 } codes ? new GuestAllergy(codes, null) : null,
        JsonObject o => new GuestAllergy(StrList(o["codes"]), Str(o, "note")) is { } g && (g.Codes!.Count > 0 || g.Note != null) ? g : null,
        _ => null,
    };

    private static OrderHandoffExtras Handoff(JsonObject o)
    {
        var curb = o["curbside"] as JsonObject;
        var extras = new OrderHandoffExtras((int?)Long(o, "cutlery"),
            curb == null ? null : new OrderCurbside(Str(curb, "car"), Str(curb, "plate"), Str(curb, "spot"), Bool(curb, "arrived")),
            Str(o, "pickupShelf"));
        return extras.IsEmpty ? OrderHandoffExtras.None : extras;
    }

    /// <summary>
    /// The order waiting at the pass as the expo card shows it. <paramref name="namedLines"/> names
    /// that many lines; the rest are counted.
    /// </summary>
    public static ExpoEntry ExpoOf(JsonObject o, Func<string, JsonObject?> menuItem, string deletedItem, int namedLines = 5)
    {
        var t = Ticket(o, menuItem, deletedItem);
        var lines = t.Items.Where(i => i.State != KitchenState.Cancelled)
            .Select(i => KitchenCards.FormatQty(i.Quantity) + "× " + i.Name).ToList();
        var courier = o["courier"] as JsonObject;
        var (group, handoff) = t.OrderType switch
        {
            "delivery" => (ExpoGroup.Delivery, ExpoHandoff.Delivery),
            "pickup" => (ExpoGroup.Pickup, ExpoHandoff.Pickup),
            _ => (ExpoGroup.DineIn, ExpoHandoff.Hall),
        };
        return new ExpoEntry
        {
            OrderId = t.OrderId,
            HeaderNo = t.HeaderNo,
            Channel = Channel(t.Source, courier != null),
            Group = group,
            Handoff = handoff,
            ReadyAtMs = Long(o, BumpedAt),
            CustomerName = Str(o, "customerName"),
            TableName = t.TableName,
            WaiterName = t.WaiterName,
            CourierName = courier == null ? null : Str(courier, "name"),
            CourierPhone = courier == null ? null : Str(courier, "phone"),
            CourierEtaMs = courier == null ? null : Long(courier, "etaMs"),
            CourierArrived = courier != null && Bool(courier, "arrived"),
            Composition = lines.Take(namedLines).ToList(),
            ExtraItems = Math.Max(0, lines.Count - namedLines),
            DetailLoaded = true,
        };
    }

    /// <summary>A marketplace named in the source ("source:wolt") is its channel; else the venue's own,
    /// with its own courier when one is attached.</summary>
    public static ExpoChannel Channel(string? source, bool hasCourier) =>
        (source?.Trim().ToLowerInvariant() ?? "") switch
        {
            var s when s.Contains("glovo") => ExpoChannel.Glovo,
            var s when s.Contains("wolt") => ExpoChannel.Wolt,
            var s when s.Contains("yandex") => ExpoChannel.Yandexeda,
            _ => hasCourier ? ExpoChannel.OwnCourier : ExpoChannel.Own,
        };

    /// <summary>The order a courier is bringing back, or null when it has no open return.</summary>
    public static ExpoReturnEntry? Return(JsonObject o)
    {
        if (o["return"] is not JsonObject r) return null;
        return new ExpoReturnEntry(Id(o), HeaderNo(o), Str(r, "holderSub") ?? "", Str(r, "courierName"),
            Bool(r, "cancelled") || IsCancelled(o), Str(r, "reason"));
    }

    /// <summary>The bumped order for the recall panel.</summary>
    public static RecallEntry Recall(JsonObject o) =>
        new(Id(o), HeaderNo(o), Str(o, "tableName"), Long(o, BumpedAt) ?? 0);

    /// <summary>Applies a write the way the backend does: each field replaces the stored one, a null
    /// removes it. False when its order or item isn't in the document.</summary>
    public static bool Apply(JsonObject doc, SyncCommand c)
    {
        if (c.Kind is not (SyncKinds.OrderSet or SyncKinds.ItemSet)) return false;
        var order = Orders(doc).FirstOrDefault(o => Id(o) == c.OrderId);
        JsonObject? target = c.Kind == SyncKinds.OrderSet ? order
            : (order?["items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(i => Str(i, "id") == c.ItemId);
        if (target == null) return false;
        foreach (var (key, value) in c.Set)
        {
            if (value == null) target.Remove(key);
            else target[key] = value.DeepClone();
        }
        return true;
    }

    // ── lenient readers: the documents come from other apps, so a field of the wrong kind reads as absent ──

    public static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"') : null;

    public static long? Long(JsonObject o, string key) =>
        Number(o[key]) is { } t && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : Dbl(o, key) is { } d ? (long)d : null;

    public static double? Dbl(JsonObject o, string key) =>
        Number(o[key]) is { } t && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>A number's text, whether it came as a JSON number or a numeric string.</summary>
    private static string? Number(JsonNode? node) => node is JsonValue v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
            System.Text.Json.JsonValueKind.String => v.GetValue<string>().Trim(),
            _ => null,
        }
        : null;

    public static bool Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static IReadOnlyList<string> StrList(JsonNode? node) =>
        (node as JsonArray)?.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().Where(s => s.Length > 0).ToList() ?? [];
}
