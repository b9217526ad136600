// Stand-in for the shell's desktop windows: creates a recording host per window view model.
using QuareFen.DockHost.Presentation;

namespace QuareFen.DockHost.Stubs;

/// <summary>Creates <see cref="StubHost"/> windows.</summary>
public sealed class StubHostFactory : IDockableHostFactory
{
    public IDockableWindowHost CreateDockableHost(TabsListViewModelBase tabsListViewModel)
    {
        ArgumentNullException.ThrowIfNull(tabsListViewModel);
        return new StubHost();
    }
}
