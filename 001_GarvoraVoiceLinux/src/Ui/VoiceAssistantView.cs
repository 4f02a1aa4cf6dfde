/*
 * Lays a round mic button and a floating card over a host control, and rebuilds the card from a
 * VoiceSession's state each time that state changes. Mic taps, card buttons, Enter in the text box
 * and Escape all call into the session to listen, submit text, confirm, pick, cancel or dismiss.
 * The session's StateChanged event feeds OnState, which calls Render. The view subscribes while it
 * is attached to the visual tree and unsubscribes on detach, and the constructor renders once up
 * front. A local _typing flag, which the session does not hold, decides whether the text entry row
 * appears in the Idle and Speaking phases.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Voice.Windows.Strings;
using Garvora.Voice.Linux.Speech;
using Spinner = Garvora.UI.Controls.Spinner;

namespace Garvora.Voice.Linux.Ui;

/// <summary>Self-contained mic + bubble laid over the given content.</summary>
public sealed class VoiceAssistantView : Grid
{
    /// <summary>
    /// Sets the mic's width and height, its corner radius (half of it, which makes a circle) and
    /// part of the card's bottom offset.
    /// </summary>
    private const double MicSize = 56;

    private readonly VoiceSession _session;
    private readonly Button _mic;
    /// <summary>The bubble + its contents; host tests read the composed state from here.</summary>
    internal Button Mic => _mic;
    internal Border Panel => _panel;
    private readonly Border _panel;
    /// <summary>
    /// Emptied and refilled on every visible Render, so no control in it outlives one render.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// A single instance kept across renders, so text typed so far survives each rebuild of the
    /// card.
    /// </summary>
    private readonly TextBox _draft = new() { MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Func<string> _snapHint;
    /// <summary>
    /// Set by the Type instead button and cleared by a mic tap in Idle, by Close and by hiding the
    /// mic.
    /// </summary>
    private bool _typing;

    /// <param name="micMargin">Mic corner margin. Null uses 20 from the bottom and from the side the mic sits on.</param>
    /// <param name="side">Which corner the bubble anchors to; must match <paramref name="micMargin"/>.</param>
    /// <param name="snapHint">Supplier of the Snap activation hint. Null reads the real one; host tests pass a stable string.</param>
    public VoiceAssistantView(VoiceSession session, Control content, Thickness? micMargin = null, HorizontalAlignment side = HorizontalAlignment.Right, Func<string>? snapHint = null)
    {
        // Side only shapes the default: Left gives (20,0,0,20) and Right gives (0,0,20,20). An
        // explicit micMargin is used exactly as passed.
        var margin = micMargin ?? (side == HorizontalAlignment.Left ? new Thickness(20, 0, 0, 20) : new Thickness(0, 0, 20, 20));
        _session = session;
        // The supplier is called on each render that shows the permission hint, not once here.
        _snapHint = snapHint ?? (() => LinuxMicAuthorizer.SnapConnectHint());
        Children.Add(content);

        _mic = new Button
        {
            Width = MicSize,
            Height = MicSize,
            Margin = margin,
            Padding = new Thickness(0),
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(MicSize / 2),
        }.Primary();
        ToolTip.SetTip(_mic, VoiceStrings.MicHint);
        _mic.Click += (_, _) => OnMicTap();
        AutomationProperties.SetName(_mic, VoiceStrings.Title);
        Children.Add(_mic);

        // With the default margin the card's bottom offset is 20 + 56 + 12 = 88, which puts it 12
        // above the top of the mic.
        _panel = new Border
        {
            Width = 380,
            MaxHeight = 460,
            Margin = new Thickness(margin.Left, 0, margin.Right, margin.Bottom + MicSize + 12),
            Padding = new Thickness(16),
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            // Hidden until something is worth saying; otherwise every visit would
            // start with a card over the POS work area.
            IsVisible = false,
            Child = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // Dynamic resource bindings make the card follow theme brush changes without a rebuild.
        _panel.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Garvora.Brand.Surface.Brush"));
        _panel.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Garvora.Brand.Border.Brush"));
        AutomationProperties.SetName(_panel, VoiceStrings.Title);
        Children.Add(_panel);

        _draft.MaxLength = 400;
        _draft.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            // Marking Enter handled stops it from reaching outer handlers. Send then ignores a
            // blank draft.
            e.Handled = true;
            Send();
        };
        AutomationProperties.SetName(_draft, VoiceStrings.TypeInstead);

        // Tunnel, not Bubble: the scroll viewer inside the card would swallow Escape.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is left alone while the card is hidden, so the host still receives it.
            if (e.Key != Key.Escape || !_panel.IsVisible)
                return;
            e.Handled = true;
            Close();
        }, RoutingStrategies.Tunnel);

        AttachedToVisualTree += (_, _) =>
        {
            // Subscribing on attach, then rendering, catches any state change that happened while
            // the view was detached.
            _session.StateChanged += OnState;
            Render(_session.State);
        };
        DetachedFromVisualTree += (_, _) => _session.StateChanged -= OnState;
        // This first render, before attach, gives the mic its glyph and tooltip from the start.
        Render(_session.State);
    }

    /// <summary>False hides the whole mic and its bubble and cancels the session.</summary>
    public bool MicVisible
    {
        get => _mic.IsVisible;
        set
        {
            // Setting true only shows the mic. The card stays hidden until the next Render.
            _mic.IsVisible = value;
            if (!value)
            {
                _typing = false;
                // The cancel task is not awaited, and the card is hidden straight away instead of
                // waiting for the state event.
                _session.CancelAsync();
                _panel.IsVisible = false;
            }
        }
    }

    private void OnState(VoiceUiState s)
    {
        // On the UI thread, the given snapshot is rendered at once. Otherwise the posted render
        // reads _session.State when it runs, so it draws the latest state rather than s.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Render(s);
            return;
        }
        Dispatcher.UIThread.Post(() => Render(_session.State));
    }

    private void OnMicTap()
    {
        // Processing, and any phase not listed, has no case, so a tap then does nothing.
        switch (_session.State.Phase)
        {
            case VoicePhase.Listening:
                _session.StopListeningAsync();
                break;
            case VoicePhase.Confirming:
            case VoicePhase.Speaking:
                _session.CancelAsync();
                break;
            case VoicePhase.Idle:
                _typing = false;
                _session.StartListeningAsync();
                break;
        }
    }

    /// <summary>
    /// Cancels, then dismisses, then renders at once from the state as it stands after those calls.
    /// Typing is cleared first, so the text row is not redrawn.
    /// </summary>
    private void Close()
    {
        _typing = false;
        _session.CancelAsync();
        _session.Dismiss();
        Render(_session.State);
    }

    private void Send()
    {
        // A draft of "  two coffees " is sent as "two coffees". A whitespace-only draft returns
        // early and is left in the box.
        var text = _draft.Text?.Trim() ?? "";
        if (text.Length == 0)
            return;
        // The box is cleared before submitting, so the typed text is not left behind after it is
        // sent.
        _draft.Text = "";
        _session.SubmitTextAsync(text);
    }

    private void Render(VoiceUiState s)
    {
        var listening = s.Phase == VoicePhase.Listening;

        // A new icon control is built on each render: a stop glyph while listening, the mic glyph
        // otherwise.
        _mic.Content = new GarvoraIcon { Glyph = listening ? Glyphs.Stop : Glyphs.Mic, FontSize = 22, Foreground = Brushes.White };
        AutomationProperties.SetName(_mic, listening ? VoiceStrings.Listening : VoiceStrings.Title);
        ToolTip.SetTip(_mic, listening ? VoiceStrings.Listening : VoiceStrings.MicHint);

        // Quiet until something is worth saying, so the work area stays usable.
        var visible = _mic.IsVisible && (_typing || s.Phase != VoicePhase.Idle || s.Message != null || s.NeedMicPermission);
        _panel.IsVisible = visible;
        if (!visible)
            return;
        _body.Children.Clear();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Closing from this button also dismisses the session, the same as Escape.
        var cancel = IconButton("\uF36A", VoiceStrings.Cancel, () => Close());
        // The click handler captures this render's SpeakerEnabled, so it always flips whatever the
        // button currently shows.
        var speaker = IconButton(
            s.SpeakerEnabled ? Glyphs.SpeakerOn : Glyphs.SpeakerOff,
            s.SpeakerEnabled ? VoiceStrings.SpeakerOn : VoiceStrings.SpeakerOff,
            () => _session.SetSpeakerEnabled(!s.SpeakerEnabled));
        // Cancel is added first and takes the far right, with the speaker to its left. The title,
        // added last, fills the remaining width.
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(speaker, Dock.Right);
        header.Children.Add(cancel);
        header.Children.Add(speaker);
        header.Children.Add(Text(VoiceStrings.Title, "Garvora.Text.Title"));
        _body.Children.Add(header);

        switch (s.Phase)
        {
            case VoicePhase.Listening:
                // The partial transcript replaces the Listening label once it has non-blank text.
                _body.Children.Add(Text(string.IsNullOrWhiteSpace(s.Partial) ? VoiceStrings.Listening : s.Partial, "Garvora.Text.Body"));
                _body.Children.Add(Level(s.Rms));
                break;
            case VoicePhase.Processing:
                {
                    // Processing owns no bubble state: the visible echo comes from
                    // Partial, which the last listen left behind.
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                    row.Children.Add(new Spinner { Width = 20, Height = 20, Margin = new Thickness(0, 0, 10, 0) });
                    row.Children.Add(Text(VoiceStrings.Processing, "Garvora.Text.Body"));
                    _body.Children.Add(row);
                    if (!string.IsNullOrWhiteSpace(s.Partial))
                        _body.Children.Add(Text($"«{s.Partial}»", "Garvora.Text.Muted"));
                    break;
                }
            // Confirming with no Command falls through to the default branch, which shows the
            // message only.
            case VoicePhase.Confirming when s.Command is { } cmd:
                if (!string.IsNullOrWhiteSpace(s.Message))
                    _body.Children.Add(Text(s.Message, "Garvora.Text.Body"));
                ConfirmBlock(cmd);
                break;
            default:
                if (s.Message is { } message)
                    _body.Children.Add(Message(message, s.IsError));
                // The hint is shown only when the supplier returns non-null. SelectableTextBlock
                // lets the user copy it.
                if (s.NeedMicPermission && _snapHint() is { } snapHint)
                    _body.Children.Add(new SelectableTextBlock { Text = snapHint, FontFamily = new FontFamily("monospace"), Margin = new Thickness(0, 6, 0, 0) });
                break;
        }

        // The text entry row appears only when idle or speaking, never during listening,
        // processing or confirmation.
        if (s.Phase is VoicePhase.Idle or VoicePhase.Speaking)
        {
            if (_typing)
            {
                var send = IconButton(Glyphs.Send, VoiceStrings.Send, () => Send());
                var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
                DockPanel.SetDock(send, Dock.Right);
                row.Children.Add(send);
                // The box is reused across renders, so it leaves the last render's row first.
                (_draft.Parent as Panel)?.Children.Remove(_draft);
                row.Children.Add(_draft);
                _body.Children.Add(row);
                // Focus is posted so that it runs after the new row is in the tree.
                Dispatcher.UIThread.Post(() => _draft.Focus());
            }
            else
            {
                // No session state changes here, so the view renders itself directly to show the
                // text row.
                var type = Button(VoiceStrings.TypeInstead, primary: false, () =>
                {
                    _typing = true;
                    Render(_session.State);
                });
                type.HorizontalAlignment = HorizontalAlignment.Left;
                type.Margin = new Thickness(0, 10, 0, 0);
                _body.Children.Add(type);
            }
        }
    }

    /// <summary>
    /// Dish candidates take precedence over location candidates, and plain confirm and cancel
    /// buttons appear only when neither list has entries.
    /// </summary>
    private void ConfirmBlock(VoiceCommand cmd)
    {
        // Multiple flavours for one spoken name: an explicit choice, never a silent first pick.
        if (cmd.Candidates is { Count: > 0 } options)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseDish, "Garvora.Text.Section"));
            foreach (var option in options)
            {
                // An option named Latte in category Drinks shows as "Latte · Drinks". A blank
                // category shows only "Latte".
                var name = string.IsNullOrWhiteSpace(option.CategoryName)
                    ? option.ItemName
                    : $"{option.ItemName} · {option.CategoryName}";
                // Each foreach iteration has its own option variable, so every button picks its
                // own item id.
                _body.Children.Add(Choice(name, () => _session.PickCandidateAsync(option.ItemId)));
            }
            // Cancel here goes only to the session. The card stays open if the resulting state
            // still warrants it.
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
            return;
        }

        // Several locations match: ask which one is meant.
        if (cmd.LocationCandidates is { Count: > 0 } locationCandidates)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseLocation, "Garvora.Text.Section"));
            foreach (var locationCandidate in locationCandidates)
                _body.Children.Add(Choice(locationCandidate.LocationName, () => _session.PickLocationAsync(locationCandidate.LocationId)));
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
            return;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var confirm = Button(VoiceStrings.Confirm, primary: true, () => _session.ConfirmAsync());
        confirm.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(confirm);
        row.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
        _body.Children.Add(row);
        // Focus is posted to Confirm so keyboard activation lands on it once it is laid out.
        Dispatcher.UIThread.Post(() => confirm.Focus());
    }

    /// <summary>
    /// Binds the property to a theme resource key and returns the target, so the call can be
    /// chained in an initializer.
    /// </summary>
    private static T Brush<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    /// <summary>
    /// Wrapped text with a small vertical margin, styled through the given text role key.
    /// </summary>
    private static TextBlock Text(string text, string role) => new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2),
    }.TextRole(role);

    /// <summary>Body text, in the danger brush for errors, announced politely to screen readers.</summary>
    private static TextBlock Message(string text, bool error)
    {
        var block = Text(text, "Garvora.Text.Body");
        if (error)
            block.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Garvora.Brand.Danger.Brush"));
        // A Polite live setting lets screen readers announce the message without interrupting.
        AutomationProperties.SetLiveSetting(block, AutomationLiveSetting.Polite);
        return block;
    }

    private static Button Button(string label, bool primary, Action onClick)
    {
        // MinHeight 44 keeps every card button at a touch-sized height.
        var button = new Button
        {
            Content = label,
            MinHeight = 44,
            Padding = new Thickness(14, 6),
            Margin = new Thickness(0, 4, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (primary)
            button.Primary();
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Full-width choice button with its label aligned left.</summary>
    private static Button Choice(string label, Action onClick)
    {
        var button = Button(label, primary: false, onClick);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }

    private static Button IconButton(string glyph, string name, Action onClick)
    {
        // Also serves as the tooltip and accessible name, since the button shows only an icon.
        var button = new Button { Content = new GarvoraIcon { Glyph = glyph }, MinWidth = 40, MinHeight = 40 }.IconButton();
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Current input level plus the 0.6 floor, so a too-quiet mic is visible.</summary>
    private static Control Level(float rms)
    {
        const float floor = 0.6f;
        const float full = 10f;
        // With full at 10, rms 0.2 is raised to 0.6, giving 0.06 and a fill of about 20.9. Rms 5
        // gives 0.5 and 174. Rms 15 is clamped to 1 and fills all 348.
        var level = Math.Clamp(Math.Max(rms, floor) / full, 0f, 1f);
        var track = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 8, 0, 4) };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Garvora.Brand.Border.Brush"));
        var fill = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 8, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 348 * level,
        };
        fill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Garvora.Brand.Brand.Brush"));
        // Track and fill share one grid cell, so the left-aligned fill is drawn over the
        // full-width track.
        return new Grid { Children = { track, fill } };
    }

    // Icon codepoints (private-use area) rendered by GarvoraIcon.
    internal static class Glyphs
    {
        public const string Mic = "\uE7FA";
        public const string Stop = "\uF72B";
        public const string SpeakerOn = "\uEB43";
        public const string SpeakerOff = "\uEB4B";
        public const string Send = "\uF69A";
    }
}
