using Garvora.Auth.Session;

namespace Garvora.Kds.Repo;

/// <summary>
/// Whose data the board reads: the signed-in person's account, or, while the board runs as a station
/// with no person signed in, the station's. The station half (its owner from the station binding)
/// comes with the station itself; until then a station-mode board has no account to read as.
/// </summary>
public sealed class KdsStationAccount
{
    private readonly SessionManager _sessions;
    private readonly Func<bool> _stationMode;

    public KdsStationAccount(SessionManager sessions, Func<bool> stationMode)
    {
        _sessions = sessions;
        _stationMode = stationMode;
    }

    /// <summary>The board runs as the station (no person signed in).</summary>
    public bool StationMode => _stationMode();

    /// <summary>The account id the reads are for; null when there is none (they then fail as 401).</summary>
    public Task<string?> AccountIdAsync(CancellationToken ct = default) =>
        StationMode ? Task.FromResult<string?>(null) : _sessions.CurrentUserSubAsync(ct);
}
