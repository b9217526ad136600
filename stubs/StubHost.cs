// Stand-in for a desktop host window: records what the view models ask of it.
using QuareFen.DockHost.Presentation;

namespace QuareFen.DockHost.Stubs;

/// <summary>A host window that records its activations, close requests and screen position.</summary>
public sealed class StubHost : IDockableWindowHost
{
    public int Activations { get; private set; }

    public int CloseRequests { get; private set; }

    public (int X, int Y) ScreenPosition { get; private set; }

    public void Activate() => Activations++;

    public void RequestClose() => CloseRequests++;

    public void MoveToScreenPosition(int screenX, int screenY) => ScreenPosition = (screenX, screenY);
}
