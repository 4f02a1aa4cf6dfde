using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>One load of the station's orders: the backend's document (<c>{version, orders:[...]}</c>) and when it came (unix ms).</summary>
public sealed record KdsStationFrame(JsonObject Orders, long AtMs);

/// <summary>
/// The orders of the active station's location, read with no person signed in: each request signed
/// with the station key. It keeps the last frame, so an unchanged list (304 on its ETag) costs no body.
/// </summary>
public sealed class KdsStationFeed
{
    public const string OrdersPath = "/v1/kds/station/orders";

    private readonly object _gate = new();
    private readonly Func<KdsStation?> _active;
    private readonly StationCloudClient _cloud;
    private readonly Func<long> _nowSeconds;
    private KdsStationFrame? _last;
    private string? _etag;
    private int _generation;

    /// <param name="active">The station, while it is active; null stops the feed.</param>
    /// <param name="baseUrl">The backend of the station's brand; asked on every request.</param>
    /// <param name="nowSeconds">The clock signatures are dated by; null: the system clock.</param>
    public KdsStationFeed(HttpClient http, Func<KdsStation?> active, Func<string?> baseUrl, Func<long>? nowSeconds)
    {
        _active = active;
        _nowSeconds = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _cloud = new StationCloudClient(http, () => ValueTask.FromResult(baseUrl() ?? ""), () => Task.FromResult<string?>(null));
    }


    /// <summary>
    /// Loads the orders. Throws <see cref="StationRefusedException"/> when no station is active (a revoked
    /// one included), <see cref="StationCloudException"/> when the backend refuses, and the HTTP errors of
    /// an unreachable backend.
    /// </summary>
    public async Task<KdsStationFrame> LoadAsync(CancellationToken ct = default)
    {
        var station = _active() ?? throw new StationRefusedException("station_inactive");
        int generation;
        string? etag;
        KdsStationFrame? last;
        lock (_gate) (generation, etag, last) = (_generation, _etag, _last);
        var answer = await _cloud.StationAsync(station, HttpMethod.Get, OrdersPath, null, _nowSeconds(),
            last == null ? null : etag, ct).ConfigureAwait(false);
        // Unchanged (304) is still an answer: the kept orders are current as of now.
        if (answer.NotModified && last != null) return last with { AtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var frame = new KdsStationFrame(answer.Body ?? new JsonObject(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        lock (_gate)
        {
            // A reset while the request ran (another binding) leaves this frame unkept.
            if (generation == _generation) (_last, _etag) = (frame, answer.ETag);
        }
        return frame;
    }

    /// <summary>Forgets the last frame: after a new registration it belongs to the old binding.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _last = null;
            _etag = null;
            _generation++;
        }
    }

    /// <summary>A signed POST as the active station (the station transport's commands).</summary>
    internal async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        var station = _active() ?? throw new StationRefusedException("station_inactive");
        var answer = await _cloud.StationAsync(station, HttpMethod.Post, path, body, _nowSeconds(), null, ct).ConfigureAwait(false);
        return answer.Body ?? new JsonObject();
    }
}
