using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// Delivers the journal: at once when a command is written, and again every retry interval while some
/// are left (the backend unreachable, or not taking them yet). Applied and refused commands leave the
/// journal; the rest wait, in order.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private readonly SyncJournal _journal;
    private readonly ISyncTransport _transport;
    private readonly int _retryMs;
    private readonly int _batchSize;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly CancellationTokenSource _stop = new();

    public SyncEngine(SyncJournal journal, ISyncTransport transport, int retryMs, int batchSize, ICoreLog log)
    {
        _journal = journal;
        _transport = transport;
        _retryMs = retryMs;
        _batchSize = batchSize;
        _log = log;
        journal.Appended += Kick;
        _ = Task.Run(LoopAsync);
        // Commands journaled before a restart go out at once, not after the first retry interval.
        Kick();
    }

    /// <summary>Commands the backend applied (ids).</summary>
    public event Action<IReadOnlyList<string>>? Delivered;

    /// <summary>A command the backend refused for good, with its reason; it is not tried again.</summary>
    public event Action<SyncCommand, string>? Refused;

    /// <summary>Whether the last delivery reached the backend; null before the first one.</summary>
    public bool? Reachable { get; private set; }

    /// <summary>Starts a delivery now instead of at the next retry.</summary>
    public void Kick()
    {
        // One pending wake is enough: the pass that follows takes everything journaled by then.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>One delivery pass now; true when nothing is left undelivered after it.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        await _pass.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var batch = _journal.Pending().Take(_batchSize).ToList();
                if (batch.Count == 0) return true;
                SyncDelivery result;
                try
                {
                    result = await _transport.DeliverAsync(batch, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    if (Reachable != false) _log.Warn("sync", "delivery failed, will retry: " + e.Message);
                    Reachable = false;
                    return false;
                }
                Reachable = true;
                var done = result.Applied.Concat(result.Refused.Select(r => r.Id)).ToHashSet();
                _journal.Remove(done);
                if (result.Applied.Count > 0) Delivered?.Invoke(result.Applied);
                foreach (var r in result.Refused)
                {
                    _log.Warn("sync", $"command {r.Id} refused: {r.Error}");
                    var cmd = batch.FirstOrDefault(b => b.Command.Id == r.Id)?.Command;
                    if (cmd != null) Refused?.Invoke(cmd, r.Error);
                }
                // The backend answered none of the batch: wait for the retry rather than spin.
                if (done.Count == 0) return false;
            }
        }
        finally
        {
            _pass.Release();
        }
    }

    private async Task LoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var wait = _journal.Pending().Count > 0 ? _retryMs : Timeout.Infinite;
                await _wake.WaitAsync(wait, ct).ConfigureAwait(false);
                await FlushAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { _log.Error("sync", "delivery loop", e); }
        }
    }

    public void Dispose()
    {
        _journal.Appended -= Kick;
        _stop.Cancel();
    }
}
