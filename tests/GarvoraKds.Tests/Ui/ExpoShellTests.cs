using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Kds.Board;
using Garvora.Kds.Repo;
using static Garvora.Kds.Tests.Ui.ShellHost;

namespace Garvora.Kds.Tests.Ui;

public class ExpoShellTests
{
    [AvaloniaFact]
    public async Task ExpoHandsOffAnOrderAndSendsOneBackAfterItsConfirm()
    {
        var bumped = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        var a = Order("o1", "101", 8, Item("a", "Soup", "done"));
        var b = Order("o2", "102", 6, Item("b", "Steak", "done"));
        a[KdsOrderDocs.BumpedAt] = bumped;
        b[KdsOrderDocs.BumpedAt] = bumped;
        await using var h = new ShellHost(Doc(a, b), KdsMode.Expo);
        Until(() => h.Find<Control>("expo-card-o1") != null && h.Find<Control>("expo-card-o2") != null);

        h.Click("expo-handoff-o1");
        Until(() => h.Find<Control>("expo-card-o1") == null);

        h.Click("expo-return-o2");
        Assert.True(h.Shell.DialogOpen);
        h.Click("expo-return-confirm-confirm");
        Until(() => h.Find<Control>("expo-card-o2") == null);
        Assert.Contains(h.Board.Ui.Tickets, t => t.OrderId == "o2");
    }
}
