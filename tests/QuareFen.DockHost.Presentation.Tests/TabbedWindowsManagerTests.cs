/*
 * Drives TabbedWindowsManager end to end with stub hosts and guests: windows get hosts, opening a
 * tab launches a guest, waits for it to register and attaches its window, and guest exits and
 * session files feed back into the windows. Static timeouts shortened for a test are restored in
 * finally blocks because they outlive that test.
 */
using QuareFen.DockHost.Presentation.Session;
using QuareFen.DockHost.Stubs;
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Tests;

public class TabbedWindowsManagerTests
{
    [Fact]
    public void WindowsGetAHostAndBecomeReady() => Harness.Run(async h =>
    {
        // OpenNewWindow gets its host from StubHostFactory, while Add wraps a host the caller
        // already has.
        h.Manager.OpenNewWindow();
        var ownHost = new StubHost();
        var shellWindow = h.Manager.Add(ownHost);

        var created = h.Manager.OpenedWindows[0];
        Assert.IsType<StubHost>(created.HostWindow);
        Assert.Same(ownHost, shellWindow.HostWindow);
        Assert.All(h.Manager.OpenedWindows, window => Assert.Same(h.Manager, window.Owner));
        // Both windows must complete EmbeddedContentHostReady, however their host was obtained.
        await created.EmbeddedContentHostReady;
        await shellWindow.EmbeddedContentHostReady;
    });

    [Fact]
    public void OpenTabAttachesTheGuestsWindowAndTakesItsTitle() => Harness.Run(async h =>
    {
        h.Manager.OpenNewWindow();

        // The seeded title is later replaced by "a.txt", the name without its docs folder.
        var tab = await h.Manager.OpenTabWithCommandLineAsync("docs/a.txt", "seeded", TabLoadPhase.Unknown);

        var guest = h.GuestOf(tab!);
        Assert.Same(guest, tab!.DockableWindow);
        Assert.Equal(guest.Handle, tab.GuestWindowHandle);
        Assert.Equal(guest.ProcessId, tab.GuestProcessId);
        Assert.Equal(TabLoadPhase.Unknown, tab.LoadPhase);
        Assert.Same(tab, h.Manager.OpenedWindows[0].SelectedTab);
        await Harness.Until(() => tab.Title == "a.txt");
    });

    [Fact]
    public void AddNewTabLaunchesAGuestForItsContentKey() => Harness.Run(async h =>
    {
        var window = h.Manager.AddNewWindow();

        // The command parameter becomes the content key, and the guest gets an empty command line.
        await window.AddNewTabCommand.ExecuteAsync("notes");

        var tab = Assert.Single(window.OpenedTabs);
        Assert.Equal("notes", tab.ContentKey);
        Assert.Equal(string.Empty, h.GuestOf(tab).Request.CommandLine);
        Assert.Same(h.GuestOf(tab), tab.DockableWindow);
        await Harness.Until(() => tab.Title == "notes");
    });

    [Fact]
    public void BackgroundTabStaysDormantUntilSelected() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt");

        // A background tab starts no guest: after 50 ms the factory still holds only the first
        // one.
        var background = await h.Manager.OpenTabWithCommandLineAsync("b.txt", "b.txt", placement: TabPlacement.Background);

        Assert.True(background!.IsGuestDormant);
        Assert.Same(tabs[0], window.SelectedTab);
        await Task.Delay(50);
        Assert.Single(h.Guests.Guests);

        // Selecting the dormant tab starts its guest.
        window.SelectedTab = background;
        await Harness.Until(() => background.DockableWindow != null);
        Assert.False(background.IsGuestDormant);
    });

    [Fact]
    public void GuestThatNeverRegistersFailsTheLaunchAndItsTabGoes() => Harness.Run(async h =>
    {
        var window = h.Manager.AddNewWindow();
        // Guests never register now, so the launch waits out RegistrationTimeout, cut to 100 ms,
        // and then throws InvalidOperationException.
        h.Guests.GuestsHang = true;
        TabsListViewModelBase.RegistrationTimeout = TimeSpan.FromMilliseconds(100);
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => h.Manager.OpenTabWithCommandLineAsync("a.txt"));
        }
        finally
        {
            TabsListViewModelBase.RegistrationTimeout = TimeSpan.FromSeconds(30);
        }

        // The failed launch leaves no tab behind.
        Assert.Empty(window.OpenedTabs);
    });

    [Fact]
    public void CleanExitRemovesTheTabAndACrashRelaunchesItOnce() => Harness.Run(async h =>
    {
        var (window, tabs) = await h.OpenWindow("a.txt", "b.txt");

        // Exit code 0 counts as a clean exit, and the tab is removed.
        h.Guests.EndGuest(h.GuestOf(tabs[0]), 0);
        await Harness.Until(() => window.OpenedTabs.Count == 1);

        var crashed = h.GuestOf(tabs[1]);
        // A non-zero code relaunches the guest into the same tab with a new process; a second
        // crash of that relaunch removes the tab instead.
        h.Guests.EndGuest(crashed, 3);
        await Harness.Until(() => tabs[1].DockableWindow is { } relaunched && relaunched != crashed);
        Assert.NotEqual(crashed.ProcessId, tabs[1].GuestProcessId);

        h.Guests.EndGuest(h.GuestOf(tabs[1]), 3);
        await Harness.Until(() => window.OpenedTabs.Count == 0);
    });

    [Fact]
    public void SessionIsRestoredAfterAnUncleanEndAndDeletedOnAGracefulOne()
    {
        // The two Harness.Run calls act as two program runs sharing this one file.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        (Guid, string, string?, TabLoadPhase)[] saved = [];
        Harness.Run(async h =>
        {
            // The controller is disposed without CompleteOnGracefulShutdown, so the file survives
            // as after an unclean end.
            using var session = Controller(h, file, GuestLaunchMode.Immediate);
            await session.RestoreAndBeginTrackingAsync();
            await h.Manager.OpenTabWithCommandLineAsync("a.txt", initialLoadPhase: TabLoadPhase.Unknown);
            await h.Manager.OpenTabWithCommandLineAsync("b.txt", "b.txt", placement: TabPlacement.Background);
            saved = Describe(h.Manager);
            // Waits for the auto-save to write both tabs before the first run ends.
            await Harness.Until(() => File.Exists(file) && new TabSessionStore(file).Load().Windows.SelectMany(w => w.Tabs).Count() == 2);
        });

        Harness.Run(async h =>
        {
            var session = Controller(h, file, GuestLaunchMode.Immediate);
            await session.RestoreAndBeginTrackingAsync();

            Assert.True(session.HadUncleanShutdown);
            // Ids, titles, command lines and load phases come back in order; the graceful
            // completion then deletes the file.
            Assert.Equal(saved, Describe(h.Manager));
            session.CompleteOnGracefulShutdown();
            Assert.False(File.Exists(file));
        });
    }

    [Fact]
    public void RestoredTabsStayDormantUntilActivatedOnFirstActivation() => Harness.Run(async h =>
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        new TabSessionStore(file).Save(new TabSessionState
        {
            Windows = [new() { Tabs = [new() { Id = Guid.NewGuid(), Title = "a", CommandLine = "a.txt" }, new() { Id = Guid.NewGuid(), Title = "b", CommandLine = "b.txt" }] }],
        });
        // OnFirstActivation makes the restorer create tabs without starting their guests.
        using var session = Controller(h, file, GuestLaunchMode.OnFirstActivation);

        await session.RestoreAndBeginTrackingAsync();
        await Task.Delay(50);

        var window = h.Manager.OpenedWindows.Single();
        // The restored window is not activated on creation, and selecting the second tab starts
        // only that tab's guest.
        Assert.False(window.ActivateHostOnCreate);
        Assert.All(window.OpenedTabs, tab => Assert.True(tab.IsGuestDormant));
        Assert.Empty(h.Guests.Guests);

        Assert.Equal(["a", "b"], window.OpenedTabs.Select(tab => tab.Title));
        window.SelectedTab = window.OpenedTabs[1];
        await Harness.Until(() => window.OpenedTabs[1].DockableWindow != null);
        Assert.True(window.OpenedTabs[0].IsGuestDormant);
    });

    /// <summary>
    /// Shared controller wiring, with OpenNewWindow as the way to get a fresh window.
    /// </summary>
    private static TabSessionController Controller(Harness h, string file, GuestLaunchMode mode) => new(
        new TabSessionStore(file), new DefaultTabContentDescriptorProvider(), new DefaultTabSessionRestorer(h.Manager, mode), h.Manager, h.Manager.OpenNewWindow, h);

    /// <summary>
    /// Flattens every window's tabs in order so two runs can be compared value by value.
    /// </summary>
    private static (Guid, string, string?, TabLoadPhase)[] Describe(WindowsListViewModelBase manager)
        => [.. manager.OpenedWindows.SelectMany(w => w.OpenedTabs).Select(t => (t.Id, t.Title, t.CommandLine, t.LoadPhase))];
}
