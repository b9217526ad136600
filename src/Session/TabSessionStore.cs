using System.Text.Json;

namespace QuareFen.DockHost.Presentation.Session;

/// <summary>
/// The session snapshot file. Its presence at startup is the crash marker
/// <see cref="TabSessionController"/> reads.
/// </summary>
public sealed class TabSessionStore : ITabSessionWriter
{
    private readonly string filePath;

    public TabSessionStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        this.filePath = filePath;
    }

    public bool Exists() => File.Exists(filePath);

    /// <summary>Reads the snapshot; a broken file throws.</summary>
    public TabSessionState Load()
    {
        using FileStream stream = File.OpenRead(filePath);
        return JsonSerializer.Deserialize(stream, TabSessionJsonContext.Default.TabSessionState)
            ?? throw new InvalidDataException($"The tab session file '{filePath}' holds no session.");
    }

    public void Save(TabSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (Path.GetDirectoryName(Path.GetFullPath(filePath)) is { } folder)
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllBytes(filePath, JsonSerializer.SerializeToUtf8Bytes(state, TabSessionJsonContext.Default.TabSessionState));
    }

    /// <summary>Deletes the snapshot; an absent file is no error.</summary>
    public void Delete() => File.Delete(filePath);
}
