/*
 * Builds the rows of a SharePoint table and passes SharepointItemComparer to the base table. The
 * dateOnly flag is fixed when the table is made and chooses the row layout for every item; both
 * layouts take their prefabs from the same IMainGalleryTablePrefabs. An empty item list gives an
 * empty row list.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class SharepointTablePresenter : MainGalleryTablePresenter<ISharepointItemModel, SharepointRowPresenter>
    {
        private readonly IMainGalleryTablePrefabs prefabs;
        private readonly bool dateOnly;


        public SharepointTablePresenter(IMainGalleryTablePrefabs prefabs, bool dateOnly)
            : base(SharepointItemComparer.Instance)
        {
            this.prefabs = prefabs;
            this.dateOnly = dateOnly;
        }


        protected override List<SharepointRowPresenter> CreatePresentersFor(List<ISharepointItemModel> items)
        {
            var result = new List<SharepointRowPresenter>(items.Count);
            foreach (var item in items)
            {
                if (dateOnly)
                {
                    result.Add(new SharepointDateOnlyRowPresenter(item, prefabs.Name, prefabs.Prop));
                }
                else
                {
                    result.Add(new SharepointFullRowPresenter(item, prefabs.Name, prefabs.Prop));
                }
            }

            return result;
        }
    }
}
