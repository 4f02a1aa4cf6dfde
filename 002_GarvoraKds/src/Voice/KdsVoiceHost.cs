using System.Net.Http;

using Avalonia.Controls;
using Avalonia.Layout;

using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Strings;
using Garvora.Kds.Ui;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Linux;
using Garvora.Voice.Linux.Ui;

namespace Garvora.Kds.Voice;

/// <summary>The KDS voice runtime. It builds the voice session for the board and lays one
/// VoiceAssistantView over the shell content, with no second window. The voice hotkeys live
/// while that view is attached. Disposing it stops the hotkeys and closes the session.</summary>
public sealed class KdsVoiceHost : IKdsVoiceAttach, IAsyncDisposable
{
    /// <summary>
    /// One client shared by every host. The infinite timeout means the client never cuts off a
    /// long-running voice request itself.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>Builds the Linux voice session for the board, in the current UI language.</summary>
    public KdsVoiceHost(KdsBoard board, SessionManager sessions, ICoreLog log)
        : this(board, handler => LinuxVoice.Create(
            new KdsVoiceContext(() => board.Ui, () => GarvoraLanguage.Current), handler,
            sessions, Http, log, "Garvora KDS", true))
    {
    }

    /// <summary>The spoken vocabulary, taken from the localized strings.</summary>
    public static KdsVoiceWords Words() => new(
        KdsStrings.VoiceOrderWord,
        KdsStrings.VoiceOpenOrdersWord,
        KdsStrings.VoiceLateOrdersWord,
        KdsStrings.VoiceEmptyBoardWord,
        KdsStrings.VoiceNotFoundWord);

    internal KdsVoiceHost(KdsBoard board, Func<IVoiceActionHandler, VoiceSession> create)
    {
        VoiceSession? session = null;
        // The handler must exist before create() runs, so it reads the session through this
        // closure. An announcement made before the assignment below completes at once and says
        // nothing.
        var handler = new KdsVoiceHandler(board, Words, text => session?.AnnounceAsync(text) ?? Task.CompletedTask);
        session = create(handler);
        Session = session;
    }

    public VoiceSession Session { get; }
    private VoiceHotkeys? _hotkeys;
    private VoiceAssistantView? _view;
    internal VoiceAssistantView? View => _view;

    public Control Attach(Control content)
    {
        var view = new VoiceAssistantView(Session, content, null, HorizontalAlignment.Right);
        view.AttachedToVisualTree += (_, _) =>
        {
            // Only one hotkey set per attachment. After a detach clears it, the next attach builds
            // a fresh one.
            if (_hotkeys is null)
            {
                // The window is only reachable once the view is in the visual tree. Without one,
                // no hotkeys are bound.
                var window = TopLevel.GetTopLevel(view);
                if (window is not null)
                    _hotkeys = new VoiceHotkeys(window, Session, () => VoiceKeyBindings.Defaults, () => view.MicVisible);
            }
        };
        view.DetachedFromVisualTree += (_, _) =>
        {
            // Hotkeys live only while the view is attached, so leaving the tree unbinds them.
            _hotkeys?.Dispose();
            _hotkeys = null;
        };
        _view = view;
        return view;
    }

    public void SetAvailable(bool available)
    {
        // Does nothing before Attach has run, or when the value is unchanged.
        if (_view is null || _view.MicVisible == available) return;
        _view.MicVisible = available; // flips the mic visibility, no rebuild
    }

    public async ValueTask DisposeAsync()
    {
        // Hotkeys stop before the session closes, so no key press can reach a disposed session.
        _hotkeys?.Dispose();
        _hotkeys = null;
        await Session.DisposeAsync();
    }
}
