/*
 * Checks that KitchenSound falls back to playing its WAV through paplay, with the event media
 * role, when the direct tone is refused. A temp directory holds a shell script named paplay that
 * records its arguments, and the injected lookup resolves only aplay and paplay there.
 */
using Garvora.Kds.Platform;

namespace Garvora.Kds.Tests.Platform;

public class KitchenSoundTests
{
    /// <summary>J8's ring: when the sound server refuses the tone, the WAV goes to the first player found,
    /// paplay with the event role.</summary>
    [Fact]
    public async Task ARefusedDirectToneFallsBackToPaplayWithTheWav()
    {
        // Runs only on Linux, since it executes a shell script and sets Unix file modes.
        if (!OperatingSystem.IsLinux()) return;
        var dir = Directory.CreateTempSubdirectory("garvora-sound-").FullName;
        var paplay = Path.Combine(dir, "paplay");
        var heard = Path.Combine(dir, "heard.txt");
        // The script writes its arguments into heard.txt, which is how the test sees the call.
        File.WriteAllText(paplay, $"#!/bin/sh\necho \"$@\" > '{heard}'\n");
        File.SetUnixFileMode(paplay, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var sound = new KitchenSound(dir, null, name => name == "aplay" || name == "paplay" ? Path.Combine(dir, name) : null, _ => false);

        sound.Beep();
        // Beep plays in the background; polls up to 5 s for the script to run.
        for (var i = 0; i < 100 && !File.Exists(heard); i++) await Task.Delay(50, TestContext.Current.CancellationToken);

        Assert.False(sound.DirectActive);
        Assert.Equal(paplay, sound.Player);
        // The role property comes before the WAV path, and the file at WavPath is a RIFF WAV
        // written to disk.
        Assert.Equal("--property=media.role=event " + sound.WavPath, File.ReadAllText(heard).Trim());
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(sound.WavPath), 0, 4));
        Directory.Delete(dir, true);
    }
}
