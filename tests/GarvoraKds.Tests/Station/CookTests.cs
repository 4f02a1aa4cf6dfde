/*
 * Tests KdsCookController, which holds board actions until a cook signs in with a PIN while
 * station mode is on. Gate runs the action at once when a cook session is live or station mode is
 * off; otherwise it opens the prompt and keeps the action until Choose and four correct digits.
 * The clock is injected in seconds, so idle sign-out and lockouts are driven by moving now.
 * StationTests supplies a registered station with its cooks.
 */
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Garvora.Core.Support;
using Garvora.Kds.Repo;
using Garvora.UI.Localization;
using static Garvora.Kds.Tests.Board.BoardEnv;
using Garvora.Kds.Station;
using Garvora.Kds.Tests.Cloud;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Tests.Station;

[Collection("cloud")]
public sealed class CookTests
{
    [Fact]
    public async Task GateHoldsTheActionUntilACookSignsInWithTheRightPin()
    {
        await using var env = await CloudEnv.StartAsync();
        var (_, runtime) = await StationTests.RegisteredAsync(env);
        await using var _ = runtime;
        long now = 1_000_000;
        // The second delegate says whether station mode is on; the third refreshes the station,
        // here forced.
        var ctl = new KdsCookController(() => runtime.Station, () => true,
            async () => await runtime.RefreshIfDueAsync(true), () => now);
        var labels = KdsCookLabels.Of("en");
        var ran = 0;

        ctl.Gate(() => ran++);
        // The action is held: nothing ran, the prompt is open and a cook is required.
        Assert.Equal((0, true, true), (ran, ctl.Open, ctl.View.Required));
        Assert.Equal("No cook signed in", KdsCookText.Chip(ctl.View, labels));
        var ivan = ctl.View.Cooks.Single(c => c.Name == "Ivan");
        ctl.Choose(ivan);
        Assert.Equal(ivan, ctl.Prompt.Cook);

        // Four wrong digits give a wrong_pin error and reset the entered digits to zero; the held
        // action still hasn't run.
        foreach (var d in "1111") await ctl.DigitAsync(d);
        Assert.Equal(("wrong_pin", 0, 0), (ctl.Prompt.Error?.Code, ctl.Prompt.Digits, ran));
        Assert.Equal("Wrong PIN", KdsCookText.Error(ctl.Prompt.Error!, labels, now));

        // The next digit clears the error. The backspace removes the 9, so 1, 2, 3, 4 are entered,
        // which signs the cook in and runs the held action once.
        await ctl.DigitAsync('1');
        await ctl.DigitAsync('9');
        ctl.Backspace();
        Assert.Null(ctl.Prompt.Error);
        foreach (var d in "234") await ctl.DigitAsync(d);
        Assert.Equal((1, false), (ran, ctl.Open));
        Assert.Equal("Cook: Ivan", KdsCookText.Chip(ctl.View, labels));
        // With a cook signed in, Gate runs the action at once.
        ctl.Gate(() => ran++);
        Assert.Equal(2, ran);

        // Idle for the chosen minutes: the cook is signed out and the next action waits again.
        ctl.SetIdleMinutes(5);
        Assert.Equal(5, runtime.Station!.CookIdleMinutes);
        // 5 minutes is 300 s, exactly the limit, which is enough for the session to end.
        now += 5 * 60;
        ctl.Gate(() => ran++);
        Assert.Equal((2, true), (ran, ctl.Open));
        Assert.Null(ctl.View.Session);
        // Cancel drops the held action; a person signed in (no station mode) needs no cook.
        ctl.Cancel();
        new KdsCookController(() => runtime.Station, () => false, () => Task.CompletedTask, () => now).Gate(() => ran++);
        Assert.Equal((3, false), (ran, ctl.Open));
    }

    [Fact]
    public async Task TooManyWrongPinsLockTheCookOut()
    {
        await using var env = await CloudEnv.StartAsync();
        var (_, runtime) = await StationTests.RegisteredAsync(env);
        await using var _ = runtime;
        long now = 1_000_000;
        var ctl = new KdsCookController(() => runtime.Station, () => true, () => Task.CompletedTask, () => now);
        ctl.Show();
        ctl.Choose(ctl.View.Cooks.Single(c => c.Name == "Maria"));
        // Six rounds of four wrong digits (i from 0 to 5) lock the cook out, with a 60 s wait
        // shown.
        for (var i = 0; i <= 5; i++)
            foreach (var d in "0000") await ctl.DigitAsync(d);
        Assert.Equal("locked", ctl.Prompt.Error?.Code);
        Assert.Equal("Too many tries — wait 60 s", KdsCookText.Error(ctl.Prompt.Error!, KdsCookLabels.Of("en"), now));
        // Even the right PIN waits out the lock.
        foreach (var d in "5678") await ctl.DigitAsync(d);
        Assert.Equal("locked", ctl.Prompt.Error?.Code);
        Assert.Null(ctl.View.Session);
    }

    [Fact]
    public async Task ARevokedOrReplacedStationHasNoCookSignedIn()
    {
        await using var env = await CloudEnv.StartAsync();
        var auth = await env.SignedInAsync();
        await using var host = KdsHost.Create(env.Layout, auth, NullCoreLog.Instance);
        var river = new LocationInfo("loc-river", "Garvora Riverside");
        // Registers the station and signs the first cook in with the right PIN.
        async Task IvanAsync()
        {
            await host.Station.RegisterAsync(river, "inst-1", "Hot line");
            host.Cooks.Choose(host.Cooks.View.Cooks.Single(c => c.Name == "Ivan"));
            foreach (var d in "1234") await host.Cooks.DigitAsync(d);
            Assert.Equal("Ivan", host.Cooks.View.Session?.Name);
        }

        await IvanAsync();
        // Registering the same installation again replaces the station, which drops the cook
        // session.
        await host.Station.RegisterAsync(river, "inst-1", "Hot line");
        Assert.Null(host.Cooks.View.Session);
        await IvanAsync();
        // Revoking through the backend reaches the station only on the forced refresh, and the
        // cook session is gone after it.
        await auth.Storage.PostAsync($"/v1/kds/stations/{host.Station.Station!.Binding!.StationId}/revoke", "{}");
        await host.Station.RefreshIfDueAsync(true);
        Assert.Null(host.Cooks.View.Session);
    }

    [AvaloniaFact]
    public async Task OnAQuietBoardTheCookChipShowsTheIdleSignOut()
    {
        await using var env = await CloudEnv.StartAsync();
        await using var host = await StationTests.HostAsync(env);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Replaces the controller's private clock, so the UI's idle check follows now.
        typeof(KdsCookController).GetField("_now", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host.Cooks, () => now);
        host.Board.SetMode(KdsMode.Kitchen);
        // Signing the person out puts the board in station mode, which needs a cook.
        await host.SignOutAsync();
        var window = new KdsWindow(host, NullCoreLog.Instance);
        window.Show();
        await Until(() => host.Board.Ui is { StationMode: true, Tickets.Count: > 0 });
        host.Cooks.Choose(host.Cooks.View.Cooks.Single(c => c.Name == "Ivan"));
        foreach (var d in "1234") await host.Cooks.DigitAsync(d);
        // Reads the text of the button whose automation id is "kds-cook-chip", or null while it is
        // absent.
        string? Chip() => window.GetLogicalDescendants().OfType<Button>()
            .SingleOrDefault(b => AutomationProperties.GetAutomationId(b) == "kds-cook-chip")?.GetLogicalDescendants().OfType<TextBlock>().Single().Text;
        await Until(() => Chip()?.Contains("Ivan") == true);

        // Moving the clock past the default idle limit signs the cook out, and the chip shows the
        // no-cook label.
        now += KdsStation.DefaultIdleMinutes * 60;
        await Until(() => Chip() == KdsCookLabels.Of(GarvoraLanguage.Current).ChipNone);
    }
}
