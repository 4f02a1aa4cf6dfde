namespace Garvora.Kds.Kitchen;

/// <summary>Which kitchen messages a card shows, and the line under each.</summary>
public static class KitchenMsgs
{
    /// <summary>Read messages kept on the card after the newest ones, so the band doesn't grow all shift.</summary>
    public const int ReadShown = 3;

    /// <summary>
    /// Messages with text, oldest first: every unread one, and of the read ones only the latest
    /// <see cref="ReadShown"/>.
    /// </summary>
    public static IReadOnlyList<KitchenMsg> Shown(IReadOnlyList<KitchenMsg> msgs)
    {
        var withText = msgs.Where(m => !string.IsNullOrWhiteSpace(m.Text)).ToList();
        var keptRead = withText.Where(m => !m.Unread).OrderByDescending(m => m.At, StringComparer.Ordinal)
            .Take(ReadShown).ToHashSet();
        return withText.Where(m => m.Unread || keptRead.Contains(m)).OrderBy(m => m.At, StringComparer.Ordinal).ToList();
    }

    /// <summary>"from {sender} · HH:mm"; the time part is left out when <paramref name="hhmm"/> is empty.</summary>
    public static string Meta(KitchenMsg m, KitchenMsgLabels labels, string hhmm)
    {
        var from = labels.From.Replace("{name}", string.IsNullOrWhiteSpace(m.From) ? labels.UnknownSender : m.From.Trim());
        return hhmm.Length > 0 ? from + " · " + hhmm : from;
    }
}
