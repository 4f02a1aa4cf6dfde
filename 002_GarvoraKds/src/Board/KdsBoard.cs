using Garvora.Core.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Kds.Data;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Sync;
using static Garvora.Kds.Board.KdsOrderDocs;

namespace Garvora.Kds.Board;

/// <summary>
/// The board both views draw: it loads the orders (as the person, or as the station with its kept
/// snapshot), the locations, the menu and the account's KDS settings, reloads on the live socket's
/// notices and on its own timer, and turns every tap into writes through the sync signals. A write
/// shows at once: until the backend has it and a reload brings it back, it is laid over the loaded
/// documents the same way the backend merges it. Each change swaps in a new <see cref="KdsUi"/>.
/// </summary>
public sealed partial class KdsBoard : IAsyncDisposable
{
    internal const int TickMs = 5_000;
    internal const int PollMs = 30_000;
    internal const int FlashMs = 10_000;
    internal const int UndoMs = 8_000;
    internal const int ToastMs = 4_000;
    internal const int ChimeRepeatMs = 15_000;
    internal const int ReceiveConfirmMs = 10_000;
    internal const int RecallMax = 30;

    private readonly KdsBoardDeps _deps;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private readonly CancellationTokenSource _life = new();
    private volatile KdsUi _ui = KdsUi.Empty;
    private bool _disposed;

    // ── loaded documents (under _gate) ──
    private JsonObject? _ordersDoc;
    private KitchenMenu? _menu;
    private JsonObject? _settingsDoc;
    private KdsAppearance _appearance = KdsAppearance.Default;
    private IReadOnlyList<KdsLocation> _locations = [];
    private IReadOnlyList<KdsKitchenStation> _stations = [];
    private readonly List<PendingWrite> _pending = new();
    private long _epoch;
    private int _generation;

    // ── load state ──
    private Topics _want;
    private bool _running;
    private bool _loading;
    private string? _error;
    private StaffLocationsEmpty _notice;
    private long? _lastSync;
    private string? _lastLook;
    private long _lastAttempt;
    private KdsFeedSource _source;
    private LanSnapshot? _bridge;
    private bool _stationMode;
    private string? _mySub;

    // ── what the kitchen was told ──
    private HashSet<string>? _known;
    private Dictionary<string, Ticket> _kitchenSeen = new();
    private readonly Dictionary<string, long> _flashUntil = new();
    private readonly List<VoidAlert> _voids = new();
    private int _voidSeq;
    private readonly Dictionary<string, Ticket> _bumped = new();
    private RecallEntry? _undo;
    private long _undoUntil;
    private string? _toast;
    private long _toastUntil;
    private long _lastChime;
    private readonly HashSet<string> _lateRung = new();

    // ── panels and overlays ──
    private string? _recallViewId;
    private KdsServingView? _serving;
    private TicketItem? _servingItem;
    private readonly Dictionary<string, string> _msgPending = new();
    private readonly Dictionary<string, ExpoReceiveState> _receive = new();
    private readonly Dictionary<string, string> _receiveCmd = new();
    private ExpoGroup? _expoFilter;

    // ── this terminal's choices, kept in the prefs ──
    private KdsSettings _settings;
    private KdsSoundPrefs _sound;
    private bool _soundOn;
    private KdsMode _mode;
    private string? _locationFilter;
    private HashSet<string> _stationIds;
    private string? _lockedPresetId;
    private string? _activeSetId;
    private string? _schemeSeen;

    [Flags]
    private enum Topics
    {
        None = 0,
        Orders = 1,
        Menu = 2,
        Settings = 4,
        Locations = 8,
        All = 15,
    }

    /// <summary>A write shown before the backend confirms it; <see cref="DeliveredEpoch"/> is set once applied there.</summary>
    private sealed record PendingWrite(SyncCommand Command)
    {
        public long? DeliveredEpoch { get; set; }
    }

    public KdsBoard(KdsBoardDeps deps)
    {
        _deps = deps;
        var prefs = deps.Prefs;
        _settings = prefs.Get<KdsSettings>("board.settings") ?? new KdsSettings();
        _sound = prefs.Get<KdsSoundPrefs>("board.sound") ?? new KdsSoundPrefs();
        _soundOn = prefs.Get<bool?>("board.soundOn") ?? true;
        _mode = prefs.Mode ?? KdsMode.Kitchen;
        _locationFilter = prefs.Get<string>("board.location");
        _stationIds = (prefs.Get<List<string>>("board.stations") ?? []).ToHashSet();
        _lockedPresetId = prefs.Get<string>("board.preset");
        _activeSetId = prefs.Get<string>("board.stationSet");
        _schemeSeen = prefs.Get<string>("board.schemeSeen");
        _loading = true;

        deps.Socket.Notice += OnNotice;
        deps.Socket.StateChanged += OnSocketState;
        if (deps.Engine is { } engine)
        {
            engine.Delivered += OnDelivered;
            engine.Refused += OnRefused;
        }
        // The journal's writes from before a restart still wait for the backend: shown as they were. Taken
        // after the engine's events are heard, so one delivered meanwhile has already left the journal.
        lock (_gate) _pending.AddRange(deps.Sink.Pending().Select(c => new PendingWrite(c)));
        lock (_gate) _ui = Compute(Now());
        // The first tick loads at once; later ones keep the socket up and poll when it isn't.
        _timer = new Timer(_ => OnTimer(), null, 0, TickMs);
    }

    /// <summary>The current snapshot the views draw.</summary>
    public KdsUi Ui => _ui;

    /// <summary>The live socket's state; a station never opens one, so its feed answering counts as connected.</summary>
    public WsState SocketState => _ui is { StationMode: true, Error: null } ? WsState.Open : _deps.Socket.State;

    /// <summary>A new snapshot is in <see cref="Ui"/>; raised on any thread.</summary>
    public event Action<KdsUi>? Changed;

    public event Action<WsState>? SocketStateChanged;

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ───────────────────────────── loading ─────────────────────────────

    /// <summary>Loads everything again (the Retry buttons).</summary>
    public void RetryLoad() => Request(Topics.All);

    private void OnTimer()
    {
        if (_disposed) return;
        if (_deps.CloudWsEnabled()) _deps.Socket.Start();
        var ui = _ui;
        // Without the live socket the board polls; after an error it keeps retrying on every tick.
        var due = Now() - _lastAttempt >= PollMs && (ui.StationMode || !ui.LiveFeed);
        if (_ordersDoc == null || _error != null || due) Request(Topics.All);
        else if (ui.LiveFeed)
        {
            // An open live socket vouches for what is loaded: a change would have come as a notice.
            lock (_gate) _lastSync = Now();
            Rebuild();
        }
        // Expired flashes, toasts and undo leave the snapshot.
        else if (ui.Toast != null || ui.BumpUndo != null || ui.FlashIds.Count > 0) Rebuild();
    }

    private void OnNotice(LiveNotice n) => Request(n.Type == "changed"
        ? n.Topic switch { "menu" => Topics.Menu, "settings" => Topics.Settings, _ => Topics.Orders }
        : Topics.All);

    private void OnSocketState(WsState state)
    {
        Rebuild();
        SocketStateChanged?.Invoke(state);
    }

    /// <summary>Asks for a load; loads never overlap, and asks made meanwhile fold into one more.</summary>
    private void Request(Topics topics)
    {
        lock (_gate)
        {
            _want |= topics;
            if (_running || _disposed) return;
            _running = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Topics next;
                lock (_gate)
                {
                    next = _want;
                    _want = Topics.None;
                    if (next == Topics.None || _disposed)
                    {
                        _running = false;
                        return;
                    }
                }
                try { await LoadAsync(next).ConfigureAwait(false); }
                catch (Exception e) { _deps.Log.Error("board", "load", e); }
            }
        });
    }

    private async Task LoadAsync(Topics topics)
    {
        int generation;
        long epoch;
        lock (_gate)
        {
            generation = _generation;
            epoch = _epoch;
            // Only the first load shows as loading; later ones refresh what is on screen.
            _loading = _ordersDoc == null;
            _lastAttempt = Now();
        }
        Rebuild();
        var ct = _life.Token;
        string? sub = null;
        try { sub = await _deps.MySub().ConfigureAwait(false); }
        catch (Exception e) { _deps.Log.Warn("board", "who is signed in", e); }
        var station = sub == null && _deps.StationFeed != null && _deps.StationActive();

        JsonObject? orders = null, settings = null;
        KitchenMenu? menu = null;
        KdsLocationList? locations = null;
        KdsAppearance? appearance = null;
        string? error = null, locationsError = null;
        long? syncAt = null;
        LanSnapshot? bridge = null;
        if (station)
        {
            try
            {
                var frame = await _deps.StationFeed!.LoadAsync(ct).ConfigureAwait(false);
                _deps.StationSnapshot?.Save(frame);
                (orders, syncAt) = (frame.Orders, frame.AtMs);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                error = ErrorText(e);
                // A restarted station shows its last feed, under the load error, until the backend answers.
                if (_ordersDoc == null && _deps.StationSnapshot?.Load() is { } kept) (orders, syncAt) = (kept.Orders, kept.AtMs);
            }
            // A station reads its account's menu and settings only when its feed carries them.
            if (orders?["menu"] is JsonObject menuDoc) menu = KitchenMenuRepository.Parse(menuDoc);
            settings = orders?["settings"] as JsonObject;
            try { appearance = settings?.Deserialize<KdsAppearance>(KdsSettingsRepository.Json); }
            catch (JsonException) { }
        }
        else
        {
            var ordersTask = topics.HasFlag(Topics.Orders) ? _deps.Orders.LoadAsync(ct) : null;
            var locationsTask = topics.HasFlag(Topics.Locations) ? _deps.Locations.LoadAsync(ct) : null;
            var menuTask = topics.HasFlag(Topics.Menu) ? _deps.Menu.LoadAsync(ct) : null;
            var settingsTask = topics.HasFlag(Topics.Settings) ? _deps.Settings.LoadAsync(ct) : null;
            try
            {
                if (ordersTask != null)
                {
                    var read = await ordersTask.ConfigureAwait(false);
                    orders = read.Doc;
                    // A copy kept on this screen stands in for the backend: shown, with the age of the last live read.
                    if (read.Live) syncAt = Now();
                    // The local copy's orders carry when they were saved: shown aged by it (the stale banner), not as an error.
                    else if (CopyingStorage.CopySavedAtMs(orders) is { } savedAt) syncAt = savedAt;
                    else error = _deps.Texts.ErrorNetwork;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                error = ErrorText(e);
            }
            // Cut off from the backend (an error, or the local copy's orders): a LAN peer's snapshot, when one
            // answers with newer orders, stands in for them (the bridge banner).
            var cutOff = error != null || orders?[CopyingStorage.MarkField] != null;
            if (ordersTask != null && cutOff && _deps.Lan != null
                && await _deps.Lan.TakeSnapshotAsync(ct).ConfigureAwait(false) is { } snap && (syncAt == null || snap.SyncedAtMs > syncAt))
            {
                (bridge, orders, syncAt, error) = (snap, JsonNode.Parse(snap.OrdersJson)!.AsObject(), snap.SyncedAtMs, null);
            }
            try { if (locationsTask != null) locations = await locationsTask.ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                locationsError = _deps.Texts.StaffLocationsFailed;
                _deps.Log.Warn("board", "locations", e);
            }
            try { if (menuTask != null) menu = await menuTask.ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _deps.Log.Warn("board", "menu", e);
            }
            try
            {
                if (settingsTask != null && await settingsTask.ConfigureAwait(false) is { } read)
                {
                    settings = read.Doc;
                    appearance = read.Appearance;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _deps.Log.Warn("board", "settings", e);
            }
        }

        var beep = false;
        lock (_gate)
        {
            // A sign-out while this load ran: its answer belongs to the one who left.
            if (generation != _generation) return;
            _mySub = sub;
            _stationMode = station;
            if (station || topics.HasFlag(Topics.Orders)) _bridge = bridge;
            _source = station ? KdsFeedSource.Station : _bridge != null ? KdsFeedSource.Snapshot : KdsFeedSource.Cloud;
            _loading = false;
            if (locations != null)
            {
                _locations = locations.Locations.Select(l => new KdsLocation(l.Id, l.Name)).ToList();
                _stations = locations.Stations;
                _notice = locations.Notice;
            }
            // A load of the menu or settings alone says nothing about the orders' error.
            if (station || topics.HasFlag(Topics.Orders))
                _error = error ?? (locations is { Locations.Count: 0 } ? _deps.Texts.StaffNoLocations : locationsError);
            if (appearance != null) _appearance = appearance;
            if (menu != null)
            {
                _menu = menu;
                if (_servingItem is { } item) _serving = ServingOf(item);
            }
            if (settings != null) ApplySettings(settings);
            if (orders != null)
            {
                // Writes the backend had applied before this load began are in it now.
                _pending.RemoveAll(p => p.DeliveredEpoch is { } at && at <= epoch);
                _ordersDoc = orders;
                // The age counts from the last confirmation: the socket may have vouched for the data after the copy was saved.
                if (syncAt > (_lastSync ?? 0)) _lastSync = syncAt;
                beep = TakeArrivals(Now());
            }
            if (station || topics.HasFlag(Topics.Orders)) SettleReceives(orders != null);
        }
        // The snapshot first: the beep hands the new orders' flash to the notifier, which reads it.
        Rebuild();
        if (beep && _soundOn && _sound.NewChime)
        {
            _lastChime = Now();
            _deps.Beep();
        }
    }

    private string ErrorText(Exception e) => e switch
    {
        HttpRequestException { StatusCode: null } or TaskCanceledException or IOException => _deps.Texts.ErrorNetwork,
        _ => e.Message,
    };

    /// <summary>The account's KDS settings: the look, and a locked preset that no longer exists lets go.</summary>
    private void ApplySettings(JsonObject settings)
    {
        _settingsDoc = settings;
        if (_lockedPresetId != null && PresetsOf(settings).All(p => p.Id != _lockedPresetId))
        {
            _lockedPresetId = null;
            _deps.Prefs.Set<string>("board.preset", null);
            ShowToast(_deps.Texts.UnknownStationPreset);
        }
        // The first scheme a screen sees is the one it was set up with, not a change.
        if (Str(settings, "schemeVersion") is { } scheme && _schemeSeen == null)
        {
            _schemeSeen = scheme;
            _deps.Prefs.Set("board.schemeSeen", scheme);
        }
    }

    /// <summary>
    /// New orders in the kitchen flash (not on the first load: those were already there), and what the
    /// floor took away from orders the kitchen had becomes void alerts. True when something arrived.
    /// </summary>
    private bool TakeArrivals(long now)
    {
        var orders = Orders(Merged());
        var kitchen = orders.Where(InKitchen).ToDictionary(Id, o => Ticket(o, MenuItem, _deps.Texts.DeletedItem));
        var after = orders.Where(o => _kitchenSeen.ContainsKey(Id(o)) && (InKitchen(o) || IsCancelled(o)))
            .ToDictionary(Id, o => (Ticket(o, MenuItem, _deps.Texts.DeletedItem), IsCancelled(o)));
        _voids.AddRange(KdsBoardRules.Voids(_kitchenSeen, after, () => "void-" + ++_voidSeq));
        _kitchenSeen = kitchen;
        var fresh = _known == null ? [] : kitchen.Keys.Where(id => !_known.Contains(id)).ToList();
        _known ??= new HashSet<string>();
        _known.UnionWith(orders.Select(Id));
        foreach (var id in fresh) _flashUntil[id] = now + FlashMs;
        return fresh.Count > 0;
    }

    // ───────────────────────────── the snapshot ─────────────────────────────

    private void Rebuild()
    {
        KdsUi ui;
        lock (_gate)
        {
            if (_disposed) return;
            ui = Compute(Now());
            _ui = ui;
            // A snapshot that differs from the last one only in its sync time raises no Changed: the views
            // would rebuild and close an open menu. They read the sync time on their tick.
            var look = JsonSerializer.Serialize(ui with { LastSyncAt = null });
            if (look == _lastLook) return;
            _lastLook = look;
        }
        Changed?.Invoke(ui);
    }

    /// <summary>The loaded orders with this screen's unconfirmed writes laid over them.</summary>
    private JsonObject? Merged()
    {
        if (_ordersDoc == null) return null;
        var doc = _ordersDoc.DeepClone().AsObject();
        foreach (var p in _pending) Apply(doc, p.Command);
        return doc;
    }

    private JsonObject? MenuItem(string id) => _menu?.Items.GetValueOrDefault(id);

    private KitchenCard? CardOf(string productId)
    {
        if (MenuItem(productId)?["card"] is not JsonObject card) return null;
        try { return card.Deserialize<KitchenCard>(KdsSettingsRepository.Json); }
        catch (JsonException) { return null; }
    }

    private KdsServingView ServingOf(TicketItem item) =>
        new(item.Name, item.Quantity, item.ProductId == null ? null : CardOf(item.ProductId), _menu == null);

    private static IReadOnlyList<KdsStationPreset> PresetsOf(JsonObject? settings) =>
        (settings?["presets"] as JsonArray)?.OfType<JsonObject>().Where(p => Str(p, "id") != null)
            .Select(p => new KdsStationPreset(Str(p, "id")!, Str(p, "name") ?? Str(p, "id")!, StrList(p["stationIds"])))
            .ToList() ?? [];

    private static IReadOnlyList<KdsStationSet> SetsOf(JsonObject? settings) =>
        (settings?["stationSets"] as JsonArray)?.OfType<JsonObject>().Where(s => Str(s, "id") != null)
            .Select(s => new KdsStationSet(Str(s, "id")!, Str(s, "name") ?? Str(s, "id")!, StrList(s["stationIds"]),
                s["schedule"] is JsonObject sc ? new KdsSetSchedule(
                    (sc["days"] as JsonArray)?.Select(d => (int)(d?.GetValue<double>() ?? 0)).ToList() ?? [1, 2, 3, 4, 5, 6, 7],
                    Minutes(Str(sc, "from")), Minutes(Str(sc, "to"))) : null,
                Bool(s, "closed")))
            .ToList() ?? [];

    /// <summary>"08:30" as minutes of the day; unreadable text is midnight.</summary>
    private static int Minutes(string? hhmm) =>
        TimeOnly.TryParse(hhmm, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t.Hour * 60 + t.Minute : 0;

    private KdsUi Compute(long now)
    {
        var orders = Orders(Merged());
        var locs = _locations;
        // A remembered location that isn't loaded (yet, or any more) shows every location.
        var filter = _locationFilter != null && locs.Any(l => l.Id == _locationFilter) ? _locationFilter : null;
        bool Here(JsonObject o) => filter == null || Str(o, "locationId") == filter;
        var stations = _stations.Where(s => filter == null || s.LocationId == filter).ToList();
        var presets = PresetsOf(_settingsDoc);
        var locked = presets.FirstOrDefault(p => p.Id == _lockedPresetId);
        var sets = _stationMode ? SetsOf(_settingsDoc) : [];
        var wall = DateTime.Now;
        bool Shut(KdsStationSet s) => s.Closed || s.Schedule is { } sc && !StationSets.IsOpen(sc, wall);
        var active = sets.FirstOrDefault(s => s.Id == _activeSetId);
        StationOffReason? off = active == null ? null
            : active.Closed ? StationOffReason.Closed
            : Shut(active) ? StationOffReason.Schedule : null;
        IReadOnlySet<string> stationIds = locked != null ? locked.StationIds.ToHashSet()
            : active != null ? active.StationIds.ToHashSet() : _stationIds.ToHashSet();

        var tickets = off != null ? [] : orders.Where(o => Here(o) && InKitchen(o))
            .Select(o => KdsBoardRules.ForStations(Ticket(o, MenuItem, _deps.Texts.DeletedItem), stationIds))
            .OfType<Ticket>().ToList();
        var recall = orders.Where(o => Here(o) && IsBumped(o) && !IsCancelled(o))
            .OrderByDescending(o => Long(o, BumpedAt)).Take(RecallMax)
            .Select(o => Recall(o) with { Ticket = _bumped.GetValueOrDefault(Id(o)) }).ToList();
        KdsRecallView? recallView = null;
        if (_recallViewId != null && orders.FirstOrDefault(o => Id(o) == _recallViewId) is { } viewed)
            recallView = new KdsRecallView(_recallViewId, Ticket(viewed, MenuItem, _deps.Texts.DeletedItem).Items
                .Select(i => new RecallStationLine(i.Key, i.Name, i.Quantity, i.SoldByWeight, i.State, i.State == KitchenState.Done))
                .ToList());

        var stopLocation = StopLocation(filter);
        var stopRows = stopLocation == null ? [] : StopRows(stopLocation);
        var leadIds = StrList(_settingsDoc?["leadStations"]);
        var isLead = stationIds.Count == 0 || leadIds.Count == 0 || leadIds.Any(stationIds.Contains);
        var leadNames = leadIds.Select(id => _stations.FirstOrDefault(s => s.Id == id)?.Name ?? id).ToList();
        var scheme = _settingsDoc == null ? null : Str(_settingsDoc, "schemeVersion");
        // A receive in flight, unconfirmed or refused keeps its card: read from the loaded order, which holds
        // the return until a load shows the backend closed it (the card then leaves and the order is at the pass).
        var returns = orders.Where(Here).Select(o => Return(_receive.ContainsKey(Id(o)) ? Orders(_ordersDoc).First(l => Id(l) == Id(o)) : o))
            .OfType<ExpoReturnEntry>().ToList();

        return new KdsUi
        {
            Tickets = tickets,
            Loading = _loading,
            Error = _error,
            LocationsNotice = _notice,
            FlashIds = _flashUntil.Where(f => f.Value > now).Select(f => f.Key).ToHashSet(),
            UnconfirmedOrderIds = _pending.Where(p => p.DeliveredEpoch == null).Select(p => p.Command.OrderId).OfType<string>().ToHashSet(),
            LastSyncAt = _lastSync,
            LiveFeed = !_stationMode && _deps.Socket.State == WsState.Open,
            Source = _source,
            BridgeName = _bridge?.BridgeName,
            BridgeCloudReachable = _bridge?.BridgeCloudReachable ?? true,
            Locations = locs,
            LocationFilter = filter,
            Stations = stations,
            StationIds = stationIds,
            Presets = presets,
            LockedPresetId = locked?.Id,
            LockedPresetName = locked?.Name,
            StationMode = _stationMode,
            StationOff = off,
            StationOffSchedule = off == StationOffReason.Schedule ? active!.Schedule : null,
            ActiveSetName = active?.Name,
            SetSwitch = sets.Count > 0 ? new KdsSetSwitch(sets, active?.Id, sets.Where(Shut).Select(s => s.Name).ToList(), false) : null,
            ActionContext = new KdsActionContext(false,
                isLead ? KdsTicketActions.All.ToHashSet() : new HashSet<KdsTicketAction>(), isLead, leadNames),
            AllDay = KdsBoardRules.AllDay(tickets, now),
            Recall = recall,
            RecallView = recallView,
            BumpUndo = _undoUntil > now ? _undo : null,
            StopRows = stopRows,
            StopOutCount = stopRows.Count(r => r.Out),
            StopNeedsLocation = stopLocation == null && locs.Count > 1,
            StopWritable = !_stationMode,
            VoidAlerts = _voids.ToList(),
            PrepCounters = KdsBoardRules.PrepCounters(tickets, now, CardOf, _deps.Locale()),
            LiveDrafts = Drafts(),
            SchemeNotice = scheme != null && _schemeSeen != null && scheme != _schemeSeen,
            Serving = _serving,
            KitchenMsgPending = _msgPending.Keys.ToHashSet(),
            Settings = _settings,
            Appearance = _appearance,
            Mode = _mode,
            Sound = _sound,
            SoundOn = _soundOn,
            Toast = _toastUntil > now ? _toast : null,
            ExpoQueue = orders.Where(o => Here(o) && AtPass(o) && returns.All(r => r.OrderId != Id(o)))
                .Select(o => ExpoOf(o, MenuItem, _deps.Texts.DeletedItem)).OrderBy(e => e.ReadyAtMs ?? 0).ToList(),
            ExpoFilter = _expoFilter,
            ExpoReturns = returns,
            ExpoReceive = new Dictionary<string, ExpoReceiveState>(_receive),
            MySub = _mySub,
        };
    }

    /// <summary>The location whose stop list the panel edits: the chosen one, or the only one.</summary>
    private string? StopLocation(string? filter) => filter ?? (_locations.Count == 1 ? _locations[0].Id : null);

    /// <summary>The stop list of <paramref name="location"/> with this screen's unconfirmed stops laid over.</summary>
    private IReadOnlyList<KdsStopRow> StopRows(string location)
    {
        var stops = _pending.Where(p => p.Command.Kind == SyncKinds.StopSet && p.Command.LocationId == location)
            .GroupBy(p => p.Command.ItemId!).ToDictionary(g => g.Key, g => Bool(g.Last().Command.Set, "out"));
        return _menu?.StopRows(location).Select(r => stops.TryGetValue(r.Id, out var o) ? r with { Out = o } : r).ToList() ?? [];
    }

    /// <summary>Orders still being typed at the waiters' terminals, when the feed carries them.</summary>
    private IReadOnlyList<KdsLiveDraftView> Drafts() =>
        (_ordersDoc?["drafts"] as JsonArray)?.OfType<JsonObject>().Where(d => Str(d, "id") != null)
            .Select(d => new KdsLiveDraftView(Str(d, "id")!, Str(d, "label"), Str(d, "orderNumber"),
                (d["lines"] as JsonArray)?.OfType<JsonObject>().Select((l, n) => new KdsLiveDraftLineView(
                    Str(l, "key") ?? n.ToString(System.Globalization.CultureInfo.InvariantCulture), Str(l, "name") ?? "",
                    Dbl(l, "qty") ?? 1, Str(l, "note"), StrList(l["opts"]))).ToList() ?? []))
            .ToList() ?? [];

    // ───────────────────────────── writes ─────────────────────────────

    /// <summary>
    /// Journals the writes and shows them at once. With no journal nothing is written and the kitchen
    /// is told; with the backend unreachable the kitchen is told they wait for it.
    /// </summary>
    private bool Send(params SyncCommand[] commands)
    {
        if (commands.Length == 0) return true;
        var sent = new List<PendingWrite>();
        foreach (var c in commands)
        {
            // Listed before sending: the engine may report it delivered before Send returns.
            var p = new PendingWrite(c);
            lock (_gate) _pending.Add(p);
            if (_deps.Sink.Send(c))
            {
                sent.Add(p);
                continue;
            }
            lock (_gate) _pending.Remove(p);
            ShowToast(_deps.Texts.SaveError);
            break;
        }
        if (sent.Count == commands.Length && _deps.Engine?.Reachable == false) ShowToast(_deps.Texts.SaveNotConfirmed);
        Rebuild();
        return sent.Count == commands.Length;
    }

    private void OnDelivered(IReadOnlyList<string> ids)
    {
        var set = ids.ToHashSet();
        lock (_gate)
        {
            _epoch++;
            foreach (var p in _pending.Where(p => set.Contains(p.Command.Id))) p.DeliveredEpoch = _epoch;
            foreach (var (msg, cmd) in _msgPending.ToList())
                if (set.Contains(cmd)) _msgPending.Remove(msg);
            foreach (var (order, cmd) in _receiveCmd)
                if (set.Contains(cmd)) _receive[order] = new ExpoReceiveState(ExpoReceivePhase.Accepting);
        }
        // Brings back what the backend now holds (the live socket would too, but a station has none).
        Request(Topics.Orders | Topics.Menu);
    }

    private void OnRefused(SyncCommand command, string error)
    {
        var told = false;
        lock (_gate)
        {
            _pending.RemoveAll(p => p.Command.Id == command.Id);
            foreach (var (msg, cmd) in _msgPending.ToList())
                if (cmd == command.Id) _msgPending.Remove(msg);
            foreach (var (order, cmd) in _receiveCmd.ToList())
            {
                if (cmd != command.Id) continue;
                _receiveCmd.Remove(order);
                _receive[order] = new ExpoReceiveState(ExpoReceivePhase.Rejected, error);
                told = true;
            }
        }
        if (!told) ShowToast(_deps.Texts.SaveError);
        Rebuild();
    }

    private void ShowToast(string text)
    {
        lock (_gate)
        {
            _toast = text;
            _toastUntil = Now() + ToastMs;
        }
        Later(ToastMs);
    }

    /// <summary>Rebuilds once <paramref name="ms"/> have passed, so what expired then leaves the screen.</summary>
    private void Later(int ms) => _ = Task.Delay(ms + 50).ContinueWith(_ => Rebuild(), TaskScheduler.Default);

    /// <summary>The order as the board now shows it (the loaded one with this screen's writes).</summary>
    private JsonObject? Order(string orderId)
    {
        lock (_gate) return Orders(Merged()).FirstOrDefault(o => Id(o) == orderId);
    }

    private Ticket? Current(string orderId) => Order(orderId) is { } o ? Ticket(o, MenuItem, _deps.Texts.DeletedItem) : null;

    private void Gate(Action action)
    {
        if (_deps.CookGate is { } gate) gate(action);
        else action();
    }

    // ───────────────────────────── lifetime ─────────────────────────────

    /// <summary>
    /// The person left: what was loaded for them goes, the live socket drops their connection, and a
    /// load still running for them is ignored when it lands. The board goes on as the station, or
    /// for the next person once the socket connects as them.
    /// </summary>
    public async Task OnSignedOutAsync()
    {
        lock (_gate)
        {
            _generation++;
            _ordersDoc = _settingsDoc = null;
            _menu = null;
            _appearance = KdsAppearance.Default;
            _locations = [];
            _stations = [];
            _pending.Clear();
            _known = null;
            _kitchenSeen = new();
            _flashUntil.Clear();
            _voids.Clear();
            _bumped.Clear();
            _undo = null;
            _toast = null;
            _recallViewId = null;
            _serving = null;
            _servingItem = null;
            _msgPending.Clear();
            _receive.Clear();
            _receiveCmd.Clear();
            _lateRung.Clear();
            _error = null;
            _notice = StaffLocationsEmpty.None;
            _lastSync = null;
            _bridge = null;
            _mySub = null;
            _loading = false;
        }
        await _deps.Socket.StopAsync().ConfigureAwait(false);
        Rebuild();
        // A registered station takes over at once rather than at the next tick.
        Request(Topics.All);
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        await _timer.DisposeAsync().ConfigureAwait(false);
        _life.Cancel();
        _deps.Socket.Notice -= OnNotice;
        _deps.Socket.StateChanged -= OnSocketState;
        if (_deps.Engine is { } engine)
        {
            engine.Delivered -= OnDelivered;
            engine.Refused -= OnRefused;
        }
        // _life stays undisposed: a load finishing now may still read its (cancelled) token.
        await _deps.Socket.DisposeAsync().ConfigureAwait(false);
    }
}
