/*
 * Exercises the tab session chain: TabSessionSnapshotBuilder reads windows and tabs into a
 * TabSessionState, TabSessionStore keeps that state in a JSON file, TabSessionRebuilder replays a
 * state through a restorer, TabSessionController joins store, restorer and manager at startup, and
 * TabSessionAutoSaver turns change events into saves. Small nested fakes take the place of the
 * descriptor provider, restorer, change source and writer, so each test can count calls or hold a
 * save open.
 */
using QuareFen.DockHost.Presentation.Session;
using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation.Tests;

public class SessionTests
{
    /// <summary>
    /// Builds a tab with no guest; process id 0 is the default when none is given.
    /// </summary>
    private static TabContentViewModelBase Tab(string title, string? commandLine, int processId = 0)
    {
        var tab = new TabContentViewModelBase { CommandLine = commandLine };
        tab.SeedTitle(title);
        tab.SetGuestProcessId(processId);
        return tab;
    }

    /// <summary>
    /// Each call names a new directory under the temp folder, so tests never share a session file;
    /// the directory is not created here.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "session.json");

    [Fact]
    public void SnapshotKeepsOrderAndLeavesOutDeclinedTabsAndEmptiedWindows() => Harness.Run(h =>
    {
        var first = h.Manager.AddNewWindow();
        first.AddTab(Tab("a", "a.txt", processId: 7));
        first.AddTab(Tab("declined", null));
        first.AddTab(Tab("b", "b.txt"));
        h.Manager.AddNewWindow().AddTab(Tab("declined", null));
        h.Manager.AddNewWindow().AddTab(Tab("c", "c.txt"));

        // DirtyDescriptors declines tabs whose command line is null, so the "declined" tabs drop
        // out and the second window, left with no accepted tab, is not in the snapshot.
        var state = new TabSessionSnapshotBuilder(h.Manager, new DirtyDescriptors()).Build();

        Assert.Equal([["a", "b"], ["c"]], state.Windows.Select(w => w.Tabs.Select(t => t.Title)));
        // The first tab keeps its process id 7 and command line and takes IsDirty from the
        // descriptor.
        var a = state.Windows[0].Tabs[0];
        Assert.Equal(7, a.LastProcessId);
        Assert.True(a.IsDirty);
        Assert.Equal("a.txt", a.CommandLine);
        return Task.CompletedTask;
    });

    [Fact]
    public void RebuilderCreatesEveryWindowFirstThenRestoresTabsInOrderSkippingFailures() => Harness.Run(async h =>
    {
        var restorer = new RecordingRestorer();
        // The restorer declines the second window, so x and y are never restored, and the null
        // entry in the third window is passed over without a call.
        var state = new TabSessionState
        {
            Windows =
            [
                new() { Tabs = [new() { Title = "t1" }, new() { Title = "skip" }, new() { Title = "boom" }, new() { Title = "t2" }] },
                new() { Tabs = [new() { Title = "x" }, new() { Title = "y" }] },
                new() { Tabs = [null!, new() { Title = "t3" }] },
            ],
        };

        var summary = await new TabSessionRebuilder(restorer, h).RestoreAsync(state);

        // Every window is created before any tab, with isFirst true only for the first; the
        // summary's counts match 2 windows accepted, 3 tabs restored and 5 tabs attempted, and
        // only the throwing "boom" tab is logged.
        Assert.Equal(["window True", "window False", "window False", "t1", "skip", "boom", "t2", "t3"], restorer.Calls);
        Assert.Equal(new TabSessionRestoreSummary(2, 3, 5), summary);
        Assert.Single(h.Errors);
    });

    [Fact]
    public void StoreRoundTripsAndDeletes()
    {
        var file = TempFile();
        var store = new TabSessionStore(file);
        var id = Guid.NewGuid();
        // Every tab field is set so the reload can compare each one after the JSON round trip.
        store.Save(new TabSessionState { Windows = [new() { Tabs = [new() { Id = id, Title = "a", CommandLine = "a.txt", LastProcessId = 3, LoadPhase = TabLoadPhase.Unknown }] }] });

        Assert.True(store.Exists());
        var tab = store.Load().Windows.Single().Tabs.Single();
        Assert.Equal((id, "a", "a.txt", 3, TabLoadPhase.Unknown), (tab.Id, tab.Title, tab.CommandLine, tab.LastProcessId, tab.LoadPhase));

        // A second Delete finds no file and must not throw.
        store.Delete();
        store.Delete();
        Assert.False(store.Exists());
    }

    [Fact]
    public void BrokenSnapshotIsLoggedAndAFreshWindowEnsured() => Harness.Run(async h =>
    {
        var file = TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Invalid JSON makes the load fail.
        File.WriteAllText(file, "{ not json");
        using var controller = new TabSessionController(
            new TabSessionStore(file), new DefaultTabContentDescriptorProvider(), new DefaultTabSessionRestorer(h.Manager), h.Manager, h.Manager.OpenNewWindow, h);

        // The failed restore is logged instead of thrown, the run still counts as unclean, and
        // exactly one fresh window is opened through the OpenNewWindow delegate.
        await controller.RestoreAndBeginTrackingAsync();

        Assert.True(controller.HadUncleanShutdown);
        Assert.Contains("Tab session restore failed.", h.Errors);
        Assert.Single(h.Manager.OpenedWindows);
    });

    [Fact]
    public void AutoSaverSavesOnceForSeveralChanges() => RunSaver(async (source, writer, saver) =>
    {
        // Five quick events inside the 50 ms span should give one save; the extra 200 ms wait
        // catches any late second save.
        for (var i = 0; i < 5; i++)
            source.Raise();

        await Harness.Until(() => writer.Saves == 1);
        await Task.Delay(200);
        Assert.Equal(1, writer.Saves);
    });

    [Fact]
    public void AutoSaverFollowsAChangeDuringASaveWithExactlyOneSave() => RunSaver(async (source, writer, saver) =>
    {
        // Closing the gate parks the first save inside Writer.Save, so the next two events arrive
        // mid-save and must produce exactly one follow-up save.
        writer.Gate.Reset();
        source.Raise();
        await Harness.Until(() => writer.Started == 1);
        source.Raise();
        source.Raise();
        writer.Gate.Set();

        await Harness.Until(() => writer.Saves == 2);
        await Task.Delay(200);
        Assert.Equal(2, writer.Saves);
    });

    [Fact]
    public void AutoSaverSavesNothingAfterDispose() => RunSaver(async (source, writer, saver) =>
    {
        // Disposing right after the first event, before 50 ms pass, must drop the pending save so
        // Save is never entered.
        source.Raise();
        saver.Dispose();
        source.Raise();

        await Task.Delay(200);
        Assert.Equal(0, writer.Started);
    });

    private static void RunSaver(Func<ChangeSource, Writer, TabSessionAutoSaver, Task> test) => Harness.Run(async h =>
    {
        var source = new ChangeSource();
        var writer = new Writer();
        using var saver = new TabSessionAutoSaver(
            h, source, new DefaultTabContentDescriptorProvider(), writer, TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(5));
        // Start runs before the test body raises any change.
        saver.Start();
        await test(source, writer, saver);
    });

    private sealed class DirtyDescriptors : ITabContentDescriptorProvider
    {
        public bool TryDescribe(ITabSessionTab tab, out TabContentDescriptor descriptor)
        {
            // Every described tab is marked dirty, but only tabs with a command line are accepted.
            descriptor = new TabContentDescriptor(isDirty: true);
            return tab.CommandLine != null;
        }
    }

    private sealed class RecordingRestorer : ITabSessionRestorer, ITabSessionWindowRestorer
    {
        public List<string> Calls { get; } = [];

        public Task<ITabSessionWindowRestorer?> CreateWindowAsync(bool isFirst)
        {
            Calls.Add($"window {isFirst}");
            // The second window is declined.
            return Task.FromResult<ITabSessionWindowRestorer?>(Calls.Count == 2 ? null : this);
        }

        public Task<ITabSessionTab?> RestoreTabAsync(TabHostTabState tab)
        {
            Calls.Add(tab.Title!);
            // "boom" throws from the call itself rather than returning a faulted task, so the
            // rebuilder must survive a synchronous exception; "skip" returns null as a declined
            // tab.
            return tab.Title switch
            {
                "boom" => throw new InvalidOperationException("boom"),
                "skip" => Task.FromResult<ITabSessionTab?>(null),
                _ => Task.FromResult<ITabSessionTab?>(Tab(tab.Title!, "x")),
            };
        }
    }

    private sealed class ChangeSource : ITabSessionChangeSource
    {
        public event EventHandler? SessionChanged;

        public IReadOnlyList<ITabSessionWindow> Windows => [];

        public void Raise() => SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Writer : ITabSessionWriter
    {
        /// <summary>
        /// Save can block on Gate while the test keeps raising events, so it runs off the test's
        /// context; hence Interlocked writes and Volatile reads.
        /// </summary>
        private int started, saves;

        /// <summary>
        /// Starts open so saves finish at once unless a test resets it.
        /// </summary>
        public ManualResetEventSlim Gate { get; } = new(true);

        public int Started => Volatile.Read(ref started);

        public int Saves => Volatile.Read(ref saves);

        /// <summary>
        /// started counts entries and saves counts completions; a gap between them shows a save
        /// held at the gate.
        /// </summary>
        public void Save(TabSessionState state)
        {
            Interlocked.Increment(ref started);
            Gate.Wait();
            Interlocked.Increment(ref saves);
        }
    }
}
