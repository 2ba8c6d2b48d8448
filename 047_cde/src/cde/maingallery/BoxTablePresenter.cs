/*
 * Supplies Box rows to the shared table presenter. Sorting uses the Box comparer, and
 * CreatePresentersFor wraps each model in a BoxRowPresenter, in input order, built with the name
 * and property prefabs passed to the constructor.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class BoxTablePresenter : MainGalleryTablePresenter<BoxItemModel, BoxRowPresenter>
    {
        IMainGalleryTablePrefabs prefabs;

        public BoxTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(BoxItemComparer.Instance)
        {
            this.prefabs = prefabs;
        }

        protected override List<BoxRowPresenter> CreatePresentersFor(List<BoxItemModel> items)
        {
            List<BoxRowPresenter> presenters = new List<BoxRowPresenter>();

            foreach (BoxItemModel itemModel in items)
            {
                presenters.Add(new BoxRowPresenter(itemModel, prefabs.Name, prefabs.Prop));
            }

            return presenters;
        }
    }
}
