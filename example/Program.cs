// The start: dotnet run --project example -- [--session FILE] [--crash] COMMAND_LINE...
// Opens each COMMAND_LINE as a delivered launch in the tabbed windows, with stand-in guests and host windows,
// restores the session an unclean run left behind, and prints the windows and their tabs.
using QuareFen.DockHost.Example;
using QuareFen.DockHost.Presentation;
using QuareFen.DockHost.Presentation.Session;
using QuareFen.DockHost.Stubs;
using QuareFen.Docking.Shared.Logic;

string sessionFile = "tab-session.json";
bool crash = false;
var commandLines = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--session" when i + 1 < args.Length:
            sessionFile = args[++i];
            break;
        case "--crash":
            crash = true;
            break;
        default:
            commandLines.Add(args[i]);
            break;
    }
}

new UiDispatcher().Run(async () =>
{
    var logger = new ConsoleLogger();
    var registrationService = new GuestRegistrationService();
    var manager = new TabbedWindowsManager(new StubGuestFactory(registrationService), new StubHostFactory(), registrationService, logger);
    using var session = new TabSessionController(
        new TabSessionStore(sessionFile),
        new DefaultTabContentDescriptorProvider(),
        new DefaultTabSessionRestorer(manager),
        manager,
        manager.OpenNewWindow,
        logger);
    await session.RestoreAndBeginTrackingAsync();

    var handler = new LaunchArgumentsHandler(
        manager,
        launch => new TabLaunchPlan(launch[0], Path.GetFileName(launch[0])),
        logger);
    var burst = new ShellLaunchBurst(TimeProvider.System);
    foreach (string commandLine in commandLines)
    {
        await handler.HandleAsync([commandLine], placement: burst.PlaceRedirectedLaunch());
    }

    for (int w = 0; w < manager.OpenedWindows.Count; w++)
    {
        TabsListViewModelBase window = manager.OpenedWindows[w];
        Console.WriteLine($"Window {w + 1}: {window.OpenedTabs.Count} tab(s)");
        foreach (TabContentViewModelBase tab in window.OpenedTabs)
        {
            string selected = ReferenceEquals(tab, window.SelectedTab) ? "*" : " ";
            string state = tab.IsGuestDormant ? "dormant" : "live";
            Console.WriteLine($"  {selected} {tab.Title}  command line: {tab.CommandLine}  process: {tab.GuestProcessId}  {state}");
        }
    }

    // Past the autosave debounce, so the session file holds these tabs.
    await Task.Delay(TimeSpan.FromSeconds(2));
    if (crash)
    {
        Console.WriteLine($"Ended without a graceful shutdown; {sessionFile} is restored on the next run.");
    }
    else
    {
        session.CompleteOnGracefulShutdown();
    }
});
