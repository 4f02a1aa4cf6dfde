using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Auth.UI;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// Sign-in and out. Sign-in opens the backend's sign-in page in the browser; the page sends the
/// browser to a <c>garvora-kds://</c> link with a one-time code, the desktop hands that link to the
/// app, and <see cref="CompleteSignInAsync"/> trades the code for tokens. The state sent with the page
/// is kept in the secret store, so a link is taken only for a sign-in this app began, even if the app
/// restarted in between.
/// </summary>
public sealed class AuthGateway(
    SessionManager sessions,
    ISecretStore secrets,
    AuthCache cache,
    HttpClient http,
    SocialSignIn social,
    ICoreLog log,
    Action<string>? openBrowser)
{
    public const string StateSecret = "auth-sign-in-state";

    /// <summary>The sign-in page's address for a new attempt (a fresh state each time).</summary>
    public string BeginSignIn()
    {
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        secrets.Write(StateSecret, state);
        return CloudUrl.Of(sessions.Brand.ApiBase, "/signin") + "?client_id=" + Uri.EscapeDataString(social.ClientId)
               + "&redirect_uri=" + Uri.EscapeDataString(social.RedirectUri) + "&state=" + state;
    }

    /// <summary>Opens the sign-in page in the desktop's browser.</summary>
    public void OpenSignInPage()
    {
        var url = BeginSignIn();
        // Logged, so the page can be opened by hand where no browser answers xdg-open.
        log.Info("auth", "sign-in page: " + url);
        if (openBrowser != null) { openBrowser(url); return; }
        try
        {
            Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false })?.Dispose();
        }
        catch (Exception e)
        {
            log.Warn("auth", "no browser to open the sign-in page: " + url, e);
        }
    }

    /// <summary>Whether a link handed to the app is a sign-in answer (this app's scheme with a code).</summary>
    public bool IsSignInLink(Uri link) =>
        string.Equals(link.Scheme, social.Scheme, StringComparison.OrdinalIgnoreCase) && Query(link).ContainsKey("code");

    /// <summary>Completes the sign-in the link answers; false when it is not one this app began or the
    /// backend refuses the code.</summary>
    public async Task<bool> CompleteSignInAsync(Uri link, CancellationToken ct = default)
    {
        if (!IsSignInLink(link)) return false;
        var query = Query(link);
        var expected = secrets.Read(StateSecret);
        if (expected == null || !query.TryGetValue("state", out var state) || state != expected)
        {
            log.Warn("auth", "sign-in link with an unknown state ignored");
            return false;
        }
        secrets.Delete(StateSecret);
        using var res = await http.PostAsJsonAsync(CloudUrl.Of(sessions.Brand.ApiBase, "/v1/auth/token"),
            new JsonObject { ["grant_type"] = "authorization_code", ["code"] = query["code"] }, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            log.Warn("auth", "sign-in code refused: " + (int)res.StatusCode);
            return false;
        }
        var answer = (await res.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false))!;
        sessions.Set(AuthSession.FromTokenAnswer(answer, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        log.Info("auth", "signed in");
        return true;
    }

    /// <summary>Forgets the session and the cached answers of this account.</summary>
    public Task SignOutAsync(CancellationToken ct = default)
    {
        sessions.Clear();
        cache.Clear();
        log.Info("auth", "signed out");
        return Task.CompletedTask;
    }

    private static Dictionary<string, string> Query(Uri link) => link.Query.TrimStart('?')
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2))
        .GroupBy(p => Uri.UnescapeDataString(p[0]))
        .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));
}
