using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;

namespace Garvora.Sync.Autonomy;

/// <summary>The backend answered a station call with an error: its HTTP status and error code.</summary>
public sealed class StationCloudException : Exception
{
    public StationCloudException(int status, string code, JsonObject? answer = null)
        : base($"station call failed: {status} {code}")
    {
        Status = status;
        Code = code;
        Answer = answer;
    }

    /// <summary>The HTTP status; 0 for a failure on this terminal before any call.</summary>
    public int Status { get; }

    public string Code { get; }

    /// <summary>The error answer as the backend sent it (extra fields such as <c>retryAfter</c>).</summary>
    public JsonObject? Answer { get; }
}

/// <summary>The station itself won't act: it has no binding, its key is gone, or it was revoked or refused.</summary>
public sealed class StationRefusedException(string code) : Exception("station refused: " + code)
{
    public string Code { get; } = code;
}

/// <summary>A station call's answer: the JSON body (none on 304) and the ETag the backend gave it.</summary>
public sealed record StationAnswer(JsonObject? Body, string? ETag, bool NotModified);

/// <summary>
/// Calls the backend for a station: as the signed-in person (registration, with the person's bearer
/// token) or as the station itself (the request signed with the station key, <c>Authorization: Station
/// &lt;JWS&gt;</c>). The base address and the token are asked for on every call.
/// </summary>
public sealed class StationCloudClient
{
    private readonly HttpClient _http;
    private readonly Func<ValueTask<string>> _baseUrl;
    private readonly Func<Task<string?>> _idToken;

    public StationCloudClient(HttpClient http, Func<ValueTask<string>> baseUrl, Func<Task<string?>> idToken)
    {
        _http = http;
        _baseUrl = baseUrl;
        _idToken = idToken;
    }

    /// <summary>A call as the signed-in person; with nobody signed in it goes without a token and the backend refuses it.</summary>
    public async Task<JsonObject> PersonAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var token = await _idToken().ConfigureAwait(false);
        var bytes = body == null ? null : Encoding.UTF8.GetBytes(body.ToJsonString());
        var answer = await SendAsync(method, path, bytes, token == null ? null : new AuthenticationHeaderValue("Bearer", token), null, ct)
            .ConfigureAwait(false);
        return answer.Body ?? new JsonObject();
    }

    /// <summary>
    /// A call as the station, signed over method, path and body. When the backend refuses the station
    /// itself (revoked, unknown key) the station notes it, so it stops acting at once.
    /// </summary>
    public async Task<StationAnswer> StationAsync(KdsStation station, HttpMethod method, string path, JsonObject? body,
        long nowSeconds, string? ifNoneMatch, CancellationToken ct)
    {
        var bytes = body == null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString());
        var jws = station.SignRequest(method.Method, path, bytes, nowSeconds);
        try
        {
            return await SendAsync(method, path, body == null ? null : bytes, new AuthenticationHeaderValue("Station", jws), ifNoneMatch, ct)
                .ConfigureAwait(false);
        }
        catch (StationCloudException e)
        {
            station.Note(e);
            throw;
        }
    }

    private async Task<StationAnswer> SendAsync(HttpMethod method, string path, byte[]? body, AuthenticationHeaderValue? auth,
        string? ifNoneMatch, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, CloudUrl.Of(await _baseUrl().ConfigureAwait(false), path));
        req.Headers.Authorization = auth;
        if (ifNoneMatch != null) req.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        if (body != null)
        {
            // The exact bytes that were hashed into the signature go out, not a re-serialization.
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var etag = res.Headers.ETag?.ToString();
        if (res.StatusCode == HttpStatusCode.NotModified) return new StationAnswer(null, etag, true);
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonObject? json;
        try { json = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { json = null; }
        if (!res.IsSuccessStatusCode)
        {
            var code = json?["error"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "http_" + (int)res.StatusCode;
            throw new StationCloudException((int)res.StatusCode, code, json);
        }
        return new StationAnswer(json, etag, false);
    }
}
