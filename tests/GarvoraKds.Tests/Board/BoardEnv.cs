/*
 * Builds a KdsBoard for tests, wired the way the host wires it, over the backend of a CloudEnv.
 * StartAsync creates a SyncRuntime on the env's data directory and a station account that reads
 * the station and the board's station mode lazily. It then builds the board's repositories, socket
 * and sinks and returns once the first load has ended. The helpers read the board's tickets or the
 * backend's current orders, so a test can check both sides of a write. DisposeAsync shuts the
 * board down before the sync runtime it was built over.
 */
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Repo;
using Garvora.Kds.Station;
using Garvora.Kds.Tests.Cloud;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Board;

/// <summary>A board the way the host builds it, over the backend stand-in of a <see cref="CloudEnv"/>.</summary>
internal sealed class BoardEnv : IAsyncDisposable
{
    /// <summary>
    /// Shared with the Beep callback given to the board: the lambda and this field hold the same
    /// one-slot array, so every increment lands in the slot Beeps reads.
    /// </summary>
    private readonly int[] _beeps;

    private BoardEnv(CloudEnv cloud, AuthServices auth, SyncRuntime sync, KdsBoard board, int[] beeps)
    {
        _beeps = beeps;
        Cloud = cloud;
        Auth = auth;
        Sync = sync;
        Board = board;
    }

    public CloudEnv Cloud { get; }

    public AuthServices Auth { get; }

    public SyncRuntime Sync { get; }

    public KdsBoard Board { get; }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Increment in the Beep callback, so a count written
    /// on another thread is seen here.
    /// </summary>
    public int Beeps => Volatile.Read(ref _beeps[0]);

    /// <summary>A signed-in board (or, with <paramref name="station"/>, one run by that station with nobody
    /// signed in) whose first load has landed.</summary>
    public static async Task<BoardEnv> StartAsync(CloudEnv cloud, AuthServices? auth = null, KdsStationRuntime? station = null)
    {
        auth ??= await cloud.SignedInAsync();
        // The 100 passed here matches the interval given to the live socket below; the other
        // settings are left null.
        var sync = new SyncRuntime("kds", cloud.Layout.Data, auth.Storage, auth.Sessions, "1.0.0", null, null, null, null,
            null, null, null, 100, null);
        // Declared before it is assigned so the account's station-mode lambda can capture it;
        // until the constructor returns, that lambda sees null and reports false through the ??
        // fallback.
        var board = default(KdsBoard);
        var account = new KdsStationAccount(auth.Sessions, () => station?.Station, () => board?.Ui.StationMode ?? false);
        // An array rather than a local int, so the Beep lambda and the env can share one mutable
        // slot without a ref capture.
        int[] beeps = [0];
        board = new KdsBoard(new KdsBoardDeps
        {
            Orders = new OrdersRepository(auth.Storage, account, OrdersRepository.CreateLiveList(auth.Storage, account,
                new SessionOrdersListAuth(auth.Sessions), auth.Cache, auth.Http, NullCoreLog.Instance)),
            Locations = new LocationsRepository(auth.Storage, account, auth.StaffScope),
            Menu = new KitchenMenuRepository(auth.Storage, account),
            Settings = new KdsSettingsRepository(auth.Storage, account),
            Sink = sync.Signals,
            Engine = sync.Engine,
            Prefs = new KdsPrefs(Path.Combine(cloud.Layout.Data.Root, "kds-prefs.json")),
            Socket = KdsLiveSocket.ForSession(auth.Sessions, 100, NullCoreLog.Instance),
            MySub = () => auth.Sessions.CurrentUserSubAsync(),
            CloudWsEnabled = () => auth.Sessions.CloudWsEnabled,
            Beep = () => Interlocked.Increment(ref beeps[0]),
            StationFeed = station?.Feed,
            StationActive = () => station?.Station is { Active: true },
        });
        var env = new BoardEnv(cloud, auth, sync, board, beeps);
        // Returns both when the first load has finished with a sync time and when it has set an
        // error, so a failed load does not fail here; tests check Error themselves.
        await Until(() => board.Ui is { Loading: false, LastSyncAt: not null } || board.Ui.Error != null);
        return env;
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, and then asserts once more, so a
        // condition that never holds fails the test instead of hanging it.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Single throws when the ticket is not on the board's rail or appears twice.
    /// </summary>
    public Garvora.Kds.Kitchen.Ticket Ticket(string orderId) => Board.Ui.Tickets.Single(t => t.OrderId == orderId);

    /// <summary>An order as the backend holds it now.</summary>
    public JsonObject Order(string orderId) =>
        Cloud.Backend.Orders()["orders"]!.AsArray().OfType<JsonObject>().Single(o => (string)o["id"]! == orderId);

    /// <summary>
    /// Reads the line's state as the backend holds it; null when the item has no state field, while
    /// a missing order or item id throws from Single.
    /// </summary>
    public string? ItemState(string orderId, string itemId) =>
        (string?)Order(orderId)["items"]!.AsArray().OfType<JsonObject>().Single(i => (string)i["id"]! == itemId)["state"];

    public async ValueTask DisposeAsync()
    {
        // The board goes first because it was built over the runtime's signals and engine.
        await Board.DisposeAsync();
        Sync.Dispose();
    }
}
