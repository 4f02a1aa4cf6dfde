/*
 * Walks the sign-in gateway through CloudEnv's backend: links from its sign-in page, spent or
 * forged links, and token renewal. Each new env.Auth() call stands for an app restart over the
 * same state directory, so a session, or its absence, must carry across it.
 */
using Garvora.Auth.Session;

namespace Garvora.Kds.Tests.Cloud;

[Collection("cloud")]
public sealed class SignInTests
{
    [Fact]
    public async Task SignInFromLinkKeepsSessionAcrossRestartUntilSignOut()
    {
        await using var env = await CloudEnv.StartAsync();
        var (auth, gateway) = env.Auth();
        var link = await env.SignInLinkAsync(gateway);
        // The redirect goes to the app's own garvora-kds scheme, not back to http.
        Assert.Equal("garvora-kds", link.Scheme);

        Assert.True(await gateway.CompleteSignInAsync(link));
        Assert.Equal("owner-1", await auth.Sessions.CurrentUserSubAsync());
        Assert.True(auth.Sessions.CloudWsEnabled);
        var secret = Path.Combine(env.State, "secrets", SessionManager.SecretName);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(secret));

        // The same link again: its code and state are spent.
        Assert.False(await gateway.CompleteSignInAsync(link));

        var (restarted, again) = env.Auth();
        Assert.Equal("owner-1", await restarted.Sessions.CurrentUserSubAsync());
        Assert.NotNull(await restarted.Sessions.CurrentIdTokenAsync());

        // Signing out through the restarted gateway clears the token its paired services hold,
        // deletes the secret file, and leaves a further fresh start with no session.
        await again.SignOutAsync();
        Assert.Null(await restarted.Sessions.CurrentIdTokenAsync());
        Assert.False(File.Exists(secret));
        Assert.Null(env.Auth().Services.Sessions.Current);
    }

    [Fact]
    public async Task LinksNotBegunHereOrWithWrongPasswordAreRefused()
    {
        await using var env = await CloudEnv.StartAsync();
        var (auth, gateway) = env.Auth();
        // With a wrong password the backend's answer has no Location header, so SignInLinkAsync
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => env.SignInLinkAsync(gateway, "wrong"));

        var link = await env.SignInLinkAsync(gateway);
        // A later sign-in attempt replaces the state this link carries.
        gateway.BeginSignIn();
        Assert.False(await gateway.CompleteSignInAsync(link));
        Assert.False(await gateway.CompleteSignInAsync(new Uri("garvora-kds://auth?state=x")));
        Assert.Null(auth.Sessions.Current);
    }

    [Fact]
    public async Task ExpiredTokenIsRenewedAndRefusedRefreshEndsSession()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        var s = auth.Sessions.Current!;
        // ExpiresAtMs of 0 makes the token long expired, so CurrentIdTokenAsync must renew it
        // before use.
        auth.Sessions.Set(s with { IdToken = "old", ExpiresAtMs = 0 });
        var renewed = await auth.Sessions.CurrentIdTokenAsync();
        Assert.NotEqual("old", renewed);
        Assert.NotNull(await auth.Storage.GetAsync("/v1/kds/settings"));

        // A refresh the backend refuses gives a null token and clears the session instead of
        // keeping the stale one.
        auth.Sessions.Set(auth.Sessions.Current! with { RefreshToken = "forged", ExpiresAtMs = 0 });
        Assert.Null(await auth.Sessions.CurrentIdTokenAsync());
        Assert.Null(auth.Sessions.Current);
    }
}
