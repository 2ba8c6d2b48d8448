/*
 * Formats a Forge item's content modification date for the left-aligned ModificationDate column.
 * The date is read straight off the model, not through an inner Item as for Box, and a null model
 * or date gives an empty string.
 */
using cde.util;

namespace cde.maingallery
{
    public class ForgeModificationDatePresenter : MainGalleryPropertyPresenter<IForgeItemModel>
    {
        public ForgeModificationDatePresenter(IForgeItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.ModificationDate, data, prefab, UnityEngine.TextAnchor.MiddleLeft)
        {
        }

        protected override string GetPropertyValueString()
        {
            if (!(data?.ContentModifiedAt is null))
            {
                return CDEDateTimeFormatter.ToCDEDateTimeString(data.ContentModifiedAt.Value);
            }
            return string.Empty;
        }
    }
}
