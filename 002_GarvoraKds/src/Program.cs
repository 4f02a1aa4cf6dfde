using Avalonia;
using Garvora.Auth.UI;
using Garvora.Platform.Linux.Desktop;

namespace Garvora.Kds;

/// <summary>
/// Entry point: one instance per user (a second start hands its arguments, such as a
/// <c>garvora-kds://</c> sign-in link, to the running one and ends; a <c>--smoke</c> run checks itself, so
/// it runs beside), then <see cref="KdsApp"/> under Avalonia's desktop lifetime.
/// </summary>
public static class Program
{
    public static LinuxAppIdentity Identity { get; } = new("garvora-kds", "Garvora KDS", "garvora-kds");

    /// <summary>How the backend's sign-in page sends the browser back to this app.</summary>
    public static SocialSignIn Social { get; } = new("garvora-kds", "kds");

    /// <summary>The desktop shell of this instance; KdsApp starts it when Main did not.</summary>
    public static LinuxDesktopShell? Shell { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        Shell = LinuxDesktopShell.Start(Identity, args, null, out var handedOver, ArgValue(args, "--smoke") == null, null, null);
        if (Shell == null)
        {
            // Another instance runs: it took the arguments (or could not be reached).
            return handedOver ? 0 : 1;
        }

        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Shell.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<KdsApp>().UsePlatformDetect().LogToTrace();

    /// <summary>The value after <paramref name="name"/> (<c>--lang en</c>) or in <c>--lang=en</c>; null when absent.</summary>
    public static string? ArgValue(IReadOnlyList<string> args, string name)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == name)
            {
                return i + 1 < args.Count ? args[i + 1] : null;
            }

            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                return args[i][(name.Length + 1)..];
            }
        }

        return null;
    }
}
