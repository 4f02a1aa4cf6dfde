using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Repo;

/// <summary>The menu as the kitchen needs it: the items by id (name, category, station, cooking time,
/// allergens, as the backend keeps them) and the stop list of each location.</summary>
public sealed record KitchenMenu(IReadOnlyDictionary<string, JsonObject> Items, IReadOnlyDictionary<string, string> Categories,
    IReadOnlyDictionary<string, IReadOnlySet<string>> StopList)
{
    /// <summary>The stop list panel's rows for a location: every menu item, the stopped ones out.</summary>
    public IReadOnlyList<KdsStopRow> StopRows(string locationId)
    {
        var stopped = StopList.TryGetValue(locationId, out var s) ? s : new HashSet<string>();
        return Items.Values.Select(i =>
        {
            var id = (string)i["id"]!;
            var category = i["categoryId"]?.GetValue<string>();
            var name = i["name"]?.GetValue<string>() ?? id;
            // Stops set in the admin and here are one list at the backend, so none is manager-only.
            return new KdsStopRow(id, name, category != null && Categories.TryGetValue(category, out var c) ? c : "",
                stopped.Contains(id), false);
        }).OrderBy(r => r.CategoryName).ThenBy(r => r.Name).ToList();
    }
}

/// <summary>Reads the account's menu and stop lists (<c>GET /v1/kds/menu</c>).</summary>
public sealed class KitchenMenuRepository(ICloudStorage storage, KdsStationAccount account)
{
    public async Task<KitchenMenu> LoadAsync(CancellationToken ct = default)
    {
        _ = await account.AccountIdAsync(ct).ConfigureAwait(false)
            ?? throw new HttpRequestException("no account to read the menu for", null, System.Net.HttpStatusCode.Unauthorized);
        return Parse(JsonNode.Parse(await storage.GetAsync(KdsRoutes.Menu, ct).ConfigureAwait(false)) as JsonObject ?? new JsonObject());
    }

    /// <summary>A menu document as the backend sends it, to the person or in the station's feed.</summary>
    public static KitchenMenu Parse(JsonObject doc)
    {
        var items = (doc["items"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(i => i["id"] is JsonValue).GroupBy(i => (string)i["id"]!).ToDictionary(g => g.Key, g => g.First());
        var categories = (doc["categories"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(c => c["id"] is JsonValue).GroupBy(c => (string)c["id"]!)
            .ToDictionary(g => g.Key, g => g.First()["name"]?.GetValue<string>() ?? g.Key);
        var stop = (doc["stopList"] as JsonObject ?? []).ToDictionary(p => p.Key,
            p => (IReadOnlySet<string>)(p.Value as JsonArray ?? []).OfType<JsonValue>().Select(v => v.ToString()).ToHashSet());
        return new KitchenMenu(items, categories, stop);
    }
}
