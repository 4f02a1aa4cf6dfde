using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Platform.Linux;

namespace Garvora.Auth.UI;

/// <summary>How an app signs in: the link scheme the sign-in page sends the browser back to, and the
/// client id it names itself with.</summary>
public sealed record SocialSignIn(string Scheme, string ClientId)
{
    public string RedirectUri => Scheme + "://auth";
}

/// <summary>Builds an app's sign-in services over its layout: the secret store under the state
/// directory, the cache under the cache directory.</summary>
public static class GarvoraAuthApp
{
    /// <summary>
    /// The services and the gateway (also in the services, handed out for apps that only sign in).
    /// <paramref name="openBrowser"/> null opens the sign-in page with xdg-open.
    /// </summary>
    public static (AuthServices Services, AuthGateway Gateway) Create(
        LinuxAppLayout layout, SocialSignIn social, ICoreLog log, Action<string>? openBrowser)
    {
        var secrets = new FileSecretStore(Path.Combine(layout.State, "secrets"));
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var sessions = new SessionManager(secrets, http, log);
        var cache = new AuthCache(Path.Combine(layout.Cache, "auth"));
        var gateway = new AuthGateway(sessions, secrets, cache, http, social, log, openBrowser);
        var services = new AuthServices
        {
            Sessions = sessions,
            Storage = new SessionCloudStorage(sessions, http),
            Secrets = secrets,
            Cache = cache,
            Http = http,
            StaffScope = new StaffScope(sessions),
            Gateway = gateway,
        };
        return (services, gateway);
    }
}
