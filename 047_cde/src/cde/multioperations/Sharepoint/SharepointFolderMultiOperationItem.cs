/*
 * Wraps a SharePoint folder as a multi-operation item keyed by the folder id. Loading and link
 * creation do nothing here: LoadIn is empty and ToCDELink returns null. Only offline availability
 * reaches the folder, through the changer's Sharepoint part.
 */
using cde.util;
using issue;
using static amazon.lib.CDE.SharePoint;

namespace cde.multioperations.Sharepoint;

public sealed class SharepointFolderMultiOperationItem : BaseMultiOperationItem<string>
{
    private readonly SPFolder folder;

    /// <summary>
    /// The display name comes from SharepointHelper.GetFolderName, and no file extension is given
    /// (null).
    /// </summary>
    public SharepointFolderMultiOperationItem(SPFolder folder, CDEItemFlags flags) : base(folder.id, true,
        SharepointHelper.GetFolderName(folder), flags, null)
    {
        this.folder = folder;
    }

    public override void LoadIn(IMultiOperationFileLoader loader)
    {
        // it's not supported
    }

    /// <summary>
    /// Callers get null, so any link-based action has no link for a folder.
    /// </summary>
    public override VimCdeLinkData? ToCDELink()
    {
        // can't load
        return null;
    }

    public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
    {
        changer.Sharepoint.SetAvailableOffline(folder, isAvailableOffline);
    }

    /// <summary>
    /// Ordinal id comparison; two null ids count as equal.
    /// </summary>
    protected override bool IsThis(string otherId)
    {
        return string.Equals(this.Id, otherId);
    }
}
