namespace QuareFen.DockHost.Presentation.Session;

/// <summary>A saved window: its tabs in order.</summary>
public sealed class TabHostWindowState
{
    public List<TabHostTabState> Tabs { get; set; } = [];
}
