namespace QuareFen.DockHost.Presentation.Session;

/// <summary>Writes a session snapshot.</summary>
public interface ITabSessionWriter
{
    void Save(TabSessionState state);
}
