using System.Globalization;
using Garvora.Kds.Data;

namespace Garvora.Kds.Kitchen;

/// <summary>The kitchen board's core rules: thresholds, urgency, line states, order and time texts.</summary>
public static class KitchenLogic
{
    /// <summary>Minutes to warn: the terminal's override, else the account's; never below one.</summary>
    public static int EffectiveWarnMin(KdsSettings s, KdsAppearance ap) => Math.Max(1, s.WarnMinOverride ?? ap.WarnMin);

    /// <summary>Minutes to late: the terminal's override, else the account's; never before warn.</summary>
    public static int EffectiveLateMin(KdsSettings s, KdsAppearance ap) =>
        Math.Max(EffectiveWarnMin(s, ap), s.LateMinOverride ?? ap.LateMin);

    public static bool EffectiveHideDone(KdsSettings s, KdsAppearance ap) => s.HideDoneOverride ?? ap.HideDone;

    /// <summary>
    /// Fresh until the ticket has been in the kitchen <paramref name="warnMin"/> minutes, Warn until
    /// <paramref name="lateMin"/>, then Late. A scheduled ticket not yet due is Fresh: its clock
    /// hasn't started.
    /// </summary>
    public static Urgency TicketUrgency(long nowMs, Ticket t, int warnMin, int lateMin)
    {
        if (KitchenTiming.IsHeldFuture(t, nowMs)) return Urgency.Fresh;
        var age = nowMs - t.AgeAnchorMs;
        if (age >= lateMin * 60_000L) return Urgency.Late;
        return age >= warnMin * 60_000L ? Urgency.Warn : Urgency.Fresh;
    }

    /// <summary>A line that is the kitchen's work right now: fired and not yet done or cancelled.
    /// A ticket with none has nothing left to start or bump.</summary>
    public static bool IsCookingNow(TicketItem i) =>
        !i.Held && i.State is KitchenState.Queued or KitchenState.Cooking or KitchenState.Ready;

    /// <summary>A held line still waiting for its course to be fired.</summary>
    public static bool IsHeldPending(TicketItem i) => i.Held && i.State == KitchenState.Queued;

    /// <summary>
    /// Rail order: rush tickets first, then higher priority, then the chosen order; the order id
    /// breaks ties so cards don't swap places between renders.
    /// </summary>
    public static IReadOnlyList<Ticket> SortTicketsForDisplay(IReadOnlyList<Ticket> tickets, KdsSortOrder order)
    {
        var sorted = tickets
            .OrderByDescending(t => t.Rush)
            .ThenByDescending(t => LineFlags.NormalizeKitchenPriority(t.Priority));
        sorted = order switch
        {
            KdsSortOrder.NewestFirst => sorted.ThenByDescending(t => t.AgeAnchorMs),
            // Orders without a promised time go after those with one.
            KdsSortOrder.Deadline => sorted.ThenBy(t => t.DeadlineMs ?? long.MaxValue).ThenBy(t => t.AgeAnchorMs),
            _ => sorted.ThenBy(t => t.AgeAnchorMs),
        };
        return sorted.ThenBy(t => t.OrderId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A span as a clock, language-free: "0:45", "12:05", "1:02:03". Negative spans (clock skew)
    /// read as zero.
    /// </summary>
    public static string FormatDuration(long ms)
    {
        var s = Math.Max(0, ms) / 1000;
        var (h, m, sec) = (s / 3600, s / 60 % 60, s % 60);
        return h > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{sec:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{m}:{sec:00}");
    }

    /// <summary>The header timer: time since <paramref name="anchorMs"/> as a clock, or whole minutes
    /// with <paramref name="minutesSuffix"/>.</summary>
    public static string FormatElapsed(long nowMs, long anchorMs, KdsTimerFormat format, string minutesSuffix) =>
        format == KdsTimerFormat.Minutes
            ? (Math.Max(0, nowMs - anchorMs) / 60_000).ToString(CultureInfo.InvariantCulture) + " " + minutesSuffix
            : FormatDuration(nowMs - anchorMs);
}
