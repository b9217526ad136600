namespace QuareFen.DockHost.Presentation;

/// <summary>
/// Creates the docking window that hosts a session's tabs.
/// </summary>
public interface IDockableHostFactory
{
    IDockableWindowHost CreateDockableHost(TabsListViewModelBase tabsListViewModel);

    /// <summary>
    /// Creates a host with an activation flag. By default the flag is ignored and the
    /// single-argument overload is used.
    /// </summary>
    IDockableWindowHost CreateDockableHost(TabsListViewModelBase tabsListViewModel, bool activate)
        => CreateDockableHost(tabsListViewModel);

    /// <summary>Returns the given tabs to the provisional window. Does nothing by default.</summary>
    void ReturnToProvisional(TabsListViewModelBase tabsListViewModel)
    {
    }
}
