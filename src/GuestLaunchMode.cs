namespace QuareFen.DockHost.Presentation;

/// <summary>When a tab's guest is launched.</summary>
public enum GuestLaunchMode
{
    Immediate,
    OnFirstActivation
}
