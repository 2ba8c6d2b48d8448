/*
 * Row presenter for Asite item models whose property list holds a single column, the modification
 * date. That column is built from the shared property prefab, and the model and prefabs go to the
 * generic row base.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class AsiteRowPresenter : MainGalleryRowPresenter<IAsiteItemModel>
    {
        public AsiteRowPresenter(IAsiteItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab)
            : base(model, namePrefab, propPrefab)
        {
        }

        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            List<IMainGalleryPropertyPresenter> list = new List<IMainGalleryPropertyPresenter>();
            list.Add(new AsiteModificationDatePresenter(Data, propPrefab));
            return list;
        }
    }
}
