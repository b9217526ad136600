using QuareFen.DockHost.Presentation;

namespace QuareFen.DockHost.Presentation.Session
{
    /// <summary>
    /// The <see cref="ITabSessionRestorer"/> the sessions service falls back to when none is supplied: every
    /// restored window is a window the manager already created, and every restored tab is exactly what
    /// <see cref="WindowsListViewModelBase.OpenTabWithCommandLineAsync"/> produces for its persisted command
    /// line — plus the persisted load phase, so a shadow session (one whose process had exited when the host
    /// last closed) keeps its badge across the restart.
    /// </summary>
    public sealed class DefaultTabSessionRestorer : ITabSessionRestorer
    {
        private readonly WindowsListViewModelBase windows;
        private readonly GuestLaunchMode guestLaunchMode;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="windows">The windows manager the sessions service was constructed with.</param>
        /// <postcondition>
        /// Restored tabs are launched immediately and activated by their guests, preserving the active guest
        /// captured at save time.
        /// </postcondition>
        /// <exception cref="ArgumentNullException"><paramref name="windows"/> is null.</exception>
        public DefaultTabSessionRestorer(WindowsListViewModelBase windows)
            : this(windows, GuestLaunchMode.Immediate)
        {
        }

        /// <summary>
        /// Initializes a new instance with an explicit guest launch behavior.
        /// </summary>
        /// <param name="windows">The windows manager the sessions service was constructed with.</param>
        /// <param name="guestLaunchMode">Whether restored guests are launched immediately or first activation.</param>
        /// <postcondition>
        /// Immediate mode launches restored tabs and activates their saved guests. First-activation mode parks each
        /// restored tab as a dormant placeholder with its persisted command line and caption, without launching the
        /// guest and without activating the window, process, or tab; an explicit activation launches that guest and
        /// makes its window, which stays the host's, the host's active guest.
        /// </postcondition>
        /// <exception cref="ArgumentNullException"><paramref name="windows"/> is null.</exception>
        public DefaultTabSessionRestorer(WindowsListViewModelBase windows, GuestLaunchMode guestLaunchMode)
        {
            ArgumentNullException.ThrowIfNull(windows);

            this.windows = windows;
            this.guestLaunchMode = guestLaunchMode;
        }

        /// <inheritdoc />
        public async Task<ITabSessionWindowRestorer> CreateWindowAsync(bool isFirst)
        {
            // A restored window activates the host when it is created, except in first-activation mode.
            TabsListViewModelBase window = windows.AddNewWindow(activateHost: guestLaunchMode != GuestLaunchMode.OnFirstActivation);

            // The restore returns to the launcher only after every tab's guest session reaches ready, so each
            // window waits until its own host bind task has brought its embedded content host control up: the
            // guest processes are then launched into real windows instead of off-screen placeholder windows.
            await window.EmbeddedContentHostReady;
            // The window's embedded content host is awaited before a restorer is returned, so
            // every tab restore runs against a bound host. isFirst has no effect in this restorer.
            return new WindowRestorer(window, guestLaunchMode);
        }

        /// <summary>
        /// Relaunches one pre-created window's tabs from their persisted command lines.
        /// </summary>
        private sealed class WindowRestorer : ITabSessionWindowRestorer
        {
            private readonly TabsListViewModelBase window;
            private readonly GuestLaunchMode guestLaunchMode;

            public WindowRestorer(TabsListViewModelBase window, GuestLaunchMode guestLaunchMode)
            {
                this.window = window;
                this.guestLaunchMode = guestLaunchMode;
            }

            public async Task<ITabSessionTab?> RestoreTabAsync(TabHostTabState tab)
            {
                // This uses the same "N" format FindTabByToken parses, so a logged token matches
                // the one used for process event lookups.
                string tokenText = tab.Id.ToString("N", System.Globalization.CultureInfo.InvariantCulture);
                // A tab persisted without a command line is skipped, since nothing else is known
                // that could relaunch it.
                if (tab.CommandLine == null)
                {
                    window.Logger.LogInfo($"[TabbedWindows] Restore decision token={tokenText}: SKIP (no persisted command line).");
                    return null;
                }

                if (guestLaunchMode == GuestLaunchMode.OnFirstActivation)
                {
                    window.Logger.LogInfo($"[TabbedWindows] Restore decision token={tokenText}: DEFER (dormant placeholder; guest launches on first activation, command line length={tab.CommandLine.Length}).");
                }
                else
                {
                    window.Logger.LogInfo($"[TabbedWindows] Restore decision token={tokenText}: RELAUNCH from persisted command line (length={tab.CommandLine.Length}).");
                }

                // Both launch modes go through the same call. The mode only changes the log line
                // here, and AddRestoredTabAsync decides whether to launch now or park the tab.
                return await window.AddRestoredTabAsync(tab, guestLaunchMode);
            }
        }
    }
}
