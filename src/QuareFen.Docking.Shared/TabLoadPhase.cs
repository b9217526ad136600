namespace QuareFen.Docking.Shared;

/// <summary>The load phase a guest reports for its tab.</summary>
public enum TabLoadPhase
{
    None,
    Unknown
}
