/*
 * Runs a one-shot acceptance check. After the window opens, it saves a PNG of the window, then
 * writes a JSON report on version, install tag, fonts, sound, speech, screen inhibition and window
 * size into the given directory, and shuts the app down. The exit code gives the outcome: 0 means
 * the report was written, 3 means a step threw, and 2 means the 30-second watchdog fired first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Garvora.Kds.Platform;

/// <summary>Приёмка в один сухой запуск: снимок окна + отчёт шрифтов/звука/экрана.</summary>
public static class KdsSmoke
{
    public static void Attach(Window window, IClassicDesktopStyleApplicationLifetime life, string dir,
        KitchenSound sound, ScreenInhibitor screen)
    {
        // Watchdog: if the capture never finishes, the app still exits with code 2 after 30
        // seconds.
        DispatcherTimer.RunOnce(() => life.Shutdown(2), TimeSpan.FromSeconds(30));
        // The capture starts 3 seconds after the window opens, not at once.
        window.Opened += (_, _) => DispatcherTimer.RunOnce(async () =>
        {
            try
            {
                Directory.CreateDirectory(dir);
                // At 96 DPI, bounds in device-independent units map one to one to pixels. Math.Max
                // keeps each side at least 1 pixel while the window is still zero-sized.
                using (var bmp = new RenderTargetBitmap(
                    new PixelSize(Math.Max(1, (int)window.Bounds.Width), Math.Max(1, (int)window.Bounds.Height)),
                    new Vector(96, 96)))
                {
                    bmp.Render(window);
                    bmp.Save(Path.Combine(dir, "window.png"), new PngBitmapEncoderOptions());
                }
                // screen.Via is read for the report while inhibition is on, between the two
                // SetAsync calls.
                await screen.SetAsync(true, "Kitchen display is open");
                var report = new
                {
                    target = "kds",
                    version = KdsHost.AppVersion(),
                    install = Garvora.Platform.Linux.LinuxInstall.Tag(Garvora.Platform.Linux.LinuxInstall.Current("kds")),
                    fonts = Fonts(),
                    sound = new { direct = Garvora.Voice.Linux.Audio.PulseSimple.Available, player = sound.Player },
                    speech = new
                    {
                        spd = Garvora.Voice.Linux.Speech.LinuxSpeaker.Which("spd-say")
                    },
                    screen = screen.Via,
                    window = new { width = window.Bounds.Width, height = window.Bounds.Height, title = window.Title },
                };
                await screen.SetAsync(false, "Kitchen display is open");
                var path = Path.Combine(dir, "report.json");
                var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(path, json);
                life.Shutdown(0);
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync("smoke: " + ex);
                life.Shutdown(3);
            }
        }, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Returns the font count, the first 8 names in ordinal order and the default family name. If
    /// font enumeration throws, it returns only the error message, so a font failure does not fail
    /// the whole report.
    /// </summary>
    private static object Fonts()
    {
        try
        {
            var names = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Order(
                    System.Linq.Enumerable.Select(Avalonia.Media.FontManager.Current.SystemFonts, f => f.Name),
                    StringComparer.Ordinal));
            return new
            {
                count = names.Length,
                sample = System.Linq.Enumerable.Take(names, 8),
                fallback = Avalonia.Media.FontManager.Current.DefaultFontFamily.Name,
            };
        }
        catch (Exception e) { return new { error = e.Message }; }
    }
}
