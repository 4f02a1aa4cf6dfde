using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>A journaled command: who wrote it (the person's account, null for a station) and the
/// station's signature when a station wrote it.</summary>
public sealed record JournalEntry(SyncCommand Command, string? Account, string? Signature);

/// <summary>Signs a command written while a station, not a person, works the board.</summary>
public interface ISyncSigner
{
    /// <summary>The signature of the command's JSON, or null when no station signs it.</summary>
    string? Sign(string commandJson);
}

/// <summary>
/// The commands not yet delivered, on disk: one JSON line each, appended as the board writes and
/// rewritten without the ones delivered. A lock file held while it is open keeps a second process
/// from journaling into the same file.
/// </summary>
public sealed class SyncJournal : IDisposable
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly FileStream _lock;
    private readonly List<JournalEntry> _pending = new();

    /// <summary>Opens (or creates) the journal; throws <see cref="IOException"/> when another process holds it.</summary>
    public SyncJournal(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _lock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (!File.Exists(path)) return;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch
        {
            _lock.Dispose();
            throw;
        }

        foreach (var line in lines)
        {
            // A line cut short by a crash mid-append is the only damage possible; it is dropped.
            try
            {
                if (JsonNode.Parse(line) is JsonObject o)
                    _pending.Add(new JournalEntry(SyncCommand.FromJson(o["command"]!.AsObject()),
                        o["account"]?.GetValue<string>(), o["signature"]?.GetValue<string>()));
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException) { }
        }
    }

    /// <summary>Signs what a station writes; set by the app once the station exists.</summary>
    public ISyncSigner? StationSigner { get; set; }

    /// <summary>A command was written; the engine delivers it.</summary>
    public event Action? Appended;

    public JournalEntry Append(SyncCommand command, string? account)
    {
        var entry = new JournalEntry(command, account, StationSigner?.Sign(command.ToJson().ToJsonString()));
        lock (_gate)
        {
            using (var f = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                f.Write(System.Text.Encoding.UTF8.GetBytes(Line(entry) + "\n"));
                // On disk before the board goes on: a crash right after still delivers it later.
                f.Flush(true);
            }
            _pending.Add(entry);
        }
        Appended?.Invoke();
        return entry;
    }

    /// <summary>The undelivered commands, oldest first.</summary>
    public IReadOnlyList<JournalEntry> Pending()
    {
        lock (_gate) return _pending.ToList();
    }

    /// <summary>Orders with writes the backend has not confirmed yet.</summary>
    public IReadOnlySet<string> PendingOrderIds()
    {
        lock (_gate) return _pending.Select(e => e.Command.OrderId).OfType<string>().ToHashSet();
    }

    /// <summary>Takes out the commands the backend applied or refused for good.</summary>
    public void Remove(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        RemoveWhere(e => set.Contains(e.Command.Id));
    }

    public void RemoveWhere(Func<JournalEntry, bool> drop)
    {
        lock (_gate)
        {
            if (_pending.RemoveAll(e => drop(e)) == 0) return;
            File.WriteAllLines(_path + ".tmp", _pending.Select(Line));
            File.Move(_path + ".tmp", _path, true);
        }
    }

    public void Dispose() => _lock.Dispose();

    private static string Line(JournalEntry e) => new JsonObject
    {
        ["command"] = e.Command.ToJson(),
        ["account"] = e.Account,
        ["signature"] = e.Signature,
    }.ToJsonString();
}
