using System.Security.Cryptography;
using System.Text;

namespace Garvora.Auth;

/// <summary>
/// Disposable copies of backend answers under the XDG cache directory, one file per key (the key is
/// hashed into the file name). Losing it costs only a refetch; sign-out clears it.
/// </summary>
public sealed class AuthCache(string dir)
{
    public string? Read(string key)
    {
        var path = PathOf(key);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Write(string key, string value)
    {
        Directory.CreateDirectory(dir);
        var path = PathOf(key);
        File.WriteAllText(path + ".tmp", value);
        File.Move(path + ".tmp", path, true);
    }

    public void Clear()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private string PathOf(string key) =>
        Path.Combine(dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant());
}
