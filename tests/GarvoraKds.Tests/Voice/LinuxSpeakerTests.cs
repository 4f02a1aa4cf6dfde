/*
 * Checks the spd-say arguments LinuxSpeaker builds, and that SpeakAsync runs whatever program its
 * which delegate names.
 */
using Garvora.Voice.Linux.Speech;

namespace Garvora.Kds.Tests.Voice;

public class LinuxSpeakerTests
{
    [Fact]
    public void ArgumentsCarryLanguageVolumeAndQuestionPitchBeforeTheText()
    {
        // The locale is cut to its language, and volume 0.5 maps to -i -50, which fits (0.5 - 1) ×
        // 100; text ending in a question mark adds -p 30.
        Assert.Equal(["-w", "-l", "ru", "-i", "-50", "-p", "30", "--", "Готово?"], LinuxSpeaker.Args("Готово?", "ru-RU", 0.5f));
        // Full volume leaves out -i; text starting with "-" stays text after "--".
        Assert.Equal(["-w", "-l", "en", "--", "-ready"], LinuxSpeaker.Args("-ready", "en_US.UTF-8", 1f));
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task SpeakRunsSpdSayWithThemAndNothingWhenTurnedOff()
    {
        var dir = Directory.CreateTempSubdirectory("garvora-spd");
        var got = Path.Combine(dir.FullName, "args");
        var script = Path.Combine(dir.FullName, "spd-say");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{got}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var speaker = new LinuxSpeaker(which: _ => script);

        await speaker.SpeakAsync("Order 12 is late?", "en");
        Assert.Equal(["-w", "-l", "en", "-p", "30", "--", "Order 12 is late?"], File.ReadAllLines(got));

        File.Delete(got);
        // Once disabled, SpeakAsync starts no process, so no args file appears.
        speaker.SetEnabled(false);
        await speaker.SpeakAsync("again", "en");
        Assert.False(File.Exists(got));
        dir.Delete(true);
    }
}
