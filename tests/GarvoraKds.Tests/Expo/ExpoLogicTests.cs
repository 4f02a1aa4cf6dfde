/*
 * Checks ExpoLogic's filter and group counts on a four-entry queue that holds two Delivery
 * entries.
 */
using Garvora.Kds.Expo;

namespace Garvora.Kds.Tests.Expo;

public class ExpoLogicTests
{
    private static ExpoEntry E(string id, ExpoGroup g) => new() { OrderId = id, HeaderNo = "#" + id, Group = g };

    private static readonly ExpoEntry[] Queue =
    [
        E("1", ExpoGroup.Delivery), E("2", ExpoGroup.DineIn), E("3", ExpoGroup.Delivery), E("4", ExpoGroup.Pickup),
    ];

    [Fact]
    public void Filter_keeps_queue_order_and_only_the_chosen_group()
    {
        // A null group keeps every entry, and Delivery keeps 1 and 3 in their queue order.
        Assert.Equal(["1", "2", "3", "4"], ExpoLogic.FilterQueue(Queue, null).Select(e => e.OrderId));
        Assert.Equal(["1", "3"], ExpoLogic.FilterQueue(Queue, ExpoGroup.Delivery).Select(e => e.OrderId));
        Assert.Empty(ExpoLogic.FilterQueue([E("5", ExpoGroup.DineIn)], ExpoGroup.Pickup));
    }

    [Fact]
    public void Group_counts_match_each_filter_and_skip_empty_groups()
    {
        var counts = ExpoLogic.GroupCounts(Queue);
        // GetValueOrDefault gives 0 for groups missing from the counts, so each enum value must
        // match its filter's count, including groups with no entries.
        foreach (var g in Enum.GetValues<ExpoGroup>())
            Assert.Equal(ExpoLogic.FilterQueue(Queue, g).Count, counts.GetValueOrDefault(g));
        Assert.False(ExpoLogic.GroupCounts([E("5", ExpoGroup.DineIn)]).ContainsKey(ExpoGroup.Delivery));
    }
}
