/*
 * Wraps one Procore file, keyed by its nullable numeric id, as a selectable item; loading, offline
 * marking and link creation pass the stored file to the loader, the changer's Procore part and
 * ProcoreHelper.
 */
using cde.util;

namespace cde.multioperations
{
    public class ProcoreFileMultiOperationItem : BaseMultiOperationItem<long?>
    {
        private amazon.lib.Procore.File file;

        public ProcoreFileMultiOperationItem(amazon.lib.Procore.File file, CDEItemFlags flags, string fileExtensionNoDot)
            : base(file.id, false, file.name, flags, fileExtensionNoDot)
        {
            this.file = file;
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(file);
        }

        public override issue.VimCdeLinkData? ToCDELink()
        {
            return ProcoreHelper.CreateMarkerCDELink(file);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Procore.SetAvailableOffline(file, isAvailableOffline);
        }

        /// <summary>
        /// Equal only when both ids have values that match; if either id is null the result is
        /// false, so a null-id item does not even equal itself.
        /// </summary>
        protected override bool IsThis(long? otherId)
        {
            if (Id.HasValue && otherId.HasValue)
                return Id.Value.Equals(otherId.Value);
            return false;
        }
    }
}
