namespace QuareFen.Docking.Shared;

/// <summary>A guest's window, docked in a host tab.</summary>
public interface IDockableWindow
{
    /// <summary>Asks the guest to close; false when it refuses.</summary>
    Task<bool> TryClose();

    /// <summary>Navigates the guest to a home section.</summary>
    void ShowSection(string section);
}
