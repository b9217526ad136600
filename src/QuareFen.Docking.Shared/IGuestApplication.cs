namespace QuareFen.Docking.Shared;

/// <summary>The guest application that registers with a dock host.</summary>
public interface IGuestApplication
{
}
