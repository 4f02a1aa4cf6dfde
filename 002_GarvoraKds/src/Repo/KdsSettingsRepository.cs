using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Auth;
using Garvora.Kds.Data;

namespace Garvora.Kds.Repo;

/// <summary>The account's KDS settings: the board's look and defaults set in the admin, and the document
/// itself for what else it holds.</summary>
public sealed record KdsAccountSettings(KdsAppearance Appearance, JsonObject Doc);

/// <summary>Reads the account's KDS settings (<c>GET /v1/kds/settings</c>), which the admin sets; this
/// terminal's own choices stay in its prefs.</summary>
public sealed class KdsSettingsRepository(ICloudStorage storage, KdsStationAccount account)
{
    /// <summary>Field names in camelCase, enums by name; what the document lacks keeps its default.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public async Task<KdsAccountSettings> LoadAsync(CancellationToken ct = default)
    {
        _ = await account.AccountIdAsync(ct).ConfigureAwait(false)
            ?? throw new HttpRequestException("no account to read settings for", null, System.Net.HttpStatusCode.Unauthorized);
        var doc = JsonNode.Parse(await storage.GetAsync(KdsRoutes.Settings, ct).ConfigureAwait(false)) as JsonObject ?? new JsonObject();
        KdsAppearance appearance;
        try
        {
            appearance = doc.Deserialize<KdsAppearance>(Json) ?? KdsAppearance.Default;
        }
        catch (JsonException)
        {
            // A field another app wrote in a shape this one doesn't know costs the look, not the board.
            appearance = KdsAppearance.Default;
        }
        return new KdsAccountSettings(appearance, doc);
    }
}
