namespace Garvora.Kds.Board;

/// <summary>
/// The few texts the board itself says (toasts and errors), handed in by the host in the current
/// language so the board stays free of the string tables. English defaults keep a bare board readable.
/// </summary>
public sealed record KdsTexts
{
    public string SaveError { get; init; } = "Couldn't save — please try again";
    public string SaveNotConfirmed { get; init; } = "Saved on this screen, not yet confirmed by the server";
    /// <summary>The name of a line whose dish is gone from the menu.</summary>
    public string DeletedItem { get; init; } = "Deleted item";
    public string HandedOverToast { get; init; } = "Order handed over";
    public string UnknownStationPreset { get; init; } = "Unknown station preset";
    public string ErrorNetwork { get; init; } = "No connection to the server";
    public string StaffNoLocations { get; init; } = "This account has no locations yet";
    public string StaffLocationsFailed { get; init; } = "Couldn't load the locations";
    public string LifecycleSelfReceive { get; init; } = "A return you're bringing back must be received by someone else.";
    public string LifecycleReadError { get; init; } = "Couldn't check the outcome — check again.";
    public string LifecycleDialogStale { get; init; } = "The order changed in the meantime — check it and try again.";
    public string LifecycleStatePending { get; init; } = "Sending…";
    public string StationHandoffSignIn { get; init; } = "Sign in to hand off orders at this station.";
}
