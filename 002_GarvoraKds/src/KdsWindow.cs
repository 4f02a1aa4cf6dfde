namespace Garvora.Kds;

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Platform;
using Garvora.Kds.Station;
using Garvora.Kds.Strings;
using Garvora.Kds.Ui;
using Garvora.Sync.Autonomy;
using Garvora.UI.Localization;

/// <summary>
/// The main window: the mode picker on first run, then sign-in, then <see cref="KdsShell"/> over the
/// board with the station and cook chips; kiosk mode follows the board's settings, and the screen
/// inhibitor holds the screen awake while the board shows.
/// </summary>
public sealed class KdsWindow : Window
{
    private readonly KdsHost _host;
    private readonly ICoreLog _log;
    private readonly ContentControl _body = new();
    private readonly StackPanel _chips = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Margin = new Thickness(12),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom,
        // Out of the Tab order, so a Tab out of a text box stays on the board and its keys keep working.
        [KeyboardNavigation.TabNavigationProperty] = KeyboardNavigationMode.None,
    };
    private readonly ContentControl _overlay = new();
    private KdsShell? _shell;
    private bool _kiosk;
    private bool _stationOpen;
    private bool _stationBusy;
    private string? _stationError;
    private string? _signInError;
    private bool _opened;
    private readonly SemaphoreSlim _screenGate = new(1, 1);

    public KdsWindow(KdsHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        Title = KdsStrings.AppTitle;
        Width = 1280;
        Height = 800;
        MinWidth = 800;
        MinHeight = 560;
        Content = new Grid { Children = { _body, _chips, _overlay } };
        TicketCardView.ReduceMotion = SystemReducesMotion();

        // A session kept from the last run signs the person straight back in.
        host.HumanSignedIn = host.Auth.Sessions.Current != null;
        host.Station.Changed += () => Dispatcher.UIThread.Post(ShowCurrent);
        host.Cooks.Changed += () => Dispatcher.UIThread.Post(ShowCurrent);
        host.Board.Changed += _ => Dispatcher.UIThread.Post(RenderChips);
        // Nothing else happens when a cook's idle minutes run out: asked each second, so the chip shows it.
        var idle = DispatcherTimer.Run(() => { host.Cooks.CheckIdle(); return true; }, TimeSpan.FromSeconds(1));
        Closed += (_, _) => idle.Dispose();

        Opened += async (_, _) =>
        {
            // Raised again on every show after a hide to the tray: the first-open work runs once.
            if (_opened) return;
            _opened = true;
            host.EnsureAutostart?.Invoke();
            host.Station.Start();
            ShowCurrent();
            if (host.HumanSignedIn)
            {
                await host.OnSignedInAsync();
            }
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty || e.Property == WindowStateProperty) _ = HoldScreenAsync();
        };
        Closed += async (_, _) => await host.DisposeAsync();
    }

    /// <summary>True while nobody sees the board: no board yet, the window hidden in the tray or minimised. Taken on
    /// the UI thread at each such change, as the notifier reads it from the board's loading thread.</summary>
    public bool BoardHidden { get; private set; } = true;

    private KdsPalette Palette => KdsPalette.Of(_host.Board.Ui.Appearance);

    /// <summary>Links the desktop hands this app (a second start, or the browser after sign-in).</summary>
    public async Task OnProtocolAsync(IReadOnlyList<Uri> uris)
    {
        foreach (var uri in uris)
        {
            if (!_host.Auth.Gateway.IsSignInLink(uri)) continue;
            var ok = false;
            try
            {
                ok = await _host.Auth.Gateway.CompleteSignInAsync(uri);
            }
            catch (Exception e)
            {
                _log.Warn("auth", "sign-in link: " + e.Message);
            }

            _signInError = ok ? null : KdsStrings.SignInFailed;
            if (ok)
            {
                _host.HumanSignedIn = true;
                await _host.OnSignedInAsync();
                _host.Board.RetryLoad();
            }

            Show();
            Activate();
            ShowCurrent();
        }
    }

    /// <summary>Picks what the window shows from the mode, the session and the station.</summary>
    private void ShowCurrent()
    {
        var c = Palette;
        Background = Kit.Brush(c.Bg);
        if (_host.Prefs.Mode == null)
        {
            _body.Content = new ModePickerView(c, mode =>
            {
                _host.Board.SetMode(mode);
                ShowCurrent();
            });
        }
        else if (_host.HumanSignedIn || _host.Station.CanHoldBoard)
        {
            if (_shell == null)
            {
                _shell = new KdsShell(_host.Board, SignOutAsync, _host.CreateVoice?.Invoke());
                _shell.SettingsChanged += ApplySettings;
            }

            _body.Content = _shell;
        }
        else
        {
            _body.Content = SignInView(c);
        }

        RenderChips();
        RenderOverlay();
        _ = HoldScreenAsync();
    }

    private async Task SignOutAsync()
    {
        await _host.SignOutAsync();
        _host.HumanSignedIn = false;
        ShowCurrent();
    }

    private Control SignInView(KdsPalette c)
    {
        var labels = KdsStationLabels.Of(GarvoraLanguage.Current);
        var panel = new StackPanel { Width = 420, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Kit.Text(KdsStrings.AppTitle, c.TextPrimary, 26, Avalonia.Media.FontWeight.Bold));
        panel.Children.Add(Kit.Text(_signInError ?? KdsStrings.SignInHint, _signInError == null ? c.TextMuted : c.Late, 16, wrap: true));
        panel.Children.Add(Kit.Flat(Kit.Text(labels.SignIn, c.TextPrimary, 18, Avalonia.Media.FontWeight.Bold), c.Accent,
            testId: "kds-signin", onClick: () => _host.Auth.Gateway.OpenSignInPage(), pad: new Thickness(24, 14)));
        return panel;
    }

    /// <summary>The station chip always; the cook chip while the board runs as the station.</summary>
    private void RenderChips()
    {
        var c = Palette;
        _chips.Children.Clear();
        _chips.Children.Add(KdsStationScreen.Chip(c, KdsStationLabels.Of(GarvoraLanguage.Current), _host.Station.Status(), () =>
        {
            _stationOpen = true;
            _stationError = null;
            RenderOverlay();
        }));
        if (_host.Board.Ui.StationMode)
        {
            _chips.Children.Add(KdsCookOverlay.Chip(c, KdsCookLabels.Of(GarvoraLanguage.Current), _host.Cooks.View, _host.Cooks.Show));
        }
    }

    /// <summary>The station screen or the cook overlay over the board; rebuilt on their own changes only, so
    /// the board's refreshes don't take a press from under the person.</summary>
    private void RenderOverlay()
    {
        var c = Palette;
        _overlay.Content = _stationOpen ? StationScreen(c)
            : _host.Cooks.Open ? new KdsCookOverlay(c, KdsCookLabels.Of(GarvoraLanguage.Current), _host.Cooks.View, _host.Cooks.Prompt, _host.Cooks)
            : null;
    }

    private KdsStationScreen StationScreen(KdsPalette c)
    {
        var ui = _host.Board.Ui;
        var place = _host.Station.Place;
        var view = new KdsStationView(_host.Station.Status(), place?.Name, _stationError,
            _host.HumanSignedIn && ui.Locations.Count > 0, _stationBusy);
        return new KdsStationScreen(c, KdsStationLabels.Of(GarvoraLanguage.Current), view,
            onPrepare: () => _ = PrepareStationAsync(),
            onSignIn: _host.HumanSignedIn ? null! : () => _host.Auth.Gateway.OpenSignInPage(),
            onClose: () =>
            {
                _stationOpen = false;
                RenderOverlay();
            });
    }

    /// <summary>Registers this terminal as a station of the location the board shows (else the first one).</summary>
    private async Task PrepareStationAsync()
    {
        var ui = _host.Board.Ui;
        var loc = ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter) ?? ui.Locations.FirstOrDefault();
        if (loc == null || _stationBusy) return;
        _stationBusy = true;
        _stationError = null;
        RenderOverlay();
        try
        {
            await _host.Station.RegisterAsync(new LocationInfo(loc.Id, loc.DisplayName), _host.Sync.InstallationId, Environment.MachineName);
        }
        catch (Exception e)
        {
            _stationError = KdsStationRuntime.ErrorCode(e);
            _log.Warn("station", "prepare: " + e.Message);
        }

        _stationBusy = false;
        ShowCurrent();
    }

    private void ApplySettings(KdsSettings s)
    {
        // Only a change is applied, so a start without kiosk keeps the window as the desktop placed it.
        if (s.KioskMode == _kiosk) return;
        _kiosk = s.KioskMode;
        ScreenPlatform.ApplyKiosk(this, s.KioskMode);
    }

    /// <summary>The screen stays awake while the board is on show.</summary>
    private async Task HoldScreenAsync()
    {
        BoardHidden = _shell == null || !ReferenceEquals(_body.Content, _shell) || !IsVisible || WindowState == WindowState.Minimized;
        // One call at a time, each with the latest state: two inhibits in flight would both take a cookie.
        await _screenGate.WaitAsync();
        try
        {
            await _host.Screen.SetAsync(!BoardHidden);
        }
        catch (Exception e)
        {
            _log.Warn("screen", e.Message);
        }
        finally
        {
            _screenGate.Release();
        }
    }

    /// <summary>GNOME's "enable-animations" off asks apps to keep still (late cards then don't pulse).</summary>
    private static bool SystemReducesMotion()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("gsettings", "get org.gnome.desktop.interface enable-animations")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p == null || !p.WaitForExit(2000)) return false;
            return p.StandardOutput.ReadToEnd().Trim() == "false";
        }
        catch (Exception)
        {
            return false;
        }
    }
}
