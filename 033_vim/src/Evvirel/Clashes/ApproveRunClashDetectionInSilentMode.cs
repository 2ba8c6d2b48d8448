namespace Evvirel.Clashes
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no status.
    /// </summary>
    public enum ApproveRunClashDetectionInSilentMode
    {
        UserApproved = 1,
        TimeoutApproved,
        NotApproved,
        NotWhiteState,
        // the scheduler's (020) names: popup closed (approved), popup timed out, task cancelled, viewer not ready
        ClosePopup = UserApproved, Timeout = TimeoutApproved, CancelTask = NotApproved, WhiteStateTimeout = NotWhiteState,
    }
}
