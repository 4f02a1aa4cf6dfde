/*
 * Checks that RollingFileLog rolls over by size and keeps a fixed number of files, and that
 * ErrorTelemetry stores a captured error on disk at once, keeping it until a later instance sends
 * it.
 */
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Kds.Tests.Cloud;
using Garvora.Platform.Linux;

namespace Garvora.Kds.Tests.Platform;

[Collection("xdg")]
public class LogAndTelemetryTests
{
    [Fact]
    public void TheLogRollsOverAtItsSizeAndKeepsOnlyItsFiles()
    {
        using var xdg = new TempXdg();
        var dir = Path.Combine(xdg.Root, "logs");
        // Each file holds at most 300 bytes and three files are kept. Twenty lines of about 50
        // bytes can't all fit, so the oldest are dropped.
        ICoreLog log = new RollingFileLog(dir, "kds", 300, 3, null);
        for (var i = 0; i < 20; i++)
        {
            log.Info("t", $"line {i:D2} " + new string('x', 40));
        }

        Assert.Equal(["kds.1.log", "kds.2.log", "kds.log"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        // Every file is non-empty and within the size limit.
        Assert.All(Directory.GetFiles(dir), f => Assert.InRange(new FileInfo(f).Length, 1, 300));
        Assert.Contains("line 19", File.ReadAllText(Path.Combine(dir, "kds.log")));
        Assert.DoesNotContain("line 19", File.ReadAllText(Path.Combine(dir, "kds.1.log")));
        Assert.DoesNotContain("line 00", string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)));
    }

    [Fact]
    public async Task AnErrorIsStoredAtOnceAndSentAtTheNextStartWhenTheBackendWasDown()
    {
        await using var cloud = await CloudEnv.StartAsync();
        var ct = TestContext.Current.CancellationToken;
        var options = LinuxTelemetry.Options(cloud.Layout, "1.2.3", () => Brands.Russia);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // The backend is down: the report stays on disk.
        await cloud.DownAsync();
        var down = new ErrorTelemetry(options, ErrorTelemetry.HttpSender(http), null, null, null);
        down.Capture(new InvalidOperationException("boom"), "test", true, "error", new Dictionary<string, string> { ["k"] = "v" });
        // With the backend down nothing is sent, and the report stays as one JSON file in the
        // pending directory.
        Assert.Equal(0, await down.SendPendingAsync(ct));
        Assert.Single(Directory.GetFiles(options.PendingDir, "*.json"));

        await cloud.UpAsync();
        // A new instance, as at the next start, sends the stored report: message, brand id and
        // fatal flag arrive, and the pending directory is emptied.
        var next = new ErrorTelemetry(options, ErrorTelemetry.HttpSender(http), null, null, null);
        Assert.Equal(1, await next.SendPendingAsync(ct));
        var json = cloud.Backend.Errors().ToJsonString();
        Assert.Contains("\"message\":\"boom\"", json);
        Assert.Contains("\"brand\":\"garvora.ru\"", json);
        Assert.Contains("\"fatal\":true", json);
        Assert.Empty(Directory.GetFiles(options.PendingDir));
    }
}
