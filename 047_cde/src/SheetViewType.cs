// Written from its callers: the SheetViewType values they name.
public enum SheetViewType
{
    Attachment,
    CDEViewer,
    Default,
    Exact,
    ForMainGallery,
    ForMainGalleryHistory,
    ImportPreview,
    IssueTracker,
    LowMarkups,
    MarkerAttachment,
    None,
    None_DontSendStatistic,
    PositionResolution,
    Regular,
    Split,
    StampMode,
    Stamps,
    Version,
}
