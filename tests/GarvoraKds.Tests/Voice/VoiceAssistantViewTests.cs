/*
 * Puts VoiceAssistantView in a shown window over a VoiceRig whose parts the tests drive: the
 * engine callbacks, the transcript, the handler's reply, the speaker and the tones. After each
 * step the dispatcher's queued jobs are run so the view catches up before it is read. The tests
 * trace a spoken command from listening to the spoken answer, a typed command that asks for a pick
 * and a confirm, and a refused microphone.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.UI.Controls;
using Garvora.Voice;
using Garvora.Voice.Linux.Ui;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Kds.Tests.Voice;

public class VoiceAssistantViewTests
{
    static (Window, VoiceAssistantView, VoiceRig) Open()
    {
        var rig = new VoiceRig();
        // The snap hint text is what the permission error shows on screen.
        var view = new VoiceAssistantView(rig.Session, new Border(), snapHint: () => "snap connect kds:audio-record");
        var window = new Window { Content = view, Width = 800, Height = 600 };
        window.Show();
        return (window, view, rig);
    }

    /// <summary>
    /// Joins every text block and every string-labelled button with |, so Contains checks what the
    /// panel currently shows.
    /// </summary>
    static string Shown(VoiceAssistantView view) => string.Join("|", view.Panel.GetLogicalDescendants()
        .Select(c => c switch { TextBlock t => t.Text, Button { Content: string s } => s, _ => null })
        .Where(s => s is not null));

    static void Click(VoiceAssistantView view, string label) =>
        Click(view.Panel.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label));

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs applies the updates the click queued on the UI thread before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    static string? MicGlyph(VoiceAssistantView view) => (view.Mic.Content as GarvoraIcon)?.Glyph;

    [AvaloniaFact]
    public void ATapListensThenWorksThenShowsAndSpeaksTheAnswer()
    {
        var (_, view, rig) = Open();
        Assert.False(view.Panel.IsVisible);
        Assert.Equal(VoiceAssistantView.Glyphs.Mic, MicGlyph(view));

        // The first tap opens the panel, turns the mic glyph into stop, shows the listening text
        // and plays the listening tone.
        Click(view.Mic);
        Assert.True(view.Panel.IsVisible);
        Assert.Equal(VoiceAssistantView.Glyphs.Stop, MicGlyph(view));
        Assert.Contains(VoiceStrings.Listening, Shown(view));
        Assert.Equal(["listening"], rig.Tones.Played);

        // The second tap stops the engine; the clip then arriving moves the session to Processing
        // with a single spinner.
        Click(view.Mic);
        Assert.Equal(1, rig.Engine.Stops);
        _ = rig.Engine.Listener.OnAudioAsync("UklGRg==", "audio/wav");
        Assert.Equal(VoicePhase.Processing, rig.Session.State.Phase);
        Assert.Single(view.Panel.GetLogicalDescendants().OfType<Garvora.UI.Controls.Spinner>());

        // The transcript reaches the handler and is shown in guillemets.
        rig.Transcript.SetResult("order 12");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["order 12"], rig.Handler.Heard);
        Assert.Contains("«order 12»", Shown(view));

        // The reply is spoken and shown, and the done tone follows the listening one.
        rig.Handler.Reply.SetResult(new VoiceCommand("Order 12: soup, bread."));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(VoicePhase.Speaking, rig.Session.State.Phase);
        Assert.Equal(["Order 12: soup, bread."], rig.Speaker.Said);
        Assert.Contains("Order 12: soup, bread.", Shown(view));
        Assert.Equal(["listening", "done"], rig.Tones.Played);

        // When speech ends the session goes Idle but the panel stays open, offering the typed
        // alternative.
        rig.Speaker.Speech.SetResult();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(VoicePhase.Idle, rig.Session.State.Phase);
        Assert.True(view.Panel.IsVisible);
        Assert.Contains(VoiceStrings.TypeInstead, Shown(view));
    }

    [AvaloniaFact]
    public void TypedWordsCanAskForAPickAndAConfirm()
    {
        var (window, view, rig) = Open();
        _ = rig.Session.AnnounceAsync("Ready.");
        Click(view, VoiceStrings.TypeInstead);
        var draft = view.Panel.GetLogicalDescendants().OfType<TextBox>().Single();
        // The surrounding spaces are trimmed before the handler hears the text.
        draft.Text = "  borscht ";
        draft.Focus();
        // Enter goes to the focused draft box through the window's keyboard input.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal(["borscht"], rig.Handler.Heard);

        // Two candidates move the session to Confirming, with a button for each labelled as name ·
        // category.
        rig.Handler.Reply.SetResult(new VoiceCommand("Which one?")
        {
            Candidates = [new("7", "Borscht", "Soups"), new("8", "Borscht", "Specials")],
        });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(VoicePhase.Confirming, rig.Session.State.Phase);
        Assert.Contains(VoiceStrings.ChooseDish, Shown(view));

        // The pick is sent back as ItemId 8 in the first continuation.
        Click(view, "Borscht · Specials");
        Assert.Equal("8", rig.Handler.Continued[0].ItemId);
        rig.Handler.Reply.SetResult(new VoiceCommand("Add borscht?") { NeedsConfirm = true, ItemId = "8" });
        Dispatcher.UIThread.RunJobs();

        // Confirming sends a second continuation with NeedsConfirm cleared.
        Click(view, VoiceStrings.Confirm);
        Assert.False(rig.Handler.Continued[1].NeedsConfirm);
        rig.Handler.Reply.SetResult(new VoiceCommand("Added."));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Added.", Shown(view));
    }

    [AvaloniaFact]
    public void ARefusedMicShowsItsErrorAndHowToOpenIt()
    {
        var (_, view, rig) = Open();
        // The engine reports need_permission and then ends without ever listening.
        rig.Engine.OnStart = async l =>
        {
            await l.OnErrorAsync("need_permission");
            await l.OnEndAsync();
        };

        // The session returns to Idle and shows the permission message with the snap hint, after
        // only the error tone.
        Click(view.Mic);
        Assert.Equal(VoicePhase.Idle, rig.Session.State.Phase);
        Assert.Contains(VoiceStrings.NeedPermission, Shown(view));
        Assert.Contains("snap connect kds:audio-record", Shown(view));
        Assert.Equal(["error"], rig.Tones.Played);

        // Escape closes the card and clears the message.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(view.Panel.IsVisible);
        Assert.Null(rig.Session.State.Message);
    }
}
