namespace Garvora.Voice.Linux.Speech;

/// Микрофон на Linux — дело PulseAudio/PipeWire, Garvora'овых разрешений на него нет.
/// Внутри Flatpak/Snap sandbox закрывает звук до нашего кода — это случается снаружи
/// `RecordAsync` и проявляется тихой записью.
public sealed class LinuxMicAuthorizer : IVoiceMicAuthorizer
{
    /// <summary>
    /// This always returns true because there is no permission to request. A blocked microphone
    /// shows up as a silent recording.
    /// </summary>
    public Task<bool> HasMicPermissionAsync() => Task.FromResult(true);

    /// Подсказка, как открыть запись звука под Snap: подключить интерфейс
    /// audio-record. null — вне Snap.
    public static string? SnapConnectHint(Func<string, string?>? env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        // An empty SNAP_NAME counts as running outside Snap.
        return env("SNAP_NAME") is { Length: > 0 } name
            ? $"snap connect {name}:audio-record"
            : null;
    }
}
