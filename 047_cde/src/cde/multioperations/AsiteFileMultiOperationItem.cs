/*
 * Wraps one Asite file as a selectable item of a multi-item operation, passing the stored file
 * object on to the loader, the offline-state changer and the link helper.
 */
using cde.util;

namespace cde.multioperations
{
    public class AsiteFileMultiOperationItem : BaseMultiOperationItem<ralveto.CDE.Asite.Id>
    {
        private readonly amazon.lib.CDE.Asite.File _file;

        /// <summary>
        /// The item is registered as a non-folder, keyed by the file's id and shown by its name;
        /// the base normalises the extension.
        /// </summary>
        public AsiteFileMultiOperationItem(amazon.lib.CDE.Asite.File file, CDEItemFlags flags, string fileExtension = null)
            : base(file.id, false, file.name, flags, fileExtension)
        {
            _file = file;
        }


        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Asite.SetAvailableOffline(_file, isAvailableOffline);
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(_file);
        }

        public override issue.VimCdeLinkData? ToCDELink()
        {
            return AsiteHelper.CreateMarkerCdeLink(_file);
        }

        /// <summary>
        /// Ids are compared with the id type's own Equals, which the base Equals and hash sets of
        /// selected items depend on.
        /// </summary>
        protected override bool IsThis(ralveto.CDE.Asite.Id otherId)
            => Id.Equals(otherId);
    }
}
