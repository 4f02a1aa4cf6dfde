/*
 * Reads tone output from LinuxToneFeedback.Tones as a 44-byte WAV header plus 16-bit little-endian
 * samples, checking the header fields and the silent start and end of each tone.
 */
using System.Buffers.Binary;
using Garvora.Voice.Linux.Speech;

namespace Garvora.Kds.Tests.Voice;

public class LinuxToneFeedbackTests
{
    /// <summary>
    /// Returns the i-th sample after the header, two bytes per sample.
    /// </summary>
    static short Sample(byte[] wav, int i) => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2));

    [Fact]
    public void TonesAre16kMonoWavesWithSoftEdges()
    {
        var wav = LinuxToneFeedback.Tones((880, 70));
        Assert.Equal("RIFF"u8.ToArray(), wav[..4]);
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(16000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        // 70 ms at 16000 Hz is 1120 samples, 2240 data bytes, stored at offset 40; offset 22 holds
        // the channel count and 24 the sample rate.
        Assert.Equal(1120 * 2, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(44 + 1120 * 2, wav.Length);
        // Both edges start from silence; the middle reaches the 9000 peak.
        Assert.Equal(0, Sample(wav, 0));
        Assert.Equal(0, Sample(wav, 1119));
        Assert.InRange(Enumerable.Range(0, 1120).Max(i => Sample(wav, i)), 8500, 9000);

        // Parts follow one another: 70 + 90 ms.
        Assert.Equal(44 + 160 * 16 * 2, LinuxToneFeedback.Tones((660, 70), (990, 90)).Length);
    }
}
