namespace QuareFen.DockHost.Presentation;

/// <summary>
/// The data a tab needs to run a launch handoff.
/// </summary>
public sealed class TabLaunchRequest
{
    /// <summary>
    /// Builds a request from the delivered arguments.
    /// </summary>
    /// <param name="token">The handoff's correlation token.</param>
    /// <param name="contentKey">The view key the tab hosts.</param>
    /// <param name="commandLine">The rest of the launch command line, raw.</param>
    /// <param name="sitePacket">The site packet the launch arrived with, or null when there is none.</param>
    public TabLaunchRequest(string token, string contentKey, string commandLine, byte[]? sitePacket)
    {
        // Only the token is validated; the content key and command line may arrive null even
        // though the parameters are non-nullable.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        Token = token;
        ContentKey = contentKey;
        CommandLine = commandLine;
        // The array is stored as given, so any later change the caller makes to it shows through
        // SitePacket.
        SitePacket = sitePacket;
    }

    /// <summary>The correlation token.</summary>
    public string Token { get; }

    /// <summary>The view key the tab hosts.</summary>
    public string? ContentKey { get; }

    /// <summary>The site packet the launch arrived with, or null when there wasn't one.</summary>
    public byte[]? SitePacket { get; }

    /// <summary>The rest of the launch command line.</summary>
    public string? CommandLine { get; }
}
