/*
 * Builds the Asite table. The base presenter gets the Asite comparer for sorting, and each item
 * model is wrapped in an AsiteRowPresenter built with the name and property prefabs.
 */
using System.Collections.Generic;
using System.Linq;

namespace cde.maingallery
{
    public class AsiteTablePresenter : MainGalleryTablePresenter<IAsiteItemModel, AsiteRowPresenter>
    {
        private readonly IMainGalleryTablePrefabs _prefabs;

        public AsiteTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(AsiteItemComparer.Instance)
        {
            _prefabs = prefabs;
        }

        protected override List<AsiteRowPresenter> CreatePresentersFor(List<IAsiteItemModel> items)
        {
            return items.Select(itemModel => new AsiteRowPresenter(itemModel, _prefabs.Name, _prefabs.Prop)).ToList();
        }
    }
}
