using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen;

/// <summary>Helpers for tasks that are started and not awaited.</summary>
public static class TaskExtensions
{
    /// <summary>Lets <paramref name="task"/> run unawaited; a fault is logged.</summary>
    public static void Forget(this Task task, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(logger);

        task.ContinueWith(
            t => logger.LogError("[TabbedWindows] A task that was not awaited failed.", t.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
