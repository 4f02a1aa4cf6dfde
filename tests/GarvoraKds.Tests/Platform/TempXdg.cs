namespace Garvora.Kds.Tests.Platform;

/// <summary>Points HOME and the XDG variables at a fresh temp folder for one test, and back after.</summary>
public sealed class TempXdg : IDisposable
{
    private static readonly string[] Names =
        ["HOME", "XDG_DATA_HOME", "XDG_STATE_HOME", "XDG_CACHE_HOME", "XDG_CONFIG_HOME", "XDG_RUNTIME_DIR", "GARVORA_API_BASE"];

    private readonly Dictionary<string, string?> _saved = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);

    public TempXdg()
    {
        Root = Directory.CreateTempSubdirectory("garvora-xdg-").FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        foreach (var (name, dir) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_STATE_HOME", "state"), ("XDG_CACHE_HOME", "cache"), ("XDG_CONFIG_HOME", "config"), ("XDG_RUNTIME_DIR", "run") })
        {
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, dir)).FullName);
        }
    }

    public string Root { get; }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(Root, true);
    }
}

/// <summary>Tests that change the process environment run one at a time.</summary>
[CollectionDefinition("xdg", DisableParallelization = true)]
public sealed class XdgCollection;
