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
    NoButtons,
    // the callers' names for the same sets: proceed + cancel, one button, none
    OkCancel = Regular, OkClose = Regular, YesNo = Regular, ProceedCancel = Regular, ProceedAndCancel = Regular, ProceedOrCancel = Regular, ProceedAndCloseButtons = Regular, SelectSkip = Regular, PositiveNegative = Regular,
    Proceed = SingleProceed, Cancel = SingleCancel, None = NoButtons
}
