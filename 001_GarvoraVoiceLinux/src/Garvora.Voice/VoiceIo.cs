namespace Garvora.Voice;

/// <summary>Records a voice clip; recognition happens elsewhere, from the clip it delivers.</summary>
public interface IVoiceSpeechEngine
{
    bool IsRecognitionAvailable();

    /// <summary>Starts listening; the outcome comes to <paramref name="listener"/> exactly once, then its end.</summary>
    Task StartAsync(string? locale, bool preferCloud, IVoiceSpeechListener listener);

    /// <summary>Ends the recording and delivers what was heard.</summary>
    Task StopAsync();

    /// <summary>Drops the recording; nothing more is delivered.</summary>
    Task CancelAsync();
}

/// <summary>Receives what a speech engine hears.</summary>
public interface IVoiceSpeechListener
{
    Task OnListeningAsync();

    /// <summary>Input level, 0..10.</summary>
    Task OnRmsAsync(float level);

    Task OnAudioAsync(string base64, string mime);

    /// <summary>A reason code: <c>need_permission</c>, <c>mic_unavailable</c> or <c>no_speech</c>.</summary>
    Task OnErrorAsync(string reason);

    Task OnEndAsync();
}

/// <summary>Reads answers aloud.</summary>
public interface IVoiceSpeaker
{
    bool IsEnabled { get; }

    bool HasEngine { get; }

    void SetEnabled(bool enabled);

    Task SpeakAsync(string text, string? locale, float volume = 1f);

    void Stop();

    void Shutdown();
}

/// <summary>Short tones for listening, done and error.</summary>
public interface IVoiceFeedback
{
    bool Enabled { get; set; }

    void Listening();

    void Done();

    void Error();
}

/// <summary>Whether the microphone may be used.</summary>
public interface IVoiceMicAuthorizer
{
    Task<bool> HasMicPermissionAsync();
}
