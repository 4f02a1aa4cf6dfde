using System.Net.Http.Json;
using System.Text.Json;
using Garvora.Core.Config;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>What error reports carry about the program, and where unsent ones wait.</summary>
/// <param name="Brand">Read at each send, so a report goes to (and names) the brand of the session then.</param>
public sealed record ErrorTelemetryOptions(
    string PendingDir,
    string App,
    string Version,
    string Os,
    string Channel,
    Func<BrandInfo> Brand);

/// <summary>One error as stored on disk and sent to <c>POST /v1/telemetry/errors</c>.</summary>
public sealed record ErrorReport(
    string Id,
    DateTimeOffset At,
    string App,
    string Version,
    string Os,
    string Channel,
    string Source,
    bool Fatal,
    string Level,
    string Type,
    string Message,
    string? Stack,
    IReadOnlyDictionary<string, string>? Extra,
    string? Brand = null);

/// <summary>Hands one report to the backend at <paramref name="apiBase"/>; throws when it did not arrive.</summary>
public delegate Task ErrorSender(string apiBase, ErrorReport report, CancellationToken ct);

/// <summary>
/// Error reports: each captured error is written to the pending directory at once (a crash may end
/// the process the next moment), then sent; a sent report is deleted, an unsent one waits for the
/// next <see cref="SendPendingAsync"/>, which the app runs at start.
/// </summary>
public sealed class ErrorTelemetry
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ErrorTelemetryOptions _options;
    private readonly ErrorSender _sender;
    private readonly int _maxPending;
    private readonly TimeProvider _time;
    private readonly ICoreLog? _log;
    private readonly SemaphoreSlim _sending = new(1, 1);
    // Errors already stored in this run: an error the UI keeps raising (the dispatcher marks it
    // handled and carries on) is stored and sent once, not on every repeat.
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private int _installed;

    /// <param name="maxPending">How many unsent reports are kept at most (oldest dropped); null for 50.</param>
    /// <param name="time">The clock of report times; null for the system clock.</param>
    public ErrorTelemetry(ErrorTelemetryOptions options, ErrorSender sender, int? maxPending, TimeProvider? time, ICoreLog? log)
    {
        _options = options;
        _sender = sender;
        _maxPending = Math.Max(1, maxPending ?? 50);
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>Posts reports as JSON to <c>{ApiBase}/v1/telemetry/errors</c>; any non-success status is a failure.</summary>
    public static ErrorSender HttpSender(HttpClient http) => async (apiBase, report, ct) =>
    {
        using var response = await http.PostAsJsonAsync(apiBase + "/v1/telemetry/errors", report, Json, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    };

    /// <summary>Captures errors no code caught: a crash of the process and faulted tasks nobody awaited.</summary>
    public void InstallGlobalHandlers()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is not Exception ex)
            {
                return;
            }

            Capture(ex, "appdomain", e.IsTerminating, "fatal", null);
            if (e.IsTerminating)
            {
                // The process ends when this handler returns: give the report a short chance to
                // go out now; otherwise it is sent at the next start.
                try
                {
                    SendPendingAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException)
                {
                }
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Capture(e.Exception, "task.unobserved", false, "error", null);
    }

    /// <summary>Stores the error as a pending report and starts sending it; never throws.</summary>
    public void Capture(Exception ex, string source, bool fatal, string level, IReadOnlyDictionary<string, string>? extra)
    {
        try
        {
            var root = ex is AggregateException { InnerExceptions.Count: 1 } agg ? agg.InnerException! : ex;
            var stack = root.StackTrace;
            lock (_seen)
            {
                if (!_seen.Add(source + "|" + root.GetType().FullName + "|" + root.Message + "|" + stack))
                {
                    return;
                }
            }

            var at = _time.GetUtcNow();
            var report = new ErrorReport(
                Guid.NewGuid().ToString("N"),
                at,
                _options.App,
                _options.Version,
                _options.Os,
                _options.Channel,
                source,
                fatal,
                level,
                root.GetType().FullName ?? root.GetType().Name,
                root.Message,
                ex.ToString(),
                extra);

            Directory.CreateDirectory(_options.PendingDir);
            // The time first in the name, so the files sort oldest first; written aside and moved
            // in so a crash mid-write leaves no half report.
            var name = $"{at.UtcTicks:D19}-{report.Id}.json";
            var temp = Path.Combine(_options.PendingDir, name + ".tmp");
            File.WriteAllText(temp, JsonSerializer.Serialize(report, Json));
            File.Move(temp, Path.Combine(_options.PendingDir, name));
            DropOldest();
        }
        catch (Exception e)
        {
            // Telemetry runs inside crash handlers: its own failure must not add a second crash.
            _log?.Warn("telemetry", "отчёт об ошибке не сохранён: " + e.Message);
            return;
        }

        _ = SendPendingAsync(CancellationToken.None);
    }

    /// <summary>
    /// Sends the pending reports oldest first, deleting each one the backend took; stops at the first
    /// failure so the rest wait for the next call. Returns how many were sent.
    /// </summary>
    public async Task<int> SendPendingAsync(CancellationToken ct)
    {
        await _sending.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var files = Pending();
            if (files.Length == 0)
            {
                return 0;
            }

            BrandInfo brand;
            try
            {
                brand = _options.Brand();
            }
            catch (Exception e)
            {
                _log?.Warn("telemetry", "бренд для отчётов не известен: " + e.Message);
                return 0;
            }

            if (string.IsNullOrEmpty(brand.ApiBase))
            {
                _log?.Info("telemetry", "адрес сервера не задан (GARVORA_API_BASE) — отчёты ждут");
                return 0;
            }

            var sent = 0;
            foreach (var file in files)
            {
                ErrorReport? report;
                try
                {
                    report = JsonSerializer.Deserialize<ErrorReport>(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false), Json);
                }
                catch (JsonException)
                {
                    report = null;
                }
                catch (IOException)
                {
                    // Gone meanwhile (dropped as the oldest): nothing to send.
                    continue;
                }

                if (report == null)
                {
                    // A report that cannot be read will never be sent; it only takes a place.
                    File.Delete(file);
                    continue;
                }

                try
                {
                    await _sender(brand.ApiBase, report with { Brand = brand.Domain }, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _log?.Warn("telemetry", "отчёт не отправлен, ждёт следующего раза: " + e.Message);
                    break;
                }

                File.Delete(file);
                sent++;
            }

            return sent;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log?.Warn("telemetry", "отправка отчётов: " + e.Message);
            return 0;
        }
        finally
        {
            _sending.Release();
        }
    }

    private string[] Pending() =>
        Directory.Exists(_options.PendingDir)
            ? Directory.GetFiles(_options.PendingDir, "*.json").Order(StringComparer.Ordinal).ToArray()
            : [];

    private void DropOldest()
    {
        var files = Pending();
        for (var i = 0; i < files.Length - _maxPending; i++)
        {
            File.Delete(files[i]);
        }
    }
}
