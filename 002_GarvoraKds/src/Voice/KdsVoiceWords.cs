namespace Garvora.Kds.Voice;

/// <summary>
/// The words the kitchen's voice assistant listens for (an order, open orders, late orders) and
/// answers with (an empty board, an order not found), in the current language.
/// </summary>
public sealed record KdsVoiceWords(string Order, string OpenOrders, string LateOrders, string EmptyBoard, string NotFound);
