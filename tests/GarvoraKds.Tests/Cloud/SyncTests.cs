using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Support;
using Garvora.Kds.Repo;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Cloud;

[Collection("cloud")]
public sealed class SyncTests
{
    private static SyncRuntime Runtime(CloudEnv env, AuthServices auth, Action<SyncCommand, string>? refused = null) =>
        new("kds", env.Layout.Data, auth.Storage, auth.Sessions, "1.0.0", null, null, null, null, null, refused, null, 100, null);

    private static JsonNode? Item(CloudEnv env, string orderId, string itemId) =>
        env.Backend.Orders()["orders"]!.AsArray().First(o => (string)o!["id"]! == orderId)!["items"]!.AsArray()
            .First(i => (string)i!["id"]! == itemId);

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task CommandChangesOrderAtBackendAndNoticeReachesLiveSocket()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        await using var socket = KdsLiveSocket.ForSession(auth.Sessions, 100, NullCoreLog.Instance);
        var changed = new TaskCompletionSource<LiveNotice>();
        socket.Notice += n => { if (n.Type == "changed") changed.TrySetResult(n); };
        socket.Start();
        await Until(() => socket.State == WsState.Open);

        using var sync = Runtime(env, auth);
        Assert.True(sync.Signals.Send(SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "cooking" }, "o-102", "o-102-1")));

        Assert.Equal("orders", (await changed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Topic);
        Assert.Equal("cooking", (string)Item(env, "o-102", "o-102-1")!["state"]!);
        Assert.True(await sync.Engine!.FlushAsync());
        Assert.Empty(sync.Journal!.Pending());
    }

    [Fact]
    public async Task CommandWrittenWhileBackendDownIsDeliveredWhenBack()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        await env.DownAsync();
        string id;
        using (var sync = Runtime(env, auth))
        {
            id = sync.InstallationId;
            sync.Signals.Send(SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "ready" }, "o-201", "o-201-1"));
            Assert.False(await sync.Engine!.FlushAsync());
            Assert.False(sync.Engine.Reachable);
            Assert.Equal(["o-201"], sync.Journal!.PendingOrderIds());
        }

        // The app restarts too: the journal on disk carries the write to the backend once it is back.
        await env.UpAsync();
        using var again = Runtime(env, auth);
        Assert.Equal(id, again.InstallationId);
        await Until(() => again.Journal!.Pending().Count == 0);
        Assert.Equal("ready", (string)Item(env, "o-201", "o-201-1")!["state"]!);
    }

    [Fact]
    public async Task RefusedCommandsLeaveJournalAndSignOutDropsThePersonsWrites()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var refusals = new List<string>();
        using var sync = Runtime(env, auth, (_, error) => refusals.Add(error));
        using (var second = Runtime(env, auth))
        {
            // One journal per data directory: a second runtime over it runs without one.
            Assert.Null(second.Engine);
            Assert.NotNull(second.OpenError);
            Assert.False(second.Signals.Send(SyncCommand.New(SyncKinds.SettingsSet, new JsonObject())));
        }

        sync.Signals.Send(SyncCommand.New(SyncKinds.OrderSet, new JsonObject { ["rush"] = true }, "no-such-order"));
        Assert.True(await sync.Engine!.FlushAsync());
        Assert.Equal(["order_not_found"], refusals);

        await env.DownAsync();
        sync.Signals.Send(SyncCommand.New(SyncKinds.OrderSet, new JsonObject { ["pinned"] = true }, "o-101"));
        await auth.Gateway.SignOutAsync();
        await sync.OnIdentityChangedAsync();
        Assert.Empty(sync.Journal!.Pending());
    }

    [Fact]
    public async Task LiveSocketWithRefusedTokenShowsAuthFailed()
    {
        await using var env = await CloudEnv.StartAsync();
        await using var socket = new KdsLiveSocket(() => env.BaseUrl, _ => Task.FromResult<string?>("forged"), 100, NullCoreLog.Instance);
        socket.Start();
        await Until(() => socket.State == WsState.AuthFailed);
    }
}
