using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// What terminals of one account say to each other on the LAN, every message signed with the
/// account's LAN key from the offline grant (HMAC-SHA256, hex), so only terminals holding a grant of
/// that account are heard or answered.
/// <list type="bullet">
/// <item>Announce (UDP datagram to the discovery port): <c>{app, account, id, port, cloud, atMs, name, mac}</c>,
/// mac over <c>announce|app|account|id|port|cloud(1/0)|atMs|name</c>.</item>
/// <item>Snapshot (HTTP <c>GET /lan/v1/{app}/snapshot</c> to the announced port): header
/// <c>X-Garvora-Lan: id.atMs.mac</c>, mac over <c>snapshot|app|id|atMs</c>; answer
/// <c>{id, name, cloud, syncedAtMs, orders}</c> with header <c>X-Garvora-Lan-Mac</c> over the body.</item>
/// </list>
/// </summary>
public static class LanWire
{
    public const string AuthHeader = "X-Garvora-Lan";

    public const string MacHeader = "X-Garvora-Lan-Mac";

    /// <summary>How far a message's time may be from the receiver's clock (replays, clock drift).</summary>
    public const long MaxSkewMs = 120_000;

    public static string SnapshotPath(string app) => "/lan/v1/" + app + "/snapshot";

    public static string Mac(byte[] key, string text) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public static bool Verify(byte[] key, string text, string? mac) =>
        mac != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(key, text)), Encoding.ASCII.GetBytes(mac));

    public static bool Fresh(long atMs, long nowMs) => Math.Abs(nowMs - atMs) <= MaxSkewMs;

    /// <summary>The name goes last: it is the one free text, so the fields before it can't shift.</summary>
    public static string AnnounceText(string app, string account, string id, int port, bool cloud, long atMs, string name) =>
        $"announce|{app}|{account}|{id}|{port}|{(cloud ? 1 : 0)}|{atMs}|{name}";

    public static JsonObject Announce(byte[] key, string app, string account, string id, int port, bool cloud, long atMs, string name) => new()
    {
        ["app"] = app,
        ["account"] = account,
        ["id"] = id,
        ["port"] = port,
        ["cloud"] = cloud,
        ["atMs"] = atMs,
        ["name"] = name,
        ["mac"] = Mac(key, AnnounceText(app, account, id, port, cloud, atMs, name)),
    };

    public static string AuthText(string app, string id, long atMs) => $"snapshot|{app}|{id}|{atMs}";

    public static string Auth(byte[] key, string app, string id, long atMs) => $"{id}.{atMs}.{Mac(key, AuthText(app, id, atMs))}";

    /// <summary>Whether a snapshot request's header is signed with this key and fresh.</summary>
    public static bool VerifyAuth(byte[] key, string app, string? header, long nowMs)
    {
        var parts = header?.Split('.');
        return parts is { Length: 3 } && long.TryParse(parts[1], out var atMs) && Fresh(atMs, nowMs)
               && Verify(key, AuthText(app, parts[0], atMs), parts[2]);
    }
}
