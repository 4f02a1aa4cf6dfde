using Garvora.Voice.Linux.Audio;

namespace Garvora.Voice.Linux.Speech;
/// Обратная связь слухом: короткие тона начала слушания, завершения и ошибки.
/// Тона собраны кодом: звукового фонда у Garvora нет и не нужно.
public sealed class LinuxToneFeedback : IVoiceFeedback
{
    /// <summary>
    /// The bool result of Play is never read here.
    /// </summary>
    readonly System.Func<byte[], bool> _play = wav => PulseSimple.Play(wav, "Garvora", "voice tone");

    public bool Enabled { get; set; }

    /// <summary>
    /// Each tone is built on first use and then reused.
    /// </summary>
    static readonly System.Lazy<byte[]> ListeningTone = new(
        () => Tones((880, 70)));
    static readonly System.Lazy<byte[]> DoneTone = new(
        () => Tones((660, 70), (990, 90)));
    static readonly System.Lazy<byte[]> ErrorTone = new(
        () => Tones((300, 160)));

    public void Listening() => Play(ListeningTone.Value);
    public void Done() => Play(DoneTone.Value);
    public void Error() => Play(ErrorTone.Value);

    void Play(byte[] wav)
    {
        if (!Enabled) return;
        // PulseSimple.Play blocks until the tone is drained, so it runs off the caller's thread.
        // Any exception is swallowed.
        Task.Run(() =>
        {
            try { _play(wav); } catch { }
        });
    }

    /// Огибающая до 5 мс с краёв каждого тона: без неё на стыках слышен щелчок.
    internal static byte[] Tones(params (int Hz, int Ms)[] parts)
    {
        var pcm = new List<short>();
        foreach (var (hz, ms) in parts)
        {
            // At 16 kHz, a 70 ms tone is 1120 samples.
            var n = 16 * ms; // 16 сэмплов на миллисекунду
            // The fade is a quarter of the tone, capped at 80 samples (5 ms). For 70 ms, 1120/4 =
            // 280, so the fade is 80.
            var fade = System.Math.Min(n / 4, 80);
            for (var i = 0; i < n; i++)
            {
                // The envelope rises from 0 to 1 over the fade at each edge. Max(1, …) prevents
                // division by zero when a tone has fewer than 4 samples.
                var env = System.Math.Min(1.0, System.Math.Min(i, n - 1 - i) / (double)System.Math.Max(1, fade));
                // The peak amplitude is 9000 of 32767.
                pcm.Add((short)(System.Math.Sin(2 * System.Math.PI * hz * i / 16000) * 9000 * env));
            }
        }
        var raw = new byte[pcm.Count * 2];
        for (var i = 0; i < pcm.Count; i++)
            System.BitConverter.TryWriteBytes(raw.AsSpan(i * 2), pcm[i]);
        return WavClip.Wrap(raw, 16000);
    }
}
