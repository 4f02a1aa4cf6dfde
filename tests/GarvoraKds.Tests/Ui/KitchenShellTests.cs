/*
 * Drives the whole kitchen display shell headless through ShellHost, starting from the same orders
 * o-101, o-102, o-103 and o-201. Tests act through clicks, pointer taps and key presses aimed at
 * automation ids, then poll with Until, because board changes reach the visual tree
 * asynchronously. They cover rail order, shortcuts and how the selection moves on after a bump,
 * whether keys keep reaching the shell after taps, menus and panels, whether menus survive reloads
 * and socket retries, sound settings, the station-set sheet and Expo handoff and return.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Garvora.Core.Net;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Ui;
using static Garvora.Kds.Tests.Ui.ShellHost;

namespace Garvora.Kds.Tests.Ui;

/// <summary>
/// Membership in the xUnit collection named cloud keeps these tests from running in parallel with
/// the other tests in that collection.
/// </summary>
[Collection("cloud")]
public class KitchenShellTests
{
    [AvaloniaFact]
    public async Task TicketsRenderRushThenOldestAndTheirButtonsReachTheBoard()
    {
        await using var h = await StartAsync();
        // The rush ticket o-102 comes first and the rest follow from oldest; the rush badge is
        // checked on o-102 below.
        Assert.Equal(["o-102", "o-201", "o-101", "o-103"], h.CardIds);
        Assert.Contains("4", h.Find<TextBlock>("kds-ticket-id-o-101")!.Text);
        Assert.NotNull(h.Find<Control>("kds-rush-o-102"));

        // Tapping an item starts it; Until waits because the state change goes through the board
        // before the card shows it.
        h.Click("kds-item-o-102-o-102-1");
        Until(() => h.StateOf("o-102", "o-102-1") == KitchenState.Cooking);
        // Start all leaves the held course alone.
        h.Click("kds-start-o-103");
        Until(() => h.StateOf("o-103", "o-103-1") == KitchenState.Cooking);
        // The second item belongs to the held course, so Start all leaves it Queued.
        Assert.Equal(KitchenState.Queued, h.StateOf("o-103", "o-103-2"));

        h.Click("kds-bump-o-101");
        // Bumping takes the card off the rail and offers an undo button, and the undo brings the
        // same order back.
        Until(() => !h.CardIds.Contains("o-101") && h.Find<Button>("kds-bump-undo-button") != null);
        h.Click("kds-bump-undo-button");
        Until(() => h.CardIds.Contains("o-101"));
    }

    [AvaloniaFact]
    public async Task KeysSelectShowHotkeysStartBumpToTheNeighbourAndOpenPanels()
    {
        await using var h = await StartAsync();
        // With its held course fired, a bump takes o-103 off the rail too.
        h.Board.FireCourse(h.Board.Ui.Tickets.Single(t => t.OrderId == "o-103"), 2);
        // Hotkey numbers stay hidden (0) until a digit key is used.
        Assert.All(h.Cards, c => Assert.Equal(0, c.HotkeyNo));

        h.Key(Key.D2);
        Assert.Equal("o-201", h.Kitchen.Selected);
        // D2 picks the second card in rail order, o-102, o-201, o-101, o-103, and switches on
        // numbering 1 to 4 on every card.
        Assert.Equal([1, 2, 3, 4], h.Cards.Select(c => c.HotkeyNo));
        h.Key(Key.Right);
        // Right moves the selection from o-201 to o-101, and S starts that ticket, which cooks its
        // item o-101-3.
        h.Key(Key.S);
        Until(() => h.StateOf("o-101", "o-101-3") == KitchenState.Cooking);

        // Bumping a card hands the selection to the one after it…
        h.Key(Key.B);
        Until(() => !h.CardIds.Contains("o-101"));
        Assert.Equal("o-103", h.Kitchen.Selected);
        Assert.True(h.Cards.Single(c => c.Ticket!.OrderId == "o-103").Selected);
        // …and the last card's to the one before it.
        h.Key(Key.Enter);
        Until(() => !h.CardIds.Contains("o-103"));
        Assert.Equal("o-201", h.Kitchen.Selected);

        h.Key(Key.A);
        // A and R open the all-day and recall panels; recall lists o-101, which was bumped above.
        Assert.Equal("allday", h.Kitchen.OpenPanel);
        h.Key(Key.R);
        Assert.Equal("recall", h.Kitchen.OpenPanel);
        Assert.NotNull(h.Find<Control>("kds-recall-o-101"));
        h.Key(Key.Escape);
        Assert.Null(h.Kitchen.OpenPanel);

        // Once the last card is bumped, no card stays behind for the repeat chime.
        h.Board.SetSoundPrefs(h.Board.Ui.Sound with { RingMode = KitchenRingMode.Continuous });
        // With continuous ringing on, two Enters bump o-201 and then o-102, the card the selection
        // falls back to, which leaves the rail empty.
        h.Key(Key.Enter);
        h.Key(Key.Enter);
        Until(() => h.Find<Control>("kds-empty") != null);
        var beeps = h.Beeps;
        // The clock is moved one repeat interval past now, when a repeat chime would be due; an
        // unchanged beep count shows no card is left to ring for.
        h.Kitchen.Tick(h.Shell.NowMs + KdsBoard.ChimeRepeatMs);
        Assert.Equal(beeps, h.Beeps);
    }

    [AvaloniaFact]
    public async Task LettersTypedIntoTheStopListSearchAreNotShortcutsAndEscapeHandsTheKeysBack()
    {
        await using var h = await StartAsync();
        h.Board.SetLocationFilter("loc-center");
        // The filter leaves three cards; the second of them, o-101, is what D2 selects at the end.
        Until(() => h.CardIds.Count() == 3);
        h.Click("kds-stop-list-button");
        var search = h.Find<TextBox>("kds-stop-list-search")!;
        Until(() => search.IsFocused);

        // With the search box focused, A and 1 are typed as text, so neither the all-day panel nor
        // a selection appears.
        h.Key(Key.A);
        h.Key(Key.D1);
        Assert.Equal("stoplist", h.Kitchen.OpenPanel);
        Assert.Null(h.Kitchen.Selected);
        h.Key(Key.Escape);
        Assert.Null(h.Kitchen.OpenPanel);
        // After Escape closes the stop list, digit keys select cards again.
        h.Key(Key.D2);
        Assert.Equal("o-101", h.Kitchen.Selected);
    }

    [AvaloniaFact]
    public async Task AReloadThatBringsNothingNewLeavesAnOpenMenuOpen()
    {
        await using var h = await StartAsync();
        var menu = h.OpenTicketMenu("o-101");
        Assert.True(menu.IsOpen);

        // The test waits both for a newer sync time and for loading to end, so the menu is checked
        // only after the reload has fully applied.
        var at = h.Board.Ui.LastSyncAt;
        h.Board.RetryLoad();
        Until(() => h.Board.Ui.LastSyncAt != at);
        Until(() => !h.Board.Ui.Loading);
        Assert.True(menu.IsOpen);
    }

    [AvaloniaFact]
    public async Task KeysWorkAtOnceAfterATap()
    {
        await using var h = await StartAsync();
        h.Tap("kds-allday-toggle");
        Assert.Equal("allday", h.Kitchen.OpenPanel);
        h.Key(Key.Escape);
        Assert.Null(h.Kitchen.OpenPanel);

        h.Tap("kds-item-o-101-o-101-3");
        Until(() => h.StateOf("o-101", "o-101-3") == KitchenState.Cooking);
        h.Key(Key.D2);
        Assert.Equal("o-201", h.Kitchen.Selected);
    }

    [AvaloniaFact]
    public async Task KeysWorkAtOnceAfterAMenuPickOrItsEscape()
    {
        await using var h = await StartAsync();
        // The menu's second entry is picked by pointer, and the wait shows it pinned o-101; the
        // keys that follow must act at once.
        h.Tap(h.OpenTicketMenu("o-101").Items.OfType<MenuItem>().ElementAt(1));
        Until(() => h.Board.Ui.Tickets.Single(t => t.OrderId == "o-101").Pinned);
        h.Key(Key.D1);
        h.Key(Key.Right);
        Assert.Equal("o-201", h.Kitchen.Selected);

        // Tapping the location select and pressing Escape must not keep the keys, so Right moves
        // on from o-201 to o-101.
        h.Tap("kds-location-select");
        h.Key(Key.Escape);
        h.Key(Key.Right);
        Assert.Equal("o-101", h.Kitchen.Selected);
    }

    [AvaloniaFact]
    public async Task KeysWorkAtOnceAfterAMenuThatABoardChangeClosed()
    {
        await using var h = await StartAsync();
        var menu = h.OpenTicketMenu("o-101");
        // Starting an item on another card changes the board and closes the open o-101 menu; D2
        // then shows the keys came back to the shell.
        h.Click("kds-item-o-102-o-102-1");
        Until(() => !menu.IsOpen);
        h.Key(Key.D2);
        Assert.Equal("o-201", h.Kitchen.Selected);
    }

    [AvaloniaFact]
    public async Task OfflineAnOpenMenuStaysOpenWhileTheSocketRetries()
    {
        await using var h = await StartAsync();
        await h.Cloud.DownAsync();
        // The socket is closed yet no error is set, so the board works offline and does not report
        // a failure.
        Until(() => h.Board.SocketState == WsState.Closed && h.Board.Ui.Error == null);
        var menu = h.OpenTicketMenu("o-101");
        // The socket retries every 100 ms here.
        var end = Environment.TickCount64 + 1500;
        // The wait ends early if the menu closes; otherwise it gives about fifteen retries a
        // chance to close it.
        Until(() => !menu.IsOpen || Environment.TickCount64 > end);
        Assert.True(menu.IsOpen);
    }

    [AvaloniaTheory]
    [InlineData(KdsMode.Kitchen)]
    [InlineData(KdsMode.Expo)]
    public async Task TheRepeatChipTappedShowsAsChosenAtOnceWhileTheVolumeSliderStays(KdsMode mode)
    {
        await using var h = await StartAsync();
        h.Board.SetMode(mode);
        // The is check binds before ==, so this waits until the screen is ExpoView exactly when
        // the mode is Expo.
        Until(() => h.Shell.Screen is ExpoView == (mode == KdsMode.Expo));
        h.Click("kds-settings-toggle");
        var slider = h.Find<Slider>("kds-sound-volume")!;
        slider.Value = 40;
        Until(() => h.Board.Ui.Sound.Volume == 40);
        // The same slider instance after the volume change shows the settings panel was not
        // rebuilt by it.
        Assert.Same(slider, h.Find<Slider>("kds-sound-volume"));

        h.Click("kds-sound-ring-continuous");
        var sky = KdsPalette.Of(h.Board.Ui.Appearance).Sky;
        // The continuous chip is drawn as chosen once its border takes the palette's Sky color.
        Until(() => h.Find<Button>("kds-sound-ring-continuous")!.BorderBrush is ISolidColorBrush { Color: var b } && b == sky);
    }

    [AvaloniaFact]
    public async Task TheStationSetSheetSwitchesTheSetOrJustCloses()
    {
        await using var h = await StartAsync();
        var sw = new KdsSetSwitch([new KdsStationSet("hot", "Hot line", ["st-grill"], null, false),
            new KdsStationSet("cold", "Cold line", ["st-cold"], null, true)], "hot", ["Cold line"], false);

        h.Shell.OpenStationSetSheet(sw);
        Assert.True(h.Shell.DialogOpen);
        Assert.NotNull(h.Find<Control>("kds-station-set-closed"));
        // Picking the set that is already current only closes the dialog and saves no preference.
        h.Click("kds-station-set-option-hot");
        Assert.False(h.Shell.DialogOpen);
        Assert.Null(h.SavedPrefs.Get<string>("board.stationSet"));

        h.Shell.OpenStationSetSheet(sw);
        // Picking another set closes the sheet and saves its id under board.stationSet.
        h.Click("kds-station-set-option-cold");
        Assert.Null(h.Find<Control>("kds-station-set-sheet"));
        Assert.Equal("cold", h.SavedPrefs.Get<string>("board.stationSet"));
    }

    [AvaloniaFact]
    public async Task ExpoHandsOffAnOrderAndSendsOneBackAfterItsConfirm()
    {
        await using var h = await ExpoAsync("o-101", "o-201");

        h.Click("expo-handoff-o-101");
        Until(() => h.Find<Control>("expo-card-o-101") == null);

        Until(() => h.Find<Button>("expo-return-o-201") != null);
        h.Click("expo-return-o-201");
        // Return asks first; only the confirm button sends the order back.
        Assert.True(h.Shell.DialogOpen);
        h.Click("expo-return-confirm-confirm");
        Until(() => h.Find<Control>("expo-card-o-201") == null);
        // The returned order leaves the pass but stays among the board's tickets.
        Assert.Contains(h.Board.Ui.Tickets, t => t.OrderId == "o-201");
    }

    [AvaloniaFact]
    public async Task ExpoKeepsASelectionThatAFilterHidAWhile()
    {
        await using var h = await ExpoAsync("o-101", "o-201");
        h.Key(Key.Home);
        h.Tap("expo-filter-delivery");
        Until(() => h.Find<Control>("expo-card-o-101") == null);
        h.Tap("expo-filter-all");
        // After the filter round trip, Enter still acts on the card Home selected: o-101 leaves
        // and o-201 stays.
        h.Key(Key.Enter);
        Until(() => h.Find<Control>("expo-card-o-101") == null && h.Find<Control>("expo-card-o-201") != null);
    }

    /// <summary>The shell in Expo, with these orders bumped to the pass.</summary>
    private static async Task<ShellHost> ExpoAsync(params string[] bumped)
    {
        var h = await StartAsync();
        // Each order is bumped on the board before the switch, so Expo opens with them already on
        // the pass.
        foreach (var id in bumped) h.Board.BumpTicket(h.Board.Ui.Tickets.Single(t => t.OrderId == id));
        h.Board.SetMode(KdsMode.Expo);
        Until(() => bumped.All(id => h.Find<Control>("expo-card-" + id) != null));
        return h;
    }
}
