// Stand-in for the desktop UI thread's dispatcher: a SynchronizationContext that runs posted work in
// order on one thread, the thread that calls Run.
using System.Collections.Concurrent;

namespace QuareFen.DockHost.Stubs;

/// <summary>A single-threaded UI context; <see cref="Run"/> pumps its queue until the given work ends.</summary>
public sealed class UiDispatcher : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = [];

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="work"/> on this context on the calling thread and pumps until its task ends.</summary>
    public void Run(Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        SynchronizationContext? previous = Current;
        SetSynchronizationContext(this);
        try
        {
            Task task = work();
            task.ContinueWith(_ => Post(_ => { }, null), TaskScheduler.Default);
            while (!task.IsCompleted)
            {
                var (callback, state) = queue.Take();
                callback(state);
            }

            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}
