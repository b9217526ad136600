namespace QuareFen.DockHost.Presentation.Session;

/// <summary>Windows that report when the session they make up has changed.</summary>
public interface ITabSessionChangeSource : ITabSessionWindowSource
{
    event EventHandler SessionChanged;
}
