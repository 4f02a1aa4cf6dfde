/*
 * Runs the KDS against a local backend that CloudEnv can take down and bring back. The tests check
 * offline behaviour: orders served from the copy CopyingStorage saves, writes queued in the sync
 * journal and sent on return, the stale age after a drop, queued writes surviving a restart, LAN
 * snapshots over signed HTTP, sign-out purging the copy, and a revoked grant stopping the LAN. The
 * helpers assemble the parts as KdsHost does. A "restart" is a fresh AuthServices from env.Auth()
 * over the same data directory, so only what reached disk survives. The "cloud" collection keeps
 * these tests from running in parallel with others in it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Board;
using Garvora.Kds.Tests.Cloud;
using Garvora.LanPeer.StandIn;
using Garvora.Platform.Linux;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Offline;

[Collection("cloud")]
public sealed class OfflineTests
{
    private static readonly ICoreLog Log = NullCoreLog.Instance;

    /// <summary>
    /// Opens the local copy under the data directory and binds it to the session. Every call over
    /// the same env reads the same files, which is how a restarted board sees what an earlier one
    /// saved.
    /// </summary>
    private static SessionLocalCopy Copy(CloudEnv env, AuthServices auth) =>
        LocalCopyRuntime.Port(LocalCopyRuntime.Open(env.Layout.Data, null, Log), auth.Sessions, Log);

    private static OrdersRepository Orders(AuthServices auth, ICloudStorage storage)
    {
        // The station account gets delegates returning null and false, the same ones Board uses.
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);
        return new OrdersRepository(storage, account,
            OrdersRepository.CreateLiveList(storage, account, new SessionOrdersListAuth(auth.Sessions), auth.Cache, auth.Http, Log));
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        // Polls up to 100 times, 50 ms apart (about 5 s), then asserts once more, so a condition
        // that never holds fails as an assertion instead of hanging.
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
        Assert.True(await done());
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped so the port can be
        // reused by the code under test.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>This terminal's LAN as KdsHost builds it (loopback, a free port, quick ticks).</summary>
    private static (LanRuntime Lan, OfflineGrantClient Grants) Lan(CloudEnv env, AuthServices auth, int port)
    {
        // Declared before the grant client because its revocation callback must reach the
        // LanRuntime created after it. The null check ignores a revocation that arrives before
        // then.
        LanRuntime? lan = null;
        var grants = new OfflineGrantClient(
            new SecretOfflineGrantStore(auth.Secrets, "offline-grant"),
            () => ValueTask.FromResult(auth.Sessions.Brand.ApiBase),
            async () => await auth.Sessions.CurrentIdTokenAsync(),
            () => "term-1",
            null, null, null,
            async () => { if (lan != null) await lan.RevokedAsync(); });
        // The LAN listens on the given loopback port under the name "Grill terminal", which the
        // snapshot served to peers reports back.
        lan = new LanRuntime("kds", "term-1", null, new SignalsTransport(auth.Storage, "kds", "1", () => "term-1"), auth.Sessions, grants,
            LanRuntime.ReplicaDirOf(env.Layout.Data), port, null, null, "Grill terminal", 100,
            LanRuntime.RegistryFor(auth.Sessions), () => null, Log);
        return (lan, grants);
    }

    /// <summary>Another terminal's grant of the same account, fetched from the backend as it would.</summary>
    private static async Task<JsonNode> PeerGrantAsync(CloudEnv env, AuthServices auth)
    {
        using var http = new HttpClient();
        // Fetches a grant for installation "peer-1" with this session's token. Peer and Ask use
        // the same installation id, so the grant and the signed requests agree.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        using var res = await http.PostAsync(env.BaseUrl + "/v1/offline-grants", new StringContent("""{"installationId":"peer-1"}""", null, "application/json"));
        return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
    }

    /// <summary>That terminal on the LAN, announcing to this one's port.</summary>
    private static LanPeerStandIn Peer(JsonNode grant, int lanPort, long syncedAtMs, string orders)
    {
        // The peer takes the grant's accountId and base64 lanKey, so it signs with the same
        // account key. It listens on its own free port and announces to this terminal's LAN port.
        var peer = new LanPeerStandIn("kds", (string)grant["accountId"]!, Convert.FromBase64String((string)grant["lanKey"]!), "peer-1",
            "Bar terminal", true, syncedAtMs, orders, FreePort(), new IPEndPoint(IPAddress.Loopback, lanPort), 50);
        peer.Start();
        return peer;
    }

    /// <summary>The board as KdsHost builds it: every repository over the copying storage, no live socket.</summary>
    private static KdsBoard Board(CloudEnv env, AuthServices auth, SyncRuntime sync, KdsLiveSocket socket, LanRuntime? lan)
    {
        // Every repository shares one CopyingStorage, so whatever the board reads online is saved
        // into the copy. CloudWsEnabled false keeps the cloud websocket off.
        var storage = new CopyingStorage(auth.Storage, Copy(env, auth));
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);
        return new KdsBoard(new KdsBoardDeps
        {
            Orders = Orders(auth, storage),
            Locations = new LocationsRepository(storage, account, auth.StaffScope),
            Menu = new KitchenMenuRepository(storage, account),
            Settings = new KdsSettingsRepository(storage, account),
            Sink = sync.Signals, Prefs = new KdsPrefs(Path.Combine(env.Root, "prefs.json")), Socket = socket,
            MySub = () => auth.Sessions.CurrentUserSubAsync(), CloudWsEnabled = () => false, Lan = lan,
        });
    }

    /// <summary>A board online reads everything once (into the copy), then the backend stops and the app starts again.</summary>
    private static async Task<(AuthServices Again, long SavedAfter)> ReadOnlineThenRestartDownAsync(CloudEnv env, AuthServices auth, SyncRuntime sync, KdsLiveSocket socket)
    {
        // Taken before the online board starts, so the copy's save time falls after it; this gives
        // the lower bound checked after the restart.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Waits for both a sync time and loaded locations, so the copy holds orders and locations.
        // The board is disposed before the backend goes down, so nothing later can refresh it.
        await using (var online = Board(env, auth, sync, socket, null))
            await Until(() => Task.FromResult(online.Ui is { LastSyncAt: not null, Locations.Count: > 0 }));
        await env.DownAsync();
        // A fresh AuthServices restores the saved session, as a new app start would.
        return (env.Auth().Services, before);
    }

    [Fact]
    public async Task LocalCopyServesLastOrdersWhileBackendIsDownAndQueuedWritesGoOutWhenBack()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        using var sync = new SyncRuntime("kds", env.Layout.Data, auth.Storage, auth.Sessions, "1.0.0", null, null, null, null, null, null, null, 100, null);
        await using var socket = KdsLiveSocket.ForSession(auth.Sessions, null, Log);
        var (again, before) = await ReadOnlineThenRestartDownAsync(env, auth, sync, socket);

        // The session restored binds the copy on the first read: the board shows the saved orders, aged by
        // their save time (so the stale banner comes, not an error).
        await using (var board = Board(env, again, sync, socket, null))
        {
            await Until(() => Task.FromResult(board.Ui.LastSyncAt != null));
            Assert.InRange(board.Ui.LastSyncAt!.Value, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // No error and a Cloud source: the copy replays the cloud reads, and all four orders
            // seen online reappear.
            Assert.Equal((null, KdsFeedSource.Cloud, 4), (board.Ui.Error, board.Ui.Source, board.Ui.Tickets.Select(t => t.OrderId).Distinct().Count()));
        }

        // Queues an item-state write for order o-201. FlushAsync returns false while the backend
        // is down, so the write stays in the journal.
        sync.Signals.Send(SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "ready" }, "o-201", "o-201-1"));
        Assert.False(await sync.Engine!.FlushAsync());
        await env.UpAsync();
        // After the backend returns, the sync engine drains the journal on its own; only then is
        // the backend's state read.
        await Until(() => Task.FromResult(sync.Journal!.Pending().Count == 0));
        var fresh = await Orders(again, new CopyingStorage(again.Storage, Copy(env, again))).LoadAsync();
        // Live true with no copy save time proves this document came from the backend, not from
        // the copy, and it carries the queued "ready" state.
        Assert.True(fresh.Live);
        Assert.Null(CopyingStorage.CopySavedAtMs(fresh.Doc));
        Assert.Contains("\"ready\"", fresh.Doc["orders"]!.AsArray().First(o => (string)o!["id"]! == "o-201")!.ToJsonString());
    }

    [Fact]
    public async Task AfterADropTheStaleAgeCountsFromTheLastConfirmation()
    {
        await using var env = await CloudEnv.StartAsync();
        await using var host = KdsHost.Create(env.Layout, await env.SignedInAsync(), Log);
        await Until(() => Task.FromResult(host.Board.Ui.LastSyncAt != null));
        var loaded = host.Board.Ui.LastSyncAt;
        // The open socket vouches for the loaded orders at the board's next tick, after the copy was saved.
        await BoardEnv.Until(() => host.Board.Ui is { LiveFeed: true } ui && ui.LastSyncAt > loaded + 2000);
        var confirmed = host.Board.Ui.LastSyncAt;
        await env.DownAsync();
        // A reload with the backend down must not move the sync time back to the copy's save time.
        host.Board.RetryLoad();
        // Waits at most 1.5 s for any change; the assertion then requires that LastSyncAt still
        // equals the confirmation time.
        var end = Environment.TickCount64 + 1500;
        await Until(() => Task.FromResult(host.Board.Ui.LastSyncAt != confirmed || Environment.TickCount64 > end));
        Assert.Equal(confirmed, host.Board.Ui.LastSyncAt);
    }

    [Fact]
    public async Task WritesQueuedOfflineStillShowAfterARestart()
    {
        await using var env = await CloudEnv.StartAsync();
        await using (var host = KdsHost.Create(env.Layout, await env.SignedInAsync(), Log))
        {
            await Until(() => Task.FromResult(host.Board.Ui.Tickets.Count > 0));
            await env.DownAsync();
            var ticket = host.Board.Ui.Tickets.Single(t => t.OrderId == "o-102");
            // Advancing an item while offline queues a journal write; disposing the host at the
            // end of the block stands for the app closing.
            host.Board.AdvanceItem(ticket, ticket.Items[0]);
        }

        // Started again, still offline: the board reads its copy and lays the journal's write over it.
        await using var again = KdsHost.Create(env.Layout, env.Auth().Services, Log);
        // The queued write survived the restart on disk. Once tickets load, it is laid over the
        // copy: the item shows as Cooking and its order is listed as unconfirmed.
        Assert.Single(again.Sync.Journal!.Pending());
        await Until(() => Task.FromResult(again.Board.Ui.Tickets.Count > 0));
        Assert.Equal(KitchenState.Cooking, again.Board.Ui.Tickets.Single(t => t.OrderId == "o-102").Items[0].State);
        Assert.Contains("o-102", again.Board.Ui.UnconfirmedOrderIds);
    }

    [Fact]
    public async Task PeerSnapshotReachesBoardWithBridgeInfoAndSignOutLeavesNoCopy()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        // Fetched while online; the peer later serves these orders as its snapshot.
        var orders = await auth.Storage.GetAsync(KdsRoutes.Orders);
        var peerGrant = await PeerGrantAsync(env, auth);
        var port = FreePort();
        var (lan, grants) = Lan(env, auth, port);
        await Until(() => Task.FromResult(grants.Current != null));

        // This terminal serves its own orders to the account's peers: fresh while it reaches the backend,
        // the replica once it doesn't; a request not signed with the account's key gets nothing.
        var key = grants.Current!.Key();
        using var http = new HttpClient();
        async Task<JsonNode> Ask(byte[] k, HttpStatusCode expect = HttpStatusCode.OK)
        {
            // Signs each request for installation "peer-1" with the given key and the current time
            // in ms. An empty body is parsed as "{}", so a 401 with no body still parses.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{LanWire.SnapshotPath("kds")}");
            req.Headers.Add(LanWire.AuthHeader, LanWire.Auth(k, "kds", "peer-1", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            using var res = await http.SendAsync(req);
            Assert.Equal(expect, res.StatusCode);
            return JsonNode.Parse(await res.Content.ReadAsStringAsync() is { Length: > 0 } b ? b : "{}")!;
        }

        // A key other than the account's gets 401; the account key gets this terminal's name with
        // cloud true.
        await Ask(new byte[32], HttpStatusCode.Unauthorized);
        var served = await Ask(key);
        Assert.Equal(("Grill terminal", true), ((string)served["name"]!, (bool)served["cloud"]!));

        using var sync = new SyncRuntime("kds", env.Layout.Data, auth.Storage, auth.Sessions, "1.0.0", null, null, null, null, null, null, null, 100, null);
        await using var socket = KdsLiveSocket.ForSession(auth.Sessions, null, Log);
        var (again, _) = await ReadOnlineThenRestartDownAsync(env, auth, sync, socket);
        // With the backend down, the served snapshot turns to the replica: cloud is false and
        // syncedAtMs stays at the value served while online.
        var cut = await Ask(key);
        Assert.Equal((false, (long)served["syncedAtMs"]!), ((bool)cut["cloud"]!, (long)cut["syncedAtMs"]!));

        // The board can't reach the backend: a peer's newer snapshot stands in for its copy, with the bridge banner's facts.
        var syncedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var peer = Peer(peerGrant, port, syncedAt, orders);
        // Waits until the LAN has taken the peer's snapshot, so the board finds it on its first
        // load.
        await Until(async () => await lan.TakeSnapshotAsync() != null);
        await using (var board = Board(env, again, sync, socket, lan))
        {
            await Until(() => Task.FromResult(board.Ui.Source == KdsFeedSource.Snapshot));
            // The board reports the peer's name and its cloud reachability, takes the peer's sync
            // time as its LastSyncAt, and shows no error.
            Assert.Equal(("Bar terminal", true, syncedAt, null), (board.Ui.BridgeName, board.Ui.BridgeCloudReachable, board.Ui.LastSyncAt, board.Ui.Error));
            Assert.NotEmpty(board.Ui.Tickets);
        }

        // Sign-out as KdsHost does it: LAN stops, the session goes, the copy (with the LAN replica) is purged.
        await lan.StopAsync(false);
        await again.Gateway.SignOutAsync();
        Copy(env, again).Copy.PurgeAll();
        Assert.False(Directory.Exists(Path.Combine(env.Layout.Data.Root, LocalCopyRuntime.DirName)));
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
        await using var peer = Peer(await PeerGrantAsync(env, auth), port, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), """{"version":1,"orders":[]}""");
        await Until(async () => await lan.TakeSnapshotAsync() != null);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        (await http.PostAsync($"{env.BaseUrl}/v1/offline-grants/{grants.Current!.GrantId}/revoke", null)).EnsureSuccessStatusCode();

        // The next check finds the revocation; the backend gives this terminal no new grant either.
        Assert.Null(await grants.RefreshAsync());
        Assert.Null(await grants.RefreshAsync());
        Assert.Null(auth.Secrets.Read("offline-grant"));
        // The revocation callback stopped the LAN: no snapshot is held, and the port refuses
        // connections, which HttpClient raises as HttpRequestException.
        Assert.Null(await lan.TakeSnapshotAsync());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}{LanWire.SnapshotPath("kds")}"));
    }
}
