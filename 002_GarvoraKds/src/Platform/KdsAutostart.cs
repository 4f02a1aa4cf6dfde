using Garvora.Core.Support;
using Garvora.Platform.Linux.Desktop;

namespace Garvora.Kds.Platform;

/// <summary>
/// Автозапуск кухни вместе с системой включается один раз. Метка лежит в каталоге
/// состояния; если человек потом выключил автозапуск — больше не включаем.
/// </summary>
public static class KdsAutostart
{
    public static void EnsureOnce(LinuxDesktopShell shell, ICoreLog? log)
    {
        try
        {
            var marker = Path.Combine(shell.Layout.State, "autostart-offered");
            // Only the marker's existence matters. Its timestamp is never read.
            if (File.Exists(marker))
            {
                log?.Info("autostart", "уже предлагался: "
                    + (shell.Autostart.IsEnabled ? "включён" : "выключен человеком"));
                return;
            }
            // The marker is written only after enabling succeeds. If Enable throws, no marker is
            // written and the next start tries again.
            if (!shell.Autostart.IsEnabled) shell.Autostart.Enable();
            Directory.CreateDirectory(shell.Layout.State);
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            log?.Info("autostart", "включён: " + shell.Autostart.FilePath);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so startup continues.
            log?.Warn("autostart", "не включился: " + e.Message);
        }
    }
}
