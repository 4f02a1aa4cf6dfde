using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Kds.Station;

namespace Garvora.Sync.Autonomy;

/// <summary>What binds this terminal to the backend as a station: who registered it where, and the public key it signs with.</summary>
public sealed record KdsStationBinding(
    string StationId,
    string Brand,
    string OwnerId,
    string LocationId,
    string InstallationId,
    string Name,
    string Iss,
    EcJwk Jwk);

/// <summary>
/// The station's stored state: its binding, its place (JSON of <see cref="KdsStationPlace"/>), why it
/// stopped if it did (<c>station_revoked</c>, or a refusal such as a lost key) and when the backend
/// last confirmed it (unix seconds).
/// </summary>
public sealed record KdsStationState(KdsStationBinding? Binding, string? PlaceJson, string? Refusal, long RefreshedAt)
{
    public static readonly KdsStationState Empty = new(null, null, null, 0);
}

/// <summary>What a refresh against the backend found.</summary>
public enum KdsRefreshOutcome
{
    Refreshed,
    Offline,
    Revoked,
    Refused,
    NotProvisioned,
}

/// <summary>A cook of the station's account, as the backend lists them (never their PIN).</summary>
public sealed record KdsCook(string Sub, string Name, bool HasPin);

/// <summary>The cooks the backend last listed for the station, and the idle minutes before a cook is signed out (0: never).</summary>
internal sealed record KdsCookRoster(IReadOnlyList<KdsCook> Cooks, int IdleMinutes);

/// <summary>
/// This terminal as a kitchen station: registered once by a signed-in owner or manager with a key made
/// here, it then works the board with no person signed in, each request signed with that key (ES256
/// JWS). The backend can revoke it; a revocation it answers with, or a key gone from the store, stops
/// the station until it is prepared again.
/// </summary>
public sealed class KdsStation
{
    public const string KeyName = "kds";

    /// <summary>How long a confirmation from the backend holds before the next refresh is due.</summary>
    public const long RefreshEverySeconds = 15 * 60;

    /// <summary>How long a signed request stays valid: the backend refuses older ones (replays).</summary>
    public const long SignatureSeconds = 120;

    public const int DefaultIdleMinutes = 15;

    internal const string Revoked = "station_revoked";

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly SecretKdsStationStore _store;
    private readonly SecretKdsStationStore _cookStore;
    private readonly IStationKeyStore _keys;
    private KdsStationState _state;
    private KdsCookRoster _roster;
    private IStationKey? _key;

    /// <summary>Reads the stored state; throws when the store can't be read (the shell goes on without a station).</summary>
    public KdsStation(SecretKdsStationStore store, IStationKeyStore keys, SecretKdsStationStore cooks)
    {
        _store = store;
        _keys = keys;
        _cookStore = cooks;
        _state = Read<KdsStationState>(store) ?? KdsStationState.Empty;
        _roster = Read<KdsCookRoster>(cooks) ?? new KdsCookRoster([], DefaultIdleMinutes);
    }

    /// <summary>The binding, place or standing changed.</summary>
    public event Action? Changed;

    public KdsStationState State => _state;

    public KdsStationBinding? Binding => _state.Binding;

    /// <summary>Bound and not stopped: the board may run as this station.</summary>
    public bool Active => _state is { Binding: not null, Refusal: null };

    public IReadOnlyList<KdsCook> Cooks => _roster.Cooks;

    /// <summary>Minutes without an action before the signed-in cook is signed out; 0: never. Kept with the station.</summary>
    public int CookIdleMinutes
    {
        get => _roster.IdleMinutes;
        set => SaveRoster(r => r with { IdleMinutes = value });
    }

    public KdsStationStatus Status()
    {
        var s = _state;
        return new KdsStationStatus(s.Binding != null, s.Binding?.OwnerId, s.Binding?.Brand,
            s.Refusal == Revoked, s.Refusal is not null and not Revoked);
    }

    public void SetPlace(string placeJson) => Update(s => s with { PlaceJson = placeJson });

    /// <summary>An active station whose last confirmation is older than <see cref="RefreshEverySeconds"/>.</summary>
    public bool RefreshDue() => Active && Now() - _state.RefreshedAt >= RefreshEverySeconds;

    /// <summary>
    /// The station's own check, with no network: the key it registered is still in the key store. A key
    /// gone (or replaced) can no longer sign, so the station stops as refused and asks to be prepared again.
    /// </summary>
    public void CheckSelfRevoked()
    {
        var b = _state.Binding;
        if (b == null || _state.Refusal != null) return;
        var key = _keys.Open(KeyName);
        try
        {
            if (key == null || key.Jwk != b.Jwk) Refuse("key_missing");
        }
        finally
        {
            (key as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Registers this terminal for a location as the signed-in person (<c>POST /v1/kds/stations</c>) with a
    /// new key, replacing any earlier binding. Throws <see cref="StationCloudException"/> with the backend's code.
    /// </summary>
    public async Task<KdsStationStatus> RegisterAsync(StationCloudClient cloud, string iss, string brand, string locationId,
        string installationId, string name, string place, CancellationToken ct = default)
    {
        // The old key is replaced: Prepare is offered only once the old binding no longer works.
        Forget();
        var key = _keys.Create(KeyName);
        var answer = await cloud.PersonAsync(HttpMethod.Post, "/v1/kds/stations", new JsonObject
        {
            ["iss"] = iss,
            ["brand"] = brand,
            ["locationId"] = locationId,
            ["installationId"] = installationId,
            ["name"] = name,
            ["jwk"] = JsonSerializer.SerializeToNode(key.Jwk, Web),
            ["keyLevel"] = key.Level,
        }, ct).ConfigureAwait(false);
        var stationId = Str(answer, "stationId") ?? throw new StationCloudException(502, "bad_answer", answer);
        var binding = new KdsStationBinding(stationId, Str(answer, "brand") ?? brand,
            Str(answer, "ownerId") ?? throw new StationCloudException(502, "bad_answer", answer),
            Str(answer, "locationId") ?? locationId, installationId, name, iss, key.Jwk);
        _key = key;
        // Another binding may bring other cooks; the refresh that follows lists them.
        SaveRoster(r => r with { Cooks = [] });
        Update(_ => new KdsStationState(binding, place, null, 0));
        return Status();
    }

    /// <summary>
    /// Asks the backend about the station (<c>GET /v1/kds/station</c>, signed): still active, revoked, or
    /// not known; an active answer also lists the cooks. An unreachable backend is <see cref="KdsRefreshOutcome.Offline"/>.
    /// </summary>
    public async Task<KdsRefreshOutcome> RefreshAsync(StationCloudClient cloud, CancellationToken ct = default)
    {
        var s = _state;
        if (s.Binding == null) return KdsRefreshOutcome.NotProvisioned;
        if (s.Refusal != null) return Outcome();
        JsonObject answer;
        try
        {
            answer = (await cloud.StationAsync(this, HttpMethod.Get, "/v1/kds/station", null, Now(), null, ct).ConfigureAwait(false)).Body
                     ?? new JsonObject();
        }
        catch (StationRefusedException) { return Outcome(); }
        catch (StationCloudException e) when (e.Status >= 500) { return KdsRefreshOutcome.Offline; }
        catch (StationCloudException) when (_state.Refusal != null) { return Outcome(); }
        catch (Exception e) when (e is HttpRequestException or IOException
                                  || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return KdsRefreshOutcome.Offline;
        }
        if (Str(answer, "status") == "revoked")
        {
            Refuse(Revoked);
            return KdsRefreshOutcome.Revoked;
        }
        var cooks = (answer["cooks"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(c => Str(c, "sub") != null)
            .Select(c => new KdsCook(Str(c, "sub")!, Str(c, "name") ?? Str(c, "sub")!, c["hasPin"]?.GetValue<bool>() ?? false))
            .ToList();
        SaveRoster(r => r with { Cooks = cooks });
        var now = Now();
        // A registration while this refresh ran made another binding; its confirmation is its own.
        Update(st => st.Binding == s.Binding ? st with { RefreshedAt = now } : st);
        return KdsRefreshOutcome.Refreshed;
    }

    /// <summary>
    /// Checks a cook's PIN at the backend (<c>POST /v1/kds/station/cooks/signin</c>, signed). Throws
    /// <see cref="StationCloudException"/>: <c>wrong_pin</c>, <c>locked</c> (with <c>retryAfter</c> seconds), <c>unknown_cook</c>.
    /// </summary>
    public async Task<KdsCook> SignInCookAsync(StationCloudClient cloud, string sub, string pin, CancellationToken ct = default)
    {
        var answer = (await cloud.StationAsync(this, HttpMethod.Post, "/v1/kds/station/cooks/signin",
            new JsonObject { ["sub"] = sub, ["pin"] = pin }, Now(), null, ct).ConfigureAwait(false)).Body ?? new JsonObject();
        return new KdsCook(Str(answer, "sub") ?? sub, Str(answer, "name") ?? sub, true);
    }

    /// <summary>
    /// A request signature: a compact JWS (ES256, <c>kid</c> the station) over issuer, station, time,
    /// method, path and the body's SHA-256, so the backend can tell the request is this station's and fresh.
    /// </summary>
    internal string SignRequest(string method, string path, byte[] body, long now)
    {
        var (b, key) = Signer();
        return Jws(key, b, new JsonObject
        {
            ["iss"] = b.Iss,
            ["sub"] = b.StationId,
            ["iat"] = now,
            ["exp"] = now + SignatureSeconds,
            ["htm"] = method,
            ["htu"] = path,
            ["bh"] = Base64Url.EncodeToString(SHA256.HashData(body)),
        });
    }

    /// <summary>
    /// A command's signature: a JWS carrying the command itself, so the backend can tell the station
    /// wrote it however late it is delivered (no expiry: offline writes go out when the backend is back).
    /// </summary>
    internal string SignCommand(string commandJson, long now)
    {
        var (b, key) = Signer();
        return Jws(key, b, new JsonObject
        {
            ["iss"] = b.Iss,
            ["sub"] = b.StationId,
            ["iat"] = now,
            ["cmd"] = JsonNode.Parse(commandJson),
        });
    }

    /// <summary>The backend refused the station itself: revoked, or it no longer knows the key.</summary>
    internal void Note(StationCloudException e)
    {
        if (e.Code == Revoked) Refuse(Revoked);
        else if (e.Status == 401 && e.Code is "station_unknown" or "bad_signature") Refuse(e.Code);
    }

    private (KdsStationBinding, IStationKey) Signer()
    {
        var s = _state;
        if (s.Binding == null) throw new StationRefusedException("not_provisioned");
        if (s.Refusal != null) throw new StationRefusedException(s.Refusal);
        var key = _key ??= _keys.Open(KeyName);
        if (key == null || key.Jwk != s.Binding.Jwk)
        {
            Refuse("key_missing");
            throw new StationRefusedException("key_missing");
        }
        return (s.Binding, key);
    }

    private static string Jws(IStationKey key, KdsStationBinding b, JsonObject payload)
    {
        var header = new JsonObject { ["alg"] = "ES256", ["typ"] = "JWT", ["kid"] = b.StationId };
        var input = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString())) + "."
                    + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return input + "." + Base64Url.EncodeToString(key.SignEs256(Encoding.ASCII.GetBytes(input)));
    }

    private KdsRefreshOutcome Outcome() => _state.Refusal switch
    {
        null => KdsRefreshOutcome.Refreshed,
        Revoked => KdsRefreshOutcome.Revoked,
        _ => KdsRefreshOutcome.Refused,
    };

    private void Refuse(string code) => Update(s => s.Binding == null || s.Refusal != null ? s : s with { Refusal = code });

    private void Forget()
    {
        (_key as IDisposable)?.Dispose();
        _key = null;
    }

    private void Update(Func<KdsStationState, KdsStationState> change)
    {
        lock (_gate)
        {
            var next = change(_state);
            if (next.Equals(_state)) return;
            _store.Write(JsonSerializer.Serialize(next, Web));
            _state = next;
        }
        Changed?.Invoke();
    }

    private void SaveRoster(Func<KdsCookRoster, KdsCookRoster> change)
    {
        lock (_gate)
        {
            var next = change(_roster);
            _cookStore.Write(JsonSerializer.Serialize(next, Web));
            _roster = next;
        }
    }

    private static T? Read<T>(SecretKdsStationStore store) where T : class
    {
        var json = store.Read();
        if (string.IsNullOrEmpty(json)) return null;
        // A damaged document counts as none: the station can be prepared again rather than never.
        try { return JsonSerializer.Deserialize<T>(json, Web); }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
