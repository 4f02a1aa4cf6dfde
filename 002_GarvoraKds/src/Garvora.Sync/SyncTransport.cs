using System.Net;
using System.Text.Json.Nodes;
using Garvora.Auth;

namespace Garvora.Sync;

/// <summary>What the backend did with a delivered batch: the ids it applied and those it refused for good.</summary>
public sealed record SyncDelivery(IReadOnlyList<string> Applied, IReadOnlyList<SyncRefusal> Refused);

public sealed record SyncRefusal(string Id, string Error);

/// <summary>Carries journaled commands to the backend.</summary>
public interface ISyncTransport
{
    /// <summary>Delivers a batch. Throws when the backend can't be reached or can't take it now;
    /// the batch stays journaled and is tried again.</summary>
    Task<SyncDelivery> DeliverAsync(IReadOnlyList<JournalEntry> batch, CancellationToken ct);
}

/// <summary>
/// The commands of a signed-in person: <c>POST /v1/{app}/commands</c> with the session's token,
/// body <c>{installationId, app, appVersion, commands:[{id, kind, orderId, itemId, locationId, set, atMs, signature}]}</c>,
/// answer <c>{applied:[id], rejected:[{id, error}]}</c>.
/// </summary>
public sealed class SignalsTransport(ICloudStorage storage, string app, string appVersion, Func<string> installationId) : ISyncTransport
{
    public async Task<SyncDelivery> DeliverAsync(IReadOnlyList<JournalEntry> batch, CancellationToken ct)
    {
        var commands = new JsonArray(batch.Select(e =>
        {
            var c = e.Command.ToJson();
            c["signature"] = e.Signature;
            return (JsonNode)c;
        }).ToArray());
        var body = new JsonObject
        {
            ["installationId"] = installationId(),
            ["app"] = app,
            ["appVersion"] = appVersion,
            ["commands"] = commands,
        };
        string answer;
        try
        {
            answer = await storage.PostAsync($"/v1/{app}/commands", body.ToJsonString(), ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.BadRequest)
        {
            // The backend can never take this batch as it is; retrying would block every later write.
            return new SyncDelivery([], batch.Select(b => new SyncRefusal(b.Command.Id, "bad_request")).ToList());
        }
        var o = JsonNode.Parse(answer)!.AsObject();
        return new SyncDelivery(
            (o["applied"] as JsonArray ?? []).Select(i => i!.GetValue<string>()).ToList(),
            (o["rejected"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(r => r["id"] != null)
                .Select(r => new SyncRefusal(r["id"]!.GetValue<string>(), r["error"]?.GetValue<string>() ?? "refused"))
                .ToList());
    }
}

/// <summary>Picks the transport per delivery: the person's while one is signed in, else the station's.</summary>
public sealed class HumanOrStationTransport(Func<bool> human, ISyncTransport signals, ISyncTransport station) : ISyncTransport
{
    public Task<SyncDelivery> DeliverAsync(IReadOnlyList<JournalEntry> batch, CancellationToken ct) =>
        (human() ? signals : station).DeliverAsync(batch, ct);
}
