using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Cloud;
using Garvora.LanPeer.StandIn;
using Garvora.Platform.Linux;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Offline;

[Collection("cloud")]
public sealed class OfflineTests
{
    private static readonly ICoreLog Log = NullCoreLog.Instance;

    private static SessionLocalCopy Copy(CloudEnv env, AuthServices auth) =>
        LocalCopyRuntime.Port(LocalCopyRuntime.Open(new LinuxDataDir(env.Data), null, Log), auth.Sessions, Log);

    private static OrdersRepository Orders(AuthServices auth, ICloudStorage storage)
    {
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);
        return new OrdersRepository(storage, account,
            OrdersRepository.CreateLiveList(storage, account, new SessionOrdersListAuth(auth.Sessions), auth.Cache, auth.Http, Log));
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
        Assert.True(await done());
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>This terminal's LAN as KdsHost builds it (loopback, a free port, quick ticks).</summary>
    private static (LanRuntime Lan, OfflineGrantClient Grants) Lan(CloudEnv env, AuthServices auth, int port)
    {
        LanRuntime? lan = null;
        var grants = new OfflineGrantClient(
            new SecretOfflineGrantStore(auth.Secrets, "offline-grant"),
            () => ValueTask.FromResult(auth.Sessions.Brand.ApiBase),
            async () => await auth.Sessions.CurrentIdTokenAsync(),
            () => "term-1",
            null, null, null,
            async () => { if (lan != null) await lan.RevokedAsync(); });
        lan = new LanRuntime("kds", "term-1", null, new SignalsTransport(auth.Storage, "kds", "1", () => "term-1"), auth.Sessions, grants,
            LanRuntime.ReplicaDirOf(new LinuxDataDir(env.Data)), port, null, null, "Grill terminal", 100,
            LanRuntime.RegistryFor(auth.Sessions), () => null, Log);
        return (lan, grants);
    }

    /// <summary>Another terminal of the account: its own grant from the backend, announcing to this one's port.</summary>
    private static async Task<LanPeerStandIn> PeerAsync(CloudEnv env, AuthServices auth, int lanPort, long syncedAtMs, string orders)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        using var res = await http.PostAsync(env.BaseUrl + "/v1/offline-grants", new StringContent("""{"installationId":"peer-1"}""", null, "application/json"));
        var grant = JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
        var peer = new LanPeerStandIn("kds", (string)grant["accountId"]!, Convert.FromBase64String((string)grant["lanKey"]!), "peer-1",
            "Bar terminal", true, syncedAtMs, orders, FreePort(), new IPEndPoint(IPAddress.Loopback, lanPort), 50);
        peer.Start();
        return peer;
    }

    /// <summary>The board as KdsHost hands it its deps, reading from <paramref name="orders"/> (no live socket).</summary>
    private static KdsBoard Board(CloudEnv env, SyncRuntime sync, KdsLiveSocket socket, Func<CancellationToken, Task<JsonObject>> orders, LanRuntime? lan) =>
        new(new KdsBoardDeps
        {
            Sink = sync.Signals, Prefs = new KdsPrefs(Path.Combine(env.Root, "prefs.json")), Socket = socket,
            MySub = () => Task.FromResult<string?>("owner-1"), CloudWsEnabled = () => false, Lan = lan,
        }, new KdsBoardSources(orders, _ => Task.FromResult<IReadOnlyList<KdsLocation>>([new KdsLocation("loc-center", "Center", [])]),
            _ => Task.FromResult(new JsonObject()), _ => Task.FromResult(new JsonObject())));

    [Fact]
    public async Task LocalCopyServesLastOrdersWhileBackendIsDownAndQueuedWritesGoOutWhenBack()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var online = await Orders(auth, new CopyingStorage(auth.Storage, Copy(env, auth))).LoadAsync();
        Assert.Null(CopyingStorage.CopySavedAtMs(online.Doc));
        await env.DownAsync();

        // The app starts again while the backend is down: the session restored binds the copy on its first read.
        var (again, _) = env.Auth();
        var storage = new CopyingStorage(again.Storage, Copy(env, again));
        var orders = Orders(again, storage);
        var offline = await orders.LoadAsync();
        Assert.False(offline.Live);
        Assert.InRange(CopyingStorage.CopySavedAtMs(offline.Doc)!.Value, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal(online.Doc["orders"]!.ToJsonString(), offline.Doc["orders"]!.ToJsonString());
        // Nothing was kept of a document never read: its failure stands.
        await Assert.ThrowsAsync<HttpRequestException>(() => storage.GetAsync(KdsRoutes.Menu));

        // The board comes up with those orders, aged by when they were saved (the stale banner's clock).
        using var sync = new SyncRuntime("kds", new LinuxDataDir(env.Data), again.Storage, again.Sessions, "1.0.0", null, null, null, null, null, null, null, 100, null);
        await using (var socket = KdsLiveSocket.ForSession(again.Sessions, null, Log))
        await using (var board = Board(env, sync, socket, async ct => (await orders.LoadAsync(ct)).Doc, null))
        {
            await Until(() => Task.FromResult(board.Ui.LastSyncAt != null));
            Assert.Equal((CopyingStorage.CopySavedAtMs(offline.Doc), null, KdsFeedSource.Cloud), (board.Ui.LastSyncAt, board.Ui.Error, board.Ui.Source));
            Assert.NotEmpty(board.Ui.Tickets);
        }

        sync.Signals.Send(SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "ready" }, "o-201", "o-201-1"));
        Assert.False(await sync.Engine!.FlushAsync());
        await env.UpAsync();
        await Until(() => Task.FromResult(sync.Journal!.Pending().Count == 0));
        var fresh = await orders.LoadAsync();
        Assert.True(fresh.Live);
        Assert.Null(CopyingStorage.CopySavedAtMs(fresh.Doc));
        Assert.Contains("\"ready\"", fresh.Doc["orders"]!.AsArray().First(o => (string)o!["id"]! == "o-201")!.ToJsonString());
    }

    [Fact]
    public async Task PeerSnapshotReachesBoardWithBridgeInfoAndSignOutLeavesNoCopy()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var copy = Copy(env, auth);
        await copy.BindCurrentAsync();
        var orders = await new CopyingStorage(auth.Storage, copy).GetAsync(KdsRoutes.Orders);
        var port = FreePort();
        var (lan, grants) = Lan(env, auth, port);
        await Until(() => Task.FromResult(grants.Current != null));
        var syncedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000;
        await using var peer = await PeerAsync(env, auth, port, syncedAt, orders);
        await Until(async () => await lan.TakeSnapshotAsync() != null);

        // The board can't reach the backend: it takes the peer's snapshot, with the bridge banner's facts.
        using var sync = new SyncRuntime("kds", new LinuxDataDir(env.Data), auth.Storage, auth.Sessions, "1.0.0", null, null, null, null, null, null, null, 100, null);
        await using var socket = KdsLiveSocket.ForSession(auth.Sessions, null, Log);
        await using (var board = Board(env, sync, socket, _ => Task.FromException<JsonObject>(new HttpRequestException("unreachable")), lan))
        {
            await Until(() => Task.FromResult(board.Ui.Source == KdsFeedSource.Snapshot));
            Assert.Equal(("Bar terminal", true, syncedAt, null), (board.Ui.BridgeName, board.Ui.BridgeCloudReachable, board.Ui.LastSyncAt, board.Ui.Error));
            Assert.NotEmpty(board.Ui.Tickets);
        }

        // This terminal serves its own orders to the account's peers: fresh while it reaches the backend,
        // the replica once it doesn't; a request not signed with the account's key gets nothing.
        var key = grants.Current!.Key();
        using var http = new HttpClient();
        async Task<HttpResponseMessage> Ask(byte[] k)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{LanWire.SnapshotPath("kds")}");
            req.Headers.Add(LanWire.AuthHeader, LanWire.Auth(k, "kds", "peer-1", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            return await http.SendAsync(req);
        }

        Assert.Equal(HttpStatusCode.Unauthorized, (await Ask(new byte[32])).StatusCode);
        var served = JsonNode.Parse(await (await Ask(key)).Content.ReadAsStringAsync())!;
        Assert.Equal(("Grill terminal", true), ((string)served["name"]!, (bool)served["cloud"]!));
        await env.DownAsync();
        var cut = JsonNode.Parse(await (await Ask(key)).Content.ReadAsStringAsync())!;
        Assert.Equal((false, (long)served["syncedAtMs"]!), ((bool)cut["cloud"]!, (long)cut["syncedAtMs"]!));

        // Sign-out as KdsHost does it: LAN stops, the session goes, the copy (with the LAN replica) is purged.
        await lan.StopAsync(false);
        await auth.Gateway.SignOutAsync();
        copy.Copy.PurgeAll();
        Assert.False(Directory.Exists(Path.Combine(env.Data, LocalCopyRuntime.DirName)));
        Assert.Null(await lan.TakeSnapshotAsync());
    }

    [Fact]
    public async Task RevokedGrantStopsLan()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var port = FreePort();
        var (lan, grants) = Lan(env, auth, port);
        await Until(() => Task.FromResult(grants.Current != null));
        await using var peer = await PeerAsync(env, auth, port, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), """{"version":1,"orders":[]}""");
        await Until(async () => await lan.TakeSnapshotAsync() != null);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        (await http.PostAsync($"{env.BaseUrl}/v1/offline-grants/{grants.Current!.GrantId}/revoke", null)).EnsureSuccessStatusCode();

        // The next check finds the revocation; the backend gives this terminal no new grant either.
        Assert.Null(await grants.RefreshAsync());
        Assert.Null(await grants.RefreshAsync());
        Assert.Null(auth.Secrets.Read("offline-grant"));
        Assert.Null(await lan.TakeSnapshotAsync());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}{LanWire.SnapshotPath("kds")}"));
    }
}
