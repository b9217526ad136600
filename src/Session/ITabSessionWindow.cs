namespace QuareFen.DockHost.Presentation.Session;

/// <summary>One window as the session sees it: its tabs in order.</summary>
public interface ITabSessionWindow
{
    IReadOnlyList<ITabSessionTab> Tabs { get; }
}
