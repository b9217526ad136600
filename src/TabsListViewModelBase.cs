using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuareFen;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.DockHost.Presentation.Session;
using QuareFen.Docking.Shared;
using QuareFen.Docking.Shared.Logic;
using QuareFen.Presentation.AutomaticDialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.DockHost.Presentation;

/// <summary>
/// MVVM base for a dockable window that opens a stack of hosted tabs.
/// Owns the tab collection, tabbed navigation, the per-tab
/// registration handshake, and host lifecycle (close-all, tab
/// removal + owner window-empty check).
///
/// Focused host extensions can customize selection reactions or opening actions without rebinding this base.
/// </summary>
public partial class TabsListViewModelBase : ObservableObject, ITabSessionWindow, IDockDestination, IAutomaticDialogWindow
{
    /// <summary>
    /// The automatic-dialog view of this window: it may present a dialog
    /// while it may present its own content.
    /// </summary>
    bool IAutomaticDialogWindow.CanPresent => CanPresentContent;

    /// <summary>Busy while input is blocked by a guest modal or a host dialog.</summary>
    bool IAutomaticDialogWindow.IsBusy => IsInputBlocked;

    /// <summary>The owner's gesture boundary: the current tab drag's end, or a
    /// completed one (see <see cref="WindowsListViewModelBase.WhenDockGestureEnds"/>).</summary>
    Task IAutomaticDialogWindow.WhenGestureEnds
        => Owner?.WhenDockGestureEnds ?? Task.CompletedTask;

    /// <summary>Hold the guest-window shows behind a raised host dialog.</summary>
    IDisposable IAutomaticDialogWindow.HoldGuestWindows()
        => Owner?.HoldGuestWindowShows() ?? NoGuestHold.Instance;

    private sealed class NoGuestHold : IDisposable
    {
        public static readonly NoGuestHold Instance = new();
        public void Dispose()
        {
        }
    }

    /// <summary>Guest registration timeout; tests may shorten it.</summary>
    internal static TimeSpan RegistrationTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a tab's own close may decide quietly before the window brings the tab to the
    /// foreground to ask its question. Tests override it.</summary>
    internal static TimeSpan PromptGrace { get; set; } = TimeSpan.FromSeconds(1);

    private bool isClosingAllTabs;
    /// <summary>
    /// A count of open host dialogs. Enter and Leave calls must pair up, since an unpaired Leave
    /// drives it below zero and IsInputBlocked then ignores host dialogs.
    /// </summary>
    private int hostDialogs;

    /// <summary>The window's MVVM owner, attached by the composition
    /// root right after construction. It stays null for a window
    /// built directly (a test).</summary>
    public WindowsListViewModelBase? Owner { get; internal set; }

    public ObservableCollection<TabContentViewModelBase> OpenedTabs => openedTabs;

    [ObservableProperty]
    public partial TabContentViewModelBase? SelectedTab { get; set; }

    IReadOnlyList<ITabSessionTab> ITabSessionWindow.Tabs => openedTabs;

    private readonly ObservableCollection<TabContentViewModelBase> openedTabs = [];
    /// <summary>
    /// The context is captured on the constructing thread, so dormant evaluations are posted there.
    /// A view model built off the UI thread gets no context.
    /// </summary>
    private readonly SynchronizationContext? synchronizationContext =
        SynchronizationContext.Current;
    private bool dormantSelectionEvaluationPending;
    private bool dormantEvaluationHeldByDockGesture;
    /// <summary>
    /// Keyed by the closing tab. An entry exists only while TryCloseTab for that tab is running.
    /// </summary>
    private readonly Dictionary<TabContentViewModelBase, TabContentViewModelBase> selectedWhenCloseBegan = [];
    private readonly TaskCompletionSource embeddedContentHostReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IDockableWindowFactory dockableWindowFactory;
    private GuestRegistrationService? guestRegistrationService;
    private IDockableWindowHost? hostWindow;

    /// <summary>
    /// The window's own dock host (null for a window built directly
    /// with no host around it, e.g. a unit test).
    /// </summary>
    public IDockableWindowHost? HostWindow => hostWindow;

    /// <summary>
    /// Whether opening this window's home/start content should
    /// also activate its host.
    /// </summary>
    public bool ActivateHostOnCreate { get; internal set; } = true;

    /// <summary>Completes when the page's embedded content host has
    /// first appeared.</summary>
    public Task EmbeddedContentHostReady => embeddedContentHostReady.Task;

    /// <summary>
    /// TrySetResult makes repeated calls harmless; the first one completes the task.
    /// </summary>
    internal void MarkEmbeddedContentHostReady()
        => embeddedContentHostReady.TrySetResult();

    /// <summary>
    /// Cancel every waiter of <see cref="EmbeddedContentHostReady"/>
    /// when the window dies before its container ever appeared, so
    /// guests waiting for a container stop waiting.
    /// </summary>
    internal void CancelEmbeddedContentHostReady()
    {
        // If the host was already ready, this does nothing, and only the per-guest waits below are
        // cancelled.
        embeddedContentHostReady.TrySetCanceled();

        // Each tab waits on its own container task, so cancelling the shared task alone would
        // leave those waiters hanging.
        PinnedGuest?.CancelEmbeddedContainerWait();
        foreach (var tab in openedTabs)
            tab.CancelEmbeddedContainerWait();
    }

    /// <summary>
    /// The page's own logger, shared by the tab collection and its
    /// tabs.
    /// </summary>
    protected internal ILogger Logger { get; }

    public TabsListViewModelBase(IDockableWindowFactory dockableWindowFactory, ILogger logger)
    {
        this.dockableWindowFactory = dockableWindowFactory ?? throw new ArgumentNullException(nameof(dockableWindowFactory));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public TabsListViewModelBase(IDockableWindowFactory dockableWindowFactory, ILogger logger, IDockableWindowHost hostWindow) : this(dockableWindowFactory, logger)
    {
        AttachHost(hostWindow);
    }

    /// <summary>
    /// Binds this tab collection to the window content that owns it.
    /// </summary>
    public void AttachHost(IDockableWindowHost hostWindow)
    {
        ArgumentNullException.ThrowIfNull(hostWindow);
        // A host can be attached only once. Attaching it again, even the same instance, throws.
        if (this.hostWindow != null)
            throw new InvalidOperationException("A host is already attached to this window view model.");

        this.hostWindow = hostWindow;
    }

    /// <summary>
    /// True while the window is closing all its tabs.
    /// </summary>
    public bool IsClosingAllTabs
    {
        get => isClosingAllTabs;
        private set
        {
            if (isClosingAllTabs == value)
                return;

            isClosingAllTabs = value;
            OnPropertyChanged(nameof(IsClosingAllTabs));
            // IsHomeShown depends on this flag, so a change to it must be signalled for both.
            OnPropertyChanged(nameof(IsHomeShown));
        }
    }

    /// <summary>
    /// True while nothing is selected and the window is not closing
    /// all its tabs: the window shows its home screen.
    /// </summary>
    public bool IsHomeShown => SelectedTab == null && !IsClosingAllTabs;

    /// <summary>
    /// True once the window's host is gone.
    /// </summary>
    public bool IsHostClosed { get; private set; }

    /// <summary>Mark the host gone. Called by the composition root
    /// when the host window actually closes.</summary>
    internal void MarkHostClosed() => IsHostClosed = true;

    /// <summary>
    /// True when a window may present its own home/start content: not
    /// closed-host, not closing-all, opts in to activation and is not
    /// a visual detached-tab container.
    /// </summary>
    public bool CanPresentContent
        => !IsHostClosed && !IsClosingAllTabs && ActivateHostOnCreate && !IsTearOutGestureWindow;

    /// <summary>
    /// True when user-requested content may be handed to this window.
    /// </summary>
    public bool CanReceiveUserRequestedContent
        => !IsHostClosed && !IsClosingAllTabs;

    /// <summary>
    /// True for a tab container created while a visual detached-tab
    /// drag is active; such a window does not present its own content.
    /// </summary>
    public bool IsTearOutGestureWindow { get; set; }

    /// <summary>
    /// Invoked once every tab has been closed during a close-all, so
    /// the host can close this (now empty) window. Set by the window
    /// wrapper. Not fired on an ordinary single-tab close.
    /// </summary>
    internal Action? AllTabsClosed { get; set; }

    /// <summary>
    /// The window's pinned guest: content that lives with this window
    /// and is kept out of its tab list. Null until
    /// <see cref="EnsurePinnedGuest"/> creates it.
    /// </summary>
    public TabContentViewModelBase? PinnedGuest { get; private set; }

    /// <summary>
    /// Creates this window's pinned guest, dormant until it is first
    /// shown with <see cref="ShowPinnedGuest()"/>. Returns the existing
    /// guest when one is already pinned.
    /// </summary>
    public TabContentViewModelBase EnsurePinnedGuest(string contentKey, string commandLine, string? initialTitle = null)
    {
        ArgumentNullException.ThrowIfNull(commandLine);

        // A second call returns the first guest unchanged and ignores the new key, command line
        // and title.
        if (PinnedGuest is { } existing)
            return existing;

        // The pinned guest gets the parent link but is never added to openedTabs, so tab
        // iteration, PreviousTab and close-all's loop skip it.
        var guest = CreateTabViewModel(Guid.NewGuid());
        guest.SetParent(this);
        guest.ContentKey = contentKey;
        guest.CommandLine = commandLine;
        if (!string.IsNullOrEmpty(initialTitle))
            guest.SeedTitle(initialTitle);
        guest.IsGuestDormant = true;

        PinnedGuest = guest;
        Logger.LogInfo($"[TabbedWindows] Pinned guest created token={RegistrationTokenFor(guest)} DORMANT (launches when first shown).");
        OnPropertyChanged(nameof(PinnedGuest));
        return guest;
    }

    /// <summary>
    /// Shows the pinned guest — launching it first when still dormant.
    /// </summary>
    public void ShowPinnedGuest() => ShowPinnedGuest(section: null);

    /// <summary>
    /// Shows the pinned guest and, when a section was requested,
    /// navigates it there once it has launched.
    /// </summary>
    public void ShowPinnedGuest(string? section)
    {
        var guest = PinnedGuest;
        if (guest is null)
            return;

        // Clearing the selection shows home, where the pinned guest lives. If that changes the
        // selection and the guest is dormant, the change handler also schedules an evaluation;
        // EnsureGuestLaunchedAsync's guard keeps it to one launch.
        SelectedTab = null;
        ShowPinnedGuestAsync(guest, section).Forget(Logger);
    }

    /// <summary>
    /// The surface this window presents home sections on when it has
    /// no pinned guest to host them.
    /// </summary>
    public IHomeSectionPresenter? HomeSectionPresenter { get; set; }

    /// <summary>
    /// Puts a home-section request where this window can show it: on
    /// the pinned guest, else on the home section presenter. Otherwise
    /// the request is dropped.
    /// </summary>
    internal void ShowHomeSection(string section)
    {
        if (PinnedGuest is not null)
        {
            ShowPinnedGuest(section);
            return;
        }

        if (HomeSectionPresenter is { } presenter)
        {
            // This is checked only on the presenter path; the pinned-guest path above relies on
            // EnsureGuestLaunchedAsync's own closing checks.
            if (!CanReceiveUserRequestedContent)
            {
                Logger.LogInfo($"[TabbedWindows] Home section '{section}' was requested for a window that is closing; dropped.");
                return;
            }

            SelectedTab = null;
            // An empty section still selects home and activates the window, but does not navigate.
            if (!string.IsNullOrEmpty(section))
                presenter.PresentSection(section);
            hostWindow?.Activate();
            return;
        }

        Logger.LogWarn($"[TabbedWindows] Home section '{section}' was requested, but this window has no home screen to show it in; dropped.");
    }

    /// <summary>
    /// Launches a dormant guest first, then navigates it when a home
    /// section was requested.
    /// </summary>
    private async Task ShowPinnedGuestAsync(TabContentViewModelBase guest, string? section)
    {
        await EnsureGuestLaunchedAsync(guest);

        if (string.IsNullOrEmpty(section))
            return;

        // The section request is dropped if the launch left no window, for example when it failed
        // or the guest stayed dormant.
        guest.DockableWindow?.ShowSection(section);
    }

    /// <summary>
    /// Closing the window closes its guest with it. A dormant guest has
    /// no window, so there is nothing to close.
    /// </summary>
    private void ClosePinnedGuest()
    {
        var guest = PinnedGuest;
        if (guest is null)
            return;

        // A null result means no guest window was attached, as for a dormant guest, so there is
        // nothing to close and the flags stay as they are.
        var detachedGuest = guest.DetachDockableWindow();
        if (detachedGuest is null)
            return;

        // Marked dormant before the asynchronous close, so the guest can launch again if this
        // window later shows home.
        guest.IsGuestDormant = true;
        Logger.LogInfo($"[TabbedWindows] Pinned guest closes with its window (token={RegistrationTokenFor(guest)}).");
        // The close is not awaited, so close-all reports success without waiting for the guest to
        // finish closing.
        detachedGuest.TryClose().Forget(Logger);
    }

    /// <summary>
    /// Is this tab still hosted by this window? A tab that was moved
    /// out must not have its guest launched by this window.
    /// </summary>
    internal bool IsStillHosted(TabContentViewModelBase tab)
        => openedTabs.Contains(tab) || (ReferenceEquals(tab, PinnedGuest) && !IsHostClosed);

    /// <summary>
    /// Handles the exit of the pinned guest's process: the guest goes
    /// dormant again and is relaunched at once when the window shows
    /// home. False when this is not the pinned guest's exit.
    /// </summary>
    internal bool TryHandlePinnedGuestExited(string token, int exitCode)
    {
        var guest = PinnedGuest;
        if (guest is null || RegistrationTokenFor(guest) != token)
            return false;

        if (guest.DockableWindow is null)
        {
            // A stale generation's exit: cancel the still-pending registration
            // it abandoned; the in-flight launch keeps owning the placeholder.
            guestRegistrationService?.CancelRegistration(token);
            return true;
        }

        // A live guest's exit makes it dormant again, so the next time home is shown (or right
        // away, below) a new process launches under the same token.
        guest.DetachDockableWindow();
        guest.IsGuestDormant = true;
        Logger.LogInfo($"[TabbedWindows] Pinned guest exited (token={token}, exitCode={exitCode}); dormant again.");

        // A window showing home wants its guest back right away; a failure
        // here leaves it dormant until the next activation.
        if (SelectedTab is null && HostWindow is not null && CanPresentContent)
            EnsureGuestLaunchedAsync(guest).Forget(Logger);

        return true;
    }

    /// <summary>Internal opener: launches the commandLine-driven content
    /// and registers it under a fresh token. When
    /// <paramref name="restoreId"/> is supplied (AddRestoredTabAsync
    /// path), the new tab view model is constructed with that id so
    /// post-restart handling can match the saved state's Id.</summary>
    private async Task<TabContentViewModelBase> OpenTabAsync(
        string? contentKey,
        Guid? restoreId,
        string? initialTitle = null,
        string? commandLine = null,
        GuestLaunchMode launchMode = GuestLaunchMode.Immediate,
        TabLoadPhase initialLoadPhase = TabLoadPhase.Unknown,
        int restoredProcessId = 0,
        bool takeSelection = true)
    {
        // With no host, a null tab is returned despite the non-nullable type. Callers that can run
        // without a host must allow for it.
        if (HostWindow is null)
            return null!;

        var registrationService = guestRegistrationService;
        if (registrationService is null)
            throw new InvalidOperationException(
                "Dockable window registration service is not attached. " +
                "Create tabs through TabbedWindowsManager.");

        var id = restoreId ?? Guid.NewGuid();
        var tab = CreateTabViewModel(id);
        // Registration tokens derive from the Id, so a restored tab built with another id would
        // register under a token that the restart handling cannot match.
        if (tab.Id != id)
            throw new InvalidOperationException(
                $"{GetType().Name}.CreateTabViewModel must construct the tab with the supplied id " +
                $"(expected {id}, got {tab.Id}).");

        tab.SetParent(this);
        tab.ContentKey = contentKey;
        tab.CommandLine = commandLine ?? string.Empty;
        tab.SetGuestProcessId(restoredProcessId);
        if (!string.IsNullOrEmpty(initialTitle))
            tab.SeedTitle(initialTitle);
        tab.SeedLoadPhase(initialLoadPhase);

        var token = RegistrationTokenFor(tab);

        // A dormant tab is added without launching its guest; the guest
        // launches on the tab's first activation.
        if (launchMode == GuestLaunchMode.OnFirstActivation)
        {
            tab.IsGuestDormant = true;

            AddTab(tab);
            if (takeSelection)
                SelectedTab = tab;

            Logger.LogInfo($"[TabbedWindows] OpenTab token={token} restore={restoreId.HasValue} openedTabs={openedTabs.Count} selected={takeSelection} DORMANT (guest launch deferred to first activation).");
            return tab;
        }

        // The pending registration is created before the tab is added and launched, so a guest
        // that registers quickly finds its entry.
        var startingEvent = registrationService.BeginRegistration(token, tab);
        AddTab(tab);
        // An immediate launch always takes the selection; takeSelection applies only to dormant
        // tabs.
        SelectedTab = tab;
        Logger.LogInfo($"[TabbedWindows] OpenTab token={token} restore={restoreId.HasValue} openedTabs={openedTabs.Count}");

        try
        {
            await LaunchContentAsync(tab, registrationService, startingEvent, commandLine ?? string.Empty);
            return tab;
        }
        catch
        {
            // The pending registration is cancelled before the tab is handled and the exception
            // rethrown. The containment check skips tabs already removed, for example by a close
            // during boot.
            registrationService.CancelRegistration(token);
            if (openedTabs.Contains(tab))
                HandleContentLaunchFailed(tab);
            throw;
        }
    }

    /// <summary>
    /// Called when a tab's content could not be launched. The default
    /// removes the tab.
    /// </summary>
    public virtual void HandleContentLaunchFailed(TabContentViewModelBase tab)
    {
        Remove(tab);
    }

    /// <summary>
    /// Correlates a guest's launch (token) with its registration. One
    /// function, so the launch and the pending-registration key can
    /// never drift apart.
    /// </summary>
    private static string RegistrationTokenFor(TabContentViewModelBase tab)
        => tab.Id.ToString("N", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Starts the tab's content process and waits until it registers,
    /// failing after <see cref="RegistrationTimeout"/>.
    /// </summary>
    private async Task LaunchContentAsync(
        TabContentViewModelBase tab,
        GuestRegistrationService registrationService,
        Task registrationTask,
        string launchArguments,
        Action? onContentProcessStarted = null)
    {
        var token = RegistrationTokenFor(tab);

        // A guest that renders into the window's embedded container cannot
        // launch before that container exists.
        if (tab.HasEmbeddedContentHost && tab.EmbeddedContainerHwnd == IntPtr.Zero)
            throw new InvalidOperationException(
                $"The window's embedded content host is not loaded yet; await EmbeddedContentHostReady before opening tabs (token {token}).");

        // The site is published with a delegate, not the handle value, so the registration side
        // reads the container handle at the time it needs it.
        var startInfo = registrationService.PublishSite(token, () => tab.EmbeddedContainerHwnd);
        await dockableWindowFactory.StartNewInstance(new TabLaunchRequest(token, tab.ContentKey, launchArguments, startInfo));
        onContentProcessStarted?.Invoke();
        Logger.LogInfo($"[TabbedWindows] LaunchContent content process launched, awaiting registration (token={token}).");

        // Racing the registration against a timer: Task.Delay is not cancelled, so a timer keeps
        // running after a quick registration. With the default 30 s timeout, a guest that
        // registers after 31 s fails this launch.
        var completed = await Task.WhenAny(registrationTask, Task.Delay(RegistrationTimeout));
        if (completed != registrationTask)
        {
            Logger.LogWarn($"[TabbedWindows] LaunchContent registration TIMED OUT (token={token}).");
            throw new InvalidOperationException(
                $"Dockable window did not register within {RegistrationTimeout.TotalSeconds:F0}s (token {token}).");
        }

        // Awaited again only so a faulted or cancelled registration rethrows its own exception
        // here; the WhenAny above never throws.
        await registrationTask;
        Logger.LogInfo($"[TabbedWindows] LaunchContent registration completed handle=0x{tab.GuestWindowHandle.ToInt64():X} (token={token}).");
        // The registration can complete after the tab was closed mid-boot, and then no window is
        // attached. This is reported as a failure so callers run their cleanup path.
        if (tab.DockableWindow is null)
            throw new InvalidOperationException(
                $"The tab was closed while its content was booting (token {token}).");

        Logger.LogInfo($"[TabbedWindows] LaunchContent SetDockableWindow done (token={token}).");
    }

    /// <summary>
    /// Launches a dormant tab's guest on its first activation: waits for
    /// the embedded container when the tab needs one, then launches and
    /// registers the guest. On failure the tab is removed when its
    /// process had started; otherwise it stays dormant and a later
    /// activation retries.
    /// </summary>
    internal async Task EnsureGuestLaunchedAsync(TabContentViewModelBase tab)
    {
        ArgumentNullException.ThrowIfNull(tab);

        // One in-flight launch per open tab: a caller that finds the guest
        // already live, already launching or moved away backs off.
        if (!tab.IsGuestDormant || tab.IsGuestLaunchInFlight || !IsStillHosted(tab))
            return;

        if (IsHostClosed || IsClosingAllTabs)
        {
            Logger.LogInfo($"[TabbedWindows] EnsureGuestLaunched token={RegistrationTokenFor(tab)}: the window is closed or closing its tabs; the guest stays dormant.");
            return;
        }

        var registrationService = guestRegistrationService;
        if (registrationService is null)
        {
            Logger.LogWarn($"[TabbedWindows] EnsureGuestLaunched token={RegistrationTokenFor(tab)}: no registration service attached; the guest stays dormant.");
            return;
        }

        var token = RegistrationTokenFor(tab);
        // The in-flight flag is set before the dormant flag is cleared, so a concurrent caller is
        // turned away by one guard or the other at every point.
        tab.IsGuestLaunchInFlight = true;

        tab.IsGuestDormant = false;
        Logger.LogInfo($"[TabbedWindows] EnsureGuestLaunched token={token}: launching the dormant guest (first activation).");
        var contentProcessStarted = false;
        try
        {
            // Content needs the window's visual container only when this
            // guest renders into it.
            if (tab.HasEmbeddedContentHost
                && tab.EmbeddedContainerHwnd == IntPtr.Zero)
            {
                Logger.LogInfo($"[TabbedWindows] EnsureGuestLaunched token={token}: awaiting this guest's embedded container.");
                try
                {
                    // This await can outlast the tab's stay in this window, so hosting is checked
                    // again once it returns.
                    await tab.EmbeddedContainerReady;
                }
                catch (OperationCanceledException)
                {
                    // The window died before its container appeared.
                    tab.IsGuestDormant = true;
                    Logger.LogInfo($"[TabbedWindows] EnsureGuestLaunched token={token}: the window will never provide a container; the guest stays dormant.");
                    return;
                }

                if (!IsStillHosted(tab))
                {
                    tab.IsGuestDormant = true;
                    Logger.LogInfo($"[TabbedWindows] EnsureGuestLaunched token={token}: the tab left this window while waiting; still dormant.");
                    return;
                }
            }

            var registrationTask = registrationService.BeginRegistration(token, tab);
            await LaunchContentAsync(
                tab,
                registrationService,
                registrationTask,
                tab.CommandLine ?? string.Empty,
                () => contentProcessStarted = true);
        }
        catch (Exception ex)
        {
            // Cancelling the registration entry lets a started child exit.
            registrationService.CancelRegistration(token);

            // The tab is removed only when a process actually started, because its token would
            // otherwise stay bound to a live child. A failure before the start leaves a reusable
            // dormant placeholder.
            if (contentProcessStarted && openedTabs.Contains(tab))
            {
                Logger.LogWarn($"[TabbedWindows] EnsureGuestLaunched FAILED after the guest process started (token={token}); removing the tab so the token dies with it. {ex.GetType().Name}: {ex.Message}");
                Remove(tab);
            }
            else
            {
                Logger.LogWarn($"[TabbedWindows] EnsureGuestLaunched FAILED (token={token}); the placeholder stays dormant and a later activation retries. {ex.GetType().Name}: {ex.Message}");
                tab.IsGuestDormant = true;
                // When this tab has been moved away, its new window
                // re-evaluates its dormant selection.
                if (!ReferenceEquals(tab.Parent, this))
                    tab.Parent?.ScheduleDormantSelectionEvaluation();
            }
        }
        finally
        {
            // The flag is cleared in finally, including on the early returns inside the try, so a
            // later activation is never locked out.
            tab.IsGuestLaunchInFlight = false;
        }
    }

    /// <summary>
    /// Re-launches a tab's guest: the same view model with a fresh guest
    /// process, registered under its token.
    /// </summary>
    public virtual async Task RelaunchTabAsync(TabContentViewModelBase tab)
    {
        ArgumentNullException.ThrowIfNull(tab);

        if (!openedTabs.Contains(tab) || guestRegistrationService is not { } registrationService)
            return;

        // The old window is detached before the new registration begins, so the relaunch waits on
        // a fresh registration and not on the previous guest.
        tab.DetachDockableWindow();
        var token = RegistrationTokenFor(tab);
        var startingEvent = registrationService.BeginRegistration(token, tab);
        Logger.LogInfo($"[TabbedWindows] RelaunchTab token={token} openedTabs={openedTabs.Count}");
        try
        {
            await LaunchContentAsync(tab, registrationService, startingEvent, tab.CommandLine ?? string.Empty);
        }
        catch (Exception ex)
        {
            Logger.LogWarn($"[TabbedWindows] RelaunchTab FAILED (token={token}): {ex.Message}");
            registrationService.CancelRegistration(token);
            // Unlike OpenTabAsync, a relaunch failure is logged and absorbed, so callers of
            // RelaunchTabAsync never see the exception.
            if (openedTabs.Contains(tab))
                HandleContentLaunchFailed(tab);
        }
    }

    /// <summary>
    /// Creates a window's tab model with the given id. Override where tab
    /// models are constructed differently (e.g. from an injected
    /// content-specific factory).
    /// </summary>
    protected virtual TabContentViewModelBase CreateTabViewModel(Guid id) => new(id);

    /// <summary>
    /// Attaches the registration service tabs register through; a
    /// different service may not replace it.
    /// </summary>
    internal virtual void AttachRegistrationService(GuestRegistrationService guestRegistrationService)
    {
        ArgumentNullException.ThrowIfNull(guestRegistrationService);
        // Attaching the same instance again is allowed; only a different service is rejected.
        if (this.guestRegistrationService is not null
            && !ReferenceEquals(this.guestRegistrationService, guestRegistrationService))
        {
            throw new InvalidOperationException(
                "A different dockable window registration service is already attached.");
        }

        this.guestRegistrationService = guestRegistrationService;
    }

    /// <summary>
    /// Extension seam that fires on every selection change after the
    /// base's IsActive flip and IsHomeShown notification.
    /// </summary>
    protected virtual void HandleSelectedTabChanged(TabContentViewModelBase? oldTab, TabContentViewModelBase? newTab)
    {
    }

    /// <summary>
    /// Evaluates, once on the UI context, which dormant guest the settled
    /// selection wants launched, and launches it.
    /// </summary>
    private void ScheduleDormantSelectionEvaluation()
    {
        // Without a captured UI context (for example, a window built off the UI thread) no
        // evaluation is ever scheduled, and dormant guests launch only through explicit calls.
        if (synchronizationContext is null || dormantSelectionEvaluationPending)
            return;

        dormantSelectionEvaluationPending = true;
        // The pending flag merges every request made before the post runs into one evaluation. The
        // decision reads the state as it stands when the post runs, not at request time.
        synchronizationContext.Post(_ =>
        {
            dormantSelectionEvaluationPending = false;
            if (SettledDormantGuest() is not { } guest)
                return;

            // While a dock gesture is active only the guest it pressed may
            // launch; the rest waits for the gesture to end.
            if (Owner is { IsDockGestureActive: true } owner
                && !ReferenceEquals(guest, owner.DockGesturePressedGuest))
            {
                dormantEvaluationHeldByDockGesture = true;
                return;
            }

            EnsureGuestLaunchedAsync(guest).Forget(Logger);
        }, null);
    }

    /// <summary>
    /// The guest the settled state wants launched, when there is one: the
    /// selected tab, or — home shown —
    /// the pinned guest of a window that may present content.
    /// </summary>
    private TabContentViewModelBase? SettledDormantGuest()
    {
        // The selected tab takes precedence. The pinned guest is considered only while home is
        // shown.
        if (SelectedTab is { IsGuestDormant: true } current)
            return current;

        if (SelectedTab is null && CanPresentContent
            && PinnedGuest is { IsGuestDormant: true } homeGuest)
        {
            return homeGuest;
        }

        return null;
    }

    /// <summary>
    /// Called by the owner when a dock gesture ends: an evaluation held
    /// back during the gesture is scheduled again.
    /// </summary>
    internal void ResumeDormantEvaluationHeldByDockGesture()
    {
        if (!dormantEvaluationHeldByDockGesture)
            return;

        dormantEvaluationHeldByDockGesture = false;
        ScheduleDormantSelectionEvaluation();
    }

    /// <summary>
    /// Adds a tab to this window and makes the window its parent.
    /// </summary>
    public void AddTab(TabContentViewModelBase tab)
    {
        ArgumentNullException.ThrowIfNull(tab);
        tab.SetParent(this);
        openedTabs.Add(tab);
    }

    /// <summary>
    /// Insert a tab at a specific index, so a dock-to-position move lands
    /// the tab where the user dropped it instead of always at the end.
    /// The index clamps to [0, count].
    /// </summary>
    internal void InsertTab(int index, TabContentViewModelBase tab)
    {
        ArgumentNullException.ThrowIfNull(tab);
        tab.SetParent(this);

        // The clamp allows Count itself, which appends. For example, index 7 in a 3-tab list
        // inserts at position 3.
        var safeIndex = Math.Clamp(index, 0, openedTabs.Count);
        openedTabs.Insert(safeIndex, tab);
    }

    /// <summary>
    /// Move an existing tab to a target index within this window's collection — the
    /// local drag-reorder path the tab bar drives.
    /// The target index clamps to [0, count-1]; an out-of-range old index is a no-op.
    /// </summary>
    internal void MoveTabWithin(int oldIndex, int newIndex)
    {
        if (oldIndex < 0 || oldIndex >= openedTabs.Count)
            return;

        // The clamp stops at Count-1 because the tab is removed before it is reinserted. For
        // example, moving from 0 to 5 in 3 tabs lands at 2.
        var safeTarget = Math.Clamp(newIndex, 0, openedTabs.Count - 1);
        // When the target equals the source, nothing is removed or inserted, so no collection
        // change notifications are raised.
        if (safeTarget == oldIndex)
            return;

        var tab = openedTabs[oldIndex];
        openedTabs.RemoveAt(oldIndex);
        openedTabs.Insert(safeTarget, tab);
    }

    /// <summary>
    /// Removes a closed tab from the host and asks the host owner to remove itself when it is
    /// now empty.
    /// </summary>
    internal virtual void Remove(TabContentViewModelBase tab)
    {
        RemoveForMove(tab);
        // Removing a tab that showed a modal can lift the input block, so listeners are told to
        // re-read it.
        ApplyInputBlock();

        // Close-all completes when the last tab goes; a tab that refuses
        // to close simply leaves the window open.
        if (IsClosingAllTabs && openedTabs.Count == 0)
            AllTabsClosed?.Invoke();

        // This runs even during a close-all, so the owner decides on emptiness. AllTabsClosed has
        // already fired above when the last tab went.
        Owner?.CloseWindowIfEmptied(this);
    }

    /// <summary>
    /// Collection removal without asking the owner to close the window. A removed selected tab
    /// hands the selection to the tab that was selected when its close began, else to
    /// <see cref="PreviousTab"/>.
    /// </summary>
    internal void RemoveForMove(TabContentViewModelBase tab)
    {
        // The successor is chosen while the tab is still in the collection, because PreviousTab
        // locates its neighbours by the index of the current selection.
        if (ReferenceEquals(SelectedTab, tab))
            SelectedTab = selectedWhenCloseBegan.TryGetValue(tab, out var previous) && openedTabs.Contains(previous)
                ? previous
                : PreviousTab();

        // Removing a tab that is absent is a no-op, so a second removal of the same tab changes
        // nothing.
        openedTabs.Remove(tab);
    }

    /// <summary>
    /// Closes every tab, the selected one last, then the pinned guest.
    /// </summary>
    /// <returns>
    /// Whether every tab closed: <c>false</c> as soon as one declined.
    /// </returns>
    public virtual async Task<bool> TryCloseAllTabs()
    {
        // This flag hides home (IsHomeShown) and blocks content requests while tabs are
        // disappearing one by one.
        IsClosingAllTabs = true;
        var allClosed = false;
        try
        {
            // The tab list is a snapshot, because each successful close removes its tab from
            // openedTabs while the loop runs.
            foreach (var tab in TabsOrderedSelectedLast())
            {
                // The close is started before the grace check, so a quiet close runs while the
                // timer counts down.
                var closing = tab.TryClose();
                await ActivateIfItStopsToAsk(tab, closing);
                // The first declined close stops the loop. Tabs after it are left untouched, and
                // the pinned guest is not closed.
                if (!await closing)
                    return false;
            }

            // The pinned guest goes only after every tab agreed to close, so a declined close-all
            // keeps the home content alive.
            ClosePinnedGuest();
            allClosed = true;
            return true;
        }
        finally
        {
            IsClosingAllTabs = false;
            // A declined close-all re-evaluates its dormant selection.
            if (!allClosed)
                ScheduleDormantSelectionEvaluation();
        }
    }

    /// <summary>
    /// Closes one tab, selecting it only when its close stops to ask the
    /// user something.
    /// </summary>
    public async Task<bool> TryCloseTab(TabContentViewModelBase tab)
    {
        ArgumentNullException.ThrowIfNull(tab);

        // The current selection is remembered per closing tab, because ActivateIfItStopsToAsk may
        // move the selection to this tab while it prompts.
        if (SelectedTab is { } current && !ReferenceEquals(current, tab))
            selectedWhenCloseBegan[tab] = current;
        try
        {
            var closing = tab.TryClose();
            await ActivateIfItStopsToAsk(tab, closing);
            return await closing;
        }
        finally
        {
            // The entry is always removed, so a declined close leaves no stale successor behind
            // for a later removal.
            selectedWhenCloseBegan.Remove(tab);
        }
    }

    /// <summary>
    /// A close that has not answered after the grace period is asking the user something, so the tab it
    /// belongs to must be selected to be heard at all. Never once the tab has left the window.
    /// </summary>
    private async Task ActivateIfItStopsToAsk(TabContentViewModelBase tab, Task<bool> closing)
    {
        // The grace timer also keeps running when the close answers first. With a 1 s grace
        // period, a close that answers in 200 ms never changes the selection.
        var firstToAnswer = await Task.WhenAny(closing, Task.Delay(PromptGrace));
        // The check compares the task reference, since WhenAny returns the winning task itself. A
        // tab that left the window must not take this window's selection.
        if (ReferenceEquals(closing, firstToAnswer) || !openedTabs.Contains(tab))
            return;

        SelectedTab = tab;
    }

    /// <summary>
    /// The window's own tabs, ordered so its current selection comes out last.
    /// </summary>
    private TabContentViewModelBase[] TabsOrderedSelectedLast()
    {
        var all = openedTabs.ToArray();
        var current = SelectedTab;
        return current is null
            ? all
            : [.. all.Where(tab => !ReferenceEquals(tab, current)), current];
    }

    /// <summary>
    /// The tab before the selected one, else the one after it; the first
    /// tab when nothing is selected; null when empty.
    /// </summary>
    public virtual TabContentViewModelBase? PreviousTab()
    {
        // With nothing selected, the first tab is returned. If the selection is not in the list,
        // null is returned, which leaves nothing selected after a removal.
        if (SelectedTab is null)
            return openedTabs.Count > 0 ? openedTabs[0] : null;

        var index = openedTabs.IndexOf(SelectedTab);
        if (index == -1)
            return null;
        // The left neighbour is preferred. After removing the first of several tabs, the next tab
        // is selected instead.
        if (index - 1 >= 0)
            return openedTabs[index - 1];
        if (index + 1 < openedTabs.Count)
            return openedTabs[index + 1];
        return null;
    }

    public virtual TabContentViewModelBase? NextTab()
    {
        if (SelectedTab is null)
            return openedTabs.Count > 0 ? openedTabs[0] : null;

        var index = openedTabs.IndexOf(SelectedTab);
        if (index == -1)
            return null;
        // This mirrors PreviousTab with the right neighbour preferred.
        if (index + 1 < openedTabs.Count)
            return openedTabs[index + 1];
        if (index - 1 >= 0)
            return openedTabs[index - 1];
        return null;
    }

    /// <summary>
    /// Single propagation point for selection changes: notifies
    /// IsHomeShown, flips IsActive, and schedules the launch of a
    /// dormant guest the new selection shows.
    /// </summary>
    partial void OnSelectedTabChanged(TabContentViewModelBase? oldValue, TabContentViewModelBase? newValue)
    {
        // IsHomeShown is signalled on every change, including between two tabs, where its value
        // stays false.
        OnPropertyChanged(nameof(IsHomeShown));

        // The old tab is deactivated before the new one is activated, so at no point are two tabs
        // active.
        if (oldValue is not null)
            oldValue.IsActive = false;
        if (newValue is not null)
            newValue.IsActive = true;

        if (newValue is { IsGuestDormant: true })
            ScheduleDormantSelectionEvaluation();

        // Going home shows the pinned guest, which may still be dormant.
        if (oldValue is not null && newValue is null
            && PinnedGuest is { IsGuestDormant: true })
        {
            ScheduleDormantSelectionEvaluation();
        }

        HandleSelectedTabChanged(oldValue, newValue);
    }

    /// <summary>
    /// Opens a new tab for a content key (the toolbar's Add button and
    /// the "open tab" requests routed here by the composition root).
    /// </summary>
    [RelayCommand]
    public Task AddNewTab(string? contentKey = null)
        => OpenTabAsync(contentKey, restoreId: null);

    /// <summary>
    /// True while the pinned guest or any open tab is showing a modal dialog.
    /// </summary>
    public bool IsBlockedByGuestModal
    {
        get
        {
            // The pinned guest counts even though it is outside the tab list, so its modal blocks
            // the whole window.
            if (PinnedGuest?.IsGuestModal == true)
                return true;
            return openedTabs.Any(tab => tab.IsGuestModal);
        }
    }

    /// <summary>
    /// True while the window is logically behind a modal.
    /// <see cref="IsBlockedByGuestModal"/> only sees guest-hosted dialogs;
    /// this also covers dialogs the host opened itself.
    /// </summary>
    public bool IsInputBlocked => IsBlockedByGuestModal || hostDialogs > 0;

    /// <summary>
    /// Raised when <see cref="IsInputBlocked"/> may have changed.
    /// </summary>
    internal event Action? InputBlockChanged;

    /// <summary>
    /// Enter or leave a modal the host opened itself. Counted so
    /// overlapping host dialogs leave the input block only when the
    /// last one closes.
    /// </summary>
    internal void EnterHostOwnedDialog()
    {
        hostDialogs++;
        ApplyInputBlock();
    }

    internal void LeaveHostOwnedDialog()
    {
        hostDialogs--;
        ApplyInputBlock();
    }

    internal void ApplyInputBlock()
        => InputBlockChanged?.Invoke();

    /// <summary>
    /// Restart path: re-opens a saved tab under its saved id, so
    /// post-restart handling can match it.
    /// </summary>
    public Task<TabContentViewModelBase> AddRestoredTabAsync(TabHostTabState tabState)
        => AddRestoredTabAsync(tabState, GuestLaunchMode.Immediate);

    internal Task<TabContentViewModelBase> AddRestoredTabAsync(
        TabHostTabState tabState,
        GuestLaunchMode launchMode)
    {
        ArgumentNullException.ThrowIfNull(tabState);

        return OpenTabAsync(
            tabState.ContentKey,
            tabState.Id,
            tabState.Title,
            tabState.CommandLine ?? string.Empty,
            launchMode,
            tabState.LoadPhase,
            tabState.LastProcessId,
            // A dormant restored tab is parked without taking the selection, so its guest waits for an
            // explicit activation; an immediate launch selects its tab regardless.
            takeSelection: false);
    }

    Task IDockDestination.OpenWithCommandLineAsync(string commandLine, string? initialTitle, TabLoadPhase initialLoadPhase, TabPlacement placement)
        => OpenTabWithCommandLineAsync(commandLine, initialTitle, initialLoadPhase, placement);

    /// <summary>
    /// Opens a tab for a command line once the page's embedded content
    /// host is ready.
    /// </summary>
    internal async Task<TabContentViewModelBase> OpenTabWithCommandLineAsync(
        string commandLine,
        string? initialTitle = null,
        TabLoadPhase initialLoadPhase = TabLoadPhase.Unknown,
        TabPlacement placement = TabPlacement.Foreground)
    {
        ArgumentException.ThrowIfNullOrEmpty(commandLine);
        // The wait can last for the window's lifetime. If the container never appears and the
        // host-ready task is cancelled, this throws OperationCanceledException.
        await EmbeddedContentHostReady;
        return await AddTabAsync(commandLine, initialTitle, initialLoadPhase, placement);
    }

    /// <summary>
    /// Opens a tab for a command line. A background tab is added dormant
    /// and unselected; its guest launches on first activation.
    /// </summary>
    internal Task<TabContentViewModelBase> AddTabAsync(
        string commandLine,
        string? initialTitle = null,
        TabLoadPhase initialLoadPhase = TabLoadPhase.Unknown,
        TabPlacement placement = TabPlacement.Foreground)
    {
        ArgumentException.ThrowIfNullOrEmpty(commandLine);
        var background = placement == TabPlacement.Background;
        return OpenTabAsync(
            null,
            null,
            initialTitle,
            commandLine,
            background ? GuestLaunchMode.OnFirstActivation : GuestLaunchMode.Immediate,
            initialLoadPhase,
            0,
            !background);
    }
}
