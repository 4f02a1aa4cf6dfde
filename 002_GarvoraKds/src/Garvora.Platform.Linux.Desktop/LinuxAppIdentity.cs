namespace Garvora.Platform.Linux.Desktop;

/// <summary>Who the app is to the desktop: its id (directories, desktop file, socket), shown name and link scheme.</summary>
public sealed record LinuxAppIdentity(string AppId, string Name, string Scheme);

/// <summary>A start of the program handed to the running instance: its arguments and the app links among them.</summary>
public sealed record LinuxLaunchRequest(IReadOnlyList<string> Args, IReadOnlyList<Uri> Uris);

/// <summary>The shell's own texts, in the app's language.</summary>
public sealed record LinuxShellTexts
{
    /// <summary>The tray item that shows the window.</summary>
    public string Open { get; init; } = "Open";

    /// <summary>The tray item that ends the app.</summary>
    public string Exit { get; init; } = "Exit";

    /// <summary>The tray check item that turns starting with the session on and off.</summary>
    public string Autostart { get; init; } = "Start with the system";

    /// <summary>The notification shown when the window is closed to the tray and the app keeps running.</summary>
    public string ConcealedTitle { get; init; } = "";

    public string ConcealedBody { get; init; } = "";
}
