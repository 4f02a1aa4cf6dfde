using System.Net;
using System.Net.Sockets;
using Garvora.Auth;
using Garvora.Auth.UI;
using Garvora.Cloud.StandIn;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Garvora.Kds.Tests.Cloud;

/// <summary>The tests that set HOME/XDG and GARVORA_API_BASE (process-wide) run one at a time.</summary>
[CollectionDefinition("cloud", DisableParallelization = true)]
public sealed class CloudCollection;

/// <summary>
/// One test's world: HOME and XDG_* in a temporary folder, the backend stand-in on a free loopback
/// port (stopped and started again on the same port by <see cref="DownAsync"/>/<see cref="UpAsync"/>).
/// </summary>
public sealed class CloudEnv : IAsyncDisposable
{
    private WebApplication? _app;

    private CloudEnv(string root, int port)
    {
        Root = root;
        BaseUrl = "http://127.0.0.1:" + port;
    }

    public string Root { get; }

    public string BaseUrl { get; }

    public string State => Path.Combine(Root, "state", "garvora-kds");

    public string Data => Path.Combine(Root, "data", "garvora-kds");

    public CloudState Backend => _app!.Services.GetRequiredService<CloudState>();

    public static async Task<CloudEnv> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("garvora-cloud-").FullName;
        Environment.SetEnvironmentVariable("HOME", root);
        foreach (var (name, sub) in new[] { ("DATA", "data"), ("STATE", "state"), ("CACHE", "cache"), ("CONFIG", "config") })
            Environment.SetEnvironmentVariable($"XDG_{name}_HOME", Path.Combine(root, sub));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var env = new CloudEnv(root, port);
        Environment.SetEnvironmentVariable("GARVORA_API_BASE", env.BaseUrl);
        await env.UpAsync();
        return env;
    }

    /// <param name="seed">Another seed file to start from (the one beside the stand-in when null).</param>
    public async Task UpAsync(string? seed = null)
    {
        _app = CloudServer.Build(seed == null ? ["--urls", BaseUrl] : ["--urls", BaseUrl, "--seed", seed]);
        await _app.StartAsync();
    }

    public async Task DownAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    /// <summary>The app's directories in this world, from the XDG variables as the app finds them.</summary>
    public LinuxAppLayout Layout => LinuxAppLayout.FromEnvironment("garvora-kds");

    /// <summary>The app's sign-in services over this world's directories (a fresh start each call).</summary>
    public (AuthServices Services, AuthGateway Gateway) Auth() =>
        GarvoraAuthApp.Create(Layout, new SocialSignIn("garvora-kds", "kds"), NullCoreLog.Instance, _ => { });

    /// <summary>Does what the person does in the browser: submits the sign-in page; answers the link it redirects to.</summary>
    public async Task<Uri> SignInLinkAsync(AuthGateway gateway, string password = "garvora")
    {
        var page = new Uri(gateway.BeginSignIn());
        var query = page.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var res = await http.PostAsync(BaseUrl + "/signin", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = "owner@garvora.test", ["password"] = password,
            ["redirect_uri"] = query["redirect_uri"], ["state"] = query["state"],
        }));
        return res.Headers.Location ?? throw new InvalidOperationException("sign-in refused: " + (int)res.StatusCode);
    }

    public async Task<AuthServices> SignedInAsync()
    {
        var (auth, gateway) = Auth();
        Assert.True(await gateway.CompleteSignInAsync(await SignInLinkAsync(gateway)));
        return auth;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null) await DownAsync();
        Directory.Delete(Root, true);
    }
}
