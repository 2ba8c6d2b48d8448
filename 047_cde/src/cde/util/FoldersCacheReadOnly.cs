// Read-only views of the per-service folder caches (cde/util/FoldersCache.cs implements them): the
// subfolder loaders hand them to the selection checkers, which only look folders up by their service's id.
namespace cde.util
{
    public interface IBoxFoldersCacheReadOnly : IFoldersCacheReadOnly<string, amazon.lib.Box.Folder> { }

    public interface IProcoreFoldersCacheReadOnly : IFoldersCacheReadOnly<long?, amazon.lib.Procore.Folder> { }

    public interface IForgeFoldersCacheReadOnly : IFoldersCacheReadOnly<string, amazon.lib.Forge.FolderInfo> { }

    public interface ISharepointFoldersCacheReadOnly : IFoldersCacheReadOnly<string, amazon.lib.CDE.SharePoint.SPFolder> { }
}
