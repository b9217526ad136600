/*
 * Checks how launch arguments become tabs: LaunchArgumentsHandler runs the arguments through a
 * planning delegate into a TabLaunchPlan and opens it in the manager's windows or in a given
 * destination, while ShellLaunchBurst picks foreground or background placement from how far apart
 * launches come on an injected clock. The handler tests run inside Harness.Run, so their windows
 * live on a UI context and logged errors land in Harness.Errors.
 */
using Microsoft.Extensions.Time.Testing;
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Tests;

public class LaunchTests
{
    [Fact]
    public void HandlerOpensAPlannedLaunchInTheWindowsOrThroughADestination() => Harness.Run(async h =>
    {
        var first = h.Manager.AddNewWindow();
        var second = h.Manager.AddNewWindow();
        // The plan echoes the first argument as the command line and fixes the title to "T", so
        // the assertions can tell which plan each tab came from.
        var handler = new LaunchArgumentsHandler(h.Manager, args => new TabLaunchPlan(args[0], "T", TabLoadPhase.Unknown), h);

        await handler.HandleAsync(["a.txt"]);
        await handler.HandleAsync(["b.txt"], second, TabPlacement.Background);

        // The launch with no destination lands live in the first window; the one sent to second
        // with Background opens there dormant, carrying the plan's title.
        var a = Assert.Single(first.OpenedTabs);
        Assert.Equal(("a.txt", TabLoadPhase.Unknown, false), (a.CommandLine, a.LoadPhase, a.IsGuestDormant));
        var b = Assert.Single(second.OpenedTabs);
        Assert.Equal(("b.txt", "T", true), (b.CommandLine, b.Title, b.IsGuestDormant));
    });

    [Fact]
    public void HandlerOpensNothingForAnEmptyLaunchAndLogsFailures() => Harness.Run(async h =>
    {
        var window = h.Manager.AddNewWindow();
        // Counts planner calls to show that an empty argument list never reaches the planner.
        var planned = 0;
        var handler = new LaunchArgumentsHandler(h.Manager, args =>
        {
            planned++;
            return args[0] == "fail" ? throw new IOException("unreadable") : new TabLaunchPlan("", "T");
        }, h);

        // Empty arguments skip planning, and a plan with an empty command line opens no tab;
        // neither counts as an error, so planned ends at 1 and Errors stays empty.
        await handler.HandleAsync([]);
        await handler.HandleAsync(["empty plan"]);
        Assert.Equal(1, planned);
        Assert.Empty(window.OpenedTabs);
        Assert.Empty(h.Errors);

        // HandleAsync does not rethrow the planner's exception; its message is expected in the
        // single logged error.
        await handler.HandleAsync(["fail"]);
        Assert.Contains("unreadable", Assert.Single(h.Errors));
    });

    [Fact]
    public void BurstPlacesLaunchesUnderASecondApartInTheBackground()
    {
        // FakeTimeProvider moves time in exact steps, so no real waiting is needed.
        var clock = new FakeTimeProvider();
        var burst = new ShellLaunchBurst(clock);

        // Trace: the first launch is foreground, one 0.6 s later is background, one 1.1 s after
        // that is foreground again, and a redirect 0.5 s after a recorded startup launch is
        // background.
        var first = burst.PlaceRedirectedLaunch();
        clock.Advance(TimeSpan.FromSeconds(0.6));
        var second = burst.PlaceRedirectedLaunch();
        clock.Advance(TimeSpan.FromSeconds(1.1));
        var third = burst.PlaceRedirectedLaunch();
        clock.Advance(TimeSpan.FromSeconds(5));
        burst.RecordStartupLaunch();
        clock.Advance(TimeSpan.FromSeconds(0.5));
        var afterStartup = burst.PlaceRedirectedLaunch();

        Assert.Equal(
            [TabPlacement.Foreground, TabPlacement.Background, TabPlacement.Foreground, TabPlacement.Background],
            [first, second, third, afterStartup]);
    }
}
