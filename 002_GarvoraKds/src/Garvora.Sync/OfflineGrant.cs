using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// The backend's leave for this terminal to work with its account's other terminals over the LAN
/// while the backend is unreachable: whose account, the key the account's terminals sign LAN messages
/// with (base64), and until when it holds without the backend confirming it.
/// </summary>
public sealed record OfflineGrant(string GrantId, string AccountId, string InstallationId, string LanKey, long IssuedAtMs, long ExpiresAtMs)
{
    public byte[] Key() => Convert.FromBase64String(LanKey);

    public static OfflineGrant FromJson(JsonObject o) => new(
        o["grantId"]!.GetValue<string>(),
        o["accountId"]!.GetValue<string>(),
        o["installationId"]!.GetValue<string>(),
        o["lanKey"]!.GetValue<string>(),
        o["issuedAtMs"]!.GetValue<long>(),
        o["expiresAtMs"]!.GetValue<long>());
}

/// <summary>The grant in the secret store under one name: it carries the LAN key.</summary>
public sealed class SecretOfflineGrantStore(ISecretStore secrets, string name)
{
    public OfflineGrant? Read()
    {
        try
        {
            return secrets.Read(name) is { } json ? JsonSerializer.Deserialize<OfflineGrant>(json) : null;
        }
        catch (JsonException)
        {
            // A damaged grant is no grant: the next refresh online fetches a new one.
            return null;
        }
    }

    public void Write(OfflineGrant grant) => secrets.Write(name, JsonSerializer.Serialize(grant));

    public void Delete() => secrets.Delete(name);
}

/// <summary>
/// Fetches the offline grant while the backend is reachable and keeps it checked: a grant the backend
/// revoked is deleted and <c>onRevoked</c> runs (the app stops LAN); an unreachable backend leaves the
/// stored grant in force until it expires, since working offline is what it is for.
/// Routes: <c>POST /v1/offline-grants</c>, <c>GET /v1/offline-grants/{id}</c>.
/// </summary>
public sealed class OfflineGrantClient
{
    /// <summary>A grant this close to its expiry is renewed while the backend can be reached.</summary>
    public const long RenewBeforeMs = 24 * 3600 * 1000L;

    private readonly SecretOfflineGrantStore _store;
    private readonly Func<ValueTask<string>> _apiBase;
    private readonly Func<Task<string?>> _idToken;
    private readonly Func<string> _installationId;
    private readonly HttpClient _http;
    private readonly ICoreLog _log;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<Task> _onRevoked;

    /// <param name="idToken">The signed-in person's token; null: nobody is, so the backend isn't asked.</param>
    /// <param name="http">null: a client of its own.</param>
    /// <param name="clock">null: the system clock.</param>
    public OfflineGrantClient(
        SecretOfflineGrantStore store,
        Func<ValueTask<string>> apiBase,
        Func<Task<string?>> idToken,
        Func<string> installationId,
        HttpClient? http,
        ICoreLog? log,
        Func<DateTimeOffset>? clock,
        Func<Task> onRevoked)
    {
        _store = store;
        _apiBase = apiBase;
        _idToken = idToken;
        _installationId = installationId;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _log = log ?? NullCoreLog.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _onRevoked = onRevoked;
    }

    /// <summary>The stored grant while it holds; null when there is none or it expired.</summary>
    public OfflineGrant? Current => _store.Read() is { } g && g.ExpiresAtMs > NowMs() ? g : null;

    /// <summary>Whether the last refresh reached the backend; null before the first one.</summary>
    public bool? CloudReachable { get; private set; }

    /// <summary>
    /// Checks the stored grant with the backend, fetches one when there is none (or it is near its
    /// end), and returns the grant in force.
    /// </summary>
    public async Task<OfflineGrant?> RefreshAsync(CancellationToken ct = default)
    {
        var token = await _idToken().ConfigureAwait(false);
        if (token == null) return Current;
        var baseUrl = await _apiBase().ConfigureAwait(false);
        var stored = _store.Read();
        try
        {
            if (stored != null)
            {
                using var res = await SendAsync(HttpMethod.Get, baseUrl, "/v1/offline-grants/" + Uri.EscapeDataString(stored.GrantId), token, null, ct).ConfigureAwait(false);
                if (res.StatusCode == HttpStatusCode.NotFound)
                {
                    // Not this person's account (someone else signed in) or unknown to the backend: a new one is fetched.
                    _store.Delete();
                    stored = null;
                }
                else
                {
                    res.EnsureSuccessStatusCode();
                    var status = (await res.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false))?["status"]?.GetValue<string>();
                    CloudReachable = true;
                    if (status == "revoked")
                    {
                        _log.Warn("lan", "offline grant revoked by the backend");
                        _store.Delete();
                        await _onRevoked().ConfigureAwait(false);
                        return null;
                    }
                }
            }

            if (stored == null || stored.ExpiresAtMs - RenewBeforeMs <= NowMs())
            {
                var body = new JsonObject { ["installationId"] = _installationId() };
                using var res = await SendAsync(HttpMethod.Post, baseUrl, "/v1/offline-grants", token, body, ct).ConfigureAwait(false);
                CloudReachable = true;
                if (res.StatusCode == HttpStatusCode.Forbidden)
                {
                    // This terminal's LAN was revoked, or the person may not have one: no LAN until the backend allows it.
                    _log.Warn("lan", "the backend grants this terminal no offline work");
                    _store.Delete();
                    return null;
                }

                res.EnsureSuccessStatusCode();
                var grant = OfflineGrant.FromJson((await res.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false))!);
                _store.Write(grant);
                _log.Info("lan", "offline grant fetched");
            }

            CloudReachable = true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            if (CloudReachable != false) _log.Warn("lan", "offline grant not checked: " + e.Message);
            CloudReachable = false;
        }

        return Current;
    }

    /// <summary>Deletes the stored grant (a revoked LAN keeps no key).</summary>
    public void Forget() => _store.Delete();

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string baseUrl, string path, string token, JsonObject? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, CloudUrl.Of(baseUrl, path));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body);
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    private long NowMs() => _clock().ToUnixTimeMilliseconds();
}
