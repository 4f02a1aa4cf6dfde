using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>The station screen: the status, the bound place's name, the last error code, and whether Prepare may run now.</summary>
public sealed record KdsStationView(KdsStationStatus? Status, string? Place, string? Error, bool CanPrepare, bool Busy);

/// <summary>Text rules of the station screen: its lines with their tone, error texts, when Prepare is offered.</summary>
public static class KdsStationLines
{
    public enum Tone
    {
        Muted,
        Fresh,
        Warn,
        Late,
    }

    /// <summary>One line of the screen; <see cref="Tag"/> is its test id.</summary>
    public sealed record Line(string Text, Tone Tone, string Tag);

    /// <summary>Not prepared, revoked or refused: the station can't run until it is prepared (again).</summary>
    public static bool PrepareNeeded(KdsStationStatus? status) =>
        status is not { Provisioned: true } || status.Revoked || status.Refused;

    public static IReadOnlyList<Line> Of(KdsStationView view, KdsStationLabels labels)
    {
        var s = view.Status;
        var lines = new List<Line>
        {
            s is not { Provisioned: true } ? new Line(labels.NotPrepared, Tone.Warn, "kds-station-state")
            : s.Revoked ? new Line(labels.Revoked, Tone.Late, "kds-station-state")
            : s.Refused ? new Line(labels.Refused, Tone.Late, "kds-station-state")
            : new Line(labels.Active.Replace("{place}", view.Place ?? "—"), Tone.Fresh, "kds-station-state"),
        };
        if (PrepareNeeded(s)) lines.Add(new Line(labels.PrepareHint, Tone.Muted, "kds-station-hint"));
        return lines;
    }

    /// <summary>The text for an error code of <see cref="KdsStationRuntime.ErrorCode"/>.</summary>
    public static string ErrorText(string error, KdsStationLabels labels) => error switch
    {
        "network" => labels.ErrorNetwork,
        "key_store_unavailable" => labels.ErrorKeyStore,
        "forbidden" => labels.ErrorForbidden,
        _ => labels.Error.Replace("{code}", error),
    };
}
