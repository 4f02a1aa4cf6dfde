using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Kds.Station;
using Garvora.Kds.Tests.Cloud;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using static Garvora.Kds.Tests.Board.BoardEnv;

namespace Garvora.Kds.Tests.Station;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these never overlap.
/// </summary>
[Collection("cloud")]
public sealed class StationTests
{
    /// <summary>The owner signs in and prepares this terminal as a station for the Riverside location.</summary>
    internal static async Task<(AuthServices Auth, KdsStationRuntime Runtime)> RegisteredAsync(CloudEnv env)
    {
        var auth = await env.SignedInAsync();
        var runtime = KdsStationRuntime.Create(auth, NullCoreLog.Instance);
        // Registration needs the signed-in session: the revocation test shows that a runtime with
        // nobody signed in gets "unauthorized" here.
        await runtime.RegisterAsync(new LocationInfo("loc-river", "Garvora Riverside"), "inst-1", "Hot line");
        return (auth, runtime);
    }

    [Fact]
    public async Task RegisteredStationRunsTheFeedWithNobodySignedInAndKeepsItsSnapshot()
    {
        await using var env = await CloudEnv.StartAsync();
        var (auth, first) = await RegisteredAsync(env);
        await using (first)
        {
            // The expected status is for owner-1 at garvora.com with both flags false.
            Assert.Equal(new KdsStationStatus(true, "owner-1", "garvora.com", false, false), first.Status());
            Assert.True(first.SameAccount("owner-1", "garvora.com"));
            Assert.Equal("Garvora Riverside", first.Place?.Name);
            // The refresh right after registration brought the cooks; the next one is not due yet.
            Assert.Equal(["Ivan", "Maria"], first.Station!.Cooks.Select(c => c.Name));
            // RefreshIfDueAsync answers null when no refresh is due, and force: true skips that
            // check.
            Assert.Null(await first.RefreshIfDueAsync());
            Assert.Equal(KdsRefreshOutcome.Refreshed, await first.RefreshIfDueAsync(force: true));
        }
        // Sign-out comes after the first runtime is disposed, and the next runtime still finds the
        // station binding.
        await auth.Gateway.SignOutAsync(CancellationToken.None);

        // A restart with nobody signed in: the station alone reads its location's orders.
        var services = env.Auth().Services;
        // No session, yet CanHoldBoard is true: the stored station binding is enough to hold the
        // board.
        Assert.Null(services.Sessions.Current);
        await using var runtime = KdsStationRuntime.Create(services, NullCoreLog.Instance);
        Assert.True(runtime.CanHoldBoard);
        var frame = await runtime.Feed.LoadAsync();
        // Only o-201 comes back, the one order of the Riverside location.
        Assert.Equal(["o-201"], frame.Orders["orders"]!.AsArray().Select(o => o!["id"]!.GetValue<string>()));
        // Unchanged at the backend: the ETag answers 304 and the kept orders come back.
        Assert.Same(frame.Orders, (await runtime.Feed.LoadAsync()).Orders);

        var path = Path.Combine(env.Data, "kds-station-feed.json");
        var b = runtime.Station!.Binding!;
        // The key joins brand, owner, installation and station, so a copy saved under one binding
        // loads only under that same binding.
        var key = FileKdsStationSnapshot.KeyOf(b.Brand, b.OwnerId, b.InstallationId, b.StationId);
        new FileKdsStationSnapshot(path, () => key, null).Save(frame);
        var kept = new FileKdsStationSnapshot(path, () => key, null).Load();
        Assert.True(JsonNode.DeepEquals(frame.Orders, kept?.Orders));
        // Another owner's key, or no key at all, loads nothing rather than the saved orders.
        Assert.Null(new FileKdsStationSnapshot(path, () => FileKdsStationSnapshot.KeyOf(b.Brand, "owner-2", b.InstallationId, b.StationId), null).Load());
        Assert.Null(new FileKdsStationSnapshot(path, () => null, null).Load());

        // The board's commands as the station: signed when written, the signature checked at delivery.
        var signer = new KdsStationSigner(() => runtime.Station, () => false);
        var transport = new KdsStationTransport(runtime.Feed, null, 10_000, 100, null);
        var cooking = SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "ready" }, "o-201", "o-201-1");
        var forged = SyncCommand.New(SyncKinds.OrderSet, new JsonObject { ["rush"] = true }, "o-201");
        var sig = signer.Sign(cooking.ToJson().ToJsonString());
        Assert.Null(new KdsStationSigner(() => runtime.Station, () => true).Sign(cooking.ToJson().ToJsonString()));
        // Both entries carry the signature made over the cooking command's JSON. The forged
        // command's own JSON fails that check, so only the item state reaches the backend.
        var result = await transport.DeliverAsync([new JournalEntry(cooking, null, sig), new JournalEntry(forged, null, sig)], default);
        Assert.Equal([cooking.Id], result.Applied);
        Assert.Equal([new SyncRefusal(forged.Id, "bad_signature")], result.Refused);
        // The backend's order shows the result: the item is ready and no rush field was written.
        var order = env.Backend.Orders()["orders"]!.AsArray().Single(o => o!["id"]!.GetValue<string>() == "o-201")!;
        Assert.Equal("ready", order["items"]![0]!["state"]!.GetValue<string>());
        Assert.Null(order["rush"]);

        // The key gone from the secret store: the station's own check stops it, without the network.
        services.Secrets.Delete(SecretStationKeys.Prefix + KdsStation.KeyName);
        // With the key gone, the refresh answers null, and the status turns Refused.
        Assert.Null(await runtime.RefreshIfDueAsync());
        Assert.True(runtime.Status()!.Refused);
        Assert.False(runtime.CanHoldBoard);
    }

    [Fact]
    public async Task RevokedStationStopsItsFeedAndShowsRevoked()
    {
        await using var env = await CloudEnv.StartAsync();
        // Nobody signed in can't prepare a station; the screen shows the backend's code.
        await using (var anonymous = KdsStationRuntime.Create(env.Auth().Services, NullCoreLog.Instance))
        {
            var refused = await Assert.ThrowsAsync<StationCloudException>(() =>
                anonymous.RegisterAsync(new LocationInfo("loc-river", "Garvora Riverside"), "inst-1", "Hot line"));
            // ErrorCode turns the exception into the code the screen shows.
            Assert.Equal("unauthorized", KdsStationRuntime.ErrorCode(refused));
        }

        var (auth, runtime) = await RegisteredAsync(env);
        await using var _ = runtime;
        var changes = 0;
        // The counter proves the revocation raises Changed exactly once.
        runtime.Changed += () => changes++;
        await runtime.Feed.LoadAsync();
        await auth.Storage.PostAsync($"/v1/kds/stations/{runtime.Station!.Binding!.StationId}/revoke", "{}");

        // The first load after revocation reaches the backend and fails there with
        // station_revoked.
        var e = await Assert.ThrowsAsync<StationCloudException>(() => runtime.Feed.LoadAsync());
        Assert.Equal("station_revoked", e.Code);
        Assert.Equal(1, changes);
        Assert.True(runtime.Status()!.Revoked);
        Assert.False(runtime.CanHoldBoard);
        // Stopped here: the feed no longer asks the backend, and the refresh reports the revocation.
        Assert.Equal("station_inactive", (await Assert.ThrowsAsync<StationRefusedException>(() => runtime.Feed.LoadAsync())).Code);
        Assert.Equal(KdsRefreshOutcome.Revoked, await runtime.RefreshIfDueAsync(force: true));

        var labels = KdsStationLabels.Of("en");
        // With the status revoked, the station lines are the Revoked label in the Late tone, then
        // the prepare hint in the Muted tone.
        var lines = KdsStationLines.Of(new KdsStationView(runtime.Status(), "Garvora Riverside", null, true, false), labels);
        Assert.Equal([(labels.Revoked, KdsStationLines.Tone.Late), (labels.PrepareHint, KdsStationLines.Tone.Muted)],
            lines.Select(l => (l.Text, l.Tone)));
        Assert.True(KdsStationLines.PrepareNeeded(runtime.Status()));

        // Prepared again: a new key and binding, running as before.
        await runtime.RegisterAsync(new LocationInfo("loc-river", "Garvora Riverside"), "inst-1", "Hot line");
        Assert.True(runtime.CanHoldBoard);
        // The single running line takes the place name from the runtime's location after
        // registration.
        Assert.Equal("Station running: Garvora Riverside",
            KdsStationLines.Of(new KdsStationView(runtime.Status(), runtime.Place?.Name, null, true, false), labels).Single().Text);
        await runtime.Feed.LoadAsync();
    }

    /// <summary>The host as the program builds it, its person signed in, this terminal prepared as the Riverside station.</summary>
    internal static async Task<KdsHost> HostAsync(CloudEnv env)
    {
        var host = KdsHost.Create(env.Layout, await env.SignedInAsync(), NullCoreLog.Instance);
        // HumanSignedIn is set before the wait, and the board then loads locations and tickets.
        host.HumanSignedIn = true;
        await Until(() => host.Board.Ui.Locations.Count > 0 && host.Board.Ui.Tickets.Count > 0);
        // The host's own sync installation id is used here, unlike the fixed "inst-1" in
        // RegisteredAsync.
        await host.Station.RegisterAsync(new LocationInfo("loc-river", "Garvora Riverside"), host.Sync.InstallationId, "Hot line");
        return host;
    }

    [Fact]
    public async Task AQuietStationFeedShowsCurrentAndConnected()
    {
        await using var env = await CloudEnv.StartAsync();
        await using var host = await HostAsync(env);
        await host.SignOutAsync();
        // After sign-out the board switches to station mode and records when the feed last
        // answered.
        await Until(() => host.Board.Ui is { StationMode: true, LastSyncAt: not null });
        var first = host.Board.Ui.LastSyncAt;
        // The short delay lets a later LastSyncAt be told apart from the first one.
        await Task.Delay(20);
        // Nothing changed at the backend (304), yet the feed answered: current as of that answer.
        host.Board.RetryLoad();
        // The backend is unchanged and answers 304, yet LastSyncAt still moves forward, and the
        // socket stays open.
        await Until(() => host.Board.Ui.LastSyncAt > first);
        Assert.Equal(WsState.Open, host.Board.SocketState);
    }

    [Fact]
    public async Task AfterSignOutTheStationShowsItsOwnLocationNotThePersonsFilter()
    {
        await using var env = await CloudEnv.StartAsync();
        await using var host = await HostAsync(env);
        // The person's filter points at the Center location before sign-out.
        host.Board.SetLocationFilter("loc-center");
        await host.SignOutAsync();
        // In station mode that filter no longer applies: only Riverside's o-201 shows.
        await Until(() => host.Board.Ui is { StationMode: true, Tickets.Count: > 0 });
        Assert.Equal(["o-201"], host.Board.Ui.Tickets.Select(t => t.OrderId));
    }

    [Fact]
    public async Task AStationRestartedOfflineShowsNoCopyKeptForAnotherStation()
    {
        await using var env = await CloudEnv.StartAsync();
        // A Center station ran with nobody signed in and kept its feed.
        var auth = await env.SignedInAsync();
        await using (var center = KdsStationRuntime.Create(auth, NullCoreLog.Instance))
            await center.RegisterAsync(new LocationInfo("loc-center", "Garvora Center"), "inst-1", "Hot line");
        await auth.Gateway.SignOutAsync(CancellationToken.None);
        // Starting a host with nobody signed in runs the Center station's feed, which keeps its
        // copy on disk.
        await using (var host = KdsHost.Create(env.Layout, env.Auth().Services, NullCoreLog.Instance))
            await Until(() => host.Board.Ui is { StationMode: true, Tickets.Count: > 0 });

        // Prepared again for Riverside, then restarted with the backend out of reach.
        (auth, var river) = await RegisteredAsync(env);
        // The Riverside runtime replaces the station binding before the backend goes down.
        await using (river) await auth.Gateway.SignOutAsync(CancellationToken.None);
        await env.DownAsync();
        await using var restarted = KdsHost.Create(env.Layout, env.Auth().Services, NullCoreLog.Instance);
        // The restarted host shows an error and no tickets: the only kept copy belongs to the
        // Center binding.
        await Until(() => restarted.Board.Ui is { StationMode: true, Error: not null });
        Assert.Empty(restarted.Board.Ui.Tickets);
    }
}
