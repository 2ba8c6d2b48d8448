/*
 * Opens the folder that contains an item and selects the item there. Each overload takes the
 * item's id, gets its path source by handing the injected provider to the item, builds
 * source-specific open data for the parent id with that id as the item to select, and shows the
 * main gallery. SetPathSourceProvider should be called first, because the provider field is only
 * set there.
 */
using ralveto.db;

using aux;



namespace cde.maingallery {
    public class MainGalleryParentOpener : IPathSourceProviderChangeHandler {
        public void SetPathSourceProvider(IPathSourceProvider provider) {
            this.psProvider = provider;
        }
        public void Open(AsiteItemModel item) {
            // Unwraps the non-null id, which becomes the item selected after the parent opens.
            var id = item.GetId().nn;
            var pathSource = item.GetPathSource(this.psProvider);
            var openData = AsiteOpenData.GetForFolder(item.ParentId, id, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        public void Open(BoxItemModel item) {
            var id = item.GetId().nn;
            var pathSource = item.GetPathSource(this.psProvider);
            var openData = BoxOpenData.GetForFolder(item.ParentId, id, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        public void Open(IProcoreItemModel item) {
            var id = item.GetId().nn;
            var pathSource = item.GetPathSource(this.psProvider);
            var openData = ProcoreOpenData.GetForFolder(item.ParentId, id, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        public void Open(IForgeItemModel item) {
            var id = item.GetId().nn;
            var pathSource = item.GetPathSource(this.psProvider);
            // Forge uses an overload with one more argument, passed as null, ahead of the id.
            var openData = ForgeOpenData.GetForFolder(item.ParentId, null, id, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        public void Open(ISharepointItemModel item) {
            var id = item.GetId().nn;
            var pathSource = item.GetPathSource(this.psProvider);
            var openData = SharepointOpenData.GetForFolder(item.ParentId, id, pathSource, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        /// <summary>
        /// Set only through SetPathSourceProvider and passed unchanged to each item's
        /// GetPathSource.
        /// </summary>
        IPathSourceProvider psProvider;
    }
}
