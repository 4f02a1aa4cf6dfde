/*
 * Sends a JSON announce datagram to one endpoint each interval and answers HTTP snapshot requests
 * on a loopback prefix, both signed with a lowercase hex HMAC-SHA256 of pipe-joined fields. A
 * request gets 401 unless its path, a three-part header, a timestamp within 120 seconds and the
 * MAC all match, and the reply carries its body's MAC. DisposeAsync cancels, closes the listener
 * and the socket, then awaits both loops.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.LanPeer.StandIn;

/// <summary>
/// The stand-in peer: announces itself every interval to one address and answers signed snapshot
/// requests with its fixed orders. Written apart from the app's LAN code, from the wire format alone.
/// </summary>
public sealed class LanPeerStandIn(
    string app, string account, byte[] key, string id, string name, bool cloud, long syncedAtMs, string ordersJson,
    int port, IPEndPoint announceTo, int intervalMs) : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();
    private Task _announce = Task.CompletedTask;
    private Task _serve = Task.CompletedTask;

    public void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/lan/");
        _listener.Start();
        _announce = AnnounceLoopAsync();
        _serve = ServeLoopAsync();
    }

    private static string Mac(byte[] key, string text) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private async Task AnnounceLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var msg = new JsonObject
            {
                ["app"] = app, ["account"] = account, ["id"] = id, ["port"] = port, ["cloud"] = cloud, ["atMs"] = at, ["name"] = name,
                ["mac"] = Mac(key, $"announce|{app}|{account}|{id}|{port}|{(cloud ? 1 : 0)}|{at}|{name}"),
            };
            try
            {
                await _udp.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), announceTo, _stop.Token);
                await Task.Delay(intervalMs, _stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested) { }
            catch (SocketException)
            {
                try { await Task.Delay(intervalMs, _stop.Token); }
                catch (OperationCanceledException) { }
            }
        }
    }

    private async Task ServeLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { break; }
            using var res = ctx.Response;
            // The request must carry "id.atMs.mac" signed with the account's key, within two minutes.
            var parts = ctx.Request.Headers["X-Garvora-Lan"]?.Split('.');
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var ok = ctx.Request.Url?.AbsolutePath == $"/lan/v1/{app}/snapshot" && parts is { Length: 3 }
                     && long.TryParse(parts[1], out var at) && Math.Abs(now - at) <= 120_000
                     && Mac(key, $"snapshot|{app}|{parts[0]}|{at}") == parts[2];
            if (!ok) { res.StatusCode = 401; continue; }
            var body = new JsonObject
            {
                ["id"] = id, ["name"] = name, ["cloud"] = cloud, ["syncedAtMs"] = syncedAtMs, ["orders"] = JsonNode.Parse(ordersJson),
            }.ToJsonString();
            res.Headers["X-Garvora-Lan-Mac"] = Mac(key, body);
            res.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await res.OutputStream.WriteAsync(bytes);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Close();
        _udp.Dispose();
        await Task.WhenAll(_announce, _serve);
    }
}
