namespace QuareFen.DockHost.Presentation;

/// <summary>Reports that a content process has exited.</summary>
public sealed class ContentProcessExitedEventArgs : EventArgs
{
    /// <summary>Builds the event data for an exited content process.</summary>
    public ContentProcessExitedEventArgs(string token, int exitCode, TimeSpan uptime, int processId)
    {
        // Only the token is checked; any exit code, uptime or process id is accepted, including
        // negative values.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        // The token is what ties this exit to the matching start event, which is why it must not
        // be blank.
        Token = token;
        ExitCode = exitCode;
        Uptime = uptime;
        ProcessId = processId;
    }

    /// <summary>The correlation token of the process.</summary>
    public string Token { get; }

    /// <summary>The exit code the process returned.</summary>
    public int ExitCode { get; }

    /// <summary>How long the process ran.</summary>
    public TimeSpan Uptime { get; }

    /// <summary>The id of the process.</summary>
    public int ProcessId { get; }
}
