using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Repo;

/// <summary>A kitchen station of a location, for the station filter.</summary>
public sealed record KdsKitchenStation(string Id, string Name, string LocationId);

/// <summary>The locations the person may work at, their kitchen stations, and why the list is empty
/// when it is an assignment matter rather than a failure.</summary>
public sealed record KdsLocationList(IReadOnlyList<LocationInfo> Locations, IReadOnlyList<KdsKitchenStation> Stations, StaffLocationsEmpty Notice);

/// <summary>Reads the account's locations (<c>GET /v1/locations</c>), narrowed to the person's staff scope.</summary>
public sealed class LocationsRepository(ICloudStorage storage, KdsStationAccount account, StaffScope staff)
{
    public async Task<KdsLocationList> LoadAsync(CancellationToken ct = default)
    {
        _ = await account.AccountIdAsync(ct).ConfigureAwait(false)
            ?? throw new HttpRequestException("no account to read locations for", null, System.Net.HttpStatusCode.Unauthorized);
        var doc = JsonNode.Parse(await storage.GetAsync(KdsRoutes.Locations, ct).ConfigureAwait(false)) as JsonObject;
        var only = staff.LocationIds;
        var shown = (doc?["locations"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(l => Str(l, "id") is { } id && (only == null || only.Contains(id))).ToList();
        var locations = shown.Select(l => new LocationInfo(Str(l, "id")!, Str(l, "name") ?? Str(l, "id")!,
            Str(l, "address"), Str(l, "timeZone"))).ToList();
        var stations = shown.SelectMany(l => (l["stations"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(s => Str(s, "id") != null)
            .Select(s => new KdsKitchenStation(Str(s, "id")!, Str(s, "name") ?? Str(s, "id")!, Str(l, "id")!))).ToList();
        // An owner with no locations has an empty account; a staff member with none has no assignment.
        var notice = locations.Count == 0 && staff.IsStaff ? StaffLocationsEmpty.NotAssigned : StaffLocationsEmpty.None;
        return new KdsLocationList(locations, stations, notice);
    }

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
