using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garvora.Kds.Platform;
using Garvora.Kds.Tests.Platform;
using Garvora.Platform.Linux.Desktop;

namespace Garvora.Kds.Tests.App;

[Collection("xdg")]
public class SmokeTests
{
    /// <summary>J2: the smoke run writes the window's picture and the report, then ends with code 0.</summary>
    [AvaloniaFact]
    public void TheSmokeRunWritesThePictureAndTheReportThenEndsWithZero()
    {
        using var xdg = new TempXdg();
        var dir = Path.Combine(xdg.Root, "smoke");
        var life = new ClassicDesktopStyleApplicationLifetime();
        int? code = null;
        using var cts = new CancellationTokenSource(15_000);
        life.Exit += (_, e) =>
        {
            code = e.ApplicationExitCode;
            cts.Cancel();
        };
        var window = new Window { Width = 320, Height = 200, Title = "Garvora KDS" };
        KdsSmoke.Attach(window, life, dir, new KitchenSound(xdg.Root, null, _ => null),
            new ScreenInhibitor(null, "unix:path=" + Path.Combine(xdg.Root, "no-bus")));
        window.Show();

        // The run's own timers only fire in the dispatcher's loop.
        Dispatcher.UIThread.MainLoop(cts.Token);
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(dir, "window.png")));
        var report = File.ReadAllText(Path.Combine(dir, "report.json"));
        Assert.Contains("\"target\": \"kds\"", report);
        Assert.Contains("\"title\": \"Garvora KDS\"", report);
    }

    /// <summary>J2 beside a running app: the program's smoke run is not handed over, so it writes both files or
    /// (here without a display) fails with a non-zero code.</summary>
    [Fact]
    public async Task ASmokeRunBesideARunningAppWritesItsFilesOrFails()
    {
        using var xdg = new TempXdg();
        using var running = LinuxDesktopShell.Start(Program.Identity, [], null, out _, true, null, null);
        var dir = Path.Combine(xdg.Root, "smoke");
        using var smoke = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "GarvoraKds.dll"), "--smoke", dir])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        await smoke.WaitForExitAsync(new CancellationTokenSource(60_000).Token);
        Assert.True(smoke.ExitCode != 0 || File.Exists(Path.Combine(dir, "window.png")) && File.Exists(Path.Combine(dir, "report.json")));
    }
}
