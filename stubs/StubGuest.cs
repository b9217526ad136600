// Stand-in for a guest application process: it registers with the host through the site packet its launch
// carried, reports its title and command line, and ends as a process would.
using System.Diagnostics;
using QuareFen.DockHost.Presentation;
using QuareFen.Docking.Shared;
using QuareFen.Docking.Shared.Logic;

namespace QuareFen.DockHost.Stubs;

/// <summary>One guest process: its window, its window handle and its application.</summary>
public sealed class StubGuest : IDockableWindow, IHwnd, IGuestApplication
{
    private static long lastHandle = 0x10000;
    private readonly StubGuestFactory factory;
    private readonly Stopwatch uptime = Stopwatch.StartNew();
    private int exited;

    internal StubGuest(StubGuestFactory factory, TabLaunchRequest request, int processId)
    {
        this.factory = factory;
        Request = request;
        ProcessId = processId;
        Handle = (nint)Interlocked.Add(ref lastHandle, 0x10);
    }

    public TabLaunchRequest Request { get; }

    public int ProcessId { get; }

    public nint Handle { get; }

    /// <summary>The site the guest reports through once registered.</summary>
    public IDockHostSite? Site { get; private set; }

    /// <summary>When set, the guest refuses to close.</summary>
    public bool RefusesClose { get; set; }

    /// <summary>How long the guest takes to answer a close, as one asking the user would.</summary>
    public TimeSpan CloseDelay { get; set; }

    /// <summary>The last home section the guest was asked to show.</summary>
    public string? ShownSection { get; private set; }

    /// <summary>Registers with the host; once registered reports its title and command line, refused it ends.</summary>
    internal void Boot(GuestRegistrationService registrationService)
    {
        if (Request.SitePacket is not { } packet
            || registrationService.Register(packet, this, this, this) is not { } registration)
        {
            Exit(0);
            return;
        }

        Site = registration.Site;
        string? commandLine = Request.CommandLine;
        Site.SetTitle(string.IsNullOrEmpty(commandLine) ? Request.ContentKey ?? string.Empty : Path.GetFileName(commandLine));
        Site.SetCommandLine(commandLine ?? string.Empty);
    }

    public async Task<bool> TryClose()
    {
        await Task.Delay(CloseDelay);
        if (RefusesClose)
        {
            return false;
        }

        Exit(0);
        return true;
    }

    public void ShowSection(string section) => ShownSection = section;

    /// <summary>Ends the process with <paramref name="exitCode"/>; its exit is reported from another thread.</summary>
    internal void Exit(int exitCode)
    {
        if (Interlocked.Exchange(ref exited, 1) != 0)
        {
            return;
        }

        factory.OnGuestExited(this, exitCode, uptime.Elapsed);
    }
}
