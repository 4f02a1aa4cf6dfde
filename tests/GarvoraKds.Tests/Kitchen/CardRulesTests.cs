/*
 * Tests the pure rules a ticket card is drawn from. KdsHeaderView.Of turns a Ticket, a
 * KdsAppearance and whether the host has actions into header parts. KdsGuestAllergy matches a
 * guest's declared allergy codes against each line's dish codes. KdsCourses.Groups folds held
 * courses into groups. Every ticket starts from T, so only the fields a case sets differ, and no
 * state is shared between tests.
 */
using Garvora.Core.Orders;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Tests.Kitchen;

/// <summary>The rules a ticket card draws from: its header, allergy warnings and course folds.</summary>
public class CardRulesTests
{
    /// <summary>
    /// Returns the base ticket unchanged when no edit is given, otherwise the edited result. The
    /// header number "#42" set here is the order number the header assertions expect. Because edits
    /// use record `with`, each case gets its own ticket and the base is never altered.
    /// </summary>
    private static Ticket T(Func<Ticket, Ticket>? with = null)
    {
        var t = new Ticket { OrderId = "o1", HeaderNo = "#42" };
        return with is null ? t : with(t);
    }

    [Fact]
    public void HeaderLeadsWithTableCodeOrTabAndKeepsTheOrderNumberInSight()
    {
        var ap = KdsAppearance.Default;
        // A table name wins over the QR name given alongside it, and the tab name rides along as
        // the tab label. The order number then moves to the secondary slot, so it stays in sight.
        var table = KdsHeaderView.Of(T(t => t with { TableName = "12", TabName = "B", QrCodeName = "q" }), ap, false);
        Assert.Equal((KdsHeaderPrimaryKind.Table, "12", "B"), (table.Primary.Kind, table.Primary.TableLabel, table.Primary.TabName));
        Assert.Equal((KdsHeaderSecondaryKind.OrderNo, "#42"), (table.Secondary!.Kind, table.Secondary.Text));
        // With only a QR code name the primary becomes Qr; with only a tab name (next line) it
        // becomes Seat.
        Assert.Equal(KdsHeaderPrimaryKind.Qr, KdsHeaderView.Of(T(t => t with { QrCodeName = "Terrace 3" }), ap, false).Primary.Kind);
        Assert.Equal(KdsHeaderPrimaryKind.Seat, KdsHeaderView.Of(T(t => t with { TabName = "Anna" }), ap, false).Primary.Kind);

        // Turning ShowTableOrType off ignores both the table and the order type: the primary falls
        // back to the order number and there is no secondary at all.
        var plain = KdsHeaderView.Of(T(t => t with { OrderType = "delivery", TableName = "12" }), ap with { ShowTableOrType = false }, false);
        Assert.Equal((KdsHeaderPrimaryKind.OrderNo, "#42"), (plain.Primary.Kind, plain.Primary.Text));
        Assert.Null(plain.Secondary);
        // With default appearance and an order type but no table, the secondary becomes a chip
        // carrying the raw order type.
        var typed = KdsHeaderView.Of(T(t => t with { OrderType = "delivery" }), ap, false);
        Assert.Equal((KdsHeaderSecondaryKind.OrderTypeChip, "delivery"), (typed.Secondary!.Kind, typed.Secondary.OrderType));
    }

    [Fact]
    public void HeaderBadgesContextAndRightFollowTheTicketAndAppearance()
    {
        // Sets every field the header reads, so each expected list below equals all members of its
        // enum. The add-on here is still cooking, and the source is a marketplace source.
        var busy = T(t => t with
        {
            Rush = true, Pinned = true, Priority = 7, ReprintAtMs = 1, DeadlineMs = 5, WaiterName = "Ivan", VirtualBrand = "Bowls",
            Source = "source:glovo", GuestAllergy = new GuestAllergy(null, "no nuts"),
            Handoff = new OrderHandoffExtras(0, null, "A3"),
            Items = [new() { Key = "a", Name = "Soup", AddOn = true, State = KitchenState.Cooking }],
        });
        var hv = KdsHeaderView.Of(busy, KdsAppearance.Default, hasActions: true);
        // Compared in enum order, so a new badge member that this ticket doesn't raise, or that
        // comes out in a different order, fails here.
        Assert.Equal(Enum.GetValues<KdsHeaderBadge>(), hv.Badges);
        // Context keeps a fixed order: channel, virtual brand, the two handoff entries, then the
        // waiter.
        Assert.Equal([KdsHeaderContext.Channel, KdsHeaderContext.VirtualBrand, KdsHeaderContext.FireCutlery,
            KdsHeaderContext.FireShelf, KdsHeaderContext.Waiter], hv.Context);
        // With hasActions true, every right-side element shows, and Line2 is on.
        Assert.Equal(Enum.GetValues<KdsHeaderRight>(), hv.Right);
        Assert.True(hv.Line2);

        // A quiet ticket: no badges for a done add-on, a POS source or a zero priority; no menu without a host.
        var quiet = T(t => t with { Source = "pos", Items = [new() { Key = "a", Name = "Soup", AddOn = true, State = KitchenState.Done }] });
        // Timer off and no host actions leave the right side empty. A done add-on, a POS source
        // and a zero priority raise no badge, so Line2 stays off too.
        var off = KdsHeaderView.Of(quiet, KdsAppearance.Default with { ShowTimer = false }, hasActions: false);
        Assert.Empty(off.Badges);
        Assert.False(off.Line2);
        Assert.Empty(off.Right);
        // A source with the "source:" prefix is classed as Marketplace, and the raw source string
        // is kept unchanged.
        Assert.Equal(new KdsOrderChannel(KdsOrderChannelClass.Marketplace, "source:glovo"), KdsOrderChannel.Of(busy));
        // The source is trimmed and matched without regard to case, so " Kiosk " classes as Kiosk.
        Assert.Equal(KdsOrderChannelClass.Kiosk, KdsOrderChannel.Of(quiet with { Source = " Kiosk " }).Class);
    }

    [Fact]
    public void AllergyMatchesDeclaredCodesOnLiveLinesOnly()
    {
        // Guest codes are trimmed and lowercased before matching, so " Milk " matches the dish
        // code "milk" and "nuts" matches "Nuts".
        var guest = new GuestAllergy([" Milk ", "nuts"], null);
        var line = KdsGuestAllergy.LineView(KitchenState.Cooking, ["milk", "GLUTEN", "Nuts"], guest, KdsDishAllergensMode.Rows);
        // Match lists the guest codes the dish carries; "gluten" is not declared by the guest, so
        // it is left out.
        Assert.Equal(["milk", "nuts"], line.Match);
        // The dish's unmatched codes come back lowercased ("GLUTEN" becomes "gluten") and, in Rows
        // mode, are drawn as a row badge.
        Assert.Equal((DishPlate.RowBadge, "gluten"), (line.DishPlate, string.Join(",", line.DishCodes)));
        // The match shows whatever the mode; the dish's own codes only on rows; a served line warns no more.
        var hidden = KdsGuestAllergy.LineView(KitchenState.Queued, ["nuts", "soy"], guest, KdsDishAllergensMode.Hidden);
        Assert.Equal((1, DishPlate.None), (hidden.Match.Count, hidden.DishPlate));
        // A done line, or a guest with no allergy record (next line), yields an empty match.
        Assert.Empty(KdsGuestAllergy.LineView(KitchenState.Done, ["milk"], guest, KdsDishAllergensMode.Rows).Match);
        Assert.Empty(KdsGuestAllergy.LineView(KitchenState.Queued, ["milk"], null, KdsDishAllergensMode.Rows).Match);

        // The band carries every declared code, even those no line matches. MatchedLines keeps
        // only live lines that match: the code-less "Tea" and the cancelled "Old latte" are
        // dropped.
        var band = KdsGuestAllergy.View(guest, KdsDishAllergensMode.Rows,
            [("Latte", KitchenState.Queued, ["milk"]), ("Tea", KitchenState.Queued, []), ("Old latte", KitchenState.Cancelled, ["milk"])]);
        Assert.Equal((true, "milk,nuts", "Latte"), (band.Band, string.Join(",", band.BandCodes), string.Join(",", band.MatchedLines)));
        // A note alone raises the band, trimmed. Blank codes with an empty note (next assertion)
        // raise none.
        var noteOnly = KdsGuestAllergy.View(new GuestAllergy([], " no nuts "), KdsDishAllergensMode.Rows, []);
        Assert.Equal((true, "no nuts"), (noteOnly.Band, noteOnly.BandNote));
        Assert.False(KdsGuestAllergy.View(new GuestAllergy([" "], ""), KdsDishAllergensMode.Rows, []).Band);
        // Known codes are named in the requested language whatever their case, unknown ones pass
        // through as given, and the names are joined with ", ". In English, "nuts" reads "tree
        // nuts".
        Assert.Equal("молоко, орехи, kiwi", KdsGuestAllergy.Names(["milk", "NUTS", "kiwi"], "ru"));
        Assert.Equal("milk, tree nuts", KdsGuestAllergy.Names(["milk", "nuts"], "en"));
    }

    [Fact]
    public void HeldCoursesFoldUntilOpenedAndFiredLinesStayListed()
    {
        var items = new (int Course, bool Held, KitchenState State)[]
        {
            (2, true, KitchenState.Queued), (1, false, KitchenState.Cooking), (2, false, KitchenState.Queued),
            (2, true, KitchenState.Queued), (3, true, KitchenState.Done),
        };
        // Renders each group as course number, "H" if held, "-" if collapsed or "+" if open, then
        // the group's line count over the lines it lists. Tracing Locator: course 1 and unheld
        // course 2 have one line each, and the two held course 2 lines fold to "2H-2/0". Course 3
        // is held but its only line is done, so it appears as a plain open group, "3+1/1".
        string Shape(KdsHeldCoursesView view, params int[] open) => string.Join(" ", KdsCourses.Groups(items, i => i.Course,
            i => i.Held, i => i.State, view, open.ToHashSet()).Select(g => $"{g.Course}{(g.Held ? "H" : "")}{(g.Collapsed ? "-" : "+")}{g.Count}/{g.Items.Count}"));
        // A done line of a held course no longer holds anything back.
        Assert.Equal("1+1/1 2+1/1 2H-2/0 3+1/1", Shape(KdsHeldCoursesView.Locator));
        // Passing course 2 as opened unfolds its held group to list both lines. Inline view (next
        // assertion) never folds.
        Assert.Equal("1+1/1 2+1/1 2H+2/2 3+1/1", Shape(KdsHeldCoursesView.Locator, 2));
        Assert.Equal("1+1/1 2+1/1 2H+2/2 3+1/1", Shape(KdsHeldCoursesView.Inline));
    }
}
