namespace QuareFen.DockHost.Presentation;

/// <summary>What a caller's match reads of a docked guest.</summary>
public interface IDockedGuestInfo
{
    Guid Id { get; }

    string? ContentKey { get; }

    string? CommandLine { get; }

    int GuestProcessId { get; }
}
