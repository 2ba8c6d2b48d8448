/*
 * Wraps a SharePoint library as a multi-operation item that stands for its root folder. Its id is
 * the root folder's id, and offline changes go to that root folder. Loading is a no-op and no CDE
 * link is produced.
 */
using cde.util;
using issue;
using static amazon.lib.CDE.SharePoint;

namespace cde.multioperations.Sharepoint;

public sealed class SharepointLibraryMultiOperationItem : BaseMultiOperationItem<string>
{
    private readonly SPLibrary library;

    /// <summary>
    /// Keyed by RootFolder.id, so IsThis matches the same id a folder item for that root folder
    /// would carry; the library Title is the display name.
    /// </summary>
    public SharepointLibraryMultiOperationItem(SPLibrary library, CDEItemFlags flags) : base(library.RootFolder.id,
        true, library.Title, flags, null)
    {
        this.library = library;
    }

    public override void LoadIn(IMultiOperationFileLoader loader)
    {
        // it's not supported
    }

    public override VimCdeLinkData? ToCDELink()
    {
        // can't load
        return null;
    }

    public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
    {
        // Library-wide offline state is set on the root folder through the changer's Sharepoint
        // part.
        changer.Sharepoint.SetAvailableOffline(library.RootFolder, isAvailableOffline);
    }

    protected override bool IsThis(string otherId)
    {
        return string.Equals(this.Id, otherId);
    }
}
