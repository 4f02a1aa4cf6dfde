using Garvora.Auth;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Platform.Linux;

namespace Garvora.Sync;

/// <summary>Where the board's commands go: into the journal, from which the engine delivers them.</summary>
public sealed class SyncSignals
{
    private readonly SyncJournal? _journal;
    private readonly SessionManager _sessions;
    private readonly Func<DateTimeOffset> _clock;

    internal SyncSignals(SyncJournal? journal, SessionManager sessions, Func<DateTimeOffset> clock)
    {
        _journal = journal;
        _sessions = sessions;
        _clock = clock;
    }

    /// <summary>
    /// Journals the command for delivery, stamped with the signed-in account (none for a station) and
    /// its time if it has none. False when there is no journal (see <see cref="SyncRuntime.OpenError"/>).
    /// </summary>
    public bool Send(SyncCommand command)
    {
        if (_journal == null) return false;
        if (command.AtMs == 0) command = command with { AtMs = _clock().ToUnixTimeMilliseconds() };
        _journal.Append(command, _sessions.Current?.Sub);
        return true;
    }

    /// <summary>The journaled commands not yet delivered, oldest first (none without a journal).</summary>
    public IReadOnlyList<SyncCommand> Pending() => _journal?.Pending().Select(e => e.Command).ToList() ?? [];
}

/// <summary>
/// An app's sync: its installation id, the journal of commands under the data directory, the engine
/// delivering them and the transport it delivers with. A journal that can't be opened (another
/// process holds it, the disk refuses) leaves <see cref="Journal"/> and <see cref="Engine"/> null and
/// says why in <see cref="OpenError"/>; the app goes on without offline writes.
/// </summary>
public sealed class SyncRuntime : IDisposable
{
    private readonly SessionManager _sessions;

    /// <param name="app">The app's name: the journal's file and the backend route (<c>/v1/{app}/commands</c>).</param>
    /// <param name="data">The app's data directory: installation id and journal live under it.</param>
    /// <param name="installationId">A fixed id; null keeps the one stored in the data directory (made once).</param>
    /// <param name="journalDir">Where the journal goes; null: <c>{data}/sync</c>.</param>
    /// <param name="batchSize">Commands per delivery; null: 50.</param>
    /// <param name="delivered">Told the ids the backend applied.</param>
    /// <param name="refused">Told a command the backend refused for good, and why.</param>
    /// <param name="clock">Stamps commands sent without a time; null: the system clock.</param>
    /// <param name="retryMs">How long undelivered commands wait before the next try.</param>
    /// <param name="transport">Builds the delivering transport around the person's; null: the person's alone.</param>
    public SyncRuntime(
        string app,
        LinuxDataDir data,
        ICloudStorage storage,
        SessionManager sessions,
        string appVersion,
        ICoreLog? log,
        string? installationId,
        string? journalDir,
        int? batchSize,
        Action<IReadOnlyList<string>>? delivered,
        Action<SyncCommand, string>? refused,
        Func<DateTimeOffset>? clock,
        int retryMs,
        Func<ISyncTransport, ISyncTransport>? transport)
    {
        log ??= NullCoreLog.Instance;
        _sessions = sessions;
        InstallationId = installationId ?? StoredInstallationId(data.Root);
        var signals = new SignalsTransport(storage, app, appVersion, () => InstallationId);
        Transport = transport?.Invoke(signals) ?? signals;
        try
        {
            Journal = new SyncJournal(Path.Combine(journalDir ?? Path.Combine(data.Root, "sync"), app + "-journal.jsonl"));
            Engine = new SyncEngine(Journal, Transport, retryMs, batchSize ?? 50, log);
            if (delivered != null) Engine.Delivered += delivered;
            if (refused != null) Engine.Refused += refused;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            OpenError = e.Message;
            log.Warn("sync", "journal not opened", e);
        }
        Signals = new SyncSignals(Journal, sessions, clock ?? (() => DateTimeOffset.UtcNow));
    }

    public SyncSignals Signals { get; }

    public SyncJournal? Journal { get; }

    public SyncEngine? Engine { get; }

    public string? OpenError { get; }

    /// <summary>This terminal's id, the same across restarts.</summary>
    public string InstallationId { get; }

    public ISyncTransport Transport { get; }

    /// <summary>
    /// After a sign-in or out: the commands another person wrote can't be delivered as the new one,
    /// so they go; a station's (no account) stay. Then delivery starts for the new identity.
    /// </summary>
    public async Task OnIdentityChangedAsync()
    {
        var sub = await _sessions.CurrentUserSubAsync().ConfigureAwait(false);
        Journal?.RemoveWhere(e => e.Account != null && e.Account != sub);
        Engine?.Kick();
    }

    public void Dispose()
    {
        Engine?.Dispose();
        Journal?.Dispose();
    }

    private static string StoredInstallationId(string dataDir)
    {
        var path = Path.Combine(dataDir, "installation-id");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            Directory.CreateDirectory(dataDir);
            var made = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, made);
            return made;
        }
        catch (IOException)
        {
            // Without a writable data directory the id lasts this run only.
            return Guid.NewGuid().ToString("N");
        }
    }
}
