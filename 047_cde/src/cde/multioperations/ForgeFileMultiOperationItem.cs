/*
 * Wraps one Forge item as a selectable file keyed by its string id, forwarding it to the loader,
 * the changer's Forge part and ForgeHelper for link creation.
 */
using cde.util;

namespace cde.multioperations
{
    public class ForgeFileMultiOperationItem : BaseMultiOperationItem<string>
    {
        private amazon.lib.Forge.ItemInfo file;

        /// <summary>
        /// The name comes from ForgeHelper.GetName, the same call the downloader uses when it names
        /// this file for the import.
        /// </summary>
        public ForgeFileMultiOperationItem(amazon.lib.Forge.ItemInfo file, CDEItemFlags flags, string fileExtensionNoDot)
            : base(file.id, false, ForgeHelper.GetName(file), flags, fileExtensionNoDot)
        {
            this.file = file;
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(file);
        }

        public override issue.VimCdeLinkData? ToCDELink()
        {
            return ForgeHelper.CreateMarkerCdeLink(file);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Forge.SetAvailableOffline(file, isAvailableOffline);
        }

        protected override bool IsThis(string otherId)
            => string.Equals(Id, otherId);
    }
}
