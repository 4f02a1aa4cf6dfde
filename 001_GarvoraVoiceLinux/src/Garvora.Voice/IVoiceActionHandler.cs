namespace Garvora.Voice;

/// <summary>The app's side of a voice turn: it answers the words heard or typed.</summary>
public interface IVoiceActionHandler
{
    /// <summary>Works out what the words ask for; the reply is shown and spoken.</summary>
    Task<VoiceCommand> HandleAsync(string text, CancellationToken cancel);

    /// <summary>
    /// Carries on with a command after the user confirmed it (<c>NeedsConfirm</c> cleared) or picked a
    /// candidate (<c>ItemId</c>/<c>LocationId</c> set, its list cleared). A handler that never asks
    /// gets no call here, so by default the command stands as its own answer.
    /// </summary>
    Task<VoiceCommand> ContinueAsync(VoiceCommand command, CancellationToken cancel) => Task.FromResult(command);
}

/// <summary>Turns a recorded clip (base64 of the encoded audio, and its MIME type) into its words.</summary>
public delegate Task<string?> VoiceTranscriber(string base64, string mime, CancellationToken cancel);
