using Garvora.Core.Support;
using Garvora.Kds.Repo;
using Garvora.Kds.Station;
using Garvora.Sync;

namespace Garvora.Kds.Board;

/// <summary>
/// What the host hands the board: where it reads (the repositories, the live socket, the station feed
/// and its kept snapshot), where it writes (the sync signals), this terminal's prefs, and the sound,
/// texts and log it speaks through.
/// </summary>
public sealed class KdsBoardDeps
{
    public required OrdersRepository Orders { get; init; }

    public required LocationsRepository Locations { get; init; }

    public required KitchenMenuRepository Menu { get; init; }

    public required KdsSettingsRepository Settings { get; init; }

    /// <summary>Takes the board's writes into the journal the sync engine delivers.</summary>
    public required SyncSignals Sink { get; init; }

    public required KdsPrefs Prefs { get; init; }

    /// <summary>The delivering engine: tells which writes the backend applied or refused; null when the
    /// journal didn't open (writes then fail at once).</summary>
    public SyncEngine? Engine { get; init; }

    /// <summary>The LAN: a peer's snapshot stands in while the backend can't be reached; null without LAN.</summary>
    public LanRuntime? Lan { get; init; }

    public required KdsLiveSocket Socket { get; init; }

    /// <summary>The signed-in person's account id; null when nobody is signed in.</summary>
    public required Func<Task<string?>> MySub { get; init; }

    /// <summary>The live socket can run (someone is signed in and the backend is known).</summary>
    public Func<bool> CloudWsEnabled { get; init; } = () => true;

    /// <summary>Rings the new-order chime.</summary>
    public Action Beep { get; init; } = () => { };

    /// <summary>The language of names that come translated (kitchen cards).</summary>
    public Func<string> Locale { get; init; } = () => "en";

    public KdsTexts Texts { get; init; } = new();

    public ICoreLog Log { get; init; } = NullCoreLog.Instance;

    /// <summary>The orders read as this station, while no person is signed in.</summary>
    public KdsStationFeed? StationFeed { get; init; }

    /// <summary>The station is registered and active.</summary>
    public Func<bool> StationActive { get; init; } = () => false;

    /// <summary>Runs an action that needs a cook, once one is signed in at the station.</summary>
    public Action<Action>? CookGate { get; init; }

    /// <summary>The station's last feed on disk, shown while the backend can't be reached.</summary>
    public FileKdsStationSnapshot? StationSnapshot { get; init; }
}
