using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Cloud;
using Garvora.Kds.Ui;
using Garvora.Kds.Tests.Ui;
using static Garvora.Kds.Tests.Ui.ShellHost;

namespace Garvora.Kds.Tests.App;

[Collection("cloud")]
public class KdsWindowTests
{
    /// <summary>J4/J5 as the program joins them: first-run mode picker, sign-in through the backend's page and the
    /// link handed to the window, the board (kiosk from its settings), then sign-out back to the sign-in view.</summary>
    [AvaloniaFact]
    public async Task FirstRunPicksAModeThenSignsInFromTheLinkAndOutAgain()
    {
        await using var cloud = await CloudEnv.StartAsync();
        string? opened = null;
        var (auth, gateway) = GarvoraAuthApp.Create(cloud.Layout, Program.Social, NullCoreLog.Instance, url => opened = url);
        var host = KdsHost.Create(cloud.Layout, auth, NullCoreLog.Instance);
        var window = new KdsWindow(host, NullCoreLog.Instance);
        window.Show();
        Until(() => window.Find<ModePickerView>() != null);
        Assert.True(window.BoardHidden);

        window.Click("kds-mode-pick-expo");
        Assert.Equal(KdsMode.Expo, new KdsPrefs(Path.Combine(cloud.Layout.Data.Root, "kds-prefs.json")).Mode);
        window.Click("kds-signin");
        Assert.StartsWith(cloud.BaseUrl + "/signin?", opened);

        // A link the window did not ask for is refused; the backend's answer to its own page signs in.
        await window.OnProtocolAsync([new Uri("garvora-kds://auth?code=forged&state=nope")]);
        Assert.Null(window.Find<KdsShell>());
        var link = await cloud.SignInLinkAsync(gateway);
        await window.OnProtocolAsync([link]);
        Until(() => window.Find<ExpoView>() != null && host.Board.Ui.Tickets.Count > 0);
        Assert.False(window.BoardHidden);
        // Kiosk mode from the settings panel takes the whole screen.
        host.Board.UpdateSettings(host.Board.Ui.Settings with { KioskMode = true });
        Until(() => window.WindowState == WindowState.FullScreen);

        window.Find<KdsShell>()!.ConfirmSignOut();
        window.Click("kds-signout-confirm-confirm");
        Until(() => window.Find<KdsShell>() == null && window.Find<Button>("kds-signin") != null);
        Assert.Null(auth.Sessions.Current);
        window.Close();
    }
}
