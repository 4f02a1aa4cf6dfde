/*
 * Sets up the headless Avalonia application every view test runs in, installing the Garvora theme
 * with default preferences and the dark palette so views find their resources.
 */
using Avalonia;
using Avalonia.Headless;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

[assembly: AvaloniaTestApplication(typeof(Garvora.Kds.Tests.TestApp))]

namespace Garvora.Kds.Tests;

/// <summary>Headless Avalonia application the view tests run in.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize() => GarvoraTheme.Install(this, UiPreferences.Default, GarvoraPalette.Dark);
}
