using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using static Garvora.Kds.Tests.Ui.ShellHost;

namespace Garvora.Kds.Tests.Ui;

public class KitchenShellTests
{
    private static KitchenState StateOf(ShellHost h, string orderId, string key) =>
        h.Board.Ui.Tickets.Single(t => t.OrderId == orderId).Items.Single(i => i.Key == key).State;

    [AvaloniaFact]
    public async Task TicketsRenderOldestFirstAndTheirButtonsReachTheBoard()
    {
        await using var h = new ShellHost(Doc(
            Order("o2", "102", 2, Item("a", "Soup"), Item("b", "Bread")),
            Order("o1", "101", 5, Item("c", "Steak"))));

        Assert.Equal(["o1", "o2"], h.Cards.Select(c => c.Ticket!.OrderId));
        Assert.Equal("#101", h.Find<TextBlock>("kds-ticket-id-o1")!.Text);

        h.Click("kds-item-o1-c");
        Until(() => StateOf(h, "o1", "c") == KitchenState.Cooking);
        h.Click("kds-start-o2");
        Until(() => StateOf(h, "o2", "a") == KitchenState.Cooking && StateOf(h, "o2", "b") == KitchenState.Cooking);

        h.Click("kds-bump-o1");
        Until(() => h.Cards.Count == 1 && h.Find<Button>("kds-bump-undo-button") != null);
        h.Click("kds-bump-undo-button");
        Until(() => h.Cards.Count == 2);
    }

    [AvaloniaFact]
    public async Task KeysSelectShowHotkeysBumpToTheNeighbourStartAndOpenPanels()
    {
        await using var h = new ShellHost(Doc(
            Order("o1", "101", 9, Item("a", "Soup", "cooking")),
            Order("o2", "102", 6, Item("b", "Steak")),
            Order("o3", "103", 3, Item("c", "Salad", "cooking"))));
        Assert.All(h.Cards, c => Assert.Equal(0, c.HotkeyNo));

        h.Key(Key.D2);
        Assert.Equal("o2", h.Kitchen.Selected);
        Assert.Equal([1, 2, 3], h.Cards.Select(c => c.HotkeyNo));
        h.Key(Key.S);
        Until(() => StateOf(h, "o2", "b") == KitchenState.Cooking);

        h.Key(Key.End);
        h.Key(Key.Left);
        Assert.Equal("o2", h.Kitchen.Selected);
        // Bumping the middle card hands the selection to the one after it.
        h.Key(Key.B);
        Until(() => h.Cards.Count == 2);
        Assert.Equal("o3", h.Kitchen.Selected);
        Assert.True(h.Cards.Single(c => c.Ticket!.OrderId == "o3").Selected);
        // The last card's neighbour is the one before it.
        h.Key(Key.Enter);
        Until(() => h.Cards.Count == 1);
        Assert.Equal("o1", h.Kitchen.Selected);

        h.Key(Key.A);
        Assert.Equal("allday", h.Kitchen.OpenPanel);
        h.Key(Key.R);
        Assert.Equal("recall", h.Kitchen.OpenPanel);
        Assert.NotNull(h.Find<Control>("kds-recall-o2"));
        h.Key(Key.Escape);
        Assert.Null(h.Kitchen.OpenPanel);
    }

    [AvaloniaFact]
    public async Task LettersTypedIntoTheStopListSearchAreNotShortcuts()
    {
        await using var h = new ShellHost(Doc(Order("o1", "101", 1, Item("a", "Soup"))));
        h.Click("kds-stop-list-button");
        var search = h.Find<TextBox>("kds-stop-list-search")!;
        Until(() => search.IsFocused);

        h.Key(Key.A);
        h.Key(Key.D1);
        Assert.Equal("stoplist", h.Kitchen.OpenPanel);
        Assert.Null(h.Kitchen.Selected);
        h.Key(Key.Escape);
        Assert.Null(h.Kitchen.OpenPanel);
    }

    [AvaloniaFact]
    public async Task TheStationSetSheetSwitchesTheSetOrJustCloses()
    {
        await using var h = new ShellHost(Doc());
        var sw = new KdsSetSwitch([new KdsStationSet("hot", "Hot line", ["grill"], null, false),
            new KdsStationSet("cold", "Cold line", [], null, true)], "hot", ["Cold line"], false);

        h.Shell.OpenStationSetSheet(sw);
        Assert.True(h.Shell.DialogOpen);
        Assert.NotNull(h.Find<Control>("kds-station-set-closed"));
        h.Click("kds-station-set-option-hot");
        Assert.False(h.Shell.DialogOpen);
        Assert.Null(h.Prefs.Get<string>("board.stationSet"));

        h.Shell.OpenStationSetSheet(sw);
        h.Click("kds-station-set-option-none");
        Assert.False(h.Shell.DialogOpen);
        h.Shell.OpenStationSetSheet(sw);
        h.Click("kds-station-set-option-cold");
        Assert.Equal("cold", h.Prefs.Get<string>("board.stationSet"));
        Assert.Null(h.Find<Control>("kds-station-set-sheet"));
    }
}
