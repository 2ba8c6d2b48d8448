/*
 * Shows a Procore item's modification date as cell text. A null model or a missing date leaves the
 * cell empty, and the column is 190 wide.
 */
using cde.util;

namespace cde.maingallery
{
    public class ProcoreModificationDatePresenter : MainGalleryPropertyPresenter<IProcoreItemModel>
    {
        public ProcoreModificationDatePresenter(IProcoreItemModel data, MainGalleryPropertyItem prefab)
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
