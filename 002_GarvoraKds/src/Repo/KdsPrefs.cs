using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garvora.Kds.Repo;

/// <summary>
/// This terminal's own choices, kept in <c>kds-prefs.json</c>: the mode (null until the first-run
/// picker sets it) and the board's saved preferences under names of its choosing. Every change is
/// written at once, so a restart finds them.
/// </summary>
public sealed class KdsPrefs
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly object _gate = new();
    private readonly string _path;
    private readonly JsonObject _root;

    public KdsPrefs(string path)
    {
        _path = path;
        try
        {
            _root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject();
        }
        catch (JsonException)
        {
            // A damaged file costs the choices, never the start.
            _root = new JsonObject();
        }
    }

    public KdsMode? Mode
    {
        get => Get<KdsMode?>("mode");
        set => Set("mode", value);
    }

    public T? Get<T>(string name)
    {
        lock (_gate)
        {
            try { return _root[name] is { } node ? node.Deserialize<T>(Json) : default; }
            catch (JsonException) { return default; }
        }
    }

    /// <summary>Stores the value under the name; null removes it.</summary>
    public void Set<T>(string name, T? value)
    {
        lock (_gate)
        {
            if (value == null) _root.Remove(name);
            else _root[name] = JsonSerializer.SerializeToNode(value, Json);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path + ".tmp", _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(_path + ".tmp", _path, true);
        }
    }
}
