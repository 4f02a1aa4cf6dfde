/*
 * Exercises LinuxDesktopShell's single-instance handling, where a later start passes its arguments
 * to the running one over a socket and then ends, and KdsAutostart's one-time autostart entry.
 * Each test works inside a TempXdg whose Root holds the run and config directories the shell uses.
 * The "xdg" collection keeps such tests from running in parallel with one another.
 */
using Garvora.Kds.Platform;
using Garvora.Platform.Linux.Desktop;

namespace Garvora.Kds.Tests.Platform;

[Collection("xdg")]
public class DesktopShellTests
{
    private static readonly LinuxAppIdentity Identity = new("garvora-kds", "Garvora KDS", "garvora-kds");

    [Fact]
    public async Task ASecondStartHandsItsArgumentsToTheFirstAndEnds()
    {
        using var xdg = new TempXdg();
        // The first start came with a link of its own; it waits until a handler is added.
        using var first = LinuxDesktopShell.Start(Identity, ["garvora-kds://signin?code=1"], null, out _, true, null, null);
        Assert.NotNull(first);

        // A second start while the first lives returns null and reports handedOver, so its caller
        // can end.
        var second = LinuxDesktopShell.Start(Identity, ["--lang", "en", "garvora-kds://signin?code=2", "https://x.test/"], null, out var handedOver, true, null, null);
        Assert.Null(second);
        Assert.True(handedOver);

        var got = new List<LinuxLaunchRequest>();
        var both = new TaskCompletionSource();
        // The handler is attached only after both starts, yet both requests arrive. The lock makes
        // each add-and-count step atomic, so the task is completed exactly when the second request
        // lands.
        first.Launched += r =>
        {
            lock (got)
            {
                got.Add(r);
                if (got.Count == 2) both.TrySetResult();
            }
        };
        await both.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);

        // Each request carries exactly one URI, its own sign-in link; the second start's https
        // argument is not among its URIs.
        Assert.Equal(["garvora-kds://signin?code=1", "garvora-kds://signin?code=2"], got.Select(r => Assert.Single(r.Uris).OriginalString));
        // Args keep the other arguments in order, so "en" follows "--lang" at index 1.
        Assert.Equal("en", got[1].Args[1]);
    }

    [Fact]
    public void AStartAfterTheFirstEndedTakesOverItsLeftSocket()
    {
        using var xdg = new TempXdg();
        var socket = Path.Combine(xdg.Root, "run", "garvora-kds.sock");
        // After a clean start and dispose, a file is written at the socket path with no listener
        // behind it. The next start must take it over instead of trying to hand off to it.
        LinuxDesktopShell.Start(Identity, [], null, out _, true, null, null)!.Dispose();
        // What a crashed instance leaves: the socket file, with nobody behind it.
        File.WriteAllText(socket, "");

        using var next = LinuxDesktopShell.Start(Identity, [], null, out _, true, null, null);
        Assert.NotNull(next);
    }

    [Fact]
    public void AutostartIsEnabledOnceAndAPersonTurningItOffIsRespected()
    {
        using var xdg = new TempXdg();
        using var shell = LinuxDesktopShell.Start(Identity, [], null, out _, false, null, null)!;
        // The marker in the state directory records that autostart was offered.
        var marker = Path.Combine(shell.Layout.State, "autostart-offered");

        // The first call writes the entry under config/autostart, with the --autostart argument,
        // and leaves the marker.
        KdsAutostart.EnsureOnce(shell, null);
        Assert.Equal(Path.Combine(xdg.Root, "config", "autostart", "garvora-kds.desktop"), shell.Autostart.FilePath);
        Assert.True(shell.Autostart.IsEnabled);
        Assert.Contains("--autostart", File.ReadAllText(shell.Autostart.FilePath));
        Assert.True(File.Exists(marker));

        // Session settings switch an entry off in place; the next start leaves it off.
        File.AppendAllText(shell.Autostart.FilePath, "Hidden=true\n");
        KdsAutostart.EnsureOnce(shell, null);
        Assert.False(shell.Autostart.IsEnabled);
    }

    [Fact]
    public void AutostartThatFailsToEnableIsTriedAgainAtTheNextStart()
    {
        using var xdg = new TempXdg();
        using var shell = LinuxDesktopShell.Start(Identity, [], null, out _, false, null, null)!;
        var autostartDir = Path.Combine(xdg.Root, "config", "autostart");
        // A file where the autostart directory should be makes creating the entry fail, so no
        // marker is written and the next call tries again. Once the file is removed, that retry
        // succeeds.
        File.WriteAllText(autostartDir, "not a folder");

        KdsAutostart.EnsureOnce(shell, null);
        Assert.False(File.Exists(Path.Combine(shell.Layout.State, "autostart-offered")));

        File.Delete(autostartDir);
        KdsAutostart.EnsureOnce(shell, null);
        Assert.True(shell.Autostart.IsEnabled);
    }
}
