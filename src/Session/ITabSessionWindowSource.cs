namespace QuareFen.DockHost.Presentation.Session;

/// <summary>The windows a session snapshot is built from, in order.</summary>
public interface ITabSessionWindowSource
{
    IReadOnlyList<ITabSessionWindow> Windows { get; }
}
