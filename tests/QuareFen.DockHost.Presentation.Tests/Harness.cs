using System.Collections.Concurrent;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.DockHost.Stubs;
using QuareFen.Docking.Shared.Logic;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareFen.DockHost.Presentation.Tests;

/// <summary>The program's pieces joined as the shell joins them, with the stand-ins, on a UI context.</summary>
internal sealed class Harness : ILogger
{
    private Harness()
    {
        Guests = new StubGuestFactory(Registration);
        Manager = new TabbedWindowsManager(Guests, new StubHostFactory(), Registration, this);
    }

    public GuestRegistrationService Registration { get; } = new();

    public StubGuestFactory Guests { get; }

    public TabbedWindowsManager Manager { get; }

    public ConcurrentQueue<string> Errors { get; } = new();

    /// <summary>Runs <paramref name="test"/> on a fresh UI context with a fresh harness built on it.</summary>
    public static void Run(Func<Harness, Task> test) => new UiDispatcher().Run(() => test(new Harness()));

    /// <summary>Waits, pumping the UI context, until <paramref name="condition"/> holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(5);
        }
    }

    public StubGuest GuestOf(TabContentViewModelBase tab)
        => Guests.Guests.Single(guest => guest.Request.Token == tab.Id.ToString("N"));

    /// <summary>Opens a window with a live tab per command line.</summary>
    public async Task<(TabsListViewModelBase Window, TabContentViewModelBase[] Tabs)> OpenWindow(params string[] commandLines)
    {
        var window = Manager.AddNewWindow();
        var tabs = new List<TabContentViewModelBase>();
        foreach (var commandLine in commandLines)
            tabs.Add(await window.OpenTabWithCommandLineAsync(commandLine));
        return (window, tabs.ToArray());
    }

    public void LogDebug(string message) { }

    public void LogInfo(string message) { }

    public void LogWarn(string message) { }

    public void LogError(string message) => Errors.Enqueue(message);

    public void LogError(string message, Exception exception) => Errors.Enqueue(message);
}
