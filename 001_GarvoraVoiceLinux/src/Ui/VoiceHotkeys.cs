/*
 * Binds voice actions to keys pressed in one window and drives a VoiceSession from them. Key
 * handlers are attached only while MediaButtonArbiter has granted this holder the keys, and are
 * removed on revoke or Dispose. KeyDown formats the press into a code, looks up its action and
 * runs Act. KeyUp ends a push-to-talk recording started by a tap on the same main key. _down and
 * _pttKey carry state between the two handlers.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Garvora.Voice.Linux.Ui;

/// Горячие клавиши голосового ввода — вместо глобальных хуков.
///
/// Тап ставит слушание, второй тап — конец записи. Удержание — рацию: отпускание
/// после ≥HoldThreshold завершает запись.
public sealed class VoiceHotkeys : MediaButtonArbiter.IHolder, IDisposable
{
    public static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(450);

    readonly TopLevel _window;
    readonly VoiceSession _session;
    readonly Func<IReadOnlyDictionary<string, VoiceKeyAction>> _bindings;
    readonly Func<bool> _enabled;
    readonly Func<VoiceKeyAction, bool>? _host;
    readonly Stopwatch _held = new();
    readonly HashSet<Key> _down = [];

    string? _pttKey;
    /// <summary>
    /// Guards against adding or removing the handlers twice.
    /// </summary>
    bool _granted;

    public VoiceHotkeys(TopLevel window, VoiceSession session,
        Func<IReadOnlyDictionary<string, VoiceKeyAction>> bindings, Func<bool> enabled,
        Func<VoiceKeyAction, bool>? host = null, int priority = 0)
    {
        _window = window;
        _session = session;
        _bindings = bindings;
        _enabled = enabled;
        _host = host;

        // Handlers are not attached here, only in OnGranted.
        MediaButtonArbiter.Shared.Acquire(this, priority);
    }

    public void OnGranted()
    {
        if (_granted) return;
        _granted = true;
        _window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        _window.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Bubble);
    }

    public void OnRevoked()
    {
        if (!_granted) return;
        _granted = false;
        _window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _window.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
    }

    public void Dispose()
    {
        MediaButtonArbiter.Shared.Release(this);
        OnRevoked();
    }

    /// Код вида `Ctrl+Shift+M`. Один сам по себе модификатор — не клавиша.
    public static string? Format(Key key, KeyModifiers mods)
    {
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            or Key.ImeProcessed or Key.DeadCharProcessed) return null;

        // Modifiers are always written in the order Ctrl, Shift, Alt, Win, so M with Control and
        // Shift gives Ctrl+Shift+M, which must match a binding key exactly.
        var parts = new List<string>();
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (mods.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (mods.HasFlag(KeyModifiers.Meta)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_enabled()) return;
        if (Format(e.Key, e.KeyModifiers) is not { } code) return;
        if (!_bindings().TryGetValue(code, out var action)) return;

        // Клавишу поглощаем, только если действие и правда состоялось; иначе
        // она уходит дальше, в окно.
        e.Handled = true;
        // A repeated KeyDown for a key not yet released stays handled but does not run the action
        // again.
        if (!_down.Add(e.Key)) return;
        if (!Act(action, code)) e.Handled = false;
    }

    void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Removed before the enabled check, so a key released while disabled does not block its
        // next press.
        _down.Remove(e.Key);
        if (_pttKey is null || !_enabled()) return;

        // Отпускание ищем по хвосту кода: модификаторы могут отпустить раньше
        // основной клавиши.
        var code = Format(e.Key, e.KeyModifiers) ?? e.Key.ToString();
        // With Ctrl+Shift+M pressed and Ctrl already released, KeyUp formats Shift+M, and its last
        // part M still matches.
        if (code.Split('+')[^1] != _pttKey.Split('+')[^1]) return;

        var held = _held.Elapsed;
        _pttKey = null;
        _held.Reset();

        // A hold of 450 ms or more counts as push-to-talk and stops listening on release. A
        // shorter tap leaves listening on until the next tap. _pttKey is cleared in both cases.
        if (held >= HoldThreshold && _session.State.Phase == VoicePhase.Listening)
        {
            e.Handled = true;
            _ = _session.StopListeningAsync();
        }
    }

    bool Act(VoiceKeyAction action, string key)
    {
        switch (action)
        {
            case VoiceKeyAction.Tap:
                if (_session.State.Phase == VoicePhase.Listening)
                {
                    _ = _session.StopListeningAsync();
                }
                else
                {
                    // Only a starting tap arms push-to-talk, and the hold is timed from here.
                    _pttKey = key;
                    _held.Restart();
                    _ = _session.StartListeningAsync();
                }
                return true;

            case VoiceKeyAction.Confirm:
                // Без черновика подтверждать нечего.
                if (_session.State.Phase != VoicePhase.AwaitingConfirm) return false;
                _ = _session.ConfirmAsync();
                return true;

            case VoiceKeyAction.Cancel:
                _ = _session.CancelAsync();
                return true;

            default:
                // Прочие действия сперва отдаём хозяину окна; повтор последней
                // реплики выполняем сами.
                if (_host?.Invoke(action) == true) return true;
                if (action != VoiceKeyAction.RepeatLast) return false;
                _ = _session.RepeatLastAsync();
                return true;
        }
    }
}
