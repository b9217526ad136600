using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Docking.Shared.Logic;

namespace QuareFen.DockHost.Presentation;

/// <summary>
/// The composition root of the tabbed windows: attaches the registration service the tabs' guests
/// register through, and gives every window it adds a dock host from the host factory.
/// </summary>
public class TabbedWindowsManager : WindowsListViewModelBase
{
    private readonly IDockableHostFactory dockableHostFactory;

    public TabbedWindowsManager(
        IDockableWindowFactory dockableWindowFactory,
        IDockableHostFactory dockableHostFactory,
        GuestRegistrationService guestRegistrationService,
        ILogger logger)
        : base(dockableWindowFactory, logger)
    {
        this.dockableHostFactory = dockableHostFactory ?? throw new ArgumentNullException(nameof(dockableHostFactory));
        AttachRegistrationService(guestRegistrationService);
    }

    /// <summary>Adds a window and creates its dock host; the window is ready once the host exists.</summary>
    public override TabsListViewModelBase AddNewWindow(bool activateHost = true)
    {
        TabsListViewModelBase window = base.AddNewWindow(activateHost);
        window.AttachHost(dockableHostFactory.CreateDockableHost(window, activateHost));
        window.MarkEmbeddedContentHostReady();
        return window;
    }

    /// <summary>Adds a window around a host of the shell's own; the window is ready at once.</summary>
    public override TabsListViewModelBase Add(IDockableWindowHost host)
    {
        TabsListViewModelBase window = base.Add(host);
        window.MarkEmbeddedContentHostReady();
        return window;
    }
}
