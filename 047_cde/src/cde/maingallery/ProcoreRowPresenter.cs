/*
 * Builds a Procore gallery row whose only property cell is the modification date. At 500 available
 * width the date sits at x+310 and the name cell gets 310.
 */
using System.Collections.Generic;


namespace cde.maingallery
{
    public class ProcoreRowPresenter : MainGalleryRowPresenter<IProcoreItemModel>
    {
        public ProcoreRowPresenter(IProcoreItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab)
            : base (model, namePrefab, propPrefab)
        {
        }

        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            return new List<IMainGalleryPropertyPresenter>
            {
                new ProcoreModificationDatePresenter(Data, propPrefab),
            };
        }
    }
}
