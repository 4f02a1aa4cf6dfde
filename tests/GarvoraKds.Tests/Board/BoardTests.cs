/*
 * Integration tests that run a real board against the backend of a CloudEnv and check both what
 * the board shows and what the backend ends up holding. Each test starts its own CloudEnv and
 * board through BoardEnv, then either acts on the board or writes to the backend directly with
 * Apply, as another device would. Writes made on the board show on screen at once but reach the
 * backend asynchronously, so the tests poll with Until. The cloud collection keeps these tests
 * from running in parallel with each other.
 */
using System.Text.Json.Nodes;
using Garvora.Kds.Board;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Cloud;
using Garvora.Kds.Tests.Station;
using Garvora.Sync;
using static Garvora.Kds.Tests.Board.BoardEnv;

namespace Garvora.Kds.Tests.Board;

/// <summary>The board's jobs on the backend stand-in: what it loads, and that its writes reach the backend.</summary>
[Collection("cloud")]
public sealed class BoardTests
{
    /// <summary>
    /// Writes straight to the backend, bypassing the board, so the board can learn of the change
    /// only through its live socket or a reload.
    /// </summary>
    private static void Apply(CloudEnv cloud, string orderId, JsonObject set) =>
        cloud.Backend.Apply([SyncCommand.New(SyncKinds.OrderSet, set, orderId).ToJson()]);

    [Fact]
    public async Task TicketsLoadFollowTheLocationFilterAndTheLiveSocket()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var ui = env.Board.Ui;
        // Order() sorts the ids, so the assertion does not depend on how the board arranges the
        // rail.
        Assert.Equal(["o-101", "o-102", "o-103", "o-201"], ui.Tickets.Select(t => t.OrderId).Order());
        var t = env.Ticket("o-101");
        Assert.Equal(("#101", "dine-in", "4"), (t.HeaderNo, t.OrderType, t.TableName));
        // Line states are given in the order the order lists its items.
        Assert.Equal([KitchenState.Ready, KitchenState.Cooking, KitchenState.Queued], t.Items.Select(i => i.State));
        Assert.Equal(["nuts"], t.GuestAllergy!.Codes!);
        // The cooking time comes from the menu entry for the line's dish, not from the order
        // itself.
        Assert.Equal(10, t.Items[1].CookingTime);
        Assert.Equal("pickup", env.Ticket("o-102").OrderType);
        // The warn and late minutes are taken from the backend's kitchen settings.
        Assert.Equal((8, 15), (ui.Appearance.WarnMin, ui.Appearance.LateMin));
        // With no location chosen, the stop list cannot be edited until a location is picked.
        Assert.True(ui.StopNeedsLocation);

        // Filtering is applied at once: only the river location's order, its stations and its stop
        // rows remain.
        env.Board.SetLocationFilter("loc-river");
        Assert.Equal(["o-201"], env.Board.Ui.Tickets.Select(t => t.OrderId));
        Assert.Equal(["st-hot", "st-pastry"], env.Board.Ui.Stations.Select(s => s.Id));
        Assert.Contains(env.Board.Ui.StopRows, r => r is { Id: "m-cake", Out: true });

        // A change written elsewhere comes through the live socket's notice.
        await Until(() => env.Board.Ui.LiveFeed);
        // Written only once the live feed is up, so the board sees the change through the socket
        // notice and not through its first load.
        Apply(cloud, "o-201", new JsonObject { ["rush"] = true });
        await Until(() => env.Ticket("o-201").Rush);

        // The floor cancels an order the kitchen has: it leaves the rail and the kitchen is told until it acknowledges.
        Apply(cloud, "o-102", new JsonObject { ["status"] = "cancelled" });
        // A cancel of an order the kitchen already has raises a whole-order void alert.
        await Until(() => env.Board.Ui.VoidAlerts.Any(v => v is { OrderId: "o-102", WholeOrder: true }));
        // The alert stays until it is acknowledged, and acknowledging removes it.
        env.Board.AckVoidAlert(env.Board.Ui.VoidAlerts[0].Id);
        Assert.Empty(env.Board.Ui.VoidAlerts);

        // The seed's kitchen message read here: its button waits for the backend, which then has it read.
        env.Board.MarkKitchenMsgRead(env.Ticket("o-201"), env.Ticket("o-201").KitchenMsgs.Single());
        // The message is marked pending at once and stays pending until the backend confirms the
        // write.
        Assert.Contains("msg-1", env.Board.Ui.KitchenMsgPending);
        await Until(() => env.Board.Ui.KitchenMsgPending.Count == 0);
        Assert.False(env.Order("o-201")["kitchenMsgs"]![0]!["unread"]!.GetValue<bool>());

        // Signed out: what was loaded for the person goes, and the board reads nothing without them.
        await env.Auth.Gateway.SignOutAsync(CancellationToken.None);
        // The second empty check below runs after a load has failed for lack of a session, proving
        // that no load refilled the rail.
        await env.Board.OnSignedOutAsync();
        Assert.Empty(env.Board.Ui.Tickets);
        await Until(() => env.Board.Ui.Error != null);
        Assert.Empty(env.Board.Ui.Tickets);
    }

    [Fact]
    public async Task APresetLocksTheStationsUntilUnlockedOrGone()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var board = env.Board;
        // Waits for the live feed, so the backend's preset change reaches the board without a
        // reload.
        await Until(() => board.Ui.LiveFeed);
        void Presets(JsonArray presets) =>
            cloud.Backend.Apply([SyncCommand.New(SyncKinds.SettingsSet, new JsonObject { ["presets"] = presets }).ToJson()]);
        // The preset covers only the cold station.
        Presets([new JsonObject { ["id"] = "p-cold", ["name"] = "Cold line", ["stationIds"] = new JsonArray("st-cold") }]);
        await Until(() => board.Ui.Presets is [{ Id: "p-cold" }]);

        board.LockToPreset(board.Ui.Presets[0]);
        // While locked, toggling a station is ignored, so the stations stay exactly those of the
        // preset.
        board.ToggleStation("st-grill");
        Assert.Equal(("p-cold", "Cold line"), (board.Ui.LockedPresetId, board.Ui.LockedPresetName));
        Assert.Equal(["st-cold"], board.Ui.StationIds);
        // Only tickets with cold lines still to make, and only those lines.
        Assert.Equal(["o-101", "o-103"], board.Ui.Tickets.Select(t => t.OrderId).Order());
        // o-102 drops out because it has no open cold line, and o-103 shows only its cold line.
        Assert.Equal(["o-103-1"], board.Ui.Tickets.Single(t => t.OrderId == "o-103").Items.Select(i => i.Key));

        board.UnlockPreset();
        // Once unlocked, toggling works again: the grill alone shows three tickets.
        board.ToggleStation("st-grill");
        Assert.Equal(["o-101", "o-102", "o-103"], board.Ui.Tickets.Select(t => t.OrderId).Order());
        // Stations are cleared first, so once the lock goes the board falls back to showing every
        // ticket.
        board.ClearStations();
        board.LockToPreset(board.Ui.Presets[0]);
        // Removing the locked preset on the backend releases the lock and shows the unknown-preset
        // toast.
        Presets([]);
        await Until(() => board.Ui.LockedPresetId == null);
        Assert.Equal(new KdsTexts().UnknownStationPreset, board.Ui.Toast);
        Assert.Equal(4, board.Ui.Tickets.Count);
    }

    [Fact]
    public async Task LineTapStartAllBumpAndUndoReachTheBackend()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var board = env.Board;

        // The tap shows on the board before the backend has it; the wait below covers the write
        // reaching the backend.
        board.AdvanceItem(env.Ticket("o-102"), env.Ticket("o-102").Items[0]);
        Assert.Equal(KitchenState.Cooking, env.Ticket("o-102").Items[0].State);
        await Until(() => env.ItemState("o-102", "o-102-1") == "cooking");

        // The held course is not started; firing it makes it the kitchen's work.
        board.StartAll(env.Ticket("o-103"));
        // StartAll starts only the unheld line; the held course's line stays queued.
        await Until(() => env.ItemState("o-103", "o-103-1") == "cooking");
        Assert.Equal("queued", env.ItemState("o-103", "o-103-2"));
        // Firing course 2 clears the held flag on that course's line.
        board.FireCourse(env.Ticket("o-103"), 2);
        await Until(() => env.Order("o-103")["items"]![1]!["held"]?.GetValue<bool>() == false);

        // A scheduled order waits under Upcoming until fired now.
        Apply(cloud, "o-201", new JsonObject { ["holdReleaseMs"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds() });
        // A hold release an hour ahead puts the order under Upcoming.
        await Until(() => Upcoming.Entries(board.Ui.Tickets, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Count == 1);
        // Firing now clears the hold and stamps firedAtMs.
        board.FireNow("o-201");
        await Until(() => env.Order("o-201")["holdReleaseMs"] == null && env.Order("o-201")["firedAtMs"] != null);

        // A bump takes the ticket off the rail at once and offers an undo; the backend gets
        // bumpedAtMs, its open lines are set done and the ticket joins the expo queue.
        board.BumpTicket(env.Ticket("o-101"));
        Assert.DoesNotContain(board.Ui.Tickets, t => t.OrderId == "o-101");
        Assert.Equal("o-101", board.Ui.BumpUndo?.OrderId);
        await Until(() => env.Order("o-101")["bumpedAtMs"] != null && env.ItemState("o-101", "o-101-3") == "done");
        Assert.Contains(board.Ui.ExpoQueue, e => e.OrderId == "o-101");

        // Undo restores each line's own earlier state, not just the bump stamp, as the three
        // states below show.
        board.UndoBump();
        await Until(() => env.Order("o-101")["bumpedAtMs"] == null && env.ItemState("o-101", "o-101-3") == "queued");
        Assert.Equal(["ready", "cooking", "queued"], new[] { "o-101-1", "o-101-2", "o-101-3" }.Select(i => env.ItemState("o-101", i)));
        // Waits until the ticket is back on the rail and no write is left unconfirmed, so the test
        // ends settled.
        await Until(() => board.Ui.Tickets.Any(t => t.OrderId == "o-101") && board.Ui.UnconfirmedOrderIds.Count == 0);

        // A pinned ticket isn't bumped by hand; the ⋯ menu's actions land on the order.
        board.TicketAction(env.Ticket("o-102"), KdsTicketAction.Pin);
        // Pin and Priority are written to the order; the priority lands as 1.
        board.TicketAction(env.Ticket("o-102"), KdsTicketAction.Priority);
        await Until(() => env.Order("o-102")["pinned"]?.GetValue<bool>() == true && env.Order("o-102")["priority"]?.GetValue<int>() == 1);
        // The bump is ignored for a pinned ticket; the stamp is checked at once because nothing is
        // written.
        board.BumpTicket(env.Ticket("o-102"));
        Assert.Null(env.Order("o-102")["bumpedAtMs"]);
        Assert.Contains(board.Ui.Tickets, t => t.OrderId == "o-102");
        // Nor by tapping its last line done.
        board.StartAll(env.Ticket("o-102"));
        // After StartAll, the steps 0, 1, 0, 1 move both lines from cooking to ready to done.
        foreach (var step in new[] { 0, 1, 0, 1 }) board.AdvanceItem(env.Ticket("o-102"), env.Ticket("o-102").Items[step]);
        await Until(() => env.ItemState("o-102", "o-102-2") == "done");
        // Finishing the last line does not bump a pinned ticket.
        Assert.Null(env.Order("o-102")["bumpedAtMs"]);
    }

    [Fact]
    public async Task SettingsSoundAndModeOutliveARestart()
    {
        await using var cloud = await CloudEnv.StartAsync();
        var auth = await cloud.SignedInAsync();
        // The first board is disposed at the end of the block, before the second starts with the
        // same session and data.
        await using (var first = await StartAsync(cloud, auth))
        {
            var b = first.Board;
            b.UpdateSettings(b.Ui.Settings with { WarnMinOverride = 3, KioskMode = true });
            b.SetSoundPrefs(b.Ui.Sound with { RingMode = KitchenRingMode.Continuous, Volume = 40 });
            // Toggling turns the sound off, so the second board reads SoundOn as false.
            b.ToggleSound();
            b.SetMode(KdsMode.Expo);
            b.SetLocationFilter("loc-center");
        }
        // Everything checked below has to come back from storage, because this is a new board.
        await using var again = await StartAsync(cloud, auth);
        var ui = again.Board.Ui;
        Assert.Equal((3, true), (ui.Settings.WarnMinOverride, ui.Settings.KioskMode));
        Assert.Equal((KitchenRingMode.Continuous, 40, false), (ui.Sound.RingMode, ui.Sound.Volume, ui.SoundOn));
        Assert.Equal((KdsMode.Expo, "loc-center"), (ui.Mode, ui.LocationFilter));
    }

    [Fact]
    public async Task RecallAndStopListReachTheBackend()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var board = env.Board;
        // Bumping puts the ticket in Recall, where each of its lines can be recalled.
        board.BumpTicket(env.Ticket("o-102"));
        var entry = board.Ui.Recall.Single(e => e.OrderId == "o-102");
        board.ToggleRecallView(entry);
        Assert.All(board.Ui.RecallView!.Lines!, l => Assert.True(l.Recallable));

        // Recalling one line unbumps the order and brings just that line back to ready; the other
        // line stays done.
        board.RecallLine(entry, "o-102-2", "nothing");
        await Until(() => env.Order("o-102")["bumpedAtMs"] == null && env.ItemState("o-102", "o-102-2") == "ready");
        Assert.Equal("done", env.ItemState("o-102", "o-102-1"));
        // The line is no longer recallable, so the call only shows the text given as its last
        // argument.
        board.RecallLine(entry, "o-102-2", "nothing");
        Assert.Equal("nothing", board.Ui.Toast);

        // Recalling the whole ticket brings every line back and closes the recall view.
        board.BumpTicket(env.Ticket("o-102"));
        board.RecallTicket(board.Ui.Recall.Single(e => e.OrderId == "o-102"));
        await Until(() => env.Order("o-102")["bumpedAtMs"] == null && env.ItemState("o-102", "o-102-1") == "ready");
        Assert.Null(board.Ui.RecallView);

        // With a location chosen, the stop list becomes editable.
        board.SetLocationFilter("loc-center");
        Assert.False(board.Ui.StopNeedsLocation);
        // The stop row counts as out at once; the backend's stop list for that location gets the
        // dish afterwards.
        board.SetStop(board.Ui.StopRows.Single(r => r.Id == "m-burger"), true);
        Assert.Equal(1, board.Ui.StopOutCount);
        await Until(() => cloud.Backend.Menu()["stopList"]!["loc-center"]?.AsArray().Any(i => (string)i! == "m-burger") == true);
    }

    [Fact]
    public async Task ExpoHandsOffReturnsToKitchenAndReceivesReturns()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var board = env.Board;
        // The expo queue keeps bump order; o-102 is a pickup order, so its hand-off is Pickup.
        board.BumpTicket(env.Ticket("o-101"));
        board.BumpTicket(env.Ticket("o-102"));
        Assert.Equal(["o-101", "o-102"], board.Ui.ExpoQueue.Select(e => e.OrderId));
        Assert.Equal(ExpoHandoff.Pickup, board.Ui.ExpoQueue[1].Handoff);

        // Hand-off confirms with a toast and sets the order's status to handed on the backend.
        board.HandOff(board.Ui.ExpoQueue[0]);
        Assert.NotNull(board.Ui.Toast);
        // Returning to the kitchen removes the bump and leaves every line ready.
        board.ReturnToKitchen(board.Ui.ExpoQueue.Single(e => e.OrderId == "o-102"));
        Assert.Empty(board.Ui.ExpoQueue);
        await Until(() => (string?)env.Order("o-101")["status"] == "handed" && env.Order("o-102")["bumpedAtMs"] == null);
        Assert.All(env.Ticket("o-102").Items, i => Assert.Equal(KitchenState.Ready, i.State));

        // A courier brings o-201 back; the expo receives it and it waits at the pass again.
        Apply(cloud, "o-201", new JsonObject { ["bumpedAtMs"] = 1, ["return"] = new JsonObject { ["holderSub"] = "courier-7", ["courierName"] = "Kostya" } });
        // A bumped order carrying a return object with a holder shows as a return at the expo.
        await Until(() => board.Ui.ExpoReturns.Any(r => r.OrderId == "o-201"));
        // The receive is in flight until the backend answers, then the return is cleared and the
        // order joins the pass again.
        board.ReceiveReturn(board.Ui.ExpoReturns[0]);
        Assert.Contains(board.Ui.ExpoReceive["o-201"].Phase, new[] { ExpoReceivePhase.Receiving, ExpoReceivePhase.Accepting });
        await Until(() => board.Ui.ExpoReceive.Count == 0 && board.Ui.ExpoQueue.Any(e => e.OrderId == "o-201"));
        Assert.Null(env.Order("o-201")["return"]);

        // Nobody receives a return they are bringing back themselves.
        Apply(cloud, "o-103", new JsonObject { ["bumpedAtMs"] = 1, ["return"] = new JsonObject { ["holderSub"] = "owner-1" } });
        // owner-1 is the holder here, which the board treats as the signed-in person returning it
        // to themselves.
        await Until(() => board.Ui.ExpoReturns.Any(r => r.OrderId == "o-103"));
        board.ReceiveReturn(board.Ui.ExpoReturns.Single(r => r.OrderId == "o-103"));
        // The board refuses the receive itself, with reason self_receive, without waiting for the
        // backend.
        Assert.Equal(new ExpoReceiveState(ExpoReceivePhase.Rejected, "self_receive"), board.Ui.ExpoReceive["o-103"]);
        // Dismissing the card also clears its receive state.
        board.DismissReturn(board.Ui.ExpoReturns.Single(r => r.OrderId == "o-103"));
        Assert.Empty(board.Ui.ExpoReceive);
    }

    [Fact]
    public async Task AReceiveTheBackendHasNotConfirmedKeepsItsReturnCard()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        var board = env.Board;
        // A bump stamp of 1 together with a holder is enough for the board to show a return card.
        Apply(cloud, "o-201", new JsonObject { ["bumpedAtMs"] = 1, ["return"] = new JsonObject { ["holderSub"] = "courier-7" } });
        await Until(() => board.Ui.ExpoReturns.Any(r => r.OrderId == "o-201"));

        // The backend can't be reached: the card stays with its state rather than joining the pass.
        await cloud.DownAsync();
        // With the backend down, the receive stays Receiving, and the card neither leaves nor
        // joins the pass.
        board.ReceiveReturn(board.Ui.ExpoReturns[0]);
        Assert.Equal(ExpoReceivePhase.Receiving, board.Ui.ExpoReceive["o-201"].Phase);
        Assert.Equal(["o-201"], board.Ui.ExpoReturns.Select(r => r.OrderId));
        Assert.DoesNotContain(board.Ui.ExpoQueue, e => e.OrderId == "o-201");
        // Once the backend is back, the pending receive completes and clears both lists.
        await cloud.UpAsync();
        await Until(() => board.Ui.ExpoReturns.Count == 0 && board.Ui.ExpoReceive.Count == 0);
    }

    [Fact]
    public async Task AStationBoardReadsItsFeedAndLeavesHandOffToAPerson()
    {
        await using var cloud = await CloudEnv.StartAsync();
        // The station is registered under a signed-in person, who then signs out, so only the
        // station runs the board.
        var (auth, station) = await StationTests.RegisteredAsync(cloud);
        await using var _ = station;
        await auth.Gateway.SignOutAsync(CancellationToken.None);
        await using var env = await StartAsync(cloud, auth, station);
        var ui = env.Board.Ui;
        Assert.True(ui.StationMode);
        // The feed comes from the station, and stop-list edits are refused without a person.
        Assert.Equal((KdsFeedSource.Station, false), (ui.Source, ui.StopWritable));
        Assert.Equal(["o-201"], ui.Tickets.Select(t => t.OrderId));
        // The menu comes with the feed, so a station's lines know their dish (cooking time, card, allergens).
        Assert.Equal(4, env.Ticket("o-201").Items[0].CookingTime);
        // A station cannot hand off; the board asks for someone to sign in instead.
        env.Board.HandOff(new ExpoEntry { OrderId = "o-201", HeaderNo = "#201" });
        Assert.Equal(env.Board.Ui.Toast, new KdsTexts().StationHandoffSignIn);
    }

    [Fact]
    public async Task WithoutAJournalAWriteIsRefusedOnScreenAndSoundFollowsItsRules()
    {
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await StartAsync(cloud);
        // A second board over the same data directory gets no journal: its taps can't be kept.
        await using var second = await StartAsync(cloud, env.Auth);
        // The second runtime over the same data directory gets no engine, so it has no journal to
        // record taps in.
        Assert.Null(second.Sync.Engine);
        // The tap is refused outright: a toast, no state change on screen and nothing awaiting
        // confirmation.
        second.Board.AdvanceItem(second.Ticket("o-102"), second.Ticket("o-102").Items[0]);
        Assert.Equal(new KdsTexts().SaveError, second.Board.Ui.Toast);
        Assert.Equal(KitchenState.Queued, second.Ticket("o-102").Items[0].State);
        Assert.Empty(second.Board.Ui.UnconfirmedOrderIds);

        // Once: no repeat. Until started: again after the repeat interval while a ticket is unstarted.
        var b = env.Board;
        // SoundTick takes the time, a flag that a ticket is still unstarted, and the ids of
        // tickets that have just turned late.
        var t0 = 10_000_000L;
        // The default ring mode does not beep on this tick.
        b.SoundTick(t0, true, []);
        Assert.Equal(0, env.Beeps);
        // In continuous mode the first three ticks give one beep between them; the one at the
        // repeat interval with the flag false adds none.
        b.SetSoundPrefs(b.Ui.Sound with { RingMode = KitchenRingMode.Continuous });
        b.SoundTick(t0, true, []);
        b.SoundTick(t0 + 5_000, true, []);
        b.SoundTick(t0 + KdsBoard.ChimeRepeatMs, false, []);
        Assert.Equal(1, env.Beeps);
        // At the repeat interval, with a ticket still unstarted, it rings again.
        b.SoundTick(t0 + KdsBoard.ChimeRepeatMs, true, []);
        Assert.Equal(2, env.Beeps);
        // The late alert rings once for each ticket that turns late; not at all with the sound off.
        b.SetSoundPrefs(b.Ui.Sound with { RingMode = KitchenRingMode.Once });
        // A ticket that turns late rings once: the same id on the next tick adds nothing.
        b.SoundTick(t0, false, ["a"]);
        b.SoundTick(t0, false, ["a"]);
        Assert.Equal(3, env.Beeps);
        // With the sound off, even a newly late ticket does not ring.
        b.ToggleSound();
        b.SoundTick(t0, false, ["a", "b"]);
        Assert.Equal(3, env.Beeps);
    }
}
