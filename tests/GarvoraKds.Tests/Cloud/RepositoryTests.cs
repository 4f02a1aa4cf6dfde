/*
 * Checks the KDS repositories against CloudEnv's backend after signing in as the seeded owner. The
 * Orders helper joins an OrdersRepository to a live list that reads through the session auth, the
 * cache and the HTTP client, so one test can edit the cached entry. Results are compared with the
 * seed, then with a narrowed staff session, and again after sign-out.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Staff;
using Garvora.Core.Support;
using Garvora.Kds.Repo;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Cloud;

/// <summary>
/// Joins the cloud collection, which turns off parallel runs, because CloudEnv sets HOME, the XDG
/// folders and GARVORA_API_BASE for the whole process.
/// </summary>
[Collection("cloud")]
public sealed class RepositoryTests
{
    private static OrdersRepository Orders(AuthServices auth, KdsStationAccount account) =>
        new(auth.Storage, account, OrdersRepository.CreateLiveList(auth.Storage, account,
            new SessionOrdersListAuth(auth.Sessions), auth.Cache, auth.Http, NullCoreLog.Instance));

    [Fact]
    public async Task ReadsOrdersLocationsMenuAndSettingsOfTheSignedInAccount()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);

        var read = await Orders(auth, account).LoadAsync();
        Assert.True(read.Live);
        // Assert.Equal on sequences also checks order, so the list must keep the seed's order from
        // o-101 to o-201.
        Assert.Equal(["o-101", "o-102", "o-103", "o-201"], read.Doc["orders"]!.AsArray().Select(o => (string)o!["id"]!));

        var places = await new LocationsRepository(auth.Storage, account, auth.StaffScope).LoadAsync();
        Assert.Equal(["Garvora Center", "Garvora Riverside"], places.Locations.Select(l => l.Name));
        Assert.Contains(places.Stations, s => s is { Id: "st-pastry", LocationId: "loc-river" });
        Assert.Equal(StaffLocationsEmpty.None, places.Notice);

        var menu = await new KitchenMenuRepository(auth.Storage, account).LoadAsync();
        // Single throws unless exactly one Riverside stop row has id m-cake; that row is marked
        // Out, while no Center row is.
        var cake = menu.StopRows("loc-river").Single(r => r.Id == "m-cake");
        Assert.True(cake.Out);
        Assert.Equal("Desserts", cake.CategoryName);
        Assert.DoesNotContain(menu.StopRows("loc-center"), r => r.Out);

        var settings = await new KdsSettingsRepository(auth.Storage, account).LoadAsync();
        Assert.Equal((8, 15), (settings.Appearance.WarnMin, settings.Appearance.LateMin));

        await auth.Gateway.SignOutAsync();
        // Once signed out, the same load reaches the backend without a valid session, and the 401
        // comes back as an HttpRequestException carrying that status, not as an empty result.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => new KdsSettingsRepository(auth.Storage, account).LoadAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
    }

    [Fact]
    public async Task UnchangedOrdersComeFromTheCacheAndAWriteBringsTheNewList()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);
        var orders = Orders(auth, account);
        await orders.LoadAsync();

        // The backend answers 304 to the ETag kept, so the cached body is what the board gets.
        var cached = auth.Cache.Read("orders:owner-1")!;
        // Keeps the entry's first line and swaps everything after it for an empty list, so an
        // empty result can only come from the cache, never from the seed's four orders.
        auth.Cache.Write("orders:owner-1", cached.Split('\n')[0] + "\n{\"version\":0,\"orders\":[]}");
        Assert.Empty((await orders.LoadAsync()).Doc["orders"]!.AsArray());

        // Changing o-101 at the backend makes the next load return all four orders instead of the
        // edited empty body.
        env.Backend.Apply([SyncCommand.New(SyncKinds.OrderSet, new JsonObject { ["rush"] = true }, "o-101").ToJson()]);
        Assert.Equal(4, (await orders.LoadAsync()).Doc["orders"]!.AsArray().Count);
    }

    [Fact]
    public async Task StaffSeeOnlyTheirLocationsAndNoneIsANotice()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var account = new KdsStationAccount(auth.Sessions, () => null, () => false);
        var repo = new LocationsRepository(auth.Storage, account, auth.StaffScope);

        auth.Sessions.Set(auth.Sessions.Current! with { Role = "cook", LocationIds = ["loc-river"] });
        var mine = await repo.LoadAsync();
        Assert.Equal(["loc-river"], mine.Locations.Select(l => l.Id));
        Assert.All(mine.Stations, s => Assert.Equal("loc-river", s.LocationId));

        auth.Sessions.Set(auth.Sessions.Current! with { LocationIds = [] });
        var none = await repo.LoadAsync();
        Assert.Empty(none.Locations);
        Assert.Equal(StaffLocationsEmpty.NotAssigned, none.Notice);
    }
}
