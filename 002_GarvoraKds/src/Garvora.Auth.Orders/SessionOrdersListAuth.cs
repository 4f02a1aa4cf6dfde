using Garvora.Auth.Session;

namespace Garvora.Auth.Orders;

/// <summary>Who the orders list is fetched as: the backend base and the bearer token to send.</summary>
public interface IOrdersListAuth
{
    string ApiBase { get; }

    /// <summary>The token for the next request; null when there is no one to fetch as.</summary>
    Task<string?> TokenAsync(CancellationToken ct);
}

/// <summary>The orders list fetched as the signed-in person.</summary>
public sealed class SessionOrdersListAuth(SessionManager sessions) : IOrdersListAuth
{
    public string ApiBase => sessions.Brand.ApiBase;

    public Task<string?> TokenAsync(CancellationToken ct) => sessions.CurrentIdTokenAsync(ct);
}
