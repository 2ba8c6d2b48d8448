/*
 * Converts each gallery item model into the matching tree trace element for the path trail, with
 * one overload per provider model type. Folder elements keep what the element opener needs later,
 * such as the Box parent id, the Asite root flag or the Sharepoint library.
 */
using cde.treetrace;

namespace cde.maingallery
{
    public class TreeTraceItemConverter
    {
        public ElementWithTitle Convert(BoxItemModel boxItemModel)
        {
            // Box files and folders share one model, so IsFolder picks the element type. Only
            // folder elements get the parent id, which the opener uses to build the trail element.
            if (boxItemModel.IsFolder)
            {
                return new BoxFolderElement(boxItemModel.Item, boxItemModel.ParentId);
            }
            return new BoxFileElement(boxItemModel.Item);
        }

        public ElementWithTitle Convert(AsiteFolderModel folderModel)
        {
            // The root flag travels with the element and is later passed into the Asite trail
            // element when the folder is opened.
            return new AsiteFolderElement(folderModel.Folder, folderModel.IsRootFolder);
        }

        public ElementWithTitle Convert(AsiteFileModel fileModel)
        {
            return new AsiteFileElement(fileModel.File);
        }

        public ElementWithTitle Convert(ProcoreFileModel procoreFileModel)
        {
            return new ProcoreFileElement(procoreFileModel.File);
        }

        public ElementWithTitle Convert(ProcoreFolderModel procoreFolderModel)
        {
            return new ProcoreFolderElement(procoreFolderModel.Folder);
        }

        public ElementWithTitle Convert(ForgeFileModel forgeFileModel)
        {
            return new ForgeFileElement(forgeFileModel.File);
        }

        public ElementWithTitle Convert(ForgeFolderModel forgeFolderModel)
        {
            return new ForgeFolderElement(forgeFolderModel.Folder);
        }

        public ElementWithTitle Convert(SharepointFolderModel folderModel)
        {
            return new SharepointFolderElement(folderModel.Folder);
        }

        public ElementWithTitle Convert(SharepointFileModel fileModel)
        {
            return new SharepointFileElement(fileModel.File);
        }

        public ElementWithTitle Convert(SharepointLibraryModel libModel)
        {
            return new SharepointLibraryElement(libModel.Library);
        }
    }
}
