using Garvora.Core.Config;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>The idle sign-out choices the overlay offers, in minutes; 0 is "never".</summary>
public static class KdsCooks
{
    public static readonly IReadOnlyList<int> IdleChoices = [5, 15, 30, 60, 0];
}

/// <summary>The cooks overlay and chip: the station's cooks, who is signed in, the idle minutes, and whether actions need a cook.</summary>
public sealed record KdsCookView(IReadOnlyList<KdsCook> Cooks, KdsCook? Session, int IdleMinutes, bool Required);

/// <summary>The PIN prompt: for which cook (null: the picker), how many digits are in, the last error, a check under way.</summary>
public sealed record KdsCookPrompt(KdsCook? Cook, int Digits, KdsCookError? Error, bool Busy);

/// <summary>Why a PIN was not taken: the backend's code (<c>wrong_pin</c>, <c>locked</c>, <c>network</c>...) and, when locked, until when (unix s).</summary>
public sealed record KdsCookError(string Code, long UntilSeconds = 0);

/// <summary>Texts of the cooks overlay and chip.</summary>
public static class KdsCookText
{
    public static string Idle(int minutes, KdsCookLabels labels) =>
        minutes <= 0 ? labels.IdleNever : labels.IdleMinutes.Replace("{n}", minutes.ToString());

    public static string Error(KdsCookError error, KdsCookLabels labels, long nowSeconds) => error.Code switch
    {
        "wrong_pin" => labels.WrongPin,
        "locked" => labels.Locked.Replace("{s}", Math.Max(0, error.UntilSeconds - nowSeconds).ToString()),
        "network" => labels.ErrorNetwork,
        _ => labels.Error,
    };

    public static string Chip(KdsCookView view, KdsCookLabels labels) =>
        view.Session is { } cook ? labels.ChipCook.Replace("{name}", cook.Name) : labels.ChipNone;
}

/// <summary>
/// Who cooks at the station. While the board runs as the station, an action that needs a cook waits at
/// the <see cref="Gate"/> until one signs in: the overlay opens, a cook is picked and types a 4-digit PIN
/// that the backend checks through the station; then the held action runs. A cook idle for the chosen
/// minutes is signed out. Events and held actions come back on the caller's context (the UI thread).
/// </summary>
public sealed class KdsCookController
{
    public const int PinLength = 4;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly object _gate = new();
    private readonly Func<KdsStation?> _station;
    private readonly Func<bool> _stationMode;
    private readonly Func<Task> _refresh;
    private readonly Func<long> _now;
    private KdsCook? _session;
    private KdsStationBinding? _sessionAt;
    private long _lastActive;
    private KdsCook? _cook;
    private string _pin = "";
    private KdsCookError? _error;
    private bool _busy;
    private int _attempt;
    private Action? _held;

    /// <param name="stationMode">The board runs as the station (no person signed in): only then are cooks asked for.</param>
    /// <param name="refresh">Asks the backend again for the station, its cooks included.</param>
    /// <param name="nowSeconds">The clock for idle sign-out and lockouts; null: the system clock.</param>
    public KdsCookController(Func<KdsStation?> station, Func<bool> stationMode, Func<Task> refresh, Func<long>? nowSeconds)
    {
        _station = station;
        _stationMode = stationMode;
        _refresh = refresh;
        _now = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>Something the overlay or chip shows changed.</summary>
    public event Action? Changed;

    /// <summary>The overlay is up.</summary>
    public bool Open { get; private set; }

    public KdsCookView View
    {
        get
        {
            var st = _station();
            return new KdsCookView(st?.Cooks ?? [], Current(), st?.CookIdleMinutes ?? KdsStation.DefaultIdleMinutes, _stationMode());
        }
    }

    public KdsCookPrompt Prompt
    {
        get { lock (_gate) return new KdsCookPrompt(_cook, _pin.Length, _error, _busy); }
    }

    /// <summary>
    /// Runs an action that needs a cook: at once for a person or a signed-in cook (which counts as
    /// activity), else it is held and the overlay opens; it runs once a cook signs in, or is dropped on cancel.
    /// </summary>
    public void Gate(Action action)
    {
        if (!_stationMode() || Current() != null)
        {
            lock (_gate) _lastActive = _now();
            action();
            return;
        }
        lock (_gate) _held = action;
        Show();
    }

    /// <summary>Opens the overlay on the cook picker (the chip's tap).</summary>
    public void Show()
    {
        lock (_gate)
        {
            Open = true;
            ResetPrompt(null);
        }
        Changed?.Invoke();
        // With no cooks listed yet (a first start offline) the picker would stay empty: ask again.
        if (_station()?.Cooks.Count == 0) _ = RefreshAsync();
    }

    /// <summary>Picks a cook: the PIN prompt opens for them. A cook without a PIN can't be picked.</summary>
    public void Choose(KdsCook cook)
    {
        if (!cook.HasPin) return;
        lock (_gate) ResetPrompt(cook);
        Changed?.Invoke();
    }

    /// <summary>A digit of the PIN; the fourth sends it to the backend and signs the cook in, or shows why not.</summary>
    public async Task DigitAsync(char digit)
    {
        if (digit is < '0' or > '9') return;
        KdsCook cook;
        string? pin = null;
        int attempt;
        lock (_gate)
        {
            if (_cook == null || _busy || _pin.Length >= PinLength) return;
            _pin += digit;
            _error = null;
            if (_pin.Length == PinLength) (pin, _busy) = (_pin, true);
            (cook, attempt) = (_cook, _attempt);
        }
        Changed?.Invoke();
        if (pin == null) return;

        KdsCook? signed = null;
        KdsCookError? error = null;
        try
        {
            var st = _station() ?? throw new StationRefusedException("station_inactive");
            signed = await st.SignInCookAsync(Cloud(st), cook.Sub, pin);
        }
        catch (StationCloudException e)
        {
            var retry = e.Answer?["retryAfter"]?.GetValue<long>() ?? 0;
            error = new KdsCookError(e.Code, e.Code == "locked" ? _now() + retry : 0);
        }
        catch (StationRefusedException e) { error = new KdsCookError(e.Code); }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            error = new KdsCookError("network");
        }
        catch (Exception) { error = new KdsCookError("error"); }

        Action? run = null;
        lock (_gate)
        {
            // Backed out or cancelled while the backend was asked: the answer is for a prompt no longer shown.
            if (attempt != _attempt) return;
            _busy = false;
            _pin = "";
            if (signed != null)
            {
                (_session, _sessionAt) = (signed, _station()?.Binding);
                _lastActive = _now();
                Open = false;
                ResetPrompt(null);
                (run, _held) = (_held, null);
            }
            else _error = error;
        }
        Changed?.Invoke();
        run?.Invoke();
        // The cook was removed at the backend: the picker should stop offering them.
        if (error?.Code == "unknown_cook") await RefreshAsync();
    }

    public void Backspace()
    {
        lock (_gate)
        {
            if (_busy || _pin.Length == 0) return;
            _pin = _pin[..^1];
        }
        Changed?.Invoke();
    }

    /// <summary>From the PIN prompt back to the picker; from the picker it cancels.</summary>
    public void Back()
    {
        bool prompt;
        lock (_gate)
        {
            prompt = _cook != null;
            if (prompt) ResetPrompt(null);
        }
        if (prompt) Changed?.Invoke();
        else Cancel();
    }

    /// <summary>Closes the overlay; a held action is dropped.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            Open = false;
            _held = null;
            ResetPrompt(null);
        }
        Changed?.Invoke();
    }

    public void SignOut()
    {
        lock (_gate) _session = null;
        Cancel();
    }

    public void SetIdleMinutes(int minutes)
    {
        if (_station() is not { } st) return;
        st.CookIdleMinutes = minutes;
        lock (_gate) _lastActive = _now();
        Changed?.Invoke();
    }

    /// <summary>Signs out a cook whose idle minutes have run out, and says so (the window's clock asks).</summary>
    public void CheckIdle()
    {
        bool signedIn;
        lock (_gate) signedIn = _session != null;
        if (signedIn && Current() == null) Changed?.Invoke();
    }

    /// <summary>The signed-in cook, once the idle minutes since the last action have not run out and the
    /// station they signed in at is neither revoked nor replaced.</summary>
    private KdsCook? Current()
    {
        var st = _station();
        var idle = st?.CookIdleMinutes ?? KdsStation.DefaultIdleMinutes;
        lock (_gate)
        {
            if (st is not { Active: true } || st.Binding != _sessionAt) _session = null;
            if (_session != null && idle > 0 && _now() - _lastActive >= idle * 60L) _session = null;
            return _session;
        }
    }

    private void ResetPrompt(KdsCook? cook)
    {
        _cook = cook;
        _pin = "";
        _error = null;
        _busy = false;
        _attempt++;
    }

    private async Task RefreshAsync()
    {
        try { await _refresh(); }
        catch (Exception) { return; }
        Changed?.Invoke();
    }

    private static StationCloudClient Cloud(KdsStation st) => new(Http,
        () => ValueTask.FromResult(Brands.ByDomain(st.Binding?.Brand)?.ApiBase ?? ""),
        () => Task.FromResult<string?>(null));
}
