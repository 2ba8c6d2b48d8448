/*
 * Wraps one SharePoint file as a main gallery item, exposing its name, size, parent folder id and
 * last modification time straight from the wrapped SPFile. The connected sheet and the file
 * extension are fixed at construction. Item flags are fetched on first read and cached until
 * SetItemFlagsDirty. Gallery services are called back with this model so they can pick their
 * SharePoint file handling, and the file id feeds the item id, the revision holder and the CDE id.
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
    public class SharepointFileModel : ISharepointItemModel
    {
        /// <summary>
        /// Holds the flags from SharepointHelper.GetItemFlags. Null forces the next ItemFlags read
        /// to fetch them again.
        /// </summary>
        private CDEItemFlags? itemFlags = null;

        public bool IsFolder { get => false; }
        public string Name { get => File.Name; }
        public string FileExtension { get; }
        public Sheet? sheetDoc { get; }
        public DateTime? ModificationDate { get => File.TimeLastModified; }
        public string? ParentId { get => File.ParentFolderId; }
        public long? Size { get => File.Length; }
        public SPFile File { get; }
        public SharepointFileModel(SPFile file)
        {
            File = file;

            // Unlike the Procore model, the link is made from the file id rather than a version.
            // If it yields null, sheetDoc stays null.
            var cdeFileLink = SharepointHelper.CreateCdeLink(file.id);
            if (cdeFileLink != null)
            {
                sheetDoc = SheetsHelper.GetConnectedSheet(cdeFileLink.Value);
            }

            FileExtension = aux.TypeHelperShared.GetFileExtensionNoDot(Name);
        }

        public CDEItemFlags ItemFlags
        {
            get
            {
                if (!itemFlags.HasValue)
                {
                    itemFlags = SharepointHelper.GetItemFlags(File);
                }

                return itemFlags.Value;
            }
        }

        public void SetItemFlagsDirty() => itemFlags = null;

        /// <summary>
        /// Goes through OpenAsMainGalleryFile and passes the chosen revision and openAsDoc along,
        /// whereas SharePoint folders and libraries ignore both.
        /// </summary>
        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc) =>
            opener.OpenAsMainGalleryFile(this, revision, openAsDoc);

        public void OpenIn(MainGalleryParentOpener opener) => opener.Open(this);

        public ElementWithTitle Convert(TreeTraceItemConverter converter) => converter.Convert(this);

        public BaseMultiOperationItem Convert(MultiOperationItemConverter converter) => converter.Convert(this);

        public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad) => cdeInfoFassad.Refresh(this);

        public ICdeFile? CreateCdeFile() => SharepointHelper.CdeFile.TryCreate(File.name, File.id);

        public PathSource GetPathSource(IPathSourceProvider provider) => provider.GetPathSourceForItem(this);

        public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelectable(this);

        public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelected(this);

        public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
            dataProvider.IsInteractable(this);

        public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

        public NN<IMainGalleryItemId> GetId() => GeneralHelper.CreateNN((IMainGalleryItemId)new SharepointItemId(File.id)).Value;

        /// <summary>
        /// A null file, a null id and an empty id all give null, so a holder is only made for a
        /// non-empty id.
        /// </summary>
        public IRevisionsHolder? GetRevisionHolder() => 
            string.IsNullOrEmpty(File?.id)
            ? null 
            : new SharepointHelper.RevisionsHolder(File.id);

        /// <summary>
        /// Example: id "abc" gives fileId "abc" with provider "sharepoint". The same null-or-empty
        /// check as GetRevisionHolder applies.
        /// </summary>
        public CDEId? TryGetCdeId() => 
            string.IsNullOrEmpty(File?.id)
            ? null
            : new CDEId { fileId = File.id, provider = "sharepoint" }; 

        public ILoader<string>? GetThumbnailLoader() => null;

        public PropertyGridDataProviderBase GetInfoDataProvider() => 
            new SharepointFilePropertyGridDataProvider(this);
    }
}
