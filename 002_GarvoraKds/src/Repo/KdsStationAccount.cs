using Garvora.Auth.Session;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Repo;

/// <summary>
/// Whose data the board reads: the signed-in person's account, or, while the board runs as a station
/// with no person signed in, the station's: the owner it was registered for.
/// </summary>
public sealed class KdsStationAccount
{
    private readonly SessionManager _sessions;
    private readonly Func<KdsStation?> _station;
    private readonly Func<bool> _stationMode;

    public KdsStationAccount(SessionManager sessions, Func<KdsStation?> station, Func<bool> stationMode)
    {
        _sessions = sessions;
        _station = station;
        _stationMode = stationMode;
    }

    /// <summary>The board runs as the station (no person signed in).</summary>
    public bool StationMode => _stationMode();

    /// <summary>The account id the reads are for; null when there is none (they then fail as 401).</summary>
    public Task<string?> AccountIdAsync(CancellationToken ct = default) =>
        StationMode ? Task.FromResult(_station()?.Binding?.OwnerId) : _sessions.CurrentUserSubAsync(ct);
}
