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
        NotWhiteState
    }
}
