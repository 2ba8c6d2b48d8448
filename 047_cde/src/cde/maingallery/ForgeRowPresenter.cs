/*
 * Builds a Forge gallery row with a date cell and then a size cell. The row lays cells out from
 * the right, so at 600 available width the size sits at x+513, the date at x+323, and the name
 * gets 323.
 */
using System.Collections.Generic;


namespace cde.maingallery
{
    public class ForgeRowPresenter : MainGalleryRowPresenter<IForgeItemModel>
    {
        public ForgeRowPresenter(IForgeItemModel model, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab)
            : base (model, namePrefab, propPrefab)
        {
        }


        protected override List<IMainGalleryPropertyPresenter> CreatePropertyPresenters()
        {
            return new List<IMainGalleryPropertyPresenter>
            {
                new ForgeModificationDatePresenter(Data, propPrefab),
                new ForgeSizePresenter(Data, propPrefab),
            };
        }
    }
}
