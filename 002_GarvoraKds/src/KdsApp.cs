/*
 * Starts the kitchen display under Avalonia. Initialize reads an optional --lang argument, applies
 * it as the language override and installs the dark theme at touch density before any window
 * exists. OnFrameworkInitializationCompleted does its work only for a classic desktop lifetime: it
 * reuses or starts the Linux desktop shell, opens a rolling log, builds the KdsHost, wires error
 * telemetry and a UI-thread exception handler, and attaches the main window to the shell. It then
 * fills the host's notifier, autostart and voice hooks, which need the shell and the window.
 */
namespace Garvora.Kds;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Kds.Platform;
using Garvora.Kds.Strings;
using Garvora.Kds.Voice;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

/// <summary>Приложение кухонного экрана: тема, оболочка рабочего стола, телеметрия и главное окно.</summary>
public sealed class KdsApp : Application
{
    public override void Initialize()
    {
        // Arguments come from the desktop lifetime when it exists and has them; otherwise they
        // come from the process command line.
        var lang = Program.ArgValue(
            (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? Environment.GetCommandLineArgs(),
            "--lang");

        if (lang != null)
        {
            GarvoraLanguage.SetOverride(lang);
        }

        // Language here is the raw --lang value, so it is null when the argument is absent.
        GarvoraTheme.Install(this, UiPreferences.Default with { Density = UiDensity.Touch, Language = lang }, GarvoraPalette.Dark);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? Array.Empty<string>();
            var shell = Program.Shell;

            // Program may already have started a shell; a new one is started only when it has not.
            if (shell == null)
            {
                shell = LinuxDesktopShell.Start(Program.Identity, args, null, out _, true, null, null);
                // A null from Start is treated as another instance already owning the application
                // host, and startup aborts.
                if (shell == null)
                {
                    throw new InvalidOperationException("второй экземпляр в хосте приложения");
                }

                // Storing the shell back lets later code reuse the same instance.
                Program.Shell = shell;
            }

            var layout = shell.Layout;
            // 2 * 1024 * 1024 is 2,097,152 bytes; the log writes under the layout's log directory
            // with the name prefix "kds".
            ICoreLog log = new RollingFileLog(layout.Data.Logs, "kds", 2 * 1024 * 1024, 3, null);
            log.Info("start", $"v{KdsHost.AppVersion()} channel={LinuxInstall.Current("kds")} lang={GarvoraLanguage.Current}");

            var host = KdsHost.Create(shell, log);

            var telemetry = new ErrorTelemetry(
                LinuxTelemetry.Options(layout, KdsHost.AppVersion(), () => host.Auth.Sessions.Brand),
                ErrorTelemetry.HttpSender(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }),
                null,
                null,
                log);
            telemetry.InstallGlobalHandlers();
            // Reports queued from earlier runs are sent without awaiting, so startup does not wait
            // on the network.
            _ = telemetry.SendPendingAsync(CancellationToken.None);

            // Each UI-thread exception is reported to telemetry and logged, then marked handled so
            // the dispatcher keeps running.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                telemetry.Capture(e.Exception, "avalonia.dispatcher", true, "error", null);
                log.Error("dispatcher", "необработанное исключение интерфейса", e.Exception);
                e.Handled = true;
            };

            var window = new KdsWindow(host, log);
            var texts = new LinuxShellTexts
            {
                Open = KdsStrings.AppTitle,
                Exit = UiStrings.Close,
                Autostart = KdsStrings.AutostartChannelName,
                ConcealedTitle = KdsStrings.AppTitle,
                ConcealedBody = KdsStrings.AutostartNotificationText,
            };
            shell.Attach(this, desktop, window, KdsIcon.Render(), texts, null, null);

            shell.Launched += req =>
            {
                // Launch requests without URIs are ignored; the rest are passed to the window
                // without awaiting.
                if (req.Uris.Count > 0)
                {
                    _ = window.OnProtocolAsync(req.Uris);
                }
            };

            // The notifier is assigned only now because it reads window.BoardHidden. Until then,
            // the host's Beep path finds Notifier null and only plays the sound.
            host.Notifier = new NewOrderNotifier(shell.Notifications, () => window.BoardHidden, log);
            host.EnsureAutostart = () => KdsAutostart.EnsureOnce(shell, log);
            host.CreateVoice = () => new KdsVoiceHost(host.Board, host.Auth.Sessions, log);

            desktop.MainWindow = window;

            // --smoke attaches the smoke harness instead. Otherwise, when the shell says not to
            // show at start, the window is shown without being activated.
            var smoke = Program.ArgValue(args, "--smoke");
            if (smoke != null)
            {
                KdsSmoke.Attach(window, desktop, smoke, host.Sound, host.Screen);
            }
            else if (!shell.ShowWindowAtStart)
            {
                window.ShowActivated = false;
            }
        }

        // The base call runs for every lifetime, including non-desktop ones.
        base.OnFrameworkInitializationCompleted();
    }
}
