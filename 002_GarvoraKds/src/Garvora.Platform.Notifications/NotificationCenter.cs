using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Posts desktop notifications through <c>org.freedesktop.Notifications.Notify</c> on the session bus.
/// Without a session bus nothing is posted; a bus or server error reaches the caller's task.
/// </summary>
public sealed class NotificationCenter : IDisposable
{
    private readonly string _appName;
    private readonly string _desktopEntry;
    private readonly string? _address;
    private readonly ICoreLog? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // The server's id of the last notification posted under each collapse key, so the next replaces it.
    private readonly Dictionary<string, uint> _ids = new(StringComparer.Ordinal);
    private DBusConnection? _connection;

    /// <param name="appName">The name the desktop shows as the sender.</param>
    /// <param name="desktopEntry">The desktop file id without ".desktop", for the server to find the icon.</param>
    /// <param name="address">The bus address; null takes DBUS_SESSION_BUS_ADDRESS.</param>
    public NotificationCenter(string appName, string desktopEntry, ICoreLog? log = null, string? address = null)
    {
        _appName = appName;
        _desktopEntry = desktopEntry;
        _log = log;
        _address = address ?? Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
    }

    /// <summary>An icon file or theme icon name shown with each notification; empty for the server's choice.</summary>
    public string Icon { get; set; } = "";

    public async Task PostAsync(AppNotification notification)
    {
        if (string.IsNullOrEmpty(_address))
        {
            _log?.Info("notify", "нет сессионной шины — уведомление пропущено");
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var connection = _connection;
            if (connection == null)
            {
                connection = new DBusConnection(_address);
                try
                {
                    await connection.ConnectAsync().ConfigureAwait(false);
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                _connection = connection;
            }

            var replaces = notification.CollapseKey != null && _ids.TryGetValue(notification.CollapseKey, out var old) ? old : 0u;
            uint id;
            try
            {
                id = await connection.CallMethodAsync(Notify(connection, notification, replaces),
                    static (m, _) => m.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
            }
            catch (DBusConnectionClosedException)
            {
                // A bus that went away is dialled again on the next post.
                connection.Dispose();
                _connection = null;
                throw;
            }

            if (notification.CollapseKey != null)
            {
                _ids[notification.CollapseKey] = id;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private MessageBuffer Notify(DBusConnection connection, AppNotification n, uint replaces)
    {
        var hints = new Dictionary<string, VariantValue>
        {
            // Urgency 2 (critical) keeps the notification up until it is seen; 1 is normal.
            ["urgency"] = (byte)(n.High ? 2 : 1),
            ["suppress-sound"] = n.Silent,
            ["desktop-entry"] = _desktopEntry,
        };
        foreach (var (key, value) in n.Data)
        {
            hints["x-garvora-" + key] = value;
        }

        var w = connection.GetMessageWriter();
        try
        {
            w.WriteMethodCallHeader(destination: "org.freedesktop.Notifications", path: "/org/freedesktop/Notifications",
                @interface: "org.freedesktop.Notifications", member: "Notify", signature: "susssasa{sv}i");
            w.WriteString(_appName);
            w.WriteUInt32(replaces);
            w.WriteString(Icon);
            w.WriteString(n.Title);
            w.WriteString(n.Body);
            w.WriteArray(Array.Empty<string>());
            w.WriteDictionary(hints);
            // -1: the server's default timeout.
            w.WriteInt32(-1);
            return w.CreateMessage();
        }
        finally
        {
            w.Dispose();
        }
    }

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
    }
}
