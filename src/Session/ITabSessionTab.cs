using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>One tab as the session sees it.</summary>
public interface ITabSessionTab
{
    Guid Id { get; }

    string? ContentKey { get; }

    string Title { get; }

    string? CommandLine { get; }

    int GuestProcessId { get; }

    TabLoadPhase LoadPhase { get; }
}
