using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Kds.Station;

/// <summary>
/// The station's last feed on disk (<c>kds-station-feed.json</c>), so a restarted station shows its
/// orders before the backend answers, or while it can't. The file names the binding it was written for;
/// another binding (brand, owner, terminal, station) reads nothing from it.
/// </summary>
public sealed class FileKdsStationSnapshot
{
    private readonly string _path;
    private readonly Func<string?> _key;
    private readonly ICoreLog _log;

    /// <param name="key">The current binding's key (<see cref="KeyOf"/>); null while there is none.</param>
    public FileKdsStationSnapshot(string path, Func<string?> key, ICoreLog? log)
    {
        _path = path;
        _key = key;
        _log = log ?? NullCoreLog.Instance;
    }

    public static string KeyOf(string brand, string ownerId, string installationId, string stationId) =>
        $"{brand}|{ownerId}|{installationId}|{stationId}";

    /// <summary>Keeps the frame for the current binding; with no binding nothing is written.</summary>
    public void Save(KdsStationFrame frame)
    {
        var key = _key();
        if (key == null) return;
        var doc = new JsonObject { ["key"] = key, ["atMs"] = frame.AtMs, ["orders"] = frame.Orders.DeepClone() };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written aside and moved in, so a crash mid-write leaves the previous snapshot whole.
            File.WriteAllText(_path + ".tmp", doc.ToJsonString());
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("station", "station snapshot not saved", e);
        }
    }

    /// <summary>The frame kept for the current binding; null when there is none, it is another binding's, or the file is damaged.</summary>
    public KdsStationFrame? Load()
    {
        var key = _key();
        if (key == null || !File.Exists(_path)) return null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(_path)) is not JsonObject doc
                || doc["key"]?.GetValue<string>() != key
                || doc["orders"] is not JsonObject orders) return null;
            return new KdsStationFrame(orders.DeepClone().AsObject(), doc["atMs"]?.GetValue<long>() ?? 0);
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or FormatException)
        {
            _log.Warn("station", "station snapshot unreadable", e);
            return null;
        }
    }
}
