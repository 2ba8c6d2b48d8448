/*
 * Wraps one Procore folder as a selectable folder item; only offline marking does anything,
 * passing the folder to the changer's Procore part.
 */
using cde.util;

namespace cde.multioperations
{
    public class ProcoreFolderMultiOperationItem : BaseMultiOperationItem<long?>
    {
        private amazon.lib.Procore.Folder folder;

        public ProcoreFolderMultiOperationItem(amazon.lib.Procore.Folder folder, CDEItemFlags flags)
            : base(folder.id, true, folder.name, flags)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Empty, so the folder adds nothing to a downloader queue or its expected count.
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
            changer.Procore.SetAvailableOffline(folder, isAvailableOffline);
        }

        /// <summary>
        /// Same null rule as the file item: a null id on either side means not equal.
        /// </summary>
        protected override bool IsThis(long? otherId)
        {
            if (Id.HasValue && otherId.HasValue)
                return Id.Value.Equals(otherId.Value);
            return false;
        }
    }
}
