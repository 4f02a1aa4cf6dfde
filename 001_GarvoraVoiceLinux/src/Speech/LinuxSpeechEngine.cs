/*
 * Captures microphone PCM for one voice command at a time and hands the finished clip to a
 * listener. StartAsync opens the mic on the thread pool, and ReadLoop then appends chunks to the
 * capture buffer and reports levels. FinishAsync can be reached from StopAsync, the clip-length
 * timer or a read error; it closes the capture and delivers the encoded audio or no_speech. A
 * generation counter ties each posted callback to its session, so a cancel or restart silences
 * anything still in flight.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Voice.Linux.Audio;

namespace Garvora.Voice.Linux.Speech;
public sealed class PulseMicSource : IMicSource
{
    PulseSimple.Recording _rec;

    public PulseMicSource(PulseSimple.Recording rec) => _rec = rec;

    public static IMicSource Open(string app) =>
        new PulseMicSource(PulseSimple.Record(app, "voice command"));
    public byte[] Read() => _rec.Read();
    public void Dispose() => _rec.Dispose();
}

/// Распознавание идёт не здесь: движок только пишет PCM с микрофона и отдаёт
/// слушателю клип (до 28 с) закодированным звуком.
public sealed class LinuxSpeechEngine : IVoiceSpeechEngine
{
    public static readonly TimeSpan MaxClip = TimeSpan.FromSeconds(28);

    readonly ICoreLog _log;
    readonly Func<IMicSource> _open;
    readonly TimeSpan _maxClip;

    IVoiceSpeechListener? _listener;
    SynchronizationContext? _ui;
    Capture? _capture;
    /// <summary>
    /// Incremented by every start and cancel; posted callbacks and finishes carrying an older value
    /// are dropped.
    /// </summary>
    int _generation;
    /// <summary>
    /// True when no outcome is pending. It is set by a cancel and by the first delivery, and
    /// cleared by a start.
    /// </summary>
    bool _finished = true;
    /// <summary>
    /// The generation whose finish is under way; a second finish for it reports nothing.
    /// </summary>
    int _finishing;

    public LinuxSpeechEngine(
        ICoreLog? log = null,
        Func<IMicSource>? open = null,
        string app = "Garvora",
        TimeSpan? maxClip = null)
    {
        _log = log ?? NullCoreLog.Instance;
        _open = open ?? (() => PulseMicSource.Open(app));
        _maxClip = maxClip ?? MaxClip;
    }

    public bool IsRecognitionAvailable() => true;

    public async Task StartAsync(string? locale, bool preferCloud, IVoiceSpeechListener listener)
    {
        await CancelAsync();
        var gen = ++_generation;
        _listener = listener;
        _ui = SynchronizationContext.Current;
        _finished = false;

        IMicSource mic;
        try
        {
            mic = await Task.Run(_open);
        }
        catch (Exception ex)
        {
            // Отказ в доступе — нужно разрешение; всё прочее — микрофон недоступен.
            var code = ex is PulseException p ? p.Code : 0;
            var noAccess = code is PulseSimple.ErrAccess || ex is UnauthorizedAccessException;
            var reason = noAccess ? "need_permission" : "mic_unavailable";
            _log.Info("voice", "микрофон: " + ex.Message + " → " + reason);
            Deliver(gen, l => l.OnErrorAsync(reason));
            return;
        }

        // A cancel or a newer start ran while the mic was opening; this session is stale, so the
        // mic is released here.
        if (gen != _generation) { mic.Dispose(); return; }
        var capture = _capture = new Capture(mic);
        Post(gen, l => l.OnListeningAsync());

        // The reader runs on the thread pool because Read blocks per chunk. Closing the capture
        // cancels Stop, which cancels the timer below, so its continuation does nothing.
        capture.Reader = Task.Run(() => ReadLoop(gen, capture));
        // Потолок длины клипа: по его истечении запись завершается.
        _ = Task.Delay(_maxClip, capture.Stop.Token).ContinueWith(
            t => { if (!t.IsCanceled) Post(gen, _ => FinishAsync(gen)); },
            TaskScheduler.Default);
    }

    public Task StopAsync() => _finished ? Task.CompletedTask : FinishAsync(_generation);

    public async Task CancelAsync()
    {
        _generation++;
        _finished = true;
        if (Interlocked.Exchange(ref _capture, null) is { } c) await c.CloseAsync();
    }

    void ReadLoop(int gen, Capture c)
    {
        try
        {
            // Read blocks, so a stop request is only seen between chunks; CloseAsync waits at most
            // one second for this loop before disposing the mic.
            while (!c.Stop.IsCancellationRequested)
            {
                var chunk = c.Mic.Read();
                lock (c.Pcm) c.Pcm.Write(chunk);
                var level = Rms(chunk);
                Post(gen, l => l.OnRmsAsync(level));
            }
        }
        catch (Exception ex) when (!c.Stop.IsCancellationRequested)
        {
            // A read failure outside a stop finishes the session with the audio captured so far.
            // Errors raised after Stop, such as a Read cut short by disposal, fall to the silent
            // catch.
            _log.Warn("voice", "запись прервалась: " + ex.Message);
            Post(gen, _ => FinishAsync(gen));
        }
        catch (Exception) { /* остановка */ }
    }

    async Task FinishAsync(int gen)
    {
        if (gen != _generation || _finished) return;
        if (Interlocked.Exchange(ref _finishing, gen) == gen) return;
        // Taking the capture out keeps a later cancel from closing it again; if it is already
        // gone, pcm stays empty.
        var c = Interlocked.Exchange(ref _capture, null);
        var pcm = Array.Empty<byte>();
        if (c is not null)
        {
            await c.CloseAsync();
            // Copied under the same lock as the reader's writes, because the reader may outlive
            // CloseAsync's one-second wait.
            lock (c.Pcm) pcm = c.Pcm.ToArray();
        }
        if (WavClip.Encode(pcm) is { } enc)
            Deliver(gen, l => l.OnAudioAsync(enc.Base64, enc.Mime));
        else
            Deliver(gen, l => l.OnErrorAsync("no_speech"));
    }

    // Уровень для индикатора: RMS, 0..10.
    internal static float Rms(byte[] pcm)
    {
        if (pcm.Length < 2) return 0;
        double sum = 0;
        var n = pcm.Length / 2;
        for (var i = 0; i < n; i++)
        {
            var s = BitConverter.ToInt16(pcm, i * 2) / 32768.0;
            sum += s * s;
        }
        // Samples are scaled to -1..1, so an RMS of 0.1 shows as 4, and anything from 0.25 up is
        // capped at 10. An odd trailing byte is ignored.
        return (float)Math.Clamp(Math.Sqrt(sum / n) * 40, 0, 10);
    }

    /// Исход доставляется ровно раз, следом за ним — OnEnd.
    void Deliver(int gen, Func<IVoiceSpeechListener, Task> block) =>
        Post(gen, async l =>
        {
            if (_finished) return;
            _finished = true;
            await block(l);
            await l.OnEndAsync();
        });

    void Post(int gen, Func<IVoiceSpeechListener, Task> block)
    {
        void Run()
        {
            if (gen != _generation || _listener is not { } l) return;
            _ = RunSafe(block, l);
        }

        // Колбэки идут в контексте, из которого начали слушать.
        var ctx = _ui;
        if (ctx is not null && SynchronizationContext.Current != ctx)
            ctx.Post(_ => Run(), null);
        else
            Run();
    }

    async Task RunSafe(Func<IVoiceSpeechListener, Task> block, IVoiceSpeechListener l)
    {
        try { await block(l); }
        catch (Exception ex) { _log.Warn("voice", "колбэк распознавания", ex); }
    }

    /// <summary>
    /// State of one capture: the mic, the PCM buffer shared by the reader and the finisher under
    /// its lock, and the token that stops both the reader and the clip timer.
    /// </summary>
    sealed class Capture
    {
        public readonly IMicSource Mic;
        public readonly MemoryStream Pcm;
        public readonly CancellationTokenSource Stop;
        public Task? Reader;

        public Capture(IMicSource mic)
        {
            Mic = mic;
            Pcm = new MemoryStream();
            Stop = new CancellationTokenSource();
        }

        public async Task CloseAsync()
        {
            Stop.Cancel();
            if (Reader is { } r)
                try { await r.WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
            Mic.Dispose();
        }
    }
}
