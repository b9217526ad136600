namespace QuareFen.Presentation.AutomaticDialogs;

/// <summary>A window as the automatic dialogs see it: whether and when a dialog may be raised over it.</summary>
public interface IAutomaticDialogWindow
{
    /// <summary>True while the window may present a dialog.</summary>
    bool CanPresent { get; }

    /// <summary>True while the window's input is blocked.</summary>
    bool IsBusy { get; }

    /// <summary>Completes when the current dock gesture ends.</summary>
    Task WhenGestureEnds { get; }

    /// <summary>Holds the guest windows hidden until the returned value is disposed.</summary>
    IDisposable HoldGuestWindows();
}
