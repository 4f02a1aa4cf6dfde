using System.Globalization;
using Garvora.UI.Localization;

namespace Garvora.Kds.Kitchen;

/// <summary>Small flags and formats shared by lines, priorities and the data-age banner.</summary>
public static class LineFlags
{
    /// <summary>Highest kitchen priority; the ⋯ menu cycles 0 → 1 → … → this → 0.</summary>
    public const int MaxKitchenPriority = 3;

    /// <summary>Data pushed by the live socket counts as stale after this long without a fetch.</summary>
    public const long LiveStaleMs = 120_000;

    /// <summary>Polled data (no live socket) counts as stale after two missed polls' worth.</summary>
    public const long PollStaleMs = 60_000;

    /// <summary>A LAN bridge's snapshot that the bridge cannot refresh from the cloud warns soonest.</summary>
    public const long CutOffSnapshotStaleMs = 30_000;

    private static readonly string[] RemovalPrefixes = ["no ", "without ", "remove ", "-", "−", "без ", "убрать ", "не "];

    /// <summary>
    /// A line quantity with its suffix: "2×", "0.5×"; by weight, kilograms with the unit ("0.35 kg").
    /// </summary>
    public static string FormatLineQtySuffixed(double qty, bool soldByWeight = false)
    {
        var n = Math.Round(qty, soldByWeight ? 3 : 2).ToString("0.###", CultureInfo.InvariantCulture);
        return soldByWeight ? n + " " + KdsServingLabels.Of(GarvoraLanguage.Current).Kg : n + "×";
    }

    /// <summary>A stored priority clamped to 0..<see cref="MaxKitchenPriority"/>; 0 means none.</summary>
    public static int NormalizeKitchenPriority(int priority) => Math.Clamp(priority, 0, MaxKitchenPriority);

    /// <summary>A modifier or note that takes something away ("no onions", "без лука", "-cheese"):
    /// drawn loud so the cook can't miss it.</summary>
    public static bool IsRemovalModifier(string? text)
    {
        var t = text?.TrimStart() ?? "";
        return RemovalPrefixes.Any(p => t.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How old the board's data is, or null when it was never synced.</summary>
    public static long? DataAgeMs(long nowMs, long? lastSyncAt) => lastSyncAt is { } at ? Math.Max(0, nowMs - at) : null;

    /// <summary>
    /// The age at which the data counts as stale: longer with the live socket pushing changes than
    /// when polling; a bridge snapshot the bridge can't refresh from the cloud warns soonest.
    /// </summary>
    public static long StaleAfterFor(bool liveFeed, bool snapshot = false, bool cloudReachable = true) =>
        snapshot && !cloudReachable ? CutOffSnapshotStaleMs : liveFeed ? LiveStaleMs : PollStaleMs;

    /// <summary>Stale once the data is older than <paramref name="staleAfterMs"/>. Data never synced is
    /// not "stale": the loading and error views speak for it.</summary>
    public static bool IsDataStale(long nowMs, long? lastSyncAt, long staleAfterMs) =>
        DataAgeMs(nowMs, lastSyncAt) is { } age && age > staleAfterMs;
}
