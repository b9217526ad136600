using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation;

/// <summary>A place a launch can be opened in as a tab.</summary>
public interface IDockDestination
{
    Task OpenWithCommandLineAsync(string commandLine, string? initialTitle, TabLoadPhase initialLoadPhase, TabPlacement placement);
}
