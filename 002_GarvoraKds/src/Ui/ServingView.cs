/*
 * Builds the read-only Avalonia controls for a kitchen card. Band turns a ticket's prep counters
 * into a strip of labelled quantity chips. Overlay lays a centered modal over a dimmed scrim,
 * showing the card's output, description, composition table, add-ons and video links. Each
 * composition row comes from CompRow, and CompRow and CompHeader both go through Cols so that the
 * headings and the quantities share one three-column layout. The caller's onClose is the only way
 * to dismiss the overlay, and the scrim click, the Escape key and the Close button all call it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.UI.Controls;
using System.Diagnostics;

namespace Garvora.Kds.Ui;

/// <summary>
/// Serving view — the <i>read-only</i> companion to the authoring modal.
/// Renders the <see cref="KitchenCard"/> composed in the kitchen app; NOTHING
/// here is editable.
/// </summary>
public static class ServingView
{
    /// <summary>
    /// A ticket's prep-counter band, one entry per counter product.
    /// Returns <c>null</c> when the ticket queues none.
    /// </summary>
    public static Control? Band(KdsPalette c, IReadOnlyList<PrepCounter> counters, KdsServingLabels t)
    {
        // Returning null instead of an empty panel lets the caller leave the band out entirely.
        if (counters.Count == 0) return null;
        var panel = new List<Control> { Kit.Margin(Kit.Text("🧮 " + t.Prep, c.TextMuted, 13, FontWeight.SemiBold), 0, 4, 8, 0) };
        foreach (var p in counters)
        {
            // A null unit or "pcs" gets no suffix. Any other unit goes through t.Unit and gets a
            // leading space, so unit "kg" shows " " + t.Unit("kg") after the quantity.
            var unit = p.Unit is null or "pcs" ? "" : " " + t.Unit(p.Unit);
            panel.Add(Kit.Margin(Kit
                .Box(Kit.Row(Kit.Text(p.Name, c.TextPrimary, 14), Kit.Text(" " + KitchenCards.FormatQty(p.Qty) + unit,
                    c.TextPrimary, 16, FontWeight.Bold)), c.SurfaceAlt, 8, c.Border, 1, new Thickness(10, 4)), 0, 0, 8, 4)
                .TestId("kds-prep-counter-" + p.ProductId));
        }
        var flow = Kit.Flow(panel);
        // The top margin separates the band from the ticket content above it.
        flow.Margin = new Thickness(0, 8, 0, 0);
        return flow.TestId("kds-prep-counters");
    }

    /// <summary>The read-only card modal; <paramref name="onClose"/> dismisses it.</summary>
    public static Control? Overlay(KdsPalette c, KdsServingView v, KdsServingLabels t, string locale, Action onClose)
    {
        var content = new StackPanel();
        content.Children.Add(Kit.Text("🍽 " + t.Title, c.TextMuted, 13));
        content.Children.Add(Kit.Text(v.Name, c.TextPrimary, 20, FontWeight.Bold, true));
        var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Recipes are per-portion, so the factor is the portion count; a single
        // portion (or an unknown quantity) shows the card's numbers unscaled.
        double? factor = v.Quantity > 1 ? v.Quantity : null;
        // With no card, the Loading flag chooses between the loading text and the unavailable
        // message, and every other section is skipped. The scroll area, Close button and scrim are
        // still built below.
        if (v.Card is not { } card)
        {
            body.Children.Add(v.Loading ? Kit.Text(t.Loading, c.TextMuted, 14)
                : Kit.Text(t.Unavailable, c.TextMuted, 14, null, true).TestId("kds-serving-unavailable"));
        }
        else
        {
            // The weight replaces {w} and the cooking time replaces {n} in their templates, and
            // the parts are joined with " · ". The line is omitted when both are absent.
            var parts = new List<string>();
            if (card.WeightGrams is { } w) parts.Add(t.Output.Replace("{w}", KitchenCards.FormatQty(w) + " " + t.G));
            if (card.CookingTime is { } n) parts.Add(t.CookingTime.Replace("{n}", n.ToString()));
            if (parts.Count > 0)
                body.Children.Add(Kit.Text(string.Join(" · ", parts), c.TextPrimary, 15, FontWeight.SemiBold)
                    .TestId("kds-serving-output"));
            // A null description is localized as an empty string, and a blank result hides the
            // description heading too.
            var desc = KitchenCards.Localized(card.Description ?? "", card.DescriptionTranslations, locale);
            if (!string.IsNullOrWhiteSpace(desc))
            {
                body.Children.Add(Kit.Margin(Kit.Text(t.Description, c.TextMuted, 12), 0, 10, 0, 0));
                body.Children.Add(Kit.Text(desc, c.TextPrimary, 14, null, true));
            }
            // The composition heading always appears, even when a placeholder replaces the table.
            body.Children.Add(Kit.Margin(Kit.Text(t.Composition, c.TextPrimary, 15, FontWeight.SemiBold), 0, 10, 0, 4));
            if (card.Components.Count == 0)
                body.Children.Add(Kit.Text(t.NoComposition, c.TextMuted, 14).TestId("kds-serving-no-composition"));
            else
            {
                var comp = new StackPanel().TestId("kds-serving-composition");
                comp.Children.Add(CompHeader(c, t));
                // The same portion factor scales both the main components and the add-on
                // components.
                foreach (var x in card.Components) comp.Children.Add(CompRow(c, x, t, locale, factor));
                body.Children.Add(comp);
            }
            if (card.Addons.Count > 0)
            {
                body.Children.Add(Kit.Margin(Kit.Text(t.Addons, c.TextPrimary, 15, FontWeight.SemiBold), 0, 10, 0, 4));
                foreach (var a in card.Addons)
                {
                    body.Children.Add(Kit.Text("+ " + KitchenCards.Localized(a.Name, a.NameTranslations, locale),
                        c.TextPrimary, 14));
                    // Add-on components are added straight to the body as rows, without their own
                    // column header.
                    foreach (var x in a.Components) body.Children.Add(CompRow(c, x, t, locale, factor));
                }
            }
            if (card.Videos.Count > 0)
            {
                body.Children.Add(Kit.Margin(Kit.Text(t.Videos, c.TextPrimary, 15, FontWeight.SemiBold), 0, 10, 0, 4));
                foreach (var vd in card.Videos)
                {
                    var url = vd.Url;
                    // The link text falls back to the raw URL when the video has no title.
                    var link = Kit.Flat(Kit.Text("▶ " + (vd.Title ?? url), c.Accent, 14), Colors.Transparent, null, 0,
                        action: () => OpenVideo(url),
                        padding: new Thickness(0, 4)).TestId("kds-serving-video-" + vd.Id);
                    link.HorizontalAlignment = HorizontalAlignment.Left;
                    body.Children.Add(link);
                }
            }
            body.Children.Add(Kit.Margin(Kit.Text(t.ReadOnly, c.TextMuted, 12, null, true), 0, 10, 0, 0));
        }
        // Capping the height keeps a long card scrollable while the Close button, added after the
        // scroll area, stays visible.
        content.Children.Add(new ScrollViewer { Content = body, MaxHeight = 520, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Focusable = false });
        var close = Kit.Flat(Kit.Text(t.Close, c.TextPrimary, 16, FontWeight.Bold), c.SurfaceAlt, null, 12,
            "kds-serving-close", onClose, minWidth: 48, minHeight: 48);
        // IsCancel lets Avalonia trigger this button on Escape, alongside the scrim's own Escape
        // handler.
        close.IsCancel = true;
        close.Margin = new Thickness(0, 14, 0, 0);
        content.Children.Add(close);
        var modal = Kit.Box(content, c.Surface, 16, c.Border, 1, new Thickness(20)).TestId("kds-serving-modal");
        modal.MinWidth = 340;
        modal.MaxWidth = 560;
        modal.HorizontalAlignment = HorizontalAlignment.Center;
        modal.VerticalAlignment = VerticalAlignment.Center;
        // Marking presses inside the modal as handled keeps them from bubbling to the scrim, so
        // clicking the card does not close it.
        modal.PointerPressed += (_, e) => e.Handled = true;
        // The alpha of 153 out of 255 dims the screen behind the modal to about 60% black.
        var scrim = new Grid { Background = Kit.Brush(Color.FromArgb(153, 0, 0, 0)) };
        scrim.Children.Add(modal);
        // Checking the source means only a press directly on the dimmed area closes the overlay.
        scrim.PointerPressed += (_, e) => { if (e.Source == scrim) onClose(); };
        scrim.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; onClose(); } };
        // Focus moves INTO the dialog on open, so Escape reaches it
        // and the Close is reachable from the keyboard.
        scrim.Loaded += (_, _) => close.Focus();
        return scrim;
    }

    private static void OpenVideo(string url)
    {
        // Only absolute http or https URLs are opened, and any other scheme or malformed string is
        // silently ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        // UseShellExecute hands the URL to the system's default handler, and a failure to start it
        // is swallowed.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception) { /* no browser available */ }
    }

    /// <summary>
    /// The first control stays in column 0 by default. At 500 pixels wide, the 1 : 0.6 : 0.4 star
    /// split gives columns of 250, 150 and 100.
    /// </summary>
    private static Grid Cols(Control a, Control b, Control d)
    {
        var g = new Grid();
        // Proportional columns, so the quantities keep a sane share of a wide
        // card instead of one fixed slice flush against its right edge.
        g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(0.6, GridUnitType.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(0.4, GridUnitType.Star));
        Grid.SetColumn(b, 1);
        Grid.SetColumn(d, 2);
        g.Children.Add(a);
        g.Children.Add(b);
        g.Children.Add(d);
        return g;
    }

    private static Grid CompHeader(KdsPalette c, KdsServingLabels t)
    {
        var gross = Kit.Text(t.Gross, c.TextMuted, 12);
        gross.TextAlignment = TextAlignment.Right;
        var net = Kit.Text(t.Net, c.TextMuted, 12);
        net.TextAlignment = TextAlignment.Right;
        // The empty Border fills the name column so the two headings sit above the gross and net
        // values.
        return Cols(new Border(), gross, net);
    }

    private static Control CompRow(KdsPalette c, KcComponent comp, KdsServingLabels t, string locale, double? portions)
    {
        var unit = t.Unit(comp.Unit);
        // An empty unit label gives no suffix, which avoids a trailing space after the number.
        var unitSuffix = unit.Length == 0 ? "" : " " + unit;
        var name = KitchenCards.Localized(comp.Name, comp.NameTranslations, locale);
        var grosses = new StackPanel();
        var gross = Kit.Text(KitchenCards.FormatQty(comp.Gross) + unitSuffix, c.TextPrimary, 14, FontWeight.SemiBold);
        gross.TextAlignment = TextAlignment.Right;
        grosses.Children.Add(gross);
        // The ticket's own numbers — set only when more than one portion is
        // ordered; absent, the card's per-portion grosses stand.
        if (portions is { } n)
        {
            // With a gross of 50 and 3 portions, this line shows the ForPortions label with {n} =
            // 3, followed by 150 and the unit.
            var scaled = Kit.Text(t.ForPortions.Replace("{n}", KitchenCards.FormatQty(n)) + ": "
                + KitchenCards.FormatQty(comp.Gross * n) + unitSuffix, c.TextMuted, 11);
            scaled.TextAlignment = TextAlignment.Right;
            grosses.Children.Add(scaled);
        }
        // A component with no net value shows a dash in that column.
        var net = Kit.Text(comp.Net is { } nt ? KitchenCards.FormatQty(nt) + unitSuffix : "—",
            c.TextMuted, 14);
        net.TextAlignment = TextAlignment.Right;
        // When the localized name is blank, the product id is shown instead so the row is never
        // unlabeled.
        var row = Cols(Kit.Text(string.IsNullOrWhiteSpace(name) ? comp.ProductId : name, c.TextPrimary, 14, null, true),
            grosses, net);
        row.Margin = new Thickness(0, 3, 0, 3);
        return row.TestId("kds-serving-comp-" + comp.ProductId);
    }
}
