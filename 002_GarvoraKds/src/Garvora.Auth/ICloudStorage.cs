using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Garvora.Auth.Session;

namespace Garvora.Auth;

/// <summary>
/// The backend's documents as the signed-in account: paths under the brand's API base, JSON in and out.
/// A failure is an <see cref="HttpRequestException"/>: with a status code when the backend answered
/// (401 also when nobody is signed in), without one when it could not be reached.
/// </summary>
public interface ICloudStorage
{
    Task<string> GetAsync(string path, CancellationToken ct = default);

    Task<string> PostAsync(string path, string json, CancellationToken ct = default);
}

/// <summary>The storage over HTTP with the session's bearer token.</summary>
public sealed class SessionCloudStorage(SessionManager sessions, HttpClient http) : ICloudStorage
{
    public Task<string> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, ct);

    public Task<string> PostAsync(string path, string json, CancellationToken ct = default) => SendAsync(HttpMethod.Post, path, json, ct);

    private async Task<string> SendAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        var token = await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new HttpRequestException("not signed in", null, HttpStatusCode.Unauthorized);
        using var req = new HttpRequestMessage(method, CloudUrl.Of(sessions.Brand.ApiBase, path));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"{method} {path}: {(int)res.StatusCode} {body}", null, res.StatusCode);
        return body;
    }
}

/// <summary>Joins the backend base (GARVORA_API_BASE) and a route; an unset base is a clear error.</summary>
public static class CloudUrl
{
    public static Uri Of(string apiBase, string path) => apiBase.Length == 0
        ? throw new InvalidOperationException("GARVORA_API_BASE is not set: no backend to reach")
        : new Uri(apiBase.TrimEnd('/') + path);
}
