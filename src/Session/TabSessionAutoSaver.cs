using System;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>
/// Keeps <see cref="TabSessionState"/> in step with the workspace. A
/// <see cref="ITabSessionChangeSource.SessionChanged"/> arms a one-second
/// <see cref="System.Threading.Timer"/> unless a save is already scheduled;
/// when it elapses, <see cref="TabSessionSnapshotBuilder"/> runs on the UI thread -
/// building a snapshot walks the live window/tab objects, which have thread
/// affinity - and the resulting snapshot is written to the store off
/// the UI thread.
/// </summary>
/// <remarks>
/// <para>
/// A rapid run of changes costs nothing extra: a change that arrives while a
/// save is already scheduled is covered by that pending save.
/// </para>
/// <para>
/// Saves must not overlap, or a slow write could land after a newer one and
/// leave the file holding the older snapshot: a save requested while one is
/// already running is deferred to exactly one follow-up save after the first
/// finishes, no matter how many arrive in between.
/// </para>
/// <para>
/// <see cref="OnSaveCompleted"/> only runs when the write actually returns.
/// A save that is still unfinished after <see cref="saveTimeout"/> is logged -
/// a visible hang rather than silent divergence - while the cycle keeps
/// waiting for the write to finish.
/// </para>
/// </remarks>
public sealed class TabSessionAutoSaver : IDisposable
{
    private static readonly TimeSpan DefaultDebounceInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DefaultSaveTimeout = TimeSpan.FromSeconds(10);

    private readonly ITabSessionChangeSource windows;
    private readonly TabSessionSnapshotBuilder snapshotBuilder;
    private readonly ITabSessionWriter store;
    private readonly ILogger logger;
    private readonly SynchronizationContext uiContext;
    private readonly Timer timer;
    private readonly TimeSpan debounceInterval;
    private readonly TimeSpan saveTimeout;
    private int state;
    private volatile bool disposed;

    public TabSessionAutoSaver(
        ILogger logger,
        ITabSessionChangeSource windows,
        ITabContentDescriptorProvider descriptorProvider,
        ITabSessionWriter store)
        : this(logger, windows, descriptorProvider, store, DefaultDebounceInterval, DefaultSaveTimeout)
    {
    }

    /// <param name="debounceInterval">How long to wait after a
    /// <see cref="ITabSessionChangeSource.SessionChanged"/> before saving -
    /// one second normally, exposed so tests do not need to wait that long.</param>
    /// <param name="saveTimeout">How long a save may stay in flight before it
    /// is logged as hung - ten seconds normally, exposed so tests can
    /// exercise that without waiting that long.</param>
    internal TabSessionAutoSaver(
        ILogger logger,
        ITabSessionChangeSource windows,
        ITabContentDescriptorProvider descriptorProvider,
        ITabSessionWriter store,
        TimeSpan debounceInterval,
        TimeSpan saveTimeout)
    {
        this.windows = windows ?? throw new ArgumentNullException(nameof(windows));
        ArgumentNullException.ThrowIfNull(descriptorProvider);
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.debounceInterval = debounceInterval;
        this.saveTimeout = saveTimeout;

        // Captured here so snapshot building can later be posted back to this thread from the
        // timer thread.
        uiContext = SynchronizationContext.Current
            ?? throw new InvalidOperationException(
                $"{nameof(TabSessionAutoSaver)} must be constructed on the UI thread.");

        snapshotBuilder = new(windows, descriptorProvider);
        // Created disarmed; it starts only when ArmTimer is called after a change.
        timer = new Timer(OnTimerElapsed, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        windows.SessionChanged += OnSessionChanged;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        windows.SessionChanged -= OnSessionChanged;
        timer.Dispose();
    }

    private void OnSessionChanged(object? sender, EventArgs args)
    {
        RequestSave();
    }

    /// <summary>
    /// Read through Volatile so a loop that lost a compare-exchange race sees the value the winning
    /// thread just wrote.
    /// </summary>
    private SaveState State => (SaveState)Volatile.Read(in state);

    private bool TryTransition(SaveState from, SaveState to)
    {
        // Succeeds only if the state still equals from; returning false tells the caller's loop to
        // re-read and try again.
        return Interlocked.CompareExchange(ref state, (int)to, (int)from) == (int)from;
    }

    private void RequestSave()
    {
        if (disposed)
        {
            return;
        }

        // Loops because another thread may change the state between reading it and the
        // compare-exchange.
        while (true)
        {
            switch (State)
            {
                case SaveState.Idle:
                    if (!TryTransition(SaveState.Idle, SaveState.Scheduled))
                    {
                        continue;
                    }
                    ArmTimer();
                    return;

                case SaveState.Saving:
                    // A change during a running save only marks it dirty; however many arrive,
                    // OnSaveCompleted schedules exactly one follow-up save.
                    if (!TryTransition(SaveState.Saving, SaveState.SavingDirty))
                    {
                        continue;
                    }
                    return;

                // A pending timer or an already-dirty save will pick this change up, so nothing
                // more is needed.
                case SaveState.Scheduled:
                case SaveState.SavingDirty:
                    return;

                default:
                    return;
            }
        }
    }

    private void OnTimerElapsed(object? _)
    {
        // Only the thread that moves Scheduled to Saving starts a save, so two timer callbacks can
        // never both run one.
        if (!TryTransition(SaveState.Scheduled, SaveState.Saving))
        {
            return;
        }

        // Disposal can land between arming the timer and its firing; the state returns to Idle so
        // no save is started.
        if (disposed)
        {
            Interlocked.Exchange(ref state, (int)SaveState.Idle);
            return;
        }

        _ = RunSaveAsync();
    }

    private async Task RunSaveAsync()
    {
        try
        {
            // ConfigureAwait(false) keeps the rest of the save off the UI thread once the snapshot
            // has been built.
            TabSessionState? snapshot = await BuildSnapshotOnUiThreadAsync().ConfigureAwait(false);
            if (snapshot is not null)
            {
                // The write runs on the thread pool so a slow disk never blocks the UI thread or
                // the timer thread.
                Task saveTask = Task.Run(() => store.Save(snapshot));
                if (await Task.WhenAny(saveTask, Task.Delay(saveTimeout)).ConfigureAwait(false) != saveTask)
                {
                    logger.LogError(
                        $"Tab session save did not complete within {saveTimeout.TotalSeconds:F0}s; " +
                        $"still waiting for it to finish.");
                }
                // Still awaited after the timeout so OnSaveCompleted runs only once the write has
                // really finished, keeping saves from overlapping.
                await saveTask.ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Tab session save failed.", ex);
        }
        finally
        {
            // Runs on success, failure or a null snapshot, so the state never stays stuck in
            // Saving.
            OnSaveCompleted();
        }
    }

    private Task<TabSessionState?> BuildSnapshotOnUiThreadAsync()
    {
        // RunContinuationsAsynchronously stops SetResult on the UI thread from running the rest of
        // RunSaveAsync, including the file write, inline there.
        var completion = new TaskCompletionSource<TabSessionState?>(TaskCreationOptions.RunContinuationsAsynchronously);
        uiContext.Post(_ =>
        {
            // Checked again on the UI thread because disposal can happen after the post was
            // queued; null means skip the write.
            if (disposed)
            {
                completion.SetResult(null);
                return;
            }

            try
            {
                completion.SetResult(snapshotBuilder.Build());
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to build the tab session snapshot.", ex);
                completion.SetResult(null);
            }
        }, null);
        return completion.Task;
    }

    private void OnSaveCompleted()
    {
        while (true)
        {
            switch (State)
            {
                case SaveState.Saving:
                    if (!TryTransition(SaveState.Saving, SaveState.Idle))
                    {
                        continue;
                    }
                    return;

                case SaveState.SavingDirty:
                    // Goes to Scheduled rather than straight to Saving, so the follow-up save also
                    // waits one debounce interval.
                    if (!TryTransition(SaveState.SavingDirty, SaveState.Scheduled))
                    {
                        continue;
                    }
                    break;

                default:
                    return;
            }

            break;
        }

        ArmTimer();
    }

    /// <summary>
    /// Swallows ObjectDisposedException because Dispose can run on another thread between the
    /// disposed check and Change.
    /// </summary>
    private void ArmTimer()
    {
        try
        {
            if (!disposed)
            {
                // Fires once only; each new save needs its own arming.
                timer.Change(debounceInterval, Timeout.InfiniteTimeSpan);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private enum SaveState
    {
        Idle,
        Scheduled,
        Saving,
        SavingDirty
    }
}
