using System.Text;

namespace Garvora.Platform.Linux.Desktop;

/// <summary>Writing freedesktop desktop entries (application, autostart) for the running program.</summary>
internal static class DesktopEntry
{
    private const string Reserved = " \t\n\"'\\><~|&;$*?#()`";

    /// <summary>
    /// The command line that starts this program again, quoted for an Exec key: the program itself,
    /// or <c>dotnet</c> with the entry assembly when it runs through the dotnet host (a dev build).
    /// </summary>
    public static string CurrentExec()
    {
        var process = Environment.ProcessPath ?? "garvora-kds";
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        return Path.GetFileNameWithoutExtension(process) == "dotnet" && !string.IsNullOrEmpty(entry)
            ? Arg(process) + " " + Arg(entry)
            : Arg(process);
    }

    /// <summary>One Exec argument: quoted when it holds a reserved character, then escaped as a string value.</summary>
    public static string Arg(string value)
    {
        var quoted = value.IndexOfAny(Reserved.ToCharArray()) < 0
            ? value
            : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
        // Exec is a string key (backslashes doubled once more) in which % starts a field code.
        return quoted.Replace("\\", "\\\\").Replace("%", "%%");
    }

    public static string Build(IEnumerable<(string Key, string Value)> keys)
    {
        var text = new StringBuilder("[Desktop Entry]\n");
        foreach (var (key, value) in keys)
        {
            text.Append(key).Append('=').Append(value.Replace("\n", " ")).Append('\n');
        }

        return text.ToString();
    }

    /// <summary>Writes the file unless it already holds this text; true when it was written.</summary>
    public static bool Write(string path, string text)
    {
        if (File.Exists(path) && File.ReadAllText(path) == text)
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
        return true;
    }
}
