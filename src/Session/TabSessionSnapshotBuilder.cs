namespace QuareFen.DockHost.Presentation.Session;

/// <summary>
/// Builds a <see cref="TabSessionState"/> from the live windows: windows and tabs in their order,
/// each tab the descriptor provider declines left out, and a window left with no tab left out too.
/// </summary>
public sealed class TabSessionSnapshotBuilder
{
    private readonly ITabSessionWindowSource windows;
    private readonly ITabContentDescriptorProvider descriptorProvider;

    public TabSessionSnapshotBuilder(ITabSessionWindowSource windows, ITabContentDescriptorProvider descriptorProvider)
    {
        this.windows = windows ?? throw new ArgumentNullException(nameof(windows));
        this.descriptorProvider = descriptorProvider ?? throw new ArgumentNullException(nameof(descriptorProvider));
    }

    public TabSessionState Build()
    {
        var state = new TabSessionState();
        foreach (ITabSessionWindow window in windows.Windows)
        {
            var windowState = new TabHostWindowState();
            foreach (ITabSessionTab tab in window.Tabs)
            {
                if (!descriptorProvider.TryDescribe(tab, out TabContentDescriptor descriptor))
                {
                    continue;
                }

                windowState.Tabs.Add(new TabHostTabState
                {
                    Id = tab.Id,
                    ContentKey = tab.ContentKey,
                    Title = tab.Title,
                    CommandLine = tab.CommandLine,
                    LastProcessId = tab.GuestProcessId,
                    LoadPhase = tab.LoadPhase,
                    IsDirty = descriptor.IsDirty,
                });
            }

            if (windowState.Tabs.Count > 0)
            {
                state.Windows.Add(windowState);
            }
        }

        return state;
    }
}
