namespace Garvora.Platform.Linux.Desktop;

/// <summary>Starting the app with the desktop session: the XDG autostart entry under XDG_CONFIG_HOME/autostart.</summary>
public sealed class LinuxAutostart
{
    private readonly LinuxAppIdentity _identity;
    private readonly Func<string> _exec;
    private readonly Func<string?> _icon;

    internal LinuxAutostart(LinuxAppIdentity identity, Func<string> exec, Func<string?> icon)
    {
        _identity = identity;
        _exec = exec;
        _icon = icon;
    }

    /// <summary>Raised after <see cref="Enable"/>, on the caller's thread (the tray's own switch sets its box itself).</summary>
    public event Action? Changed;

    public string FilePath => Path.Combine(Xdg.ConfigHome, "autostart", _identity.AppId + ".desktop");

    /// <summary>
    /// On when the entry exists and is not switched off in it: session settings turn an entry off
    /// with Hidden=true or X-GNOME-Autostart-enabled=false rather than deleting it.
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }

            return !File.ReadLines(FilePath).Select(l => l.Replace(" ", "")).Any(l =>
                l.Equals("Hidden=true", StringComparison.OrdinalIgnoreCase)
                || l.Equals("X-GNOME-Autostart-enabled=false", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Writes the entry; the app started by it gets <c>--autostart</c>, so it opens its window without taking focus.</summary>
    public void Enable()
    {
        var keys = new List<(string, string)>
        {
            ("Type", "Application"),
            ("Name", _identity.Name),
            ("Exec", _exec() + " --autostart"),
            ("Terminal", "false"),
            ("X-GNOME-Autostart-enabled", "true"),
        };
        if (_icon() is { } icon)
        {
            keys.Add(("Icon", icon));
        }

        DesktopEntry.Write(FilePath, DesktopEntry.Build(keys));
        Changed?.Invoke();
    }

    public void Disable() => File.Delete(FilePath);
}
