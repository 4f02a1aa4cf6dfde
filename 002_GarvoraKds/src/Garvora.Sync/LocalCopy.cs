using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Platform.Linux;

namespace Garvora.Sync;

/// <summary>A document kept in the local copy and when it came from the backend.</summary>
public sealed record LocalCopyEntry(string Body, long SavedAtMs);

/// <summary>
/// The local copy on disk: the backend documents the board last read, one file per account and path
/// under <c>{data}/local-copy</c>, so a board started while the backend is unreachable still has its
/// orders. The folder is the user's only (0700): it holds the account's orders.
/// </summary>
public sealed class LocalCopy
{
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;
    private readonly ICoreLog _log;

    internal LocalCopy(string root, Func<DateTimeOffset> clock, ICoreLog log)
    {
        Root = root;
        _clock = clock;
        _log = log;
    }

    /// <summary>The copy's folder; the LAN replica lives under it too, so one purge takes both.</summary>
    public string Root { get; }

    public LocalCopyEntry? Read(string account, string path)
    {
        var file = FileOf(account, path);
        try
        {
            lock (_gate)
            {
                if (!File.Exists(file)) return null;
                var o = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                // A hash collision of two paths would serve the wrong document; the stored path rules it out.
                return o["path"]?.GetValue<string>() == path
                    ? new LocalCopyEntry(o["body"]!.GetValue<string>(), o["savedAtMs"]!.GetValue<long>())
                    : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
        {
            _log.Warn("local-copy", "copy of " + path + " unreadable", e);
            return null;
        }
    }

    public void Write(string account, string path, string body)
    {
        var file = FileOf(account, path);
        var doc = new JsonObject { ["path"] = path, ["savedAtMs"] = _clock().ToUnixTimeMilliseconds(), ["body"] = body };
        try
        {
            lock (_gate)
            {
                CreateUserOnly(Path.GetDirectoryName(file)!);
                // Written whole, then moved: a crash never leaves half a document to come up from.
                File.WriteAllText(file + ".tmp", doc.ToJsonString());
                File.Move(file + ".tmp", file, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Losing the copy costs only the offline start; the board goes on.
            _log.Warn("local-copy", "copy of " + path + " not written", e);
        }
    }

    /// <summary>Removes every account's copy (and the LAN replica): nothing of a session stays after sign-out.</summary>
    public void PurgeAll()
    {
        lock (_gate)
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    internal static void CreateUserOnly(string dir)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
        else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>A short hash as a file name: account ids and paths may hold any character.</summary>
    internal static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32].ToLowerInvariant();

    private string FileOf(string account, string path) => Path.Combine(Root, Hash(account), Hash(path) + ".json");
}

/// <summary>Opens the local copy under the app's data folder and ties it to the session.</summary>
public static class LocalCopyRuntime
{
    public const string DirName = "local-copy";

    /// <param name="clock">Stamps what is saved; null: the system clock.</param>
    public static LocalCopy Open(LinuxDataDir data, Func<DateTimeOffset>? clock, ICoreLog log)
    {
        var root = Path.Combine(data.Root, DirName);
        try
        {
            LocalCopy.CreateUserOnly(root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("local-copy", "copy folder not made; the board works without it", e);
        }

        return new LocalCopy(root, clock ?? (() => DateTimeOffset.UtcNow), log);
    }

    public static SessionLocalCopy Port(LocalCopy copy, SessionManager sessions, ICoreLog log) => new(copy, sessions, log);
}

/// <summary>
/// The local copy as the signed-in person's: reads and writes go to that account's part only, and a
/// sign-in or out unbinds it at once, so a later person never sees the earlier one's orders and a
/// read still under way when the session changes writes nothing.
/// </summary>
public sealed class SessionLocalCopy
{
    private readonly object _gate = new();
    private readonly SessionManager _sessions;
    private readonly ICoreLog _log;
    private string? _account;

    internal SessionLocalCopy(LocalCopy copy, SessionManager sessions, ICoreLog log)
    {
        Copy = copy;
        _sessions = sessions;
        _log = log;
        sessions.Changed += () =>
        {
            lock (_gate) _account = null;
        };
    }

    public LocalCopy Copy { get; }

    /// <summary>Binds the copy to the person now signed in (to none when nobody is).</summary>
    public async Task BindCurrentAsync()
    {
        var sub = await _sessions.CurrentUserSubAsync().ConfigureAwait(false);
        lock (_gate) _account = sub;
        if (sub != null) _log.Info("local-copy", "bound to the signed-in account");
    }

    /// <summary>The bound account; a session restored at start binds on its first read.</summary>
    internal async Task<string?> AccountAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_account != null) return _account;
        }

        await BindCurrentAsync().ConfigureAwait(false);
        lock (_gate) return _account;
    }

    internal void Save(string account, string path, string body)
    {
        lock (_gate)
        {
            if (_account == account) Copy.Write(account, path, body);
        }
    }
}

/// <summary>
/// The backend storage with the local copy behind it: every document read is saved for the account,
/// and when the backend can't be reached the saved one is served instead, marked with when it was
/// saved (<see cref="MarkField"/>), so the board shows it with the stale banner rather than an error.
/// Writes pass through; they go by the sync journal anyway.
/// </summary>
public sealed class CopyingStorage(ICloudStorage inner, SessionLocalCopy copy) : ICloudStorage
{
    /// <summary>Added to a document served from the copy: <c>{"savedAtMs": n}</c>.</summary>
    public const string MarkField = "localCopy";

    /// <summary>When a document read through this storage was saved, if it came from the copy; null when it is fresh.</summary>
    public static long? CopySavedAtMs(JsonNode? document) =>
        document?[MarkField]?["savedAtMs"] is JsonValue v && v.TryGetValue<long>(out var at) ? at : null;

    public async Task<string> GetAsync(string path, CancellationToken ct = default)
    {
        var account = await copy.AccountAsync(ct).ConfigureAwait(false);
        string body;
        try
        {
            body = await inner.GetAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (account != null && Unreachable(e, ct) && copy.Copy.Read(account, path) is { } saved)
        {
            return Marked(saved);
        }

        if (account != null) copy.Save(account, path, body);
        return body;
    }

    public Task<string> PostAsync(string path, string json, CancellationToken ct = default) => inner.PostAsync(path, json, ct);

    /// <summary>Keeps a document that was read past this storage (the orders list, fetched by ETag) as if read through it.</summary>
    public async Task KeepAsync(string path, string body, CancellationToken ct = default)
    {
        if (await copy.AccountAsync(ct).ConfigureAwait(false) is { } account) copy.Save(account, path, body);
    }

    /// <summary>No answer (refused, timed out) or the backend failing; a refusal such as 401 or 404 is no reason to serve old data.</summary>
    internal static bool Unreachable(Exception e, CancellationToken ct) => e switch
    {
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: { } s } => (int)s >= 500 && s != HttpStatusCode.NotImplemented,
        TaskCanceledException => !ct.IsCancellationRequested,
        _ => false,
    };

    private static string Marked(LocalCopyEntry saved)
    {
        try
        {
            if (JsonNode.Parse(saved.Body) is JsonObject o)
            {
                o[MarkField] = new JsonObject { ["savedAtMs"] = saved.SavedAtMs };
                return o.ToJsonString();
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return saved.Body;
    }
}
