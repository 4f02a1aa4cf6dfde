using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Kds.Voice;
using Garvora.Voice.Linux.Speech;

namespace Garvora.Voice.Linux;

/// <summary>
/// Builds the kitchen's voice session on Linux: PulseAudio records, the backend transcribes the clip
/// for the signed-in person, the handler answers, spd-say reads the answer, tones mark each step.
/// </summary>
public static class LinuxVoice
{
    public const string TranscribePath = "/v1/voice/transcribe";

    /// <param name="app">The name PulseAudio shows for the recording.</param>
    /// <param name="speakerOn">Whether answers are read aloud (and tones played) from the start.</param>
    /// <param name="openMic">Opens the microphone; PulseAudio's default source when null.</param>
    public static VoiceSession Create(
        KdsVoiceContext context,
        IVoiceActionHandler handler,
        SessionManager sessions,
        HttpClient http,
        ICoreLog log,
        string app,
        bool speakerOn,
        Func<IMicSource>? openMic = null) =>
        new(new LinuxSpeechEngine(log, openMic, app),
            new LinuxSpeaker(log, speakerOn),
            new LinuxToneFeedback(),
            new LinuxMicAuthorizer(),
            Transcriber(context, sessions, http),
            handler,
            () => context.Language,
            log);

    /// <summary>
    /// Posts the clip, its language and the phrases the board expects to the backend. A refusal
    /// throws with the backend's message, which the session logs and shows as a failed transcription.
    /// </summary>
    internal static VoiceTranscriber Transcriber(KdsVoiceContext context, SessionManager sessions, HttpClient http) =>
        async (base64, mime, cancel) =>
        {
            var token = await sessions.CurrentIdTokenAsync(cancel)
                        ?? throw new InvalidOperationException("transcription needs a signed-in person");
            var api = sessions.Brand.ApiBase;
            if (api.Length == 0) throw new InvalidOperationException("no backend is set (GARVORA_API_BASE)");
            var body = new JsonObject
            {
                ["audio"] = base64,
                ["mime"] = mime,
                ["language"] = context.Language,
                ["phrases"] = new JsonArray(context.Phrases().Select(p => (JsonNode?)p).ToArray()),
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, api + TranscribePath) { Content = JsonContent.Create(body) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req, cancel);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"transcription refused ({(int)res.StatusCode}): {await res.Content.ReadAsStringAsync(cancel)}", null, res.StatusCode);
            var answer = await res.Content.ReadFromJsonAsync<JsonObject>(cancel);
            return answer?["text"]?.GetValue<string>();
        };
}
