/*
 * Wraps one SharePoint file as a multi-operation item identified by its string id. It passes the
 * file to the loader for loading and builds a marker CDE link through SharepointHelper. It
 * forwards offline-availability changes to the changer's Sharepoint part.
 */
using cde.util;
using issue;
using static amazon.lib.CDE.SharePoint;

namespace cde.multioperations.Sharepoint;

public class SharepointFileMultiOperationItem : BaseMultiOperationItem<string>
{
    private readonly SPFile file;

    /// <summary>
    /// Passes false as the second base argument where the folder and library items pass true, along
    /// with the file's id, name and extension.
    /// </summary>
    public SharepointFileMultiOperationItem(SPFile file, CDEItemFlags flags, string fileExtensionNoDot) : base(file.id, false, file.Name, flags, fileExtensionNoDot)
    {
        this.file = file;
    }

    public override void LoadIn(IMultiOperationFileLoader loader)
    {
        loader.Load(file);
    }

    public override VimCdeLinkData? ToCDELink()
    {
        return SharepointHelper.CreateMarkerCdeLink(file);
    }

    public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
    {
        changer.Sharepoint.SetAvailableOffline(file, isAvailableOffline);
    }

    /// <summary>
    /// Ordinal string comparison of ids; two null ids also count as equal.
    /// </summary>
    protected override bool IsThis(string otherId)
    {
        return string.Equals(this.Id, otherId);
    }
}
