using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation;

/// <summary>Opens a delivered launch as a tab.</summary>
public sealed class LaunchArgumentsHandler
{
    private readonly WindowsListViewModelBase windows;
    private readonly Func<IReadOnlyList<string>, TabLaunchPlan> planTabLaunch;
    private readonly ILogger logger;

    /// <summary>Builds the handler over the window collection it opens launches in and the launch interpreter.</summary>
    public LaunchArgumentsHandler(WindowsListViewModelBase windows, Func<IReadOnlyList<string>, TabLaunchPlan> planTabLaunch, ILogger logger)
    {
        this.windows = windows ?? throw new ArgumentNullException(nameof(windows));
        this.planTabLaunch = planTabLaunch ?? throw new ArgumentNullException(nameof(planTabLaunch));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Opens the delivered launch as a tab. The arguments are turned into a launch plan;
    /// a plan without a command line opens nothing. Failures are logged.
    /// </summary>
    /// <param name="destination">
    /// When given, the launch is opened through it; when null, it is opened in the window collection.
    /// </param>
    /// <param name="placement">
    /// Stamped onto the delivered tab.
    /// </param>
    public async Task HandleAsync(
        IReadOnlyList<string> launchArguments,
        IDockDestination? destination = null,
        TabPlacement placement = TabPlacement.Foreground)
    {
        ArgumentNullException.ThrowIfNull(launchArguments);

        try
        {
            // An empty argument list opens nothing and never reaches the planner.
            if (launchArguments.Count > 0)
            {
                // The arguments are copied into an array first, so the planner works on its own
                // snapshot rather than the caller's list.
                var (commandLine, initialTitle, initialLoadPhase) = planTabLaunch(launchArguments.ToArray());
                // A null or empty command line from the planner means no tab is wanted, and this
                // is not treated as an error.
                if (!string.IsNullOrEmpty(commandLine))
                {
                    // A destination takes priority; the window collection is used only when none
                    // is given.
                    if (destination is not null)
                    {
                        await destination.OpenWithCommandLineAsync(commandLine, initialTitle, initialLoadPhase, placement);
                    }
                    else
                    {
                        await windows.OpenTabWithCommandLineAsync(commandLine, initialTitle, initialLoadPhase, placement);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"[TabbedWindows] Opening a tab for a delivered launch failed: {ex}");
        }
    }
}
