/*
 * Shows an Asite item's modification date as cell text, formatted by CDEDateTimeFormatter. A null
 * model or a date with no value gives an empty cell.
 */
using cde.util;

namespace cde.maingallery
{
    public class AsiteModificationDatePresenter : MainGalleryPropertyPresenter<IAsiteItemModel>
    {
        public AsiteModificationDatePresenter(IAsiteItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.ModificationDate, data, prefab)
        {
        }


        protected override string GetPropertyValueString()
        {
            if (data?.ModificationDate.HasValue == true)
            {
                return CDEDateTimeFormatter.ToCDEDateTimeString(data.ModificationDate.Value);
            }
            return string.Empty;
        }
    }
}
