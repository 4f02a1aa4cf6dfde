namespace Garvora.Core.Platform;

/// <summary>
/// The secret store on Linux: one file per name in a folder under the XDG state directory, the folder
/// readable by the user only (0700) and each file 0600. A write goes to a temporary file first, so a
/// crash never leaves half a secret.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private const UnixFileMode UserOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly string _dir;

    public FileSecretStore(string dir)
    {
        _dir = dir;
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
        else Directory.CreateDirectory(dir, UserOnly | UnixFileMode.UserExecute);
    }

    public string? Read(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Write(string name, string value)
    {
        var path = PathOf(name);
        var tmp = path + ".tmp";
        // The mode is given at creation, so the value is never readable by others, not even briefly.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UserOnly;
        using (var f = new FileStream(tmp, options))
        using (var w = new StreamWriter(f))
            w.Write(value);
        File.Move(tmp, path, true);
    }

    public void Delete(string name) => File.Delete(PathOf(name));

    /// <summary>A name is one file name: no separators, so no name reaches outside the folder.</summary>
    private string PathOf(string name)
    {
        if (name.Length == 0 || name.IndexOfAny(['/', '\\', '\0']) >= 0 || name is "." or "..")
            throw new ArgumentException("bad secret name: " + name, nameof(name));
        return Path.Combine(_dir, name);
    }
}
