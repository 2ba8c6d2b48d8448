/*
 * Maps gallery item models from Asite, Box, Procore, Forge and SharePoint to matching
 * multi-operation items. There is one Convert overload per model type, so the compiler picks the
 * conversion from the argument's static type. Each overload copies the model's underlying item and
 * its flags. File models also pass the file extension, while the Procore, Forge and SharePoint
 * folder models and the SharePoint library model do not.
 */
using cde.multioperations;

namespace cde.maingallery
{
    public class MultiOperationItemConverter
    {
        public BaseMultiOperationItem Convert(AsiteFolderModel model)
        {
            // Unlike the other folder models, an Asite folder also passes its file extension.
            return new AsiteFolderMultiOperationItem(model.Folder, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(AsiteFileModel model)
        {
            return new AsiteFileMultiOperationItem(model.File, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(BoxItemModel boxItemModel)
        {
            // Box uses a single model for files and folders, so IsFolder is passed on to tell them
            // apart.
            return new BoxMultiOperationItem(boxItemModel.Item, boxItemModel.IsFolder, boxItemModel.ItemFlags, boxItemModel.FileExtension);
        }

        public BaseMultiOperationItem Convert(ProcoreFileModel procoreFileModel)
        {
            return new ProcoreFileMultiOperationItem(procoreFileModel.File, procoreFileModel.ItemFlags, procoreFileModel.FileExtension);
        }

        public BaseMultiOperationItem Convert(ProcoreFolderModel procoreFolderModel)
        {
            return new ProcoreFolderMultiOperationItem(procoreFolderModel.Folder, procoreFolderModel.ItemFlags);
        }

        public BaseMultiOperationItem Convert(ForgeFileModel forgeFileModel)
        {
            return new ForgeFileMultiOperationItem(forgeFileModel.File, forgeFileModel.ItemFlags, forgeFileModel.FileExtension);
        }

        public BaseMultiOperationItem Convert(ForgeFolderModel forgeFolderModel)
        {
            return new ForgeFolderMultiOperationItem(forgeFolderModel.Folder, forgeFolderModel.ItemFlags);
        }
        
        public BaseMultiOperationItem Convert(SharepointFileModel model)
        {
            return new multioperations.Sharepoint.SharepointFileMultiOperationItem(model.File, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(SharepointFolderModel model)
        {
            return new multioperations.Sharepoint.SharepointFolderMultiOperationItem(model.Folder, model.ItemFlags);
        }

        public BaseMultiOperationItem Convert(SharepointLibraryModel model)
        {
            return new multioperations.Sharepoint.SharepointLibraryMultiOperationItem(model.Library, model.ItemFlags);
        }
    }
}
