/*
 * Shows a SharePoint item's modification date as cell text via CDEDateTimeFormatter. A null model
 * or an absent date gives an empty cell, and the column is 190 wide.
 */
using cde.util;

namespace cde.maingallery.Sharepoint
{
    public sealed class SharepointModificationDatePresenter : MainGalleryPropertyPresenter<ISharepointItemModel>
    {
        public SharepointModificationDatePresenter(ISharepointItemModel data, MainGalleryPropertyItem prefab)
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
