using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Kds.Kitchen;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

// Shows the cook which orders are still being typed. The strip only displays them; nothing on
// it can be clicked or focused.
public static class LiveDraftStrip
{
    // One wrapping row of faded cards, one per open draft. Each card says who the draft is for,
    // then lists its lines with their options and notes. Returns null when no one is typing.
    public static Control? Band(KdsPalette c, IReadOnlyList<KdsLiveDraftView> drafts, KdsDraftLabels t)
    {
        if (drafts.Count == 0) return null;

        var cards = new List<Control>();
        foreach (KdsLiveDraftView d in drafts)
        {
            // An existing order number takes precedence: "{n}" in the AddTo text is replaced by
            // it. Otherwise the draft's own label is used, or nothing when it has none.
            string target = d.OrderNumber is { } n ? t.AddTo.Replace("{n}", n) : d.Label ?? "";
            var body = new StackPanel();
            body.Children.Add(Kit.Text("✍ " + t.Typing, c.TextMuted, 12, FontWeight.Bold));
            // An empty target adds no heading row, so the card never shows a blank line under
            // "typing".
            if (target.Length > 0)
                body.Children.Add(Kit.Text(target, c.TextPrimary, 13, FontWeight.SemiBold, false, true));

            foreach (KdsLiveDraftLineView l in d.Lines)
            {
                var line = new StackPanel().TestId("kds-live-draft-line");
                line.Children.Add(Kit.Text(KdsLiveDraftLogic.QtyText(l.Qty) + "× " + l.Name, c.TextPrimary, 14, wrap: true));
                if (l.Opts.Count > 0)
                {
                    TextBlock opts = Kit.Text(string.Join(", ", l.Opts), c.TextMuted, 12, wrap: true);
                    // Indenting 16 sets the options under the item name, so they read as belonging
                    // to that line.
                    opts.Margin = new Thickness(16, 0, 0, 0);
                    line.Children.Add(opts);
                }
                if (l.Note is { } note)
                {
                    TextBlock nt = Kit.Text(note, c.TextMuted, 12, wrap: true);
                    nt.Margin = new Thickness(16, 0, 0, 0);
                    line.Children.Add(nt);
                }
                body.Children.Add(line);
            }

            Border card = Kit.Box(body, c.SurfaceAlt, 12, c.Border, 2, new Thickness(10));
            card.Margin = new Thickness(0, 0, 12, 4);
            // A fixed width gives every card the same size, so the flow wraps them into even
            // columns.
            card.Width = 240;
            card.Opacity = 0.6;
            // Each card's test id carries its draft id, so a single draft can be found among
            // several.
            cards.Add(card.TestId("kds-live-draft-" + d.DraftId));
        }

        var wrap = Kit.Flow(cards);
        wrap.Margin = new Thickness(0, 8, 0, 0);
        AutomationProperties.SetName(wrap, t.StripLabel);
        return wrap.TestId("kds-live-drafts");
    }
}
