using System.Buffers.Binary;
using System.Diagnostics;
using Garvora.Core.Support;
using Garvora.Kds.Tests.Board;
using Garvora.Kds.Tests.Cloud;
using Garvora.Kds.Voice;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Linux;
using Garvora.Voice.Linux.Speech;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Kds.Tests.KdsVoice;

/// <summary>A recorded clip goes from the microphone through the stand-in's recogniser to the answer.</summary>
[Collection("cloud")]
public sealed class KdsVoiceClipTests
{
    /// <summary>A microphone that hands over the recording in 100 ms chunks, then fails, which ends the clip.</summary>
    private sealed class ClipMic(byte[] pcm) : IMicSource
    {
        private int _at;

        public byte[] Read()
        {
            if (_at >= pcm.Length) throw new IOException("end of the recording");
            var chunk = pcm[_at..Math.Min(pcm.Length, _at + 3200)];
            _at += chunk.Length;
            return chunk;
        }

        public void Dispose() { }
    }

    /// <summary>The phrase as espeak-ng says it, as 16 kHz PCM like the microphone records (it speaks at 22.05 kHz).</summary>
    private static byte[] Spoken(string phrase)
    {
        var p = Process.Start(new ProcessStartInfo("espeak-ng", ["-v", "en-us", "-s", "140", "--stdout", phrase])
            { RedirectStandardOutput = true })!;
        using var wav = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(wav);
        p.WaitForExit();
        var bytes = wav.ToArray();
        var rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
        var src = bytes.AsSpan(44);
        var n = src.Length / 2;
        var outN = (int)((long)n * WavClip.Rate / rate);
        var pcm = new byte[outN * 2];
        for (var i = 0; i < outN; i++)
        {
            var x = (double)i * rate / WavClip.Rate;
            var j = (int)x;
            short a = BinaryPrimitives.ReadInt16LittleEndian(src[(j * 2)..]), b = BinaryPrimitives.ReadInt16LittleEndian(src[(Math.Min(j + 1, n - 1) * 2)..]);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(a + (b - a) * (x - j)));
        }
        return pcm;
    }

    private static async Task<VoiceUiState> Turn(KdsVoiceHost host)
    {
        await host.Session.StartListeningAsync();
        for (var i = 0; i < 300 && (host.Session.State.Phase != VoicePhase.Idle || host.Session.State.Message is null); i++)
            await Task.Delay(50);
        return host.Session.State;
    }

    /// <summary>The voice as the host builds it over a signed-in board, silent, with the recording as its microphone.</summary>
    private static KdsVoiceHost Host(BoardEnv env, byte[] pcm)
    {
        var context = new KdsVoiceContext(() => env.Board.Ui, () => GarvoraLanguage.Current);
        return new KdsVoiceHost(env.Board, h => LinuxVoice.Create(context, h, env.Auth.Sessions, env.Auth.Http,
            NullCoreLog.Instance, "Garvora KDS tests", false, () => new ClipMic(pcm)));
    }

    [Theory]
    [InlineData("order two oh one", "Order 201: 3× Borscht — Cooking.")]
    [InlineData("which orders are late", "Late orders: 1 — 201.")]
    public async Task ASpokenQuestionIsTranscribedByTheStandInAndAnswered(string said, string answer)
    {
        Assert.SkipUnless(LinuxSpeaker.Which("espeak-ng") != null, "espeak-ng is not installed");
        Assert.SkipUnless((LinuxSpeaker.Which("pocketsphinx_continuous") ?? LinuxSpeaker.Which("pocketsphinx")) != null,
            "pocketsphinx is not installed");
        GarvoraLanguage.SetOverride("en");
        await using var cloud = await CloudEnv.StartAsync();
        await using var env = await BoardEnv.StartAsync(cloud);
        await using var host = Host(env, Spoken(said));
        try
        {
            var state = await Turn(host);
            Assert.Equal(said, state.Partial);
            Assert.Equal(answer, state.Message);
            Assert.False(state.IsError);
        }
        finally
        {
            GarvoraLanguage.SetOverride(null);
        }
    }

    [Fact]
    public async Task WithoutARecogniserTheStandInRefusesAndTheAppSaysSo()
    {
        // The stand-in reads its settings from the environment too: "none" runs it with no pocketsphinx.
        Environment.SetEnvironmentVariable("recognizer", "none");
        try
        {
            await using var cloud = await CloudEnv.StartAsync();
            await using var env = await BoardEnv.StartAsync(cloud);
            await using var host = Host(env, LinuxToneFeedback.Tones((440, 600))[44..]);
            var state = await Turn(host);
            Assert.True(state.IsError);
            Assert.Equal(VoiceStrings.TranscribeFailed, state.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("recognizer", null);
        }
    }
}
