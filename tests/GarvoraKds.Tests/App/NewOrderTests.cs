using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Garvora.Core.Support;
using Garvora.Kds.Platform;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Cloud;
using Garvora.Platform.Notifications;
using static Garvora.Kds.Tests.Board.BoardEnv;

namespace Garvora.Kds.Tests.App;

[Collection("cloud")]
public class NewOrderTests
{
    /// <summary>J8/J3 through the host and window as the program joins them: an order that appears at the backend
    /// flashes on the board, and while the board is hidden (the window hidden to the tray) the notifier posts it once.</summary>
    [AvaloniaFact]
    public async Task ANewOrderFlashesAndIsPostedOnceWhileTheBoardIsHidden()
    {
        await using var cloud = await CloudEnv.StartAsync();
        var auth = await cloud.SignedInAsync();
        await using var host = KdsHost.Create(cloud.Layout, auth, NullCoreLog.Instance);
        host.HumanSignedIn = true;
        host.Board.SetMode(KdsMode.Kitchen);
        using var center = new NotificationCenter("Garvora KDS", "garvora-kds", null, "unix:path=" + Path.Combine(cloud.Root, "no-bus"));
        var window = new KdsWindow(host, NullCoreLog.Instance);
        host.Notifier = new NewOrderNotifier(center, () => window.BoardHidden);
        window.Show();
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
        Assert.False(window.BoardHidden);
        window.Hide();
        await cloud.DownAsync();
        await cloud.UpAsync(path);

        await Until(() => host.Board.Ui.FlashIds.Contains("o-900"));
        Assert.Equal(["o-900"], host.Board.Ui.FlashIds);
        await Until(() => host.Notifier.Posted == 1);
        host.Notifier.OnNewOrders(host.Board);
        Assert.Equal(1, host.Notifier.Posted);
    }
}
