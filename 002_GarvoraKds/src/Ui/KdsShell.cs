using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Kds;
using Garvora.Core.Net;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;

namespace Garvora.Kds.Ui;

/// <summary>
/// The KDS screen: mode switch (kitchen⇄expo), the one-second clock, direct-key
/// handling, appearance, settings, confirm dialogs, sign-out.
/// Only a renderer over <see cref="KdsBoard"/> — the board stays alive across both modes.
/// </summary>
public sealed class KdsShell : Grid
{
    private readonly KdsBoard _board;
    private readonly Func<Task> _signOut;
    private readonly IKdsVoiceAttach? _voice;
    private readonly ContentControl _screen = new() { Focusable = false };
    private readonly ContentControl _toast = new() { Focusable = false, IsHitTestVisible = false };
    private readonly ContentControl _dialog = new() { Focusable = false };
    private readonly Rectangle _dim = new() { Fill = Brushes.Black, IsHitTestVisible = false, Opacity = 0 };
    private readonly DispatcherTimer _clock;
    private KitchenView? _kitchen;
    private ExpoView? _expo;
    private bool _renderQueued;
    private KdsPalette _palette = KdsPalette.Of(KdsAppearance.Default);
    private KdsSettings? _lastSettings;

    public KdsShell(KdsBoard board, Func<Task> signOut, IKdsVoiceAttach? voice = null)
    {
        _board = board;
        _signOut = signOut;
        _voice = voice;
        // Child order is paint order: the screen at the bottom, then toast, then dialog, with the
        // dim layer last so it darkens dialogs too.
        Children.Add(voice?.Attach(_screen) ?? _screen);
        Children.Add(_toast);
        Children.Add(_dialog);
        Children.Add(_dim);
        Focusable = true;

        // Board changes can arrive in bursts; QueueRender folds them into one render per
        // dispatcher pass.
        board.Changed += _ => QueueRender();
        board.SocketStateChanged += _ => QueueRender(); // the live-connection chip lives in both views

        // 1 s: the views' timers.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
        // The first render waits for Loaded, and focus goes to the shell so direct keys work
        // straight away.
        Loaded += (_, _) =>
        {
            _clock.Start();
            Render();
            Focus();
        };
        // Stopping here keeps a detached shell from ticking views that are no longer shown.
        Unloaded += (_, _) => _clock.Stop();

        // Direct keys (standalone KDS). Tunnel so a focused button doesn't swallow them.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);

        // The whole screen is one focus trap: nothing in it is meant to take
        // focus. A button left focused swallows arrows/Enter as its own
        // navigation, so once the operator has tapped one, direct keys die
        // until focus moves by hand. Pull focus back to the shell after a tap
        // that leaves a button holding it (Post: the press must finish first
        // or its Button.Focus() would steal focus back right away).
        AddHandler(PointerReleasedEvent, (_, _) => ReclaimFocus(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // A closing menu hands the focus back to the button that opened it: taken back likewise.
        AddHandler(GotFocusEvent, (_, e) => { if (e.OldFocusedElement is MenuItem) ReclaimFocus(); }, handledEventsToo: true);
    }

    /// <summary>
    /// Null while the shell is not attached to a top level.
    /// </summary>
    private IInputElement? FocusedElement => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

    /// <summary>Put focus back on the shell when a button still holds it — unless a dialog is up.</summary>
    private void ReclaimFocus()
    {
        if (DialogOpen) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Checked again inside the post because a tap can open a dialog before this runs.
            if (!DialogOpen && FocusedElement is ToggleButton or Button) Focus();
            // A button that the tap's own render replaced took the focus with it: nothing holds it then.
            else if (!DialogOpen && FocusedElement is null) Focus();
        }, DispatcherPriority.Input);
    }

    // ─── derived state ──────────────────────────────────────────────────────

    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public WsState SocketState => _board.SocketState;

    public event Action<KdsPalette>? PaletteChanged;
    public event Action<KdsSettings>? SettingsChanged;

    /// <summary>The screen under the chrome — what a probe surface hosts (child cards reparent it).</summary>
    internal Control? Screen => _screen.Content as Control;

    // ─── rendering ──────────────────────────────────────────────────────────

    private void QueueRender()
    {
        // Any number of requests before the posted render runs produce one render.
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before Render so a change raised during the render queues a fresh pass.
            _renderQueued = false;
            Render();
        }, DispatcherPriority.Render);
    }

    private void Render()
    {
        var ui = _board.Ui;
        var p = KdsPalette.Of(ui.Appearance);
        // PaletteChanged fires only when the palette actually differs, not on every render.
        if (p != _palette)
        {
            _palette = p;
            PaletteChanged?.Invoke(p);
        }

        Background = Kit.Brush(p.Bg);

        // The dim opacity is recomputed only when settings change. Brightness 0.6 gives (1 − 0.6)
        // × 0.85 = 0.34; 0 is clamped to 0.05 and gives 0.8075, the darkest; 1 gives 0.
        if (ui.Settings != _lastSettings)
        {
            _lastSettings = ui.Settings;
            SettingsChanged?.Invoke(ui.Settings);
            // Negative brightness ⇒ no dim.
            _dim.Opacity = ui.Settings.Brightness < 0 ? 0 : (1 - Math.Clamp(ui.Settings.Brightness, 0.05, 1)) * 0.85;
        }

        var now = NowMs;
        _voice?.SetAvailable(ui.Mode != KdsMode.Expo);

        if (ui.Mode == KdsMode.Expo)
        {
            // Dropping the other view means it is rebuilt fresh on return and Tick reaches only
            // the visible view.
            _kitchen = null;
            _expo ??= new ExpoView(this, _board);
            // Content is only reassigned when it differs, so the view is not reparented on every
            // render.
            if (!ReferenceEquals(_screen.Content, _expo)) _screen.Content = _expo;
            _expo.Render(ui, p, now);
        }
        else
        {
            _expo = null;
            _kitchen ??= new KitchenView(this, _board);
            if (!ReferenceEquals(_screen.Content, _kitchen)) _screen.Content = _kitchen;
            _kitchen.Render(ui, p, now);
        }

        _toast.Content = ui.Toast == null ? null
            : ui.Mode == KdsMode.Expo ? Chrome.Toast(ui.Toast, p.SurfaceAlt, p.TextPrimary)
              // Kitchen: the shift's one loud moment keeps red/white so it reads from across the room.
              : Chrome.Toast(ui.Toast, p.Red, Colors.White);
        // A menu that this render closed hands the focus to its button, which the render removed: nothing holds it then.
        ReclaimFocus();
    }

    private void Tick()
    {
        var now = NowMs;
        _kitchen?.Tick(now);
        _expo?.Tick(now);
    }

    // ─── actions ────────────────────────────────────────────────────────────

    /// <summary>A serious change (cook/recall/remake/restart/void/settings/sign-out): confirm → act → back to the keypad.</summary>
    public void Confirm(string title, string message, string confirmLabel, Color confirmColor, string testId,
        Action onConfirm)
    {
        // The dialog closes before onConfirm runs, so an action that opens another Confirm is not
        // wiped out.
        _dialog.Content = Chrome.ConfirmOverlay(_palette, title, message, confirmLabel, confirmColor, testId, () =>
        {
            CloseDialog();
            onConfirm();
        }, CloseDialog);
    }

    /// <summary>True while a confirm dialog is up — keys then go to the dialog, not the views.</summary>
    public bool DialogOpen => _dialog.Content != null;

    private void CloseDialog()
    {
        _dialog.Content = null;
        // Focus returns to the shell so keypad keys reach the views again.
        Focus();
    }

    public void ConfirmSignOut() => Confirm(KdsStrings.SignOutConfirm, KdsStrings.SignOutConfirmHint, KdsStrings.SignOut,
        _palette.Red, "kds-signout-confirm", () => _signOut());

    /// <summary>The station-set sheet from the toolbar chip: a pick runs the station on that set
    /// (null: all stations); Cancel, the scrim or Escape just close it.</summary>
    public void OpenStationSetSheet(KdsSetSwitch sw) =>
        _dialog.Content = Chrome.StationSetSheet(_palette, sw, setId =>
        {
            // Closed before the switch, as in Confirm, so keys reach the views again at once.
            CloseDialog();
            _board.SwitchStationSet(setId);
        }, CloseDialog);

    // ─── keys ───────────────────────────────────────────────────────────────

    /// <summary>Keys a focused control uses for its own navigation or activation.</summary>
    private static readonly HashSet<Key> NavigationKeys =
    [
        Key.Left, Key.Right, Key.Up, Key.Down, Key.Tab, Key.Enter, Key.Space, Key.Home, Key.End
    ];

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // While a dialog is up, every key except Escape is left unhandled for the dialog's own
        // buttons.
        if (DialogOpen)
        {
            // Escape dismisses the dialog.
            if (e.Key == Key.Escape)
            {
                CloseDialog();
                e.Handled = true;
            }
            return;
        }

        // A navigation key pressed while a control (not the shell) holds focus
        // is that control's — the keypad stands down rather than double-dispatching.
        // Anything with a modifier stands down too.
        if (e.KeyModifiers != KeyModifiers.None) return;
        // Keys typed into a text box (the voice card's, the stop-list search) are its text; Escape still closes.
        if (FocusedElement is TextBox && e.Key != Key.Escape) return;
        // Shell focus, or no focus at all, lets navigation keys through to the views.
        if (!ReferenceEquals(FocusedElement, this) && FocusedElement != null && NavigationKeys.Contains(e.Key)) return;

        // The active view handles the key.
        var handled = _kitchen?.HandleKey(e.Key) ?? _expo?.HandleKey(e.Key) ?? false;
        if (handled) e.Handled = true;
        // The voice card lies below the shell, off the route of a key the shell holds: Escape goes on to it.
        else if (e.Key == Key.Escape && e.Source == this && Children[0] != _screen)
            Children[0].RaiseEvent(new KeyEventArgs { RoutedEvent = KeyDownEvent, Key = Key.Escape });
        // Escape can close the panel or card whose box held the keys: they come back to the shell.
        if (e.Key == Key.Escape) ReclaimFocus();
    }
}
