using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>
/// Restores a <see cref="TabSessionState"/> through an <see cref="ITabSessionRestorer"/>: every window is
/// created first, in order, then each window's tabs are restored in their persisted order.
/// </summary>
public sealed class TabSessionRebuilder
{
    private readonly ITabSessionRestorer restorer;
    private readonly ILogger logger;

    public TabSessionRebuilder(ITabSessionRestorer restorer, ILogger logger)
    {
        this.restorer = restorer ?? throw new ArgumentNullException(nameof(restorer));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<TabSessionRestoreSummary> RestoreAsync(TabSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var windowRestorers = new List<ITabSessionWindowRestorer?>(state.Windows.Count);
        for (int i = 0; i < state.Windows.Count; i++)
        {
            windowRestorers.Add(await restorer.CreateWindowAsync(isFirst: i == 0));
        }

        int windowsRestored = 0, tabsRestored = 0, tabsSkipped = 0;
        for (int i = 0; i < state.Windows.Count; i++)
        {
            List<TabHostTabState> tabs = state.Windows[i].Tabs;
            // A window the restorer declined skips all of its tabs.
            if (windowRestorers[i] is not { } windowRestorer)
            {
                tabsSkipped += tabs.Count;
                continue;
            }

            windowsRestored++;
            foreach (TabHostTabState? tab in tabs)
            {
                try
                {
                    // A null tab, or one the window restorer declines, is skipped.
                    if (tab is null || await windowRestorer.RestoreTabAsync(tab) is null)
                    {
                        tabsSkipped++;
                        continue;
                    }

                    tabsRestored++;
                }
                catch (Exception ex)
                {
                    logger.LogError($"[TabbedWindows] Restoring tab {tab!.Id:N} failed; it is skipped.", ex);
                    tabsSkipped++;
                }
            }
        }

        return new TabSessionRestoreSummary(windowsRestored, tabsRestored, tabsSkipped);
    }
}
