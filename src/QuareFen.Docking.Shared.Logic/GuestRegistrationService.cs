using System.Text;

namespace QuareFen.Docking.Shared.Logic;

/// <summary>
/// Pairs a launched guest with the tab that launched it. The host opens a registration under the
/// launch's token and publishes the tab's site; the guest presents the site packet its launch carried
/// and is handed the site it reports through. Thread-safe: guests register from other threads.
/// </summary>
public sealed class GuestRegistrationService
{
    private readonly object gate = new();
    private readonly Dictionary<string, PendingRegistration> pending = [];

    /// <summary>
    /// Opens the registration pending under <paramref name="token"/> for <paramref name="site"/>. The task
    /// completes when its guest registers, on the calling thread's synchronization context when it has one;
    /// one still pending under the same token is cancelled and replaced.
    /// </summary>
    public Task BeginRegistration(string token, IDockHostSite site)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        ArgumentNullException.ThrowIfNull(site);

        var registration = new PendingRegistration(site);
        PendingRegistration? replaced;
        lock (gate)
        {
            pending.Remove(token, out replaced);
            pending[token] = registration;
        }

        replaced?.Completion.TrySetCanceled();
        return registration.Completion.Task;
    }

    /// <summary>Cancels the registration pending under <paramref name="token"/> and drops its published site.</summary>
    public void CancelRegistration(string token)
    {
        ArgumentNullException.ThrowIfNull(token);

        PendingRegistration? registration;
        lock (gate)
        {
            pending.Remove(token, out registration);
        }

        registration?.Completion.TrySetCanceled();
    }

    /// <summary>
    /// Publishes the site pending under <paramref name="token"/> with the container its guest renders into,
    /// and returns the site packet the launch carries.
    /// </summary>
    public byte[] PublishSite(string token, Func<nint> containerHandle)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        ArgumentNullException.ThrowIfNull(containerHandle);

        lock (gate)
        {
            if (pending.TryGetValue(token, out PendingRegistration? registration))
            {
                registration.ContainerHandle = containerHandle;
            }
        }

        return Encoding.UTF8.GetBytes(token);
    }

    /// <summary>
    /// Guest side: registers the guest that presents <paramref name="sitePacket"/>. Hands the guest, its window
    /// and its handle to the site, completes the pending registration and returns the site with the container
    /// handle read now. Null when no registration is pending for the packet; the guest then closes itself.
    /// </summary>
    public (IDockHostSite Site, nint ContainerHandle)? Register(byte[] sitePacket, IGuestApplication guest, IDockableWindow window, IHwnd windowHandle)
    {
        ArgumentNullException.ThrowIfNull(sitePacket);
        ArgumentNullException.ThrowIfNull(guest);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(windowHandle);

        PendingRegistration? registration;
        lock (gate)
        {
            pending.Remove(Encoding.UTF8.GetString(sitePacket), out registration);
        }

        if (registration is null)
        {
            return null;
        }

        IDockHostSite site = registration.Site;
        site.SetGuest(guest);
        site.SetDockableWindow(window);
        site.SetWindowHandle(windowHandle);
        // Completed on the context that began the registration, after the site's reports that were
        // marshalled there, so the host finds the window attached once the task completes.
        if (registration.Context is { } context)
        {
            context.Post(_ => registration.Completion.TrySetResult(), null);
        }
        else
        {
            registration.Completion.TrySetResult();
        }

        return (site, registration.ContainerHandle?.Invoke() ?? 0);
    }

    private sealed class PendingRegistration(IDockHostSite site)
    {
        public IDockHostSite Site { get; } = site;

        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public SynchronizationContext? Context { get; } = SynchronizationContext.Current;

        public Func<nint>? ContainerHandle { get; set; }
    }
}
