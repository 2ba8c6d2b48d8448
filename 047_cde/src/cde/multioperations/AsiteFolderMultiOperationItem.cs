/*
 * Wraps one Asite folder as a selectable folder item: offline marking and loading pass the folder
 * on, but it never produces a link.
 */
using cde.util;

namespace cde.multioperations
{
    public class AsiteFolderMultiOperationItem : BaseMultiOperationItem<ralveto.CDE.Asite.Id>
    {
        private readonly amazon.lib.CDE.Asite.Folder _folder;

        /// <summary>
        /// Passing isFolder as true makes the base store an empty extension whatever fileExtension
        /// is given.
        /// </summary>
        public AsiteFolderMultiOperationItem(amazon.lib.CDE.Asite.Folder folder, CDEItemFlags flags, string fileExtension = null)
            : base(folder.id, true, folder.name, flags, fileExtension)
        {
            _folder = folder;
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.Asite.SetAvailableOffline(_folder, isAvailableOffline);
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(_folder);
        }

        /// <summary>
        /// Folders have no link, so callers of ToCDELink must accept null here.
        /// </summary>
        public override issue.VimCdeLinkData? ToCDELink()
        {
            return null;
        }


        protected override bool IsThis(ralveto.CDE.Asite.Id otherId)
            => Id.Equals(otherId);
    }
}
