/*
 * Checks that ToneWav.Build writes a mono 16-bit PCM WAV whose header sizes agree with its sample
 * data, and that WithVolume scales only the samples while copying the 44-byte header unchanged.
 * Offsets follow the canonical WAV layout: channels at 22, sample rate at 24, RIFF size at 4, data
 * length at 40.
 */
using System.Buffers.Binary;
using System.Text;
using Garvora.Kds.Logic;

namespace Garvora.Kds.Tests.Logic;

public class ToneWavTests
{
    [Fact]
    public void BuildsAMonoPcmWaveWhoseSizesMatchItsSamples()
    {
        var wav = ToneWav.Build();
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(22050, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        // 150 + 50 + 150 ms at 22050 Hz: 3307 + 1102 + 3307 samples of two bytes.
        var dataLen = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40));
        // 150 ms at 22050 Hz is 3307.5 samples and 50 ms is 1102.5, each truncated, so 3307 + 1102
        // + 3307 = 7716 samples, or 15432 bytes.
        Assert.Equal(7716 * 2, dataLen);
        // The RIFF size counts everything after its own 8-byte lead: 36 header bytes plus the
        // data. The file length (next assertion) is 44 plus the data.
        Assert.Equal(36 + dataLen, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal(44 + dataLen, wav.Length);
    }

    [Fact]
    public void TheVolumeScalesTheSamplesAndLeavesTheHeader()
    {
        var wav = ToneWav.Build();
        var half = ToneWav.WithVolume(wav, 50);
        Assert.Equal(wav.AsSpan(0, 44).ToArray(), half.AsSpan(0, 44).ToArray());
        // Picks the sample with the largest magnitude, so the halving check runs on a value that a
        // wrong scale can't leave unchanged, as it could with a zero sample.
        var loudest = Enumerable.Range(0, (wav.Length - 44) / 2).MaxBy(i => Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + 2 * i))));
        // At 50 the sample equals the original under C# integer division, which truncates toward
        // zero.
        Assert.Equal(BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + 2 * loudest)) / 2, BinaryPrimitives.ReadInt16LittleEndian(half.AsSpan(44 + 2 * loudest)));
        // Volume 0 zeroes every data byte.
        Assert.All(ToneWav.WithVolume(wav, 0).Skip(44), b => Assert.Equal(0, b));
    }
}
