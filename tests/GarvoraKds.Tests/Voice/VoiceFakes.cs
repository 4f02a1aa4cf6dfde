using Garvora.Voice;
using Garvora.Voice.Linux.Speech;

namespace Garvora.Kds.Tests.Voice;

/// <summary>An engine the test drives through the listener it was given.</summary>
sealed class FakeEngine : IVoiceSpeechEngine
{
    public IVoiceSpeechListener Listener = null!;
    public int Stops;
    public Func<IVoiceSpeechListener, Task>? OnStart;

    public bool IsRecognitionAvailable() => true;

    public Task StartAsync(string? locale, bool preferCloud, IVoiceSpeechListener listener)
    {
        Listener = listener;
        return (OnStart ?? (l => l.OnListeningAsync()))(listener);
    }

    public Task StopAsync() { Stops++; return Task.CompletedTask; }

    public Task CancelAsync() => Task.CompletedTask;
}

/// <summary>A speaker whose speech lasts until the test ends it.</summary>
sealed class FakeSpeaker : IVoiceSpeaker
{
    public readonly List<string> Said = [];
    public TaskCompletionSource Speech = new();

    public bool IsEnabled { get; private set; } = true;
    public bool HasEngine => true;
    public void SetEnabled(bool enabled) => IsEnabled = enabled;

    public Task SpeakAsync(string text, string? locale, float volume = 1f)
    {
        Said.Add(text);
        return (Speech = new TaskCompletionSource()).Task;
    }

    public void Stop() => Speech.TrySetResult();
    public void Shutdown() => Stop();
}

sealed class FakeTones : IVoiceFeedback
{
    public readonly List<string> Played = [];
    public bool Enabled { get; set; }
    public void Listening() => Played.Add("listening");
    public void Done() => Played.Add("done");
    public void Error() => Played.Add("error");
}

/// <summary>A handler whose answers the test gives.</summary>
sealed class FakeHandler : IVoiceActionHandler
{
    public readonly List<string> Heard = [];
    public readonly List<VoiceCommand> Continued = [];
    public TaskCompletionSource<VoiceCommand> Reply = new();

    public Task<VoiceCommand> HandleAsync(string text, CancellationToken cancel) { Heard.Add(text); return Next(); }

    public Task<VoiceCommand> ContinueAsync(VoiceCommand command, CancellationToken cancel) { Continued.Add(command); return Next(); }

    /// <summary>Each call waits on its own reply, which the test then completes.</summary>
    Task<VoiceCommand> Next() => (Reply = new TaskCompletionSource<VoiceCommand>()).Task;
}

/// <summary>A session over the fakes, with its transcriber's answer left to the test.</summary>
sealed class VoiceRig
{
    public readonly FakeEngine Engine = new();
    public readonly FakeSpeaker Speaker = new();
    public readonly FakeTones Tones = new();
    public readonly FakeHandler Handler = new();
    public readonly TaskCompletionSource<string?> Transcript = new();
    public readonly VoiceSession Session;

    public VoiceRig() => Session = new VoiceSession(Engine, Speaker, Tones, new LinuxMicAuthorizer(),
        (_, _, _) => Transcript.Task, Handler, () => "en");
}
