/*
 * Wraps one Procore folder record as a main gallery item, reading parent id, name and modification
 * date straight from the wrapped Folder. File-only features are fixed answers here: the extension
 * is empty, and there is no connected sheet, no revision holder, no CDE file and no CDE id. Other
 * gallery services are called back with this model so they can select their folder handling. Item
 * flags are loaded lazily and cached until SetItemFlagsDirty.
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

namespace cde.maingallery
{
    public class ProcoreFolderModel : IProcoreItemModel
    {
        /// <summary>
        /// Null until the first ItemFlags read, and null again after SetItemFlagsDirty.
        /// </summary>
        private CDEItemFlags? _itemFlags = null;
        public long? ParentId { get => Folder.parent_id; }
        public DateTime? ModificationDate { get => Folder.UpdatedAt; }
        public bool IsFolder { get => true; }
        public string FileExtension { get => ""; }
        public string Name { get => Folder.name; }
        public amazon.lib.Procore.Folder Folder { get; }
        public Sheet? sheetDoc { get => null; }
        public ProcoreFolderModel(amazon.lib.Procore.Folder folder)
        {
            Folder = folder;
        }

        public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad) => cdeInfoFassad.Refresh(this);

        public ElementWithTitle Convert(TreeTraceItemConverter converter) => converter.Convert(this);

        public BaseMultiOperationItem Convert(MultiOperationItemConverter converter) => converter.Convert(this);

        public IRevisionsHolder? GetRevisionHolder() => null;

        /// <summary>
        /// The revision and openAsDoc arguments are ignored, so a folder opens the same way
        /// whatever revision is passed.
        /// </summary>
        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc) => opener.Open(this);

        public void OpenIn(MainGalleryParentOpener opener) => opener.Open(this);

        public ICdeFile? CreateCdeFile() => null;

        public PathSource GetPathSource(IPathSourceProvider provider) => provider.GetPathSourceForItem(this);

        public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelectable(this);

        public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) => dataProvider.IsSelected(this);

        public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
            dataProvider.IsInteractable(this);

        public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

        public NN<IMainGalleryItemId> GetId() => GeneralHelper.CreateNN((IMainGalleryItemId)new ProcoreItemId(Folder.id)).Value;

        /// <summary>
        /// Folders carry no CDE id, unlike ProcoreFileModel, which builds one from the file id.
        /// </summary>
        public CDEId? TryGetCdeId() => null;

        public CDEItemFlags ItemFlags
        {
            get
            {
                // Only the first read, or the first read after SetItemFlagsDirty, calls
                // GetFolderFlags; later reads return the stored value.
                if (!_itemFlags.HasValue)
                {
                    _itemFlags = ProcoreHelper.GetFolderFlags(Folder);
                }

                return _itemFlags!.Value;
            }
        }

        public void SetItemFlagsDirty() => _itemFlags = null;

        public ILoader<string>? GetThumbnailLoader() => null;

        public PropertyGridDataProviderBase GetInfoDataProvider() =>
            new ProcoreFolderPropertyGridDataProvider(this);
    }
}
