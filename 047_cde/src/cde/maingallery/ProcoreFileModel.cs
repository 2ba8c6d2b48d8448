/*
 * Wraps one Procore file record as a main gallery item. Most properties read straight through to
 * the wrapped File, while the connected sheet and the file extension are worked out once in the
 * constructor. Gallery services such as openers, converters, the info panel, path providers and
 * multi-selection checkers are called back with this model, so each can pick its handling for a
 * Procore file. Item flags are fetched lazily and cached until SetItemFlagsDirty is called.
 */
using System;
using cde.maingallery;
using cde.multioperations;
using cde.treetrace;
using cde.util;
using embedded_viewer;
using loader;
using paramData;
using RevisionStory;
using static ralveto.Project;
using ralveto;
namespace cde.maingallery
{
    public class ProcoreFileModel : IProcoreItemModel
    {
        /// <summary>
        /// Cached flags. Null means they are not yet loaded or have been marked dirty, so the next
        /// ItemFlags read asks ProcoreHelper again.
        /// </summary>
        private CDEItemFlags? _itemFlags = null;

        public long? ParentId { get => File.parent_id; }
        public DateTime? ModificationDate { get => File.UpdatedAt; }
        public bool IsFolder { get => false; }
        public string FileExtension { get; }
        public string Name { get => File.name; }
        public amazon.lib.Procore.File File { get; }
        public Sheet sheetDoc { get; }
        public ProcoreFileModel(amazon.lib.Procore.File file)
        {
            // File must be set first, because Name, and so the FileExtension call below, reads
            // File.name.
            File = file;

            // The link is built from the file's latest version. When no link can be made, sheetDoc
            // stays null.
            var cdeFileLink = ProcoreHelper.CreateCdeLink(file.LastVersion);
            if (cdeFileLink != null)
            {
                sheetDoc = SheetsHelper.GetConnectedSheet(cdeFileLink.Value);
            }

            FileExtension = aux.TypeHelperShared.GetFileExtensionNoDot(Name);
        }

        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc) =>
            opener.Open(this, revision, openAsDoc);

        public void OpenIn(MainGalleryParentOpener opener) => opener.Open(this);

        public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad) => cdeInfoFassad.Refresh(this);

        public ElementWithTitle Convert(TreeTraceItemConverter converter) => converter.Convert(this);

        public BaseMultiOperationItem Convert(MultiOperationItemConverter converter) => converter.Convert(this);

        /// <summary>
        /// No holder is made without a file id, since the holder is keyed by File.id.Value.
        /// </summary>
        public IRevisionsHolder? GetRevisionHolder() =>
            File is not null && File.id is not null
            ? new ProcoreHelper.RevisionsHolder(File.id.Value)
            : null;

        public ICdeFile? CreateCdeFile() => ProcoreHelper.CdeFile.TryCreate(File.name, File.id);

        public PathSource GetPathSource(IPathSourceProvider provider) => provider.GetPathSourceForItem(this);

        public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelectable(this);

        public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelected(this);

        public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
            dataProvider.IsInteractable(this);

        public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

        public NN<IMainGalleryItemId> GetId() => GeneralHelper.CreateNN((IMainGalleryItemId)new ProcoreItemId(File.id)).Value;

        /// <summary>
        /// Example: a file with id 42 gives fileId "42" and provider "procore"; a missing file or
        /// id gives null.
        /// </summary>
        public CDEId? TryGetCdeId()
        {
            if (File is null || File.id is null)
            {
                return null;
            }

            return new CDEId { fileId = File.id.Value.ToString(), provider = "procore" };
        }

        public CDEItemFlags ItemFlags
        {
            get
            {
                if (!_itemFlags.HasValue)
                {
                    _itemFlags = ProcoreHelper.GetFileFlags(File);
                }

                return _itemFlags!.Value;
            }
        }

        public void SetItemFlagsDirty() => _itemFlags = null;

        public ILoader<string>? GetThumbnailLoader() => null;

        public PropertyGridDataProviderBase GetInfoDataProvider() =>
            new ProcoreFilePropertyGridDataProvider(this);
    }
}
