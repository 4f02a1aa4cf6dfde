namespace Garvora.Platform.Linux;

/// <summary>How the running program was put on this machine.</summary>
public enum LinuxInstallChannel
{
    /// <summary>Run from a build output (bin/Debug or bin/Release), as a developer runs it.</summary>
    Dev,

    /// <summary>Installed by the Debian package <c>garvora-APP</c>.</summary>
    Deb,

    /// <summary>Unpacked from an archive anywhere else.</summary>
    Tarball,
}

/// <summary>Finds the install channel from where the program runs, for logs, reports and telemetry.</summary>
public static class LinuxInstall
{
    /// <summary>
    /// The channel of the program running now. A build output path means a dev build; a program
    /// directory that dpkg lists for the package <c>garvora-{app}</c> means the deb; anything else
    /// is an unpacked tarball. The package list is asked rather than a prefix such as /usr or /opt,
    /// so a tarball unpacked under /opt is not taken for the package.
    /// </summary>
    public static LinuxInstallChannel Current(string app)
    {
        var dir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var parts = dir.Split('/');
        for (var i = 0; i + 1 < parts.Length; i++)
        {
            if (parts[i] == "bin" && parts[i + 1] is "Debug" or "Release")
            {
                return LinuxInstallChannel.Dev;
            }
        }

        try
        {
            var list = $"/var/lib/dpkg/info/garvora-{app}.list";
            if (File.Exists(list) && File.ReadLines(list).Any(line => line == dir))
            {
                return LinuxInstallChannel.Deb;
            }
        }
        catch (IOException)
        {
            // An unreadable package list says nothing about this program; fall through.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return LinuxInstallChannel.Tarball;
    }

    /// <summary>The short lower-case name of a channel, as reports and telemetry carry it.</summary>
    public static string Tag(LinuxInstallChannel channel) => channel switch
    {
        LinuxInstallChannel.Dev => "dev",
        LinuxInstallChannel.Deb => "deb",
        _ => "tarball",
    };
}
