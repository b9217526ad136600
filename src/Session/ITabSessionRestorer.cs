namespace QuareFen.DockHost.Presentation.Session
{
    /// <summary>
    /// Lifetime-owned callback the sessions service supplies to one restore: every window is created — relaunching
    /// its guests — before any of its tabs is restored, which is what lets a tab names the very window it was
    /// launched beside, and every restored window waits until its embedded content host control is up, bounded by
    /// the startup wait, so a launch that needs it can be issued.
    /// </summary>
    public interface ITabSessionRestorer
    {
        /// <summary>
        /// Opens one window in the receiving host and waits until its embedded content host control is up.
        /// </summary>
        /// <param name="isFirst">True for the first window of the restore, false for the rest — same contract as snapshot windows.</param>
        /// <precondition>
        /// Runs after the receiving host is applied and before any tab of the opened session is restored. The
        /// embedded content host wait is bounded by the startup wait.
        /// </precondition>
        /// <returns>An object that restores that window's tabs, or null to skip it entirely.</returns>
        Task<ITabSessionWindowRestorer?> CreateWindowAsync(bool isFirst);
    }

    /// <summary>Restores the tabs of one pre-created window, in their persisted order.</summary>
    public interface ITabSessionWindowRestorer
    {
        /// <summary>
        /// Relaunches one tab — its guest receives the persisted command line and opens exactly the document for
        /// which the previous process was launched — titled with the persisted caption until the guest announces
        /// its own.
        /// </summary>
        /// <param name="tab">The persisted tab.</param>
        /// <precondition>
        /// Runs on the host's main thread after the window has been created and its embedded content host control
        /// is up. The returned tab's content may still be in startup behind its splash.
        /// </precondition>
        /// <returns>The relaunched tab, or null to skip that tab (the default persists the launch command line and
        /// caption and skips the restore when either is missing).</returns>
        Task<ITabSessionTab?> RestoreTabAsync(TabHostTabState tab);
    }
}
