/*
 * Wraps one Forge folder as a selectable folder item; it can only be marked for offline use, it
 * loads nothing and has no link.
 */
using cde.util;

namespace cde.multioperations
{
    public class ForgeFolderMultiOperationItem : BaseMultiOperationItem<string>
    {
        private amazon.lib.Forge.FolderInfo folder;

        public ForgeFolderMultiOperationItem(amazon.lib.Forge.FolderInfo folder, CDEItemFlags flags)
            :base(folder.id, true, ForgeHelper.GetName(folder), flags)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Empty, so a selected folder queues no download and adds nothing to the downloader's
        /// expected file count.
        /// </summary>
        public override void LoadIn(IMultiOperationFileLoader loader)
        {
        }

        public override issue.VimCdeLinkData? ToCDELink()
        {
            return null;
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Forge.SetAvailableOffline(folder, isAvailableOffline);
        }

        protected override bool IsThis(string otherId)
            => string.Equals(Id, otherId);
    }
}
