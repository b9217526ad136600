using QuareFen.Docking.Shared;

namespace QuareFen.DockHost.Presentation;

/// <summary>
/// How a launch is opened as a tab: the command line the tab runs, the title it shows
/// first and the load phase it starts in.
/// </summary>
/// <param name="CommandLine">The launch command line the tab runs, raw.</param>
/// <param name="InitialTitle">What the tab shows before the guest sets a title.</param>
/// <param name="InitialLoadPhase">The load phase the tab opens in.</param>
public readonly record struct TabLaunchPlan(string CommandLine, string InitialTitle, TabLoadPhase InitialLoadPhase = TabLoadPhase.None);
