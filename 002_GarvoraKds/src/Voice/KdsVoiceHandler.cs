using System.Globalization;
using System.Text;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Strings;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Kds.Voice;

/// <summary>
/// Answers the kitchen's questions about its board, heard or typed: an order by its number (its
/// lines and where each stands), the open orders, the late orders; an empty board and an unknown
/// number say so.
/// </summary>
public sealed class KdsVoiceHandler : IVoiceActionHandler
{
    private readonly KdsVoiceContext _context;
    private readonly Func<KdsVoiceWords> _words;

    /// <summary>Speaks outside a turn; kept for what the board has to say unasked (nothing yet does).</summary>
    private readonly Func<string, Task> _announce;

    public KdsVoiceHandler(KdsBoard board, Func<KdsVoiceWords> words, Func<string, Task> announce)
        : this(new KdsVoiceContext(() => board.Ui, () => GarvoraLanguage.Current), words, announce)
    {
    }

    internal KdsVoiceHandler(KdsVoiceContext context, Func<KdsVoiceWords> words, Func<string, Task> announce)
    {
        _context = context;
        _words = words;
        _announce = announce;
    }

    public Task<VoiceCommand> HandleAsync(string text, CancellationToken cancel) =>
        Task.FromResult(Answer(text, _words(), _context.Board));

    /// <summary>The answer to <paramref name="text"/> from the board as it is now.</summary>
    internal static VoiceCommand Answer(string text, KdsVoiceWords w, KdsVoiceBoard board)
    {
        var tokens = Tokens(text);
        if (AskedNumber(tokens, Stem(w.Order)) is { } n)
        {
            var ticket = board.Tickets.FirstOrDefault(t => NumberOf(t.HeaderNo) == n);
            return new VoiceCommand(ticket is null
                ? $"{Cap(w.Order)} {n} {w.NotFound}."
                : Describe(w, ticket));
        }

        var late = Says(tokens, w.LateOrders);
        if (!late && !Says(tokens, w.OpenOrders)) return new VoiceCommand(VoiceStrings.Failed) { IsError = true };
        // Scheduled orders not yet due wait under Upcoming; they are not open in the kitchen yet.
        var open = Upcoming.Rail(board.Tickets, board.NowMs);
        if (open.Count == 0) return new VoiceCommand(Cap(w.EmptyBoard) + ".");
        var listed = late
            ? open.Where(t => KitchenLogic.TicketUrgency(board.NowMs, t, board.WarnMin, board.LateMin) == Urgency.Late).ToList()
            : open;
        var numbers = string.Join(", ", listed.Select(t => Spoken(t.HeaderNo)));
        return new VoiceCommand($"{Cap(late ? w.LateOrders : w.OpenOrders)}: {listed.Count}"
                                + (listed.Count > 0 ? " — " + numbers : "") + ".");
    }

    /// <summary>"Order 42: 2× Burger — Cooking, Fries — Ready." Finished and voided lines are left out.</summary>
    private static string Describe(KdsVoiceWords w, Ticket t)
    {
        var lines = t.Items
            .Where(i => i.State is KitchenState.Queued or KitchenState.Cooking or KitchenState.Ready)
            .Select(i => (i.Quantity == 1 && !i.SoldByWeight ? "" : LineFlags.FormatLineQtySuffixed(i.Quantity, i.SoldByWeight) + " ")
                         + i.Name + " — " + i.State switch
                         {
                             KitchenState.Cooking => KdsStrings.ItemPreparing,
                             KitchenState.Ready => KdsStrings.ItemReady,
                             _ => KdsStrings.ItemQueued,
                         })
            .ToList();
        return $"{Cap(w.Order)} {Spoken(t.HeaderNo)}" + (lines.Count > 0 ? ": " + string.Join(", ", lines) : "") + ".";
    }

    /// <summary>The number an order is called by: the digits of its header number ("#42" -> 42).</summary>
    internal static int? NumberOf(string headerNo)
    {
        var digits = new string(headerNo.Where(char.IsAsciiDigit).ToArray());
        return digits.Length is > 0 and <= 9 ? int.Parse(digits, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The header number without the "#", which a speech engine would read out.</summary>
    private static string Spoken(string headerNo) => headerNo.TrimStart('#').Trim();

    /// <summary>
    /// The order number asked for: one said after the order word ("order forty two", "заказ номер 42"),
    /// or the words are nothing but a number. Null when no order is asked for by number.
    /// </summary>
    private static int? AskedNumber(List<string> tokens, string orderStem)
    {
        var after = tokens.FindIndex(t => t.StartsWith(orderStem, StringComparison.Ordinal));
        if (after >= 0) return FirstNumber(tokens, after + 1, out _);
        return FirstNumber(tokens, 0, out var used) is { } n && used == tokens.Count ? n : null;
    }

    private static readonly string[] Units =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve",
        "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];

    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>
    /// The first number from <paramref name="from"/> on: digits, or English number words as a recogniser
    /// writes them — a whole number ("one hundred and seven") or digit by digit ("one oh seven").
    /// <paramref name="used"/> counts the tokens it spans.
    /// </summary>
    private static int? FirstNumber(List<string> tokens, int from, out int used)
    {
        used = 0;
        for (var i = from; i < tokens.Count; i++)
        {
            if (char.IsAsciiDigit(tokens[i][0]))
            {
                used = 1;
                return int.TryParse(tokens[i], NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : null;
            }
            var words = new List<string>();
            for (var j = i; j < tokens.Count && IsNumberWord(tokens[j], words.Count > 0); j++) words.Add(tokens[j]);
            // "and" and "oh" only count between number words, never as one on its own.
            while (words.Count > 0 && words[^1] == "and") words.RemoveAt(words.Count - 1);
            if (words.Count == 0 || words is ["oh"]) continue;
            used = words.Count;
            return WordsValue(words);
        }
        return null;
    }

    private static bool IsNumberWord(string t, bool inNumber) =>
        Array.IndexOf(Units, t) >= 0 || Array.IndexOf(Tens, t) > 1 || t is "hundred" or "thousand" or "oh"
        || (inNumber && t == "and");

    private static int WordsValue(List<string> words)
    {
        // Digit by digit: every word a single digit, as order numbers are often read.
        if (words.Count > 1 && words.All(x => x == "oh" || Array.IndexOf(Units, x) is >= 0 and <= 9))
            return words.Aggregate(0, (n, x) => n * 10 + (x == "oh" ? 0 : Array.IndexOf(Units, x)));
        int total = 0, current = 0;
        foreach (var x in words)
        {
            if (x == "hundred") current = Math.Max(1, current) * 100;
            else if (x == "thousand") { total += Math.Max(1, current) * 1000; current = 0; }
            else if (Array.IndexOf(Tens, x) is > 1 and var ten) current += ten * 10;
            else if (Array.IndexOf(Units, x) is >= 0 and var unit) current += unit;
        }
        return total + current;
    }

    /// <summary>True when every word of <paramref name="phrase"/> is said, in any of its forms.</summary>
    private static bool Says(List<string> tokens, string phrase) =>
        Tokens(phrase).All(word => tokens.Any(t => t.StartsWith(Stem(word), StringComparison.Ordinal)));

    /// <summary>
    /// The part of a word its forms share, so "orders", "заказов" and "опаздывают" match "order",
    /// "заказы" and "опаздывающие": all but the last four letters, at least four.
    /// </summary>
    private static string Stem(string word)
    {
        word = word.ToLowerInvariant();
        return word.Length <= 4 ? word : word[..Math.Max(4, word.Length - 4)];
    }

    /// <summary>Lower-case runs of letters or of digits; everything else separates.</summary>
    private static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var sb = new StringBuilder();
        foreach (var c in text.ToLowerInvariant().Append(' '))
        {
            if (sb.Length > 0 && (!char.IsLetterOrDigit(c) || char.IsAsciiDigit(c) != char.IsAsciiDigit(sb[0])))
            {
                tokens.Add(sb.ToString());
                sb.Clear();
            }
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return tokens;
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
