namespace QuareFen.Docking.Shared;

/// <summary>A native window handle.</summary>
public interface IHwnd
{
    nint Handle { get; }
}
