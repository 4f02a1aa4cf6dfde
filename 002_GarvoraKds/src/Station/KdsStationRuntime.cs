using System.Net.Http;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Kds.Data;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>
/// Станция для оболочки: привязка, повара и лента заказов над ключом станции (<c>KdsStationFeed</c>),
/// регистрация и фоновая проверка на таймере. Сбой отдельного шага пишется в лог и не роняет оболочку.
/// </summary>
public sealed class KdsStationRuntime : IAsyncDisposable
{
    /// <summary>Период фоновой проверки станции.</summary>
    public const int TickMs = 5 * 60 * 1000;

    private readonly AuthServices _auth;
    private readonly ICoreLog _log;
    /// <summary>
    /// One client is shared by the feed and every cloud client, and it is disposed only in
    /// DisposeAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private CancellationTokenSource? _loop;

    private KdsStationRuntime(AuthServices auth, KdsStation? station, ICoreLog log)
    {
        _auth = auth;
        Station = station;
        _log = log;
        // With no station nothing is subscribed, so Changed never fires.
        if (station != null) station.Changed += () => Changed?.Invoke();
        Feed = new KdsStationFeed(_http,
            active: () => Station is { Active: true } s ? s : null,
            baseUrl: () => Brand?.ApiBase,
            nowSeconds: null);
    }

    /// <summary>Лента заказов от бэка с ключом станции.</summary>
    public KdsStationFeed Feed { get; }

    public KdsStation? Station { get; }

    /// <summary>Привязка сменилась: панель перерисовывается.</summary>
    public event Action? Changed;

    /// <summary><c>station</c> может быть <c>null</c> — недоступное хранилище ключей не роняет оболочку.</summary>
    public static KdsStationRuntime Create(AuthServices auth, ICoreLog log)
    {
        KdsStation? station = null;
        try
        {
            station = new KdsStation(new SecretKdsStationStore(auth.Secrets, "kds-station"), new SecretStationKeys(auth.Secrets),
                cooks: new SecretKdsStationStore(auth.Secrets, "kds-cooks"));
        }
        catch (Exception e)
        {
            // Панель остаётся без станционного хранилища.
            log.Warn("station", "станция KDS недоступна: " + e.Message);
        }
        return new KdsStationRuntime(auth, station, log);
    }

    /// <summary>Местоположение, сохранённое в состоянии станции.</summary>
    public KdsStationPlace? Place => KdsStationPlace.Decode(Station?.State.PlaceJson);

    /// <summary>Бренд станции по домену привязки.</summary>
    public BrandInfo? Brand => Brands.ByDomain(Station?.Binding?.Brand);

    /// <summary>Статус станции; при ошибке — <c>null</c> и запись в лог.</summary>
    public KdsStationStatus? Status()
    {
        try { return Station?.Status(); }
        catch (Exception e) { _log.Warn("station", "статус станции: " + e.Message); return null; }
    }

    /// <summary>
    /// Доска доступна только у активной станции с известными местоположением и брендом.
    /// </summary>
    public bool CanHoldBoard => Station is { Active: true } && Place != null && Brand != null;

    /// <summary>Станция уже заведена на того же владельца и бренд.</summary>
    public bool SameAccount(string ownerId, string brand)
    {
        var s = Status();
        // A null status or any mismatch of provisioning, owner or brand gives false.
        return s is { Provisioned: true } && s.OwnerId == ownerId && s.Brand == brand;
    }

    /// <summary>Адрес бэка и токен берутся на каждый вызов.</summary>
    private StationCloudClient Cloud(BrandInfo? brand) => new(_http,
        () => ValueTask.FromResult((brand ?? Brand ?? _auth.Sessions.Brand).ApiBase),
        async () =>
        {
            // Без входа — без токена.
            try { return await _auth.Sessions.CurrentIdTokenAsync().ConfigureAwait(false); }
            catch (Exception) { return null; }
        });

    /// <summary>Регистрация станции. Бросает <see cref="StationCloudException"/> с кодом бэка.</summary>
    public async Task<KdsStationStatus> RegisterAsync(LocationInfo location, string installationId, string name, CancellationToken ct = default)
    {
        // Code 0 marks a local failure when the key store could not be opened.
        var st = Station ?? throw new StationCloudException(0, "key_store_unavailable");
        var brand = _auth.Sessions.Brand;
        // The issuer follows the session brand's circuit.
        var iss = brand.Circuit == BrandCircuit.Yandex ? "garvora:yc" : "garvora:aws";
        var place = KdsStationPlace.Encode(KdsStationPlace.Of(location));
        // Task.Run moves registration onto the thread pool, so the caller does not block on it.
        var status = await Task.Run(() => st.RegisterAsync(Cloud(brand), iss, brand.Domain!, location.Id, installationId, name, place, ct), ct).ConfigureAwait(false);
        // Сразу обновить, не дожидаясь первой фоновой проверки.
        try { await Task.Run(() => st.RefreshAsync(Cloud(brand), ct), ct).ConfigureAwait(false); }
        catch (Exception e) { _log.Warn("station", "обновление после регистрации: " + e.Message); }
        // Лента иначе отдала бы кадр с прежней привязкой.
        Feed.Reset();
        return status;
    }

    /// <summary>Сохраняет местоположение привязки из уже загруженного списка, если оно изменилось.</summary>
    public void RememberPlace(IReadOnlyList<LocationInfo> locations)
    {
        var bind = Station?.Binding;
        if (bind == null) return;
        // If the bound location is absent from the list, nothing is stored.
        var place = locations.FirstOrDefault(l => l.Id == bind.LocationId);
        if (place == null) return;
        var encoded = KdsStationPlace.Encode(KdsStationPlace.Of(place));
        // The place is written only when its encoded form differs from the saved one.
        if (encoded != Station!.State.PlaceJson) Station.SetPlace(encoded);
    }

    /// <summary>
    /// Сверка станции с бэком, если подошёл срок; иначе — только проверка отзыва станции.
    /// </summary>
    /// <remarks>
    /// <c>force</c> — обновить, не дожидаясь срока.
    /// </remarks>
    public async Task<KdsRefreshOutcome?> RefreshIfDueAsync(bool force = false, CancellationToken ct = default)
    {
        var st = Station;
        if (st == null) return null;
        // If the refresh is not due, only a revocation check runs, and the result is null, the
        // same as with no station.
        if (!force && !st.RefreshDue()) { st.CheckSelfRevoked(); return null; }
        var outcome = await st.RefreshAsync(Cloud(null), ct).ConfigureAwait(false);
        // Offline results are not logged, so a long offline spell does not fill the log every
        // tick.
        if (outcome != KdsRefreshOutcome.Offline) _log.Info("station", "обновление станции: " + outcome);
        return outcome;
    }

    /// <summary>
    /// Фоновая проверка станции на таймере, пока работает оболочка.
    /// </summary>
    public void Start()
    {
        // Repeated calls do nothing, and no loop starts without a station.
        if (_loop != null || Station == null) return;
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        _ = Task.Run(async () =>
        {
            // The first check runs at once. Later checks run every TickMs (300 000 ms, five
            // minutes).
            while (!ct.IsCancellationRequested)
            {
                // Ошибки ловятся внутри цикла, чтобы петля не умирала тихо.
                try { await RefreshIfDueAsync(ct: ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e) { _log.Warn("station", "тик станции: " + e.Message); }
                try { await Task.Delay(TickMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>Код из бэка или краткая строка ошибки — без <c>ex.Message</c> целиком в окно.</summary>
    public static string ErrorCode(Exception e) => e switch
    {
        StationCloudException c => c.Code,
        StationRefusedException r => r.Code,
        System.IO.IOException or HttpRequestException => "network",
        _ => e.Message.Length > 60 ? e.Message[..60] : e.Message,
    };

    public ValueTask DisposeAsync()
    {
        // Cancelling ends the loop at its next await or loop check.
        _loop?.Cancel();
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
