namespace SharedGui.CustomControls;

/// <summary>
/// Which button set a modal dialog shows.
/// </summary>
public enum ModalDialogButtons
{
    Regular,
    SingleProceed,
    SingleCancel,
    ConfirmAction,
    ConfirmSingleAction,
    NoButtons
}
