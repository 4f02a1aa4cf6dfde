/*
 * Runs LinuxSpeechEngine with a scripted microphone and a listener that records every callback as
 * a short event string. Tests wait for a number of level events or for the end callback, then
 * check the order of events, the WAV clip that was delivered and that the microphone was disposed.
 */
using System.Collections.Concurrent;
using Garvora.Voice;
using Garvora.Voice.Linux.Audio;
using Garvora.Voice.Linux.Speech;

namespace Garvora.Kds.Tests.Voice;

public class LinuxSpeechEngineTests
{
    /// <summary>100 ms of a 440 Hz tone as raw 16 kHz PCM, as the microphone hands it.</summary>
    static readonly byte[] Voice = LinuxToneFeedback.Tones((440, 100))[44..];

    sealed class Mic(Func<int, byte[]> read) : IMicSource
    {
        int _reads;
        public volatile bool Disposed;

        public byte[] Read()
        {
            // The 10 ms sleep paces reads so the engine loop does not spin; each read passes its
            // index so a test can fail a chosen one.
            Thread.Sleep(10);
            return read(_reads++);
        }

        public void Dispose() => Disposed = true;
    }

    sealed class Heard : IVoiceSpeechListener
    {
        public readonly ConcurrentQueue<string> Events = new();
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume inside OnEndAsync
        /// on the engine's thread.
        /// </summary>
        public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string? Audio;

        public Task OnListeningAsync() => Add("listening");
        public Task OnRmsAsync(float level) => Add(level > 0 ? "rms" : "quiet");
        public Task OnAudioAsync(string base64, string mime) { Audio = base64; return Add("audio:" + mime); }
        public Task OnErrorAsync(string reason) => Add("error:" + reason);
        public Task OnEndAsync() { Add("end"); Ended.TrySetResult(); return Task.CompletedTask; }

        Task Add(string e) { Events.Enqueue(e); return Task.CompletedTask; }

        public async Task<string[]> UntilEnd()
        {
            // WaitAsync throws after 5 s if the end never comes, failing the test instead of
            // hanging it.
            await Ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
            return [.. Events];
        }

        public async Task Chunks(int n)
        {
            // Polls at most 200 times 10 ms, about 2 s, until n level events have arrived.
            for (var i = 0; i < 200 && Events.Count(e => e is "rms" or "quiet") < n; i++) await Task.Delay(10);
        }
    }

    [Fact]
    public async Task StopDeliversTheRecordedClipThenTheEnd()
    {
        var mic = new Mic(_ => Voice);
        var heard = new Heard();
        var engine = new LinuxSpeechEngine(open: () => mic);

        await engine.StartAsync("en", true, heard);
        await heard.Chunks(4);
        // A second stop while the first still closes the mic loses nothing.
        await Task.WhenAll(engine.StopAsync(), engine.StopAsync());
        var events = await heard.UntilEnd();

        Assert.Equal("listening", events[0]);
        Assert.Contains("rms", events);
        Assert.Equal(["audio:audio/wav", "end"], events[^2..]);
        var wav = Convert.FromBase64String(heard.Audio!);
        Assert.Equal("RIFF"u8.ToArray(), wav[..4]);
        // The sample data is a whole number of reads, so no partial chunk is appended.
        Assert.Equal(0, (wav.Length - 44) % Voice.Length);
        Assert.True(mic.Disposed);
    }

    [Theory]
    [InlineData("read fails")]
    [InlineData("length cap")]
    public async Task TheClipEndsOnItsOwnWithWhatWasHeard(string why)
    {
        var heard = new Heard();
        // With read fails, the sixth read (index 5) throws after five chunks; with length cap, the
        // 300 ms limit ends the clip after about three 100 ms chunks.
        var mic = new Mic(n => why == "read fails" && n == 5 ? throw new IOException("gone") : Voice);
        var engine = new LinuxSpeechEngine(open: () => mic, maxClip: why == "length cap" ? TimeSpan.FromMilliseconds(300) : null);

        await engine.StartAsync("en", true, heard);
        var events = await heard.UntilEnd();

        Assert.Equal(["audio:audio/wav", "end"], events[^2..]);
        Assert.True(mic.Disposed);
    }

    [Theory]
    [InlineData("denied", "need_permission")]
    [InlineData("no server", "mic_unavailable")]
    [InlineData("silent", "no_speech")]
    public async Task MicTroubleEndsWithItsReason(string trouble, string reason)
    {
        var heard = new Heard();
        // Open failures carry a PulseSimple error code that decides the reason: an access error
        // gives need_permission, a refused connection mic_unavailable.
        var engine = new LinuxSpeechEngine(open: () => trouble switch
        {
            "denied" => throw new PulseException(PulseSimple.ErrAccess, "access denied"),
            "no server" => throw new PulseException(PulseSimple.ErrConnectionRefused, "refused"),
            _ => new Mic(_ => new byte[Voice.Length]),
        });

        await engine.StartAsync("en", true, heard);
        if (trouble == "silent")
        {
            await heard.Chunks(4);
            await engine.StopAsync();
        }
        var events = await heard.UntilEnd();

        Assert.Equal(["error:" + reason, "end"], events[^2..]);
        Assert.DoesNotContain(events, e => e.StartsWith("audio"));
    }
}
