namespace QuareFen.DockHost.Presentation;

/// <summary>
/// Decides whether a delivered launch is part of a burst of launches. Launches that
/// follow their predecessor within <see cref="Window"/> are treated as one gesture.
/// The clock is the only input.
/// </summary>
public sealed class ShellLaunchBurst
{
    /// <summary>How close in time two launches must be to count as one gesture.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    private readonly TimeProvider timeProvider;
    private long? lastLaunchTimestamp;

    /// <summary>Builds the classifier over the clock its window is measured by.</summary>
    public ShellLaunchBurst(TimeProvider timeProvider)
    {
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>Stamps the startup launch, the anchor the next launch is compared against.</summary>
    public void RecordStartupLaunch() => lastLaunchTimestamp = timeProvider.GetTimestamp();

    /// <summary>
    /// Places one delivered launch and stamps the clock for the next. A launch strictly
    /// less than <see cref="Window"/> after its predecessor goes to the background.
    /// </summary>
    public TabPlacement PlaceRedirectedLaunch()
    {
        long now = timeProvider.GetTimestamp();
        // The first launch with no anchor is never a burst. Example: launches at 0.0 s, 0.6 s and
        // 1.7 s are placed foreground, background and foreground; 1.1 s after the last launch is
        // outside the window.
        bool burst = lastLaunchTimestamp is { } last && timeProvider.GetElapsedTime(last, now) < Window;
        // The stamp moves on every call, bursts included, so each launch is measured against the
        // one just before it and a steady stream stays in the background.
        lastLaunchTimestamp = now;
        return burst ? TabPlacement.Background : TabPlacement.Foreground;
    }
}
