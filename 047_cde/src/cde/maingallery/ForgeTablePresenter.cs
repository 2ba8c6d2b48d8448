/*
 * Gives the shared table presenter its Forge parts. The Forge comparer does the ordering, and each
 * item model gets one ForgeRowPresenter, kept in list order and built with the name and property
 * prefabs from the constructor.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class ForgeTablePresenter : MainGalleryTablePresenter<IForgeItemModel, ForgeRowPresenter>
    {
        IMainGalleryTablePrefabs prefabs;

        public ForgeTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(ForgeItemComparer.Instance)
        {
            this.prefabs = prefabs;
        }

        protected override List<ForgeRowPresenter> CreatePresentersFor(List<IForgeItemModel> items)
        {
            List<ForgeRowPresenter> presenters = new List<ForgeRowPresenter>();

            foreach (IForgeItemModel itemModel in items)
            {
                presenters.Add(new ForgeRowPresenter(itemModel, prefabs.Name, prefabs.Prop));
            }

            return presenters;
        }
    }
}
