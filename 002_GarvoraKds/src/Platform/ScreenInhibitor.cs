/*
 * Keeps the screen from blanking by taking an inhibit cookie from a session D-Bus service. It
 * tries the freedesktop ScreenSaver interface first and falls back to the GNOME session manager if
 * that call gets a D-Bus error reply. SetAsync is the single entry point: it routes to
 * InhibitAsync or ReleaseAsync and turns any exception into a warning, so callers never see a
 * failure. The connection is opened lazily and reused. The cookie and the name of the granting
 * service are kept so that release goes to the same service.
 */
using System;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Kds.Platform;

/// <summary>
/// Не даёт экрану гаснуть, пока открыт КДС (он весит открытым на кухне).
/// Может быть D-Bus недоступен — не падает, просто не запрещает.
/// </summary>
public sealed class ScreenInhibitor : IAsyncDisposable
{
    /// <summary>
    /// Passed by ref so the lambda writes the body into Call's own writer.
    /// </summary>
    private delegate void BodyWriter(ref MessageWriter w);
    private readonly ICoreLog? _log;
    private readonly string? _address;
    private DBusConnection? _c;
    /// <summary>
    /// Non-null exactly while an inhibit is held; both Via and ReleaseAsync key on it.
    /// </summary>
    private uint? _cookie;
    private string? _via;

    // один и тот же Inhibit на оба пути: у KDE сигнатура (ss), у GNOME (susu)
    public ScreenInhibitor(ICoreLog? log = null, string? address = null)
    {
        _log = log;
        // With no explicit address and no DBUS_SESSION_BUS_ADDRESS, this stays null and
        // InhibitAsync returns without doing anything.
        _address = address ?? Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
    }

    /// <summary>"screensaver" / "gnome-session" — какой сервер дал запрет; пусто, пока запрета нет.</summary>
    public string? Via => _cookie is not null ? _via : null;

    public async Task SetAsync(bool on, string reason = "Kitchen display is open")
    {
        try { if (on) await InhibitAsync(reason).ConfigureAwait(false); else await ReleaseAsync().ConfigureAwait(false); }
        catch (Exception e) { _log?.Warn("screen", $"запрет простоя экрана: {e.Message}"); }
    }

    private async Task InhibitAsync(string reason)
    {
        // A repeated SetAsync(true) is a no-op while a cookie is held, so at most one inhibit is
        // taken at a time.
        if (_cookie is not null || string.IsNullOrEmpty(_address)) return;
        var c = _c ??= new DBusConnection(_address);
        await c.ConnectAsync().ConfigureAwait(false);

        try
        {
            var cookie = await Call(c, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver",
                "org.freedesktop.ScreenSaver", "Inhibit", "ss",
                (ref MessageWriter w) => { w.WriteString("garvora-kds"); w.WriteString(reason); }).ConfigureAwait(false);
            _cookie = cookie; _via = "screensaver";
        }
        catch (DBusErrorReplyException e)
        {
            // Only a D-Bus error reply triggers the fallback; other exceptions, such as a failed
            // connect, go straight to the catch in SetAsync.
            _log?.Info("screen", $"org.freedesktop.ScreenSaver нет ({e.ErrorName}) — пробую org.gnome.SessionManager");
            var cookie = await Call(c, "org.gnome.SessionManager", "/org/gnome/SessionManager",
                "org.gnome.SessionManager", "Inhibit", "susu",
                (ref MessageWriter w) => { w.WriteString("garvora-kds"); w.WriteUInt32(0); w.WriteString(reason); w.WriteUInt32(12); }).ConfigureAwait(false);
            _cookie = cookie; _via = "gnome-session";
        }
        _log?.Info("screen", $"экран не гаснет: {_via} cookie={_cookie}");
    }

    private async Task ReleaseAsync()
    {
        if (_c is not { } c || _cookie is not { } cookie) return;
        // Cleared before the call, so if UnInhibit throws, the state still reads as released and a
        // later SetAsync(true) requests a new cookie.
        _cookie = null;
        // Any other _via goes to GNOME, whose method is spelled Uninhibit with a lower-case i.
        if (_via == "screensaver")
            await Call(c, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver",
                "org.freedesktop.ScreenSaver", "UnInhibit", "u", (ref MessageWriter w) => w.WriteUInt32(cookie),
                expectReply: false).ConfigureAwait(false);
        else
            await Call(c, "org.gnome.SessionManager", "/org/gnome/SessionManager",
                "org.gnome.SessionManager", "Uninhibit", "u", (ref MessageWriter w) => w.WriteUInt32(cookie),
                expectReply: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one method call, sends it, and returns the uint32 read from the reply body, which is
    /// the inhibit cookie.
    /// </summary>
    private static async Task<uint> Call(DBusConnection c, string dest, string path, string iface, string member,
                                         string sig, BodyWriter body, bool expectReply = true)
    {
        MessageBuffer m;
        var w = c.GetMessageWriter();
        try
        {
            w.WriteMethodCallHeader(destination: dest, path: path, @interface: iface, member: member, signature: sig);
            body(ref w);
            m = w.CreateMessage();
        }
        finally
        {
            // The writer is disposed even if writing the header or body throws.
            w.Dispose();
        }
        // Release calls return 0, which is ignored.
        if (!expectReply) { await c.CallMethodAsync(m).ConfigureAwait(false); return 0; }
        return await c.CallMethodAsync(m, static (msg, _) => msg.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Releases through SetAsync so a failure is logged rather than thrown before the
        // connection is dropped.
        await SetAsync(false).ConfigureAwait(false);
        _c?.Dispose();
        _c = null;
    }
}
