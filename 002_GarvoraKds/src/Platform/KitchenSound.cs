/*
 * Plays the new-order chime. Beep first hands an in-memory WAV to the injected direct delegate on
 * a worker thread. If that returns false or throws, the delegate is dropped, and that beep and any
 * later one go through an external player found on PATH. The player lookup runs once and is
 * cached, and the WAV file for it is written on first need. External playback is serialized by
 * _gate, and each new beep kills a chime that is still playing.
 */
using System.Diagnostics;
using Garvora.Core.Support;
using Garvora.Kds.Logic;

namespace Garvora.Kds.Platform;

/// <summary>
/// Звонок нового заказа: тон собирается в WAV (ToneWav). Сначала — прямо в звуковой сервер
/// через переданный делегат; не вышло — внешним проигрывателем из <see cref="Players"/>.
/// </summary>
public sealed class KitchenSound
{
    /// <summary>
    /// Внешние проигрыватели по порядку: paplay (Pulse/PipeWire‑Pulse),
    /// pw‑play (PipeWire), aplay (ALSA).
    /// </summary>
    public static readonly string[] Players = { "paplay", "pw-play", "aplay" };

    private readonly string _wavPath;
    private readonly ICoreLog? _log;
    private readonly Func<string, string?> _which;
    /// <summary>
    /// _player and _resolved cache the PATH lookup; once _resolved is set, a missing player stays
    /// null for the life of this object.
    /// </summary>
    private string? _player;
    private bool _resolved;
    /// <summary>
    /// Last started player process, kept so the next beep can stop it.
    /// </summary>
    private Process? _playing;

    /// <summary>
    /// Not readonly: Beep clears it after the first direct failure.
    /// </summary>
    private Func<byte[], bool>? _direct;
    private byte[]? _wav;
    private readonly object _gate = new();

    public KitchenSound(string cacheDir, ICoreLog? log = null, Func<string, string?>? which = null,
        Func<byte[], bool>? direct = null)
    {
        _log = log; _which = which ?? Which; _direct = direct;
        _wavPath = Path.Combine(cacheDir, "kds-beep.wav");
    }

    /// <summary>Какой проигрыватель нашёлся (или null).</summary>
    public string? Player
    {
        get
        {
            // Takes the first name in Players order that _which finds; for example, paplay wins
            // when both paplay and aplay exist.
            if (!_resolved)
            {
                _resolved = true;
                _player = Players.Select(_which).FirstOrDefault(p => p is not null);
                _log?.Info("sound", "проигрыватель звонка: " + (_player ?? "нет (paplay/pw-play/aplay)"));
            }
            return _player;
        }
    }

    /// <summary>Путь к WAV‑файлу звонка для внешнего проигрывателя.</summary>
    public string WavPath => _wavPath;

    /// <summary>Прямое воспроизведение ещё в ходу? Если нет — путь через WAV и проигрыватель.</summary>
    public bool DirectActive => _direct is not null;

    public void Beep()
    {
        var direct = _direct;
        if (direct is not null)
        {
            // The tone is built once and reused for every direct beep.
            var wav = _wav ??= ToneWav.Build();
            Task.Run(() =>
            {
                try
                {
                    if (direct(wav)) return;
                }
                catch (Exception e) { _log?.Warn("sound", "libpulse: " + e.Message); }
                // Reached both when the delegate returns false and when it throws.
                _direct = null;
                _log?.Info("sound", "звонок прямо в звуковой сервер не прошёл — дальше внешним проигрывателем");
                PlayExternal();
            });
        }
        else PlayExternal();
    }

    /// <summary>Запасной путь: внешний проигрыватель файла.</summary>
    private void PlayExternal() { lock (_gate) PlayExternalLocked(); }
    private void PlayExternalLocked()
    {
        try
        {
            var player = Player;
            if (player is null) return;
            // The file is written only when absent, so an existing file at this path is played as
            // is.
            if (!File.Exists(_wavPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_wavPath)!);
                var tmp = _wavPath + ".tmp";
                File.WriteAllBytes(tmp, ToneWav.Build());
                File.Move(tmp, _wavPath, true); // никогда наполовину записанный WAV проигрывателю
            }
            try
            {
                // Stops the previous chime so beeps do not stack. HasExited can throw when there
                // is no process to query, which the catch below absorbs.
                if (_playing is { HasExited: false } playing) playing.Kill();
            }
            catch (InvalidOperationException) { /* уже вышел */ }
            _playing?.Dispose();
            var psi = new ProcessStartInfo(player)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            };
            // Player-specific flags: paplay tags the stream with the event media role, aplay runs
            // quietly, and pw-play gets only the file path.
            if (Path.GetFileName(player) == "paplay")
                psi.ArgumentList.Add("--property=media.role=event");
            if (Path.GetFileName(player) == "aplay") psi.ArgumentList.Add("-q");
            psi.ArgumentList.Add(_wavPath);
            _playing = Process.Start(psi);
        }
        catch (Exception e)
        {
            _log?.Warn("sound", "звонок не сыгран: " + e.Message);
        }
    }

    /// <summary>Поиск в $PATH без запуска which.</summary>
    public static string? Which(string name)
    {
        // Splits PATH on colons, skipping empty entries, and returns the first directory that
        // holds a file of that name. It checks existence only, not the execute bit. With PATH
        // unset, it searches /usr/bin and then /bin.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin")
                     .Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}
