/*
 * Row presenter for Box items that supplies two property columns from the shared prefab:
 * modification date first, then size, in that list order.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class BoxRowPresenter : MainGalleryRowPresenter<BoxItemModel>
    {
        public BoxRowPresenter(BoxItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab)
            : base(model, namePrefab, propPrefab)
        {
        }

        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            return new List<IMainGalleryPropertyPresenter>()
            {
                new BoxModificationDatePresenter(Data, propPrefab),
                new BoxSizePresenter(Data, propPrefab),
            };
        }
    }
}
