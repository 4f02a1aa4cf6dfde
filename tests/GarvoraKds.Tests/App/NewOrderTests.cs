using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Kds.Platform;
using Garvora.Kds.Tests.Cloud;
using Garvora.Platform.Notifications;
using static Garvora.Kds.Tests.Board.BoardEnv;

namespace Garvora.Kds.Tests.App;

[Collection("cloud")]
public class NewOrderTests
{
    /// <summary>J8/J3 through the host as the program builds it: an order that appears at the backend flashes on
    /// the board, and while the board is hidden the notifier posts it once.</summary>
    [Fact]
    public async Task ANewOrderFlashesAndIsPostedOnceWhileTheBoardIsHidden()
    {
        await using var cloud = await CloudEnv.StartAsync();
        var auth = await cloud.SignedInAsync();
        await using var host = KdsHost.Create(cloud.Layout, auth, NullCoreLog.Instance);
        host.HumanSignedIn = true;
        var hidden = false;
        using var center = new NotificationCenter("Garvora KDS", "garvora-kds", null, "unix:path=" + Path.Combine(cloud.Root, "no-bus"));
        host.Notifier = new NewOrderNotifier(center, () => hidden);
        await Until(() => host.Board.Ui.Tickets.Count > 0);
        Assert.Empty(host.Board.Ui.FlashIds);

        // The backend comes back from a restart with one more order, as the till would have sent it.
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var order = seed["orders"]![0]!.DeepClone();
        order["id"] = "o-900";
        order["number"] = "900";
        order["createdMinAgo"] = 0;
        foreach (var item in order["items"]!.AsArray()) item!["id"] = "o-900-" + item["id"]!.GetValue<string>()[^1];
        seed["orders"]!.AsArray().Add(order);
        var path = Path.Combine(cloud.Root, "seed-900.json");
        await File.WriteAllTextAsync(path, seed.ToJsonString());
        hidden = true;
        await cloud.DownAsync();
        await cloud.UpAsync(path);

        await Until(() => host.Board.Ui.FlashIds.Contains("o-900"));
        Assert.Equal(["o-900"], host.Board.Ui.FlashIds);
        await Until(() => host.Notifier.Posted == 1);
        host.Notifier.OnNewOrders(host.Board);
        Assert.Equal(1, host.Notifier.Posted);
    }
}
