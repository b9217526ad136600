/*
 * Covers window-level behaviour: moving and tearing out tabs, pinned guests and the Home section,
 * activating docked guests across windows, and the nested holds and busy counts seen through
 * IAutomaticDialogWindow. StubHost counters record close requests, activations and screen
 * positions, so the tests can see what was asked of each host.
 */
using QuareFen.DockHost.Stubs;
using QuareFen.Docking.Shared;
using QuareFen.Presentation.AutomaticDialogs;

namespace QuareFen.DockHost.Presentation.Tests;

public class WindowTests
{
    [Fact]
    public void MoveTabReordersRehomesAndClosesAnEmptiedWindow() => Harness.Run(h =>
    {
        var first = h.Manager.AddNewWindow();
        var second = h.Manager.AddNewWindow();
        TabContentViewModelBase a = new(), b = new(), c = new();
        first.AddTab(a);
        first.AddTab(b);
        second.AddTab(c);

        // An index past the end places a last, behind b.
        h.Manager.MoveTab(a, first, 10);
        Assert.Equal([b, a], first.OpenedTabs);

        // Moving c inserts it at index 1 and selects it, and the emptied second window's host gets
        // one close request.
        h.Manager.MoveTab(c, first, 1);
        Assert.Equal([b, c, a], first.OpenedTabs);
        Assert.Equal((first, c), (c.Parent, first.SelectedTab));
        Assert.Equal(1, ((StubHost)second.HostWindow!).CloseRequests);

        // The torn-out tab gets a new window whose host is placed at the given screen coordinates.
        var torn = h.Manager.TearOutTabToNewWindow(a, 100, 200);
        Assert.Equal([a], torn.OpenedTabs);
        Assert.Equal((100, 200), ((StubHost)torn.HostWindow!).ScreenPosition);

        // Emptying first through guest exits closes it once.
        first.OpenedTabs.ToList().ForEach(tab => tab.RemoveAfterContentExit());
        Assert.Equal(1, ((StubHost)first.HostWindow!).CloseRequests);
        // The last tab anywhere leaving its window keeps that window.
        a.RemoveAfterContentExit();
        Assert.Equal(0, ((StubHost)torn.HostWindow!).CloseRequests);
        return Task.CompletedTask;
    });

    [Fact]
    public void PinnedGuestLaunchesToShowASectionAndRelaunchesWhileHomeIsShown() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt");
        var pinned = window.EnsurePinnedGuest("home", "home.exe");
        // The pinned guest starts dormant and is launched by showing a section.
        Assert.True(pinned.IsGuestDormant);

        window.ShowPinnedGuest("settings");
        await Harness.Until(() => pinned.DockableWindow is StubGuest { ShownSection: "settings" });

        window.SelectedTab = tabs[0];
        // A clean exit while a tab is selected leaves the pinned guest dormant with no relaunch;
        // returning to Home with a null selection relaunches it.
        h.Guests.EndGuest(h.GuestOf(pinned), 0);
        await Harness.Until(() => pinned.IsGuestDormant);
        await Task.Delay(50);
        Assert.Null(pinned.DockableWindow);

        window.SelectedTab = null;
        await Harness.Until(() => pinned.DockableWindow != null);
    });

    [Fact]
    public void HomeSectionWithoutAPinnedGuestGoesToThePresenter() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt");
        var presenter = new Presenter();
        // With no pinned guest, a section request goes to HomeSectionPresenter, switches the
        // window to Home and activates its host once.
        window.HomeSectionPresenter = presenter;

        ((IDockHostSite)tabs[0]).RequestPinnedGuestSection("help");

        await Harness.Until(() => presenter.Sections.Count == 1);
        Assert.Equal("help", presenter.Sections[0]);
        Assert.True(window.IsHomeShown);
        Assert.Equal(1, ((StubHost)window.HostWindow!).Activations);
    });

    [Fact]
    public void ActivatorSelectsAndLaunchesTheFirstMatchAcrossWindows() => Harness.Run(async h =>
    {
        await h.OpenWindow("a.txt");
        var (second, tabs) = await h.OpenWindow("b.txt");
        var dormant = await second.OpenTabWithCommandLineAsync("c.txt", placement: TabPlacement.Background);
        // The search covers every window; the dormant c.txt tab sits in the second.
        var activator = new DockedGuestActivator(h.Manager, h);

        Assert.True(activator.HasGuest(g => g.CommandLine == "c.txt"));
        // TryActivate selects the match, activates its host once and wakes its guest.
        Assert.True(activator.TryActivate(g => g.CommandLine == "c.txt"));
        Assert.Same(dormant, second.SelectedTab);
        Assert.Equal(1, ((StubHost)second.HostWindow!).Activations);
        await Harness.Until(() => dormant.DockableWindow != null);

        // No match leaves the selection where it was.
        Assert.False(activator.HasGuest(g => g.CommandLine == "d.txt"));
        Assert.False(activator.TryActivate(g => g.CommandLine == "d.txt"));
        Assert.Same(dormant, second.SelectedTab);
    });

    [Fact]
    public void NestedHoldsReportOnlyTheFirstHoldAndTheLastRelease() => Harness.Run(h =>
    {
        var window = h.Manager.AddNewWindow();
        var changes = 0;
        h.Manager.GuestWindowShowsHeldChanged += (_, _) => changes++;

        // Manager and window holds nest: only the first hold raises a change, disposing inner
        // twice does not release the outer hold, and releasing outer clears it.
        var outer = h.Manager.HoldGuestWindowShows();
        var inner = ((IAutomaticDialogWindow)window).HoldGuestWindows();
        Assert.Equal(1, changes);
        inner.Dispose();
        inner.Dispose();
        Assert.True(h.Manager.AreGuestWindowShowsHeld);
        outer.Dispose();

        Assert.Equal(2, changes);
        Assert.False(h.Manager.AreGuestWindowShowsHeld);
        return Task.CompletedTask;
    });

    [Fact]
    public void DockGestureHoldsBackTheDormantSelectionUntilItEnds() => Harness.Run(async h =>
    {
        var (window, _) = await h.OpenWindow("a.txt");
        var dormant = await window.OpenTabWithCommandLineAsync("b.txt", placement: TabPlacement.Background);
        IAutomaticDialogWindow dialogs = window;

        // During a dock gesture guest shows are held, so selecting the dormant tab does not start
        // it; WhenGestureEnds stays pending until EndDockGesture.
        h.Manager.BeginDockGesture();
        window.SelectedTab = dormant;
        await Task.Delay(50);
        Assert.True(h.Manager.AreGuestWindowShowsHeld);
        Assert.False(dialogs.WhenGestureEnds.IsCompleted);
        Assert.True(dormant.IsGuestDormant);

        h.Manager.EndDockGesture();
        await dialogs.WhenGestureEnds;
        await Harness.Until(() => dormant.DockableWindow != null);
    });

    [Fact]
    public void HostDialogsKeepTheWindowBusyUntilTheLastLeaves() => Harness.Run(h =>
    {
        var window = h.Manager.AddNewWindow();
        IAutomaticDialogWindow dialogs = window;
        Assert.True(dialogs.CanPresent);

        // Host dialogs are counted: after two enters and one leave the window is still busy.
        window.EnterHostOwnedDialog();
        window.EnterHostOwnedDialog();
        window.LeaveHostOwnedDialog();
        Assert.True(dialogs.IsBusy);
        window.LeaveHostOwnedDialog();
        Assert.False(dialogs.IsBusy);
        return Task.CompletedTask;
    });

    [Fact]
    public void LastActivatedWindowIsTheLaunchTarget() => Harness.Run(async h =>
    {
        h.Manager.AddNewWindow();
        var second = h.Manager.AddNewWindow();

        // The window last reported activated, not the newest, receives a launch with no
        // destination.
        h.Manager.NotifyWindowActivated(second);
        var tab = await h.Manager.OpenTabWithCommandLineAsync("a.txt");

        Assert.Same(second, tab!.Parent);
    });

    private sealed class Presenter : IHomeSectionPresenter
    {
        public List<string> Sections { get; } = [];

        public void PresentSection(string section) => Sections.Add(section);
    }
}
