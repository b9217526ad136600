using CommunityToolkit.Mvvm.ComponentModel;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Docking.Shared;
using QuareFen.Docking.Shared.Logic;
using QuareFen.DockHost.Presentation.Session;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuareFen.DockHost.Presentation
{
    /// <summary>
    /// Base class for manager view model that manage windows, contain the windows list and provide all necessary management
    /// functionalities.
    /// </summary>
    public class WindowsListViewModelBase : ObservableObject, ITabSessionChangeSource, ITabSessionWindowSource
    {
        private readonly IDockableWindowFactory dockableWindowFactory;
        private readonly ObservableCollection<TabsListViewModelBase> openedWindows = new();
        private readonly ReadOnlyObservableCollection<TabsListViewModelBase> readOnlyOpenedWindows;
        private GuestRegistrationService? guestRegistrationService;
        private event EventHandler? sessionChanged;

        // The window showing the host's content most recently; targets a launched tab (single instance).
        private TabsListViewModelBase? lastActivatedWindow;

        // Whether a tear-out gesture is currently in progress; while it is every window stays visible.
        private TaskCompletionSource? dockGesture;

        // While positive the host holds every guest window hidden, even outside an active dock gesture
        // (the shell window drag).
        private int guestWindowShowHolds;

        // The synchronization context captured when the manager was created — the manager is a main thread
        // object and content process callbacks arrive on other threads, so they are marshaled back here.
        private readonly SynchronizationContext? synchronizationContext = SynchronizationContext.Current;

        /// <param name="dockableWindowFactory">Document windows factory.</param>
        /// <param name="logger">The logger instance for logging purposes.</param>
        /// <exception cref="ArgumentNullException">If any argument is null.</exception>
        public WindowsListViewModelBase(IDockableWindowFactory dockableWindowFactory, ILogger logger)
        {
            this.dockableWindowFactory = dockableWindowFactory ?? throw new ArgumentNullException(nameof(dockableWindowFactory));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            readOnlyOpenedWindows = new ReadOnlyObservableCollection<TabsListViewModelBase>(openedWindows);

            // Subscribed before any window can be added, so every window's tab subscriptions and
            // the session notification are tracked from the first Add onward.
            openedWindows.CollectionChanged += OnOpenedWindowsCollectionChanged;

            // Process lifecycle events are optional. With a factory that does not implement
            // IContentProcessObserver, guest process ids are never recorded and crashed guests are
            // never relaunched.
            if (dockableWindowFactory is IContentProcessObserver contentProcessObserver)
            {
                contentProcessObserver.ContentProcessStarted += OnContentProcessStarted;
                contentProcessObserver.ContentProcessExited += OnContentProcessExited;
            }
        }

        /// <summary>
        /// Collection of view models of opened windows. This collection is just for reading, for modification
        /// functions such as <see cref="Add(TabsListViewModelBase)"/>, <see cref="OpenNewWindow"/> and others can be used.
        /// </summary>
        public ReadOnlyObservableCollection<TabsListViewModelBase> OpenedWindows => readOnlyOpenedWindows;

        /// <summary>
        /// The collection used for window collection change notification.
        /// </summary>
        public INotifyCollectionChanged OpenedWindowsChangedSource => openedWindows;

        /// <summary>
        /// The same read-only view serves the session source without a copy. This relies on
        /// TabsListViewModelBase being an ITabSessionWindow and on IReadOnlyList being covariant.
        /// </summary>
        IReadOnlyList<ITabSessionWindow> ITabSessionWindowSource.Windows => readOnlyOpenedWindows;

        event EventHandler ITabSessionChangeSource.SessionChanged
        {
            // SessionChanged is reachable only through the interface. Window, tab and
            // title/command-line changes all funnel into this one field through
            // RaiseSessionChanged.
            add => sessionChanged += value;
            remove => sessionChanged -= value;
        }

        /// <summary>
        /// The single-instance registration service attached at startup, or null until a shell chooses to
        /// attach one. Newly created windows inherit it, which is what lets a document restored from an
        /// activated file event start as a tab instead of a top-level window.
        /// </summary>
        internal GuestRegistrationService? GuestRegistrationService => guestRegistrationService;

        /// <summary>
        /// Cancels the pending registration behind a handoff token, after its tab was exchanged for the opened
        /// document's content.
        /// </summary>
        /// <param name="token">The handoff token.</param>
        protected void CancelPendingRegistration(string token)
        {
            guestRegistrationService?.CancelRegistration(token);
        }

        /// <summary>
        /// For logging.
        /// </summary>
        protected internal ILogger Logger { get; }

        /// <summary>
        /// Document windows factory.
        /// </summary>
        protected IDockableWindowFactory DockableWindowFactory => dockableWindowFactory;

        /// <summary>
        /// Opens new window and activates it.
        /// </summary>
        public void OpenNewWindow()
        {
            AddNewWindow(true);
        }

        /// <summary>
        /// Creates a new view model and adds it to the window list. Created view model has no property set.
        /// </summary>
        /// <param name="activateHost">
        /// Whether creating the window activates the host, making it visible in the taskbar active area. <see langword="false"/> for a launch
        /// window: it must be activated by the guest it hosts, so the taskbar shows the guest directly (see <see cref="TabsListViewModelBase.ActivateHostOnCreate"/>).
        /// Derived launch contexts override to keep the launch window silent until the guest activates it.
        /// </param>
        /// <returns>
        /// The created window view model.
        /// </returns>
        public virtual TabsListViewModelBase AddNewWindow(bool activateHost = true)
        {
            TabsListViewModelBase tabsListViewModel = CreateTabsListViewModel();
            // Set before Add, because Add raises the collection change and the shell may show the
            // window in response. The flag must already be in place by then.
            tabsListViewModel.ActivateHostOnCreate = activateHost;
            Add(tabsListViewModel);

            return tabsListViewModel;
        }

        /// <summary>
        /// Adds or moves a window to the window list.
        /// </summary>
        /// <param name="tabsListViewModel">Window to be added.</param>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="tabsListViewModel"/> is null.
        /// </exception>
        public void Add(TabsListViewModelBase tabsListViewModel)
        {
            ArgumentNullException.ThrowIfNull(tabsListViewModel);

            // Set host window before subscribing to the window events because otherwise it wouldn't be available on
            // the window open event since the collection change event is raised before the OpenAvailableEmbeddedGuest
            // call (showing the host window). Setting it before adding the window to the collection is what pairs
            // the window with its host so the tab's child can be attached to that host.
            tabsListViewModel.Owner = this;

            // A single-instance shell attaches its registration service to the host before opening any
            // window, and that service is what launcher events (the guest re-opening a document) resolve
            // through — so a window created afterwards must carry it too.
            if (GuestRegistrationService != null)
                tabsListViewModel.AttachRegistrationService(GuestRegistrationService);

            // Raising CollectionChanged here subscribes the window's tabs and raises
            // SessionChanged, so Owner and the registration service must already be set above.
            openedWindows.Add(tabsListViewModel);
        }

        /// <summary>
        /// Opens a tab for the external resource referenced by <paramref name="commandLine"/> in the window chosen
        /// by <see cref="FindLaunchTargetWindow"/>.
        /// </summary>
        /// <param name="commandLine">
        /// Command line identifying the document or application to load; interpreted by the application release.
        /// </param>
        /// <param name="initialTitle">
        /// Title shown until the guest process announces the document's real caption, or <see langword="null"/> to derive it from
        /// <paramref name="commandLine"/>.
        /// </param>
        /// <param name="initialLoadPhase">
        /// The content process's loading phase when the tab is created; a restored tab passes its persisted phase
        /// so a shadow session keeps its badge after a restart.
        /// </param>
        /// <param name="placement">
        /// Whether it activates the tab and the window it shows, or only parks it as a dormant resident without
        /// taking window or tab focus.
        /// </param>
        /// <returns><see langword="null"/> when no window is available to receive the tab.</returns>
        public async Task<TabContentViewModelBase?> OpenTabWithCommandLineAsync(
            string commandLine,
            string? initialTitle = null,
            TabLoadPhase initialLoadPhase = default,
            TabPlacement placement = TabPlacement.Foreground)
        {
            // Both null and an empty string are rejected before any window is looked up.
            ArgumentException.ThrowIfNullOrEmpty(commandLine);

            TabsListViewModelBase? targetWindow = FindLaunchTargetWindow();
            if (targetWindow == null)
            {
                // A parked window can always be activated to show a tab; when none exists there is nowhere to
                // place the tab at all.
                Logger.LogWarn("[TabbedWindows] A tab with a command line was requested but no window is open to receive it.");
                return null;
            }

            return await targetWindow.OpenTabWithCommandLineAsync(commandLine, initialTitle, initialLoadPhase, placement);
        }

        /// <summary>
        /// The window a newly launched tab should go to: the last one the user was working in, or — as a
        /// fallback — the topmost one carrying tabs.
        /// </summary>
        public TabsListViewModelBase? FindLaunchTargetWindow()
        {
            // A dormant window's tab switches report "activated" through the same event, and a parked instance
            // is never the launch target.
            if (lastActivatedWindow != null && lastActivatedWindow.CanReceiveUserRequestedContent)
                return lastActivatedWindow;

            // The fallback follows list order, not z-order: the first window that can present
            // content wins. When none can, the caller gets null and no tab is created.
            foreach (TabsListViewModelBase window in openedWindows)
            {
                if (window.CanPresentContent)
                    return window;
            }

            return null;
        }

        /// <summary>
        /// Whether a tear-out gesture is currently in progress. While it is, every window stays visible even if
        /// its guest tab left it — that is what keeps the tab's interactive child alive for the drag — and the
        /// visibility rule is re-applied when the gesture ends. This whole-set hold is the only guest-show hold a
        /// drag takes; a window whose whole set left waits for the drag in vain and is collapsed out of band when
        /// its guest's loss is observed (<see cref="TabsListViewModelBase.CollapseWindow"/>).
        /// </summary>
        public bool IsDockGestureActive => dockGesture != null;

        /// <summary>
        /// A task that completes when the current tear-out gesture ends, or immediately when none is in
        /// progress. The shell awaits it to finish deferred cleanup of a window whose last tab was torn out.
        /// </summary>
        public Task WhenDockGestureEnds => dockGesture?.Task ?? Task.CompletedTask;

        /// <summary>
        /// Raised when a tear-out gesture begins or ends, so the shell can start or cancel its drag watch.
        /// </summary>
        internal event EventHandler? DockGestureChanged;

        /// <summary>The guest image of the tab whose content process raised the gesture's press — the mirror's walk started there.</summary>
        internal TabContentViewModelBase? DockGesturePressedGuest { get; set; }

        /// <summary>
        /// Whether guest windows are held hidden — true during a tear-out gesture or while <see cref="HoldGuestWindowShows"/>
        /// has a live hold. Exclusion logic and host-initiated guest show requests both respect it.
        /// </summary>
        public bool AreGuestWindowShowsHeld => IsDockGestureActive || guestWindowShowHolds > 0;

        /// <summary>
        /// Raised when the guest-show hold opens or closes, so the shell can re-apply its topmost exclusion
        /// window, dock mirror and suppressed enumeration.
        /// </summary>
        internal event EventHandler? GuestWindowShowsHeldChanged;

        /// <summary>
        /// Holds every guest window hidden until the returned value disposes — for host-internal movement that
        /// would otherwise flash a guest window to the taskbar (the shell window drag). Held windows are shown
        /// again when the hold releases, the mirror renders held guests hidden and spares the exclusion
        /// windows, and suppressed enumeration answers embedded children as invisible while held. A tear-out
        /// gesture supersedes the hold: while one is active windows stay visible for it.
        /// </summary>
        public IDisposable HoldGuestWindowShows()
        {
            // The state is read before incrementing, so only the transition from "not held" to
            // "held" raises the event. For example, a hold taken during an active dock gesture
            // raises nothing, because shows were already held.
            bool alreadyHeld = AreGuestWindowShowsHeld;
            guestWindowShowHolds++;
            if (!alreadyHeld)
            {
                Logger.LogInfo("[TabbedWindows] Guest window shows are held for the host.");
                GuestWindowShowsHeldChanged?.Invoke(this, EventArgs.Empty);
            }

            return new GuestWindowShowHold(this);
        }

        /// <summary>
        /// Releases one guest-show hold; re-evaluation against the new state runs through the hold-changed event.
        /// </summary>
        private void ReleaseGuestWindowShowHold()
        {
            // Only the release that leaves nothing held raises the event. If a dock gesture is
            // still active, or other holds remain, the release is silent.
            guestWindowShowHolds--;
            if (!AreGuestWindowShowsHeld)
            {
                Logger.LogInfo("[TabbedWindows] Guest window shows are released by the host.");
                GuestWindowShowsHeldChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Holds every guest window visible until the drag finishes, so tabs that do not move — the ones the
        /// cursor moved away from while it still presses them — keep collecting movements and the final exclusion
        /// hit-test sees every overlapping window at its current size.
        /// </summary>
        internal void BeginDockGesture()
        {
            if (dockGesture != null)
                return;

            bool heldBefore = AreGuestWindowShowsHeld;
            // Continuations run asynchronously, so code awaiting WhenDockGestureEnds never runs
            // inline inside TrySetResult on the thread ending the gesture.
            dockGesture = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Logger.LogInfo("[TabbedWindows] Dock gesture began: guest window shows are held until the primary button is released.");
            DockGestureChanged?.Invoke(this, EventArgs.Empty);
            // The held-changed event fires only when this gesture actually starts the hold. A hold
            // already taken by HoldGuestWindowShows has already reported it.
            if (!heldBefore)
                GuestWindowShowsHeldChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lifts the hold, resumes each window's dormant evaluation held back during the gesture and completes
        /// <see cref="WhenDockGestureEnds"/>.
        /// </summary>
        internal void EndDockGesture()
        {
            if (dockGesture == null)
                return;

            // The gesture is cleared before any event is raised, so handlers already see
            // IsDockGestureActive false and AreGuestWindowShowsHeld reflecting only the count of
            // remaining holds.
            TaskCompletionSource gesture = dockGesture;
            dockGesture = null;
            DockGesturePressedGuest = null;
            Logger.LogInfo(guestWindowShowHolds > 0
                ? "[TabbedWindows] Dock gesture ended: guest window shows stay held for the host."
                : "[TabbedWindows] Dock gesture ended: guest window shows are released.");

            // The nested finally blocks keep every step running even when a handler throws. Each
            // window still resumes its dormant evaluation, and the task always completes, so
            // awaiters of WhenDockGestureEnds are never stranded.
            try
            {
                try
                {
                    try
                    {
                        DockGestureChanged?.Invoke(this, EventArgs.Empty);
                    }
                    finally
                    {
                        // Only when no hold survived the gesture do guests change show state now; a live hold keeps
                        // them where it left them and the hold's own release is the transition.
                        if (!AreGuestWindowShowsHeld)
                            GuestWindowShowsHeldChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                finally
                {
                    foreach (TabsListViewModelBase window in openedWindows)
                        window.ResumeDormantEvaluationHeldByDockGesture();
                }
            }
            finally
            {
                gesture.TrySetResult();
            }
        }

        /// <summary>
        /// Records the window the user interacted with, so a newly launched tab goes there.
        /// </summary>
        /// <exception cref="ArgumentNullException">If <paramref name="window"/> is null.</exception>
        internal void NotifyWindowActivated(TabsListViewModelBase window)
        {
            ArgumentNullException.ThrowIfNull(window);

            // A parked shell keeps the last user window as its launch target: a guest activating the dormant
            // instance to learn its command line must never become one.
            if (!window.CanReceiveUserRequestedContent)
                return;

            // Logged only on an actual change, so repeated activations of the same window stay
            // quiet.
            if (lastActivatedWindow != window)
            {
                lastActivatedWindow = window;
                Logger.LogDebug($"[TabbedWindows] Launch target window is now the one at index {openedWindows.IndexOf(window)} (tabs={window.OpenedTabs.Count}).");
            }
        }

        /// <summary>
        /// Re-homes <paramref name="tab"/> to <paramref name="targetIndex"/> of
        /// <paramref name="targetWindowVM"/>. The tab's content stays attached to its handle in both
        /// cases, so the visual follows the tab as its parent is re-bound.
        /// </summary>
        /// <param name="tab">The tab being moved.</param>
        /// <param name="targetWindowVM">The destination window. May equal the tab's current parent.</param>
        /// <param name="targetIndex">Index in the destination window's tab list.</param>
        public void MoveTab(TabContentViewModelBase tab, TabsListViewModelBase targetWindowVM, int targetIndex)
        {
            ArgumentNullException.ThrowIfNull(tab);
            ArgumentNullException.ThrowIfNull(targetWindowVM);

            TabsListViewModelBase? sourceWindowVM = tab.Parent;
            // A tab with no parent window is ignored without an error.
            if (sourceWindowVM == null)
                return;

            if (sourceWindowVM == targetWindowVM)
            {
                int currentIndex = sourceWindowVM.OpenedTabs.IndexOf(tab);
                sourceWindowVM.MoveTabWithin(currentIndex, targetIndex);
                return;
            }

            // Cross-window moves go through an explicit insert + remove pair, never a delete and
            // recreate: the guest's native window stays alive and its content is transparently
            // re-parented on the windows host. A move is not a close, so CloseCommand can never
            // fire for the tab and the bridge keeps it alive. The handoff flag is set for the
            // duration of the move even though the new transport makes the tab's content survive
            // the window change by itself, because both windows briefly observe the tab — and the
            // flag is what stops a window that ends up emptied and was meant to close from doing so.
            tab.IsHandoffInProgress = true;
            try
            {
                // The tab is inserted before it is removed, so it is never absent from both
                // windows. For a moment it is listed in both, which is what the handoff flag
                // covers.
                targetWindowVM.InsertTab(targetIndex, tab);
                targetWindowVM.SelectedTab = tab;
                sourceWindowVM.RemoveForMove(tab);
            }
            finally
            {
                // The flag is cleared in finally, so a throwing insert or remove cannot leave the
                // tab permanently marked as handing off.
                tab.IsHandoffInProgress = false;
            }

            // A tear-out gesture owns the source window's lifetime until the drag settles, so the
            // emptied-window close is deferred to the drag watch's cleanup (WindowsListViewModelHelper.cs).
            if (!sourceWindowVM.IsTearOutGestureWindow)
                CloseWindowIfEmptied(sourceWindowVM);
        }

        /// <summary>
        /// Closes <paramref name="window"/> once its last tab has been moved or closed — unless it is the only
        /// window left. A regular manager normally leaves an emptied window in place rather than auto-closing
        /// it, but one in the middle of a close-and-restore must, and the caller decides whether auto-closing
        /// applies. Closing the last window is left to the shell's WM_QUERYENDSESSION / process-exit lifetime
        /// policy (WindowsListViewModelHelper.cs), which must stay intact.
        /// </summary>
        internal void CloseWindowIfEmptied(TabsListViewModelBase window)
        {
            if (window.OpenedTabs.Count > 0)
                return;

            // The first other window that still has tabs decides the close. If every other window
            // is empty too, or this is the only window, nothing is closed.
            foreach (TabsListViewModelBase other in openedWindows)
            {
                if (other == window || other.OpenedTabs.Count == 0)
                    continue;

                IDockableWindowHost? hostWindow = window.HostWindow;
                // A window without a shell host cannot be asked to close and is left in place.
                if (hostWindow == null)
                    return;

                // Closes the tab then runs the window-removal policy, so a tab open in another window
                // makes the emptying one go away; the last surviving window stays for the shell
                // lifetime policy.
                hostWindow.RequestClose();
                return;
            }
        }

        /// <summary>
        /// Creates a brand-new window and moves <paramref name="tab"/> into it at (0, 0). Helper wrapper
        /// around <see cref="AddNewWindow"/> + <see cref="MoveTab"/> — shell callers can replace this
        /// with their own native window creation logic and call <see cref="MoveTab"/> directly.
        /// </summary>
        public TabsListViewModelBase TearOutTabToNewWindow(TabContentViewModelBase tab, int screenX, int screenY)
        {
            ArgumentNullException.ThrowIfNull(tab);

            // The new window activates the host. The tab lands at index 0 of the empty window.
            TabsListViewModelBase newVM = AddNewWindow(true);
            MoveTab(tab, newVM, 0);

            // The window is positioned after the move. A window with no host yet is not moved.
            newVM.HostWindow?.MoveToScreenPosition(screenX, screenY);

            return newVM;
        }

        /// <summary>
        /// Creates a view model for the given <paramref name="host"/>, adds it to the window list and returns it.
        /// </summary>
        /// <param name="host">The shell provided host that is already created.</param>
        /// <returns>The created window view model.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="host"/> is null.</exception>
        public virtual TabsListViewModelBase Add(IDockableWindowHost host)
        {
            TabsListViewModelBase tabsListViewModel = CreateTabsListViewModel(host);
            Add(tabsListViewModel);

            return tabsListViewModel;
        }

        /// <summary>
        /// Creates a default view model when no host is provided.
        /// </summary>
        protected virtual TabsListViewModelBase CreateTabsListViewModel()
        {
            return new TabsListViewModelBase(dockableWindowFactory, Logger);
        }

        /// <summary>
        /// Creates a view model bound to the provided window <paramref name="host"/> before the host window is shown.
        /// </summary>
        protected virtual TabsListViewModelBase CreateTabsListViewModel(IDockableWindowHost host)
        {
            return new TabsListViewModelBase(dockableWindowFactory, Logger, host);
        }

        /// <summary>
        /// Switches the manager into single-instance mode: tabs registered through
        /// <paramref name="guestRegistrationService"/> are created as shadow sessions — a tab with its own
        /// header but no process and no window until first activation — and every primary-instance event
        /// signal — an opened file, an activate request — brings the matching shadow to life in its place
        /// instead of opening a top-level window.
        /// </summary>
        /// <param name="guestRegistrationService">The registration service accepting shadow sessions and driving activation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="guestRegistrationService"/> is null.</exception>
        /// <exception cref="InvalidOperationException">A different registration service is already attached.</exception>
        internal virtual void AttachRegistrationService(GuestRegistrationService guestRegistrationService)
        {
            ArgumentNullException.ThrowIfNull(guestRegistrationService);
            // Re-attaching the same instance is allowed and simply re-propagates it to the
            // windows. Only a different instance throws.
            if (this.guestRegistrationService != null && this.guestRegistrationService != guestRegistrationService)
                throw new InvalidOperationException("A different dockable window registration service is already attached.");

            this.guestRegistrationService = guestRegistrationService;

            // A window can exist before the service is attached — the single-instance host adopts a top-level
            // activation window as its first document only after startup has created the service — and every
            // window decides its own registration mode, so late-attached services reach all windows.
            foreach (TabsListViewModelBase window in openedWindows)
                window.AttachRegistrationService(guestRegistrationService);
        }

        /// <summary>
        /// Forwards window collection changes and keeps per-window tab subscriptions in sync.
        /// </summary>
        private void OnOpenedWindowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            // Old items are unsubscribed before new ones are subscribed. A Replace of a window
            // with itself therefore ends with exactly one subscription.
            if (args.OldItems != null)
            {
                foreach (TabsListViewModelBase window in args.OldItems)
                {
                    UnsubscribeWindow(window);
                }
            }

            if (args.NewItems != null)
            {
                foreach (TabsListViewModelBase window in args.NewItems)
                {
                    SubscribeWindow(window);
                }
            }

            RaiseSessionChanged();
        }

        /// <summary>
        /// Subscribes to a window's tab changes and to each tab currently inside it (the tabs collection may
        /// already be populated when the window is added).
        /// </summary>
        private void SubscribeWindow(TabsListViewModelBase window)
        {
            window.OpenedTabs.CollectionChanged += OnWindowTabsChanged;
            foreach (TabContentViewModelBase tab in window.OpenedTabs)
            {
                tab.PropertyChanged += OnTabPropertyChanged;
            }
        }

        /// <summary>
        /// Undoes <see cref="SubscribeWindow"/>'s subscriptions.
        /// </summary>
        private void UnsubscribeWindow(TabsListViewModelBase window)
        {
            window.OpenedTabs.CollectionChanged -= OnWindowTabsChanged;
            foreach (TabContentViewModelBase tab in window.OpenedTabs)
            {
                tab.PropertyChanged -= OnTabPropertyChanged;
            }
        }

        /// <summary>
        /// Keeps the per-tab subscriptions tracking tabs moving between windows and still raising
        /// <see cref="ITabSessionChangeSource.SessionChanged"/>.
        /// </summary>
        private void OnWindowTabsChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            // Tabs removed from one window lose their handler here and regain it when inserted
            // into another. During a move each tab is subscribed once per window that lists it.
            if (args.OldItems != null)
            {
                foreach (TabContentViewModelBase tab in args.OldItems)
                {
                    tab.PropertyChanged -= OnTabPropertyChanged;
                }
            }

            if (args.NewItems != null)
            {
                foreach (TabContentViewModelBase tab in args.NewItems)
                {
                    tab.PropertyChanged += OnTabPropertyChanged;
                }
            }

            RaiseSessionChanged();
        }

        /// <summary>
        /// Raises <see cref="ITabSessionChangeSource.SessionChanged"/> for the title and command-line notifications
        /// a session cares about; purely visual property changes stay silent.
        /// </summary>
        private void OnTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only Title and CommandLine changes reach the session. Other property changes are
            // ignored so they do not trigger saves.
            if (args.PropertyName == nameof(TabContentViewModelBase.Title)
                || args.PropertyName == nameof(TabContentViewModelBase.CommandLine))
            {
                RaiseSessionChanged();
            }
        }

        private void RaiseSessionChanged()
        {
            sessionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marshals the process lifecycle events back to the captured synchronization context — the window and
        /// tab model is main thread affine and observers outside do not need to know that a guest's callback
        /// runs somewhere else. Without a captured context the work runs inline.
        /// </summary>
        private void OnContentProcessStarted(object? sender, ContentProcessStartedEventArgs args)
        {
            // Process events arrive on other threads, so the lookup and mutation are posted to the
            // captured context. A tab already gone by then is ignored.
            RunOnCapturedContext(() =>
            {
                TabContentViewModelBase? tab = FindTabByToken(args.Token);
                if (tab == null)
                    return;

                tab.SetGuestProcessId(args.ProcessId);
                RaiseSessionChanged();
            });
        }

        /// <summary>
        /// Handles a guest process that stopped running in any window. When some window pinned that guest it
        /// handles the disappearance alone — its adopted window survives and the guest's document stays open in
        /// the host (see <see cref="TabsListViewModelBase.TryHandlePinnedGuestExited"/>). Otherwise a clean exit
        /// just removes the tab, whereas a crashed one — a non-zero exit code without a recorded close — is
        /// relaunched instead of letting the tab silently disappear.
        /// </summary>
        private void OnContentProcessExited(object? sender, ContentProcessExitedEventArgs args)
        {
            RunOnCapturedContext(() =>
            {
                // The pinned handling runs first; when it claims the exit, the ordinary
                // remove/relaunch path below is skipped.
                if (TryHandlePinnedGuestExited(args))
                    return;

                HandleContentProcessExited(args);
            });
        }

        /// <summary>
        /// Lets the window that pinned a guest handle that guest's process going away, reporting a crash when the
        /// guest exited with a non-zero code and a known process id. With no window pinning it, returns
        /// <see langword="false"/>.
        /// </summary>
        private bool TryHandlePinnedGuestExited(ContentProcessExitedEventArgs args)
        {
            foreach (TabsListViewModelBase window in openedWindows)
            {
                if (!window.TryHandlePinnedGuestExited(args.Token, args.ExitCode))
                    continue;

                // A process id of 0 is treated as unknown, so an exit with no known process is not
                // reported as a crash even with a non-zero code.
                if (args.ExitCode != 0 && args.ProcessId != 0)
                    HandlePinnedGuestCrashed(args.ProcessId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports a crash by a guest whose window pinned the document it went away without taking it with it —
        /// the window that adopted the guest's native window still goes away in that case too, and a launcher
        /// whose document stays open in the recovered host would rather be informed it crashed than left
        /// waiting. A no-op by default.
        /// </summary>
        /// <param name="processId">The process id of the crashed guest.</param>
        protected virtual void HandlePinnedGuestCrashed(int processId)
        {
        }

        /// <summary>
        /// Handles a content-process exit on the manager's main thread: a tab without a dockable window has its
        /// registration cancelled, a tab whose host close is in flight or whose guest exited cleanly (or already
        /// crashed once) is removed, and a crashed guest is relaunched once.
        /// </summary>
        protected virtual void HandleContentProcessExited(ContentProcessExitedEventArgs args)
        {
            TabContentViewModelBase? tab = FindTabByToken(args.Token);
            if (tab == null)
                return;

            // This check runs first, so a tab without a dockable window is never relaunched or
            // removed here. Only its pending registration is cancelled.
            if (tab.DockableWindow == null)
            {
                // The exit carries no process to compare and the mirror client already finished (its
                // lifetime is its process), so the registration can only have double-completed — cancel so
                // its task never opens a phantom window.
                GuestRegistrationService?.CancelRegistration(args.Token);
                return;
            }

            // The guest this window pinned can go away without the window's own reason for existing: the
            // document it was opened for may have left it, or — with the document still open — the window is
            // the host's again, and its empty guest tab must be removed so the shell's close policy can decide.
            if (tab.IsHostCloseInFlight)
            {
                tab.RemoveAfterContentExit();
                return;
            }

            // A non-zero exit is the only automatic signal a crash decision can stand on: a clean or
            // user-activated exit (save-and-close) reports zero. A second crash while the relaunched document
            // is live removes the tab instead of looping.
            if (args.ExitCode == 0 || tab.HasBeenRelaunchedAfterCrash)
            {
                tab.RemoveAfterContentExit();
                return;
            }

            // The flag is set before the relaunch starts, so an exit during the relaunch hits the
            // removal branch instead of relaunching again. The relaunch task is not awaited, and a
            // tab with no parent is not relaunched.
            tab.HasBeenRelaunchedAfterCrash = true;
            tab.Parent?.RelaunchTabAsync(tab);
        }

        /// <summary>
        /// Runs on the synchronization context the manager was constructed under, or inline when none exists
        /// (constructed outside a synchronization context — the created manager can never move work to another
        /// thread then) or the caller is already on it.
        /// </summary>
        private void RunOnCapturedContext(Action action)
        {
            // The work runs inline when already on the context, which keeps order and avoids a
            // needless post. Otherwise Post queues it and returns immediately, so the handler
            // never blocks the raising thread.
            if (synchronizationContext == null || SynchronizationContext.Current == synchronizationContext)
            {
                action();
                return;
            }

            synchronizationContext.Post(_ => action(), null);
        }

        /// <summary>
        /// Finds the tab whose <see cref="TabContentViewModelBase.Id"/> matches the provider-issued token, or
        /// returns <see langword="null"/> when none matches (a token already cleaned up, or one for a guest
        /// whose tab was a programmer error to construct with a different Id).
        /// </summary>
        protected TabContentViewModelBase? FindTabByToken(string token)
        {
            // The token must be a Guid in "N" format (32 hex digits, no hyphens). A hyphenated or
            // braced form returns null even when it names an existing tab.
            if (!Guid.TryParseExact(token, "N", out Guid id))
                return null;

            foreach (TabsListViewModelBase window in openedWindows)
            {
                foreach (TabContentViewModelBase tab in window.OpenedTabs)
                {
                    if (tab.Id == id)
                        return tab;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps the host window shows and the dock mirror held back for the lifetime of a
        /// <see cref="WindowsListViewModelBase.HoldGuestWindowShows"/> call. <see cref="Dispose"/> releases the
        /// hold exactly once.
        /// </summary>
        private sealed class GuestWindowShowHold : IDisposable
        {
            private WindowsListViewModelBase? owner;

            public GuestWindowShowHold(WindowsListViewModelBase owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                // Exchange makes Dispose release at most once, even when called twice or
                // concurrently. The second call finds null and does nothing.
                Interlocked.Exchange(ref owner, null)?.ReleaseGuestWindowShowHold();
            }
        }
    }
}
