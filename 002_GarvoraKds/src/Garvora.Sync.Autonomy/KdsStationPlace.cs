using System.Text.Json;

namespace Garvora.Sync.Autonomy;

/// <summary>A location of the account, as the station picks and remembers it.</summary>
public sealed record LocationInfo(string Id, string Name, string? Address = null, string? TimeZone = null);

/// <summary>
/// The location a station is bound to, kept in its state as JSON so the station can name its place
/// (and read its time zone) without a signed-in person to load the locations.
/// </summary>
public sealed record KdsStationPlace(string Id, string Name, string? Address, string? TimeZone)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static KdsStationPlace Of(LocationInfo location) =>
        new(location.Id, location.Name, location.Address, location.TimeZone);

    public static string Encode(KdsStationPlace place) => JsonSerializer.Serialize(place, Web);

    /// <summary>The place, or null when none is stored or the stored text is damaged.</summary>
    public static KdsStationPlace? Decode(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<KdsStationPlace>(json, Web); }
        catch (JsonException) { return null; }
    }
}
