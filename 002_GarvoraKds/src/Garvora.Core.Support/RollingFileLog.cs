using System.Globalization;
using System.Text;

namespace Garvora.Core.Support;

/// <summary>
/// A log written to <c>DIR/NAME.log</c>. When the next line would take the file past the size limit
/// the files roll: NAME.log becomes NAME.1.log, NAME.1.log becomes NAME.2.log and so on, and only
/// <c>keep</c> files in all stay (the current one included).
/// </summary>
public sealed class RollingFileLog : ICoreLog
{
    private readonly Lock _gate = new();
    private readonly string _dir;
    private readonly string _name;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly TextWriter? _echo;

    /// <param name="echo">Where each line is also written (a console in a dev run); null for none.</param>
    public RollingFileLog(string dir, string name, long maxBytes, int keep, TextWriter? echo)
    {
        _dir = dir;
        _name = name;
        _maxBytes = Math.Max(1, maxBytes);
        _keep = Math.Max(1, keep);
        _echo = echo;
        Directory.CreateDirectory(dir);
    }

    public void Info(string tag, string message) => Write("INFO", tag, message, null);

    public void Warn(string tag, string message, Exception? error = null) => Write("WARN", tag, message, error);

    public void Error(string tag, string message, Exception? error = null) => Write("ERROR", tag, message, error);

    private void Write(string level, string tag, string message, Exception? error)
    {
        var line = new StringBuilder()
            .Append(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
            .Append(' ').Append(level).Append(" [").Append(tag).Append("] ").Append(message);
        if (error != null)
        {
            line.Append('\n').Append(error);
        }

        line.Append('\n');
        var text = line.ToString();
        var bytes = Encoding.UTF8.GetByteCount(text);

        lock (_gate)
        {
            // A log must never take the app down: a failed write is dropped.
            try
            {
                var current = new FileInfo(FileAt(0));
                if (current.Exists && current.Length > 0 && current.Length + bytes > _maxBytes)
                {
                    Roll();
                }

                File.AppendAllText(FileAt(0), text, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            _echo?.Write(text);
        }
    }

    private void Roll()
    {
        // The oldest file falls off the end, then each moves one place up.
        File.Delete(FileAt(_keep - 1));
        for (var i = _keep - 2; i >= 0; i--)
        {
            if (File.Exists(FileAt(i)))
            {
                File.Move(FileAt(i), FileAt(i + 1), true);
            }
        }
    }

    private string FileAt(int index) =>
        Path.Combine(_dir, index == 0 ? _name + ".log" : $"{_name}.{index}.log");
}
