/*
 * Checks tab behaviour driven through IDockHostSite, the interface through which reports reach a
 * tab, together with the close, close-all and neighbour-navigation rules of TabsListViewModelBase.
 * Most tests open tabs with stub guests through Harness.OpenWindow and wait on the UI context with
 * Harness.Until.
 */
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Tests;

public class TabTests
{
    [Fact]
    public void SiteReportsReachTheTab() => Harness.Run(async h =>
    {
        var (_, tabs) = await h.OpenWindow("a.txt");
        var tab = tabs[0];
        IDockHostSite site = tab;
        // Waits for the guest's own title first, so the ignored empty title can be compared
        // against it.
        await Harness.Until(() => tab.Title == "a.txt");

        // An empty title is ignored and the previous title stays.
        site.SetTitle("");
        Assert.Equal("a.txt", tab.Title);
        site.SetTitle("renamed");
        site.SetCommandLine("c.txt");
        // A second argument of 0 leaves progress indeterminate; the same value 3 with 10 becomes
        // determinate.
        site.SetLoadProgress(3, 0);
        site.SetLoadPhase(TabLoadPhase.Unknown);
        site.SetIsCloudFile(true);
        site.SetIsModified(true);

        Assert.Equal(
            ("renamed", "c.txt", 3, true, TabLoadPhase.Unknown, true, true),
            (tab.Title, tab.CommandLine, tab.LoadProgressValue, tab.IsLoadProgressIndeterminate, tab.LoadPhase, tab.IsCloudFile, tab.IsModified));
        site.SetLoadProgress(3, 10);
        Assert.False(tab.IsLoadProgressIndeterminate);
    });

    [Fact]
    public void GuestModalActivationAndAWindowOfferedToAGoneTab() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt", "b.txt");
        // Counts InputBlockChanged to show two identical modal reports raise it only once.
        var blockChanges = 0;
        window.InputBlockChanged += () => blockChanges++;

        ((IDockHostSite)tabs[1]).SetGuestModal(true);
        ((IDockHostSite)tabs[1]).SetGuestModal(true);
        Assert.True(window.IsInputBlocked);
        Assert.Equal(1, blockChanges);
        ((IDockHostSite)tabs[1]).SetGuestModal(false);
        Assert.False(window.IsInputBlocked);

        ((IDockHostSite)tabs[0]).RequestActivation();
        // Activation requested by the first tab's guest selects that tab, but not synchronously.
        await Harness.Until(() => window.SelectedTab == tabs[0]);

        var guest = h.GuestOf(tabs[1]);
        // Once the tab has left its window, a window offered to it is not attached: the guest
        // disappears from the factory's list and DockableWindow stays null.
        tabs[1].RemoveAfterContentExit();
        ((IDockHostSite)tabs[1]).SetDockableWindow(guest);
        await Harness.Until(() => !h.Guests.Guests.Contains(guest));
        Assert.Null(tabs[1].DockableWindow);
    });

    [Fact]
    public void CloseReturnsTheSelectionAndASlowCloseSelectsItsTab() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt", "b.txt", "c.txt");
        window.SelectedTab = tabs[0];
        // The 300 ms close outlasts PromptGrace, set to 50 ms here, so the closing tab is selected
        // first and the selection then returns to tabs[0], giving two SelectedTab changes.
        h.GuestOf(tabs[2]).CloseDelay = TimeSpan.FromMilliseconds(300);
        TabsListViewModelBase.PromptGrace = TimeSpan.FromMilliseconds(50);
        var selected = new List<TabContentViewModelBase?>();
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(window.SelectedTab)) selected.Add(window.SelectedTab); };
        try
        {
            Assert.True(await window.TryCloseTab(tabs[2]));
            Assert.Equal([tabs[2], tabs[0]], selected);
        }
        finally
        {
            // PromptGrace is static, so it is put back for later tests; assembly-wide
            // parallelization is off.
            TabsListViewModelBase.PromptGrace = TimeSpan.FromSeconds(1);
        }

        Assert.Same(tabs[0], window.SelectedTab);
        Assert.Equal(tabs[..2], window.OpenedTabs);

        // A refusing guest makes TryCloseTab return false and leaves the tab open.
        h.GuestOf(tabs[1]).RefusesClose = true;
        Assert.False(await window.TryCloseTab(tabs[1]));
        Assert.Contains(tabs[1], window.OpenedTabs);
    });

    [Fact]
    public void CloseAllClosesTheSelectedTabLastAndStopsAtARefusal() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt", "b.txt", "c.txt");
        // The pinned guest is running so the test can check close-all leaves it alone on a refusal
        // and puts it to sleep on success.
        var pinned = window.EnsurePinnedGuest("home", "home.exe");
        window.ShowPinnedGuest();
        await Harness.Until(() => pinned.DockableWindow != null);
        window.SelectedTab = tabs[1];
        h.GuestOf(tabs[2]).RefusesClose = true;

        // tabs[0] closes, then the refusal of tabs[2] stops the run, leaving tabs[2] and the
        // selected tabs[1].
        Assert.False(await window.TryCloseAllTabs());
        Assert.Equal(tabs[1..], window.OpenedTabs);
        Assert.NotNull(pinned.DockableWindow);

        h.GuestOf(tabs[2]).RefusesClose = false;
        window.SelectedTab = tabs[1];
        var closed = new List<object>();
        window.OpenedTabs.CollectionChanged += (_, e) => closed.AddRange(e.OldItems!.Cast<object>());
        Assert.True(await window.TryCloseAllTabs());
        // With no refusal the unselected tabs[2] closes before the selected tabs[1].
        Assert.Equal([tabs[2], tabs[1]], closed);
        Assert.True(pinned.IsGuestDormant);
        Assert.Null(pinned.DockableWindow);
    });

    [Fact]
    public void NavigationPrefersNeighboursAndSelectionFlipsActiveAndHome() => Harness.Run(h =>
    {
        var window = h.Manager.AddNewWindow();
        // These tabs have no guests; with nothing selected, Home is shown.
        TabContentViewModelBase a = new(), b = new(), c = new();
        window.AddTab(a);
        window.AddTab(b);
        window.AddTab(c);
        Assert.True(window.IsHomeShown);
        Assert.Same(a, window.PreviousTab());

        window.SelectedTab = b;
        Assert.Equal((a, c), (window.PreviousTab(), window.NextTab()));
        window.SelectedTab = a;
        // At the first tab both neighbours resolve to b, and at the last NextTab gives b, so
        // navigation does not wrap around.
        Assert.Equal((b, b), (window.PreviousTab(), window.NextTab()));
        Assert.Equal((true, false, false), (a.IsActive, b.IsActive, window.IsHomeShown));
        window.SelectedTab = c;
        Assert.Same(b, window.NextTab());

        // Clearing the selection shows Home again and deactivates the tab that was selected.
        window.SelectedTab = null;
        Assert.True(window.IsHomeShown);
        Assert.False(c.IsActive);
        return Task.CompletedTask;
    });
}
