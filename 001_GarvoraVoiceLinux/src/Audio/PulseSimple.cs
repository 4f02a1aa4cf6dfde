/*
 * Wraps the blocking libpulse-simple API for two jobs: playing a WAV byte array to its end and
 * streaming 16-bit mono PCM from the microphone. Both paths take the server from Server, open a
 * pa_simple handle and free it once: Play does so in a finally block and recordings do so in
 * Recording.Dispose. Play reports failure as false, while Record and Recording.Read throw
 * PulseException with the libpulse error code.
 */
using System.Runtime.InteropServices;

namespace Garvora.Voice.Linux.Audio;
/// libpulse-simple — звук Linux Garvora в обе стороны: воспроизведение сигналов
/// и запись 16 кГц s16le для распознавания.
///
/// Под Snap адрес сервера задаётся явно (см. Server), иначе libpulse выбирает
/// его сама по PULSE_SERVER или по умолчанию.
public static class PulseSimple
{
    const string Lib = "libpulse-simple.so.0";
    const int StreamPlayback = 1;
    const int StreamRecord = 2;
    const int SampleS16Le = 3;

    /// <summary>
    /// Null until Available is first read. The probe result, success or failure, is then cached, so
    /// a missing library is not looked up again.
    /// </summary>
    static bool? _loaded;

    public static bool Available => _loaded ??=
        NativeLibrary.TryLoad(Lib, typeof(PulseSimple).Assembly, null, out _);

    /// Сервер под Snap: сокет pulse/native в каталоге над $XDG_RUNTIME_DIR.
    /// null — PULSE_SERVER уже задан, не Snap, либо путь не вывести.
    public static string? Server(Func<string, string?>? env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        if (env("PULSE_SERVER") is { Length: > 0 }) return null;
        if (env("SNAP_NAME") is not { Length: > 0 } || env("XDG_RUNTIME_DIR") is not { Length: > 0 } x)
            return null;
        // The socket sits next to the Snap runtime directory. For
        // XDG_RUNTIME_DIR=/run/user/N/snap.x/ the slash is trimmed, the parent is /run/user/N, and
        // the result is unix:/run/user/N/pulse/native.
        return Path.GetDirectoryName(x.TrimEnd('/')) is { } h
            ? "unix:" + Path.Combine(h, "pulse", "native")
            : null;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr pa_simple_new(string? server, string name, int dir, string? dev,
        string streamName, ref SampleSpec ss, IntPtr map, ref BufferAttr attr, out int error);

    /// <summary>
    /// Declares the same native entry point with an IntPtr buffer-attribute argument, so Play can
    /// pass a null pointer and get the server's defaults.
    /// </summary>
    [DllImport(Lib, EntryPoint = "pa_simple_new", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr pa_simple_new_default(string? server, string name, int dir, string? dev,
        string streamName, ref SampleSpec ss, IntPtr map, IntPtr attr, out int error);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern int pa_simple_write(IntPtr s, byte[] data, nuint bytes, out int error);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern int pa_simple_read(IntPtr s, byte[] data, nuint bytes, out int error);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern int pa_simple_drain(IntPtr s, out int error);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern void pa_simple_free(IntPtr s);

    /// <summary>
    /// libpulse reads PULSE_PROP_* from the native environment, which Environment's setter does
    /// not reach.
    /// </summary>
    [DllImport("libc.so.6", CallingConvention = CallingConvention.Cdecl)]
    static extern int setenv(string name, string value, int overwrite);

    [StructLayout(LayoutKind.Sequential)]
    struct SampleSpec
    {
        public int Format;
        public uint Rate;
        public byte Channels;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BufferAttr
    {
        public uint MaxLength;
        public uint TLength;
        public uint PreBuf;
        public uint MinReq;
        public uint FragSize;
    }

    /// <summary>
    /// These error codes are carried in PulseException.Code; the speech engine treats ErrAccess as
    /// a missing permission.
    /// </summary>
    public const int ErrAccess = 1;
    public const int ErrConnectionRefused = 6;

    /// true — доиграно; исключений нет, ошибки дают false.
    /// Роль потока по умолчанию — `event`.
    public static bool Play(byte[] wav, string app, string stream, string role = "event")
    {
        if (!Available || wav.Length <= 44) return false; // пустой WAV: 0 сэмплов
        SetRole(role);
        // Rate and channel count come from byte offsets 24 and 22 of the WAV header. The sample
        // format is always s16le, so the data must be 16-bit PCM.
        var ss = new SampleSpec
        {
            Format = SampleS16Le,
            Rate = BitConverter.ToUInt32(wav, 24),
            Channels = (byte)BitConverter.ToInt16(wav, 22),
        };
        var h = pa_simple_new_default(Server(), app, StreamPlayback, null, stream, ref ss,
            IntPtr.Zero, IntPtr.Zero, out var e);
        if (h == IntPtr.Zero) return false;
        try
        {
            var raw = wav[44..]; // данные после 44-байтного заголовка WAV
            // Write blocks until the data is queued and drain blocks until it has played, so Play
            // returns only after the sound ends. If the write fails, the drain is skipped.
            return pa_simple_write(h, raw, (nuint)raw.Length, out e) == 0 &&
                pa_simple_drain(h, out e) == 0;
        }
        finally { pa_simple_free(h); }
    }

    /// <summary>
    /// Sets the role only when no value exists yet, so a user-supplied value, or else the first
    /// role used, stays for the whole process. Both the managed and the native environment receive
    /// it.
    /// </summary>
    static void SetRole(string role)
    {
        const string key = "PULSE_PROP_media.role";
        if (Environment.GetEnvironmentVariable(key) is null)
        {
            Environment.SetEnvironmentVariable(key, role);
            setenv(key, role, 0);
        }
    }

    /// Открыть запись: чанки берутся блокирующим Read().
    public static Recording Record(string app, string stream, int rate = 16000, int chunkMs = 100)
    {
        if (!Available) throw new PulseException(-1, Lib + " не найдена (пакет libpulse0)");
        // Bytes per chunk at two bytes per sample: 16000 Hz and 100 ms give 16000 * 2 * 100 / 1000
        // = 3200.
        var chunk = rate * 2 * chunkMs / 1000; // s16 mono
        var ss = new SampleSpec { Format = SampleS16Le, Rate = (uint)rate, Channels = 1 };
        // uint.MaxValue — значение сервера по умолчанию; задаём только размер
        // фрагмента записи, равный чанку.
        var attr = new BufferAttr { MaxLength = uint.MaxValue, TLength = uint.MaxValue,
            PreBuf = uint.MaxValue, MinReq = uint.MaxValue, FragSize = (uint)chunk };
        var h = pa_simple_new(Server(), app, StreamRecord, null, stream, ref ss, IntPtr.Zero,
            ref attr, out var e);
        return h == IntPtr.Zero
            ? throw new PulseException(e, "pa_simple_new(record): " + e)
            : new Recording(h, chunk);
    }

    /// <summary>
    /// Owns one record handle. Read blocks until a full chunk has arrived and returns a copy of the
    /// reused buffer, so earlier chunks stay intact.
    /// </summary>
    public sealed class Recording : IDisposable
    {
        readonly byte[] _buf;
        IntPtr _s;

        internal Recording(IntPtr s, int chunk)
        {
            _s = s;
            _buf = new byte[chunk];
        }

        public byte[] Read()
        {
            if (_s == IntPtr.Zero) throw new ObjectDisposedException(nameof(Recording));
            return pa_simple_read(_s, _buf, (nuint)_buf.Length, out var e) != 0
                ? throw new PulseException(e, "pa_simple_read: " + e)
                : (byte[])_buf.Clone();
        }

        public void Dispose()
        {
            // Swapping in zero frees the handle at most once, even on repeated or concurrent
            // Dispose calls, and makes later Read calls throw ObjectDisposedException.
            var s = Interlocked.Exchange(ref _s, IntPtr.Zero);
            if (s != IntPtr.Zero) pa_simple_free(s);
        }
    }
}

/// <summary>
/// Code holds the libpulse error value, or -1 when the library itself could not be loaded.
/// </summary>
public sealed class PulseException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
