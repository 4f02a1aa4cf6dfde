using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Garvora.Cloud.StandIn;

/// <summary>Builds the stand-in's web app and its routes (listed in Program.cs).</summary>
public static class CloudServer
{
    public const string LinkScheme = "garvora-kds";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Open live sockets end at once on stop instead of holding shutdown for the default timeout.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var state = CloudState.Load(seed);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.UseWebSockets();
        MapSignIn(app, state);
        MapData(app, state);
        MapLive(app, state);
        app.MapStations(state);
        app.MapVoice(state);
        app.MapOffline(state);
        app.MapPost("/v1/telemetry/errors", async (HttpRequest req) =>
            await JsonNode.ParseAsync(req.Body) is JsonObject report
                ? Results.Json(state.AddError(report), statusCode: 202)
                : Results.BadRequest());
        app.MapGet("/v1/telemetry/errors", () => Results.Json(state.Errors()));
        return app;
    }

    private static void MapSignIn(WebApplication app, CloudState state)
    {
        app.MapGet("/signin", (HttpRequest r) => Page(r.Query["redirect_uri"], r.Query["state"], null));
        app.MapPost("/signin", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string? redirect = form["redirect_uri"], st = form["state"];
            if (redirect == null || !redirect.StartsWith(LinkScheme + "://", StringComparison.Ordinal))
                return Results.BadRequest("redirect_uri must be a " + LinkScheme + ":// link");
            var account = state.SignIn(form["email"], form["password"]);
            if (account == null) return Page(redirect, st, "Wrong e-mail or password.", 401);
            var code = state.IssueCode(account["sub"]!.GetValue<string>());
            var link = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
                       + (string.IsNullOrEmpty(st) ? "" : "&state=" + Uri.EscapeDataString(st));
            return Results.Redirect(link);
        }).DisableAntiforgery();

        app.MapPost("/v1/auth/token", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            var sub = body?["grant_type"]?.GetValue<string>() switch
            {
                "authorization_code" => state.RedeemCode(body["code"]?.GetValue<string>()),
                "refresh_token" => state.Tokens.Validate(body["refresh_token"]?.GetValue<string>(), "refresh"),
                _ => null,
            };
            var account = state.Account(sub);
            if (account == null) return Results.Json(new JsonObject { ["error"] = "invalid_grant" }, statusCode: 400);
            return Results.Json(new JsonObject
            {
                ["id_token"] = state.Tokens.Issue(sub!, "id", state.Brand, StandInTokens.IdTtlSeconds),
                ["refresh_token"] = state.Tokens.Issue(sub!, "refresh", state.Brand, StandInTokens.RefreshTtlSeconds),
                ["expires_in"] = StandInTokens.IdTtlSeconds,
                ["user"] = state.User(account),
            });
        });
    }

    /// <summary>The sign-in page: a plain form over the seed accounts.</summary>
    private static IResult Page(string? redirect, string? st, string? error, int status = 200)
    {
        var e = WebUtility.HtmlEncode(error ?? "");
        var html = $"""
            <!doctype html><html><head><meta charset="utf-8"><title>Garvora sign-in (stand-in)</title></head>
            <body style="font-family:sans-serif;max-width:360px;margin:60px auto">
            <h2>Garvora sign-in</h2><p>Backend stand-in: sign in with a seed account.</p>
            <p style="color:#b00">{e}</p>
            <form method="post" action="/signin">
            <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect ?? LinkScheme + "://auth")}">
            <input type="hidden" name="state" value="{WebUtility.HtmlEncode(st ?? "")}">
            <p><input name="email" type="email" placeholder="E-mail" required style="width:100%"></p>
            <p><input name="password" type="password" placeholder="Password" required style="width:100%"></p>
            <p><button type="submit">Sign in</button></p>
            </form></body></html>
            """;
        return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, status);
    }

    private static void MapData(WebApplication app, CloudState state)
    {
        app.MapGet("/v1/locations", (HttpContext ctx) =>
            Account(ctx, state) is { } a ? Results.Json(state.Locations(a)) : Results.Unauthorized());

        app.MapGet("/v1/kds/orders", (HttpContext ctx) =>
        {
            if (Account(ctx, state) == null) return Results.Unauthorized();
            var orders = state.Orders();
            // The version is the ETag, so a client that holds the current list gets a bodiless 304.
            var etag = "\"v" + orders["version"] + "\"";
            if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
            ctx.Response.Headers.ETag = etag;
            return Results.Json(orders);
        });

        app.MapGet("/v1/kds/menu", (HttpContext ctx) =>
            Account(ctx, state) != null ? Results.Json(state.Menu()) : Results.Unauthorized());

        app.MapGet("/v1/kds/settings", (HttpContext ctx) =>
            Account(ctx, state) != null ? Results.Json(state.Settings()) : Results.Unauthorized());

        app.MapPost("/v1/kds/commands", async (HttpContext ctx) =>
        {
            if (Account(ctx, state) == null) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            return body?["commands"] is JsonArray commands ? Results.Json(state.Apply(commands)) : Results.BadRequest();
        });
    }

    /// <summary>The live socket: a hello, then a notice for every write, until either side closes.</summary>
    private static void MapLive(WebApplication app, CloudState state)
    {
        var stopping = app.Lifetime.ApplicationStopping;
        app.Map("/v1/kds/live", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (Account(ctx, state) == null) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var queue = Channel.CreateUnbounded<string>();
            void OnChanged(long version, string topic) =>
                queue.Writer.TryWrite(new JsonObject { ["type"] = "changed", ["version"] = version, ["topic"] = topic }.ToJsonString());
            state.Changed += OnChanged;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            try
            {
                queue.Writer.TryWrite(new JsonObject { ["type"] = "hello", ["version"] = state.Version }.ToJsonString());
                // The client sends nothing but its close; the reader only notices that.
                _ = Task.Run(async () =>
                {
                    var buf = new byte[1024];
                    try
                    {
                        while (ws.State == WebSocketState.Open)
                            if ((await ws.ReceiveAsync(buf, cts.Token)).MessageType == WebSocketMessageType.Close) break;
                    }
                    catch (Exception) { }
                    cts.Cancel();
                });
                await foreach (var msg in queue.Reader.ReadAllAsync(cts.Token))
                    await ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            finally
            {
                state.Changed -= OnChanged;
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "bye", CancellationToken.None); }
                    catch (Exception) { }
                }
            }
        });
    }

    /// <summary>The seed account a valid bearer id token names, or null.</summary>
    private static JsonObject? Account(HttpContext ctx, CloudState state)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal)
            ? state.Account(state.Tokens.Validate(auth["Bearer ".Length..].Trim(), "id"))
            : null;
    }
}
