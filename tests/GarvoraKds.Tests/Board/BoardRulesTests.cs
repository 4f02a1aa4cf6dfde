/*
 * Unit tests of the board's pure rules, with no backend. They cover state stepping and station
 * filtering, all-day counts, void alerts built from before and after snapshots, and schedule
 * windows and labels. They also cover lenient parsing and merging of order documents. Tickets and
 * lines are built in memory by two small factories, and each assertion pins one rule with concrete
 * values.
 */
using System.Text.Json.Nodes;
using Garvora.Kds.Board;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Sync;
using static Garvora.Kds.Kitchen.KitchenState;

namespace Garvora.Kds.Tests.Board;

/// <summary>The board's rules where a slip would misdirect the kitchen.</summary>
public sealed class BoardRulesTests
{
    /// <summary>
    /// Names are "dish " plus the key, so all-day and void results can be matched by name; the
    /// defaults are quantity 1, no station and not held.
    /// </summary>
    private static TicketItem Item(string key, KitchenState state, double qty = 1, string? station = null, bool held = false) =>
        new() { Key = key, Name = "dish " + key, State = state, Quantity = qty, StationId = station, Held = held };

    /// <summary>
    /// The header number is "#" plus the id, mirroring how a numbered order reads on the board.
    /// </summary>
    private static Ticket Ticket(string id, params TicketItem[] items) => new() { OrderId = id, HeaderNo = "#" + id, Items = items };

    [Fact]
    public void LinesStepForwardAndAStationSeesOnlyItsOwnOpenWork()
    {
        // Lines step Queued to Cooking to Ready to Done; the ! is safe only because each of these
        // three states has a next state.
        Assert.Equal([Cooking, Ready, Done], new[] { Queued, Cooking, Ready }.Select(s => KdsBoardRules.NextState(s)!.Value));
        Assert.Null(KdsBoardRules.NextState(Done));
        Assert.Null(KdsBoardRules.NextState(Cancelled));
        // Done and Cancelled both count as finished, so a ticket with one done line and one
        // cancelled line is all done.
        Assert.True(KdsBoardRules.AllDone([Item("a", Done), Item("b", Cancelled)]));
        // A ticket whose only line is cancelled is not all done: at least one line must actually
        // be done.
        Assert.False(KdsBoardRules.AllDone([Item("a", Cancelled)]));
        Assert.False(KdsBoardRules.AllDone([Item("a", Done), Item("b", Ready)]));

        // One line per case: a finished grill line, an open cold line, and a line with no station.
        var t = Ticket("1", Item("g", Done, station: "grill"), Item("c", Queued, station: "cold"), Item("x", Queued));
        // An empty station set means no filtering, and the very same ticket instance comes back.
        Assert.Same(t, KdsBoardRules.ForStations(t, new HashSet<string>()));
        // Only open lines of the chosen stations stay; the line with no station is dropped as
        // well.
        Assert.Equal(["c"], KdsBoardRules.ForStations(t, new HashSet<string> { "cold" })!.Items.Select(i => i.Key));
        // The grill's only line is already done, so the ticket vanishes from a grill view instead
        // of showing empty.
        Assert.Null(KdsBoardRules.ForStations(t, new HashSet<string> { "grill" }));
    }

    [Fact]
    public void AllDayCountsOnlyWorkStillToCookOnTheRail()
    {
        // Ticket 1 gives 2 of dish a; its ready line b and held line c are left out. Ticket 2 adds
        // 1 cooking a. Ticket 3's 5 are on hold until a minute after now, so they are left out.
        // That gives 3 in total.
        var now = 1_000_000L;
        var tickets = new[]
        {
            Ticket("1", Item("a", Queued, 2), Item("b", Ready), Item("c", Queued, held: true)) with { },
            Ticket("2", Item("a", Cooking, 1)),
            Ticket("3", Item("a", Queued, 5)) with { HoldReleaseMs = now + 60_000 },
        };
        var all = KdsBoardRules.AllDay(tickets, now);
        // A single entry for dish a: ready, held and scheduled work yield no entries of their own.
        Assert.Equal([new KdsAllDayEntry("dish a", 3, false)], all);
    }

    [Fact]
    public void VoidsNameWhatTheFloorTookFromOrdersTheKitchenHad()
    {
        // What the kitchen had before the change; order 2's line d is already done.
        var before = new Dictionary<string, Ticket>
        {
            ["1"] = Ticket("1", Item("a", Queued, 2), Item("b", Cooking)),
            ["2"] = Ticket("2", Item("a", Cooking, 3), Item("b", Queued), Item("c", Queued), Item("d", Done)),
            ["3"] = Ticket("3", Item("a", Queued)),
            ["4"] = Ticket("4", Item("a", Queued)),
        };
        // After the change: order 1 is flagged true, order 2 shrank, order 3 is unchanged and
        // order 4 is absent.
        var after = new Dictionary<string, (Ticket, bool)>
        {
            ["1"] = (before["1"], true),
            ["2"] = (Ticket("2", Item("a", Cooking, 1), Item("c", Cancelled)), false),
            ["3"] = (before["3"], false),
        };
        var n = 0;
        // The id factory is called once for each alert made, giving v1, v2 and so on.
        var alerts = KdsBoardRules.Voids(before, after, () => "v" + ++n);
        // Only orders 1 and 2 raise alerts: order 3 is unchanged, and order 4's absence from the
        // after map raises none.
        Assert.Equal(2, alerts.Count);
        Assert.True(alerts[0].WholeOrder);
        // Each line carries the dish, then the quantity before and after: order 1's flag voids all
        // of its lines to 0.
        Assert.Equal([new VoidAlertLine("dish a", 2, 0), new VoidAlertLine("dish b", 1, 0)], alerts[0].Lines);
        // In order 2, a drops from 3 to 1, b vanished and c was cancelled, so both go to 0; d was
        // already done and is not named.
        Assert.Equal([new VoidAlertLine("dish a", 3, 1), new VoidAlertLine("dish b", 1, 0), new VoidAlertLine("dish c", 1, 0)],
            alerts[1].Lines);
    }

    [Fact]
    public void SetHoursRunPastMidnightAndReadAsOneLine()
    {
        // Days are numbered 1 to 7 from Monday, and times are minutes after midnight (480 is
        // 08:00, 1380 is 23:00).
        var weekdays = new KdsSetSchedule([1, 2, 3, 4, 5], 8 * 60, 23 * 60);
        var night = new KdsSetSchedule([5], 22 * 60, 2 * 60);
        // 2024-01-05 is a Friday.
        Assert.True(StationSets.IsOpen(weekdays, new DateTime(2024, 1, 5, 8, 0, 0)));
        // The end minute is exclusive: at 23:00 the weekday set is already closed.
        Assert.False(StationSets.IsOpen(weekdays, new DateTime(2024, 1, 5, 23, 0, 0)));
        // Saturday is day 6, which is outside the set.
        Assert.False(StationSets.IsOpen(weekdays, new DateTime(2024, 1, 6, 12, 0, 0)));
        // A window whose end is before its start runs past midnight and belongs to its starting
        // day: Friday 22:00 to 02:00 covers Saturday 01:30.
        Assert.True(StationSets.IsOpen(night, new DateTime(2024, 1, 6, 1, 30, 0)));
        // Friday 01:30 would belong to Thursday's night window, and Thursday is not in this set.
        Assert.False(StationSets.IsOpen(night, new DateTime(2024, 1, 5, 1, 30, 0)));
        // A start equal to the end means the whole day is open, up to 23:59.
        Assert.True(StationSets.IsOpen(new KdsSetSchedule([6], 0, 0), new DateTime(2024, 1, 6, 23, 59, 0)));

        var days = "Mon Tue Wed Thu Fri Sat Sun".Split(' ');
        // Consecutive days collapse into a range joined with an en dash.
        Assert.Equal("Mon–Fri 08:00–23:00", StationSets.ScheduleLabel(weekdays, days, "every day"));
        // All seven days use the given every-day text instead of day names.
        Assert.Equal("every day 22:00–02:00", StationSets.ScheduleLabel(night with { Days = [1, 2, 3, 4, 5, 6, 7] }, days, "every day"));
        // Days that are not consecutive come out sorted and comma-joined, so [3, 1] reads "Mon,
        // Wed"; 720 and 900 minutes are 12:00 and 15:00.
        Assert.Equal("Mon, Wed 12:00–15:00", StationSets.ScheduleLabel(new KdsSetSchedule([3, 1], 720, 900), days, "every day"));
    }

    [Fact]
    public void OrderDocumentsReadLenientlyAndMergeLikeTheBackend()
    {
        // Backend aliases are normalised: dine_in reads as dine-in and takeaway as pickup.
        Assert.Equal(["dine-in", "pickup", "delivery", "catering"],
            new[] { "dine_in", "takeaway", "delivery", "catering" }.Select(KdsOrderDocs.OrderType));
        // A plain string is split on commas into allergy codes.
        Assert.Equal(["nuts", "milk"], KdsOrderDocs.Allergy(JsonValue.Create("nuts, milk"))!.Codes!);
        // Text that does not read as codes is kept whole as the note.
        Assert.Equal("no peanuts at all", KdsOrderDocs.Allergy(JsonValue.Create("no peanuts at all"))!.Note);
        // An allergy object with no codes and no note gives null, so no allergy badge is shown.
        Assert.Null(KdsOrderDocs.Allergy(new JsonObject { ["codes"] = new JsonArray() }));
        // A source prefix names the delivery channel.
        Assert.Equal(ExpoChannel.Wolt, KdsOrderDocs.Channel("source:wolt", false));
        // A pos source with the second argument true reads as the own-courier channel.
        Assert.Equal(ExpoChannel.OwnCourier, KdsOrderDocs.Channel("pos", true));

        // Numbers sent as strings ("5", "2") and the state "working" must still parse.
        var doc = JsonNode.Parse("""
            {"orders":[{"id":"o1","number":7,"createdAtMs":"5","rush":true,"bumpedAtMs":9,
              "items":[{"id":"i1","state":"working","quantity":"2"}]}]}
            """)!.AsObject();
        // The name lookup finds nothing, so the line takes the fallback name passed last.
        var t = KdsOrderDocs.Ticket(KdsOrderDocs.Orders(doc)[0], _ => null, "gone");
        // The header is built from number 7, the age anchor is parsed from the string "5", working
        // maps to Cooking, and the quantity "2" becomes 2.0.
        Assert.Equal(("#7", 5L, "gone", Cooking, 2.0), (t.HeaderNo, t.AgeAnchorMs, t.Items[0].Name, t.Items[0].State, t.Items[0].Quantity));

        // Setting bumpedAtMs to null removes the bump, so the order counts as in the kitchen
        // again.
        Assert.True(KdsOrderDocs.Apply(doc, SyncCommand.New(SyncKinds.OrderSet, new JsonObject { ["bumpedAtMs"] = null, ["rush"] = false }, "o1")));
        Assert.True(KdsOrderDocs.InKitchen(KdsOrderDocs.Orders(doc)[0]));
        // An item-set for an item id that is not on the order changes nothing and reports false.
        Assert.False(KdsOrderDocs.Apply(doc, SyncCommand.New(SyncKinds.ItemSet, new JsonObject { ["state"] = "done" }, "o1", "nope")));
        // rush reads false because the earlier order-set wrote false over the document's true.
        Assert.False(KdsOrderDocs.Bool(KdsOrderDocs.Orders(doc)[0], "rush"));
    }
}
