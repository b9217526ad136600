/*
 * The host's four-level log sink; the example's ConsoleLogger writes every level to standard
 * error.
 */
namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>The host's log sink.</summary>
public interface ILogger
{
    void LogDebug(string message);

    void LogInfo(string message);

    void LogWarn(string message);

    void LogError(string message);

    void LogError(string message, Exception exception);
}
