using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Kitchen;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Kds.Ui;

/// <summary>
/// The kitchen-message band on an order card.
///
/// An UNREAD message is drawn on a tinted band: the words, who sent it, when,
/// and a Read button. A READ one collapses to a single muted line with neither
/// button nor time.
///
/// `m.test_id = "kds-kitchen-msg-<id>"`, `kds-kitchen-msg-read-<id>`.
/// </summary>
public static class KitchenMsgPanel
{
    /// <summary>`HH:mm` of an ISO timestamp, in the device's time zone — empty
    /// when it does not parse.</summary>
    public static string Hhmm(string iso)
    {
        // A stamp without an offset is read as UTC and then converted to local time. Unparsable
        // input gives an empty string, not an exception.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var t)) return "";
        return t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// `pending` holds the message ids a Read is in flight for — their buttons
    /// are disabled. Returns null when nothing is shown.
    /// </summary>
    public static Control? Build(string orderId, IReadOnlyList<KitchenMsg> msgs,
        KdsPalette c, Action<KitchenMsg>? onRead, IReadOnlySet<string> pending,
        double hPad)
    {
        var shown = KitchenMsgs.Shown(msgs);
        // If KitchenMsgs.Shown leaves nothing, the card gets no band at all.
        if (shown.Count == 0) return null;
        var labels = KitchenMsgLabels.For(GarvoraLanguage.Current);
        var col = new StackPanel().TestId("kds-kitchen-msgs-" + orderId);
        foreach (var m in shown)
        {
            if (m.Unread)
            {
                var row = new DockPanel { LastChildFill = true };
                // Without a handler, unread messages still show but have no Read button.
                if (onRead is not null)
                {
                    var read = Kit.Flat(Kit.Text("✓ " + labels.MarkRead, Colors.White,
                            c.Sp(13), FontWeight.Bold),
                        c.Accent, null, 8, "kds-kitchen-msg-read-" + m.Id, () => onRead(m),
                        padding: new Thickness(12, 6), minWidth: 48, minHeight: 48);
                    // An id in pending disables the button, so a second tap cannot send another
                    // Read. It is only re-enabled when Build runs again with an updated set.
                    read.IsEnabled = !pending.Contains(m.Id);
                    read.Margin = new Thickness(8, 0, 0, 0);
                    // In a DockPanel with LastChildFill, the filling child must be added last. So
                    // the button docks right first, then the glyph docks left, and the text lines
                    // take the remaining width.
                    DockPanel.SetDock(read, Dock.Right);
                    row.Children.Add(read);
                }

                var glyph = Kit.Text("💬", c.TextPrimary, c.Sp(18));
                glyph.Margin = new Thickness(0, 0, 8, 0);
                glyph.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(glyph, Dock.Left);
                row.Children.Add(glyph);

                var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                lines.Children.Add(Kit.Text(m.Text, c.TextPrimary, c.Sp(15),
                    FontWeight.Bold, wrap: true));
                lines.Children.Add(Kit.Text(KitchenMsgs.Meta(m, labels, Hhmm(m.At)),
                    c.TextMuted, c.Sp(11), wrap: true));
                row.Children.Add(lines);

                col.Children.Add(Kit.Box(row, KdsPalette.Alpha(c.Late, 0.22), 0,
                        padding: new Thickness(hPad, 6))
                    .TestId("kds-kitchen-msg-" + m.Id));
            }
            else
            {
                // Read: one muted line, no button, no time.
                col.Children.Add(Kit.Box(
                        Kit.Text("✓ 💬 " + m.Text, c.TextMuted, c.Sp(12),
                            ellipsis: true),
                        Colors.Transparent, 0, padding: new Thickness(hPad, 3))
                    .TestId("kds-kitchen-msg-" + m.Id));
            }
        }
        return col;
    }
}
