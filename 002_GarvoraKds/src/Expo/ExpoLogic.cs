namespace Garvora.Kds.Expo;

/// <summary>The expo queue's rules: the group filter and the per-group counts on its chips.</summary>
public static class ExpoLogic
{
    /// <summary>The orders the queue shows under <paramref name="filter"/>, in the queue's own order;
    /// null shows them all.</summary>
    public static IReadOnlyList<ExpoEntry> FilterQueue(IReadOnlyList<ExpoEntry> queue, ExpoGroup? filter) =>
        filter is { } g ? queue.Where(e => e.Group == g).ToList() : queue;

    /// <summary>How many orders each group holds; a group with none is absent.</summary>
    public static IReadOnlyDictionary<ExpoGroup, int> GroupCounts(IReadOnlyList<ExpoEntry> queue) =>
        queue.GroupBy(e => e.Group).ToDictionary(g => g.Key, g => g.Count());
}
