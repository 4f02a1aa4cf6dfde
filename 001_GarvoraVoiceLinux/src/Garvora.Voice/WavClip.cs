using System.Buffers.Binary;
using System.Text;

namespace Garvora.Voice;

/// <summary>WAV framing for 16-bit mono PCM: tones to play and recorded clips to transcribe.</summary>
public static class WavClip
{
    /// <summary>The rate the microphone records at.</summary>
    public const int Rate = 16000;

    public const string Mime = "audio/wav";

    /// <summary>A clip shorter than this (a quarter second) holds no word worth sending.</summary>
    const int MinMs = 250;

    /// <summary>A clip whose loudest sample stays under this (about -50 dBFS) is silence, e.g. a muted mic.</summary>
    const int SilentPeak = 100;

    /// <summary>A recorded clip ready to send.</summary>
    public sealed record Encoded(string Base64, string Mime);

    /// <summary>Puts the canonical 44-byte header before 16-bit mono PCM.</summary>
    public static byte[] Wrap(byte[] pcm, int rate)
    {
        var wav = new byte[44 + pcm.Length];
        var h = wav.AsSpan();
        Encoding.ASCII.GetBytes("RIFF").CopyTo(h);
        BinaryPrimitives.WriteInt32LittleEndian(h[4..], 36 + pcm.Length);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(h[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(h[20..], 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(h[22..], 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(h[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(h[28..], rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(h[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(h[34..], 16);
        Encoding.ASCII.GetBytes("data").CopyTo(h[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[40..], pcm.Length);
        pcm.CopyTo(h[44..]);
        return wav;
    }

    /// <summary>
    /// The recorded PCM as a base64 WAV; null when it is too short or silent, which the engine reports
    /// as no speech.
    /// </summary>
    public static Encoded? Encode(byte[] pcm, int rate = Rate)
    {
        var n = pcm.Length / 2;
        if (n < rate * MinMs / 1000) return null;
        var peak = 0;
        for (var i = 0; i < n && peak < SilentPeak; i++)
            peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2))));
        if (peak < SilentPeak) return null;
        // An odd trailing byte is half a sample and is dropped.
        return new Encoded(Convert.ToBase64String(Wrap(pcm[..(n * 2)], rate)), Mime);
    }
}
