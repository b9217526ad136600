namespace QuareFen.DockHost.Presentation;

/// <summary>The shell's desktop window around one window view model.</summary>
public interface IDockableWindowHost
{
    void Activate();

    void RequestClose();

    void MoveToScreenPosition(int screenX, int screenY);
}
