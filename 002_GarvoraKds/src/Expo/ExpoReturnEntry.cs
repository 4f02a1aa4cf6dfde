namespace Garvora.Kds.Expo;

/// <summary>
/// An order a courier is bringing back from the road, parked until the expo receives it.
/// </summary>
/// <param name="HolderSub">The account now holding the order (the courier); shown when the courier's
/// name is unknown, and compared with the signed-in account because nobody receives their own return.</param>
/// <param name="Cancelled">The order was cancelled while parked, so the food comes back for good.</param>
/// <param name="Reason">The backend's reason code for the return (<c>Lifecycle.Reason</c> words it); null when none was given.</param>
public sealed record ExpoReturnEntry(
    string OrderId,
    string HeaderNo,
    string HolderSub,
    string? CourierName,
    bool Cancelled,
    string? Reason);

/// <summary>Where a receive of a returned order stands.</summary>
public enum ExpoReceivePhase
{
    /// <summary>The receive request is on its way.</summary>
    Receiving,
    /// <summary>The backend took the request; the order is being read back to see the return closed.</summary>
    Accepting,
    /// <summary>The backend refused; <see cref="ExpoReceiveState.Code"/> says why.</summary>
    Rejected,
    /// <summary>No answer came, so whether the receive went through is unknown until a recheck.</summary>
    Unconfirmed,
    /// <summary>The receive was sent but the order could not be read back; a recheck settles it.</summary>
    ReadError,
}

/// <summary>The receive state of one returned order, kept by order id beside the returns list.</summary>
/// <param name="Code">The backend's refusal code for <see cref="ExpoReceivePhase.Rejected"/>; empty otherwise.</param>
public sealed record ExpoReceiveState(ExpoReceivePhase Phase, string Code = "");
