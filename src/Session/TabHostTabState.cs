/*
 * One saved tab, copied by TabSessionSnapshotBuilder from a live tab, with LastProcessId taken
 * from GuestProcessId and IsDirty from its descriptor.
 */
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>A saved tab.</summary>
public sealed class TabHostTabState
{
    public Guid Id { get; set; }

    public string? ContentKey { get; set; }

    public string? Title { get; set; }

    public string? CommandLine { get; set; }

    public int LastProcessId { get; set; }

    public TabLoadPhase LoadPhase { get; set; }

    public bool IsDirty { get; set; }
}
