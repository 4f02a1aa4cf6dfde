using Garvora.Auth.Session;
using Garvora.Core.Platform;

namespace Garvora.Auth;

/// <summary>What the sign-in part gives an app: the session, the backend storage as that session,
/// the secret store, a cache, one HTTP client, the person's location scope and the sign-in gateway.</summary>
public sealed class AuthServices
{
    public required SessionManager Sessions { get; init; }

    public required ICloudStorage Storage { get; init; }

    public required ISecretStore Secrets { get; init; }

    public required AuthCache Cache { get; init; }

    public required HttpClient Http { get; init; }

    public required StaffScope StaffScope { get; init; }

    public required AuthGateway Gateway { get; init; }
}
