namespace Garvora.Core.Net;

/// <summary>The live connection as the chip shows it.</summary>
public enum WsState
{
    Closed,
    Connecting,
    Open,
    AuthFailed,
}
