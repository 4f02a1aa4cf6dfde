namespace Garvora.Voice;

/// <summary>What a voice hotkey does.</summary>
public enum VoiceKeyAction
{
    /// <summary>Starts listening, or ends it; held, it is push-to-talk.</summary>
    Tap,
    Confirm,
    Cancel,
    RepeatLast,
}

/// <summary>Voice hotkeys, keyed by the code <c>VoiceHotkeys.Format</c> gives (e.g. "Ctrl+F9").</summary>
public static class VoiceKeyBindings
{
    /// <summary>
    /// Function keys and the headset's play button: none of them is one of the board's own keys
    /// (digits, arrows, letters, Enter, Space, Escape).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, VoiceKeyAction> Defaults = new Dictionary<string, VoiceKeyAction>
    {
        ["F9"] = VoiceKeyAction.Tap,
        ["MediaPlayPause"] = VoiceKeyAction.Tap,
        ["Shift+F9"] = VoiceKeyAction.Confirm,
        ["Ctrl+F9"] = VoiceKeyAction.Cancel,
        ["F10"] = VoiceKeyAction.RepeatLast,
    };
}
