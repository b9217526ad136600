namespace QuareFen.DockHost.Presentation;

/// <summary>Starts the guest process behind a tab.</summary>
public interface IDockableWindowFactory
{
    Task StartNewInstance(TabLaunchRequest request);
}
