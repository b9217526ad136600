using System;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>
/// Owns the two halves of tab-session persistence and the crash marker between
/// them: <b>restore</b> (run once at startup) and <b>continuous save</b>
/// (started once restore has finished).
/// </summary>
/// <remarks>
/// <para>
/// <b>The crash marker</b> - <see cref="HadUncleanShutdown"/>. A snapshot
/// file left behind from a previous run means that run never reached a
/// graceful shutdown, so it is restored. <see cref="CompleteOnGracefulShutdown"/>
/// deletes the file; a crash will not call it, leaving the marker in place for
/// the next launch.
/// </para>
/// <para>
/// <b>Why tracking only begins once restore has finished.</b> Tracking while
/// restore is still running would save a half-populated snapshot over the
/// file being restored. <see cref="RestoreAndBeginTrackingAsync"/> logs
/// restore faults rather than rethrowing them, so a fresh host window is
/// ensured and tracking starts either way.
/// </para>
/// </remarks>
public sealed class TabSessionController : IDisposable
{
    private readonly TabSessionStore store;
    private readonly ITabSessionRestorer restorer;
    private readonly ITabSessionChangeSource windows;
    private readonly Action ensureFreshHost;
    private readonly ILogger logger;
    private readonly TabSessionAutoSaver autoSaver;
    private bool disposed;

    public TabSessionController(
        TabSessionStore store,
        ITabContentDescriptorProvider descriptorProvider,
        ITabSessionRestorer restorer,
        ITabSessionChangeSource windows,
        Action ensureFreshHost,
        ILogger logger)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentNullException.ThrowIfNull(descriptorProvider);
        this.restorer = restorer ?? throw new ArgumentNullException(nameof(restorer));
        this.windows = windows ?? throw new ArgumentNullException(nameof(windows));
        this.ensureFreshHost = ensureFreshHost ?? throw new ArgumentNullException(nameof(ensureFreshHost));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Checked here, before RestoreAndBeginTrackingAsync below can write a
        // new snapshot over this same file - "snapshot exists at startup" is
        // the exact crash-marker contract this class is built on.
        HadUncleanShutdown = store.Exists();

        autoSaver = new(logger, windows, descriptorProvider, store);
    }

    public bool HadUncleanShutdown { get; }

    public async Task RestoreAndBeginTrackingAsync()
    {
        try
        {
            // The snapshot is only loaded when it was left behind by an unclean exit; a clean run
            // deletes it before reaching here.
            if (HadUncleanShutdown)
            {
                TabSessionRestoreSummary summary = await new TabSessionRebuilder(restorer, logger)
                    .RestoreAsync(store.Load());
                logger.LogInfo(
                    $"Previous run did not exit cleanly - restored {summary.WindowsRestored} " +
                    $"window(s), {summary.TabsRestored} tab(s), skipped {summary.TabsSkipped}.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Tab session restore failed.", ex);
        }

        // Runs even after a failed or empty restore, so the app never starts with no window.
        if (windows.Windows.Count == 0)
        {
            ensureFreshHost();
        }

        // Started last so a save during restore cannot overwrite the file still being read with a
        // partial snapshot.
        autoSaver.Start();
    }

    public void CompleteOnGracefulShutdown()
    {
        // The saver is stopped before the file is deleted so that a later save cannot re-create
        // the marker after a clean shutdown.
        autoSaver.Dispose();
        // A crash never gets here, so the file stays behind as the marker for the next launch.
        store.Delete();
        logger.LogInfo("Graceful shutdown - tab session crash marker removed.");
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Unlike CompleteOnGracefulShutdown this leaves the file on disk, so the next launch still
        // treats this run as unclean.
        autoSaver.Dispose();
    }
}
