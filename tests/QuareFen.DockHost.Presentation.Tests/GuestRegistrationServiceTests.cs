/*
 * Exercises the registration handshake end to end: a tab begins a registration under its id,
 * publishes its site to obtain the packet, and a stub guest launched with that packet registers
 * back and attaches to the tab. A cancelled or unknown packet finds no pending registration, so
 * the guest gets no site and exits.
 */
using System.Text;

namespace QuareFen.DockHost.Presentation.Tests;

public class GuestRegistrationServiceTests
{
    [Fact]
    public void RegisterCompletesTheTabsRegistrationAndAttachesItsWindow() => Harness.Run(async h =>
    {
        var window = new TabsListViewModelBase(h.Guests, h);
        var tab = new TabContentViewModelBase();
        window.AddTab(tab);
        // The token is the tab's id as 32 hex digits; PublishSite returns its UTF-8 bytes as the
        // packet.
        var token = tab.Id.ToString("N");

        var registration = h.Registration.BeginRegistration(token, tab);
        var packet = h.Registration.PublishSite(token, () => 42);
        await h.Guests.StartNewInstance(new TabLaunchRequest(token, "doc", "a.txt", packet));
        // Completes after Register has handed the guest, window and handle to the tab, posted back
        // to the context that began it.
        await registration;

        var guest = h.Guests.Guests.Single();
        Assert.Same(guest, tab.DockableWindow);
        Assert.Equal(guest.Handle, tab.GuestWindowHandle);
        Assert.Same(tab, guest.Site);
    });

    [Fact]
    public void CancelledOrUnknownPacketIsRefused() => Harness.Run(async h =>
    {
        var window = new TabsListViewModelBase(h.Guests, h);
        var tab = new TabContentViewModelBase();
        window.AddTab(tab);
        var token = tab.Id.ToString("N");
        var registration = h.Registration.BeginRegistration(token, tab);
        var packet = h.Registration.PublishSite(token, () => 0);
        // Removing the pending entry makes the already published packet match nothing.
        h.Registration.CancelRegistration(token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => registration);

        await h.Guests.StartNewInstance(new TabLaunchRequest(token, "doc", "a.txt", packet));
        await h.Guests.StartNewInstance(new TabLaunchRequest("other", "doc", "b.txt", Encoding.UTF8.GetBytes("unknown")));

        // A refused guest ends itself.
        await Harness.Until(() => h.Guests.Guests.Count == 0);
        // The cancelled tab never received the guest's window.
        Assert.Null(tab.DockableWindow);
    });
}
