using Garvora.Kds.Data;

namespace Garvora.Kds.Kitchen;

/// <summary>What identifies the order in the header's big text.</summary>
public enum KdsHeaderPrimaryKind
{
    /// <summary>The order number.</summary>
    OrderNo,
    /// <summary>"Table 12".</summary>
    Table,
    /// <summary>The QR code the guest ordered from.</summary>
    Qr,
    /// <summary>A guest's tab with no table: only the tab name shows.</summary>
    Seat,
}

/// <summary>The smaller text beside the primary one.</summary>
public enum KdsHeaderSecondaryKind
{
    /// <summary>The order number, when the primary text names the table or code instead.</summary>
    OrderNo,
    /// <summary>The order type's glyph and name, when the primary text is the order number.</summary>
    OrderTypeChip,
}

/// <summary>The header's badges, in the order they show.</summary>
public enum KdsHeaderBadge
{
    GuestAllergy,
    Priority,
    RushTag,
    PinnedBadge,
    Reprint,
    AddOn,
    /// <summary>The count of lines still in the kitchen's hands.</summary>
    Pending,
}

/// <summary>The chips on the header's second line, in the order they show.</summary>
public enum KdsHeaderContext
{
    Channel,
    VirtualBrand,
    FireCurbside,
    FireCutlery,
    FireShelf,
    Waiter,
}

/// <summary>The controls on the header's right, in the order they show.</summary>
public enum KdsHeaderRight
{
    Menu,
    Eta,
    Timer,
}

/// <summary>The header's primary text; <see cref="TabName"/> is appended to any kind.</summary>
public sealed record KdsHeaderPrimary(KdsHeaderPrimaryKind Kind, string? Text, string? TableLabel, string? QrCodeName, string? TabName);

/// <summary>The header's secondary text: the order number, or the order type for its chip.</summary>
public sealed record KdsHeaderSecondary(KdsHeaderSecondaryKind Kind, string? Text, string? OrderType);

/// <summary>
/// Which header fields a ticket card shows and where they land, from the ticket and the
/// appearance. Shared by every card surface so they agree.
/// </summary>
public sealed record KdsHeaderView(
    KdsHeaderPrimary Primary,
    KdsHeaderSecondary? Secondary,
    IReadOnlyList<KdsHeaderBadge> Badges,
    IReadOnlyList<KdsHeaderContext> Context,
    IReadOnlyList<KdsHeaderRight> Right)
{
    /// <summary>The context line shows only when it has chips.</summary>
    public bool Line2 => Context.Count > 0;

    /// <param name="hasActions">The host takes ticket actions, so the ⋯ menu shows.</param>
    public static KdsHeaderView Of(Ticket t, KdsAppearance ap, bool hasActions)
    {
        var primary = ap.ShowTableOrType && !string.IsNullOrWhiteSpace(t.TableName)
            ? new KdsHeaderPrimary(KdsHeaderPrimaryKind.Table, null, t.TableName, null, t.TabName)
            : ap.ShowTableOrType && !string.IsNullOrWhiteSpace(t.QrCodeName)
                ? new KdsHeaderPrimary(KdsHeaderPrimaryKind.Qr, null, null, t.QrCodeName, t.TabName)
                : !string.IsNullOrWhiteSpace(t.TabName)
                    ? new KdsHeaderPrimary(KdsHeaderPrimaryKind.Seat, null, null, null, t.TabName)
                    : new KdsHeaderPrimary(KdsHeaderPrimaryKind.OrderNo, t.HeaderNo, null, null, null);
        // The order number always shows somewhere; the type chip only where it would lead.
        var secondary = primary.Kind != KdsHeaderPrimaryKind.OrderNo
            ? new KdsHeaderSecondary(KdsHeaderSecondaryKind.OrderNo, t.HeaderNo, t.OrderType)
            : ap.ShowTableOrType ? new KdsHeaderSecondary(KdsHeaderSecondaryKind.OrderTypeChip, null, t.OrderType) : null;

        var badges = new List<KdsHeaderBadge>();
        if (t.GuestAllergy is { } ga && (ga.Codes?.Count > 0 || !string.IsNullOrWhiteSpace(ga.Note)))
            badges.Add(KdsHeaderBadge.GuestAllergy);
        if (LineFlags.NormalizeKitchenPriority(t.Priority) > 0) badges.Add(KdsHeaderBadge.Priority);
        if (t.Rush) badges.Add(KdsHeaderBadge.RushTag);
        if (t.Pinned) badges.Add(KdsHeaderBadge.PinnedBadge);
        if (t.ReprintAtMs is not null) badges.Add(KdsHeaderBadge.Reprint);
        if (t.Items.Any(i => i.AddOn && i.State is not (KitchenState.Done or KitchenState.Cancelled)))
            badges.Add(KdsHeaderBadge.AddOn);
        if (ap.ShowItemCount && t.Items.Any(KitchenLogic.IsCookingNow)) badges.Add(KdsHeaderBadge.Pending);

        var context = new List<KdsHeaderContext>();
        if (ap.ShowSource && KdsOrderChannel.Of(t).Class != KdsOrderChannelClass.Suppressed)
            context.Add(KdsHeaderContext.Channel);
        if (!string.IsNullOrWhiteSpace(t.VirtualBrand)) context.Add(KdsHeaderContext.VirtualBrand);
        if (t.Handoff.Curbside is not null) context.Add(KdsHeaderContext.FireCurbside);
        if (t.Handoff.Cutlery is not null) context.Add(KdsHeaderContext.FireCutlery);
        if (!string.IsNullOrWhiteSpace(t.Handoff.PickupShelf)) context.Add(KdsHeaderContext.FireShelf);
        if (ap.ShowWaiter && !string.IsNullOrWhiteSpace(t.WaiterName)) context.Add(KdsHeaderContext.Waiter);

        var right = new List<KdsHeaderRight>();
        if (hasActions) right.Add(KdsHeaderRight.Menu);
        if (t.DeadlineMs is not null) right.Add(KdsHeaderRight.Eta);
        if (ap.ShowTimer) right.Add(KdsHeaderRight.Timer);
        return new KdsHeaderView(primary, secondary, badges, context, right);
    }
}
