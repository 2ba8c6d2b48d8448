/*
 * Shows a SharePoint item's size in its gallery cell, converted to text by
 * TypeHelperShared.size2string. A null size gives an empty cell, and the column is 87 wide.
 */
using aux;

namespace cde.maingallery.Sharepoint
{
    public class SharepointSizePresenter : MainGalleryPropertyPresenter<ISharepointItemModel>
    {
        public SharepointSizePresenter(ISharepointItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.Size, data, prefab)
        {
        }


        protected override string GetPropertyValueString()
        {
            var size = data.Size;
            if (size == null)
            {
                return string.Empty;
            }

            return TypeHelperShared.size2string(size.Value, 1);
        }
    }
}
