using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuareFen.Docking.Shared;
using QuareFen.DockHost.Presentation.Session;

namespace QuareFen.DockHost.Presentation;

public partial class TabContentViewModelBase : ObservableObject, ITabSessionTab, IDockedGuestInfo, IDockHostSite
{
    // Captured on whichever thread constructs this VM (UI thread for normal
    // tabs). Cross-thread IDockHostSite setter calls marshal back here.
    private readonly SynchronizationContext? synchronizationContext = SynchronizationContext.Current;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting EmbeddedContainerReady never resumes
    /// inside the setter or the cancel call. TrySet* is used so that a second non-zero handle, or a
    /// cancel after completion, does not throw.
    /// </summary>
    private readonly TaskCompletionSource embeddedContainerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TabsListViewModelBase? parent;
    private nint embeddedContainerHwnd;
    private IGuestApplication? guestApplication;
    private bool attachAnnounced;

    public TabContentViewModelBase() : this(Guid.NewGuid())
    {
    }

    public TabContentViewModelBase(Guid id)
    {
        Id = id;
    }

    public Guid Id { get; }

    public string? ContentKey { get; internal set; }

    [ObservableProperty]
    public partial bool IsActive { get; internal set; }

    // True when this content is presented by guest binaries. Pure host-owned
    // content overrides to false.
    public virtual bool HostsGuest => true;

    // True until the guest content has been attached. Starts out true.
    [ObservableProperty]
    public partial bool IsContentLoading { get; internal set; } = true;

    // Load progress reported by the guest. A non-positive total renders as an
    // indeterminate bar.
    [ObservableProperty]
    public partial int LoadProgressValue { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoadProgressIndeterminate))]
    public partial int LoadProgressTotal { get; private set; }

    public bool IsLoadProgressIndeterminate => LoadProgressTotal <= 0;

    // Product-driven phase label for the per-tab load overlay.
    [ObservableProperty]
    public partial TabLoadPhase LoadPhase { get; private set; }

    // Product-driven display label. Seeded at tab creation so the strip and
    // title bar render a name before the guest publishes its own title;
    // overwritten by SetTitle afterwards. Uses the private setter because the
    // public IDockHostSite.SetTitle drops null or empty values.
    [ObservableProperty]
    public partial string Title { get; private set; } = string.Empty;

    // Product-driven shared-cloud flag from the guest's current document;
    // drives the per-tab cloud badge in the tab tray.
    [ObservableProperty]
    public partial bool IsCloudFile { get; private set; }

    // Product-driven dirty indicator from the guest's current document;
    // drives the per-tab dirty dot in the tab tray.
    [ObservableProperty]
    public partial bool IsModified { get; private set; }

    // Last IDockableWindow handed over by the guest. Null before attach and
    // after the host detaches.
    public IDockableWindow? DockableWindow { get; private set; }

    // Native HWND of the guest's content window. Zero until the guest reports
    // its window handle.
    public nint GuestWindowHandle { get; private set; }

    // Launch arguments reported by the guest. Observable so bound views
    // refresh when a late SetCommandLine lands.
    [ObservableProperty]
    public partial string? CommandLine { get; protected internal set; }

    public int GuestProcessId { get; private set; }

    internal void SetGuestProcessId(int processId) => GuestProcessId = processId;

    internal bool HasBeenRelaunchedAfterCrash { get; set; }

    // Guest still resident but its window is hidden off the desktop.
    [ObservableProperty]
    public partial bool IsGuestDormant { get; internal set; }

    // Set while an alive→dormant handoff is in progress.
    internal bool IsHandoffInProgress { get; set; }

    internal bool IsGuestLaunchInFlight { get; set; }

    public bool IsHostCloseInFlight { get; protected internal set; }

    void IDockHostSite.RequestActivation()
    {
        // When a context exists, activation is always posted, even from the UI thread, so it runs
        // after the current work item. Without a context it runs inline.
        synchronizationContext?.Post(_ => ActivateInParent(), null);
        if (synchronizationContext is null)
        {
            ActivateInParent();
        }
    }

    void IDockHostSite.RequestPinnedGuestSection(string section)
    {
        synchronizationContext?.Post(_ => parent?.ShowHomeSection(section), null);
        if (synchronizationContext is null)
        {
            parent?.ShowHomeSection(section);
        }
    }

    public bool IsGuestModal { get; private set; }

    void IDockHostSite.SetGuestModal(bool isModal) => Apply(() => SetGuestModal(isModal));

    private void SetGuestModal(bool isModal)
    {
        // An unchanged modal state skips ApplyInputBlock.
        if (IsGuestModal == isModal)
        {
            return;
        }

        IsGuestModal = isModal;
        parent?.ApplyInputBlock();
    }

    private void ActivateInParent()
    {
        // Selection happens only while this tab is still in the parent's open list. A posted
        // activation for a removed tab does nothing.
        if (parent is { } owner && owner.OpenedTabs.Contains(this))
        {
            owner.SelectedTab = this;
        }
    }

    public void RemoveAfterContentExit()
    {
        DetachDockableWindow();
        parent?.Remove(this);
        // With parent cleared, IsHosted becomes false, so later guest announces are discarded or
        // closed.
        parent = null;
    }

    // Title write used at tab creation, before the guest's first SetTitle.
    protected internal void SeedTitle(string title) => Title = title;

    internal void SeedLoadPhase(TabLoadPhase phase) => LoadPhase = phase;

    internal nint EmbeddedContainerHwnd
    {
        get => embeddedContainerHwnd;
        set
        {
            embeddedContainerHwnd = value;
            // Only a non-zero handle completes the wait. Setting zero later clears the field, but
            // the task stays completed.
            if (value != IntPtr.Zero)
            {
                embeddedContainerReady.TrySetResult();
            }
        }
    }

    internal Task EmbeddedContainerReady => embeddedContainerReady.Task;

    internal void CancelEmbeddedContainerWait() => embeddedContainerReady.TrySetCanceled();

    // True once the embedded-window host has been wired up for this tab.
    internal bool HasEmbeddedContentHost { get; set; }

    public TabsListViewModelBase? Parent => parent;

    // Raised with the window once the attach is complete, and with null when
    // an announced window is detached.
    internal event Action<TabContentViewModelBase, IDockableWindow?>? DockableWindowChanged;

    internal void SetParent(TabsListViewModelBase parent)
    {
        this.parent = parent;
    }

    protected virtual void OnDockableWindowAttached(IDockableWindow dockableWindow)
    {
    }

    protected virtual void OnDockableWindowDetaching(IDockableWindow dockableWindow)
    {
    }

    // True while this instance is still in its host's tray. Late announces from
    // a guest whose tab is no longer hosted are discarded.
    private bool IsHosted => parent is { } p && p.IsStillHosted(this);

    void IDockHostSite.SetDockableWindow(IDockableWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Apply(() =>
        {
            // Re-reporting the current window is a no-op. Without this check, the window would be
            // detached and then re-attached.
            if (ReferenceEquals(DockableWindow, window))
            {
                return;
            }

            if (!IsHosted)
            {
                // A window offered to a tab that is no longer hosted is closed, not kept. Nothing
                // else would own it.
                window.TryClose();
                return;
            }

            // The previous window is detached first, so a null DockableWindowChanged precedes the
            // next attach announcement.
            DetachDockableWindow();

            DockableWindow = window;
            AnnounceAttachWhenComplete();
        });
    }

    void IDockHostSite.SetGuest(IGuestApplication guestApplication)
    {
        ArgumentNullException.ThrowIfNull(guestApplication);
        Apply(() =>
        {
            // A guest reported after the tab left its host is ignored.
            if (IsHosted)
            {
                this.guestApplication = guestApplication;
            }
        });
    }

    void IDockHostSite.SetWindowHandle(IHwnd handle) => Apply(() =>
    {
        GuestWindowHandle = handle.Handle;
        AnnounceAttachWhenComplete();
    });

    private void AnnounceAttachWhenComplete()
    {
        // The attach is announced only once both the window and a non-zero handle are known,
        // whichever of SetDockableWindow or SetWindowHandle arrives last. attachAnnounced keeps it
        // from firing twice for the same window.
        if (attachAnnounced
            || DockableWindow is not { } window
            || GuestWindowHandle == IntPtr.Zero)
        {
            return;
        }

        attachAnnounced = true;
        OnDockableWindowAttached(window);
        DockableWindowChanged?.Invoke(this, window);
    }

    void IDockHostSite.SetTitle(string title)
    {
        // An empty title is rejected before posting, so the seeded title is never overwritten by
        // an empty one.
        if (string.IsNullOrEmpty(title))
        {
            return;
        }

        Apply(() => Title = title);
    }

    // Null or empty values are dropped, matching SetTitle.
    void IDockHostSite.SetCommandLine(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine))
        {
            return;
        }

        Apply(() => CommandLine = commandLine);
    }

    void IDockHostSite.SetLoadProgress(int value, int total) => Apply(() =>
    {
        // Total is set before value so IsLoadProgressIndeterminate is updated first. For example,
        // (3, 10) shows 3 of 10, while (3, 0) shows an indeterminate bar.
        LoadProgressTotal = total;
        LoadProgressValue = value;
    });

    void IDockHostSite.SetLoadPhase(TabLoadPhase phase) => Apply(() => LoadPhase = phase);

    void IDockHostSite.SetIsCloudFile(bool isCloudFile) => Apply(() => IsCloudFile = isCloudFile);

    void IDockHostSite.SetIsModified(bool isModified) => Apply(() => IsModified = isModified);

    // Caller threads diverge; the captured synchronization context makes the
    // move safe.
    private void Apply(Action report)
    {
        // With no captured context, or when already on it, the report runs inline and
        // synchronously. Otherwise it is posted and runs later on the captured context.
        if (synchronizationContext is null || ReferenceEquals(SynchronizationContext.Current, synchronizationContext))
        {
            report();
            return;
        }

        synchronizationContext.Post(_ => report(), null);
    }

    [RelayCommand]
    public Task RequestClose()
    {
        // Delegate to parent when there is one.
        return parent is { } owner
            ? owner.TryCloseTab(this)
            : TryClose();
    }

    // Host-initiated close entry point. Runs under IsHostCloseInFlight.
    public virtual async Task<bool> TryClose()
    {
        // No platform DockableWindow: nothing to destroy, so removing the tab
        // model is safe.
        if (DockableWindow is null)
        {
            parent?.Remove(this);
            parent = null;
            return true;
        }

        // The flag covers the whole awaited close. The finally block clears it whether the close
        // succeeds, is refused, or throws.
        IsHostCloseInFlight = true;
        try
        {
            if (await DockableWindow.TryClose())
            {
                DetachDockableWindow();
                parent?.Remove(this);
                parent = null;
                return true;
            }

            // A refused close brings this tab back to the front, if it is still open in the
            // parent.
            ActivateInParent();
            return false;
        }
        finally
        {
            IsHostCloseInFlight = false;
        }
    }

    // Detaches the host-side window state and returns the detached window.
    protected internal IDockableWindow? DetachDockableWindow()
    {
        // Progress and the modal block are reset even when no window is attached.
        // SetGuestModal(false) lets the parent re-evaluate its input block.
        LoadProgressTotal = 0;
        LoadProgressValue = 0;
        SetGuestModal(false);
        if (DockableWindow is not { } window)
        {
            return null;
        }

        // The detaching hook runs while DockableWindow and GuestWindowHandle still hold their
        // values.
        OnDockableWindowDetaching(window);

        // The guest and handle are cleared with the window. A later SetWindowHandle alone cannot
        // re-trigger an announcement.
        guestApplication = null;
        DockableWindow = null;
        GuestWindowHandle = IntPtr.Zero;
        // The null event is raised only if an attach was announced, so listeners always get attach
        // and detach in pairs.
        if (attachAnnounced)
        {
            attachAnnounced = false;
            DockableWindowChanged?.Invoke(this, null);
        }

        return window;
    }
}
