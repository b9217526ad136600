namespace QuareFen.DockHost.Presentation;

/// <summary>Reports guest processes starting and exiting.</summary>
public interface IContentProcessObserver
{
    event EventHandler<ContentProcessStartedEventArgs>? ContentProcessStarted;

    event EventHandler<ContentProcessExitedEventArgs>? ContentProcessExited;
}
