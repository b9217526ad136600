namespace QuareFen.DockHost.Presentation;

/// <summary>A window's home screen, which shows home sections when no pinned guest does.</summary>
public interface IHomeSectionPresenter
{
    void PresentSection(string section);
}
