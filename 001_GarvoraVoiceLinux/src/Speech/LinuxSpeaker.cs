/*
 * Speaks text by running spd-say, which is looked up once on PATH at construction, with arguments
 * built by Args. Only one utterance is tracked, in _speaking. SpeakAsync stops the previous
 * utterance, then starts and awaits a new process. Stop kills the child and also asks
 * speech-dispatcher to halt playback. Errors are logged rather than thrown.
 */
using System.Diagnostics;
using System.Globalization;
using Garvora.Core.Support;

namespace Garvora.Voice.Linux.Speech;
/// Речь — spd-say (speech-dispatcher). Один процесс за раз: новая реплика
/// обрывает прежнюю.
public sealed class LinuxSpeaker : IVoiceSpeaker
{
    readonly ICoreLog _log;
    readonly string? _spdSay;
    /// <summary>
    /// Process of the current utterance; Stop clears it, which tells SpeakAsync that its process
    /// was cut off.
    /// </summary>
    Process? _speaking;

    public LinuxSpeaker(ICoreLog? log = null, bool enabled = true, Func<string, string?>? which = null)
    {
        _log = log ?? NullCoreLog.Instance;
        IsEnabled = enabled;
        _spdSay = (which ?? Which)("spd-say");
    }

    public bool IsEnabled { get; private set; }
    public bool HasEngine => _spdSay is not null;

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (!enabled) Stop();
    }

    /// Вопрос — текст, что кончается на «?» (в том числе полноширинный): его
    /// произносим с повышенным тоном.
    internal static bool IsQuestion(string text) =>
        text.TrimEnd() is { Length: > 0 } t && (t.EndsWith('?') || t.EndsWith('？'));

    internal static List<string> Args(string text, string? locale, float volume)
    {
        var a = new List<string> { "-w", "-l", DictationLocale.Language(locale) };
        // Volume 0..1 becomes a negative offset from full volume: 0.5 gives -50, and 1 gives 0,
        // which adds no option. Values outside the range are clamped first.
        var gain = (int)Math.Round((Math.Clamp(volume, 0f, 1f) - 1f) * 100f);
        if (gain != 0) a.AddRange(["-i", gain.ToString(CultureInfo.InvariantCulture)]);
        if (IsQuestion(text)) a.AddRange(["-p", "30"]);
        // Marks the end of options, so text that starts with a dash is passed as text.
        a.Add("--");
        a.Add(text);
        return a;
    }

    public async Task SpeakAsync(string text, string? locale, float volume = 1f)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(text) || _spdSay is not { } say) return;
        Stop();
        try
        {
            var info = new ProcessStartInfo(say)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in Args(text, locale, volume)) info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            if (p is null) return;
            _speaking = p;
            await p.WaitForExitAsync();
            // A process killed by Stop no longer matches _speaking, so its exit code is not
            // logged.
            if (p.ExitCode != 0 && ReferenceEquals(_speaking, p))
            {
                _log.Info("voice", $"spd-say {p.ExitCode}: {(await p.StandardError.ReadToEndAsync()).Trim()}");
            }
        }
        catch (Exception ex)
        {
            _log.Warn("voice", "синтез речи: " + ex.Message);
        }
    }

    public void Stop()
    {
        // Taking the process out first means two Stop calls never kill the same one. Any error,
        // such as a process already gone, is swallowed.
        var p = Interlocked.Exchange(ref _speaking, null);
        if (p is null) return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill();
                // Обрыв самого spd-say реплику не глушит — её договорит
                // speech-dispatcher; `-S` останавливает воспроизведение.
                if (_spdSay is { } say)
                    Process.Start(new ProcessStartInfo(say, "-S") { UseShellExecute = false })?.Dispose();
            }
        }
        catch { }
    }

    public void Shutdown() => Stop();

    public static string? Which(string name)
    {
        // Returns the first existing file across the PATH entries in order. Empty entries are
        // skipped, and /usr/bin:/bin is used when PATH is unset.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin")
            .Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}
