namespace Garvora.Kds.Kitchen;

/// <summary>
/// This terminal's own board settings. A null override follows the account's value in
/// <see cref="Garvora.Kds.Data.KdsAppearance"/>; the kitchen sets one from the settings panel.
/// </summary>
public sealed record KdsSettings
{
    public int? WarnMinOverride { get; init; }

    public int? LateMinOverride { get; init; }

    public bool? HideDoneOverride { get; init; }

    /// <summary>The window takes the whole screen, without its frame.</summary>
    public bool KioskMode { get; init; }

    /// <summary>Screen brightness 0.05–1, or below 0 to follow the system (no dimming).</summary>
    public float Brightness { get; init; } = -1;
}
