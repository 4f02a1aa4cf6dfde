using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Tests.Board;
using Garvora.Kds.Tests.Cloud;
using Garvora.Kds.Ui;

namespace Garvora.Kds.Tests.Ui;

/// <summary>
/// A <see cref="KdsShell"/> in a headless window over a signed-in board on the backend stand-in
/// (its seed: o-102 rush, then o-201, o-101, o-103 oldest first).
/// </summary>
internal sealed class ShellHost : IAsyncDisposable
{
    private readonly CloudEnv _cloud;
    private readonly BoardEnv _env;

    private ShellHost(CloudEnv cloud, BoardEnv env)
    {
        _cloud = cloud;
        _env = env;
        Shell = new KdsShell(Board, () => Task.CompletedTask);
        Window = new Window { Width = 1280, Height = 900, Content = Shell };
        Window.Show();
        Until(() => Find<Control>("kds-loading") == null && Cards.Count > 0);
    }

    public static async Task<ShellHost> StartAsync()
    {
        var cloud = await CloudEnv.StartAsync();
        return new ShellHost(cloud, await BoardEnv.StartAsync(cloud));
    }

    public KdsBoard Board => _env.Board;

    public CloudEnv Cloud => _cloud;

    public int Beeps => _env.Beeps;

    public KdsShell Shell { get; }

    public Window Window { get; }

    public KitchenView Kitchen => (KitchenView)Shell.Screen!;

    /// <summary>The prefs file as the next start reads it.</summary>
    public KdsPrefs SavedPrefs => new(Path.Combine(_cloud.Layout.Data.Root, "kds-prefs.json"));

    public KitchenState StateOf(string orderId, string key) =>
        Board.Ui.Tickets.Single(t => t.OrderId == orderId).Items.Single(i => i.Key == key).State;

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds (the board works on the pool).</summary>
    public static void Until(Func<bool> done, int timeoutMs = 10_000)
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

    public T? Find<T>(string testId) where T : Control => Window.Find<T>(testId);

    public void Click(string testId) => Window.Click(testId);

    /// <summary>Taps the button with the pointer, as a person does (press, then release on its middle).</summary>
    public void Tap(string testId) => Tap(Find<Button>(testId) ?? throw new InvalidOperationException("no button " + testId));

    public void Tap(Control button)
    {
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
        Window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Taps a card's ⋯ button and answers the menu it opened.</summary>
    public MenuFlyout OpenTicketMenu(string orderId)
    {
        Tap("kds-ticket-menu-" + orderId);
        return Cards.Single(c => c.Ticket!.OrderId == orderId).OpenTicketMenu!;
    }

    public void Key(Key key)
    {
        Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The order ids of the cards on the rail, in display order.</summary>
    public IReadOnlyList<TicketCardView> Cards =>
        Window.GetLogicalDescendants().OfType<RailPanel>().SingleOrDefault()?.Children.OfType<TicketCardView>().ToList() ?? [];

    public IEnumerable<string> CardIds => Cards.Select(c => c.Ticket!.OrderId);

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await _env.DisposeAsync();
        await _cloud.DisposeAsync();
    }
}

/// <summary>Finds and taps controls of a headless window by their test id.</summary>
internal static class WindowProbe
{
    /// <summary>The first control of the type, or with <paramref name="testId"/> the one carrying that id.</summary>
    public static T? Find<T>(this Window window, string? testId = null) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => testId == null || AutomationProperties.GetAutomationId(c) == testId);

    public static void Click(this Window window, string testId)
    {
        var button = window.Find<Button>(testId) ?? throw new InvalidOperationException("no button " + testId);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
