using Garvora.Core.Staff;
using Garvora.Kds.Data;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;

namespace Garvora.Kds.Board;

/// <summary>Where the board's orders came from.</summary>
public enum KdsFeedSource
{
    /// <summary>The backend, as the signed-in person.</summary>
    Cloud,
    /// <summary>The backend, as this station (no person signed in), or its last feed kept on disk.</summary>
    Station,
    /// <summary>A LAN peer's snapshot while the backend can't be reached (the bridge banner).</summary>
    Snapshot,
}

/// <summary>Why a station shows no tickets right now.</summary>
public enum StationOffReason
{
    /// <summary>The active set is outside its open hours.</summary>
    Schedule,
    /// <summary>The admin closed the active set.</summary>
    Closed,
}

/// <summary>A location of the account as the location picker names it.</summary>
public sealed record KdsLocation(string Id, string DisplayName);

/// <summary>A named group of stations set in the admin; a screen can be locked to it.</summary>
public sealed record KdsStationPreset(string Id, string Name, IReadOnlyList<string> StationIds);

/// <summary>Open hours of a station set: ISO weekdays (1 = Monday) and minutes of the day; <see cref="To"/>
/// before <see cref="From"/> runs past midnight.</summary>
public sealed record KdsSetSchedule(IReadOnlyList<int> Days, int From, int To);

/// <summary>A saved station set a station can run; <see cref="Closed"/> when the admin shut it.</summary>
public sealed record KdsStationSet(string Id, string Name, IReadOnlyList<string> StationIds, KdsSetSchedule? Schedule, bool Closed);

/// <summary>What the station-set sheet offers: the sets, the active one (null: all stations), the ones
/// closed right now, and whether a switch is under way.</summary>
public sealed record KdsSetSwitch(IReadOnlyList<KdsStationSet> Sets, string? ActiveId, IReadOnlyList<string> ClosedNames, bool Busy);

/// <summary>One dish of the all-day totals: how much of it the rail still has to cook.</summary>
public sealed record KdsAllDayEntry(string Name, double Qty, bool SoldByWeight);

/// <summary>The recall panel's open order: its lines, null while they are being read.</summary>
public sealed record KdsRecallView(string OrderId, IReadOnlyList<RecallStationLine>? Lines);

/// <summary>This terminal's sound choices.</summary>
public sealed record KdsSoundPrefs
{
    public bool NewChime { get; init; } = true;

    public bool LateAlert { get; init; } = true;

    public KitchenRingMode RingMode { get; init; } = KitchenRingMode.Once;

    /// <summary>0–100.</summary>
    public int Volume { get; init; } = 80;
}

/// <summary>
/// Everything the kitchen and expo views draw, as one immutable snapshot: the board swaps in a new one
/// on every change and raises <see cref="KdsBoard.Changed"/>, so a view never sees a half-made state.
/// </summary>
public sealed record KdsUi
{
    public static KdsUi Empty { get; } = new();

    // ── orders ──
    /// <summary>The tickets of the chosen locations and stations, upcoming ones included.</summary>
    public IReadOnlyList<Ticket> Tickets { get; init; } = [];
    public bool Loading { get; init; }
    /// <summary>The load error, or the locations notice when <see cref="LocationsNotice"/> says so.</summary>
    public string? Error { get; init; }
    public StaffLocationsEmpty LocationsNotice { get; init; }
    public IReadOnlySet<string> FlashIds { get; init; } = new HashSet<string>();
    /// <summary>Orders with writes the backend has not confirmed yet.</summary>
    public IReadOnlySet<string> UnconfirmedOrderIds { get; init; } = new HashSet<string>();
    /// <summary>Unix ms of the last good load; null before the first.</summary>
    public long? LastSyncAt { get; init; }
    /// <summary>The live socket pushes changes (else the board polls).</summary>
    public bool LiveFeed { get; init; }
    public KdsFeedSource Source { get; init; }
    public string? BridgeName { get; init; }
    public bool BridgeCloudReachable { get; init; } = true;

    // ── places and stations ──
    public IReadOnlyList<KdsLocation> Locations { get; init; } = [];
    /// <summary>The chosen location; null shows every location.</summary>
    public string? LocationFilter { get; init; }
    /// <summary>The stations of the shown locations.</summary>
    public IReadOnlyList<KdsKitchenStation> Stations { get; init; } = [];
    /// <summary>The picked stations; empty shows every station.</summary>
    public IReadOnlySet<string> StationIds { get; init; } = new HashSet<string>();
    public IReadOnlyList<KdsStationPreset> Presets { get; init; } = [];
    public string? LockedPresetId { get; init; }
    public string? LockedPresetName { get; init; }
    /// <summary>The board runs as the station, with no person signed in.</summary>
    public bool StationMode { get; init; }
    public StationOffReason? StationOff { get; init; }
    public KdsSetSchedule? StationOffSchedule { get; init; }
    public string? ActiveSetName { get; init; }
    public KdsSetSwitch? SetSwitch { get; init; }
    public KdsActionContext? ActionContext { get; init; }

    // ── panels ──
    public IReadOnlyList<KdsAllDayEntry> AllDay { get; init; } = [];
    public IReadOnlyList<RecallEntry> Recall { get; init; } = [];
    public KdsRecallView? RecallView { get; init; }
    /// <summary>The last bump, while it can still be undone.</summary>
    public RecallEntry? BumpUndo { get; init; }
    public IReadOnlyList<KdsStopRow> StopRows { get; init; } = [];
    public int StopOutCount { get; init; }
    /// <summary>Several locations and none chosen: the stop list doesn't know whose to edit.</summary>
    public bool StopNeedsLocation { get; init; }
    public bool StopWritable { get; init; }
    public IReadOnlyList<VoidAlert> VoidAlerts { get; init; } = [];
    public IReadOnlyList<PrepCounter> PrepCounters { get; init; } = [];
    public IReadOnlyList<KdsLiveDraftView> LiveDrafts { get; init; } = [];
    /// <summary>The admin changed the kitchen scheme since this screen last acknowledged it.</summary>
    public bool SchemeNotice { get; init; }
    public KdsServingView? Serving { get; init; }
    /// <summary>Kitchen messages whose Read is on its way.</summary>
    public IReadOnlySet<string> KitchenMsgPending { get; init; } = new HashSet<string>();

    // ── look, settings, sound ──
    public KdsSettings Settings { get; init; } = new();
    public KdsAppearance Appearance { get; init; } = KdsAppearance.Default;
    public KdsMode Mode { get; init; }
    public KdsSoundPrefs Sound { get; init; } = new();
    public bool SoundOn { get; init; } = true;
    public string? Toast { get; init; }

    // ── expo ──
    public IReadOnlyList<ExpoEntry> ExpoQueue { get; init; } = [];
    public ExpoGroup? ExpoFilter { get; init; }
    public IReadOnlyList<ExpoReturnEntry> ExpoReturns { get; init; } = [];
    public IReadOnlyDictionary<string, ExpoReceiveState> ExpoReceive { get; init; } = new Dictionary<string, ExpoReceiveState>();
    /// <summary>The signed-in person's account id; null at a station.</summary>
    public string? MySub { get; init; }
}
