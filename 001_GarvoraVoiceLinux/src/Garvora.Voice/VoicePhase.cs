namespace Garvora.Voice;

/// <summary>Where a voice turn stands; the view and the hotkeys act on it.</summary>
public enum VoicePhase
{
    Idle,
    Listening,
    /// <summary>The clip is being transcribed or the words are being answered.</summary>
    Processing,
    /// <summary>A command waits for a confirm or a pick (<see cref="VoiceUiState.Command"/>).</summary>
    Confirming,
    /// <summary>The hotkeys' name for <see cref="Confirming"/>: the same phase.</summary>
    AwaitingConfirm = Confirming,
    /// <summary>The answer is being read aloud.</summary>
    Speaking,
}
