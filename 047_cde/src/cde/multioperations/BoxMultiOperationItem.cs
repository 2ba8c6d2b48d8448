/*
 * Wraps one Box entry, file or folder, as a selectable item keyed by its string id, forwarding it
 * to the loader, the changer's Box part and BoxHelper.
 */
using aux;
using cde.util;

namespace cde.multioperations
{
    public class BoxMultiOperationItem : BaseMultiOperationItem<string>
    {
        amazon.lib.Box.ItemShort item;

        /// <summary>
        /// The caller states whether the entry is a folder; both ToCDELink and the base's
        /// empty-extension rule depend on that flag.
        /// </summary>
        public BoxMultiOperationItem(amazon.lib.Box.ItemShort item, bool isFolder, CDEItemFlags flags, string fileExtension = null)
            : base(item.id, isFolder, item.name, flags, fileExtension)
        {
            this.item = item;
        }

        public override issue.VimCdeLinkData? ToCDELink()
        {
            // Folder entries get no link, so a selection that mixes folders and files yields links
            // only for the files.
            if (IsFolder)
                return null;
            return BoxHelper.CreateMarkerCdeLink(item);
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(item);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Box.SetAvailableOffline(item, isAvailableOffline);
        }

        protected override bool IsThis(string otherId)
            => string.Equals(Id, otherId);
    }
}
