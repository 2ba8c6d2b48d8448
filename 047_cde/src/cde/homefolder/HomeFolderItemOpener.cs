/*
 * Opens a home folder entry in the main gallery. Each overload builds the open data for its
 * integration and hands it to ShowInMainGallery, which passes it to the platform layer. Only the
 * Box overload uses the entry's Shortcut; the others build their data without looking at the
 * model. HomeFolderMode reaches these through model.Open, because each overload takes a concrete
 * model type.
 */
using cde.maingallery;

namespace cde.homefolder
{
    public class HomeFolderItemOpener
    {
        public void Open(HomeFolderBoxItemModel boxModel)
        {
            var openData = BoxOpenData.GetForShortcut(boxModel.Shortcut);
            ShowInMainGallery(openData);
        }

        public void Open(HomeFolderProcoreItemModel procoreModel)
        {
            ProcoreOpenData openData = ProcoreOpenData.GetForShortcut();
            ShowInMainGallery(openData);
        }
        
        public void Open(HomeFolderForgeItemModel forgeModel)
        {
            ForgeOpenData openData = ForgeOpenData.GetForShortcut();
            ShowInMainGallery(openData);
        }
        
        public void Open(HomeFolderSharepointItemModel spModel)
        {
            SharepointOpenData openData = SharepointOpenData.GetForShortcut();
            ShowInMainGallery(openData);
        }

        public void Open(HomeFolderAsiteItemModel asiteItemModel)
        {
            AsiteOpenData openData = AsiteOpenData.GetForShortcut();
            ShowInMainGallery(openData);
        }
        
        private void ShowInMainGallery(BaseOpenData openData)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);   
        }
    }
}
