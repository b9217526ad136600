namespace QuareFen.DockHost.Presentation.Session;

/// <summary>What a session restore brought back.</summary>
public sealed record TabSessionRestoreSummary(int WindowsRestored, int TabsRestored, int TabsSkipped);
