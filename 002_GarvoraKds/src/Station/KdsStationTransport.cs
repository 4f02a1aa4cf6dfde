using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>
/// Delivers the journal as the station while no person is signed in: <c>POST /v1/{app}/station/commands</c>,
/// signed with the station key, each command with the signature the journal gave it when written.
/// The answer is the same as the person's route: <c>{applied:[id], rejected:[{id, error}]}</c>.
/// </summary>
public sealed class KdsStationTransport : ISyncTransport
{
    private readonly KdsStationFeed _feed;
    private readonly string _path;
    private readonly int _timeoutMs;
    private readonly int _retryDelayMs;
    private readonly ICoreLog _log;

    /// <param name="app">The app's route name; null: "kds".</param>
    /// <param name="timeoutMs">A delivery not answered by then is given up; the engine tries it again later.</param>
    /// <param name="retryDelayMs">After a failed connection, the pause before the one quick second try.</param>
    public KdsStationTransport(KdsStationFeed feed, string? app, int timeoutMs, int retryDelayMs, ICoreLog? log)
    {
        _feed = feed;
        _path = $"/v1/{app ?? "kds"}/station/commands";
        _timeoutMs = timeoutMs;
        _retryDelayMs = retryDelayMs;
        _log = log ?? NullCoreLog.Instance;
    }

    public async Task<SyncDelivery> DeliverAsync(IReadOnlyList<JournalEntry> batch, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["commands"] = new JsonArray(batch.Select(e =>
            {
                var c = e.Command.ToJson();
                c["signature"] = e.Signature;
                return (JsonNode)c;
            }).ToArray()),
        };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeoutMs);
        JsonObject answer;
        try
        {
            try
            {
                answer = await _feed.PostAsync(_path, body, cts.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                // A dropped connection on a kitchen network is often brief: one more try before the
                // engine's longer retry interval.
                _log.Info("station", "station delivery retried: " + e.Message);
                await Task.Delay(_retryDelayMs, cts.Token).ConfigureAwait(false);
                answer = await _feed.PostAsync(_path, body, cts.Token).ConfigureAwait(false);
            }
        }
        catch (StationCloudException e) when (e.Status == 400)
        {
            // The backend can never take this batch as it is; retrying would block every later write.
            return new SyncDelivery([], batch.Select(b => new SyncRefusal(b.Command.Id, "bad_request")).ToList());
        }
        return new SyncDelivery(
            (answer["applied"] as JsonArray ?? []).Select(i => i!.GetValue<string>()).ToList(),
            (answer["rejected"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(r => r["id"] != null)
                .Select(r => new SyncRefusal(r["id"]!.GetValue<string>(), r["error"]?.GetValue<string>() ?? "refused"))
                .ToList());
    }
}

/// <summary>
/// Signs the commands the board writes while it runs as the station (no person signed in), so the
/// backend takes them as this station's; a person's commands go unsigned with their session.
/// </summary>
public sealed class KdsStationSigner(Func<KdsStation?> station, Func<bool> human) : ISyncSigner
{
    public string? Sign(string commandJson)
    {
        if (human() || station() is not { Active: true } s) return null;
        try { return s.SignCommand(commandJson, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
        // The key went missing just now: the command stays unsigned and the station shows refused.
        catch (StationRefusedException) { return null; }
    }
}
