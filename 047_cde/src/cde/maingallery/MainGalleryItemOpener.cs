/*
 * Routes open requests for gallery items from several storage sources. Folders and libraries are
 * opened by asking the path source provider for the item's parent path, appending an element for
 * the item itself, wrapping that in source-specific open data with no selection and no search, and
 * asking the platform to show the main gallery there. Files go through OpenAsMainGalleryFile to
 * the file opener facade. Both collaborators are injected through setters. A missing provider only
 * yields a null path source and a warning, but the facade must be set before any file is opened.
 */
using aux;


using UnityEngine;
using ralveto.db;



namespace cde.maingallery {
    public class MainGalleryItemOpener : IPathSourceProviderChangeHandler,
                                         IFileOpenerFacadeChangeHandler {

        /// <summary>
        /// May be null. Every use goes through null-conditional access.
        /// </summary>
        IPathSourceProvider pathSourceProvider;
        /// <summary>
        /// Dereferenced without a check in OpenAsMainGalleryFile.
        /// </summary>
        IFileOpenerFacade fileOpenerFacade;

        public void SetPathSourceProvider(IPathSourceProvider pathSourceProvider) {
            this.pathSourceProvider = pathSourceProvider;
        }

        public void SetFileOpenerFacade(IFileOpenerFacade fileOpenerFacade) {
            this.fileOpenerFacade = fileOpenerFacade;
        }

        /// <summary>
        /// One Box model type covers both folders and files, so the branch is decided at run time.
        /// </summary>
        public void Open(BoxItemModel boxItemModel, embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            if(boxItemModel.IsFolder) {
                // Null if the provider is unset or has no path for the item; the append is then
                // skipped too.
                var pathSource = this.pathSourceProvider?
                    .GetPathSourceForItem(boxItemModel)?
                    .CloneAppendedWith(new PathSource.BoxElement(boxItemModel.Item, boxItemModel.ParentId));
                // Only a warning; the gallery is still shown, with a null path source.
                if(pathSource == null) {
                    Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", boxItemModel.Name);
                }
                // No item to select and no search data, so the folder opens fresh.
                var boxOpenData = BoxOpenData.GetForFolder(boxItemModel.Item,
                                                           itemToSelect: null,
                                                           pathSource: pathSource,
                                                           searchData: null);
                aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(boxOpenData);
            } else {
                OpenAsMainGalleryFile(boxItemModel, in revision, openAsDoc);
            }
        }
        /// <summary>
        /// As with Box, this model type can be a folder or not. Asite open data takes the item's id
        /// rather than the item.
        /// </summary>
        public void Open(AsiteFolderModel asiteItemModel, embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            if (asiteItemModel.IsFolder) {
                var pathSource = this.pathSourceProvider?
                    .GetPathSourceForItem(asiteItemModel)?
                    .CloneAppendedWith(new PathSource.AsiteElement(asiteItemModel.Folder, asiteItemModel.IsRootFolder));
                if (pathSource == null) {
                    Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", asiteItemModel.Name);
                }
                // Unlike the Box case, Asite open data takes the item's id here rather than the
                // item itself.
                var asiteOpenData = AsiteOpenData.GetForFolder(asiteItemModel.Item.id,
                                                               itemToSelect: null,
                                                               pathSource: pathSource,
                                                               searchData: null);
                aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(asiteOpenData);
            } else {
                OpenAsMainGalleryFile(asiteItemModel, in revision, openAsDoc);
            }
        }
        /// <summary>
        /// File-only overloads skip the folder check and go straight to the file path.
        /// </summary>
        public void Open(AsiteFileModel asiteFileModel, embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            this.OpenAsMainGalleryFile(asiteFileModel, in revision, openAsDoc);
        }
        /// <summary>
        /// Folder-only overloads take no revision or document flag, since they always navigate.
        /// </summary>
        public void Open(ProcoreFolderModel procoreFolderModel) {
            var pathSource = this.pathSourceProvider?
                .GetPathSourceForItem(procoreFolderModel)?
                .CloneAppendedWith(new PathSource.ProcoreElement(procoreFolderModel.Folder));
            if (pathSource == null) {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", procoreFolderModel.Name);
            }
            var procoreOpenData = ProcoreOpenData.GetForFolder(procoreFolderModel.Folder,
                                                               itemToSelect: null,
                                                               pathSource: pathSource,
                                                               searchData: null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(procoreOpenData);
        }
        public void Open(ProcoreFileModel procoreFileModel, embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            this.OpenAsMainGalleryFile(procoreFileModel, in revision, openAsDoc);
        }
        public void Open(ForgeFolderModel forgeFolderModel) {
            var pathSource = this.pathSourceProvider?
                .GetPathSourceForItem(forgeFolderModel)?
                .CloneAppendedWith(new PathSource.ForgeElement(forgeFolderModel.Folder, isShortcut: false));
            if (pathSource == null) {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", forgeFolderModel.Name);
            }
            var forgeOpenData = ForgeOpenData.GetForFolder(forgeFolderModel.Folder,
                                                           itemToSelect: null,
                                                           pathSource: pathSource,
                                                           searchData: null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(forgeOpenData);
        }
        public void Open(ForgeFileModel forgeFileModel, embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            this.OpenAsMainGalleryFile(forgeFileModel, in revision, openAsDoc);
        }

        /// <summary>
        /// A library is opened with library open data, but its path element is built from the
        /// library's folder.
        /// </summary>
        public void Open(SharepointLibraryModel libraryModel) {
            var pathSource = this.pathSourceProvider?
                .GetPathSourceForItem(libraryModel)?
                .CloneAppendedWith(new PathSource.SharepointElement(libraryModel.Folder, false));
            if (pathSource == null) {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", libraryModel.Name);
            }
            var forOpenData = SharepointOpenData.GetForLibrary(libraryModel.Library, null, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(forOpenData);
        }

        /// <summary>
        /// Same steps as the library overload, but it opens a plain folder.
        /// </summary>
        public void Open(SharepointFolderModel folderModel) {
            var pathSource = this.pathSourceProvider?
                                .GetPathSourceForItem(folderModel)?
                                .CloneAppendedWith(new PathSource.SharepointElement(folderModel.Folder, false));
            if (pathSource == null) {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", folderModel.Name);
            }
            var forOpenData = SharepointOpenData.GetForFolder(folderModel.Folder, null, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(forOpenData);
        }

        /// <summary>
        /// Wraps the model in a non-null wrapper for the target; the model must not be null. The
        /// revision is passed by read-only reference.
        /// </summary>
        public void OpenAsMainGalleryFile(IMainGalleryItemModel itemModel, in embedded_viewer.RevisionItemStruct revision, bool openAsDoc) {
            fileOpenerFacade.TryOpen(new FileOpener.TargetData(
                                        targetModelNN: GeneralHelper.CreateNN(itemModel).Value,
                                        targetData: revision
                                     ),
                                     openAsDoc
                                     );
        }
    }
}
