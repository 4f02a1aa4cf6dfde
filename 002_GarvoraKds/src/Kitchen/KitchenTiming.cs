using System.Globalization;

namespace Garvora.Kds.Kitchen;

/// <summary>The clock side of tickets: scheduled holds, course fire times and kitchen clock texts.</summary>
public static class KitchenTiming
{
    /// <summary>A scheduled ticket whose time to reach the kitchen is still ahead.</summary>
    public static bool IsHeldFuture(Ticket? t, long nowMs) => t?.HoldReleaseMs is { } release && release > nowMs;

    /// <summary>When <paramref name="course"/> is scheduled to fire, or null when it has no time.</summary>
    public static long? FireAtFor(IReadOnlyDictionary<int, long>? fireAt, int course) =>
        fireAt is not null && fireAt.TryGetValue(course, out var ms) ? ms : null;

    /// <summary>Unix ms as the kitchen's wall clock, "HH:mm" in the device's time zone.</summary>
    public static string FormatKitchenClock(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
}
