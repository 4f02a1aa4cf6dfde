using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Support;
using Garvora.Sync;

namespace Garvora.Kds.Repo;

/// <summary>The orders document as read (<c>{version, orders:[...]}</c>); <see cref="Live"/> false when the
/// backend couldn't be reached and the storage answered instead (e.g. from a local copy).</summary>
public sealed record KdsOrdersRead(JsonObject Doc, bool Live);

/// <summary>
/// The account's orders list, fetched as the list auth says, conditionally: the last answer and its
/// ETag are kept in the cache per account, so an unchanged list costs a bodiless 304 on every change
/// notice.
/// </summary>
public sealed class OrdersLiveList(KdsStationAccount account, IOrdersListAuth auth, AuthCache cache, HttpClient http, ICoreLog log)
{
    public async Task<JsonObject> FetchAsync(CancellationToken ct = default)
    {
        var token = await auth.TokenAsync(ct).ConfigureAwait(false);
        var who = await account.AccountIdAsync(ct).ConfigureAwait(false);
        if (token == null || who == null) throw new HttpRequestException("not signed in", null, HttpStatusCode.Unauthorized);
        var key = "orders:" + who;
        var cached = cache.Read(key);
        var (etag, body) = cached?.Split('\n', 2) is [var t, var b] ? (t, b) : (null, null);
        using var req = new HttpRequestMessage(HttpMethod.Get, CloudUrl.Of(auth.ApiBase, KdsRoutes.Orders));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (etag is { Length: > 0 } && body != null) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.StatusCode == HttpStatusCode.NotModified && body != null) return JsonNode.Parse(body)!.AsObject();
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"GET {KdsRoutes.Orders}: {(int)res.StatusCode} {text}", null, res.StatusCode);
        var doc = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("orders answer is not an object");
        try { cache.Write(key, (res.Headers.ETag?.ToString() ?? "") + "\n" + text); }
        catch (IOException x) { log.Warn("orders", "orders cache not written", x); }
        return doc;
    }
}

/// <summary>Reads the orders of the account the board works for.</summary>
public sealed class OrdersRepository(ICloudStorage storage, KdsStationAccount account, OrdersLiveList live)
{
    public static OrdersLiveList CreateLiveList(ICloudStorage storage, KdsStationAccount account, IOrdersListAuth auth,
        AuthCache cache, HttpClient http, ICoreLog log) => new(account, auth, cache, http, log);

    /// <summary>
    /// The orders, live when the backend answers. When it can't be reached, the storage is asked
    /// instead (a storage that keeps a copy answers from it); failing that, the first error stands.
    /// </summary>
    public async Task<KdsOrdersRead> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var doc = await live.FetchAsync(ct).ConfigureAwait(false);
            // The live list reads past the storage (by ETag); a storage keeping a local copy keeps this answer too.
            if (storage is CopyingStorage copying) await copying.KeepAsync(KdsRoutes.Orders, doc.ToJsonString(), ct).ConfigureAwait(false);
            return new KdsOrdersRead(doc, true);
        }
        catch (Exception e) when (CopyingStorage.Unreachable(e, ct))
        {
            try
            {
                return new KdsOrdersRead(JsonNode.Parse(await storage.GetAsync(KdsRoutes.Orders, ct).ConfigureAwait(false))!.AsObject(), false);
            }
            catch (HttpRequestException)
            {
                throw e;
            }
        }
    }
}

/// <summary>The backend's routes the repositories read.</summary>
public static class KdsRoutes
{
    public const string Orders = "/v1/kds/orders";
    public const string Menu = "/v1/kds/menu";
    public const string Settings = "/v1/kds/settings";
    public const string Locations = "/v1/locations";
}
