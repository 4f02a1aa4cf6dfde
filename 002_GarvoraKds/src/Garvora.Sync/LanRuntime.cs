using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>A terminal of the same account heard on the LAN: where its snapshot is served and whether it reaches the backend.</summary>
public sealed record LanPeer(string Id, string Name, IPEndPoint Http, bool CloudReachable, long SeenAtMs);

/// <summary>
/// The orders as a peer (the bridge) last had them: the backend's orders document, the bridge's name,
/// whether it reached the backend for them, and when it had them (unix ms).
/// </summary>
public sealed record LanSnapshot(string OrdersJson, string BridgeName, bool BridgeCloudReachable, long SyncedAtMs, string PeerId);

/// <summary>
/// The peers heard for the signed-in account. A sign-in or out forgets them all: peers of one account
/// are never asked on another's behalf.
/// </summary>
public sealed class LanRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, LanPeer> _peers = new();

    public LanRegistry(SessionManager sessions) => sessions.Changed += Clear;

    public void Seen(LanPeer peer)
    {
        lock (_gate) _peers[peer.Id] = peer;
    }

    /// <summary>Peers heard within <paramref name="maxAgeMs"/>: those reaching the backend first, then the latest heard.</summary>
    public IReadOnlyList<LanPeer> Fresh(long nowMs, long maxAgeMs)
    {
        lock (_gate)
        {
            return _peers.Values.Where(p => nowMs - p.SeenAtMs <= maxAgeMs)
                .OrderByDescending(p => p.CloudReachable).ThenByDescending(p => p.SeenAtMs).ToList();
        }
    }

    public void Clear()
    {
        lock (_gate) _peers.Clear();
    }
}

/// <summary>
/// The terminal on the LAN: while it holds the account's offline grant it announces itself by UDP on
/// the LAN port, hears the account's other terminals, and serves its orders snapshot over HTTP on the
/// same port (fresh from the backend when it reaches it, else the last it had, kept in the replica
/// folder). A board that can't reach the backend takes a peer's snapshot with
/// <see cref="TakeSnapshotAsync"/>. A revoked grant stops all of it. Settings: <c>GARVORA_LAN_PORT</c>,
/// <c>GARVORA_LAN_BIND</c> (listen address) and <c>GARVORA_LAN_BROADCAST</c> (where announcements go);
/// both addresses default to loopback, so a real LAN is opted into with the LAN's addresses.
/// </summary>
public sealed class LanRuntime
{
    public const int DefaultPort = 47810;

    public const int DefaultIntervalMs = 5000;

    /// <summary>The grant is checked with the backend every this many announcements.</summary>
    private const int GrantEveryTicks = 12;

    /// <summary>Set on the announce loop, so a revocation found there doesn't wait for the loop itself.</summary>
    private static readonly AsyncLocal<bool> InTick = new();

    private readonly object _gate = new();
    private readonly string _app;
    private readonly string _installationId;
    private readonly SessionManager _sessions;
    private readonly OfflineGrantClient _grants;
    private readonly string _replicaDir;
    private readonly int _port;
    private readonly IPAddress _bind;
    private readonly IPAddress _broadcast;
    private readonly string? _name;
    private readonly int _intervalMs;
    private readonly ICoreLog _log;
    private readonly LanRegistry _registry;
    private readonly Func<KdsStation?> _station;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private CancellationTokenSource _cts = new();
    private UdpClient? _udp;
    private HttpListener? _listener;
    private List<Task> _loops = [];
    private bool _stopped;
    private volatile bool _cloud;

    /// <param name="journal">With <paramref name="transport"/>: not used; this terminal relays no writes for peers (they wait in each terminal's own journal).</param>
    /// <param name="replicaDir">Where the last snapshot this terminal served is kept (<see cref="ReplicaDirOf"/>).</param>
    /// <param name="port">The LAN port (UDP and HTTP); null: <c>GARVORA_LAN_PORT</c>, else <see cref="DefaultPort"/>.</param>
    /// <param name="bindAddress">null: <c>GARVORA_LAN_BIND</c>, else loopback.</param>
    /// <param name="broadcastAddress">null: <c>GARVORA_LAN_BROADCAST</c>, else loopback.</param>
    /// <param name="name">The name peers show in the bridge banner; null: the station's name, else the host name.</param>
    /// <param name="intervalMs">Between announcements; null: <see cref="DefaultIntervalMs"/>.</param>
    public LanRuntime(
        string app,
        string installationId,
        SyncJournal? journal,
        ISyncTransport transport,
        SessionManager sessions,
        OfflineGrantClient grants,
        string replicaDir,
        int? port,
        string? bindAddress,
        string? broadcastAddress,
        string? name,
        int? intervalMs,
        LanRegistry registry,
        Func<KdsStation?> station,
        ICoreLog? log)
    {
        _app = app;
        _installationId = installationId;
        _sessions = sessions;
        _grants = grants;
        _replicaDir = replicaDir;
        _port = port ?? (int.TryParse(Environment.GetEnvironmentVariable("GARVORA_LAN_PORT"), out var p) ? p : DefaultPort);
        _bind = Address(bindAddress ?? Environment.GetEnvironmentVariable("GARVORA_LAN_BIND"));
        _broadcast = Address(broadcastAddress ?? Environment.GetEnvironmentVariable("GARVORA_LAN_BROADCAST"));
        _name = name;
        _intervalMs = intervalMs ?? DefaultIntervalMs;
        _registry = registry;
        _station = station;
        _log = log ?? NullCoreLog.Instance;
        Start();
    }

    public static string ReplicaDirOf(LinuxDataDir data) => Path.Combine(data.Root, LocalCopyRuntime.DirName, "lan");

    public static LanRegistry RegistryFor(SessionManager sessions) => new(sessions);

    private string Name => _name ?? _station()?.Binding?.Name ?? Environment.MachineName;

    private long PeerTtlMs => _intervalMs * 6L;

    /// <summary>
    /// A peer's snapshot for a board that can't reach the backend: from a peer that reaches it if one
    /// answers, else the latest heard; null when LAN is stopped, there is no grant, or no peer answers.
    /// </summary>
    public async Task<LanSnapshot?> TakeSnapshotAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_stopped) return null;
        }

        if (_grants.Current is not { } grant) return null;
        var key = grant.Key();
        foreach (var peer in _registry.Fresh(NowMs(), PeerTtlMs))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"http://{peer.Http}{LanWire.SnapshotPath(_app)}");
                req.Headers.TryAddWithoutValidation(LanWire.AuthHeader, LanWire.Auth(key, _app, _installationId, NowMs()));
                using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) continue;
                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var mac = res.Headers.TryGetValues(LanWire.MacHeader, out var v) ? v.FirstOrDefault() : null;
                if (!LanWire.Verify(key, body, mac))
                {
                    _log.Warn("lan", "snapshot of " + peer.Name + " not signed with the account's key");
                    continue;
                }

                var o = JsonNode.Parse(body)!.AsObject();
                return new LanSnapshot(o["orders"]!.AsObject().ToJsonString(), o["name"]?.GetValue<string>() ?? peer.Name,
                    o["cloud"]?.GetValue<bool>() ?? false, o["syncedAtMs"]!.GetValue<long>(), peer.Id);
            }
            catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException
                                          || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                _log.Warn("lan", "no snapshot from " + peer.Name + ": " + e.Message);
            }
        }

        return null;
    }

    /// <summary>The backend revoked the grant: LAN stops, and its key and replica go.</summary>
    public Task RevokedAsync()
    {
        _log.Warn("lan", "offline grant revoked: LAN stopped");
        return StopAsync(true);
    }

    /// <summary>Starts again after a stop (the next person signed in); does nothing while it runs.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (!_stopped) return;
            _stopped = false;
            _cts = new CancellationTokenSource();
        }

        Start();
    }

    /// <summary>Stops announcing, hearing and serving; <paramref name="revoked"/> also drops the grant and the replica.</summary>
    public async Task StopAsync(bool revoked)
    {
        List<Task> loops;
        lock (_gate)
        {
            _stopped = true;
            loops = _loops;
            _loops = [];
        }

        _cts.Cancel();
        _udp?.Dispose();
        try
        {
            _listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        if (!InTick.Value)
        {
            try
            {
                await Task.WhenAll(loops).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Warn("lan", "LAN loop ended with an error", e);
            }
        }

        _registry.Clear();
        if (!revoked) return;
        _grants.Forget();
        try
        {
            if (Directory.Exists(_replicaDir)) Directory.Delete(_replicaDir, true);
        }
        catch (IOException e)
        {
            _log.Warn("lan", "replica not removed", e);
        }
    }

    private static IPAddress Address(string? text) => string.IsNullOrWhiteSpace(text) ? IPAddress.Loopback : IPAddress.Parse(text);

    private void Start()
    {
        try
        {
            _udp = new UdpClient(new IPEndPoint(_bind, _port)) { EnableBroadcast = true };
            _listener = new HttpListener();
            var host = _bind.Equals(IPAddress.Any) || _bind.Equals(IPAddress.IPv6Any) ? "+" : new IPEndPoint(_bind, 0).ToString()[..^2];
            _listener.Prefixes.Add($"http://{host}:{_port}/lan/");
            _listener.Start();
        }
        catch (Exception e) when (e is SocketException or HttpListenerException)
        {
            // Another program on the port, or an address not here: the board works without LAN.
            _log.Warn("lan", $"LAN port {_port} not opened: {e.Message}");
            _udp?.Dispose();
            _stopped = true;
            return;
        }

        _loops = [Task.Run(TickLoopAsync), Task.Run(ReceiveLoopAsync), Task.Run(ServeLoopAsync)];
    }

    private async Task TickLoopAsync()
    {
        InTick.Value = true;
        var ct = _cts.Token;
        for (var tick = 0; !ct.IsCancellationRequested; tick++)
        {
            try
            {
                if (tick % GrantEveryTicks == 0)
                {
                    await _grants.RefreshAsync(ct).ConfigureAwait(false);
                    if (_grants.CloudReachable is { } reach) _cloud = reach;
                }

                if (_grants.Current is { } g && !ct.IsCancellationRequested)
                {
                    var msg = LanWire.Announce(g.Key(), _app, g.AccountId, _installationId, _port, _cloud, NowMs(), Name);
                    await _udp!.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), new IPEndPoint(_broadcast, _port), ct).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log.Warn("lan", "announce failed: " + e.Message);
            }
            catch (Exception)
            {
                break;
            }

            try
            {
                await Task.Delay(_intervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try
            {
                r = await _udp!.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException || ct.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                continue;
            }

            Heard(r.Buffer, r.RemoteEndPoint);
        }
    }

    /// <summary>Takes an announcement of the same app and account, signed with the grant's key and fresh; drops anything else.</summary>
    private void Heard(byte[] datagram, IPEndPoint from)
    {
        if (_grants.Current is not { } g) return;
        try
        {
            var o = JsonNode.Parse(datagram)!.AsObject();
            string app = (string)o["app"]!, account = (string)o["account"]!, id = (string)o["id"]!, name = (string)o["name"]!;
            int port = (int)o["port"]!;
            bool cloud = (bool)o["cloud"]!;
            long atMs = (long)o["atMs"]!;
            if (id == _installationId || app != _app || account != g.AccountId || !LanWire.Fresh(atMs, NowMs())) return;
            if (!LanWire.Verify(g.Key(), LanWire.AnnounceText(app, account, id, port, cloud, atMs, name), (string?)o["mac"])) return;
            _registry.Seen(new LanPeer(id, name, new IPEndPoint(from.Address, port), cloud, NowMs()));
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException or FormatException or ArgumentException)
        {
            // Not a Garvora announcement: the port is open to anything on the LAN.
        }
    }

    private async Task ServeLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener!.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            if (ctx.Request.HttpMethod != "GET" || ctx.Request.Url?.AbsolutePath != LanWire.SnapshotPath(_app))
            {
                res.StatusCode = 404;
                return;
            }

            if (_grants.Current is not { } g || !LanWire.VerifyAuth(g.Key(), _app, ctx.Request.Headers[LanWire.AuthHeader], NowMs()))
            {
                res.StatusCode = 401;
                return;
            }

            if (await OwnSnapshotAsync(g.AccountId).ConfigureAwait(false) is not { } own)
            {
                res.StatusCode = 404;
                return;
            }

            var body = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["id"] = _installationId,
                ["name"] = Name,
                ["cloud"] = own.Cloud,
                ["syncedAtMs"] = own.SyncedAtMs,
                ["orders"] = JsonNode.Parse(own.Orders),
            }.ToJsonString());
            res.Headers[LanWire.MacHeader] = LanWire.Mac(g.Key(), Encoding.UTF8.GetString(body));
            res.ContentType = "application/json";
            res.ContentLength64 = body.Length;
            await res.OutputStream.WriteAsync(body).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Warn("lan", "snapshot not served: " + e.Message);
            try
            {
                res.StatusCode = 500;
            }
            catch (InvalidOperationException)
            {
                // The answer had begun; closing it cut short is all that is left.
            }
        }
        finally
        {
            try
            {
                res.Close();
            }
            catch (Exception)
            {
                // The peer went away mid-answer.
            }
        }
    }

    /// <summary>This terminal's orders for a peer: fresh from the backend as the signed-in person, else the replica of the last ones.</summary>
    private async Task<(string Orders, bool Cloud, long SyncedAtMs)?> OwnSnapshotAsync(string account)
    {
        var file = Path.Combine(_replicaDir, LocalCopy.Hash(account) + ".json");
        if (await _sessions.CurrentIdTokenAsync(_cts.Token).ConfigureAwait(false) is { } token)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, CloudUrl.Of(_sessions.Brand.ApiBase, $"/v1/{_app}/orders"));
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var res = await _http.SendAsync(req, _cts.Token).ConfigureAwait(false);
                _cloud = res.IsSuccessStatusCode;
                if (res.IsSuccessStatusCode)
                {
                    var orders = await res.Content.ReadAsStringAsync(_cts.Token).ConfigureAwait(false);
                    var at = NowMs();
                    LocalCopy.CreateUserOnly(_replicaDir);
                    File.WriteAllText(file + ".tmp", new JsonObject { ["syncedAtMs"] = at, ["orders"] = orders }.ToJsonString());
                    File.Move(file + ".tmp", file, true);
                    return (orders, true, at);
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                _cloud = false;
            }
        }

        if (!File.Exists(file)) return null;
        var saved = JsonNode.Parse(await File.ReadAllTextAsync(file).ConfigureAwait(false))!;
        return ((string)saved["orders"]!, false, (long)saved["syncedAtMs"]!);
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
