using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Support;

using Garvora.Core.Net;

namespace Garvora.Kds.Repo;

/// <summary>
/// A notice from the backend: "hello" on connecting, "changed" after a write (the topic says what:
/// orders, menu, settings). Either way the board refetches; the notice carries no data.
/// </summary>
public sealed record LiveNotice(string Type, long Version, string? Topic);

/// <summary>
/// The backend's live socket (<c>/v1/kds/live</c>, bearer token): holds the connection while started,
/// reconnects after a drop, and raises <see cref="Notice"/> for each notice.
/// </summary>
public sealed class KdsLiveSocket : IAsyncDisposable
{
    public const string Route = "/v1/kds/live";

    private readonly Func<string> _apiBase;
    private readonly Func<CancellationToken, Task<string?>> _token;
    private readonly int _retryMs;
    private readonly ICoreLog _log;
    private CancellationTokenSource? _run;
    private Task? _loop;

    public KdsLiveSocket(Func<string> apiBase, Func<CancellationToken, Task<string?>> token, int retryMs, ICoreLog log)
    {
        _apiBase = apiBase;
        _token = token;
        _retryMs = retryMs;
        _log = log;
    }

    public WsState State { get; private set; } = WsState.Closed;

    public event Action<WsState>? StateChanged;

    public event Action<LiveNotice>? Notice;

    /// <summary>The socket of the signed-in person; <paramref name="retryMs"/> null waits 3 s between tries.</summary>
    public static KdsLiveSocket ForSession(SessionManager sessions, int? retryMs, ICoreLog log) =>
        new(() => sessions.Brand.ApiBase, ct => sessions.CurrentIdTokenAsync(ct), retryMs ?? 3000, log);

    /// <summary>Starts connecting (again, after <see cref="StopAsync"/>); a second call while running does nothing.</summary>
    public void Start()
    {
        if (_run != null) return;
        _run = new CancellationTokenSource();
        var ct = _run.Token;
        _loop = Task.Run(() => LoopAsync(ct));
    }

    public async Task StopAsync()
    {
        var run = _run;
        if (run == null) return;
        _run = null;
        run.Cancel();
        try { if (_loop != null) await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        run.Dispose();
        SetState(WsState.Closed);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task LoopAsync(CancellationToken ct)
    {
        for (var retry = false; !ct.IsCancellationRequested; retry = true)
        {
            var token = await SafeToken(ct).ConfigureAwait(false);
            if (token != null && _apiBase().Length > 0)
                await ConnectOnceAsync(token, retry, ct).ConfigureAwait(false);
            else
                SetState(WsState.Closed);
            try { await Task.Delay(_retryMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ConnectOnceAsync(string token, bool retry, CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // Keeps the upgrade's status, so a refused token shows as AuthFailed, not as a network drop.
        ws.Options.CollectHttpResponseDetails = true;
        // Only a run's first try shows Connecting: retries while the backend stays away keep showing it away.
        if (!retry) SetState(WsState.Connecting);
        var opened = false;
        try
        {
            var uri = new Uri(_apiBase().TrimEnd('/').Replace("http://", "ws://").Replace("https://", "wss://") + Route);
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
            SetState(WsState.Open);
            opened = true;
            await ReceiveAsync(ws, ct).ConfigureAwait(false);
            SetState(WsState.Closed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) when (e is WebSocketException or HttpRequestException or IOException)
        {
            var refused = ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
            // Only a drop is logged; the retries while the backend stays away would fill the log.
            if (opened && !refused) _log.Info("live", "live socket down: " + e.Message);
            SetState(refused ? WsState.AuthFailed : WsState.Closed);
        }
    }

    private async Task ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[4096];
        var msg = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
            msg.SetLength(0);
            if (Parse(text) is { } notice) Notice?.Invoke(notice);
        }
    }

    private static LiveNotice? Parse(string text)
    {
        try
        {
            return JsonNode.Parse(text) is JsonObject o && o["type"]?.GetValue<string>() is { } type
                ? new LiveNotice(type, o["version"]?.GetValue<long>() ?? 0, o["topic"]?.GetValue<string>())
                : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task<string?> SafeToken(CancellationToken ct)
    {
        try { return await _token(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    private void SetState(WsState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }
}
