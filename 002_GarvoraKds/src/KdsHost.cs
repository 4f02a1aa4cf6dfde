/*
 * Builds and owns the kitchen display's service graph. The shell overload of Create makes the auth
 * services and passes them to the layout overload. That overload wires the local copy, the station
 * runtime, sync, optional LAN, the cook controller, the repositories and the board, and returns a
 * host whose Notifier, EnsureAutostart and CreateVoice are set later by the caller. A shared
 * HumanFlag decides at run time whether sync traffic and journal signing act for the signed-in
 * person or for the station. Sign-in rebinds the local copy, refreshes the sync identity and
 * resumes LAN; sign-out and disposal tear these down in a fixed order.
 */
namespace Garvora.Kds;

using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Logic;
using Garvora.Kds.Platform;
using Garvora.Kds.Repo;
using Garvora.Kds.Station;
using Garvora.Kds.Strings;
using Garvora.Kds.Ui;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Sync;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.Voice.Linux.Audio;

/// <summary>Сборка сервисов кухонного экрана: авторизация, синхронизация, локальная сеть, доска заказов.</summary>
public sealed class KdsHost : IAsyncDisposable
{
    /// <summary>
    /// The same HumanFlag instance is captured by the transport and signer lambdas in Create, so
    /// setting HumanSignedIn switches them without rebuilding anything.
    /// </summary>
    private readonly HumanFlag _human;

    private KdsHost(
        AuthServices auth,
        SyncRuntime sync,
        LanRuntime? lan,
        KdsBoard board,
        KdsLiveSocket socket,
        KdsPrefs prefs,
        SessionLocalCopy copy,
        KdsStationRuntime station,
        HumanFlag human,
        ScreenInhibitor screen,
        KitchenSound sound,
        ICoreLog log)
    {
        Station = station;
        _human = human;
        Copy = copy;
        Auth = auth;
        Sync = sync;
        Lan = lan;
        Board = board;
        Socket = socket;
        Prefs = prefs;
        Screen = screen;
        Sound = sound;
        Log = log;
    }

    public AuthServices Auth { get; }

    public SyncRuntime Sync { get; }

    public LanRuntime? Lan { get; }

    public KdsBoard Board { get; }

    public KdsLiveSocket Socket { get; }

    public KdsPrefs Prefs { get; }

    public ICoreLog Log { get; }

    public ScreenInhibitor Screen { get; }

    public KitchenSound Sound { get; }

    public SessionLocalCopy Copy { get; }

    public KdsStationRuntime Station { get; }

    public NewOrderNotifier? Notifier { get; set; }

    public Action? EnsureAutostart { get; set; }

    public Func<IKdsVoiceAttach>? CreateVoice { get; set; }

    /// <summary>
    /// The constructor is private and Create is its only caller, so Cooks is always set through the
    /// init there.
    /// </summary>
    public KdsCookController Cooks { get; private init; } = null!;

    /// <summary>Вошёл ли человек (а не работает ли экран от имени станции).</summary>
    public bool HumanSignedIn
    {
        get => _human.On;
        set => _human.On = value;
    }

    /// <summary>
    /// A failed copy binding is only logged as a warning, so the sync identity refresh and the LAN
    /// resume still run.
    /// </summary>
    public async Task OnSignedInAsync()
    {
        try
        {
            await Copy.BindCurrentAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("local-copy", "привязка копии: " + ex.Message, null);
        }

        await Sync.OnIdentityChangedAsync();
        // Sign-out stopped LAN; the next person's terminal shares again.
        Lan?.Resume();
    }

    /// <summary>
    /// Only the first tuple item, the auth services, is kept from GarvoraAuthApp.Create.
    /// </summary>
    public static KdsHost Create(LinuxDesktopShell shell, ICoreLog log) =>
        Create(shell.Layout, GarvoraAuthApp.Create(shell.Layout, Program.Social, log, null).Item1, log);

    public static KdsHost Create(LinuxAppLayout linux, AuthServices auth, ICoreLog log)
    {
        var data = linux.Data;
        var sessions = auth.Sessions;
        // The repositories below receive storage that wraps the auth storage together with this
        // ported local copy.
        var copy = LocalCopyRuntime.Port(LocalCopyRuntime.Open(data, null, log), sessions, log);
        var storage = new CopyingStorage(auth.Storage, copy);
        var station = KdsStationRuntime.Create(auth, log);
        var human = new HumanFlag();

        // The transport factory reads human.On through a lambda. HumanOrStationTransport can
        // therefore choose between the signals path and a station transport over station.Feed on
        // each use, instead of fixing the choice here.
        var sync = new SyncRuntime(
            "kds",
            data,
            auth.Storage,
            sessions,
            AppVersion(),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            6000,
            signals => new HumanOrStationTransport(
                () => human.On,
                signals,
                new KdsStationTransport(station.Feed, null, 120_000, 1500, null)));

        var journal = sync.Journal;
        // The journal may be null; only when it exists does it get a station signer, which reads
        // the same human flag.
        if (journal != null)
        {
            journal.StationSigner = new KdsStationSigner(() => station.Station, () => human.On);
        }

        // lan is declared before the grant client, so the revocation callback sees it once
        // assigned. If revocation fires while lan is still null, nothing happens.
        LanRuntime? lan = null;
        // LAN is built only when the sync engine opened. Otherwise the open error is logged and
        // Lan stays null, which SignOutAsync, OnSignedInAsync and DisposeAsync all allow for.
        if (sync.Engine != null)
        {
            var grants = new OfflineGrantClient(
                new SecretOfflineGrantStore(auth.Secrets, "offline-grant"),
                () => ValueTask.FromResult<string>(sessions.Brand.ApiBase),
                async () => await sessions.CurrentIdTokenAsync(CancellationToken.None),
                () => sync.InstallationId,
                null,
                null,
                null,
                async () =>
                {
                    if (lan != null)
                    {
                        await lan.RevokedAsync();
                    }
                });

            lan = new LanRuntime(
                "kds",
                sync.InstallationId,
                sync.Journal,
                sync.Transport,
                sessions,
                grants,
                LanRuntime.ReplicaDirOf(data),
                null,
                null,
                null,
                null,
                null,
                LanRuntime.RegistryFor(sessions),
                () => station.Station,
                null);
        }
        else
        {
            log.Warn("sync", "журнал команд не открылся: " + sync.OpenError, null);
        }

        // These forward references let closures built before the board and host read them later.
        // Until assignment, the null-conditional reads give fallbacks: station mode is false,
        // volume is 100 and there is no notifier.
        KdsBoard? boardRef = null;
        KdsHost? hostRef = null;

        var cooks = new KdsCookController(
            () => station.Station,
            () => boardRef?.Ui.StationMode ?? false,
            async () => await station.RefreshIfDueAsync(true, CancellationToken.None),
            null);
        var account = new KdsStationAccount(sessions, () => station.Station, () => boardRef?.Ui.StationMode ?? false);
        var liveList = OrdersRepository.CreateLiveList(storage, account, new SessionOrdersListAuth(sessions), auth.Cache, auth.Http, log);
        var socket = KdsLiveSocket.ForSession(sessions, null, log);
        var prefs = new KdsPrefs(Path.Combine(data.Root, "kds-prefs.json"));
        // Each played tone is scaled to the board's current sound volume at play time. Before the
        // board exists, the volume falls back to 100, meaning unscaled.
        var sound = new KitchenSound(linux.Cache, log, null,
            wav => PulseSimple.Play(ToneWav.WithVolume(wav, boardRef?.Ui.Sound.Volume ?? 100), "Garvora KDS", "new order", "event"));

        var board = new KdsBoard(new KdsBoardDeps
        {
            Orders = new OrdersRepository(storage, account, liveList),
            Locations = new LocationsRepository(storage, account, auth.StaffScope),
            Menu = new KitchenMenuRepository(storage, account),
            Settings = new KdsSettingsRepository(storage, account),
            Sink = sync.Signals,
            Prefs = prefs,
            Engine = sync.Engine,
            Lan = lan,
            Socket = socket,
            MySub = async () => await sessions.CurrentUserSubAsync(CancellationToken.None),
            CloudWsEnabled = () => sessions.CloudWsEnabled,
            Beep = () =>
            {
                // The sound plays first; the notifier then gets the board, if the host and its
                // notifier are set.
                sound.Beep();
                hostRef?.Notifier?.OnNewOrders(boardRef);
            },
            Locale = () => GarvoraLanguage.Current,
            Texts = Texts(),
            Log = log,
            StationFeed = station.Feed,
            StationActive = () => station.Station is { Active: true },
            CookGate = cooks.Gate,
            StationSnapshot = new FileKdsStationSnapshot(
                Path.Combine(data.Root, "kds-station-feed.json"),
                () =>
                {
                    // The snapshot key combines brand, owner, installation and station ids from
                    // the station binding. It is null when there is no station or no binding.
                    var binding = station.Station?.Binding;
                    return binding == null
                        ? null
                        : FileKdsStationSnapshot.KeyOf(binding.Brand, binding.OwnerId, binding.InstallationId, binding.StationId);
                },
                null),
        });
        boardRef = board;

        // Cooks goes in through init because its setter is init-only; hostRef then makes the host
        // visible to the Beep closure.
        var host = new KdsHost(auth, sync, lan, board, socket, prefs, copy, station, human, new ScreenInhibitor(log, null), sound, log)
        {
            Cooks = cooks,
        };
        hostRef = host;
        return host;
    }

    /// <summary>
    /// Each call reads the strings and the current language once. Create calls it a single time, so
    /// the board keeps the texts from its creation.
    /// </summary>
    public static KdsTexts Texts() => new()
    {
        SaveError = KdsStrings.SaveError,
        SaveNotConfirmed = KdsStrings.SaveNotConfirmed,
        DeletedItem = KdsStrings.DeletedItem,
        HandedOverToast = KdsStrings.HandedOverToast,
        UnknownStationPreset = KdsStrings.UnknownStationPreset,
        ErrorNetwork = KdsStrings.ErrorNetwork,
        StaffNoLocations = UiStrings.StaffNoLocations,
        StaffLocationsFailed = UiStrings.StaffLocationsFailed,
        LifecycleSelfReceive = KdsStrings.LifecycleSelfReceive,
        LifecycleReadError = KdsStrings.LifecycleReadError,
        LifecycleDialogStale = KdsStrings.LifecycleDialogStale,
        LifecycleStatePending = KdsStrings.LifecycleStatePending,
        StationHandoffSignIn = KdsStationLabels.Of(GarvoraLanguage.Current).HandoffSignIn,
    };

    public static string AppVersion() => typeof(KdsHost).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>
    /// LAN stops before the gateway sign-out; the board lets go after the purge, so its reload runs as the
    /// station, not with the person's locations or copy. The local copy is purged before the
    /// identity change so sync restarts with no leftover session data.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (Lan != null)
        {
            await Lan.StopAsync(false);
        }

        await Auth.Gateway.SignOutAsync(CancellationToken.None);
        Copy.Copy.PurgeAll();
        await Board.OnSignedOutAsync();
        await Sync.OnIdentityChangedAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Sync is disposed last, because LAN and the board were constructed with its journal,
        // transport, engine and signals.
        await Screen.DisposeAsync();
        await Station.DisposeAsync();
        await Board.DisposeAsync();
        if (Lan != null)
        {
            await Lan.StopAsync(false);
        }

        Sync.Dispose();
    }

    /// <summary>
    /// A small reference type, so lambdas capture one shared mutable flag. The field is volatile,
    /// so reads on other threads see the latest write.
    /// </summary>
    public sealed class HumanFlag
    {
        public volatile bool On;
    }
}
