namespace QuareFen.DockHost.Presentation;

/// <summary>Finds and reactivates docked guests across windows.</summary>
public interface IDockedGuestActivator
{
    /// <summary>Selects and activates the first matching guest; false when none matches.</summary>
    bool TryActivate(Func<IDockedGuestInfo, bool> isMatch);

    /// <summary>Whether a matching guest is open in any window.</summary>
    bool HasGuest(Func<IDockedGuestInfo, bool> isMatch);
}
