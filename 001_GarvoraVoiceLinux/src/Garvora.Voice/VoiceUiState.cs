namespace Garvora.Voice;

/// <summary>What the voice bubble shows: one immutable snapshot per change of the session.</summary>
public sealed record VoiceUiState
{
    public static readonly VoiceUiState Idle = new();

    public VoicePhase Phase { get; init; } = VoicePhase.Idle;

    /// <summary>The answer, question or error to show; null shows none.</summary>
    public string? Message { get; init; }

    public bool IsError { get; init; }

    /// <summary>The microphone was refused; the view adds how to open it.</summary>
    public bool NeedMicPermission { get; init; }

    public bool SpeakerEnabled { get; init; } = true;

    /// <summary>The words heard or typed for the current turn, echoed while they are worked on.</summary>
    public string? Partial { get; init; }

    /// <summary>Input level while listening, 0..10.</summary>
    public float Rms { get; init; }

    /// <summary>The command waiting in <see cref="VoicePhase.Confirming"/>.</summary>
    public VoiceCommand? Command { get; init; }
}
