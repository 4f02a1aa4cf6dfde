namespace Garvora.Core.Support;

/// <summary>The log every part writes to: a tag naming the area, the message, and an optional error.</summary>
public interface ICoreLog
{
    void Info(string tag, string message);

    void Warn(string tag, string message, Exception? error = null);

    void Error(string tag, string message, Exception? error = null);
}

/// <summary>A log that drops everything, for parts started without one.</summary>
public sealed class NullCoreLog : ICoreLog
{
    public static readonly NullCoreLog Instance = new();

    public void Info(string tag, string message) { }

    public void Warn(string tag, string message, Exception? error = null) { }

    public void Error(string tag, string message, Exception? error = null) { }
}
