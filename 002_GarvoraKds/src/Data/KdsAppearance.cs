namespace Garvora.Kds.Data;

/// <summary>The colour theme of the board.</summary>
public enum KdsTheme
{
    GarvoraDark,
    Graphite,
    Studio,
    Night,
}

/// <summary>The set of fresh / warn / late colours.</summary>
public enum KdsUrgencyPalette
{
    Muted,
    /// <summary>Colour-blind safe blue / orange / vermilion.</summary>
    HighContrast,
}

/// <summary>Text size of the board, relative to a 15 px base.</summary>
public enum KdsFontScale
{
    Normal,
    Compact,
    Large,
    Huge,
}

/// <summary>Row and header padding of the cards.</summary>
public enum KdsDensity
{
    Comfortable,
    Compact,
}

/// <summary>Corner radius of the cards.</summary>
public enum KdsRadius
{
    None,
    Small,
    Medium,
    Large,
}

/// <summary>Where a card shows its urgency colour.</summary>
public enum KdsUrgencyTint
{
    /// <summary>The header is filled with the urgency colour (white text); only it pulses when late.</summary>
    Header,
    /// <summary>The whole card surface takes a light wash of the colour.</summary>
    Card,
    /// <summary>Only the card's border takes the colour.</summary>
    Border,
}

/// <summary>How a held (not yet fired) course shows on its card.</summary>
public enum KdsHeldCoursesView
{
    /// <summary>The held lines stay listed under a plain course row.</summary>
    Inline,
    /// <summary>The held course folds to one tappable row that opens and closes it.</summary>
    Locator,
}

/// <summary>The order of the cards on the rail, after rush and priority.</summary>
public enum KdsSortOrder
{
    OldestFirst,
    NewestFirst,
    /// <summary>Earliest promised time first; orders without one follow, oldest first.</summary>
    Deadline,
}

/// <summary>How the elapsed timer in a card header reads.</summary>
public enum KdsTimerFormat
{
    /// <summary>"m:ss", "h:mm:ss" past an hour.</summary>
    Clock,
    /// <summary>Whole minutes with the minutes word ("12 min").</summary>
    Minutes,
}

/// <summary>Whether a line shows its dish's own allergens (a guest-allergy match always shows).</summary>
public enum KdsDishAllergensMode
{
    Hidden,
    Rows,
}

/// <summary>
/// The board's look and its account-level defaults, set in the admin and read by every card.
/// A record, so a view can tell an unchanged appearance by value.
/// </summary>
public sealed record KdsAppearance
{
    public static KdsAppearance Default { get; } = new();

    public KdsTheme Theme { get; init; } = KdsTheme.GarvoraDark;

    public KdsUrgencyPalette UrgencyPalette { get; init; } = KdsUrgencyPalette.Muted;

    /// <summary>The accent colour as 0xAARRGGBB (bump button, flash ring).</summary>
    public uint Accent { get; init; } = 0xFF2563EB;

    public KdsFontScale FontScale { get; init; } = KdsFontScale.Normal;

    public KdsDensity Density { get; init; } = KdsDensity.Comfortable;

    public KdsRadius CardRadius { get; init; } = KdsRadius.Medium;

    public KdsUrgencyTint UrgencyTint { get; init; } = KdsUrgencyTint.Header;

    /// <summary>Late cards pulse (unless the window asks for reduced motion).</summary>
    public bool PulseLate { get; init; } = true;

    /// <summary>Fixed rail columns; 0 fits as many as the width allows.</summary>
    public int Columns { get; init; }

    public KdsSortOrder SortOrder { get; init; } = KdsSortOrder.OldestFirst;

    public KdsTimerFormat TimerFormat { get; init; } = KdsTimerFormat.Clock;

    /// <summary>The account's minutes before a ticket turns warn and late; a terminal may override them.</summary>
    public int WarnMin { get; init; } = 5;

    public int LateMin { get; init; } = 10;

    /// <summary>The account's default for hiding ready and done lines; a terminal may override it.</summary>
    public bool HideDone { get; init; }

    public bool BumpRequiresConfirm { get; init; }

    /// <summary>Ready and done lines are struck through.</summary>
    public bool StrikeCompleted { get; init; } = true;

    public bool ShowActions { get; init; } = true;

    public bool ShowTimer { get; init; } = true;

    /// <summary>The header's cooking-count badge.</summary>
    public bool ShowItemCount { get; init; } = true;

    /// <summary>The table, QR code or order type leads the header instead of the bare order number.</summary>
    public bool ShowTableOrType { get; init; } = true;

    public bool ShowWaiter { get; init; } = true;

    /// <summary>The arrival channel chip (kiosk, web, marketplace...).</summary>
    public bool ShowSource { get; init; } = true;

    public bool ShowQuantityBadge { get; init; } = true;

    /// <summary>The line's modifiers.</summary>
    public bool ShowOptions { get; init; } = true;

    public bool ShowNotes { get; init; } = true;

    /// <summary>The state pill at the end of each line.</summary>
    public bool ShowStateLabel { get; init; } = true;

    public bool ShowComboLabel { get; init; } = true;

    public bool ShowCookingTime { get; init; }

    public KdsHeldCoursesView HeldCoursesView { get; init; } = KdsHeldCoursesView.Locator;

    public KdsDishAllergensMode DishAllergensMode { get; init; } = KdsDishAllergensMode.Rows;

    /// <summary>Stripe colour (0xAARRGGBB) per order type ("dine-in", "delivery", ...); types not listed stay neutral.</summary>
    public IReadOnlyDictionary<string, uint> OrderTypeColors { get; init; } = new Dictionary<string, uint>();

    /// <summary>Row tag colour (0xAARRGGBB) per menu category id.</summary>
    public IReadOnlyDictionary<string, uint> CategoryColors { get; init; } = new Dictionary<string, uint>();
}
