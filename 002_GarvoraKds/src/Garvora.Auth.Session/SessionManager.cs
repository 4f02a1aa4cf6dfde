using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth.Session;

/// <summary>A signed-in person as the backend described them, with the tokens that act for them.</summary>
public sealed record AuthSession(
    string Sub,
    string? Email,
    string? Name,
    string? Role,
    string? Brand,
    IReadOnlyList<string>? LocationIds,
    string IdToken,
    string RefreshToken,
    long ExpiresAtMs)
{
    /// <summary>Reads the backend's token answer ({id_token, refresh_token, expires_in, user}).</summary>
    public static AuthSession FromTokenAnswer(JsonObject answer, long nowMs)
    {
        var user = answer["user"] as JsonObject ?? new JsonObject();
        return new AuthSession(
            user["sub"]?.GetValue<string>() ?? throw new InvalidDataException("token answer without user.sub"),
            user["email"]?.GetValue<string>(),
            user["name"]?.GetValue<string>(),
            user["role"]?.GetValue<string>(),
            user["brand"]?.GetValue<string>(),
            user["locationIds"] is JsonArray ids ? ids.Select(i => i!.GetValue<string>()).ToList() : null,
            answer["id_token"]?.GetValue<string>() ?? throw new InvalidDataException("token answer without id_token"),
            answer["refresh_token"]?.GetValue<string>() ?? "",
            nowMs + (answer["expires_in"]?.GetValue<long>() ?? 0) * 1000);
    }
}

/// <summary>
/// The current session: kept in the secret store so it survives a restart, its id token renewed
/// with the refresh token shortly before it expires. <see cref="Changed"/> fires on sign-in and out.
/// </summary>
public sealed class SessionManager
{
    public const string SecretName = "auth-session";

    /// <summary>A token this close to its expiry is renewed before use.</summary>
    private const long RenewBeforeMs = 60_000;

    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _renew = new(1, 1);
    private AuthSession? _current;

    public SessionManager(ISecretStore secrets, HttpClient http, ICoreLog log)
    {
        _secrets = secrets;
        _http = http;
        _log = log;
        try
        {
            var saved = secrets.Read(SecretName);
            _current = saved == null ? null : JsonSerializer.Deserialize<AuthSession>(saved);
        }
        catch (JsonException e)
        {
            // A damaged session file means signed out, not a broken start.
            _log.Warn("auth", "saved session unreadable", e);
        }
    }

    public event Action? Changed;

    public AuthSession? Current => _current;

    /// <summary>The session's brand; before anyone signs in, the global one.</summary>
    public BrandInfo Brand => Brands.ByDomain(_current?.Brand) ?? Brands.Global;

    /// <summary>The live socket is worth opening only for a signed-in person with a backend set.</summary>
    public bool CloudWsEnabled => _current != null && Brand.ApiBase.Length > 0;

    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult(_current?.Sub);

    /// <summary>
    /// The id token to send as bearer, renewed first when it is about to expire; null when nobody is
    /// signed in. A refresh token the backend refuses ends the session; an unreachable backend leaves
    /// the old token, which the request then fails with.
    /// </summary>
    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default)
    {
        var s = _current;
        if (s == null || s.ExpiresAtMs - RenewBeforeMs > NowMs()) return s?.IdToken;
        await _renew.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have renewed it while this one waited.
            s = _current;
            if (s == null || s.ExpiresAtMs - RenewBeforeMs > NowMs()) return s?.IdToken;
            using var res = await _http.PostAsJsonAsync(Brand.ApiBase + "/v1/auth/token",
                new JsonObject { ["grant_type"] = "refresh_token", ["refresh_token"] = s.RefreshToken }, ct).ConfigureAwait(false);
            if ((int)res.StatusCode is 400 or 401)
            {
                _log.Warn("auth", "refresh refused, session ended");
                Clear();
                return null;
            }
            res.EnsureSuccessStatusCode();
            var answer = (await res.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false))!;
            // A sign-out while the renewal ran stands: the answer is for a session that is gone.
            if (!ReferenceEquals(_current, s)) return _current?.IdToken;
            Set(AuthSession.FromTokenAnswer(answer, NowMs()));
            return _current?.IdToken;
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _log.Warn("auth", "token renewal failed: " + e.Message);
            return s?.IdToken;
        }
        finally
        {
            _renew.Release();
        }
    }

    internal void Set(AuthSession session)
    {
        _secrets.Write(SecretName, JsonSerializer.Serialize(session));
        var changed = _current?.Sub != session.Sub;
        _current = session;
        if (changed) Changed?.Invoke();
    }

    internal void Clear()
    {
        _secrets.Delete(SecretName);
        var had = _current != null;
        _current = null;
        if (had) Changed?.Invoke();
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
