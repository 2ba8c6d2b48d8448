/*
 * Gives SharePoint rows a shared base type so one table can hold either layout. The full row has a
 * date cell and a size cell; the date-only row has just the date. Cells are placed from the right,
 * so at 400 available width the full row leaves 400-190-87=123 for the name, which is raised to
 * the 165 minimum. The date-only row leaves 210 for the name.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public abstract class SharepointRowPresenter : MainGalleryRowPresenter<ISharepointItemModel>
    {
        protected SharepointRowPresenter(ISharepointItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(model, namePrefab, propPrefab)
        {
        }
    }


    public class SharepointFullRowPresenter : SharepointRowPresenter
    {
        public SharepointFullRowPresenter(ISharepointItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(model, namePrefab, propPrefab)
        {
        }


        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            return new List<IMainGalleryPropertyPresenter>
            {
                new Sharepoint.SharepointModificationDatePresenter(Data, propPrefab),
                new Sharepoint.SharepointSizePresenter(Data, propPrefab),
            };
        }
    }


    public class SharepointDateOnlyRowPresenter : SharepointRowPresenter
    {
        public SharepointDateOnlyRowPresenter(ISharepointItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(model, namePrefab, propPrefab)
        {
        }


        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            return new List<IMainGalleryPropertyPresenter>
            {
                new Sharepoint.SharepointModificationDatePresenter(Data, propPrefab),
            };
        }
    }
}
