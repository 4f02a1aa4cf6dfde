using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;

namespace Garvora.Kds.Voice;

/// <summary>The board as the voice assistant sees it at one moment: its tickets and when they turn late.</summary>
public sealed record KdsVoiceBoard(IReadOnlyList<Ticket> Tickets, long NowMs, int WarnMin, int LateMin);

/// <summary>
/// What a voice turn reads from the board: the language to listen and answer in, the tickets, and
/// the phrases the recogniser is told to expect (the question words and the orders on the board).
/// </summary>
public sealed class KdsVoiceContext
{
    private readonly Func<KdsVoiceBoard> _board;
    private readonly Func<string> _language;

    public KdsVoiceContext(Func<KdsUi> ui, Func<string> language)
        : this(() => Read(ui()), language)
    {
    }

    /// <summary>Over a board given directly, for the rules without a running board.</summary>
    internal KdsVoiceContext(Func<KdsVoiceBoard> board, Func<string> language)
    {
        _board = board;
        _language = language;
    }

    public string Language => _language();

    /// <summary>Read afresh on each call: the board changes between turns.</summary>
    public KdsVoiceBoard Board => _board();

    /// <summary>The question words, the questions as asked and "order N" for each ticket, so a clip is heard as one of them.</summary>
    public IReadOnlyList<string> Phrases()
    {
        var w = KdsVoiceHost.Words();
        var phrases = new List<string> { w.Order, w.OpenOrders, w.LateOrders };
        phrases.AddRange(KdsStrings.VoiceQuestions);
        foreach (var t in Board.Tickets)
            if (KdsVoiceHandler.NumberOf(t.HeaderNo) is { } n) phrases.Add($"{w.Order} {n}");
        return phrases;
    }

    /// <summary>The thresholds are the ones the cards colour by, so "late" means what the board shows red.</summary>
    private static KdsVoiceBoard Read(KdsUi ui) => new(
        ui.Tickets,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        KitchenLogic.EffectiveWarnMin(ui.Settings, ui.Appearance),
        KitchenLogic.EffectiveLateMin(ui.Settings, ui.Appearance));
}
