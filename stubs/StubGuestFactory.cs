// Stand-in for the guest application processes: starts a guest per launch request and reports process
// starts and exits as the process watcher of a desktop host would.
using QuareFen.DockHost.Presentation;
using QuareFen.Docking.Shared.Logic;

namespace QuareFen.DockHost.Stubs;

/// <summary>Starts stand-in guests and reports their process lifecycle.</summary>
public sealed class StubGuestFactory : IDockableWindowFactory, IContentProcessObserver
{
    private readonly GuestRegistrationService registrationService;
    private readonly List<StubGuest> guests = [];
    private int lastProcessId = 4000;

    public StubGuestFactory(GuestRegistrationService registrationService)
    {
        this.registrationService = registrationService ?? throw new ArgumentNullException(nameof(registrationService));
    }

    public event EventHandler<ContentProcessStartedEventArgs>? ContentProcessStarted;

    public event EventHandler<ContentProcessExitedEventArgs>? ContentProcessExited;

    /// <summary>When set, guests started from now on never register, as a hung guest would.</summary>
    public bool GuestsHang { get; set; }

    /// <summary>The guests whose process is still running.</summary>
    public IReadOnlyList<StubGuest> Guests
    {
        get
        {
            lock (guests)
            {
                return [.. guests];
            }
        }
    }

    public Task StartNewInstance(TabLaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var guest = new StubGuest(this, request, Interlocked.Increment(ref lastProcessId));
        lock (guests)
        {
            guests.Add(guest);
        }

        ContentProcessStarted?.Invoke(this, new ContentProcessStartedEventArgs(request.Token, guest.ProcessId));
        if (!GuestsHang)
        {
            Task.Run(() => guest.Boot(registrationService));
        }

        return Task.CompletedTask;
    }

    /// <summary>Ends a guest's process with <paramref name="exitCode"/>; a non-zero code stands in for a crash.</summary>
    public void EndGuest(StubGuest guest, int exitCode)
    {
        ArgumentNullException.ThrowIfNull(guest);
        guest.Exit(exitCode);
    }

    internal void OnGuestExited(StubGuest guest, int exitCode, TimeSpan uptime)
    {
        lock (guests)
        {
            guests.Remove(guest);
        }

        Task.Run(() => ContentProcessExited?.Invoke(
            this, new ContentProcessExitedEventArgs(guest.Request.Token, exitCode, uptime, guest.ProcessId)));
    }
}
