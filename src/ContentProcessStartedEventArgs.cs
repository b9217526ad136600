namespace QuareFen.DockHost.Presentation;

/// <summary>Reports that a content process has started.</summary>
public sealed class ContentProcessStartedEventArgs : EventArgs
{
    /// <summary>Builds the event data for a started content process.</summary>
    public ContentProcessStartedEventArgs(string token, int processId)
    {
        // The token must not be blank because it is the key that pairs this start with its later
        // exit.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        Token = token;
        ProcessId = processId;
    }

    /// <summary>The correlation token of the process.</summary>
    public string Token { get; }

    /// <summary>The id of the process.</summary>
    public int ProcessId { get; }
}
