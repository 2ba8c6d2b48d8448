// Written from its callers (DocumentNode's id, ViewpointsManager's logs, the documents gallery's hierarchy):
// a document's path as one string, its folders and name joined by '/' as DocumentNode joins a node's id
// under its parent's.
public static class DocumentPathExtensions
{
    public static string FullPath(this ralveto.Project.IDocument document) => string.Join("/", document.path);
}
