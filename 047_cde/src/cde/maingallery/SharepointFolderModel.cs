/*
 * Wraps one SharePoint folder as a main gallery item, reading modification time, parent id and id
 * from the wrapped SPFolder. The name comes from SharepointHelper.GetFolderName on each read, and
 * the size comes from the folder's storage metrics when they are present. File-only members return
 * fixed values: an empty extension, no sheet, no revision holder, no CDE file and no CDE id.
 * Gallery services receive this model back so they can select their folder handling, and flags are
 * cached until SetItemFlagsDirty.
 */
using cde.maingallery;
using cde.multioperations;
using cde.treetrace;
using cde.util;
using embedded_viewer;
using loader;
using paramData;
using RevisionStory;
using System;
using static ralveto.Project;
using ralveto;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public sealed class SharepointFolderModel : ISharepointItemModel
    {
        private CDEItemFlags? itemFlags = null;

        public bool IsFolder { get => true; }
        /// <summary>
        /// Not cached: every read calls GetFolderName again.
        /// </summary>
        public string Name { get => SharepointHelper.GetFolderName(Folder); }
        public string FileExtension { get => ""; }
        public Sheet? sheetDoc { get => null; }
        public DateTime? ModificationDate { get => Folder.TimeLastModified; }
        public string? ParentId { get => Folder.ParentFolderId; }
        /// <summary>
        /// Null, rather than zero, when the folder has no StorageMetrics.
        /// </summary>
        public long? Size { get => Folder.StorageMetrics?.TotalSize; }
        public SPFolder Folder { get; }
        public SharepointFolderModel(SPFolder folder)
        {
            Folder = folder;
        }

        public CDEItemFlags ItemFlags
        {
            get
            {
                if (!itemFlags.HasValue)
                {
                    // Uses the SPFolder overload of GetItemFlags. The result is kept until
                    // SetItemFlagsDirty clears it.
                    itemFlags = SharepointHelper.GetItemFlags(Folder);
                }

                return itemFlags.Value;
            }
        }


        public void SetItemFlagsDirty() => itemFlags = null;

        public void OpenIn(MainGalleryParentOpener opener) => opener.Open(this);

        /// <summary>
        /// Revision and openAsDoc are ignored, and the opener receives only the folder.
        /// </summary>
        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc) =>
                   opener.Open(this);

        public ElementWithTitle Convert(TreeTraceItemConverter converter) => converter.Convert(this);

        public BaseMultiOperationItem Convert(MultiOperationItemConverter converter) => converter.Convert(this);

        public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad) => cdeInfoFassad.Refresh(this);

        public ICdeFile? CreateCdeFile() => null;

        public PathSource GetPathSource(IPathSourceProvider provider) => provider.GetPathSourceForItem(this);

        public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelectable(this);

        public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelected(this);

        public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
            dataProvider.IsInteractable(this);

        public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

        public NN<IMainGalleryItemId> GetId() => GeneralHelper.CreateNN((IMainGalleryItemId)new SharepointItemId(Folder.id)).Value;

        /// <summary>
        /// Folders have no revision history here, so revision-based features get null.
        /// </summary>
        public IRevisionsHolder? GetRevisionHolder() => null;

        public CDEId? TryGetCdeId() => null;

        public ILoader<string>? GetThumbnailLoader() => null;

        public PropertyGridDataProviderBase GetInfoDataProvider() =>
            new SharepointFolderPropertyGridDataProvider(this);
    }
}
