namespace QuareFen.Docking.Shared;

/// <summary>The host side of a docked guest: what the guest reports through, from any thread.</summary>
public interface IDockHostSite
{
    void RequestActivation();

    void RequestPinnedGuestSection(string section);

    void SetGuestModal(bool isModal);

    void SetDockableWindow(IDockableWindow window);

    void SetGuest(IGuestApplication guestApplication);

    void SetWindowHandle(IHwnd handle);

    void SetTitle(string title);

    void SetCommandLine(string commandLine);

    void SetLoadProgress(int value, int total);

    void SetLoadPhase(TabLoadPhase phase);

    void SetIsCloudFile(bool isCloudFile);

    void SetIsModified(bool isModified);
}
