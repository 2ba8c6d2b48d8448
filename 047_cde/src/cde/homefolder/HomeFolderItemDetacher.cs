/*
 * Ends a home folder entry's link to its integration by calling the platform layer. Box entries
 * detach a single shortcut, so the model's Shortcut is passed on. The other four overloads ignore
 * their model and disable the whole integration. HomeFolderMode holds only the interface and
 * passes the detacher to model.Detach, because each overload needs the concrete type.
 */
namespace cde.homefolder


{
    public class HomeFolderItemDetacher
    {
        public void Detach(HomeFolderBoxItemModel boxModel)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_DetachBoxCDEShortcut(boxModel.Shortcut);
        }

        public void Detach(HomeFolderProcoreItemModel procoreModel)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_DisableProcoreCDEIntegration();
        }
        
        public void Detach(HomeFolderForgeItemModel forgeModel)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_DisableForgeCDEIntegration();
        }
        
        public void Detach(HomeFolderSharepointItemModel spModel)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_DisableSharepointCDEIntegration();
        }
        
        public void Detach(HomeFolderAsiteItemModel asiteItemModel)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_DisableAsiteCDEIntegration();
        }
    }
}
