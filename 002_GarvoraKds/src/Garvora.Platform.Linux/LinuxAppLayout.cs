namespace Garvora.Platform.Linux;

/// <summary>The base directories of the XDG spec, each from its variable or the spec's default under $HOME.</summary>
public static class Xdg
{
    public static string DataHome => Base("XDG_DATA_HOME", ".local/share");

    public static string StateHome => Base("XDG_STATE_HOME", ".local/state");

    public static string CacheHome => Base("XDG_CACHE_HOME", ".cache");

    public static string ConfigHome => Base("XDG_CONFIG_HOME", ".config");

    private static string Base(string variable, string underHome)
    {
        // The spec says a relative path in these variables is invalid and must be ignored.
        var value = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrEmpty(value) && Path.IsPathRooted(value))
        {
            return value;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrEmpty(home))
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return Path.Combine(home, underHome);
    }
}

/// <summary>The app's data directory: what it keeps for good (prefs, local copy, logs).</summary>
public sealed record LinuxDataDir(string Root)
{
    public string Logs => Path.Combine(Root, "logs");
}

/// <summary>Where one app keeps its files: data, state (secrets, markers, the instance lock) and cache.</summary>
public sealed record LinuxAppLayout(string AppId, LinuxDataDir Data, string State, string Cache)
{
    /// <summary>The layout from the XDG variables now set, with the three app directories created.</summary>
    public static LinuxAppLayout FromEnvironment(string appId)
    {
        var layout = new LinuxAppLayout(
            appId,
            new LinuxDataDir(Path.Combine(Xdg.DataHome, appId)),
            Path.Combine(Xdg.StateHome, appId),
            Path.Combine(Xdg.CacheHome, appId));

        // Owner-only: the state directory holds the secret store and the instance socket.
        const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        foreach (var dir in new[] { layout.Data.Root, layout.State, layout.Cache })
        {
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(dir);
            }
            else
            {
                Directory.CreateDirectory(dir, ownerOnly);
            }
        }

        return layout;
    }
}
