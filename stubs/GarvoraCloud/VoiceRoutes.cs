// Voice route of the GarvoraCloud STAND-IN (see Program.cs). It recognises a recorded clip with Debian's
// pocketsphinx and its English model when that is installed (pocketsphinx_continuous of the 0.8
// packages, or the pocketsphinx command of newer ones); without it, or for another language, it
// answers an error. No speech service is behind it.
//
//   POST /v1/voice/transcribe  * {audio: base64 WAV (16 kHz mono 16-bit), mime, language, phrases?: [..]}
//                                -> {text} | 400 bad_audio | 422 language_unsupported | 503 recognizer_missing
//                                | 502 recognizer_failed
// The phrases are what the app expects to hear (its words and order numbers); given, they become the
// recogniser's grammar, since its general English model makes little of short, synthetic commands.

using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Cloud.StandIn;

/// <summary>Maps the transcription route onto the stand-in (one call from <see cref="CloudServer.Build"/>).</summary>
public static class VoiceRoutes
{
    private static readonly TimeSpan RecognizerLimit = TimeSpan.FromSeconds(60);

    public static void MapVoice(this WebApplication app, CloudState state)
    {
        // "--recognizer PATH" names the program; "--recognizer none" runs the stand-in as if none were installed.
        var configured = app.Configuration["recognizer"];
        app.MapPost("/v1/voice/transcribe", async (HttpContext ctx) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)
                || state.Account(state.Tokens.Validate(auth["Bearer ".Length..].Trim(), "id")) == null)
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            byte[] wav;
            try { wav = Convert.FromBase64String(Str(body, "audio") ?? ""); }
            catch (FormatException) { return Error(400, "bad_audio", "audio is not base64"); }
            if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
                return Error(400, "bad_audio", "audio must be a WAV clip");
            var language = Str(body, "language") ?? "en";
            if (!language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return Error(422, "language_unsupported", "The stand-in recognises English speech only.");
            var program = configured switch
            {
                "none" => null,
                { Length: > 0 } path => File.Exists(path) ? path : null,
                _ => Which("pocketsphinx_continuous") ?? Which("pocketsphinx"),
            };
            if (program == null)
                return Error(503, "recognizer_missing", "Speech recognition is not installed on the server (pocketsphinx).");
            var phrases = (body?["phrases"] as JsonArray)?.Select(p => p?.GetValue<string>()).OfType<string>().ToList() ?? [];
            try
            {
                return Results.Json(new JsonObject { ["text"] = await RecognizeAsync(program, wav, phrases, ctx.RequestAborted) });
            }
            catch (InvalidOperationException e)
            {
                return Error(502, "recognizer_failed", e.Message);
            }
        });
    }

    /// <summary>Runs the recogniser over the clip in a scratch folder; the words it heard, joined.</summary>
    private static async Task<string> RecognizeAsync(string program, byte[] wav, List<string> phrases, CancellationToken ct)
    {
        var dir = Directory.CreateTempSubdirectory("garvora-voice-").FullName;
        try
        {
            var clip = Path.Combine(dir, "clip.wav");
            await File.WriteAllBytesAsync(clip, wav, ct);
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            var grammar = Grammar(phrases);
            // The 0.8 tool reads one file with -infile; the newer one takes the "single" command.
            var legacy = Path.GetFileName(program) != "pocketsphinx";
            if (legacy) { info.ArgumentList.Add("-infile"); info.ArgumentList.Add(clip); info.ArgumentList.Add("-logfn"); info.ArgumentList.Add("/dev/null"); }
            if (grammar != null)
            {
                var file = Path.Combine(dir, "phrases.gram");
                await File.WriteAllTextAsync(file, grammar, ct);
                info.ArgumentList.Add("-jsgf");
                info.ArgumentList.Add(file);
            }
            if (!legacy) { info.ArgumentList.Add("single"); info.ArgumentList.Add(clip); }

            using var p = Process.Start(info) ?? throw new InvalidOperationException("could not start " + program);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(RecognizerLimit);
            var stdout = p.StandardOutput.ReadToEndAsync(limit.Token);
            var stderr = p.StandardError.ReadToEndAsync(limit.Token);
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                p.Kill(true);
                throw new InvalidOperationException("recognition took too long or was abandoned");
            }
            var output = await stdout;
            if (p.ExitCode != 0)
                throw new InvalidOperationException($"{Path.GetFileName(program)} exit {p.ExitCode}: {Tail(await stderr)}");
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The newer tool prints one JSON object per utterance with its words in "t".
            try
            {
                var words = legacy ? lines : lines.Select(l => (JsonNode.Parse(l) as JsonObject)?["t"]?.GetValue<string>() ?? "");
                return string.Join(' ', words.Where(w => w.Length > 0));
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new InvalidOperationException($"{Path.GetFileName(program)} answered what isn't JSON: {e.Message}");
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A JSGF grammar over the expected phrases (digits spelt out as English words, read as a whole
    /// number or digit by digit), any of them in a row; null when no phrase has a usable word.
    /// </summary>
    internal static string? Grammar(IEnumerable<string> phrases)
    {
        var alternatives = new SortedSet<string>(StringComparer.Ordinal) { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "oh" };
        var any = false;
        foreach (var phrase in phrases)
        {
            var words = new List<string>();
            foreach (var token in Tokens(phrase.ToLowerInvariant()))
                if (char.IsAsciiDigit(token[0]))
                {
                    if (int.TryParse(token, out var n) && n < 1_000_000) words.Add(NumberWords(n));
                }
                else if (token.All(char.IsAsciiLetterLower))
                    words.Add(token);
            if (words.Count == 0) continue;
            alternatives.Add(string.Join(' ', words));
            any = true;
        }
        return any ? "#JSGF V1.0;\ngrammar phrases;\npublic <said> = <phrase>+;\n<phrase> = " + string.Join(" | ", alternatives) + ";\n" : null;
    }

    private static IEnumerable<string> Tokens(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.Append(' '))
        {
            // A run of digits or a run of letters is one token; anything else separates.
            if (sb.Length > 0 && (char.IsAsciiDigit(c) != char.IsAsciiDigit(sb[0]) || !char.IsAsciiLetterOrDigit(c)))
            {
                yield return sb.ToString();
                sb.Clear();
            }
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
        }
    }

    private static readonly string[] Small =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve",
        "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];

    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>A number as said in US English without "and": 101 -> "one hundred one".</summary>
    internal static string NumberWords(int n)
    {
        if (n < 20) return Small[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Small[n % 10] : "");
        if (n < 1000) return Small[n / 100] + " hundred" + (n % 100 > 0 ? " " + NumberWords(n % 100) : "");
        return NumberWords(n / 1000) + " thousand" + (n % 1000 > 0 ? " " + NumberWords(n % 1000) : "");
    }

    private static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    private static string Tail(string s) => s.Length > 300 ? s[^300..].Trim() : s.Trim();

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = code, ["message"] = message }, statusCode: status);

    private static string? Str(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
