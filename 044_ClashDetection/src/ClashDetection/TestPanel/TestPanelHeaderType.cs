// Written from its callers (ClashTestsColumnsHelper.ColumnsData lists the 24 columns, values 0 to 23;
// EnumLength is the "no column" sort key of ClashTestPanelController).
namespace ClashDetection.TestPanel
{
    public enum eHeaderType
    {
        Access,
        Clashes,
        Groups,
        Clashing,
        Resolved,
        NotReviewed,
        Reviewed,
        Approved,
        OnHold,
        New,
        ITSync,
        CDStatus,
        Priority,
        Stamp,
        IssueCustomType,
        Assignee,
        Deadline,
        Issues,
        CreatedAt,
        CreatedBy,
        ClashDetectionAt,
        ClashDetectionBy,
        SyncWithITAt,
        SyncWithITBy,
        EnumLength
    }
}
