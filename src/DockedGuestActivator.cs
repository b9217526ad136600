/*
 * Searches the open windows, and each window's tabs, in order for the first tab the caller's
 * predicate accepts. TryActivate selects that tab, starts its guest without waiting, brings its
 * window forward and stops. HasGuest only reports whether any tab matches.
 */
using System.Linq;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.DockHost.Presentation;

/// <summary>Reactivates a docked guest and tells whether a matching guest is open in any window.</summary>
public sealed class DockedGuestActivator : IDockedGuestActivator
{
    private readonly WindowsListViewModelBase windows;
    private readonly ILogger logger;

    /// <summary>Builds the activator over the window collection it searches.</summary>
    public DockedGuestActivator(WindowsListViewModelBase windows, ILogger logger)
    {
        this.windows = windows ?? throw new ArgumentNullException(nameof(windows));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public bool TryActivate(Func<IDockedGuestInfo, bool> isMatch)
    {
        ArgumentNullException.ThrowIfNull(isMatch);

        foreach (TabsListViewModelBase window in windows.OpenedWindows)
        {
            foreach (TabContentViewModelBase tab in window.OpenedTabs)
            {
                if (!isMatch(tab))
                {
                    continue;
                }

                window.SelectedTab = tab;
                // The launch task is handed to Forget with the logger rather than awaited, so true
                // can be returned before the guest has started.
                window.EnsureGuestLaunchedAsync(tab).Forget(logger);
                // When HostWindow is null, the tab is still selected and true is returned.
                window.HostWindow?.Activate();
                return true;
            }
        }

        // Reached when no tab matches, including when no windows are open.
        return false;
    }

    /// <inheritdoc />
    public bool HasGuest(Func<IDockedGuestInfo, bool> isMatch)
    {
        ArgumentNullException.ThrowIfNull(isMatch);
        return windows.OpenedWindows.Any(window => window.OpenedTabs.Any(isMatch));
    }
}
