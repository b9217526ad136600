namespace QuareFen.DockHost.Presentation;

/// <summary>Whether a new tab takes the focus or opens behind the current one.</summary>
public enum TabPlacement
{
    Foreground,
    Background
}
