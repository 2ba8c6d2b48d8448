// Written from its callers: the eChatMessageType values they name.
public enum eChatMessageType
{
    CDE_VersionDiff,
    CdeImage,
    Diff,
    DiffText,
    File,
    Image,
    Markup,
    Text,
}
