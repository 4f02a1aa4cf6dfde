using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Tests.Kitchen;

public class KitchenRulesTests
{
    private const long Min = 60_000;
    private const long Now = 1_700_000_000_000;

    private static Ticket T(string id, long ageMin = 0, bool rush = false, int priority = 0, long? deadline = null,
        long? release = null, params TicketItem[] items) =>
        new() { OrderId = id, HeaderNo = "#" + id, AgeAnchorMs = Now - ageMin * Min, Rush = rush, Priority = priority,
            DeadlineMs = deadline, HoldReleaseMs = release, Items = items };

    private static TicketItem I(string key, KitchenState s, bool held = false) => new() { Key = key, Name = key, State = s, Held = held };

    [Fact]
    public void UrgencyTurnsAtTheEffectiveThresholdsAndWaitsForAScheduledTicket()
    {
        var ap = KdsAppearance.Default with { WarnMin = 5, LateMin = 10 };
        var own = new KdsSettings { WarnMinOverride = 8 };
        // The terminal's warn wins over the account's; late never comes before warn.
        Assert.Equal((8, 10), (KitchenLogic.EffectiveWarnMin(own, ap), KitchenLogic.EffectiveLateMin(own, ap)));
        Assert.Equal(12, KitchenLogic.EffectiveLateMin(new KdsSettings { WarnMinOverride = 12 }, ap));
        Assert.Equal(1, KitchenLogic.EffectiveWarnMin(new KdsSettings { WarnMinOverride = 0 }, ap));

        Urgency At(long ms) => KitchenLogic.TicketUrgency(Now, T("a") with { AgeAnchorMs = Now - ms }, 5, 10);
        Assert.Equal([Urgency.Fresh, Urgency.Warn, Urgency.Warn, Urgency.Late],
            new[] { 5 * Min - 1, 5 * Min, 10 * Min - 1, 10 * Min }.Select(At));
        // An old ticket whose release is still ahead has not started its clock.
        Assert.Equal(Urgency.Fresh, KitchenLogic.TicketUrgency(Now, T("b", 30, release: Now + 1), 5, 10));
    }

    [Fact]
    public void DisplaySortPutsRushThenPriorityThenTheChosenOrder()
    {
        var list = new[]
        {
            T("old", 20), T("new", 1), T("prio", 2, priority: 9), T("rush", 0, rush: true),
            T("due", 3, deadline: Now + Min), T("same", 20),
        };
        string Ids(KdsSortOrder o) => string.Join(",", KitchenLogic.SortTicketsForDisplay(list, o).Select(t => t.OrderId));
        Assert.Equal("rush,prio,old,same,due,new", Ids(KdsSortOrder.OldestFirst));
        Assert.Equal("rush,prio,new,due,old,same", Ids(KdsSortOrder.NewestFirst));
        Assert.Equal("rush,prio,due,old,same,new", Ids(KdsSortOrder.Deadline));
    }

    [Fact]
    public void ElapsedAndEtaTexts()
    {
        Assert.Equal("0:00", KitchenLogic.FormatElapsed(Now, Now + 5000, KdsTimerFormat.Clock, "min"));
        Assert.Equal("9:05", KitchenLogic.FormatElapsed(Now, Now - 545_000, KdsTimerFormat.Clock, "min"));
        Assert.Equal("1:02:03", KitchenLogic.FormatDuration(3_723_999));
        Assert.Equal("9 min", KitchenLogic.FormatElapsed(Now, Now - 599_999, KdsTimerFormat.Minutes, "min"));
        // The countdown rounds up, so the last seconds still say a minute; an hour on reads h:mm.
        Assert.Equal(["1 min", "1 min", "2 min", "0 min", "1:05"],
            new[] { 1_000L, 60_000, 60_001, 0, -65 * Min }.Select(d => KdsGuestAllergy.FormatEta(d, "min")));
    }

    [Fact]
    public void ScheduledTicketsWaitUnderUpcomingUntilTheirReleaseThenJoinTheRail()
    {
        var list = new[] { T("late", release: Now + 2 * Min), T("now", release: Now), T("live"), T("soon", release: Now + Min) };
        Assert.Equal(["soon", "late"], Upcoming.Entries(list, Now).Select(t => t.OrderId));
        Assert.Equal(["now", "live"], Upcoming.Rail(list, Now).Select(t => t.OrderId));
        Assert.Equal(4, Upcoming.Rail(list, Now + 2 * Min).Count);

        // The overflow chip counts cards below the fold and jumps to the first late one among them.
        Assert.Null(RailOverflow.Of([("a", true, true)]));
        Assert.Equal(new RailOverflow(3, 1, "d"), RailOverflow.Of([("a", true, true), ("b", false, false), ("c", false, false), ("d", false, true)]));
    }

    [Fact]
    public void HideDoneAndOpenWork()
    {
        var ap = KdsAppearance.Default with { HideDone = true };
        Assert.True(KitchenLogic.EffectiveHideDone(new KdsSettings(), ap));
        Assert.False(KitchenLogic.EffectiveHideDone(new KdsSettings { HideDoneOverride = false }, ap));

        // Ready lines still need a bump; held, done and cancelled ones are not the kitchen's work now.
        Assert.Equal([true, true, true, false, false, false],
            new[] { I("q", KitchenState.Queued), I("c", KitchenState.Cooking), I("r", KitchenState.Ready),
                I("d", KitchenState.Done), I("x", KitchenState.Cancelled), I("h", KitchenState.Queued, held: true) }
            .Select(KitchenLogic.IsCookingNow));
        Assert.True(KitchenLogic.IsHeldPending(I("h", KitchenState.Queued, held: true)));
        Assert.False(KitchenLogic.IsHeldPending(I("h", KitchenState.Cancelled, held: true)));

        // The chime rings for a ticket nobody has started; a cancelled line doesn't count as started.
        Assert.True(KitchenAlarms.IsUnstarted(T("u", items: [I("a", KitchenState.Queued), I("b", KitchenState.Cancelled)]), Now));
        Assert.False(KitchenAlarms.IsUnstarted(T("s", items: [I("a", KitchenState.Queued), I("b", KitchenState.Cooking)]), Now));
        Assert.False(KitchenAlarms.IsUnstarted(T("h", items: [I("a", KitchenState.Queued, held: true)]), Now));
    }

    [Fact]
    public void StaleDataAge()
    {
        Assert.Null(LineFlags.DataAgeMs(Now, null));
        Assert.Equal(0, LineFlags.DataAgeMs(Now, Now + 5000)); // a clock running ahead reads as fresh
        Assert.False(LineFlags.IsDataStale(Now, null, 1));
        var live = LineFlags.StaleAfterFor(liveFeed: true);
        var polled = LineFlags.StaleAfterFor(liveFeed: false);
        Assert.True(live > polled);
        Assert.False(LineFlags.IsDataStale(Now, Now - polled, polled));
        Assert.True(LineFlags.IsDataStale(Now, Now - polled - 1, polled));
        // A bridge snapshot it can't refresh from the cloud warns before the live threshold would.
        Assert.True(LineFlags.StaleAfterFor(true, snapshot: true, cloudReachable: false) < polled);
        Assert.Equal(live, LineFlags.StaleAfterFor(true, snapshot: true, cloudReachable: true));
    }
}
