using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Repo;
using Garvora.Kds.Ui;
using Garvora.Sync;

namespace Garvora.Kds.Tests.Ui;

/// <summary>
/// A <see cref="KdsShell"/> in a headless window over a real <see cref="KdsBoard"/> that reads the
/// given orders document from memory and journals its writes to a temporary folder.
/// </summary>
internal sealed class ShellHost : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-views-").FullName;

    public ShellHost(JsonObject orders, KdsMode mode = KdsMode.Kitchen)
    {
        Prefs = new KdsPrefs(Path.Combine(_dir, "kds-prefs.json")) { Mode = mode };
        var sessions = new SessionManager(new FileSecretStore(Path.Combine(_dir, "secrets")), new HttpClient(), NullCoreLog.Instance);
        var deps = new KdsBoardDeps
        {
            Sink = new SyncSignals(new SyncJournal(Path.Combine(_dir, "journal")), sessions, () => DateTimeOffset.UtcNow),
            Prefs = Prefs,
            Socket = new KdsLiveSocket(() => "http://127.0.0.1:9", _ => Task.FromResult<string?>(null), 60_000, NullCoreLog.Instance),
            MySub = () => Task.FromResult<string?>("cook-1"),
            CloudWsEnabled = () => false,
        };
        var location = new KdsLocation("loc-1", "Main hall", [new KdsBoardStation("grill", "Grill", "loc-1")]);
        Board = new KdsBoard(deps, new KdsBoardSources(
            _ => Task.FromResult(orders),
            _ => Task.FromResult<IReadOnlyList<KdsLocation>>([location]),
            _ => Task.FromResult(new JsonObject { ["items"] = new JsonArray() }),
            _ => Task.FromResult(new JsonObject())));
        Shell = new KdsShell(Board, () => Task.CompletedTask);
        Window = new Window { Width = 1280, Height = 900, Content = Shell };
        Window.Show();
        Until(() => !Board.Ui.Loading && Find<Control>("kds-loading") == null && Find<Control>("expo-loading") == null);
    }

    public KdsPrefs Prefs { get; }

    public KdsBoard Board { get; }

    public KdsShell Shell { get; }

    public Window Window { get; }

    public KitchenView Kitchen => (KitchenView)Shell.Screen!;

    /// <summary>An order document line: <c>{id, name, state}</c>.</summary>
    public static JsonObject Item(string id, string name, string state = "queued") =>
        new() { ["id"] = id, ["name"] = name, ["state"] = state };

    /// <summary>An open order in the kitchen, created <paramref name="agoMin"/> minutes ago.</summary>
    public static JsonObject Order(string id, string number, int agoMin, params JsonObject[] items) => new()
    {
        ["id"] = id,
        ["number"] = number,
        ["locationId"] = "loc-1",
        ["createdAtMs"] = DateTimeOffset.UtcNow.AddMinutes(-agoMin).ToUnixTimeMilliseconds(),
        ["items"] = new JsonArray(items),
    };

    public static JsonObject Doc(params JsonObject[] orders) => new() { ["version"] = 1, ["orders"] = new JsonArray(orders) };

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds (the board loads on the pool).</summary>
    public static void Until(Func<bool> done, int timeoutMs = 5000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            if (Environment.TickCount64 > end) throw new TimeoutException("the shell never got there");
            Thread.Sleep(10);
        }
    }

    public T? Find<T>(string testId) where T : Control =>
        Window.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == testId);

    public void Click(string testId)
    {
        var button = Find<Button>(testId) ?? throw new InvalidOperationException("no button " + testId);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public void Key(Key key)
    {
        Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The cards on the rail, in display order.</summary>
    public IReadOnlyList<TicketCardView> Cards =>
        Window.GetLogicalDescendants().OfType<RailPanel>().SingleOrDefault()?.Children.OfType<TicketCardView>().ToList() ?? [];

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await Board.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
