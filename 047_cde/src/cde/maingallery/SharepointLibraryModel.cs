/*
 * Presents a SharePoint document library as a folder-like main gallery item. Name and modification
 * date come from the library itself, while parent id, size, item id and item flags all go through
 * the library's root folder, which is reread from Library.RootFolder on each access. As with
 * folders, file-only members return fixed empty or null values. Gallery services are called back
 * with this model so they can pick their library handling, and flags are cached until
 * SetItemFlagsDirty.
 */
using System;
using static ralveto.Project;
using cde.maingallery;
using cde.multioperations;
using cde.treetrace;
using cde.util;
using embedded_viewer;
using loader;
using paramData;
using RevisionStory;
using ralveto;
using static amazon.lib.CDE.SharePoint;
namespace cde.maingallery
{
    public class SharepointLibraryModel : ISharepointItemModel
    {
      private CDEItemFlags? itemFlags = null;

      public bool IsFolder { get => true; }
      public string Name { get => Library.Title; }
      public string FileExtension { get => ""; }
      public Sheet? sheetDoc { get => null; }
      /// <summary>
      /// Taken from the library's LastItemUserModifiedDate rather than from the root folder, unlike
      /// the members below.
      /// </summary>
      public DateTime? ModificationDate { get => Library.LastItemUserModifiedDate; }
      public string? ParentId { get => Folder.ParentFolderId; }
      public long? Size { get => Folder.StorageMetrics?.TotalSize; }
      /// <summary>
      /// Not stored: each read returns Library.RootFolder, so Folder-based members follow whatever
      /// root folder the library currently holds.
      /// </summary>
      public SPFolder Folder { get => Library.RootFolder; }
      public SPLibrary Library { get; }
      public SharepointLibraryModel(SPLibrary library)
      {
        Library = library;
      }

      public CDEItemFlags ItemFlags
      {
        get
        {
          if (!itemFlags.HasValue)
          {
            // Flags are computed for the root folder, through the same SPFolder overload that
            // SharepointFolderModel uses.
            itemFlags = SharepointHelper.GetItemFlags(Folder);
          }

          return itemFlags.Value;
        }
      }
      public void SetItemFlagsDirty() => itemFlags = null;

      public void OpenIn(MainGalleryParentOpener opener) => opener.Open(this);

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

      /// <summary>
      /// The id is the root folder's id, the same value a SharepointFolderModel for that root
      /// folder would pass to SharepointItemId.
      /// </summary>
      public NN<IMainGalleryItemId> GetId() => GeneralHelper.CreateNN((IMainGalleryItemId)new SharepointItemId(Folder.id)).Value;

      public IRevisionsHolder? GetRevisionHolder() => null;

      public CDEId? TryGetCdeId() => null;

      public ILoader<string>? GetThumbnailLoader() => null;

      public PropertyGridDataProviderBase GetInfoDataProvider() => new SharepointLibraryPropertyGridDataProvider(this);
  }
}
