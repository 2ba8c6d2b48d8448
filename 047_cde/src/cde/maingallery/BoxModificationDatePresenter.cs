/*
 * Formats a Box item's content modification date for a left-aligned ModificationDate column.
 */
using cde.util;

namespace cde.maingallery
{
    public class BoxModificationDatePresenter : MainGalleryPropertyPresenter<BoxItemModel>
    {
        public BoxModificationDatePresenter(BoxItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.ModificationDate, data, prefab, UnityEngine.TextAnchor.MiddleLeft)
        {
        }

        protected override string GetPropertyValueString()
        {
            // The null-conditional chain yields null if the model, its Item or the date is
            // missing, so Value below is read only when a date exists.
            if (!(data?.Item?.ContentModifiedAt is null))
            {
                return CDEDateTimeFormatter.ToCDEDateTimeString(data.Item.ContentModifiedAt.Value);
            }
            return string.Empty;
        }
    }
}
