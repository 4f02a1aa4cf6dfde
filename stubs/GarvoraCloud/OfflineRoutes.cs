// Offline-grant routes of the GarvoraCloud STAND-IN (see Program.cs): a terminal fetches a grant while
// it reaches the backend; the grant carries its account's LAN key, with which the account's terminals
// sign what they say to each other on the LAN while the backend is unreachable. Revoking a grant is
// seen by the terminal at its next check, which then stops its LAN. State is in memory; the LAN key is
// derived from the seed's token key, so it stays the same for an account across restarts.
//
//   POST /v1/offline-grants              * {installationId} -> 201 {grantId, accountId, installationId, lanKey,
//                                          issuedAtMs, expiresAtMs, status:"active"}; 403 installation_revoked once
//                                          a grant of that terminal was revoked
//   GET  /v1/offline-grants/{id}         * -> {grantId, status:"active"|"revoked"}; 404 grant_not_found (unknown or
//                                          another account's)
//   POST /v1/offline-grants/{id}/revoke  * -> {grantId, status:"revoked"}
// (* a person's bearer token, else 401)

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Cloud.StandIn;

/// <summary>Maps the offline-grant routes onto the stand-in (one call from <see cref="CloudServer.Build"/>).</summary>
public static class OfflineRoutes
{
    public const int GrantDays = 7;

    private sealed record Grant(string Id, string AccountId, string InstallationId, long IssuedAtMs, long ExpiresAtMs)
    {
        public bool Revoked { get; set; }
    }

    public static void MapOffline(this WebApplication app, CloudState state)
    {
        var gate = new object();
        var grants = new Dictionary<string, Grant>();
        var seed = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var tokenKey = JsonNode.Parse(File.ReadAllText(seed))?["tokenKey"]?.GetValue<string>() ?? "stand-in";

        app.MapPost("/v1/offline-grants", async (HttpContext ctx) =>
        {
            if (AccountOf(ctx, state) is not { } account) return Error(401, "unauthorized");
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if (body?["installationId"] is not JsonValue v || !v.TryGetValue<string>(out var installationId) || installationId.Length == 0)
                return Error(400, "bad_request");
            lock (gate)
            {
                // A revoked terminal gets no new grant: that would undo the revocation at its next check.
                if (grants.Values.Any(g => g.Revoked && g.AccountId == account && g.InstallationId == installationId))
                    return Error(403, "installation_revoked");
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var grant = new Grant("og-" + Guid.NewGuid().ToString("N")[..12], account, installationId, now, now + GrantDays * 86_400_000L);
            lock (gate) grants[grant.Id] = grant;
            return Results.Json(new JsonObject
            {
                ["grantId"] = grant.Id,
                ["accountId"] = account,
                ["installationId"] = installationId,
                ["lanKey"] = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(tokenKey), Encoding.UTF8.GetBytes("lan:" + account))),
                ["issuedAtMs"] = grant.IssuedAtMs,
                ["expiresAtMs"] = grant.ExpiresAtMs,
                ["status"] = "active",
            }, statusCode: 201);
        });

        app.MapGet("/v1/offline-grants/{id}", (HttpContext ctx, string id) => Act(ctx, id, _ => { }));
        app.MapPost("/v1/offline-grants/{id}/revoke", (HttpContext ctx, string id) => Act(ctx, id, g => g.Revoked = true));

        IResult Act(HttpContext ctx, string id, Action<Grant> act)
        {
            if (AccountOf(ctx, state) is not { } account) return Error(401, "unauthorized");
            lock (gate)
            {
                if (!grants.TryGetValue(id, out var g) || g.AccountId != account) return Error(404, "grant_not_found");
                act(g);
                return Results.Json(new JsonObject { ["grantId"] = id, ["status"] = g.Revoked ? "revoked" : "active" });
            }
        }
    }

    /// <summary>The account a valid bearer id token acts for: its owner's, so staff and owner share one LAN.</summary>
    private static string? AccountOf(HttpContext ctx, CloudState state)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var person = auth.StartsWith("Bearer ", StringComparison.Ordinal)
            ? state.Account(state.Tokens.Validate(auth["Bearer ".Length..].Trim(), "id"))
            : null;
        return person?["ownerId"]?.GetValue<string>() ?? person?["sub"]?.GetValue<string>();
    }

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
}
