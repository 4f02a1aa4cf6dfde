using Garvora.Core.Support;
using Garvora.UI.Localization;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Voice;

/// <summary>
/// One voice assistant: a tap records through the speech engine, the clip goes to the transcriber, the
/// words (heard or typed) go to the action handler, and its answer is shown and spoken, with tones for
/// listening, done and error. Every change is published as a new <see cref="VoiceUiState"/>.
/// </summary>
public sealed class VoiceSession : IAsyncDisposable
{
    readonly IVoiceSpeechEngine _engine;
    readonly IVoiceSpeaker _speaker;
    readonly IVoiceFeedback _feedback;
    readonly IVoiceMicAuthorizer _mic;
    readonly VoiceTranscriber _transcribe;
    readonly IVoiceActionHandler _handler;
    readonly Func<string> _language;
    readonly ICoreLog _log;
    readonly object _gate = new();

    VoiceUiState _state;
    /// <summary>
    /// Every new turn and every cancel bumps this; the late result of an older turn (a clip, an answer,
    /// the end of speech) then changes nothing.
    /// </summary>
    int _turn;
    CancellationTokenSource _cts = new();
    string? _lastReply;
    bool _disposed;

    /// <param name="language">The language to listen and speak in; null follows the UI language.</param>
    public VoiceSession(
        IVoiceSpeechEngine engine,
        IVoiceSpeaker speaker,
        IVoiceFeedback feedback,
        IVoiceMicAuthorizer mic,
        VoiceTranscriber transcribe,
        IVoiceActionHandler handler,
        Func<string>? language = null,
        ICoreLog? log = null)
    {
        _engine = engine;
        _speaker = speaker;
        _feedback = feedback;
        _mic = mic;
        _transcribe = transcribe;
        _handler = handler;
        _language = language ?? (() => GarvoraLanguage.Current);
        _log = log ?? NullCoreLog.Instance;
        // One switch for all sound: the speaker button silences the tones too.
        _feedback.Enabled = speaker.IsEnabled;
        _state = VoiceUiState.Idle with { SpeakerEnabled = speaker.IsEnabled };
    }

    public VoiceUiState State => _state;

    /// <summary>Raised on the thread that made the change; the view hops to the UI thread itself.</summary>
    public event Action<VoiceUiState>? StateChanged;

    public async Task StartListeningAsync()
    {
        // A tap while the words are worked on waits for the answer.
        if (_disposed || _state.Phase is VoicePhase.Listening or VoicePhase.Processing) return;
        var turn = NewTurn();
        if (!await _mic.HasMicPermissionAsync()) { Fail(turn, "need_permission"); return; }
        if (!_engine.IsRecognitionAvailable()) { Fail(turn, "mic_unavailable"); return; }
        if (!Update(turn, s => VoiceUiState.Idle with { Phase = VoicePhase.Listening, SpeakerEnabled = s.SpeakerEnabled })) return;
        try
        {
            // Recognition is always the server's, from the clip; the engine only records.
            await _engine.StartAsync(_language(), true, new Listener(this, turn, _cts.Token));
        }
        catch (Exception ex)
        {
            _log.Warn("voice", "start listening", ex);
            Fail(turn, "mic_unavailable");
        }
    }

    /// <summary>Ends the recording; the clip then goes on to be transcribed.</summary>
    public async Task StopListeningAsync()
    {
        if (_state.Phase != VoicePhase.Listening) return;
        // Shown at once: the clip is encoded and sent while the spinner turns.
        Update(_turn, s => s.Phase == VoicePhase.Listening ? s with { Phase = VoicePhase.Processing, Rms = 0 } : s);
        await _engine.StopAsync();
    }

    /// <summary>Stops whatever runs. A finished answer stays shown; an unfinished turn leaves nothing.</summary>
    public async Task CancelAsync()
    {
        var turn = NewTurn();
        Update(turn, s => s.Phase is VoicePhase.Idle or VoicePhase.Speaking
            ? s with { Phase = VoicePhase.Idle, Command = null, Rms = 0 }
            : VoiceUiState.Idle with { SpeakerEnabled = s.SpeakerEnabled });
        await _engine.CancelAsync();
    }

    /// <summary>Clears the shown message.</summary>
    public void Dismiss() =>
        Update(_turn, s => s with { Message = null, IsError = false, NeedMicPermission = false });

    /// <summary>Confirms the waiting command (one with nothing to pick).</summary>
    public Task ConfirmAsync() =>
        _state is { Phase: VoicePhase.Confirming, Command: { } cmd }
            && cmd.Candidates is not { Count: > 0 } && cmd.LocationCandidates is not { Count: > 0 }
            ? ContinueAsync(cmd with { NeedsConfirm = false })
            : Task.CompletedTask;

    public Task PickCandidateAsync(string itemId) =>
        _state is { Phase: VoicePhase.Confirming, Command: { Candidates.Count: > 0 } cmd }
            ? ContinueAsync(cmd with { Candidates = null, ItemId = itemId })
            : Task.CompletedTask;

    public Task PickLocationAsync(string locationId) =>
        _state is { Phase: VoicePhase.Confirming, Command: { LocationCandidates.Count: > 0 } cmd }
            ? ContinueAsync(cmd with { LocationCandidates = null, LocationId = locationId })
            : Task.CompletedTask;

    /// <summary>Answers typed words, as if they had been said.</summary>
    public async Task SubmitTextAsync(string text)
    {
        text = text.Trim();
        if (_disposed || text.Length == 0) return;
        var wasListening = _state.Phase == VoicePhase.Listening;
        var turn = NewTurn();
        var cancel = _cts.Token;
        if (wasListening) await _engine.CancelAsync();
        await AnswerAsync(turn, text, cancel);
    }

    /// <summary>Says the last answer again.</summary>
    public Task RepeatLastAsync() => _lastReply is { } reply ? AnnounceAsync(reply) : Task.CompletedTask;

    public void SetSpeakerEnabled(bool enabled)
    {
        _speaker.SetEnabled(enabled);
        _feedback.Enabled = enabled;
        Update(_turn, s => s with
        {
            SpeakerEnabled = enabled,
            Phase = !enabled && s.Phase == VoicePhase.Speaking ? VoicePhase.Idle : s.Phase,
        });
    }

    /// <summary>
    /// Shows and says something the app has to tell. Dropped while a turn runs: it would be recorded
    /// while listening, or push out a question that waits for the user.
    /// </summary>
    public async Task AnnounceAsync(string text)
    {
        if (_disposed || string.IsNullOrWhiteSpace(text) || _state.Phase is not (VoicePhase.Idle or VoicePhase.Speaking)) return;
        await PresentAsync(NewTurn(), new VoiceCommand(text));
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        NewTurn();
        StateChanged = null;
        await _engine.CancelAsync();
        _speaker.Shutdown();
    }

    /// <summary>Starts a turn: the running one's work is cancelled and its speech cut off.</summary>
    int NewTurn()
    {
        int turn;
        lock (_gate)
        {
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            turn = ++_turn;
        }
        _speaker.Stop();
        return turn;
    }

    /// <summary>Applies a change if the turn is still current; a change that returns the same state raises nothing.</summary>
    bool Update(int turn, Func<VoiceUiState, VoiceUiState> change)
    {
        VoiceUiState next;
        lock (_gate)
        {
            if (turn != _turn) return false;
            next = change(_state);
            if (ReferenceEquals(next, _state)) return true;
            _state = next;
        }
        StateChanged?.Invoke(next);
        return true;
    }

    void Fail(int turn, string reason)
    {
        var message = reason switch
        {
            "need_permission" => VoiceStrings.NeedPermission,
            "mic_unavailable" => VoiceStrings.MicUnavailable,
            "no_speech" => VoiceStrings.NoSpeech,
            _ => VoiceStrings.Failed,
        };
        if (Update(turn, s => VoiceUiState.Idle with
        {
            SpeakerEnabled = s.SpeakerEnabled,
            Message = message,
            IsError = true,
            NeedMicPermission = reason == "need_permission",
        }))
            _feedback.Error();
    }

    async Task TranscribeAsync(int turn, string base64, string mime, CancellationToken cancel)
    {
        if (!Update(turn, s => s with { Phase = VoicePhase.Processing, Rms = 0 })) return;
        string? text;
        try
        {
            text = await _transcribe(base64, mime, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.Warn("voice", "transcription failed", ex);
            await PresentAsync(turn, new VoiceCommand(VoiceStrings.TranscribeFailed) { IsError = true });
            return;
        }
        if (string.IsNullOrWhiteSpace(text))
            Fail(turn, "no_speech");
        else
            await AnswerAsync(turn, text.Trim(), cancel);
    }

    async Task AnswerAsync(int turn, string text, CancellationToken cancel)
    {
        if (!Update(turn, s => VoiceUiState.Idle with { Phase = VoicePhase.Processing, Partial = text, SpeakerEnabled = s.SpeakerEnabled })) return;
        await RunHandlerAsync(turn, () => _handler.HandleAsync(text, cancel), cancel);
    }

    async Task ContinueAsync(VoiceCommand command)
    {
        var turn = NewTurn();
        var cancel = _cts.Token;
        // The words of the turn stay as the echo under the spinner.
        if (!Update(turn, s => s with { Phase = VoicePhase.Processing, Command = null, Message = null, IsError = false })) return;
        await RunHandlerAsync(turn, () => _handler.ContinueAsync(command, cancel), cancel);
    }

    async Task RunHandlerAsync(int turn, Func<Task<VoiceCommand>> run, CancellationToken cancel)
    {
        VoiceCommand result;
        try
        {
            result = await run();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.Warn("voice", "voice action failed", ex);
            result = new VoiceCommand(VoiceStrings.Failed) { IsError = true };
        }
        await PresentAsync(turn, result);
    }

    /// <summary>Shows the handler's answer (or its question) and reads it aloud.</summary>
    async Task PresentAsync(int turn, VoiceCommand result)
    {
        var reply = string.IsNullOrWhiteSpace(result.Reply) ? null : result.Reply;
        if (result.IsPending)
        {
            if (!Update(turn, s => s with { Phase = VoicePhase.Confirming, Command = result, Message = reply, IsError = false, Rms = 0 })) return;
            _feedback.Done();
            // The question is said but the phase stays: it waits for the user, not for the speech.
            if (reply is not null) await _speaker.SpeakAsync(reply, _language());
            return;
        }

        var speak = reply is not null && _speaker.IsEnabled && _speaker.HasEngine;
        if (!Update(turn, s => s with
        {
            Phase = speak ? VoicePhase.Speaking : VoicePhase.Idle,
            Command = null,
            Message = reply,
            IsError = result.IsError,
            Rms = 0,
        }))
            return;
        if (result.IsError) _feedback.Error(); else _feedback.Done();
        if (reply is null) return;
        _lastReply = reply;
        if (!speak) return;
        await _speaker.SpeakAsync(reply, _language());
        Update(turn, s => s.Phase == VoicePhase.Speaking ? s with { Phase = VoicePhase.Idle } : s);
    }

    /// <summary>The engine's callbacks for one turn; those of an older turn change nothing.</summary>
    sealed class Listener(VoiceSession session, int turn, CancellationToken cancel) : IVoiceSpeechListener
    {
        bool _hadOutcome;

        public Task OnListeningAsync()
        {
            if (session._turn == turn) session._feedback.Listening();
            return Task.CompletedTask;
        }

        public Task OnRmsAsync(float level)
        {
            session.Update(turn, s => s.Phase == VoicePhase.Listening ? s with { Rms = level } : s);
            return Task.CompletedTask;
        }

        public Task OnAudioAsync(string base64, string mime)
        {
            _hadOutcome = true;
            return session.TranscribeAsync(turn, base64, mime, cancel);
        }

        public Task OnErrorAsync(string reason)
        {
            _hadOutcome = true;
            session.Fail(turn, reason);
            return Task.CompletedTask;
        }

        public Task OnEndAsync()
        {
            // An end with no clip and no error leaves nothing to wait for.
            if (!_hadOutcome)
                session.Update(turn, s => s.Phase is VoicePhase.Listening or VoicePhase.Processing
                    ? VoiceUiState.Idle with { SpeakerEnabled = s.SpeakerEnabled }
                    : s);
            return Task.CompletedTask;
        }
    }
}
