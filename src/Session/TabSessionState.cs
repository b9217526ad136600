namespace QuareFen.DockHost.Presentation.Session;

/// <summary>A saved tab session: its windows in order.</summary>
public sealed class TabSessionState
{
    public List<TabHostWindowState> Windows { get; set; } = [];
}
