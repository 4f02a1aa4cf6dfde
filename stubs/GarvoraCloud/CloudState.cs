using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Cloud.StandIn;

/// <summary>
/// The stand-in's whole state, in memory, loaded from the seed file. It stores the documents the app
/// writes and serves them back; the kitchen rules stay in the app, so a command here is only a merge of
/// the fields it carries. Every write raises <see cref="Changed"/> so live clients refetch.
/// </summary>
public sealed class CloudState
{
    private readonly object _gate = new();
    private readonly JsonObject _seed;
    private readonly List<JsonObject> _orders;
    private readonly Dictionary<string, SortedSet<string>> _stop = new();
    private readonly JsonObject _settings;
    private readonly HashSet<string> _applied = new();
    private readonly Dictionary<string, (string Sub, DateTimeOffset Until)> _codes = new();
    private readonly JsonArray _errors = new();

    private CloudState(JsonObject seed)
    {
        _seed = seed;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The seed gives ages, not times, so a fresh start always shows live-looking tickets.
        _orders = (seed["orders"]?.AsArray() ?? new JsonArray()).Select(o =>
        {
            var order = o!.DeepClone().AsObject();
            var ago = order["createdMinAgo"]?.GetValue<int>() ?? 0;
            order.Remove("createdMinAgo");
            order["createdAtMs"] = now - ago * 60_000L;
            return order;
        }).ToList();
        foreach (var (loc, ids) in seed["stopList"]?.AsObject() ?? new JsonObject())
            _stop[loc] = new SortedSet<string>(ids!.AsArray().Select(i => i!.GetValue<string>()));
        _settings = seed["settings"]?.DeepClone().AsObject() ?? new JsonObject();
        Tokens = new StandInTokens(seed["tokenKey"]?.GetValue<string>() ?? "stand-in");
    }

    /// <summary>A write changed a topic ("orders", "menu", "settings"); the number is the new version.</summary>
    public event Action<long, string>? Changed;

    public StandInTokens Tokens { get; }

    // Starts from the start time: a restarted stand-in must not answer an old ETag with other data.
    public long Version { get; private set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public string Brand => _seed["brand"]?.GetValue<string>() ?? "garvora.com";

    public static CloudState Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    /// <summary>The seed account with this e-mail and password, or null.</summary>
    public JsonObject? SignIn(string? email, string? password) => Accounts().FirstOrDefault(a =>
        string.Equals(a["email"]?.GetValue<string>(), email?.Trim(), StringComparison.OrdinalIgnoreCase)
        && a["password"]?.GetValue<string>() == password);

    public JsonObject? Account(string? sub) => Accounts().FirstOrDefault(a => a["sub"]?.GetValue<string>() == sub);

    /// <summary>What the app keeps about the person: never the password.</summary>
    public JsonObject User(JsonObject account) => new()
    {
        ["sub"] = account["sub"]?.DeepClone(),
        ["email"] = account["email"]?.DeepClone(),
        ["name"] = account["name"]?.DeepClone(),
        ["role"] = account["role"]?.DeepClone(),
        ["brand"] = Brand,
        ["locationIds"] = account["locationIds"]?.DeepClone(),
    };

    /// <summary>A one-time sign-in code the link carries back to the app, valid for five minutes.</summary>
    public string IssueCode(string sub)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_gate) _codes[code] = (sub, DateTimeOffset.UtcNow.AddMinutes(5));
        return code;
    }

    public string? RedeemCode(string? code)
    {
        lock (_gate)
        {
            if (code == null || !_codes.Remove(code, out var c) || c.Until < DateTimeOffset.UtcNow) return null;
            return c.Sub;
        }
    }

    public JsonObject Locations(JsonObject account)
    {
        // A staff account with assigned locations sees only those; the owner sees all.
        var only = account["locationIds"]?.AsArray().Select(i => i!.GetValue<string>()).ToHashSet();
        var list = (_seed["locations"]?.AsArray() ?? new JsonArray())
            .Where(l => only == null || only.Contains(l!["id"]!.GetValue<string>()))
            .Select(l => l!.DeepClone());
        return new JsonObject { ["locations"] = new JsonArray(list.ToArray()) };
    }

    public JsonObject Orders()
    {
        lock (_gate)
            return new JsonObject
            {
                ["version"] = Version, ["orders"] = new JsonArray(_orders.Select(o => o.DeepClone()).ToArray()),
                // Orders still being typed at the waiters' terminals, as the seed has them.
                ["drafts"] = _seed["drafts"]?.DeepClone(),
            };
    }

    public JsonObject Menu()
    {
        lock (_gate)
        {
            var stop = new JsonObject();
            foreach (var (loc, ids) in _stop) stop[loc] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray());
            return new JsonObject
            {
                ["items"] = _seed["menu"]?.DeepClone() ?? new JsonArray(),
                ["categories"] = _seed["categories"]?.DeepClone() ?? new JsonArray(),
                ["stopList"] = stop,
            };
        }
    }

    public JsonObject Settings()
    {
        lock (_gate) return _settings.DeepClone().AsObject();
    }

    /// <summary>
    /// Applies a batch of commands. A command id seen before counts as applied again without a second
    /// merge, so a retried delivery changes nothing twice. Answers the applied ids and the refused ones.
    /// </summary>
    public JsonObject Apply(JsonArray commands)
    {
        var applied = new JsonArray();
        var rejected = new JsonArray();
        var topics = new SortedSet<string>();
        lock (_gate)
        {
            foreach (var node in commands)
            {
                if (node is not JsonObject cmd || cmd["id"]?.GetValue<string>() is not { Length: > 0 } id)
                {
                    rejected.Add(new JsonObject { ["id"] = null, ["error"] = "bad_command" });
                    continue;
                }
                var error = _applied.Contains(id) ? null : ApplyOne(cmd, topics);
                if (error == null)
                {
                    _applied.Add(id);
                    applied.Add(id);
                }
                else rejected.Add(new JsonObject { ["id"] = id, ["error"] = error });
            }
            if (topics.Count > 0) Version++;
        }
        foreach (var topic in topics) Changed?.Invoke(Version, topic);
        return new JsonObject { ["applied"] = applied, ["rejected"] = rejected, ["version"] = Version };
    }

    private string? ApplyOne(JsonObject cmd, SortedSet<string> topics)
    {
        var set = cmd["set"] as JsonObject ?? new JsonObject();
        var orderId = cmd["orderId"]?.GetValue<string>();
        switch (cmd["kind"]?.GetValue<string>())
        {
            case "order.set":
            {
                var order = _orders.FirstOrDefault(o => o["id"]?.GetValue<string>() == orderId);
                if (order == null) return "order_not_found";
                Merge(order, set);
                topics.Add("orders");
                return null;
            }
            case "item.set":
            {
                var itemId = cmd["itemId"]?.GetValue<string>();
                var item = _orders.FirstOrDefault(o => o["id"]?.GetValue<string>() == orderId)?["items"]?.AsArray()
                    .OfType<JsonObject>().FirstOrDefault(i => i["id"]?.GetValue<string>() == itemId);
                if (item == null) return "item_not_found";
                Merge(item, set);
                topics.Add("orders");
                return null;
            }
            case "stop.set":
            {
                var loc = cmd["locationId"]?.GetValue<string>();
                var itemId = cmd["itemId"]?.GetValue<string>();
                if (loc == null || itemId == null) return "bad_command";
                if (!_stop.TryGetValue(loc, out var ids)) _stop[loc] = ids = new SortedSet<string>();
                if (set["out"]?.GetValue<bool>() == true) ids.Add(itemId);
                else ids.Remove(itemId);
                topics.Add("menu");
                return null;
            }
            case "settings.set":
                Merge(_settings, set);
                topics.Add("settings");
                return null;
            default:
                return "unknown_kind";
        }
    }

    /// <summary>Each field replaces the stored one; a null removes it.</summary>
    private static void Merge(JsonObject target, JsonObject set)
    {
        foreach (var (key, value) in set)
        {
            if (value == null) target.Remove(key);
            else target[key] = value.DeepClone();
        }
    }

    public JsonObject AddError(JsonNode report)
    {
        lock (_gate)
        {
            var entry = new JsonObject
            {
                ["id"] = _errors.Count + 1,
                ["receivedAtMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["report"] = report.DeepClone(),
            };
            _errors.Add(entry);
            return new JsonObject { ["id"] = entry["id"]!.DeepClone() };
        }
    }

    public JsonObject Errors()
    {
        lock (_gate) return new JsonObject { ["reports"] = _errors.DeepClone() };
    }

    private IEnumerable<JsonObject> Accounts() => (_seed["accounts"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>();
}
