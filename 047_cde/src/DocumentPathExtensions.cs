// Written from its callers (DocumentNode's id, ViewpointsManager's logs, the documents gallery's hierarchy):
// a document's path as one string, its folders and name joined by '/' as DocumentNode joins a node's id
// under its parent's.
public static class DocumentPathExtensions
{
    public static string FullPath(this ralveto.Project.IDocument document) => string.Join("/", document.path);
}

/// <summary>
/// What kind of issue a marker is, as MarkersHelperShared.GetIdentificationType tells it: a clash, a BCF
/// import, a pin on a sheet (2D) or a 3D camera issue; none of these is NONE.
/// </summary>
public enum IssueTypeIdentification
{
    NONE,
    CLASH,
    BCF,
    TWO_D,
    THREE_D,
    UNKNOWN = NONE,
    // the 3D tooltip's names
    ethiShared = BCF, Layout2D = TWO_D, Issue3D = THREE_D,
}
