/*
 * Tests F9 voice hotkeys in a headless Avalonia window: each test pairs a shown window with a
 * VoiceRig, attaches VoiceHotkeys to the rig's session, sends key presses, then checks the session
 * phase and the engine's Stops count. The cases cover tap to toggle, hold to talk, and priority
 * between two handlers on one window.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Garvora.Voice;
using Garvora.Voice.Linux.Ui;

namespace Garvora.Kds.Tests.Voice;

public class VoiceHotkeysTests
{
    /// <summary>
    /// Sends F9 down and then up unless release is false, which leaves the key held so a test can
    /// time a hold.
    /// </summary>
    static void Press(Window w, bool release = true)
    {
        w.KeyPress(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);
        if (release) Release(w);
    }

    static void Release(Window w) => w.KeyRelease(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);

    static (Window, VoiceRig) Open()
    {
        var window = new Window();
        window.Show();
        return (window, new VoiceRig());
    }

    [AvaloniaFact]
    public void ATapStartsListeningAndTheNextTapStopsIt()
    {
        var (window, rig) = Open();
        using var keys = new VoiceHotkeys(window, rig.Session, () => VoiceKeyBindings.Defaults, () => true);

        Press(window);
        // A quick release is a tap: listening goes on.
        Assert.Equal(VoicePhase.Listening, rig.Session.State.Phase);
        Assert.Equal(0, rig.Engine.Stops);

        // The second tap stops the engine once and moves the session on to Processing.
        Press(window);
        Assert.Equal(1, rig.Engine.Stops);
        Assert.Equal(VoicePhase.Processing, rig.Session.State.Phase);
    }

    [AvaloniaFact]
    public void HoldingTheKeyTalksUntilItIsLetGo()
    {
        var (window, rig) = Open();
        using var keys = new VoiceHotkeys(window, rig.Session, () => VoiceKeyBindings.Defaults, () => true);

        Press(window, release: false);
        Assert.Equal(VoicePhase.Listening, rig.Session.State.Phase);
        // Waiting 50 ms past HoldThreshold makes the release count as the end of a hold, so a
        // single press stops listening.
        Thread.Sleep(VoiceHotkeys.HoldThreshold + TimeSpan.FromMilliseconds(50));
        Release(window);
        Assert.Equal(1, rig.Engine.Stops);
    }

    [AvaloniaFact]
    public void AHigherHolderTakesTheKeysAndGivesThemBack()
    {
        var (window, low) = Open();
        var high = new VoiceRig();
        using var lowKeys = new VoiceHotkeys(window, low.Session, () => VoiceKeyBindings.Defaults, () => true);
        // While this priority 1 handler is alive, F9 reaches only the high session. Disposing it
        // at the end of the block returns the key to the low one.
        using (new VoiceHotkeys(window, high.Session, () => VoiceKeyBindings.Defaults, () => true, priority: 1))
        {
            Press(window);
            Assert.Equal(VoicePhase.Listening, high.Session.State.Phase);
            Assert.Equal(VoicePhase.Idle, low.Session.State.Phase);
        }
        Press(window);
        Assert.Equal(VoicePhase.Listening, low.Session.State.Phase);
    }
}
