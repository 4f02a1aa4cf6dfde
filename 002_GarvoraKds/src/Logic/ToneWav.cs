using System.Buffers.Binary;

namespace Garvora.Kds.Logic;

/// <summary>Сигнал кухни: восходящее двухтоновое «бип-бип».</summary>
public static class ToneWav
{
    public static byte[] Build()
    {
        // Ноты: (частота Гц, длительность мс); 0 Гц — пауза.
        (double Hz, int Ms)[] notes = [(1000, 150), (0, 50), (1320, 150)];
        var pcm = new List<short>();

        foreach (var (hz, ms) in notes)
        {
            // The tone is 22050 Hz mono, and integer division truncates. 150 ms gives 3307 samples
            // and 50 ms gives 1102, so 7716 in total.
            var n = 22050 * ms / 1000;

            for (var i = 0; i < n; i++)
            {
                // Огибающая 8 мс на входе и выходе, чтобы не было щелчков.
                var env = Math.Min(1, Math.Min(i, n - i) / 176.4);
                // The 0.8 amplitude keeps the samples below the short range after scaling.
                var v = hz == 0 ? 0 : Math.Sin((2 * Math.PI * hz * i) / 22050) * env * 0.8;
                pcm.Add((short)(v * 32767));
            }
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Each 16-bit sample takes 2 bytes, so 7716 samples give 15432 bytes.
        var dataLen = pcm.Count * 2;

        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 36 header bytes plus the data.
        writer.Write(36 + dataLen);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(22050);
        // The byte rate is 22050 × 1 channel × 2 bytes = 44100.
        writer.Write(44100);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataLen);
        foreach (var s in pcm)
        {
            writer.Write(s);
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>The same 16-bit WAV with its samples scaled to <paramref name="percent"/> (the sound panel's volume).</summary>
    public static byte[] WithVolume(byte[] wav, int percent)
    {
        var scaled = (byte[])wav.Clone();
        for (var i = 44; i + 1 < scaled.Length; i += 2)
        {
            BinaryPrimitives.WriteInt16LittleEndian(scaled.AsSpan(i), (short)(BinaryPrimitives.ReadInt16LittleEndian(scaled.AsSpan(i)) * Math.Clamp(percent, 0, 100) / 100));
        }

        return scaled;
    }
}
