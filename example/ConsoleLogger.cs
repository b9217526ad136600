using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.DockHost.Example;

/// <summary>Writes log lines to standard error, so the listing on standard output stays readable.</summary>
public sealed class ConsoleLogger : ILogger
{
    public void LogDebug(string message) => Console.Error.WriteLine($"debug: {message}");

    public void LogInfo(string message) => Console.Error.WriteLine($"info:  {message}");

    public void LogWarn(string message) => Console.Error.WriteLine($"warn:  {message}");

    public void LogError(string message) => Console.Error.WriteLine($"error: {message}");

    public void LogError(string message, Exception exception) => Console.Error.WriteLine($"error: {message} {exception}");
}
